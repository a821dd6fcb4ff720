namespace MelnoVel.App.ViewModels;

/// <summary>
/// One row on the tournament leaderboard — ranking, name, stack — with <see cref="IsMe"/>
/// marking the player's own row and <see cref="Eliminated"/> the busted ones.
/// </summary>
public sealed record LiveStandingRow(string Position, string Name, string Chips, bool IsMe, bool IsBot, bool Eliminated);
