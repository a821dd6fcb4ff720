namespace MelnoVel.Core.Academy;

/// <summary>Mémoire long terme du coach IA : ce qui compte sur le joueur, d’une
/// conversation à l’autre.</summary>
public sealed record CoachMemoryEntry(long Id, string Kind, string Content, string CreatedAt);
