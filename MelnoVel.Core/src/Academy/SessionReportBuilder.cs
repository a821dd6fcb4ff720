/*
 * Turns a list of graded answers into a session report. Each verdict maps to a weight, the mean
 * weight is the session score, and that score maps to a letter grade. Build groups the items by
 * category and picks strengths and weaknesses from each category's mean score. It then adds
 * next-step advice chosen from error counts, skill averages and the overall score. The session
 * kind switches the wording between exercises (decisions, lost BB) and vocabulary (words).
 */
using System.Globalization;
using System.Linq;

namespace MelnoVel.Core.Academy;

/// <summary>
/// Calcul pur du bilan de séance.
///
/// Conventions :
///   verdict Correct=1.0, Acceptable=0.75, MinorError=0.4, MajorError=0.0
///   grade : A ≥0.9 · B ≥0.75 · C ≥0.6 · D ≥0.4 · E sinon
/// </summary>
public static class SessionReportBuilder
{
    /// <summary>Score pondéré d'une décision (cf. conventions).</summary>
    public static double ScoreOf(Verdict v) => v switch
    {
        Verdict.Correct => 1.0,
        Verdict.Acceptable => 0.75,
        Verdict.MinorError => 0.4,
        _ => 0.0,
    };

    /// <summary>Note lettre attribuée à un score (cf. conventions).</summary>
    public static string GradeOf(double score) => score switch
    {
        >= 0.9 => "A",
        >= 0.75 => "B",
        >= 0.6 => "C",
        >= 0.4 => "D",
        _ => "E",
    };

    /// <summary>Libellé affiché d'un verdict.</summary>
    public static string VerdictName(Verdict v) => v switch
    {
        Verdict.Correct => "Correct",
        Verdict.Acceptable => "Acceptable",
        Verdict.MinorError => "Imprécision",
        _ => "Erreur",
    };

    /// <summary>
    /// French culture used to format lost-BB amounts, so 1.5 prints as "1,5".
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>
    /// Assemble le bilan (points forts/points faibles par catégorie, prochaines
    /// actions, note A–E) sous forme pragmatique — pas de jargon statistique.
    /// </summary>
    public static SessionReport Build(
        string kind,
        string title,
        DateTimeOffset startedAt,
        DateTimeOffset endedAt,
        IReadOnlyList<ReportItem> items,
        IReadOnlyList<SkillChange>? skills = null,
        bool interrupted = false,
        IEnumerable<string>? nextSteps = null,
        string? positioning = null,
        double? globalRating = null,
        long? durationMs = null)
    {
        int count = items.Count;
        // An empty list gives a score of 0 instead of calling Average on an empty sequence.
        // Example: Correct, Acceptable, MinorError and MajorError average (1 + 0.75 + 0.4 + 0) / 4
        // = 0.5375, which is grade D.
        double score = count == 0 ? 0.0 : items.Average(i => ScoreOf(i.Verdict));
        int correct = items.Count(i => i.Verdict == Verdict.Correct);
        int acceptable = items.Count(i => i.Verdict == Verdict.Acceptable);
        int minor = items.Count(i => i.Verdict == Verdict.MinorError);
        int major = items.Count(i => i.Verdict == Verdict.MajorError);
        // Items with no EV loss count as zero. Only this session total is rounded to two decimals;
        // per-category sums stay unrounded.
        double lost = Math.Round(items.Sum(i => i.EvLossBb ?? 0.0), 2);

        bool exercise = SessionKinds.IsExercise(kind);
        // The unit word feeds Plural in the strength lines and the headline.
        string unit = exercise ? "décision" : "mot";

        // ------ Agrégats par catégorie ------
        var cats = items
            .GroupBy(i => i.Category)
            .Select(g => (
                Category: g.Key,
                Count: g.Count(),
                Score: g.Average(i => ScoreOf(i.Verdict)),
                Ok: g.Count(i => !i.IsError),
                Major: g.Count(i => i.Verdict == Verdict.MajorError),
                Lost: g.Sum(i => i.EvLossBb ?? 0.0)))
            .ToList();

        // A. Points forts : score >= 0.80 et >= 2 réponses.
        var strengths = cats
            .Where(c => c.Score >= 0.8 && c.Count >= 2)
            .OrderByDescending(c => c.Score)
            .Select(c => $"{c.Category} : {c.Ok}/{c.Count} {Plural(unit, c.Ok)} {(exercise ? "justes" : "connus")}")
            .ToList();
        // Fallback strength for when no category qualifies, for instance when every category has a
        // single answer, but the overall score still reaches 0.8.
        if (strengths.Count == 0 && count > 0 && score >= 0.8)
        {
            strengths.Add($"Série solide : {correct + acceptable}/{count} réponses justes");
        }

        // B. Points faibles.
        var weaknesses = cats
            .Where(c => c.Score < 0.6 || c.Major > 0)
            .OrderBy(c => c.Score)
            .Select(c =>
            {
                // Vocabulary sessions only list words to review. Ok counts items whose IsError is
                // false, so Count minus Ok is the number of missed words.
                if (!exercise)
                    return $"{c.Category} : {c.Count - c.Ok} mot(s) à revoir sur {c.Count}";
                // The BB fragment is added only above 0.005, which leaves out amounts too small to
                // matter. "0.##" prints at most two decimals.
                string sev = $"{c.Major} erreur(s), {c.Ok}/{c.Count} juste(s){(c.Lost > 0.005 ? ", " + c.Lost.ToString("0.##", Fr) + " BB perdues" : "")}";
                return $"{c.Category} : {sev}";
            })
            .ToList();

        // C. Prochaines actions.
        var actions = new List<string>(nextSteps ?? Array.Empty<string>());
        // Both minor and major errors count toward the replay advice.
        int errs = minor + major;
        if (errs > 0)
        {
            actions.Add(exercise
                ? $"Rejouez vos {errs} erreur(s) avec « Revoir mes erreurs » : les mêmes situations, pour fixer la bonne réponse."
                : $"Les {errs} mot(s) ratés reviendront dans 10 minutes en cartes mémoire : revenez-y avant la fin de la journée.");
        }
        // Compétence la plus faible : entraînement libre une difficulté en dessous.
        if (exercise)
        {
            // Takes the skill with the lowest AverageScore. A null skills list yields null, which
            // skips this advice.
            SkillChange? weakest = skills?
                .OrderBy(s => s.AverageScore)
                .FirstOrDefault();
            if (weakest is not null && weakest.AverageScore < 0.6)
                actions.Add($"Travaillez « {Skills.Get(weakest.Skill).Name} » en entraînement libre, une difficulté en dessous, jusqu'à 8 réponses justes sur 10.");
        }
        // Needs at least five answers and a score of at least 0.85. Sessions whose kind is
        // "assessment" never get the level-up suggestion.
        if (exercise && count >= 5 && score >= 0.85 && kind != "assessment")
            actions.Add("Plus de 85 % de réussite : passez à la difficulté supérieure pour continuer à progresser.");
        if (!exercise && count >= 5 && score >= 0.9)
            actions.Add("Vocabulaire bien maîtrisé : essayez un filtre de niveau « Avancé » ou une autre catégorie.");
        // This default guarantees that NextSteps is never empty.
        if (actions.Count == 0)
            actions.Add("Continuez à ce rythme : une séance courte chaque jour vaut mieux qu'une longue par semaine.");

        // Correct and Acceptable answers both count as right. The grade shown here comes from the
        // unrounded score.
        string headline = count == 0
            ? "Aucune réponse enregistrée dans cette séance."
            : $"{correct + acceptable}/{count} {Plural(unit, count)} justes · note {GradeOf(score)}" +
              (exercise && major > 0 ? $" · {major} erreur(s) majeure(s)" : "") +
              (interrupted ? " · séance interrompue" : "");

        // DurationMs prefers the value passed in; otherwise it is computed from the two timestamps
        // and clamped to 0 when endedAt precedes startedAt. Grade becomes a dash for an empty
        // session instead of the "E" that a score of 0 would give.
        return new SessionReport
        {
            Kind = kind,
            Title = title,
            StartedAt = startedAt,
            EndedAt = endedAt,
            Interrupted = interrupted,
            Count = count,
            Score = Math.Round(score, 4),
            Correct = correct,
            Acceptable = acceptable,
            MinorErrors = minor,
            MajorErrors = major,
            EvLostBb = lost,
            DurationMs = durationMs ?? (long)Math.Max(0, (endedAt - startedAt).TotalMilliseconds),
            Grade = count == 0 ? "–" : GradeOf(score),
            Headline = headline,
            Skills = skills ?? Array.Empty<SkillChange>(),
            Items = items,
            Strengths = strengths,
            Weaknesses = weaknesses,
            NextSteps = actions,
            Positioning = positioning,
            GlobalRating = globalRating,
        };
    }

    /// <summary>
    /// Counts of 0 and 1 keep the singular, so the output reads "1 mot" and "2 mots".
    /// </summary>
    private static string Plural(string unit, int n) => n <= 1 ? unit : unit + "s";
}
