/*
 * Immutable result records: per-player statistics, each with a sample count and confidence bounds,
 * and a GTO spot paired with the findings produced for it.
 */
using MelnoVel.Core.Models;

namespace MelnoVel.Core.Contracts;

public sealed record StatValue(double? Value, int Opportunities, double CiLow, double CiHigh)
{
    /// <summary>
    /// The threshold is inclusive: with minSample 30, exactly 30 opportunities counts as sufficient
    /// and 29 does not.
    /// </summary>
    public bool Sufficient(int minSample) => Opportunities >= minSample;
}

public sealed record PlayerStatistics
{
    public long PlayerId { get; init; }
    public int Hands { get; init; }
    public Dictionary<string, StatValue> Stats { get; init; } = new();
    /// <summary>
    /// Two-level map whose inner dictionaries hold StatValue entries just as Stats does; both
    /// collections start empty rather than null.
    /// </summary>
    public Dictionary<string, Dictionary<string, StatValue>> ByPosition { get; init; } = new();
    public double Reliability { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Trends { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Defaults to the local current time when the record is created, unless an initializer sets
    /// it.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.Now;
}

public sealed record GtoSpot
{
    public long? HandId { get; init; }
    public string HeroRange { get; init; } = "";
    public string VillainRange { get; init; } = "";
    public string Board { get; init; } = "";
    public double Pot { get; init; }
    public double BetSize { get; init; }
    public double EffectiveStack { get; init; }
    public string Position { get; init; } = "";
}

public sealed record GtoFinding(string Title, string Detail, ResultKind Kind);

public sealed record GtoAnalysis(GtoSpot Spot, IReadOnlyList<GtoFinding> Findings, DateTimeOffset CreatedAt);
