namespace MelnoVel.App.ViewModels;

/// <summary>성장 기록 그래프 한 줄</summary>
public sealed record SkillProgressLine(string Name, string Level, double Rating, string Delta, bool Up);
