using MelnoVel.Core.Mental;

namespace MelnoVel.App.ViewModels;

/// <summary>Option of the session-type selector.</summary>
public sealed record SessionKindChoice(SessionKind Kind, string Name);
