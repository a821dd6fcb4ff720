namespace MelnoVel.App.ViewModels;

/// <summary>One presentable way a session's single most-damaging hand evaluated.</summary>
public sealed record PivotalLine(
    string Title, string Cards, string Board, string Delta, bool Positive,
    string Verdict, string Explanation, string Luck);
