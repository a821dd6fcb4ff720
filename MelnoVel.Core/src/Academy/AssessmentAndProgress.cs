/*
 * Defines two immutable records with value equality: an assessment item and a weekly report of
 * exercise results.
 */
using MelnoVel.Core.Strategy;

namespace MelnoVel.Core.Academy;

public sealed record AssessmentItem(
    SkillId Skill,
    PokerFormat Format,
    int Difficulty,
    int Seed);

/// <summary>
/// List members compare by reference, so reports holding equal contents in different list instances
/// are unequal.
/// </summary>
public sealed record WeeklyReport(
    int Exercises,
    double SuccessRate,
    double PreviousSuccessRate,
    long TrainingMinutes,
    IReadOnlyList<(SkillId Skill, double Gain)> Improved,
    IReadOnlyList<(SkillId Skill, int Count)> PersistentErrors,
    IReadOnlyList<SkillId> NextFocus);
