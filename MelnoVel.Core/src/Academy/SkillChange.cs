namespace MelnoVel.Core.Academy;

// Évolution d'une compétence suite au programme du jour : valeurs avant/après la
// séance, nombre de situations et score moyen ; Delta arrondi au dixième.
public sealed record SkillChange(SkillId Skill, double Before, double After, int Count, double AverageScore)
{
    /// <summary>
    /// Math.Round rounds midpoints to even. For example, Before 3.0 and After 3.25 give a Delta of
    /// 0.2.
    /// </summary>
    public double Delta => Math.Round(After - Before, 1);
}
