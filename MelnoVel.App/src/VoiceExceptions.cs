namespace MelnoVel.App;

/// <summary>Une exception précise que l'interface sait lire et afficher.</summary>
public class VoiceException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>Aucune parole de l'utilisateur n'a pu être récupérée.</summary>
public sealed class NothingHeardException(string problem) : VoiceException(problem)
{
    /// <summary>
    /// Holds the same text as the exception message.
    /// </summary>
    public string Problem { get; } = problem;
}
