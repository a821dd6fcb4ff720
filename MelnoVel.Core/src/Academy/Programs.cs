namespace MelnoVel.Core.Academy;

/// <summary>Une ligne de programme (résultat de lecture).</summary>
public sealed record ProgramItem(long Id, SkillId Skill, MelnoVel.Core.Strategy.PokerFormat Format,
    int Difficulty, int Target, int Done, string Reason)
{
    /// <summary>
    /// A target of zero counts as completed.
    /// </summary>
    public bool Completed => Done >= Target;
}

/// <summary>Programme d’une période (ou d’un jour de cours quand CourseDay n’est pas null).</summary>
public sealed record TrainingProgram(long Id, string Kind, string PeriodStart,
    IReadOnlyList<ProgramItem> Items, int? CourseDay = null)
{
    public int Target => Items.Sum(i => i.Target);
    /// <summary>
    /// Each item's progress is capped at its target, so items 5/3 and 0/2 give 3 of 5.
    /// </summary>
    public int Done => Items.Sum(i => Math.Min(i.Done, i.Target));
}
