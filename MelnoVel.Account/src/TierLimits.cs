namespace MelnoVel.Account;

/// <summary>
/// Les niveaux d'adhésion et leurs plafonds.
/// </summary>
/// <param name="ExercisesPerDay">null = illimité.</param>
/// <param name="TournamentsPerDay">null = illimité.</param>
/// <param name="HistoryDays">null = illimitée.</param>
public sealed record TierLimits(
    int? ExercisesPerDay,
    int? TournamentsPerDay,
    int? HistoryDays,
    bool ExpertBots,
    bool AllThemes,
    bool LiveTournament,
    bool Voice,
    int CoachPerDay,
    int CoachPerMonth);
