using System.Collections.Generic;

namespace MelnoVel.Core.Academy;

/// <summary>Bir günde gidilecek tek bir alıştırma bloğu — beceri, adet ve zorluk kayması.</summary>
public sealed record CourseStep(SkillId Skill, int Count, int DifficultyOffset = 0);

/// <summary>Bir kurs gününün içeriği: bugünün amacı ve alıştırma bloğları.</summary>
public sealed record CourseDay(string Title, string Goal, IReadOnlyList<CourseStep> Steps);
