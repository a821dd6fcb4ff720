namespace MelnoVel.Core.Training;

using MelnoVel.Core.Models;

/// <summary>Configuration d'une session d'entraînement.</summary>
public sealed record TrainerConfig
{
    public int Players { get; init; } = 6;
    public int StartingStack { get; init; } = 1500;

    /// <summary>Nombre de mains entre deux hausses de blindes (structure simplifiée).</summary>
    public int HandsPerLevel { get; init; } = 8;

    public string HeroName { get; init; } = "Vous";
    public int? Seed { get; init; }

    // ---- Bots ----
    /// <summary>Niveau tactique des bots (joueur lent → professionnel).</summary>
    public BotLevel BotLevel { get; init; } = BotLevel.Intermediate;

    /// <summary>Durcissement automatique : les bots montent progressivement d'un cran,
    /// sans dépasser <see cref="MaxBotLevel"/>.</summary>
    public bool AdaptiveBots { get; init; } = true;
    public BotLevel MaxBotLevel { get; init; } = BotLevel.Expert;

    /// <summary>Mode live : moins de feedback pédagogique.</summary>
    public bool Live { get; init; } = false;

    /// <summary>Structure de blindes standard et simplifiée sur 14 niveaux.</summary>
    public static IReadOnlyList<BlindLevel> Structure { get; } = new[]
    {
        new BlindLevel(1, 10, 20),
        new BlindLevel(2, 15, 30),
        new BlindLevel(3, 25, 50),
        new BlindLevel(4, 50, 100, 10),
        new BlindLevel(5, 75, 150, 15),
        new BlindLevel(6, 100, 200, 25),
        new BlindLevel(7, 150, 300, 40),
        new BlindLevel(8, 200, 400, 50),
        new BlindLevel(9, 300, 600, 75),
        new BlindLevel(10, 400, 800, 100),
        new BlindLevel(11, 600, 1200, 150),
        new BlindLevel(12, 1000, 2000, 250),
        new BlindLevel(13, 1500, 3000, 400),
        new BlindLevel(14, 2000, 4000, 500),
    };
}

/// <summary>Ce que peut faire le joueur humain.</summary>
public sealed record LegalActions(
    bool CanCheck,
    int ToCall,
    int MinRaiseTo,
    int MaxRaiseTo,
    bool CanRaise,
    int Pot);

/// <summary>Granularité des montants : les montants « ronds » humains.</summary>
public static class BetSizing
{
    /// <summary>
    /// Step size is one big blind once the target reaches 10 big blinds. Below that it is half a
    /// big blind, never less than 1. With a 100 big blind, 1500 steps by 100 and 450 steps by 50.
    /// </summary>
    public static int Unit(int target, int bigBlind) => target >= 10 * bigBlind ? bigBlind : Math.Max(1, bigBlind / 2);

    /// <summary>Arrondit à `unit` près, sans dépasser le min/max autorisés.</summary>
    public static int Round(double target, int bigBlind, int min, int max)
    {
        // When there is no raise range left, max is the only size returned.
        if (max <= min) return max;
        var u = Unit((int)target, bigBlind);
        // Rounds to the nearest multiple of the unit, with halves rounded up. With a 100 big
        // blind, 437 uses unit 50 and gives 450.
        var r = (int)(Math.Round(target / u, MidpointRounding.AwayFromZero) * u);
        // A rounded value under min moves up to the first unit multiple at or above min.
        if (r < min) r = (int)Math.Ceiling((double)min / u) * u;
        // Within one unit of max, the bet becomes max so no stub smaller than a unit is left. For
        // 1450 against 1480 with unit 50, this returns 1480.
        if (r >= max || max - r < u) return max;
        return Math.Max(min, r);
    }
}

/// <summary>Une ligne d'événement de la main, produite pour l'interface.</summary>
public sealed record GameEvent(string Text, bool Important = false);
