namespace MelnoVel.Core.Academy;

/// <summary>
/// Diagnostic synthétique du joueur à partir de ses sessions et mains analysées :
/// exactitude des décisions, lacunes mathématiques (cotes, EV, équité), compétences
/// du moteur Skills réellement sollicitées.
/// </summary>
public sealed record PlayerDiagnosis(
    int Decisions,
    double DecisionAccuracy,
    IReadOnlyDictionary<Tendency, int> Tendencies,
    int MathAttempts,
    double MathAccuracy,
    int Overestimates,
    int Underestimates,
    double? AverageSeconds,
    double? EvLossPer100,
    PlayStyle Style,
    IReadOnlyList<SkillDiagnosis> Skills,
    IReadOnlyList<SkillId> Strengths,
    IReadOnlyList<SkillId> Priorities,
    IReadOnlyList<string> Advice)
{
    /// <summary>Occurrences d'une tendance (0 si absente).</summary>
    public int Count(Tendency t) => Tendencies.TryGetValue(t, out int c) ? c : 0;

    /// <summary>
    /// Tendances marquées — présence significative rapportée au bon dénominateur :
    /// pour la tendance mathématique (<see cref="Tendency.Math"/>), la fraction de
    /// <see cref="MathAttempts"/> ; pour les tendances de décision, la fraction de
    /// <see cref="Decisions"/>. Au moins deux occurrences et 12 % du dénominateur.
    /// </summary>
    public IReadOnlyList<Tendency> MainTendencies =>
        Tendencies
            .Where(kv => kv.Value >= 2 &&
                         kv.Value >= 0.12 * Math.Max(1, kv.Key == Tendency.Math ? MathAttempts : Decisions))
            .OrderByDescending(kv => kv.Value)
            .Select(kv => kv.Key)
            .ToList();
}
