using MelnoVel.Core.Models;
using MelnoVel.Core.Strategy;

namespace MelnoVel.Core.Academy;

/// <summary>Solver answer for a situation.</summary>
public sealed record StrategyResult
{
    /// <summary>Stores RecommendedOption.</summary>
    public required string RecommendedOption { get; init; }
    /// <summary>Stores Frequencies.</summary>
    public Dictionary<string, double> Frequencies { get; init; } = new Dictionary<string, double>();
    /// <summary>Stores EvBb.</summary>
    public Dictionary<string, double> EvBb { get; init; } = new Dictionary<string, double>();
    /// <summary>Stores EvUnit.</summary>
    public string EvUnit { get; init; } = "BB";
    /// <summary>Stores Equity.</summary>
    public double? Equity { get; init; }
    /// <summary>Stores RequiredEquity.</summary>
    public double? RequiredEquity { get; init; }
    /// <summary>Stores Outs.</summary>
    public int? Outs { get; init; }
    /// <summary>Stores OutCards.</summary>
    public IReadOnlyList<Card> OutCards { get; init; } = [];
    /// <summary>Stores PotBb.</summary>
    public double? PotBb { get; init; }
    /// <summary>Stores Spr.</summary>
    public double? Spr { get; init; }
    /// <summary>Stores Source.</summary>
    public required ReferenceSource Source { get; init; }
    /// <summary>Stores ReferenceId.</summary>
    public string? ReferenceId { get; init; }
    /// <summary>Stores ReferenceVersion.</summary>
    public string? ReferenceVersion { get; init; }
    /// <summary>Stores Confidence.</summary>
    public required double Confidence { get; init; }
    /// <summary>Stores Limits.</summary>
    public required string Limits { get; init; }
    /// <summary>Stores Facts.</summary>
    public IReadOnlyList<string> Facts { get; init; } = [];
    /// <summary>Stores Parameters.</summary>
    public Dictionary<string, string> Parameters { get; init; } = new Dictionary<string, string>();
}
