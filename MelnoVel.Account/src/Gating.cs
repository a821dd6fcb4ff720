namespace MelnoVel.Account;

/// <summary>Résultat d'une question posée à la formule — autorisé, ou refusé avec une raison affichable.</summary>
public sealed record GateResult(bool Allowed, string? Reason = null)
{
    /// <summary>Réponse positive neutre, réutilisable telle quelle.</summary>
    public static readonly GateResult Ok = new(true);
}

/// <summary>Ce qu'un <see cref="Tier"/> autorise, par question précise et non par comparaison numérique.</summary>
public sealed class FeatureGate
{
    /// <summary>Construit l'autorisation active pour une formule.</summary>
    public FeatureGate(Tier tier)
    {
        Tier = tier;
        // Tier has no setter, so limits resolved once here stay valid for the gate's whole
        // lifetime.
        Limits = Tiers.Limits(tier);
    }

    /// <summary>La formule active.</summary>
    public Tier Tier { get; }

    /// <summary>Ses limites, déjà résolues pour ne pas les rechercher à chaque question.</summary>
    public TierLimits Limits { get; }

    /// <summary>Vrai pour toute formule payante — le drapeau premium du jeton.</summary>
    public bool Premium => Tier >= Tier.Starter;

    /// <summary>Le nom tel qu'il apparaît à l'écran.</summary>
    public string TierName => Tiers.Name(Tier);

    /// <summary>La formule supérieure, pour le message « Passez à … » d'un refus — « Elite » en haut de l'échelle.</summary>
    private string? Next => Tier switch
    {
        Tier.Free => "Starter",
        Tier.Starter => "Pro",
        _ => "Elite",
    };

    /// <summary>Lancer un exercice est-il encore permis aujourd'hui ?</summary>
    /// <param name="doneToday">Le nombre déjà réussi aujourd'hui.</param>
    /// <param name="assessment">Vrai pour le bilan initial, qui ne consomme jamais de quota.</param>
    /// <remarks>
    /// Le bilan initial passe <b>toujours</b>, y compris le jour même où le quota quotidien est atteint.
    /// </remarks>
    public GateResult CanStartExercises(int doneToday, bool assessment)
    {
        // The assessment skips the check entirely, and a null cap means no daily limit. With a cap
        // of 5, the refusal starts once doneToday reaches 5, so exactly 5 exercises fit in a day.
        if (!assessment && Limits.ExercisesPerDay is { } cap && doneToday >= cap)
        {
            return new GateResult(false,
                $"Votre formule {TierName} permet {cap} exercices corrigés par jour (vous en avez fait {doneToday}). " +
                $"Revenez demain, ou passez à la formule {Next} pour en faire davantage.");
        }
        return GateResult.Ok;
    }

    /// <summary>Combien un compte plafonné peut encore lancer aujourd'hui — <c>null</c> quand le palier est
    /// illimité et que la question n'a pas de réponse utile.</summary>
    public int? ExercisesLeft(int doneToday) =>
        Limits.ExercisesPerDay is { } cap ? Math.Max(0, cap - doneToday) : null;

    /// <summary>Peut-il lancer un tournoi d'entraînement de plus aujourd'hui ?</summary>
    /// <param name="startedToday">Le nombre déjà lancé aujourd'hui.</param>
    /// <remarks>
    /// La question ne se pose qu'au moment d'en commencer un neuf.
    /// </remarks>
    public GateResult CanStartTournament(int startedToday)
    {
        // A null cap means unlimited. The count excludes the tournament about to start, so a cap
        // of 1 refuses once one has already started today.
        if (Limits.TournamentsPerDay is { } cap && startedToday >= cap)
        {
            // The plural suffix follows the cap: 1 gives "tournoi", 2 gives "tournois".
            return new GateResult(false,
                $"Votre formule {TierName} permet {cap} tournoi{(cap > 1 ? "s" : "")} d'entraînement par jour. " +
                $"Revenez demain, ou passez à la formule {Next}.");
        }
        return GateResult.Ok;
    }

    /// <summary>Une fonctionnalité précise est-elle ouverte par la formule ?</summary>
    public bool Has(Feature f) => f switch
    {
        Feature.Exercises or Feature.Tournament or Feature.Lab => true,   // ouverts à tous, sans contrainte
        Feature.FullHistory => Limits.HistoryDays is null,
        Feature.ExpertBots => Limits.ExpertBots,
        Feature.TableThemes => Limits.AllThemes,
        Feature.LiveTournament => Limits.LiveTournament,
        Feature.Voice => Limits.Voice,
        Feature.PredefinedPrograms => Tier >= Tier.Starter,
        Feature.PersonalPlan => Tier >= Tier.Pro,
        Feature.IntensiveMode => Tier >= Tier.Elite,
        Feature.HandAnalysis => Tier >= Tier.Elite,
        Feature.MentalRoutines => Tier >= Tier.Starter,
        Feature.TiltDetector => Tier >= Tier.Pro,
        Feature.MentalCoach => Tier >= Tier.Pro,
        Feature.CoachIa => Limits.CoachPerMonth > 0,
        _ => false,
    };

    /// <summary>La date à partir de laquelle l'historique est lisible, ou <c>null</c> quand il est
    /// illimité.</summary>
    public DateTimeOffset? HistorySince(DateTimeOffset now)
    {
        if (Limits.HistoryDays is not { } days)
        {
            return null;
        }
        // Whole days are subtracted and the time of day is kept. With 30 history days, the window
        // opens exactly 30 days before now.
        return now.AddDays(-days);
    }
}
