using MelnoVel.Core.Debrief;

namespace MelnoVel.Core.Mental;

/// <summary>A tilt trigger: a bad-luck event that can put someone on tilt.</summary>
public sealed record TiltTriggerInfo(
    TiltTrigger Trigger,
    string Name,
    string Description,
    string Signs,
    string Remedy);

/// <summary>A single questionnaire question: "Après un coup dur…".</summary>
public sealed record TiltQuestion(int Index, TiltTrigger Trigger, string Text);

/// <summary>One trigger's score: points out of a maximum.</summary>
public sealed record TriggerScore(TiltTriggerInfo Info, int Points, int Max)
{
    /// <summary>
    /// A trigger with no possible points scores 0 rather than dividing by zero.
    /// </summary>
    public double Ratio => Max == 0 ? 0 : (double)Points / Max;
    /// <summary>
    /// Math.Round rounds halves to even, so 1 of 8 points (12.5) shows as 12.
    /// </summary>
    public int Percent => (int)Math.Round(Ratio * 100);
    /// <summary>
    /// Thresholds are compared against the unrounded ratio, so 2 of 3 points (0.666…) is "Modéré",
    /// not "Fort".
    /// </summary>
    public string Level => Ratio switch { >= 0.67 => "Fort", >= 0.34 => "Modéré", _ => "Faible" };
}

/// <summary>Global result of the trigger questionnaire.</summary>
public sealed record TiltProfileResult(IReadOnlyList<TriggerScore> Scores)
{
    /// <summary>At most three triggers where the response is marked (≥ 34%).</summary>
    public IReadOnlyList<TriggerScore> Main =>
        Scores.Where(s => s.Ratio >= 0.34).Take(3).ToList();

    /// <summary>Average across all triggers, in percent.</summary>
    public int OverallPercent => (int)Math.Round(Scores.Average(s => s.Ratio) * 100);

    /// <summary>True when the money trigger is strong (≥ 67%).</summary>
    public bool MoneyPressure =>
        Scores.First(s => s.Info.Trigger == TiltTrigger.Money).Ratio >= 0.67;

    /// <summary>
    /// One-line global summary:
    /// "Vos déclencheurs principaux : x, y, z. Connaître ses déclencheurs, c'est déjà la moitié du travail : vous saurez…".
    /// </summary>
    public string Summary => Main.Count == 0
        ? "Vous semblez peu sensible au tilt. Gardez quand même la routine : le tilt arrive souvent quand on s'y attend le moins."
        : $"Vos déclencheurs principaux : {string.Join(", ", Main.Select(m => m.Info.Name.ToLowerInvariant()))}. " +
          "Connaître ses déclencheurs, c'est déjà la moitié du travail : vous saurez reconnaître les signes et appliquer la parade.";
}
