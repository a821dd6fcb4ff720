using System.Collections.ObjectModel;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using MelnoVel.Core.Academy;
using MelnoVel.Core.Mental;
using System.Globalization;

namespace MelnoVel.App.ViewModels;

/// <summary>Tableau de bord : note globale, à-venir, progrès de la semaine.</summary>
public sealed partial class DashboardViewModel : PageViewModel
{
    /// <summary>
    /// All dates and percentages below are formatted with this French culture, so the dashboard
    /// reads the same whatever the machine's regional settings are.
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    [ObservableProperty] private string _greeting = "";
    [ObservableProperty] private string _levelName = "";
    [ObservableProperty] private double _globalRating;
    [ObservableProperty] private string _globalText = "";
    [ObservableProperty] private bool _needsAssessment;
    [ObservableProperty] private int _exercises;
    /// <summary>
    /// The dash stays as the placeholder until attempts exist, and Refresh puts it back whenever
    /// the attempt list is empty.
    /// </summary>
    [ObservableProperty] private string _successRate = "—";
    [ObservableProperty] private string _trainingTime = "0 min";
    [ObservableProperty] private string _programText = "";
    [ObservableProperty] private double _programRatio;
    [ObservableProperty] private string _weeklyText = "";
    [ObservableProperty] private bool _hasErrors;
    [ObservableProperty] private string _wordTerm = "";
    [ObservableProperty] private string _wordEnglish = "";
    [ObservableProperty] private string _wordDefinition = "";
    [ObservableProperty] private string _vocabularyText = "";

    /// <summary>
    /// These collections are created once and cleared and refilled by each Refresh, so bound views
    /// keep the same instances.
    /// </summary>
    public ObservableCollection<SkillBar> SkillBars { get; } = [];
    public ObservableCollection<ProgramLine> Program { get; } = [];
    /// <summary>
    /// Holds the due reviews captured by the last Refresh that ran the generator branch;
    /// StartReviews sends this exact list.
    /// </summary>
    private IReadOnlyList<string> _reviews = [];
    [ObservableProperty] private Geometry? _ratingArc;
    [ObservableProperty] private string? _reviewsText;
    public ObservableCollection<ErrorLine> Errors { get; } = [];
    public ObservableCollection<string> WeeklyLines { get; } = [];
    public ObservableCollection<BadgeTile> Badges { get; } = [];
    [ObservableProperty] private string _badgesText = "";
    [ObservableProperty] private string _streakText = "";
    [ObservableProperty] private string? _examText;
    [ObservableProperty] private bool _examAvailable;
    [ObservableProperty] private string? _mentalText;
    [ObservableProperty] private bool _mentalDone;

    [RelayCommand]
    private void OpenMental() => NavigateTo?.Invoke(typeof(MentalViewModel), null);

    public ObservableCollection<RankStep> RankSteps { get; } = [];
    public ObservableCollection<RankLine> RankLines { get; } = [];
    public ObservableCollection<CertificateLine> Certificates { get; } = [];
    [ObservableProperty] private string _rankName = "";
    [ObservableProperty] private string _rankDescription = "";
    [ObservableProperty] private string _nextRankText = "";
    [ObservableProperty] private double _rankProgress;
    [ObservableProperty] private string? _promotionText;

    public override string Title => "Tableau de bord";

    /// <summary>
    /// Every display of the page rebuilds all dashboard data from the services, so nothing shown is
    /// cached between visits.
    /// </summary>
    public override void OnShown() => Refresh();

    /// <summary>
    /// Runs one pass that reads the profile, promotion, badges, rank, mental check-in, exam,
    /// skills, attempts, program, errors, weekly summary and vocabulary. The earned-badge
    /// dictionary is reused for medal counts and skill bars, and the attempt list is reused for
    /// statistics and the error list.
    /// </summary>
    private void Refresh()
    {
        var user = S.Academy.GetProfile();
        Greeting = $"Bonjour {user.Username}";
        // This is set before GlobalText because that text chooses between the provisional message
        // and the score.
        NeedsAssessment = user.AssessedAt == null;
        GlobalRating = S.Progress.GlobalRating();
        // The gauge takes a fraction, so a rating of 73 draws an arc for 0.73.
        RatingArc = Gauge.Arc(GlobalRating / 100.0);
        LevelName = ProgressService.LevelName(ProgressService.LevelOf(GlobalRating));
        GlobalText = NeedsAssessment
            ? "Niveau provisoire : passez l'évaluation initiale pour le mesurer."
            : $"{GlobalRating:0}/100 sur vos formats préférés";

        // Promotion de grade et badges gagnés depuis la dernière fois.
        var promotion = S.Progress.CheckPromotion();
        // Promotion and badge checks run on every refresh, and their messages are merged into one
        // block; a null PromotionText means there is nothing to announce.
        var newBadges = S.CheckBadges();
        var events = new List<string>();
        if (promotion != null) events.Add($"Promotion : vous passez « {promotion.Name} » ! {promotion.Description}");
        if (newBadges.Count > 0)
            events.Add($"Nouveau{(newBadges.Count > 1 ? "x badges" : " badge")} : {string.Join(", ", newBadges.Select(b => $"« {b.Name} »"))}.");
        PromotionText = events.Count == 0 ? null : string.Join("\n", events);

        // Vitrine des trophées : gagnés ou non.
        var earned = S.Achievements.Earned().ToDictionary(e => e.Badge.Code, e => e.EarnedAt);
        Badges.Clear();
        foreach (var trophy in AchievementService.Trophies)
        {
            // Unearned trophies still get a tile, with Earned false and an empty date.
            Badges.Add(new BadgeTile(trophy.Icon, trophy.Name, trophy.Description,
                earned.ContainsKey(trophy.Code),
                earned.TryGetValue(trophy.Code, out var at) ? at.ToLocalTime().ToString("d MMM yyyy", Fr) : ""));
        }

        // Trophies are counted from the tiles just built, while medals are counted directly from
        // the medal list against the same earned codes.
        int medals = AchievementService.Medals.Count(m => earned.ContainsKey(m.Code));
        BadgesText = $"{Badges.Count(b => b.Earned)}/{Badges.Count} trophées · {medals}/{AchievementService.Medals.Count} médailles de maîtrise";

        // Assiduité : série de jours d'entraînement la plus récente.
        var streak = S.Achievements.CurrentStreak();
        // A streak of 1 gives "1 jour" and a streak of 3 gives "3 jours"; zero shows an invitation
        // instead.
        StreakText = streak == 0
            ? "Entraînez-vous aujourd'hui pour lancer une série !"
            : $"{streak} jour{(streak > 1 ? "s" : "")} d'entraînement de suite";

        // Grade du joueur + examens de passage.
        var status = S.Progress.RankStatus();
        RankName = status.Current.Name;
        RankDescription = status.Current.Description;
        NextRankText = status.Next != null
            ? $"Prochain grade : {status.Next.Name} · {status.Progress:P0}"
            : "Grade maximal atteint : bravo !";
        // At the top rank the bar is forced full, because there is no next rank to measure
        // progress towards.
        RankProgress = status.Next == null ? 1.0 : status.Progress;
        RankSteps.Clear();
        foreach (var rank in Ranks.All)
        {
            RankSteps.Add(new RankStep(rank.Name,
                rank.Rank < status.Current.Rank ? "done" : rank.Rank == status.Current.Rank ? "current" : "todo"));
        }
        RankLines.Clear();
        foreach (var requirement in status.Requirements)
        {
            // The ratio is capped at 1 so an exceeded requirement, for example 1.4, still draws a
            // full bar rather than overflowing it.
            RankLines.Add(new RankLine(requirement.Label, requirement.Progress, Math.Min(1.0, requirement.Ratio), requirement.Met));
        }

        // Check-in mental du jour (non bloquant si la table n'existe pas encore).
        try
        {
            // Only SqliteException is caught; MentalText then becomes null to hide the card, and
            // MentalDone keeps its previous value.
            var checkIn = S.Mental.TodayCheckIn();
            MentalText = checkIn == null
                ? "Comment allez-vous aujourd'hui ? Faites votre check-in mental (30 secondes) avant de vous entraîner."
                : $"Check-in du jour : {MentalAdvisor.Assess(checkIn).Title.ToLowerInvariant()}.";
            MentalDone = S.Mental.TodayCheckIn() != null;
        }
        catch (SqliteException) { MentalText = null; }

        // The exam text is chosen in order: null when no higher rank exists, an open message when
        // it can start, a retry date after a failure, and otherwise the prompt to meet the
        // criteria.
        var exam = S.Progress.ExamStatus();
        ExamAvailable = exam.CanStart;
        ExamText = exam.Next == null
            ? null
            : exam.CanStart
                ? $"Examen du grade « {exam.Next.Name} » ouvert : {RankExams.Questions(exam.Next.Rank)} situations, {RankExams.PassScore(exam.Next.Rank):P0} pour réussir."
                : exam.RetryAt is { } retry
                    ? $"Examen non réussi ({exam.Last?.Score:P0}). Nouvel essai possible le {retry.LocalDateTime.ToString("dddd d MMMM à HH:mm", Fr)}."
                    : "Remplissez les critères ci-dessous pour ouvrir l'examen de passage.";
        Certificates.Clear();
        // Only passed exams become certificates, listed in the order ExamHistory returns them.
        foreach (var passedExam in S.Progress.ExamHistory().Where(e => e.Passed))
        {
            Certificates.Add(new CertificateLine(passedExam, $"{Ranks.Get(passedExam.Rank).Name} · {passedExam.At.LocalDateTime.ToString("d MMM yyyy", Fr)} · {passedExam.Score.ToString("P0", Fr)}"));
        }
        SkillBars.Clear();
        foreach (var s in S.Academy.GetSkills())
        {
            var skill = Skills.Get(s.Skill);
            // This takes the highest medal tier earned for the skill, using codes shaped as
            // skill_{skill}_{tier}; with tiers 1 and 2 earned the result is 2, and with none it is
            // 0.
            int medal = AchievementService.MedalTiers
                .Where(t => earned.ContainsKey($"skill_{s.Skill}_{t.Tier}")).Select(t => t.Tier).DefaultIfEmpty(0).Max();
            SkillBars.Add(new SkillBar(skill.Name, skill.Phase, s.Rating,
                s.Rated ? ProgressService.LevelName(ProgressService.LevelOf(s.Rating)) : "Non évalué",
                s.Rated ? $"{s.Attempts} exercice(s) · {s.SuccessRate:P0} de réussite" : "Aucun exercice",
                s.Rated, medal));
        }
        var attempts = S.Academy.GetAttempts();
        Exercises = attempts.Count;
        // The mean score is shown as a percentage, so scores 1 and 0.5 display as 75 %.
        SuccessRate = attempts.Count == 0 ? "—" : attempts.Average(a => a.Score).ToString("P0", Fr);
        // Missing durations count as zero, and integer division drops partial minutes, so 150000
        // ms shows as 2 min.
        TrainingTime = $"{attempts.Sum(a => a.DurationMs ?? 0L) / 60_000} min";

        Program.Clear();
        // Without a generator this block is skipped: Program stays empty, while ProgramRatio,
        // ProgramText, ReviewsText and _reviews keep whatever they held before.
        if (S.Generator != null)
        {
            var program = S.Progress.TodayProgram();
            foreach (var item in program.Items)
            {
                Program.Add(new ProgramLine(Skills.Get(item.Skill).Name, Skills.FormatName(item.Format),
                    item.Reason, item.Done, item.Target));
            }
            // The zero-target guard avoids a division by zero; 3 done out of 5 gives 0.6.
            ProgramRatio = program.Target == 0 ? 0 : (double)program.Done / program.Target;
            var course = S.Progress.ActiveCourse();
            // The course prefix is added only when a course is active, giving for example "Name ·
            // jour 4/10 · 3/5 exercices réalisés aujourd'hui".
            ProgramText = (course is { } ? $"{course.Name} · jour {course.DayNumber}/{course.Days.Count} · " : "")
                + (program.Done < program.Target
                    ? $"{program.Done}/{program.Target} exercices réalisés aujourd'hui"
                    : $"programme du jour terminé");
            _reviews = S.Progress.DueReviews();
            ReviewsText = _reviews.Count == 0 ? null
                : $"{_reviews.Count} situation(s) manquée(s) à revoir aujourd'hui pour bien les retenir.";
        }

        Errors.Clear();
        // Only major and minor errors are listed, at most eight, taken in the order GetAttempts
        // returns.
        foreach (var a in attempts.Where(a => a.Verdict is Verdict.MajorError or Verdict.MinorError).Take(8))
        {
            Errors.Add(new ErrorLine(a.CreatedAt.ToLocalTime().ToString("dd/MM HH:mm", Fr),
                Skills.Get(a.Skill).Name,
                a.Verdict == Verdict.MajorError ? "Erreur importante" : "Petite erreur",
                $"Réponse « {MelnoVel.Core.Strategy.StrategyService.Label(a.Chosen)} » au lieu de « {MelnoVel.Core.Strategy.StrategyService.Label(a.Recommended)} »" +
                (a.EvLoss is > 0 ? $" · −{a.EvLoss:0.00} {(a.Skill == SkillId.Icm ? "pts de gains" : "BB")}" : "")));
        }
        HasErrors = Errors.Count > 0;

        var weekly = S.Progress.Weekly();
        WeeklyLines.Clear();
        WeeklyText = weekly.Exercises == 0
            ? "Aucun exercice cette semaine."
            : $"{weekly.Exercises} exercices · réussite {weekly.SuccessRate:P0}" +
              (weekly.PreviousSuccessRate > 0 ? $" (semaine précédente : {weekly.PreviousSuccessRate:P0})" : "") +
              $" · {weekly.TrainingMinutes} min";
        // Improvements and persistent errors are each limited to three lines.
        foreach (var (id, progress) in weekly.Improved.Take(3))
            WeeklyLines.Add($"Progrès en {Skills.Get(id).Name} : +{progress:0.#} points");
        foreach (var (id, count) in weekly.PersistentErrors.Take(3))
            WeeklyLines.Add($"Erreurs persistantes en {Skills.Get(id).Name} ({count} erreurs importantes)");
        if (weekly.NextFocus.Count > 0)
            WeeklyLines.Add("À travailler ensuite : " + string.Join(", ", weekly.NextFocus.Select(s => Skills.Get(s).Name)));

        // Vocabulaire du jour.
        var word = Glossary.TermOfTheDay(DateTime.Today);
        WordTerm = word.Term;
        WordEnglish = word.English;
        WordDefinition = word.Definition;
        {
            // A new GlossaryService is built on each refresh, and the second statistic it returns
            // is discarded.
            var (learned, _, due, total) = new GlossaryService(S.Database).Stats();
            VocabularyText = $"Vocabulaire : {learned}/{total} mots appris" + (due > 0 ? $" · {due} à réviser" : "");
        }
    }

    [RelayCommand]
    private void OpenWord() => NavigateTo?.Invoke(typeof(DictionaryViewModel), WordTerm);

    [RelayCommand]
    private void StartAssessment() => NavigateTo?.Invoke(typeof(ExercisesViewModel), ExerciseMode.Assessment);

    [RelayCommand]
    private void StartProgram() => NavigateTo?.Invoke(typeof(ExercisesViewModel), ExerciseMode.Program);

    [RelayCommand]
    private void StartExam() => NavigateTo?.Invoke(typeof(ExercisesViewModel), RankExamRequest.Instance);

    [RelayCommand]
    private void OpenCertificateFor(CertificateLine c)
    {
        // Any failure while creating or opening the certificate is logged instead of being raised,
        // so the command never breaks the page.
        try { MelnoVel.App.Certificates.Open(MelnoVel.App.Certificates.Create(c.Exam, S.Account.DisplayName)); }
        catch (Exception ex) { S.Log.Error("dashboard", "Certificat", ex); }
    }

    [RelayCommand]
    private void StartReviews()
    {
        // Nothing happens when there are no due reviews; otherwise the review list itself is the
        // navigation parameter.
        if (_reviews.Count > 0) NavigateTo?.Invoke(typeof(ExercisesViewModel), _reviews);
    }

    [RelayCommand]
    private void OpenPlan() => NavigateTo?.Invoke(typeof(PlanViewModel), null);
}
