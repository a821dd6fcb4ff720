using MelnoVel.Core.Academy;

namespace MelnoVel.Core.Training;

/// <summary>Recommandation du coach pour la décision courante du joueur.</summary>
public sealed record CoachAdvice
{
    public required AdviceKind Kind { get; init; }
    public required string Headline { get; init; }
    public required string Reason { get; init; }

    /// <summary>Équité brute estimée (contre les ranges estimées).</summary>
    public double Equity { get; init; }
    public double RequiredEquity { get; init; }
    public int ToCall { get; init; }
    public int Pot { get; init; }
    public double CallEv { get; init; }          // EV du call (en jetons)
    public double StackBb { get; init; }
    public int Opponents { get; init; }
    /// <summary>
    /// Empty by default, so an unset list reads as no ranges rather than null.
    /// </summary>
    public IReadOnlyList<string> OpponentRanges { get; init; } = Array.Empty<string>();
    public bool PushFoldZone { get; init; }
    public int SuggestedRaiseTo { get; init; }

    // --- Enrichissement pédagogique ---
    /// <summary>Principe de jeu mobilisé par cette décision.</summary>
    public string Concept { get; init; } = "";
    /// <summary>Sur quoi repose l'analyse (simulation d'équité, jeu de push-fold…).</summary>
    public string Source { get; init; } = "Équité contre les ranges estimées";
    /// <summary>True si la décision renvoie à une requête SRS ou une carte de référence push-fold.</summary>
    public bool FromReference { get; init; }
    /// <summary>Analyses supplémentaires (spot connu, faiblesse récurrente, pot odds brutes…).</summary>
    public IReadOnlyList<string> Insights { get; init; } = Array.Empty<string>();
    /// <summary>EV estimée (en jetons) de chaque option, pour ce point de décision.</summary>
    public IReadOnlyList<OptionEv> Options { get; init; } = Array.Empty<OptionEv>();
    /// <summary>
    /// Defaults to 1 rather than 0, so a record built without it still holds a nonzero big blind.
    /// </summary>
    public int BigBlind { get; init; } = 1;
    /// <summary>Compétence ciblée du moteur adaptatif (null si le coup ne souligne pas une lacune).</summary>
    public SkillId? Skill { get; init; }
}

/// <summary>Évaluation du choix réel du joueur par le coach.</summary>
public sealed record CoachFeedback(bool Good, string Text, double EvLost, bool Major = false)
{
    /// <summary>Verdict structuré (dérivé ; portée conservée pour garder le constructeur à 4 paramètres).</summary>
    public Verdict Verdict { get; init; } = Good ? Verdict.Correct : Major ? Verdict.MajorError : Verdict.MinorError;
}

/// <summary>Statistiques de session du coach.</summary>
public sealed class CoachSession
{
    public int Decisions { get; private set; }
    public int Good { get; private set; }
    public double EvLost { get; private set; }
    /// <summary>
    /// Returns 0 instead of dividing by zero when no decision was added; otherwise a fraction from
    /// 0 to 1, e.g. 3 good out of 4 gives 0.75.
    /// </summary>
    public double Accuracy => Decisions == 0 ? 0 : (double)Good / Decisions;

    /// <summary>
    /// Each call counts one decision, so adding the same feedback twice counts it twice.
    /// </summary>
    internal void Add(CoachFeedback f)
    {
        Decisions++;
        if (f.Good) Good++;
        // Summed for every feedback, good or not, with no sign check, so any loss a good verdict
        // carries still counts.
        EvLost += f.EvLost;
    }
}
