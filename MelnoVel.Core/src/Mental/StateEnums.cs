namespace MelnoVel.Core.Mental;

public static class MentalKinds
{
    /// <summary>
    /// These are compared as exact strings, so changing one stops it matching the key it used to
    /// match.
    /// </summary>
    public const string CheckIn = "checkin";
    public const string Session = "session";
    /// <summary>Clé du profil de tilt.</summary>
    public const string TiltProfile = "tilt_profile";
}

/// <summary>Prêt à jouer ; jamais « diagnostic », jamais du jugement sur la personne.</summary>
public enum ReadinessLevel { Green, Caution, Rest }

/// <summary>Facteurs de tilt.</summary>
public enum TiltTrigger
{
    /// <summary>
    /// Winning is also a trigger, so a trigger is not always a loss.
    /// </summary>
    BadBeat,
    Downswing,
    Mistakes,
    Revenge,
    Boredom,
    Fatigue,
    Winning,
    Money,
}

public enum SessionKind { Training, Online, Live }

/// <summary>
/// Niveau de tilt, distinct de <see cref="ReadinessLevel"/>.
/// </summary>
public enum TiltLevel { NotEnoughData, None, Light, Strong }
