namespace MelnoVel.Core.Academy;

//! Les badges sont des agrégats **calculés**, jamais un compteur
//! incrémenté : on peut les recalculer n'importe quand sans incohérence.

public sealed record Badge(
    string Code,
    string Name,
    string Description,
    string Category,
    string Icon,
    int Tier = 0,
    SkillId? Skill = null);

/// <summary>
/// EarnedAt is the time stored when the badge was first earned, and an ignored re-award keeps it.
/// </summary>
public sealed record EarnedBadge(Badge Badge, DateTimeOffset EarnedAt);
