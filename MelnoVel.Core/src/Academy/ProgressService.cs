/*
 * Tracks a player's per-skill ratings on a 0–100 scale and derives levels, daily programs,
 * courses, spaced reviews, ranks, exams and weekly reports from them through an AcademyRepository.
 * Update applies a logistic, Elo-like adjustment with caps on gains. Record runs Update on each
 * answer, persists the attempt, and in program mode tries to advance the active course.
 * GlobalRating averages rated skills in the preferred formats and feeds placement, promotion, rank
 * status and the coach text. Methods reread profile and skills from the repository on each call,
 * and several rank or course changes delete today's unstarted daily program so TodayProgram can
 * rebuild it.
 */
using MelnoVel.Core.Strategy;

namespace MelnoVel.Core.Academy;

/// <summary>Calcule la progression.</summary>
public sealed class ProgressService(AcademyRepository repo)
{
    /// <summary>
    /// Fallback rating used when no skill is rated yet, when a skill has no rating row in
    /// TodayProgram, and as the starting point for weekly gains.
    /// </summary>
    public const double InitialRating = 30;

    /// <summary>Tentatives minimales avant le grade avancé / expert (l'expert exige du volume).</summary>
    public const int AttemptsForAdvanced = 30, AttemptsForExpert = 60;

    /// <summary>
    /// Marge de progression par difficulté : une réponse ne peut pas porter la note au-delà de la
    /// note de la difficulté jouée + marge.
    /// </summary>
    public const double DifficultyMargin = 15;

    /// <summary>
    /// Bands of 20 points: 59.9 gives Intermediate and 60 gives Advanced; anything from 80 up, and
    /// anything below 0, falls into the outer bands.
    /// </summary>
    public static PlayerLevel LevelOf(double rating) => rating switch
    {
        < 20 => PlayerLevel.Beginner,
        < 40 => PlayerLevel.ConfirmedBeginner,
        < 60 => PlayerLevel.Intermediate,
        < 80 => PlayerLevel.Advanced,
        _ => PlayerLevel.Expert,
    };

    /// <summary>
    /// Any value not listed, Expert included, yields the last label.
    /// </summary>
    public static string LevelName(PlayerLevel l) => l switch
    {
        PlayerLevel.Beginner => "Débutant",
        PlayerLevel.ConfirmedBeginner => "Débutant confirmé",
        PlayerLevel.Intermediate => "Intermédiaire",
        PlayerLevel.Advanced => "Avancé",
        _ => "Expert",
    };

    /// <summary>Note produite par la difficulté à résoudre : 1→10, 2→30, 3→50, 4→70, 5→90.</summary>
    public static double DifficultyRating(int d) => 10d + 20d * (Math.Clamp(d, 1, 5) - 1);

    /// <summary>Difficulté adaptée à la note : celle dont la note est la plus proche.</summary>
    public static int RecommendedDifficulty(double rating)
    {
        // Inverts DifficultyRating and rounds: rating 45 gives (45−10)/20 = 1.75, rounded to 2,
        // plus 1 = difficulty 3 (rating 50). Math.Round rounds halves to even, so 40 gives 1.5 → 2
        // → difficulty 3, but 20 gives 0.5 → 0 → difficulty 1.
        return Math.Clamp((int)Math.Round((rating - DifficultyRating(1)) / 20d) + 1, 1, 5);
    }

    /// <summary>
    /// Logistic success probability with a spread of 12: equal ratings give 0.5, and a 30 player at
    /// difficulty 3 (rating 50) gets 1/(1+e^(20/12)) ≈ 0.16.
    /// </summary>
    public static double Expected(double rating, int difficulty) =>
        1 / (1 + Math.Exp(-(rating - DifficultyRating(difficulty)) / 12));

    /// <summary>
    /// Returns a modified copy of the rating and never writes anything. Example: rating 30, 5 prior
    /// practice attempts, difficulty 3, score 1 gives 30 + 6 × (1 − 0.16) ≈ 35.05, well under the
    /// cap of min(65, 59.9).
    /// </summary>
    public static SkillRating Update(SkillRating current, int difficulty, double score, bool assessment)
    {
        // Assessment answers move the rating most; practice moves it by 6 for the first 20
        // attempts, then by 4.
        double k = assessment ? 14 : (current.Attempts < 20 ? 6 : 4);
        double rating = current.Rating + k * (score - Expected(current.Rating, difficulty));

        int nextAttempts = current.Attempts + 1;
        // Caps apply only to gains; losses are limited only by the clamp to 0 below.
        if (rating > current.Rating)
        {
            // Plafond de progression : difficulté + marge, et volume de tentatives hors bilan.
            double cap = DifficultyRating(difficulty) + DifficultyMargin;
            // Outside assessments, attempt volume also bounds gains: under 30 attempts the rating
            // cannot pass 59.9, under 60 it cannot pass 79.9.
            if (!assessment)
                cap = Math.Min(cap, nextAttempts < AttemptsForAdvanced ? 59.9
                    : nextAttempts < AttemptsForExpert ? 79.9 : 100);
            // Taking the max with the current rating means a cap below it cannot turn a gain into
            // a loss: a 70 player succeeding at difficulty 1 (cap 25) stays at 70.
            rating = Math.Min(rating, Math.Max(current.Rating, cap));
        }

        rating = Math.Clamp(rating, 0, 100);

        // A success is a score of at least 0.75, the same threshold DueReviews uses for correct
        // answers.
        return current with
        {
            Rating = Math.Round(rating, 2),
            Attempts = nextAttempts,
            Successes = current.Successes + (score >= 0.75 ? 1 : 0),
        };
    }

    /// <summary>
    /// First throws if the repository has no rating row for the skill. Mode strings are compared
    /// exactly, and the attempt is saved before AdvanceCourse reads today's program.
    /// </summary>
    public SkillRating Record(Situation s, Evaluation e, string mode, long? durationMs, long? sessionId = null)
    {
        SkillRating current = repo.GetSkills().First(x => x.Skill == s.Skill);
        SkillRating updated = Update(current, s.Difficulty, e.Score, mode == "assessment");
        repo.SaveAttempt(AcademyRepository.LocalUser, s, e, mode, durationMs, updated, sessionId);
        if (mode == "program")
            AdvanceCourse();
        return updated;
    }

    /// <summary>
    /// Unrated skills and skills outside the preferred formats are excluded; the result is an
    /// unweighted mean rounded to one decimal, or 30 when nothing qualifies.
    /// </summary>
    public double GlobalRating()
    {
        IReadOnlyList<PokerFormat> formats = repo.GetProfile().PreferredFormats;
        var rated = repo.GetSkills().Where(s => s.Rated && Skills.Get(s.Skill).Formats.Any(formats.Contains)).ToList();
        return rated.Count == 0 ? InitialRating : Math.Round(rated.Average(s => s.Rating), 1);
    }


    /// <summary>
    /// An explicit profile setting wins; any other value, null included, falls back to the level of
    /// the measured global rating.
    /// </summary>
    public PlayerLevel ExplanationLevel()
    {
        UserProfile p = repo.GetProfile();
        return p.ExplanationLevel switch
        {
            "beginner" => PlayerLevel.Beginner,
            "intermediate" => PlayerLevel.Intermediate,
            "advanced" => PlayerLevel.Advanced,
            _ => LevelOf(GlobalRating()),
        };
    }

    /// <summary>
    /// Stores the declared level, then resets skill ratings to that level's prior through the
    /// repository.
    /// </summary>
    public void SetSelfLevel(SelfLevel level)
    {
        UserProfile p = repo.GetProfile();
        repo.SaveProfile(p with { SelfLevel = level });
        repo.SetPriorRatings(SelfLevels.Get(level).PriorRating);
    }

    // --- Bilan adaptatif ---

    public IReadOnlyList<(SkillId Skill, PokerFormat Format)> AvailableSkills(bool includeDeclared = false)
    {
        // With includeDeclared, reach is the higher of the declared level (0 when none) and the
        // acquired rank, compared by underlying value; otherwise it is the rank alone.
        UserProfile profile = repo.GetProfile();
        // Portée du bilan : le niveau déclaré (position de départ souhaitée), s'il est plus haut que le
        // grade acquis.
        SelfLevel reach = includeDeclared ? (SelfLevel)Math.Max((int)(profile.SelfLevel ?? 0), (int)profile.Rank)
            : profile.Rank;
        // Each qualifying skill yields one pair whose format is the first of its formats that the
        // player prefers.
        return Skills.All
            .Where(k => k.MinRank <= reach && k.Formats.Any(profile.PreferredFormats.Contains))
            .Select(k => (k.Id, k.Formats.First(profile.PreferredFormats.Contains)))
            .ToList();
    }

    public AdaptiveAssessment StartAssessment(AssessmentLength length, int seed)
    {
        UserProfile profile = repo.GetProfile();
        IReadOnlyList<int> support = (profile.SelfLevel is { } sl ? SelfLevels.Get(sl).AssessmentDifficulties : new[] { 1, 2, 3 });
        // Starts from the middle of the supported difficulties or one above the rank value,
        // whichever is higher, capped at 5: support {1,2,3} with rank value 2 gives max(2, 3) = 3.
        // The support list must not be empty.
        int start = Math.Max(support[support.Count / 2], Math.Min(5, (int)profile.Rank + 1));
        // Premier bilan : on part par défaut d'une difficulté moyenne, pas du plus facile.
        if (profile.AssessedAt is null)
            start = support[support.Count / 2];
        return new AdaptiveAssessment(AvailableSkills(includeDeclared: true), start, length, seed);
    }

    /// <summary>
    /// With a session id, every attempt in that session counts; otherwise only assessment-mode
    /// attempts from the last three hours, up to 5000, are used.
    /// </summary>
    public void CompleteAssessment(AssessmentLength length = AssessmentLength.Complete, long? sessionId = null)
    {
        UserProfile profile = repo.GetProfile();
        // Borné à la session en cours quand elle est connue.
        List<AttemptRow> attempts = sessionId is { } sid
            ? repo.GetAttempts(AcademyRepository.LocalUser, sessionId: sid)
            : repo.GetAttempts(AcademyRepository.LocalUser, DateTimeOffset.Now.AddHours(-3), 5000)
                .Where(a => a.Mode == "assessment")
                .ToList();
        var diag = Diagnosis.Analyze(attempts, repo.GetSkills(), profile.PreferredFormats);
        // The snapshot stores current ratings only for skills that were actually answered in these
        // attempts.
        var assessed = attempts.Select(a => a.Skill).ToHashSet();
        repo.SaveAssessment(
            length,
            GlobalRating(),
            diag.Style.Code,
            repo.GetSkills().Where(s => assessed.Contains(s.Skill)).ToDictionary(s => s.Skill, s => s.Rating));

        // Placement can only raise the rank; RankAt changes only when it does.
        SelfLevel placed = Ranks.Placement(GlobalRating());
        repo.SaveProfile(profile with
        {
            AssessedAt = DateTimeOffset.Now.ToString("o"),
            // Placement uniquement à la hausse (un bilan faible ne dégrade pas un grade acquis).
            Rank = placed > profile.Rank ? placed : profile.Rank,
            RankAt = placed > profile.Rank ? DateTimeOffset.Now.ToString("o") : profile.RankAt,
        });
        // Not forced, so only an unstarted program is removed and the next TodayProgram call can
        // rebuild it for the new rank.
        repo.DeleteUnstartedProgram("daily", DateTime.Today.ToString("yyyy-MM-dd"));
        repo.AddMemory(
            "assessment",
            $"Bilan de niveau terminé : niveau global {LevelName(LevelOf(GlobalRating()))} ({GlobalRating():0}/100), " +
            $"style « {diag.Style.Name} »" +
            (diag.Priorities.Count > 0 ? ", priorités : " + string.Join(", ", diag.Priorities.Select(s => Skills.Get(s).Name)) + "." : "."));
    }

    // --- Programme de progression ---

    public ActiveCourse? ActiveCourse() => repo.GetActiveCourse();

    /// <summary>
    /// Programme du jour, créé au premier appel de la journée : la journée du cours en cours, sinon
    /// les priorités du diagnostic complétées par les compétences accessibles les plus faibles.
    /// Le volume suit le temps disponible du profil (<see cref="Courses.Volume"/>).
    /// </summary>
    public TrainingProgram TodayProgram()
    {
        // Once a daily program exists it is returned unchanged for the rest of the day unless
        // something deletes it.
        string today = DateTime.Today.ToString("yyyy-MM-dd");
        if (repo.GetProgram("daily", today) is { } existing)
            return existing;
        UserProfile profile = repo.GetProfile();
        IReadOnlyList<SkillRating> ratings = repo.GetSkills();
        double Rating(SkillId s) => ratings.FirstOrDefault(r => r.Skill == s)?.Rating ?? InitialRating;
        // The format falls back to the skill's first format when none is preferred. Difficulty is
        // the recommended one shifted by the step offset and clamped to 1–5: rating 45 with offset
        // +1 gives 3 + 1 = 4.
        ProgramItem Item(SkillId s, int count, int offset, bool intensive, string reason)
        {
            IReadOnlyList<PokerFormat> formats = Skills.Get(s).Formats;
            return new ProgramItem(0, s, formats.FirstOrDefault(profile.PreferredFormats.Contains, formats[0]),
                Math.Clamp(RecommendedDifficulty(Rating(s)) + offset, 1, 5),
                Courses.Volume(count, profile.DailyMinutes, intensive), 0, reason);
        }

        // An unfinished course supplies today's steps; the stored courseDay of DaysDone + 1 is
        // what AdvanceCourse checks later.
        if (repo.GetActiveCourse() is { Finished: false } course)
            return repo.SaveProgram("daily", today,
                course.Today.Steps.Select(st => Item(st.Skill, st.Count, st.DifficultyOffset, course.Intensive, course.Today.Goal)),
                courseDay: course.DaysDone + 1);

        List<SkillId> available = AvailableSkills().Select(a => a.Skill).ToList();
        List<SkillId> priorities = Diagnose().Priorities.Where(available.Contains).ToList();
        // Diagnosis priorities come first, then the weakest accessible skills; Distinct keeps each
        // skill's first position and at most three items of five exercises are kept.
        IEnumerable<ProgramItem> items = priorities.Concat(available.OrderBy(Rating)).Distinct().Take(3)
            .Select(s => Item(s, 5, 0, false, priorities.Contains(s) ? "Priorité de votre diagnostic" : "Compétence à renforcer"));
        return repo.SaveProgram("daily", today, items);
    }

    /// <summary>Programme standard (académie ou intensif), commencé aujourd'hui.</summary>
    public ActiveCourse StartCourse(string code, bool intensive = false)
    {
        // An unknown course code throws ArgumentException.
        CourseTemplate t = Courses.Template(code) ?? throw new ArgumentException("Programme inconnu : " + code);
        return Begin(t.Code, t.Name, t.Days, intensive);
    }

    /// <summary>Plan personnalisé (priorités du diagnostic et compétences disponibles).</summary>
    public ActiveCourse StartPersonalCourse(bool intensive = false)
    {
        // An empty plan, when no skill is available in the player's formats, throws
        // InvalidOperationException.
        IReadOnlyList<CourseDay> days = Courses.Personal(Diagnose(), AvailableSkills().Select(s => s.Skill).ToList());
        if (days.Count == 0)
            throw new InvalidOperationException("Aucune compétence disponible pour vos formats de jeu.");
        return Begin("personal", "Mon plan personnalisé", days, intensive);
    }

    private ActiveCourse Begin(string code, string name, IReadOnlyList<CourseDay> days, bool intensive)
    {
        ActiveCourse c = repo.StartCourse(code, name, days, intensive);
        // Forced deletion of today's unstarted program makes the next TodayProgram call build from
        // the new course.
        repo.DeleteUnstartedProgram("daily", DateTime.Today.ToString("yyyy-MM-dd"), force: true);
        repo.AddMemory("course", $"Programme « {name} » commencé ({days.Count} jours{(intensive ? ", mode intensif" : "")}).");
        return c;
    }

    /// <summary>
    /// Does nothing without an active course; marks it stopped while keeping the days done.
    /// </summary>
    public void StopCourse()
    {
        ActiveCourse? c = repo.GetActiveCourse();
        if (c is null)
            return;
        repo.UpdateCourse(c.Id, c.DaysDone, "stopped");
        repo.DeleteUnstartedProgram("daily", DateTime.Today.ToString("yyyy-MM-dd"));
    }

    public bool ContinueCourseToday()
    {
        string today = DateTime.Today.ToString("yyyy-MM-dd");
        TrainingProgram? existing = repo.GetProgram("daily", today);
        // Lifted comparisons are false when no program exists, so this only fires when today's
        // program is complete and an unfinished course is active; deleting it lets TodayProgram
        // create the next course day.
        if (existing?.Done >= existing?.Target && repo.GetActiveCourse() is { Finished: false })
        {
            repo.DeleteUnstartedProgram("daily", today, force: true);
            return true;
        }
        return false;
    }

    private void AdvanceCourse()
    {
        TrainingProgram? today = repo.GetProgram("daily", DateTime.Today.ToString("yyyy-MM-dd"));
        // Only a completed program tied to a course day can advance the course.
        if (today?.CourseDay is not { } day || today.Done < today.Target)
            return;
        ActiveCourse? c = repo.GetActiveCourse();
        // Requiring DaysDone = day − 1 prevents double advancing: with DaysDone 2 and course day 3
        // done, the course moves to 3, and a later call sees 3 ≠ 2 and returns.
        if (c is null || c.DaysDone != day - 1)
            return;
        bool finished = day >= c.Days.Count;
        repo.UpdateCourse(c.Id, day, finished ? "done" : "active");
        if (finished)
            repo.AddMemory("course", $"Programme « {c.Name} » terminé ({c.Days.Count} jours).");
    }

    // --- Diagnostic / révision espacée ---

    public PlayerDiagnosis Diagnose()
    {
        // Uses the last 30 days (up to 400 attempts) and falls back to the latest 400 overall when
        // fewer than 8 of them are in decision skills.
        List<AttemptRow> recent = repo.GetAttempts(AcademyRepository.LocalUser, DateTimeOffset.Now.AddDays(-30), 400);
        if (recent.Count(a => Diagnosis.DecisionSkills.Contains(a.Skill)) < 8)
            recent = repo.GetAttempts(AcademyRepository.LocalUser, limit: 400);
        return Diagnosis.Analyze(recent, repo.GetSkills(), repo.GetProfile().PreferredFormats);
    }

    /// <summary>
    /// Same analysis restricted to one session's attempts.
    /// </summary>
    public PlayerDiagnosis Diagnose(long sessionId) =>
        Diagnosis.Analyze(repo.GetAttempts(AcademyRepository.LocalUser, limit: 5000, sessionId: sessionId), repo.GetSkills(), repo.GetProfile().PreferredFormats);

    /// <summary>
    /// Returns situation ids. Only situations with a minor or major error in the window qualify,
    /// and each situation's attempts are ordered by Id.
    /// </summary>
    public IReadOnlyList<string> DueReviews(int max = 10)
    {
        DateTime today = DateTime.Today;
        // Fenêtre de 60 jours : les situations en erreur plus anciennes reviennent aussi.
        return repo.GetAttempts(AcademyRepository.LocalUser, DateTimeOffset.Now.AddDays(-60), 3000)
            .GroupBy(a => a.SituationId)
            .Select(g => g.OrderBy(a => a.Id).ToList())
            .Where(h => h.Any(a => a.Verdict is Verdict.MinorError or Verdict.MajorError))
            .Select(h =>
            {
                // Réussites consécutives les plus récentes : deux suffisent à sortir de la liste.
                int trailing = 0;
                for (int i = h.Count - 1; i >= 0 && h[i].Score >= 0.75; i--)
                    trailing++;
                if (trailing >= 2)
                    return null;
                AttemptRow last = h[^1];
                // Revue le lendemain d'une erreur, quatre jours après une réussite isolée.
                int gap = trailing == 0 ? 1 : 4;
                // Compares local calendar dates: an error on one day is due the next day, and a
                // single success after errors is due four days later.
                return last.CreatedAt.LocalDateTime.Date <= today.AddDays(-gap)
                    ? last
                    : (AttemptRow?)null;
            })
            .Where(a => a is not null)
            .OrderByDescending(a => a!.Verdict == Verdict.MajorError)
            .ThenBy(a => a!.CreatedAt)
            .Take(max)
            .Select(a => a!.SituationId)
            .ToList();
    }

    // --- Coaching contextuel (LLM) ---

    /// <summary>Historique des bilans, du plus récent au plus ancien.</summary>
    public IReadOnlyList<AssessmentSnapshot> AssessmentHistory() => repo.GetAssessments();

    /// <summary>
    /// Builds a newline-separated text profile for the coach; each optional section is added only
    /// when it has content.
    /// </summary>
    public string CoachProfile()
    {
        UserProfile profile = repo.GetProfile();
        var lines = new List<string>()
        {
            $"Grade : {Ranks.Get(profile.Rank).Name}. Niveau global mesuré : {GlobalRating():0}/100.",
        };
        if (!string.IsNullOrEmpty(profile.Objective))
            lines.Add($"Objectif déclaré : {profile.Objective}.");
        lines.Add("Formats joués : " + string.Join(", ", profile.PreferredFormats.Select(Skills.FormatName)) + ".");
        // Only these two exception types are swallowed; any other failure in Diagnose still
        // propagates.
        try
        {
            PlayerDiagnosis diag = Diagnose();
            if (diag.Decisions + diag.MathAttempts > 0)
                lines.Add($"Style de jeu détecté : {diag.Style.Name}." +
                    (diag.Priorities.Count > 0 ? " Priorités : " + string.Join(", ", diag.Priorities.Select(s => Skills.Get(s).Name)) + "." : ""));
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            // Diagnostic impossible sans données : on n'inclut pas cette section.
        }
        if (repo.GetActiveCourse() is { } course)
            lines.Add($"Programme suivi : {course.Name}, jour {course.DayNumber}/{course.Days.Count}.");

        // Étapes récentes du parcours (bilans, promotions, examens, programmes…) : ce que le
        // joueur a fait et son chemin, pour situer ses questions dans le temps.
        var recentSteps = repo.GetMemory().Take(10)
            .Select(m => "- " + m.CreatedAt[..Math.Min(10, m.CreatedAt.Length)] + " : " + m.Content)
            .ToList();
        if (recentSteps.Count > 0)
            lines.Add("Étapes récentes du parcours :\n" + string.Join("\n", recentSteps));

        // Préparation mentale.
        try
        {
            // Any SqliteException from the mental-preparation data drops just that section.
            var mental = new Mental.MentalRepository(repo.Database);
            string mentalSummary = Mental.MentalAdvisor.CoachSummary(mental);
            if (mentalSummary.Length > 0)
                lines.Add("Préparation mentale :\n" + mentalSummary);
        }
        catch (Microsoft.Data.Sqlite.SqliteException)
        {
            // Base sans la table des routines : on n'inclut pas cette section (BDD créée avant cette fonctionnalité).
        }

        return string.Join("\n", lines);
    }

    // --- Grades ---

    private IReadOnlyList<double> FormatSkillRatings()
    {
        IReadOnlyList<PokerFormat> formats = repo.GetProfile().PreferredFormats;
        // Unlike GlobalRating, unrated skills are kept here and count as 0.
        return repo.GetSkills().Where(s => Skills.Get(s.Skill).Formats.Any(formats.Contains)).Select(s => s.Rated ? s.Rating : 0).ToList();
    }

    public RankStatus RankStatus()
    {
        RankInfo current = Ranks.Get(repo.GetProfile().Rank);
        // The next rank is the first entry in Ranks.All above the current one; at the top rank the
        // requirement list is empty.
        RankInfo? next = Ranks.All.FirstOrDefault(r => r.Rank > current.Rank);
        if (next is null)
            return new RankStatus(current, null, []);
        return new RankStatus(current, next, Ranks.Check(next, repo.CountPracticeAttempts(), GlobalRating(), FormatSkillRatings()));
    }

    /// <summary>
    /// Accorde le grade de placement issu du premier bilan, s'il dépasse le grade actuel.
    /// Retourne le nouveau grade ou null.
    /// </summary>
    public RankInfo? CheckPromotion()
    {
        UserProfile profile = repo.GetProfile();
        var current = profile.Rank;
        // Premier placement après un bilan : le grade suit la note globale.
        if (profile.RankAt is null && profile.AssessedAt is not null && Ranks.Placement(GlobalRating()) > current)
            current = Ranks.Placement(GlobalRating());
        int attempts = repo.CountPracticeAttempts();
        double rating = GlobalRating();
        // No change means no profile write, memory entry or program deletion.
        if (current == profile.Rank)
            return null;
        repo.SaveProfile(profile with { Rank = current, RankAt = DateTimeOffset.Now.ToString("o") });
        RankInfo granted = Ranks.Get(current);
        repo.AddMemory("rank", $"Promotion au grade « {granted.Name} » ({attempts} exercices, note globale {rating:0}/100).");
        repo.DeleteUnstartedProgram("daily", DateTime.Today.ToString("yyyy-MM-dd"));
        return granted;
    }

    public IReadOnlyList<RankExamRecord> ExamHistory() => repo.GetExams();

    /// <summary>Prochain examen disponible, avec le délai d'attente après un échec.</summary>
    public RankExamStatus ExamStatus()
    {
        RankStatus status = RankStatus();
        if (status.Next is null)
            return new RankExamStatus(status.Current, null, false, null, null);
        // The first stored exam for the next rank is taken as the last one; a cooldown is reported
        // only while a failed exam's waiting period has not yet ended.
        RankExamRecord? last = repo.GetExams().FirstOrDefault(e => e.Rank == status.Next.Rank);
        DateTimeOffset? cooldown = last is { Passed: false } && last.At.AddHours(RankExams.CooldownHours) > DateTimeOffset.Now
            ? last.At.AddHours(RankExams.CooldownHours) : null;
        return new RankExamStatus(status.Current, status.Next, status.Requirements.All(r => r.Met), cooldown, last);
    }

    /// <summary>
    /// Épreuve de grade : questions réparties sur les compétences du grade visé, à sa difficulté
    /// de base, dans un ordre aléatoire.
    /// </summary>
    public IReadOnlyList<AssessmentItem> BuildExam(int seed)
    {
        // Skills are shuffled with the seed, questions are dealt round-robin across them, then
        // shuffled again: 5 skills and 12 questions give three questions to two skills and two to
        // the rest.
        RankInfo target = ExamStatus().Next ?? throw new InvalidOperationException("Grade maximal atteint.");
        IReadOnlyList<PokerFormat> formats = repo.GetProfile().PreferredFormats;
        var rng = new Random(seed);
        List<SkillInfo> skills = Skills.All
            .Where(k => k.MinRank <= target.Rank && k.Formats.Any(formats.Contains))
            .OrderBy(_ => rng.Next()).ToList();
        if (skills.Count == 0)
            throw new InvalidOperationException("Aucune compétence disponible pour vos formats de jeu.");
        int n = RankExams.Questions(target.Rank);
        int difficulty = RankExams.BaseDifficulty(target.Rank);
        return Enumerable.Range(0, n)
            .Select(i => new AssessmentItem(skills[i % skills.Count].Id, skills[i % skills.Count].Formats.First(formats.Contains), difficulty, rng.Next(1, int.MaxValue)))
            .OrderBy(_ => rng.Next())
            .ToList();
    }

    /// <summary>
    /// Enregistre le résultat d'un examen complet ; promotion si réussi.
    /// Sans réponses (timer écoulé, app quittée), l'examen est tout de même consigné : l'espacement
    /// reste actif et il y a un compte-rendu visible — seule la promotion est exclue.
    /// </summary>
    public RankExamRecord CompleteExam(IReadOnlyCollection<AttemptRow> answers, bool abandoned = false)
    {
        RankInfo target = ExamStatus().Next ?? throw new InvalidOperationException("Grade maximal atteint.");
        int total = RankExams.Questions(target.Rank);
        // Dividing by the larger of question count and answer count makes missing answers count as
        // zero: 8 perfect answers out of 10 give 0.8.
        double gross = answers.Count == 0 ? 0 : answers.Sum(a => a.Score) / Math.Max(total, answers.Count);
        int major = answers.Count(a => a.Verdict == Verdict.MajorError);
        // Réussite : examen complet, score suffisant et au plus deux erreurs importantes.
        bool passed = !abandoned && answers.Count >= total && gross >= RankExams.PassScore(target.Rank)
            && major <= RankExams.MaxMajorErrors;
        // The exam is saved whether passed or not, so the cooldown in ExamStatus also follows
        // failures.
        repo.SaveExam(target.Rank, Math.Round(gross, 4), major, total, passed);
        if (passed)
        {
            UserProfile p = repo.GetProfile();
            repo.SaveProfile(p with { Rank = target.Rank, RankAt = DateTimeOffset.Now.ToString("o") });
            repo.AddMemory("rank", $"Examen réussi : grade « {target.Name} » obtenu ({gross:P0} de bonnes réponses, {major} erreur(s) importante(s)).");
            repo.DeleteUnstartedProgram("daily", DateTime.Today.ToString("yyyy-MM-dd"));
        }
        else
        {
            // Échec (abandon ou score insuffisant) : consigné dans la mémoire du coach.
            repo.AddMemory("rank",
                $"Examen du grade « {target.Name} » non réussi ({gross:P0}, {major} erreur(s) importante(s)).");
        }

        // Returns the first stored exam as the saved result.
        return repo.GetExams().First();
    }



    /// <summary>Fiche pédagogique (vue une fois, puis disponible depuis les réglages).</summary>
    public bool LessonSeen(SkillId skill) => repo.GetProfile().LessonsSeen.Contains(skill);

    public void MarkLessonSeen(SkillId skill)
    {
        UserProfile p = repo.GetProfile();
        // The check avoids adding the same skill to the seen list twice.
        if (!p.LessonsSeen.Contains(skill))
            repo.SaveProfile(p with { LessonsSeen = [.. p.LessonsSeen, skill] });
    }

    // --- Rapport hebdomadaire ---

    public WeeklyReport Weekly()
    {
        DateTimeOffset now = DateTimeOffset.Now;
        // Fetches two weeks at once and splits them at seven days: this week against the one
        // before.
        List<AttemptRow> all = repo.GetAttempts(AcademyRepository.LocalUser, now.AddDays(-14));
        List<AttemptRow> week = all.Where(a => a.CreatedAt >= now.AddDays(-7)).ToList();
        List<AttemptRow> previous = all.Where(a => a.CreatedAt < now.AddDays(-7)).ToList();
        var gains = week.GroupBy(a => a.Skill).Select(g =>
        {
            List<AttemptRow> ordered = g.OrderBy(a => a.Id).ToList();
            // A skill's starting rating is the RatingAfter of its latest earlier attempt within
            // the two weeks, otherwise 30; only positive gains are reported, largest first.
            double before = all.Where(a => a.Skill == g.Key && a.Id < ordered[0].Id)
                .OrderByDescending(a => a.Id).FirstOrDefault()?.RatingAfter ?? InitialRating;
            return (Skill: g.Key, Gain: Math.Round(ordered[^1].RatingAfter - before, 1));
        })
        .Where(x => x.Gain > 0).OrderByDescending(x => x.Gain).ToList();
        // A skill is flagged only with at least two major errors this week.
        var mistakes = week.Where(a => a.Verdict == Verdict.MajorError)
            .GroupBy(a => a.Skill).Select(g => (g.Key, g.Count())).Where(x => x.Item2 >= 2)
            .OrderByDescending(x => x.Item2).ToList();
        IReadOnlyList<PokerFormat> formats = repo.GetProfile().PreferredFormats;
        var toReview = repo.GetSkills().Where(s => Skills.Get(s.Skill).Formats.Any(formats.Contains))
            .OrderBy(s => s.Rating).Take(3).Select(s => s.Skill).ToList();
        // Missing durations count as zero; integer division drops partial minutes.
        long minutes = week.Sum(a => a.DurationMs ?? 0) / 60000;
        return new WeeklyReport(week.Count, Avg(week), Avg(previous), minutes, gains, mistakes, toReview);
    }

    /// <summary>
    /// Returns 0 for an empty list instead of letting Average throw.
    /// </summary>
    internal static double Avg(List<AttemptRow> l) => l.Count == 0 ? 0 : l.Average(a => a.Score);
}
