namespace MelnoVel.Core.Training;

/// <summary>One tournament blind level: small/big blind plus an ante paid by every player each hand (0 = none).</summary>
public sealed record BlindLevel(int Level, int SmallBlind, int BigBlind, int Ante = 0);
