namespace MelnoVel.App.ViewModels;

/// <summary>Une ligne du journal : date, titre, détail et indicateur d'alerte.</summary>
public sealed record JournalLine(long Id, string Date, string Title, string Detail, bool Warning = false);
