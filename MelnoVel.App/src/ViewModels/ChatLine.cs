namespace MelnoVel.App.ViewModels;

/// <summary>Une réplique du fil : du coach ou du joueur.</summary>
public sealed record ChatLine(bool FromCoach, string Text);

/// <summary>Une voix proposée au coach : identifiant et nom affiché.</summary>
public sealed record VoiceChoice(string Id, string Name);
