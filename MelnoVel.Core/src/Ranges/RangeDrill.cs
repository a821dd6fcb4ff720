namespace MelnoVel.Core.Ranges;

/// <summary>Tentative enregistrée du mini-tracé : score et nombre de mains oubliées
/// ou en trop face à la référence d'une situation.</summary>
public sealed record RangeDrill(
    long Id,
    string Spot,
    DateTimeOffset At,
    int Score,
    int Missing,
    int Extra);
