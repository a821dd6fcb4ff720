namespace MelnoVel.Core.Opponents;

/// <summary>
/// Un adversaire tel qu'on le montre en table : qui il est, ses chiffres, ce qu'on
/// y lit.
/// </summary>
public sealed record OpponentEntry(
    string Name,
    OpponentStats Stats,
    OpponentRead Read);
