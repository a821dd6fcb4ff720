/*
 * Holds the results of a tournament review as immutable records: one tally per skill, and one
 * tournament record carrying the outcome, decision counts, scores and the detailed lists behind
 * them. Every property is init-only, so values are fixed once an object initializer or `with`
 * expression builds the record.
 */
using System;
using System.Collections.Generic;
using MelnoVel.Core.Academy;

namespace MelnoVel.Core.Debrief;

/// <summary>
/// Positional record, so two reviews with the same four values compare equal.
/// </summary>
public sealed record SkillReview(SkillId Skill, int Decisions, int Errors, double EvLossBb);

public sealed record TournamentDebrief
{
    public long Id { get; init; }
    public DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset EndedAt { get; init; }
    public int Players { get; init; }
    public int FinishPosition { get; init; }
    public int HandsPlayed { get; init; }
    public int StartingStack { get; init; }
    public int FinalStack { get; init; }
    public double Score { get; init; }
    /// <summary>
    /// Defaults to an empty string, so an unset grade reads as "" and not null.
    /// </summary>
    public string Grade { get; init; } = "";
    public int Decisions { get; init; }
    public int GoodDecisions { get; init; }
    public int MajorErrors { get; init; }
    public double EvLossBb { get; init; }
    public double LuckChips { get; init; }
    /// <summary>
    /// Each list starts as an empty array, so readers can enumerate it without a null check unless
    /// an initializer sets it to null.
    /// </summary>
    public IReadOnlyList<StackPoint> StackCurve { get; init; } = Array.Empty<StackPoint>();
    public IReadOnlyList<HandRecord> Hands { get; init; } = Array.Empty<HandRecord>();
    public IReadOnlyList<DecisionRecord> DecisionList { get; init; } = Array.Empty<DecisionRecord>();
    public IReadOnlyList<PivotalHand> Pivotal { get; init; } = Array.Empty<PivotalHand>();
    public IReadOnlyList<SkillReview> SkillReviews { get; init; } = Array.Empty<SkillReview>();
    public IReadOnlyList<SkillId> RecommendedSkills { get; init; } = Array.Empty<SkillId>();
    public string Summary { get; init; } = "";
}
