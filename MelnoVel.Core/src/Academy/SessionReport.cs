/*
 * Holds the summary of one session as an immutable record. Every stored property defaults to an
 * empty string, an empty list or zero, so a report built without some fields still gives usable
 * values. Two derived values sit on top of the stored counts: the success rate and the total of
 * minor and major errors.
 */
namespace MelnoVel.Core.Academy;

/// <summary>Bilan d'une séance (construit par <see cref="SessionReportBuilder"/>, stocké en JSON).</summary>
public sealed record SessionReport
{
    public string Kind { get; init; } = "";
    public string Title { get; init; } = "";
    public DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset EndedAt { get; init; }
    public bool Interrupted { get; init; }
    /// <summary>
    /// Count is the divisor of SuccessRate. With Count 10, Correct 6 and Acceptable 2, the rate is
    /// (6 + 2) / 10 = 0.8. A Count of 0 gives a rate of 0 rather than a division by zero.
    /// </summary>
    public int Count { get; init; }
    public double Score { get; init; }
    public int Correct { get; init; }
    public int Acceptable { get; init; }
    public int MinorErrors { get; init; }
    public int MajorErrors { get; init; }
    public double EvLostBb { get; init; }
    public long DurationMs { get; init; }
    public string Grade { get; init; } = "";
    public string Headline { get; init; } = "";
    public IReadOnlyList<SkillChange> Skills { get; init; } = Array.Empty<SkillChange>();
    public IReadOnlyList<ReportItem> Items { get; init; } = Array.Empty<ReportItem>();
    public IReadOnlyList<string> Strengths { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Weaknesses { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> NextSteps { get; init; } = Array.Empty<string>();
    public string? Positioning { get; init; }
    public double? GlobalRating { get; init; }

    /// <summary>Part des réponses justes (correctes ou acceptables), de 0 à 1.</summary>
    public double SuccessRate => Count == 0 ? 0 : (double)(Correct + Acceptable) / Count;
    /// <summary>Erreurs mineures et majeures.</summary>
    public int Errors => MinorErrors + MajorErrors;
}
