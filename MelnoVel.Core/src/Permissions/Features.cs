/*
 * Defines the feature codes that permission rules are keyed on, their French labels and the
 * conversion of usage contexts to text codes. All lists the nine codes that a permission check
 * accepts, and any other code is refused as unknown. LiveSensitive marks the four codes that also
 * need a documented source and verification date in the Live context.
 */
namespace MelnoVel.Core.Permissions;

// Codes de fonctionnalité soumis aux règles de permission.
public static class Features
{
    public const string ScreenCapture = "SCREEN_CAPTURE";
    public const string VisionRecognition = "VISION_RECOGNITION";
    public const string HandRecording = "HAND_RECORDING";
    public const string OpponentStatsCollection = "OPPONENT_STATS_COLLECTION";
    public const string OpponentStatsDisplay = "OPPONENT_STATS_DISPLAY";
    public const string EquityCalculator = "EQUITY_CALCULATOR";
    public const string GtoAnalysis = "GTO_ANALYSIS";
    public const string StrategyAdvice = "STRATEGY_ADVICE";
    public const string ReplayAnalysis = "REPLAY_ANALYSIS";

    /// <summary>
    /// Per-feature decisions for a platform come back in this order.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        ScreenCapture, VisionRecognition, HandRecording, OpponentStatsCollection,
        OpponentStatsDisplay, EquityCalculator, GtoAnalysis, StrategyAdvice, ReplayAnalysis,
    };

    // Fonctionnalités considérées « temps réel » : elles exigent une autorisation live vérifiée.
    public static readonly IReadOnlySet<string> LiveSensitive = new HashSet<string>
    {
        OpponentStatsDisplay, EquityCalculator, GtoAnalysis, StrategyAdvice,
    };

    /// <summary>
    /// An unknown code is returned as it stands instead of throwing.
    /// </summary>
    public static string Label(string code) => code switch
    {
        ScreenCapture => "Capture d'écran des tables",
        VisionRecognition => "Reconnaissance visuelle",
        HandRecording => "Enregistrement des mains",
        OpponentStatsCollection => "Collecte de statistiques adverses",
        OpponentStatsDisplay => "Affichage des statistiques adverses",
        EquityCalculator => "Calculs d'équité / cotes",
        GtoAnalysis => "Analyse GTO",
        StrategyAdvice => "Recommandations stratégiques",
        ReplayAnalysis => "Analyse de replay",
        _ => code,
    };
}

/// <summary>
/// Converts UsageContext values to and from upper-case text codes.
/// </summary>
public static class ContextCodes
{
    // Code du contexte en majuscules (Live → LIVE) ; Parse ignore la casse.
    public static string ToCode(this UsageContext c) => c.ToString().ToUpperInvariant();
    /// <summary>
    /// Case is ignored, so "live" and "LIVE" both parse, and Enum.Parse throws on a name that
    /// matches no value.
    /// </summary>
    public static UsageContext Parse(string code) => Enum.Parse<UsageContext>(code, ignoreCase: true);
}
