namespace MelnoVel.Core.Academy;

/// <summary>Identité de jeu à afficher.</summary>
public sealed record PlayStyle(string Code, string Name, string Description, string Tip);

/// <summary>Résumé d'une compétence pour le bilan : note, volume et niveau.</summary>
public sealed record SkillDiagnosis(SkillId Skill, double Rating, int Attempts, double SuccessRate)
{
    /// <summary>Niveau lisible, déduit de la note.</summary>
    public string Level => ProgressService.LevelName(ProgressService.LevelOf(Rating));

    /// <summary>Assez d'essais pour que la note dise quelque chose.</summary>
    public bool Reliable => Attempts >= 4;
}
