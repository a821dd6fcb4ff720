/*
 * Produces a session's summary report, either by reading a stored one or by rebuilding it from the
 * rows the session recorded. Report prefers the stored copy and never saves anything, while
 * Complete always rebuilds the report and then hands it to Sessions.Finish. Build picks a route
 * from the session kind: exercise sessions read attempts from the academy repository and add
 * per-skill rating changes and situation lookups, while other sessions turn glossary review rows
 * into numbered items. Both routes end in SessionReportBuilder.Build.
 */
using MelnoVel.Core.Data;

namespace MelnoVel.Core.Academy;

/// <summary>Construit le bilan d'une séance à partir des tentatives qu'elle contient.</summary>
public sealed class HistoryService
{
    private readonly AcademyRepository _academy;
    private SituationGenerator? _generator;

    public HistoryService(MelnoVelDatabase db, SituationGenerator? generator = null)
    {
        _generator = generator; Sessions = new SessionRepository(db); _academy = new AcademyRepository(db);
    }

    public SessionRepository Sessions { get; }

    /// <summary>Le bilan d'une séance : l'enregistré s'il existe, sinon un calcul à la volée.</summary>
    public SessionReport? Report(long sessionId)
    {
        // A session with no EndedAt is reported as interrupted. An id with neither a stored report
        // nor a session row gives null.
        return Sessions.StoredReport(sessionId) is { } stored ? stored
            : Sessions.Get(sessionId) is { } s ? Build(s, interrupted: s.EndedAt is null) : null;
    }

    /// <summary>Termine une séance et fige son bilan.</summary>
    public SessionReport Complete(long sessionId, bool interrupted = false,
        IEnumerable<string>? nextSteps = null, string? positioning = null,
        double? globalRating = null, IReadOnlyDictionary<string, Situation>? known = null)
    {
        // An unknown id still gets a report: a placeholder summary stamped with the current time
        // stands in, so a report is built and then saved.
        var session = Sessions.Get(sessionId) ?? new SessionSummary(sessionId, "free", "Séance",
            DateTimeOffset.Now, null, 0, null, false);
        var report = Build(session, interrupted, nextSteps, positioning, globalRating, known);
        Sessions.Finish(sessionId, report);
        return report;
    }

    private SessionReport Build(SessionSummary s, bool interrupted, IEnumerable<string>? nextSteps = null,
        string? positioning = null, double? globalRating = null,
        IReadOnlyDictionary<string, Situation>? known = null)
    {
        if (SessionKinds.IsExercise(s.Kind))
            return BuildDrill(s, interrupted, nextSteps, positioning, globalRating, known);

        // Reviews are capped at 5000 and ordered by Id, so item numbers (i + 1) follow recording
        // order.
        var reviews = Sessions.Reviews(sessionId: s.Id, limit: 5000).OrderBy(r => r.Id).ToList();
        var items = reviews.Select((r, i) =>
        {
            var term = Glossary.Find(r.Term);
            var category = term is null ? "Vocabulaire" : Glossary.CategoryName(term.Category);
            // Non-quiz rows show the term with its English and definition, plus a self-assessed
            // label. Quiz rows show the definition as the prompt, the chosen answer, and the term
            // as the expected answer. A wrong answer in either mode counts as MinorError.
            return r.Mode != "quiz"
                ? new ReportItem(i + 1, category, term is null ? r.Term : $"{term.Term} ({term.English}) : {term.Definition}",
                    r.Correct ? "Je savais" : "À revoir", "", r.Correct ? Verdict.Correct : Verdict.MinorError)
                : new ReportItem(i + 1, category, term?.Definition ?? r.Term, r.Chosen ?? "", r.Term,
                    r.Correct ? Verdict.Correct : Verdict.MinorError);
        }).ToList();
        // The end time is the last review's CreatedAt. With no reviews it falls back to EndedAt,
        // and then to StartedAt.
        return SessionReportBuilder.Build(s.Kind, s.Title, s.StartedAt, reviews.Count == 0 ? s.EndedAt ?? s.StartedAt : reviews[^1].CreatedAt,
            items, null, interrupted, nextSteps);
    }

    /// <summary>Bilan d'une séance d'exercices : tentatives individuelles.</summary>
    private SessionReport BuildDrill(SessionSummary s, bool interrupted,
        IEnumerable<string>? nextSteps, string? positioning, double? globalRating,
        IReadOnlyDictionary<string, Situation>? known)
    {
        var attempts = _academy.GetAttempts(sessionId: s.Id).OrderBy(a => a.Id).ToList();
        var items = attempts.Select((a, i) =>
        {
            var situation = Resolve(a.SituationId, known);
            return new ReportItem(i + 1, Skills.Get(a.Skill).Name,
                situation?.Question ?? $"{Skills.Get(a.Skill).Name} · {Skills.FormatName(a.Format)} · difficulté {a.Difficulty}",
                Label(situation, a.Chosen), Label(situation, a.Recommended), a.Verdict, a.EvLoss,
                SituationId: a.SituationId, Difficulty: a.Difficulty);
        }).ToList();

        var skillChanges = SkillChanges(attempts);
        // The total duration is passed only when the summed DurationMs is positive. A sum of zero
        // becomes null.
        return SessionReportBuilder.Build(s.Kind, s.Title, s.StartedAt, attempts.Count == 0 ? s.EndedAt ?? s.StartedAt : attempts[^1].CreatedAt,
            items, skillChanges, interrupted, nextSteps, positioning, globalRating,
            attempts.Sum(a => a.DurationMs) is > 0 ? attempts.Sum(a => a.DurationMs) : null);
    }

    private List<SkillChange> SkillChanges(List<AttemptRow> attempts)
    {
        if (attempts.Count == 0) return new();
        // The local user's full attempt history is loaded so the rating just before this session's
        // first attempt at each skill can be found.
        var all = _academy.GetAttempts(AcademyRepository.LocalUser);
        var profile = _academy.GetProfile();
        // Skills with no earlier attempt start from the prior rating of the self-declared level,
        // or from the initial rating if no level is set.
        var start = profile.SelfLevel is { } self ? SelfLevels.Get(self).PriorRating : ProgressService.InitialRating;
        // Changes are sorted by the skill's position in Skills.All. A skill missing from that list
        // gets index -1 and sorts first.
        return attempts.GroupBy(a => a.Skill).Select(g =>
        {
            var first = g.Min(a => a.Id);
            var before = all.Where(a => a.Skill == g.Key && a.Id < first).OrderByDescending(a => a.Id).FirstOrDefault();
            // For example, if a skill's attempts here have ids 12 and 15 and the latest earlier
            // attempt (id 9) ended at rating 1050, the change runs from 1050 to attempt 15's
            // RatingAfter. Its count is 2 and its mean score is rounded to 3 decimals.
            return new SkillChange(g.Key, before?.RatingAfter ?? start,
                g.OrderBy(a => a.Id).Last().RatingAfter, g.Count(), Math.Round(g.Average(a => a.Score), 3));
        }).OrderBy(c => Skills.All.ToList().FindIndex(x => x.Id == c.Skill)).ToList();
    }

    private Situation? Resolve(string id, IReadOnlyDictionary<string, Situation>? known)
    {
        if (known is not null && known.TryGetValue(id, out var s)) return s;
        if (_generator is null) return null;
        // Any exception from the generator becomes null, so the item falls back to the skill,
        // format and difficulty text.
        try { return _generator.FromId(id); } catch (Exception) { return null; }
    }

    /// <summary>
    /// Returns the matching option's label, or the raw option id when the situation or the option
    /// is missing.
    /// </summary>
    private static string Label(Situation? s, string optionId) => s?.Options.FirstOrDefault(o => o.Id == optionId)?.Label ?? optionId;
}
