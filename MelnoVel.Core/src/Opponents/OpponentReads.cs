namespace MelnoVel.Core.Opponents;

/// <summary>
/// Ce qu'un adversaire a fait, tel qu'on le rapporte.
/// </summary>
public sealed record ObservedAction(
    int Street,
    string Player,
    ObservedKind Kind);

/// <summary>
/// Une lecture d'adversaire, toujours dispos&#233;e avec ses chiffres et son raisonnement.
/// </summary>
public sealed record OpponentRead(
    OpponentProfile Profile,
    string Confidence,
    string Reason)
{
    /// <summary>Le nom du profil, tel qu'on le montre.</summary>
    public string Name => Profiles.Name(Profile);
}

/// <summary>
/// Un point faible de l'adversaire, et ce qu'il faut en faire.
/// </summary>
public sealed record Exploit(string Action, string Why);
