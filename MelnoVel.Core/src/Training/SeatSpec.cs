namespace MelnoVel.Core.Training;

/// <summary>
/// One requested seat of a demo table. <paramref name="Name"/> and <paramref name="Stack"/> are the seat's display
/// name and starting chips; <paramref name="Style"/> is the bot's tempérament. <paramref name="Key"/> identifies a
/// player joining from a client; null otherwise.
/// </summary>
public sealed record SeatSpec(string Name, int Stack, BotStyle Style, string? Key = null);
