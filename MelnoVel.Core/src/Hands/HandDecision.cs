using MelnoVel.Core.Academy;

namespace MelnoVel.Core.Hands;

/// <summary>
/// The rich result of coaching one hand-decision spot, returned by the
/// scoped hand coach («MelnoVel.HandCoach.Coach»). <see cref="Spot"/>
/// is the causal situation signature used to pick a school lesson (e.g.
/// "preflop:BTN|depth&lt;8|pot0", "flop:BTN/BB/3:way"); <see cref="Facts"/> is
/// the ordered, verified evidence the coach reasoned from, in the language
/// of the existing verdicts ("Nashpush", "pot odds", "sizing/SPR",
/// "troisième barreau"); <see cref="EvLossBb"/> is the est. points of
/// equity LOST to the recommendation, negative when the hero's own play
/// holds more than the Nash solution aims for. The coach NEVER invents a
/// number: it reports exactly one of the ladders the solver measured, or
/// none, and <see cref="EvUnit"/> says which one.
/// </summary>
public sealed record HandDecision(
    SkillId Skill,
    HandStreet Street,
    string Spot,
    string Chosen,
    string Recommended,
    Verdict Verdict,
    double Score,
    double? EvLossBb,
    // Unit of EvLossBb, in the language of the coach's verdict line:
    // "nash" for an engine-measured loss against the Nash solution, "best" for a
    // best-response loss against the exploitable bot, or null when nothing was measured.
    // A verdict must never name a figure in a unit other than the one it was computed in.
    string? EvUnit,
    IReadOnlyList<string> Facts,
    string? Limits,
    string Note);
