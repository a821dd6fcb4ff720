namespace MelnoVel.Core.Opponents;

/// <summary>
/// Intention observable d'un joueur dans une action. Ce n'est pas un diagnostic
/// de personnalité : seulement ce qui s'est passé, pour étiqueter la preuve.
/// </summary>
public enum ObservedKind
{
    /// <summary>
    /// There is no Bet member here, unlike HandActionKind.
    /// </summary>
    Fold,
    Check,
    Call,
    Raise,
}

/// <summary>
/// Profil résultant ; un échantillon insuffisant donne <c>Unknown</c>, jamais un verdict forcé.
/// </summary>
public enum OpponentProfile
{
    /// <summary>
    /// Unknown is the first member, so default(OpponentProfile) is Unknown, the same result an
    /// insufficient sample gives.
    /// </summary>
    Unknown,
    /// <summary>Tight-Aggressive : joue serré et mise pour de la valeur.</summary>
    Tag,
    /// <summary>Loose-Aggressive : joue beaucoup de mains et les soutient par des mises.</summary>
    Lag,
    /// <summary>Très serré (« rock ») : peu de mains, encore moins de coups.</summary>
    Rock,
    /// <summary>Passif appelant tout : trop de suivis, ne relance pas.</summary>
    Station,
    /// <summary>Agressif en permanence : relance des mains faibles à l'excès.</summary>
    Maniac,
    /// <summary>Joueur régulier sans déviation marquée.</summary>
    Regular,
}
