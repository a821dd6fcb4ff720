namespace MelnoVel.Core.Training;

/// <summary>
/// Table style of one bot ("tempérament"). The four tendencies (Looseness, Aggression, BluffFrequency,
/// CallingTendency) are each in [0, 1]; the action thresholds the bot reasons with are derived from them
/// unless a preset sets them explicitly.
/// </summary>
public sealed record BotStyle(
    string Name, double Looseness, double Aggression, double BluffFrequency, double CallingTendency)
{
    /// <summary>
    /// These initializers run only when the record is constructed, so a `with` copy that changes
    /// Looseness or Aggression keeps the old ranges. Example: Looseness 0.5 and Aggression 0.6 give
    /// OpenRange 0.1 + 0.25 × 0.3 = 0.175.
    /// </summary>
    public double OpenRange { get; init; } = 0.1 + 0.25 * Looseness * Aggression; // 10–35 % of hands opened
    public double PlayRange { get; init; } = 0.15 + 0.45 * Looseness; // 15–60 % played (opened/called)
    public double ThreeBetRange { get; init; } = 0.03 + 0.12 * Aggression * Looseness; // 3–15 % of hands 3-bet
    public double CallRange { get; init; } = 0.06 + 0.3 * CallingTendency * Looseness; // 6–36 % of hands called a raise

    //   OpenRange    = fraction of hands opened first in,
    //   PlayRange    = fraction of hands played at all,
    //   ThreeBetRange = 3-bet range when facing an open,
    //   CallRange     = calling range facing a raise.
    public static readonly BotStyle Tag = new("Serré-agressif", 0.20, 0.75, 0.08, 0.30)
    {
        OpenRange = 0.19,
        PlayRange = 0.20,
        ThreeBetRange = 0.06,
        CallRange = 0.10,
    };

    public static readonly BotStyle Lag = new("Large-agressif", 0.65, 0.80, 0.18, 0.40)
    {
        OpenRange = 0.34,
        PlayRange = 0.37,
        ThreeBetRange = 0.13,
        CallRange = 0.17,
    };

    public static readonly BotStyle Rock = new("Serré-passif", 0.15, 0.25, 0.02, 0.35)
    {
        OpenRange = 0.05,
        PlayRange = 0.15,
        ThreeBetRange = 0.025,
        CallRange = 0.08,
    };

    public static readonly BotStyle Station = new("Calling station", 0.70, 0.15, 0.03, 0.85)
    {
        OpenRange = 0.04,
        PlayRange = 0.55,
        ThreeBetRange = 0.02,
        CallRange = 0.42,
    };

    /// <summary>
    /// Explicit values are not bound by the derived spans. Maniac opens 60 % and plays 68 %, beyond
    /// the 35 % and 60 % caps.
    /// </summary>
    public static readonly BotStyle Maniac = new("Maniaque", 0.85, 0.95, 0.35, 0.50)
    {
        OpenRange = 0.60,
        PlayRange = 0.68,
        ThreeBetRange = 0.30,
        CallRange = 0.28,
    };

    public static readonly BotStyle Regular = new("Régulier", 0.40, 0.55, 0.10, 0.45)
    {
        OpenRange = 0.16,
        PlayRange = 0.26,
        ThreeBetRange = 0.05,
        CallRange = 0.14,
    };

    /// <summary>
    /// Declared after the presets because static initializers run in textual order; placed earlier,
    /// it would hold nulls.
    /// </summary>
    public static IReadOnlyList<BotStyle> All { get; } = [Tag, Lag, Rock, Station, Maniac, Regular];
}
