/*
 * Records that summarize decision quality, comparing play after tilt triggers with normal play.
 */
namespace MelnoVel.Core.Mental;

public sealed record DecisionQuality(int Decisions, int Errors, int MajorErrors, double EvLossBb, int TooLoose)
{
    public double ErrorRate => Decisions == 0 ? 0 : (double)Errors / Decisions;
    public double Accuracy => 1 - ErrorRate;
    public double EvLossPerDecision => Decisions == 0 ? 0 : EvLossBb / Decisions;
    public double LooseShare => Errors == 0 ? 0 : (double)TooLoose / Errors;
}

public sealed record TiltReport(TiltLevel Level, int Events, int BadBeats, int BigLosses, int Tournaments, DecisionQuality After, DecisionQuality Normal, string Message)
{
    /// <summary>
    /// This is in percentage points: normal 0.90 and after 0.75 gives 15. The value is negative
    /// when play after tilt is more accurate.
    /// </summary>
    public double AccuracyDrop => (Normal.Accuracy - After.Accuracy) * 100;
}
