using MelnoVel.Core.Strategy;

namespace MelnoVel.Core.Academy;

/// Test de diagnostic adaptatif.
///
/// Parcours : les compétences tournent, dans un ordre mélangé. La difficulté
/// évolue par compétence (réussite → plus dur, échec → plus facile).
///
/// Déterministe à partir d'une graine.
public sealed class AdaptiveAssessment
{
    private readonly List<SkillId> _skills;
    /// <summary>
    /// Difficulty always stays within 1..5, and Asked counts the answers recorded for that skill.
    /// </summary>
    private readonly Dictionary<SkillId, (PokerFormat Format, int Difficulty, int Asked)> _state = new();
    private readonly Random _rng;
    private readonly int _perSkill;
    private readonly Queue<SkillId> _round = new();
    private SkillId? _pending;

    public AssessmentLength Length { get; }

    /// <summary>
    /// Any length other than Quick asks 5 questions per skill.
    /// </summary>
    public static int PerSkill(AssessmentLength l) => l switch
    {
        AssessmentLength.Quick => 3,
        AssessmentLength.Complete => 5,
        _ => 5,
    };

    public AdaptiveAssessment(IEnumerable<(SkillId Skill, PokerFormat Format)> skills,
                              int startDifficulty, AssessmentLength length, int seed)
    {
        _rng = new Random(seed);
        _perSkill = PerSkill(length);
        // A repeated skill keeps its last format, so each skill is assessed once.
        foreach (var (s, f) in skills)
            _state[s] = (f, Math.Clamp(startDifficulty, 1, 5), 0);
        _skills = _state.Keys.ToList();
        Length = length;
    }

    /// <summary>
    /// For example, 4 skills with Quick give 4 × 3 = 12 questions.
    /// </summary>
    public int Total => _skills.Count * _perSkill;
    public int Asked => _state.Values.Sum(v => v.Asked);
    public bool Done => Asked >= Total;
    public IReadOnlyList<SkillId> Skills => _skills;
    public int DifficultyOf(SkillId s) => _state[s].Difficulty;

    /// La situation suivante. Null quand tout est posé.
    public AssessmentItem? Next()
    {
        // An unanswered item is served again instead of advancing. Item draws a new seed on each
        // call, so the repeat gets a different situation seed.
        if (_pending is { } unanswered)
            return Item(unanswered);

        if (Done) return null;

        // On tourne : chaque compétence avant qu'on ne repasse sur la première.
        if (_round.Count == 0)
            foreach (var s in _skills.Where(s => _state[s].Asked < _perSkill)
                                     .OrderBy(_ => _rng.Next()))
                _round.Enqueue(s);

        // This is reached when every skill has met its quota but Done is still false, for example
        // when extra answers were recorded for one skill.
        if (_round.Count == 0) return null;
        _pending = _round.Dequeue();
        return Item(_pending.Value);
    }

    private AssessmentItem Item(SkillId s) =>
        new(s, _state[s].Format, _state[s].Difficulty, _rng.Next(1, int.MaxValue));

    public void Record(SkillId skill, double score)
    {
        // Answers for a skill that is not in the test are ignored.
        if (!_state.TryGetValue(skill, out var v)) return;

        // A score of 0.75 or more raises difficulty by one, and below 0.4 lowers it by one. For
        // example, 5 with a score of 0.9 stays at 5 after clamping.
        var difficulty = score >= 0.75
            ? v.Difficulty + 1
            : score < 0.4
                ? v.Difficulty - 1
                : v.Difficulty;

        _state[skill] = (v.Format, Math.Clamp(difficulty, 1, 5), v.Asked + 1);
        // Recording a different skill still counts the answer but leaves the pending item in
        // place.
        if (_pending == skill) _pending = null;
    }
}
