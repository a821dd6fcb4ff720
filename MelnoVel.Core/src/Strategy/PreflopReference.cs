/*
 * Immutable description of one preflop reference: the game setup and positions it assumes, its
 * source and version, and a map from decision name to range string.
 */
namespace MelnoVel.Core.Strategy;

/// <summary>Repère préflop : ranges de référence pour une situation donnée.</summary>
public sealed record PreflopReference
{
    public required string Id { get; init; }
    public required PokerFormat Format { get; init; }
    public required int Players { get; init; }
    public required string HeroPosition { get; init; }
    /// <summary>
    /// Null when there is no opponent position, as in the open-raise entries.
    /// </summary>
    public string? VillainPosition { get; init; }
    public required string Situation { get; init; }
    public required int StackBb { get; init; }
    /// <summary>
    /// Not required, so it stays 0 when an initializer omits it.
    /// </summary>
    public double OpenSizeBb { get; init; }
    public required ReferenceSource Source { get; init; }
    public required string Version { get; init; }
    public required string Assumptions { get; init; }
    /// <summary>Ranges par décision (raise, 3bet, call…).</summary>
    public required IReadOnlyDictionary<string, string> Ranges { get; init; }
}
