namespace MelnoVel.Core.Models;

/// <summary>Cote du pot et équité minimale requise pour suivre.</summary>
public sealed record PotOddsResult(double PotOdds, double RequiredEquity);
