/*
 * Immutable records carry a session's debrief data: one record per Hero decision with its coach
 * context, one per hand with its stack results, stack points, and flagged pivotal hands. A
 * HandRecord holds integer indexes in DecisionIndexes, and a PivotalHand wraps a HandRecord with a
 * verdict string and an explanation.
 */
using System.Collections.Generic;
using MelnoVel.Core.Academy;

namespace MelnoVel.Core.Debrief;

/// <summary>One Hero decision inside a hand, stored with the coach context.</summary>
public sealed record DecisionRecord
{
    public int HandNumber { init; get; }
    public string Street { init; get; } = "";
    public string Position { init; get; } = "";
    public string HeroCards { init; get; } = "";
    public string Board { init; get; } = "";
    public string Action { init; get; } = "";
    public string Recommended { init; get; } = "";
    public double PotBb { init; get; }
    public double ToCallBb { init; get; }
    public double StackBb { init; get; }
    public int Opponents { init; get; }
    /// <summary>
    /// Both equity figures are nullable, so a decision can carry no equity value at all.
    /// </summary>
    public double? Equity { init; get; }
    public double? RequiredEquity { init; get; }
    public Verdict Verdict { init; get; }
    public double EvLossBb { init; get; }
    public SkillId? Skill { init; get; }
    public string Method { init; get; } = "";
    public string Comment { init; get; } = "";
}

/// <summary>Hand-level data consumed by pivotal selection, swing graphs and luck box.</summary>
public sealed record HandRecord
{
    public int HandNumber { init; get; }
    public int Level { init; get; }
    public string Blinds { init; get; } = "";
    public int BigBlind { init; get; }
    public string Position { init; get; } = "";
    public string HeroCards { init; get; } = "";
    public string Board { init; get; } = "";
    public int StackBefore { init; get; }
    public int StackAfter { init; get; }
    /// <summary>
    /// Positive means chips won. For example, StackBefore 1500 and StackAfter 1200 give -300.
    /// </summary>
    public int Delta => StackAfter - StackBefore;
    /// <summary>
    /// With BigBlind 100, a Delta of -300 gives -3.0. A zero BigBlind returns 0 rather than an
    /// infinite or NaN result.
    /// </summary>
    public double DeltaBb => BigBlind != 0 ? (double)Delta / BigBlind : 0;
    public bool WentToShowdown { init; get; }
    public string Opponents { init; get; } = "";
    public string Outcome { init; get; } = "";
    public double? AllInEquity { init; get; }
    public double? LuckChips { init; get; }
    public bool LuckApproximate { init; get; }
    /// <summary>
    /// Defaults to an empty array, so an unset list can be enumerated without a null check.
    /// </summary>
    public IReadOnlyList<int> DecisionIndexes { init; get; } = System.Array.Empty<int>();
}

public sealed record StackPoint(int Hand, int Stack);

public sealed record PivotalHand(HandRecord Hand, string Verdict, string Explanation);
