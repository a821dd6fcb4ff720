namespace MelnoVel.Core.Mental;

/// <summary>The player's raw answers to the tilt questionnaire, one score
/// per item. This is only the row's shape.</summary>
public sealed record TiltAnswers(IReadOnlyList<int> Scores);
