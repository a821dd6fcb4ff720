using MelnoVel.Core.Strategy;

namespace MelnoVel.Core.Academy;

/// <summary>Lignes renvoyées (attempts + ses colonnes récentes).</summary>
public sealed record AttemptRow(
    long Id, string SituationId, SkillId Skill, PokerFormat Format, int Difficulty,
    string Mode, string? Chosen, string? Recommended, Verdict Verdict, double Score,
    double? EvLoss, long? DurationMs, double RatingAfter, string Source, DateTimeOffset CreatedAt,
    long? SessionId = null, string? Fingerprint = null);
