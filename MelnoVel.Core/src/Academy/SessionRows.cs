namespace MelnoVel.Core.Academy;

/// <summary>
/// Ligne légère du suivi de session, pour les listes (évite de charger les items).
/// </summary>
public sealed record SessionSummary(
    long Id,
    string Kind,
    string Title,
    DateTimeOffset StartedAt,
    DateTimeOffset? EndedAt,
    int Items,
    double? Score,
    bool HasReport);

/// <summary>
/// Une consultation/interrogation du glossaire.
/// </summary>
public sealed record GlossaryReviewRow(
    long Id,
    long? SessionId,
    string Term,
    string Mode,
    bool Correct,
    string Chosen,
    DateTimeOffset CreatedAt);
