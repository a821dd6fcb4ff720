namespace MelnoVel.App.ViewModels;

/// <summary>대시보드 성향 한 줄</summary>
public sealed record TendencyBar(string Name, string Explain, int Count, double Ratio);
