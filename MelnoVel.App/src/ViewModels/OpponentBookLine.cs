namespace MelnoVel.App.ViewModels;

/// <summary>
/// One opponent's HUD profile line for the opponent-book rail, kept as a
/// tiny immutable record.
/// </summary>
public sealed record OpponentBookLine(
    string Name,
    string Profile,
    string Confidence,
    string Stats,
    string Tips);
