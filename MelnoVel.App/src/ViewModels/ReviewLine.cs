using MelnoVel.Core.Academy;

namespace MelnoVel.App.ViewModels;

/// <summary>One skill of a session review: its name, a short detail, and whether it has graded errors.</summary>
public sealed record ReviewLine(SkillId Skill, string Name, string Detail, bool HasErrors);
