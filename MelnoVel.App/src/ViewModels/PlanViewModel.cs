/*
 * Gathers what the player's progress, academy and account services report (diagnosis, assessment
 * history, per-skill progress, due reviews, active course and the predefined course catalog) into
 * observable properties and collections for the plan page to bind to. Refresh runs Load when the
 * page is shown and again after each command that changes the course, so the page always reflects
 * the services' current state. Load is the only code that fills the page state, and it clears each
 * collection before refilling it, so repeated refreshes never duplicate entries. The remaining
 * commands navigate to the exercises page, and the type of the argument they pass chooses the
 * session. That argument is a program mode, a review list or an assessment length.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelnoVel.Account;
using MelnoVel.Core.Academy;

namespace MelnoVel.App.ViewModels;

/// <summary>
/// Mon plan : ce que le diagnostic et la progression ont mesuré chez le joueur, son programme
/// du jour, et les formations.
/// </summary>
public sealed partial class PlanViewModel : PageViewModel
{
    /// <summary>
    /// A fixed French culture, so percentages, dates and signed deltas are formatted the same way
    /// whatever the system culture is.
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    public override string Title => "Mon plan";

    // -------- Diagnostic --------
    [ObservableProperty] private bool _hasDiagnosis;
    [ObservableProperty] private string _styleName = "";
    [ObservableProperty] private string _styleDescription = "";
    [ObservableProperty] private string _styleTip = "";
    [ObservableProperty] private string _decisionText = "";
    [ObservableProperty] private string _mathText = "";
    [ObservableProperty] private string _speedText = "";
    [ObservableProperty] private string _evText = "";
    /// <summary>Le détail ne s'ouvre pas sans Starter.</summary>
    [ObservableProperty] private bool _showDetails;
    /// <summary>Les conseils ne s'ouvrent pas sans Pro.</summary>
    [ObservableProperty] private bool _showAdvice;
    public ObservableCollection<TendencyBar> Tendencies { get; } = new();
    public ObservableCollection<string> Strengths { get; } = new();
    public ObservableCollection<string> Priorities { get; } = new();
    public ObservableCollection<string> Advice { get; } = new();

    // -------- Bilan et progression --------
    [ObservableProperty] private string _assessmentText = "";
    [ObservableProperty] private string? _assessmentHint;
    [ObservableProperty] private bool _hasProgress;
    public ObservableCollection<SkillProgressLine> SkillProgress { get; } = new();

    // -------- Pourquoi ça compte --------
    [ObservableProperty] private string _reviewsText = "";
    [ObservableProperty] private bool _hasReviews;
    private System.Collections.Generic.IReadOnlyList<string> _reviews = Array.Empty<string>();

    // -------- Programme du jour --------
    [ObservableProperty] private bool _hasCourse;
    [ObservableProperty] private string _courseName = "";
    [ObservableProperty] private string _courseDayText = "";
    [ObservableProperty] private string _courseTodayTitle = "";
    [ObservableProperty] private string _courseGoal = "";
    [ObservableProperty] private double _courseRatio;
    [ObservableProperty] private bool _courseIntensive;
    [ObservableProperty] private bool _canContinue;
    [ObservableProperty] private bool _canPersonal;
    [ObservableProperty] private bool _canIntensive;
    [ObservableProperty] private bool _intensive;
    public ObservableCollection<string> CourseSteps { get; } = new();

    // -------- Catalogue --------
    [ObservableProperty] private string _tierName = "";
    public ObservableCollection<CourseCard> Catalog { get; } = new();
    [ObservableProperty] private string? _message;

    public override void OnShown() => Refresh();

    /// <summary>
    /// Any exception from Load is shown in Message and logged instead of propagating, so the page
    /// stays open. Properties set before the failure keep their new values, and the rest keep their
    /// previous ones.
    /// </summary>
    private void Refresh()
    {
        try { Load(); }
        catch (Exception ex)
        {
            Message = "Plan indisponible : " + ex.Message;
            S.Log.Error("plan", "Chargement", ex);
        }
    }

    private void Load()
    {
        // Tier flags are read first because the later sections use the gate and CanIntensive to
        // decide what is offered or locked.
        FeatureGate gate = S.Account.Gate;
        TierName = gate.TierName;
        ShowDetails = gate.Tier >= Tier.Starter;
        ShowAdvice = gate.Tier >= Tier.Pro;
        CanPersonal = gate.Has(Feature.PersonalPlan);
        CanIntensive = gate.Has(Feature.IntensiveMode);
        // Turns the intensive toggle off when the tier lacks intensive mode, so an earlier choice
        // cannot carry over after the tier changes.
        if (!CanIntensive) Intensive = false;

        // ---------- Diagnostic ----------
        PlayerDiagnosis d = S.Progress.Diagnose();
        // Counts as diagnosed once either a decision or a calculation has been recorded. The style
        // fields below are filled either way.
        HasDiagnosis = d.Decisions + d.MathAttempts > 0;
        StyleName = d.Style.Name;
        StyleDescription = d.Style.Description;
        StyleTip = d.Style.Tip;
        DecisionText = d.Decisions == 0 ? "Pas encore de décision mesurée"
            : $"{d.DecisionAccuracy.ToString("P0", Fr)} de décisions justes ({d.Decisions} situations)";
        // The bias suffix is added only when overestimates and underestimates differ. A tie,
        // including zero against zero, adds nothing.
        MathText = d.MathAttempts == 0 ? "Pas encore de calcul mesuré"
            : $"{d.MathAccuracy.ToString("P0", Fr)} de calculs justes ({d.MathAttempts} situations)"
              + (d.Overestimates > d.Underestimates ? " · tendance à surestimer"
              : d.Underestimates > d.Overestimates ? " · tendance à sous-estimer" : "");
        // A dash stands in when no average time or EV loss has been recorded.
        SpeedText = d.AverageSeconds is { } sec ? $"{sec:0.#} s en moyenne par décision" : "—";
        EvText = d.EvLossPer100 is { } ev ? $"{ev:0.#} BB perdues pour 100 décisions" : "—";

        Tendencies.Clear();
        // Bars are scaled against the most frequent tendency. For example, counts of 2, 5 and 0
        // give max 5 and widths 0.4, 1 and 0. DefaultIfEmpty keeps Max from throwing on an empty
        // map, and Math.Max(1, …) prevents a division by zero when every count is zero. Every enum
        // value gets a bar, even with a zero count.
        int max = Math.Max(1, d.Tendencies.Values.DefaultIfEmpty(0).Max());
        foreach (Tendency t in Enum.GetValues<Tendency>())
        {
            Tendencies.Add(new TendencyBar(Diagnosis.Name(t), Diagnosis.Explain(t),
                d.Count(t), (double)d.Count(t) / max));
        }
        Fill(Strengths, d.Strengths.Select(s => Skills.Get(s).Name));
        Fill(Priorities, d.Priorities.Select(s => Skills.Get(s).Name));
        Fill(Advice, d.Advice);

        // ---------- Bilans ----------
        System.Collections.Generic.IReadOnlyList<AssessmentSnapshot> history = S.Progress.AssessmentHistory();
        if (history.Count == 0)
        {
            AssessmentText = "Aucun bilan pour l'instant : faites-en un pour mesurer votre niveau et construire votre plan.";
            AssessmentHint = null;
        }
        else
        {
            // Index 0 is treated as the most recent assessment and index 1 as the one before it.
            AssessmentSnapshot last = history[0];
            AssessmentText = $"Dernier bilan le {last.At.LocalDateTime.ToString("d MMMM yyyy", Fr)} : "
                             + $"{last.Global:0}/100 · {(last.Length == AssessmentLength.Quick ? "rapide" : "complet")} "
                             + $"· {history.Count} bilan(s) au total";
            // The day count is truncated. At 27.9 days, days is 27 and the hint suggests a new
            // assessment in 1 day. From 28 days on, it asks for a new one.
            int days = (int)(DateTimeOffset.Now - last.At).TotalDays;
            AssessmentHint = days >= 28
                ? "Votre dernier bilan date de plus de 4 semaines : refaites-en un pour mesurer vos progrès."
                : $"Prochain bilan conseillé dans {28 - days} jour(s), pour mesurer vos progrès.";
        }

        SkillProgress.Clear();
        var ratings = S.Academy.GetSkills().ToDictionary(s => s.Skill);
        if (history.Count >= 1)
        {
            // With two or more assessments, the latest is compared with the previous one. With a
            // single assessment, the current rating is compared with it. Skills missing from the
            // current ratings are skipped.
            foreach ((SkillId skill, double before) in (history.Count >= 2 ? history[1] : history[0]).Skills
                         .OrderBy(kv => kv.Key))
            {
                if (!ratings.TryGetValue(skill, out SkillRating? current)) continue;
                // If the latest snapshot lacks a skill, the current rating stands in as the new
                // value.
                double now = history.Count >= 2 && history[0].Skills.TryGetValue(skill, out double p)
                    ? p : current.Rating;
                // A change under 0.5 in either direction shows "=". Otherwise it is rounded with
                // its sign: 3.6 shows "+4" and -2.4 shows "-2". The last flag follows the sign of
                // the raw delta.
                double delta = now - before;
                SkillProgress.Add(new SkillProgressLine(
                    Skills.Get(skill).Name,
                    ProgressService.LevelName(ProgressService.LevelOf(now)),
                    now,
                    Math.Abs(delta) < 0.5 ? "=" : delta.ToString("+0;-0", Fr),
                    delta >= 0));
            }
        }
        HasProgress = SkillProgress.Count > 0;

        // ---------- Pourquoi ça compte : erreurs à revoir ----------
        _reviews = S.Progress.DueReviews(10);
        HasReviews = _reviews.Count > 0;
        ReviewsText = !HasReviews
            ? "Aucune révision due aujourd'hui. Les situations manquées reviennent le lendemain, puis 4 jours après une bonne réponse."
            : $"{_reviews.Count} situation(s) manquée(s) à revoir aujourd'hui. Revoir une erreur le lendemain, puis quelques jours plus tard, la grave en mémoire.";

        // ---------- Programme du jour ----------
        ActiveCourse? active = S.Progress.ActiveCourse();
        HasCourse = active is not null;
        CourseSteps.Clear();
        if (active is not null)
        {
            CourseName = active.Name;
            CourseIntensive = active.Intensive;
            CourseRatio = active.Progress;
            // The week is shown only for courses longer than 7 days.
            CourseDayText = active.Finished ? "Programme terminé"
                : $"Jour {active.DayNumber} sur {active.Days.Count}" + (active.Days.Count > 7 ? $" · semaine {active.Week}" : "");
            TrainingProgram today = S.Progress.TodayProgram();
            // A day counts as done only when it has a positive target and that target is reached.
            // With a target of 0 it is never done, so its steps are listed.
            bool todayDone = today.Target > 0 && today.Done >= today.Target;
            // Moving on to the next day is offered only after today's target is met and while the
            // course still has days left.
            CanContinue = todayDone && !active.Finished;
            CourseTodayTitle = todayDone ? "Journée terminée, bravo !" : (active.Today?.Title ?? "");
            CourseGoal = todayDone ? "Revenez demain, ou enchaînez dès maintenant sur la journée suivante."
                : active.Today is { } day ? "Objectif : " + day.Goal : "";
            if (!todayDone)
                foreach (ProgramItem item in today.Items)
                    CourseSteps.Add($"{Skills.Get(item.Skill).Name} · {item.Done}/{item.Target} · difficulté {item.Difficulty}");
        }

        // ---------- Formations disponibles ----------
        SelfLevel rank = S.Academy.GetProfile().Rank;
        Catalog.Clear();
        foreach (CourseTemplate course in Core.Academy.Courses.Predefined)
        {
            // Without the predefined-programs feature, every card is locked with the upgrade text.
            // Otherwise a card is locked only when the player's rank is below the course's minimum
            // rank. A null reason means the card can be started, and the card matching the active
            // course's code is flagged as current.
            string? lock_ = !gate.Has(Feature.PredefinedPrograms) ? "Inclus dès la formule Starter"
                : (course.MinRank > rank ? "Dès le grade " + Ranks.Get(course.MinRank).Name : null);
            Catalog.Add(new CourseCard(course.Code, course.Name, course.Summary, course.Audience,
                $"{course.Days.Count} jours", lock_ is null, lock_, active?.Code == course.Code));
        }
    }

    /// <summary>
    /// Replaces the contents in place, so the view keeps the same collection instance it is bound
    /// to.
    /// </summary>
    private static void Fill<T>(ObservableCollection<T> target, System.Collections.Generic.IEnumerable<T> items)
    {
        target.Clear();
        foreach (T item in items) target.Add(item);
    }

    /// <summary>
    /// Returns true without asking when there is no course or the current one is finished.
    /// Otherwise the user must answer Yes in a modal dialog.
    /// </summary>
    private bool ConfirmReplace()
    {
        ActiveCourse? active = S.Progress.ActiveCourse();
        return active is null || active.Finished
               || MessageBox.Show($"Vous suivez déjà « {active.Name} » (jour {active.DayNumber}). Le remplacer ?",
                      "Changer de programme", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    }

    [RelayCommand]
    private void StartCourse(string? code)
    {
        // The feature gate is checked again here rather than relying only on the card's lock
        // state. The replace confirmation runs after that check, so the user is asked only when
        // starting is allowed.
        if (!S.Account.Gate.Has(Feature.PredefinedPrograms) || !ConfirmReplace()) return;
        // Intensive mode is applied only when both the toggle and the tier allow it.
        ActiveCourse course = S.Progress.StartCourse(code!, Intensive && CanIntensive);
        Message = $"Programme « {course.Name} » commencé : lancez la première journée quand vous voulez.";
        Refresh();
    }

    [RelayCommand]
    private void CreatePersonal()
    {
        if (!CanPersonal || !ConfirmReplace()) return;
        try
        {
            // Failure of StartPersonalCourse is expected as an InvalidOperationException, whose
            // message is shown to the user. Refresh runs in both cases.
            ActiveCourse course = S.Progress.StartPersonalCourse(Intensive && CanIntensive);
            Message = $"Votre plan de {course.Days.Count} jours est prêt, construit à partir de votre diagnostic.";
        }
        catch (InvalidOperationException ex) { Message = ex.Message; }
        Refresh();
    }

    [RelayCommand]
    private void StopCourse()
    {
        // Stopping requires an explicit Yes. Any other answer leaves the course untouched.
        if (MessageBox.Show("Arrêter le programme en cours ? Le programme du jour reviendra à vos points faibles.",
                "Arrêter le programme", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        S.Progress.StopCourse();
        Message = "Programme arrêté.";
        Refresh();
    }

    [RelayCommand]
    private void ContinueCourse()
    {
        // When advancing succeeds, the program session opens right away. Otherwise the page
        // reloads to show why continuing did not happen.
        if (S.Progress.ContinueCourseToday())
            NavigateTo?.Invoke(typeof(ExercisesViewModel), ExerciseMode.Program);
        else Refresh();
    }

    [RelayCommand]
    private void StartToday() => NavigateTo?.Invoke(typeof(ExercisesViewModel), ExerciseMode.Program);

    /// <summary>Une session sur les situations manquées à revoir aujourd'hui.</summary>
    [RelayCommand]
    private void StartReviews()
    {
        // Nothing happens when no reviews were loaded. Otherwise the list itself is passed, so the
        // session covers exactly those situations.
        if (_reviews.Count > 0)
            NavigateTo?.Invoke(typeof(ExercisesViewModel), _reviews);
    }

    /// <summary>Les bilans : un bouton chacun, pas de choix côté Plan.</summary>
    [RelayCommand]
    private void QuickAssessment() => NavigateTo?.Invoke(typeof(ExercisesViewModel), AssessmentLength.Quick);

    [RelayCommand]
    private void FullAssessment() => NavigateTo?.Invoke(typeof(ExercisesViewModel), AssessmentLength.Complete);

    /// <summary>Les formules d'abonnement se consultent sur la page du compte.</summary>
    [RelayCommand]
    private void OpenFormulas() => NavigateTo?.Invoke(typeof(AccountViewModel), null);
}
