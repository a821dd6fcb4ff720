namespace MelnoVel.Core.Models;

/// <summary>
/// Paramètres d'un calcul d'équité.
/// Les cartes sont en notation standard (ex. "Ah", "10s" ou "10S" sont tous acceptés).
/// </summary>
public sealed record EquityRequest
{
    /// <summary>Mains des joueurs en vie, une chaîne par joueur, ex. "AhKd".</summary>
    public required IReadOnlyList<string> Players { get; init; }

    /// <summary>Board connu : chaîne vide (preflop), 3 cartes (flop), 4 (turn) ou 5 (river).</summary>
    public string Board { get; init; } = "";

    /// <summary>Cartes « mortes » retirées du paquet, chaîne vide si aucune.</summary>
    public string Dead { get; init; } = "";

    /// <summary>Nombre d'itérations Monte Carlo désirées.</summary>
    public ulong Iterations { get; init; } = 200_000;

    /// <summary>Graine optionnelle du tirage.</summary>
    public ulong Seed { get; init; }
}

/// <summary>Équité d'un joueur : équité, victoires, égalités et erreur type.</summary>
public sealed record PlayerEquity(double Equity, double Win, double Tie, double StdError);

/// <summary>
/// Trials is a ulong, the same type as EquityRequest.Iterations, so it can hold any requested
/// count.
/// </summary>
public sealed record EquityResult(ResultKind Kind, ulong Trials, IReadOnlyList<PlayerEquity> Players);
