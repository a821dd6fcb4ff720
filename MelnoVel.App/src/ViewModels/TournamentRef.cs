namespace MelnoVel.App.ViewModels;

/// <summary>Reference to a tournament by its id.</summary>
public sealed record TournamentRef(long Id);
