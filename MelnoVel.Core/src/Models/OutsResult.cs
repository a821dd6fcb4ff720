namespace MelnoVel.Core.Models;

/// <summary>Number of outs and the cards that make them.</summary>
public sealed record OutsResult(int Count, IReadOnlyList<Card> Cards);
