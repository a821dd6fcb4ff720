using MelnoVel.Core.Academy;

namespace MelnoVel.Core.Hands;

/// <summary>One parsed hand:
/// the hand itself, what you did in it, and how every decision scored.</summary>
public sealed record AnalyzedHand(
    string Key,
    HandSite Site,
    string HandId,
    DateTime PlayedAt,
    bool Tournament,
    string Stakes,
    string Hero,
    string HeroCards,
    string Position,
    int Players,
    double NetBb,
    double StackBb,
    bool Vpip,
    bool Pfr,
    bool ThreeBetChance,
    bool ThreeBet,
    bool SawFlop,
    bool Showdown,
    bool WonShowdown,
    int Aggressive,
    int Passive,
    IReadOnlyList<HandDecision> Decisions)
{
    /// <summary>The most costly decision in the hand, or <c>null</c>
    /// if there weren't any to judge.</summary>
    public Verdict? Worst => Decisions.Count == 0
        ? null
        : Decisions.Max(d => d.Verdict);

    /// <summary>The hand held at least one decision the trainer would flag.</summary>
    public Boolean HasError => Decisions.Any(d => d.Verdict is
        Verdict.MinorError or Verdict.MajorError);
}
