/*
 * Three immutable records holding strings and flags; equality compares all fields by value.
 */
namespace MelnoVel.App.ViewModels;

public sealed record FeedbackLine(bool Good, string Text);

public sealed record EvOptionLine(string Label, string Ev, bool Best);

public sealed record RewardLine(string Icon, string Name, string Description);
