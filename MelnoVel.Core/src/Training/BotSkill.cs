using System.Linq;

namespace MelnoVel.Core.Training;

/// <summary>
/// A demo skill pool ("groupe d'adversaires"): the styles the bots are drawn from, how often they blunder on top of
/// their choice, how much they weigh the price of calling (pot odds) and whether they read the hero's ranges.
/// </summary>
public sealed record BotSkill(
    BotLevel Level,
    string Name,
    string Description,
    double MistakeRate,
    double PriceDiscipline,
    bool ReadsRanges,
    IReadOnlyList<BotStyle> Styles)
{
    // Pool ordering picks the dominant style: Beginner leads with Station, then Maniac,
    // Intermediate weights all six equally, Expert leads with the TAG (then a dash of LAG).
    public static readonly BotSkill Beginner = new(
        BotLevel.Beginner, "Débutants",
        "Beaucoup de joueurs qui suivent trop, quelques imprévisibles ; ils ignorent souvent la cote du pot et font des erreurs grossières.",
        0.20, 0.0, false, [BotStyle.Station, BotStyle.Maniac, BotStyle.Station, BotStyle.Rock, BotStyle.Regular, BotStyle.Lag]);

    public static readonly BotSkill Intermediate = new(
        BotLevel.Intermediate, "Intermédiaires",
        "Un mélange de tous les styles ; ils jouent leur main et leur style sans lire vos ranges.",
        0.00, 0.0, false, BotStyle.All);

    public static readonly BotSkill Expert = new(
        BotLevel.Expert, "Experts",
        "Surtout des joueurs serrés-agressifs ; ils respectent la cote du pot, estiment votre range d'après vos actions et font peu d'erreurs.",
        0.02, 1.0, true, [BotStyle.Tag, BotStyle.Lag, BotStyle.Regular, BotStyle.Tag, BotStyle.Lag, BotStyle.Rock]);

    /// <summary>
    /// Listed after the three levels so they are already initialized.
    /// </summary>
    public static IReadOnlyList<BotSkill> All { get; } = [Beginner, Intermediate, Expert];

    /// <summary>
    /// Throws if a level has no entry in All.
    /// </summary>
    public static BotSkill For(BotLevel level) => All.First(s => s.Level == level);

    /// <summary>Level suggested by a rating: 0–34 débutants, 35–64 intermédiaires, 65–100 experts.</summary>
    public static BotLevel FromRating(double rating) =>
        rating < 35 ? BotLevel.Beginner : rating < 65 ? BotLevel.Intermediate : BotLevel.Expert;

    /// <summary>Blends the three levels as a single 0–2 "strength" knob (0 débutants, 1 intermédiaires, 2 experts).</summary>
    public static BotSkill Blend(double strength)
    {
        strength = Math.Clamp(strength, 0, 2);
        // Pool, name and description come from the nearest level, and the cast relies on BotLevel
        // values 0, 1 and 2 in that order. Math.Round sends halves to even, so 0.5 gives Beginner
        // and 1.5 gives Expert. Example: 1.5 gives MistakeRate 0.02 × 0.5 = 0.01, PriceDiscipline
        // 0.5 and reads ranges. MistakeRate reaches 0 at 1, then climbs to 0.02 at 2.
        return For((BotLevel)(int)Math.Round(strength)) with
        {
            MistakeRate = strength < 1
                ? Beginner.MistakeRate * (1 - strength)
                : Expert.MistakeRate * (strength - 1),
            PriceDiscipline = strength <= 1 ? 0 : strength - 1,
            ReadsRanges = strength >= 1.5,
        };
    }
}
