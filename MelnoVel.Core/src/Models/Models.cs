namespace MelnoVel.Core.Models;

// ────────────── contrats partagés ──────────────

/// <summary>
/// Rang croissant ordinal (la comparaison peut simplement comparer deux entiers).
/// </summary>
public enum HandCategory { HighCard, OnePair, TwoPair, Trips, Straight, Flush, FullHouse, Quads, StraightFlush }

/// <summary>
/// Street includes Showdown; HandStreet in Hands stops at River.
/// </summary>
public enum Street { Preflop, Flop, Turn, River, Showdown }

public enum CardZone { Hero, Board, Showdown }

/// <summary>Exact bat précalculé bat approximé.</summary>
public enum ResultKind { Exact, Precomputed, Approximate }
