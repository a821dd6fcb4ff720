using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MelnoVel.Account;

/// <summary>Niveaux d'abonnement, du plus restreint au plus complet.</summary>
public enum Tier { Free, Starter, Pro, Elite }

/// <summary>Fonctionnalités débloquées selon le niveau.</summary>
public enum Feature
{
    /// <summary>
    /// Members take consecutive numeric values from zero in declaration order. Inserting or
    /// reordering a member changes the numeric value of every member after it, so anything holding
    /// those values as integers would then read a different feature.
    /// </summary>
    Exercises, Tournament, FullHistory, ExpertBots, TableThemes,
    /// <summary>
    /// These members continue the same numbering as the line above. Order within and across these
    /// lines matters just as much as it does for the first line.
    /// </summary>
    Lab, LiveTournament, Voice, PredefinedPrograms, PersonalPlan,
    /// <summary>
    /// The trailing comma after the last member is allowed by the language. A new member appended
    /// after it keeps the values of all existing members unchanged.
    /// </summary>
    IntensiveMode, HandAnalysis, MentalRoutines, TiltDetector, MentalCoach,
    CoachIa,
}

/// <summary>Présentation d'un niveau d'abonnement.</summary>
public sealed record TierInfo(
    Tier Tier,
    string Id,
    string Name,
    string Tagline,
    decimal Monthly,
    decimal Yearly,
    bool Recommended,
    IReadOnlyList<string> Highlights)
{
    /// <summary>Économie réalisée en choisissant le paiement annuel, en euros.</summary>
    public decimal YearlySaving => Monthly * 12 - Yearly;
}

/// <summary>Quotas d'un niveau d'abonnement. Les valeurs nulles signifient « illimité ».</summary>
public sealed record TierLimits(
    int? ExercisesPerDay,
    int? TournamentsPerDay,
    int? HistoryDays,
    bool ExpertBots,
    bool FullHistory,
    bool AllTableThemes,
    bool PredefinedPrograms,
    int CoachMessagesPerMonth,
    int FreeQuestionsPerMonth,
    bool LiveTournament,
    bool Voice)
{
    /// <summary>Tous les thèmes de table.</summary>
    public bool AllThemes => AllTableThemes;

    /// <summary>Questions au coach IA par mois.</summary>
    public int CoachPerMonth => FreeQuestionsPerMonth;
}

/// <summary>Catalogue des niveaux d'abonnement.</summary>
public static class Tiers
{
    /// <summary>
    /// Prices are formatted with a fixed French culture rather than the thread's current culture,
    /// so the decimal separator is always a comma whatever the host locale. With the "0.00"
    /// pattern, 9.99M becomes "9,99 €", 99.9M becomes "99,90 €", zero becomes "0,00 €", and the
    /// Starter yearly saving (9.99 × 12 − 99.90 = 19.98) becomes "19,98 €". The instance returned
    /// by GetCultureInfo is read-only, so sharing it across threads through this static field
    /// cannot change the format.
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>Les quatre niveaux, du gratuit au plus complet.</summary>
    public static readonly IReadOnlyList<TierInfo> All = new[]
    {
        new TierInfo(Tier.Free, "free", "Free",
            "Découvrir MelnoVel AI et commencer à progresser.",
            decimal.Zero, decimal.Zero, false,
            new[]
            {
                "Bilan de niveau et style de jeu",
                "Révisions espacées de vos erreurs",
                "15 exercices corrigés par jour",
                "Corrections pédagogiques",
                "Coach IA : 5 questions par mois",
                "1 tournoi d'entraînement par jour",
                "Statistiques de progression",
                "Historique des 7 derniers jours",
            }),
        new TierInfo(Tier.Starter, "starter", "Starter",
            "Progresser à son rythme avec un entraînement régulier.",
            9.99M, 99.90M, false,
            new[]
            {
                "60 exercices corrigés par jour",
                "Coach IA intégré aux exercices",
                "Chatbot IA : 60 questions par mois",
                "5 programmes thématiques (5 à 7 jours)",
                "5 tournois d'entraînement par jour",
                "Tournoi du soir entre élèves",
                "Tendances d'erreur détaillées et historique complet",
            }),
        new TierInfo(Tier.Pro, "pro", "Pro",
            "Améliorer son niveau grâce à un suivi personnalisé.",
            19.99M, 199.90M, true,
            new[]
            {
                "Exercices et tournois illimités",
                "Coach IA et chatbot libre : 300 questions par mois",
                "Plan personnalisé sur 4 semaines",
                "Adversaires experts",
                "Évaluation détaillée des compétences",
                "Recommandations et suivi des performances",
            }),
        new TierInfo(Tier.Elite, "elite", "Elite",
            "Exploiter son potentiel avec les outils avancés.",
            39.99M, 399.90M, false,
            new[]
            {
                "Tout le contenu de Pro",
                "Coach IA : 800 questions par mois",
                "Mode intensif du plan personnalisé",
                "Analyses approfondies des performances",
                "Accès prioritaire aux nouvelles fonctionnalités",
                "Analyse de vos mains Winamax et PokerStars",
            }),
    };

    /// <summary>Renvoie les informations du niveau donné.</summary>
    public static TierInfo Info(Tier t) => All[(int)t];

    /// <summary>Renvoie les quotas du niveau donné.</summary>
    public static TierLimits Limits(Tier t) => t switch
    {
        Tier.Free => new TierLimits(
            ExercisesPerDay: 15,
            TournamentsPerDay: 1,
            HistoryDays: 7,
            ExpertBots: false,
            FullHistory: false,
            AllTableThemes: false,
            PredefinedPrograms: false,
            CoachMessagesPerMonth: 2,
            FreeQuestionsPerMonth: 5,
            LiveTournament: false,
            Voice: false),
        Tier.Starter => new TierLimits(
            ExercisesPerDay: 60,
            TournamentsPerDay: 5,
            HistoryDays: null,
            ExpertBots: false,
            FullHistory: true,
            AllTableThemes: true,
            PredefinedPrograms: true,
            CoachMessagesPerMonth: 10,
            FreeQuestionsPerMonth: 60,
            LiveTournament: true,
            Voice: true),
        Tier.Pro => new TierLimits(
            ExercisesPerDay: null,
            TournamentsPerDay: null,
            HistoryDays: null,
            ExpertBots: true,
            FullHistory: true,
            AllTableThemes: true,
            PredefinedPrograms: true,
            CoachMessagesPerMonth: 25,
            FreeQuestionsPerMonth: 300,
            LiveTournament: true,
            Voice: true),
        Tier.Elite => new TierLimits(
            ExercisesPerDay: null,
            TournamentsPerDay: null,
            HistoryDays: null,
            ExpertBots: true,
            FullHistory: true,
            AllTableThemes: true,
            PredefinedPrograms: true,
            CoachMessagesPerMonth: 60,
            FreeQuestionsPerMonth: 800,
            LiveTournament: true,
            Voice: true),
        _ => Limits(Tier.Free),
    };

    /// <summary>Convertit un identifiant texte en niveau. Inconnu ⇒ Free.</summary>
    public static Tier Parse(string id)
    {
        // Ids are compared with ordinal, case-sensitive equality, so "Pro" or " pro" match nothing
        // and fall back to Free. No entry has a null Id, so a null argument also ends up as Free.
        // Plans.TierOf relies on this after splitting on the underscore: "elite_monthly" gives
        // "elite" and therefore Elite, while "gold_yearly" gives "gold" and therefore Free.
        var match = All.FirstOrDefault(t => t.Id == id);
        // FirstOrDefault yields null for a reference record when nothing matches, and the
        // null-conditional access turns that into the Free fallback. Parse therefore never throws,
        // but it also cannot tell an unknown id from a real "free" id.
        return match?.Tier ?? Tier.Free;
    }

    /// <summary>Identifiant texte d'un niveau.</summary>
    public static string Id(Tier t) => Info(t).Id;

    /// <summary>Nom affiché d'un niveau.</summary>
    public static string Name(Tier t) => Info(t).Name;

    /// <summary>Prix affiché en euros, format français (« 9,99 € »).</summary>
    public static string Price(decimal amount) => amount.ToString("0.00", Fr) + " €";
}

/// <summary>Noms canoniques des formules d'abonnement.</summary>
public static class Plans
{
    /// <summary>Formule gratuite.</summary>
    public const string Free = "free";

    /// <summary>Suffixe des formules facturées au mois.</summary>
    public const string Monthly = "monthly";

    /// <summary>Suffixe des formules facturées à l'année.</summary>
    public const string Yearly = "yearly";

    /// <summary>Toutes les formules payantes, mensuelles et annuelles.</summary>
    public static IReadOnlyList<string> Paid { get; } = Tiers.All
        .Where(t => t.Tier != Tier.Free)
        .SelectMany(t => new[] { Of(t.Tier, false), Of(t.Tier, true) })
        .ToList();

    /// <summary>Formule d'un niveau selon la période.</summary>
    public static string Of(Tier tier, bool yearly) =>
        Tiers.Id(tier) + "_" + (yearly ? Yearly : Monthly);

    /// <summary>True pour les formules payantes connues.</summary>
    public static bool IsPaid(string plan) =>
        plan is not null && (Paid.Contains(plan) || plan == Monthly || plan == Yearly);

    /// <summary>True pour les formules facturées à l'année.</summary>
    public static bool IsYearly(string plan) =>
        plan == Yearly || (plan?.EndsWith("_" + Yearly, System.StringComparison.Ordinal) ?? false);

    /// <summary>Niveau associé à une formule. Inconnue ⇒ Free.</summary>
    public static Tier TierOf(string plan) => plan switch
    {
        null or Free => Tier.Free,
        Monthly or Yearly => Tier.Starter,
        _ => Tiers.Parse(plan.Split('_')[0]),
    };

    /// <summary>Nom affiché (« Free », « Starter annuel », …).</summary>
    public static string Name(string plan) => TierOf(plan) == Tier.Free
        ? "Free"
        : Tiers.Name(TierOf(plan)) + " " + (IsYearly(plan) ? "annuel" : "mensuel");

    /// <summary>Montant facturé pour une formule, en euros.</summary>
    public static decimal PriceOf(string plan) => IsYearly(plan)
        ? Tiers.Info(TierOf(plan)).Yearly
        : Tiers.Info(TierOf(plan)).Monthly;
}

/// <summary>Statuts d'abonnement renvoyés par l'API.</summary>
public static class SubscriptionStatus
{
    /// <summary>Aucun abonnement (formule Free ou pas encore chargé).</summary>
    public const string None = "none";

    /// <summary>Période d'essai Stripe en cours.</summary>
    public const string Trialing = "trialing";

    /// <summary>Abonnement actif.</summary>
    public const string Active = "active";

    /// <summary>Paiement en retard (carte refusée, relances Stripe en cours).</summary>
    public const string PastDue = "past_due";

    /// <summary>Abonnement annulé.</summary>
    public const string Canceled = "canceled";
}

/// <summary>Limites du coach IA (analyse de main et chat libre), contrôlées aussi côté serveur.</summary>
public static class CoachLimits
{
    /// <summary>Longueur maximale d'une question du chat libre, en caractères.</summary>
    public const int MaxQuestionLength = 1000;

    /// <summary>Longueur maximale du contexte de main envoyé avec une question du chat libre.</summary>
    public const int MaxContextLength = 8000;

    /// <summary>Nombre maximal de messages conservés dans l'historique du chat.</summary>
    public const int MaxHistory = 12;
}

/// <summary>Limites des fonctions vocales (synthèse et reconnaissance).</summary>
public static class SpeechLimits
{
    /// <summary>Longueur maximale d'un texte synthétisé en voix, en caractères.</summary>
    public const int MaxChars = 800;
}
