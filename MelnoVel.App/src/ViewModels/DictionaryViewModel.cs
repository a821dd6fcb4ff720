/*
 * Drives a poker glossary screen in three mutually exclusive modes: free exploration with filters
 * and a detail pane, a flashcard session, and a multiple-choice quiz. Any filter change rebuilds
 * Terms and reselects a row, and the selection fills the detail fields through OnSelectedChanged.
 * Switching one mode flag on turns the other two off in its change handler. Switching learn or
 * quiz off closes its history session: the record is deleted if nothing was answered, or completed
 * as interrupted otherwise. Flashcard and quiz answers both go through Service.Review and
 * Sessions.LogReview before the stats are refreshed.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelnoVel.Core.Academy;

namespace MelnoVel.App.ViewModels;

/// <summary>Dictionnaire poker : exploration filtrée, cartes mémoire et un quiz.</summary>
public sealed partial class DictionaryViewModel : PageViewModel
{
    public override string Title => "Dictionnaire";

    /// <summary>
    /// Used both as the number of quiz questions and as the number of cards requested for a
    /// flashcard session.
    /// </summary>
    public const int QuizLength = 10;

    /// <summary>
    /// A new GlossaryService over S.Database is built on every access, so nothing is cached between
    /// calls.
    /// </summary>
    private GlossaryService Service => new(S.Database);

    private SessionRepository Sessions => S.History.Sessions;

    /// <summary>
    /// The first entry, with a null value, means no category filter; one choice per enum value
    /// follows, in declaration order.
    /// </summary>
    public IReadOnlyList<FilterChoice<GlossaryCategory?>> Categories { get; } =
        new FilterChoice<GlossaryCategory?>?[] { new(null, "Toutes les catégories") }
            .Concat(Enum.GetValues<GlossaryCategory>().Select(c => new FilterChoice<GlossaryCategory?>(c, Glossary.CategoryName(c)))).ToList()!;

    public IReadOnlyList<FilterChoice<TermLevel?>> Levels { get; } =
        new FilterChoice<TermLevel?>?[] { new(null, "Tous niveaux") }
            .Concat(Enum.GetValues<TermLevel>().Select(l => new FilterChoice<TermLevel?>(l, Glossary.LevelName(l)))).ToList()!;

    /// <summary>
    /// The null entry means any status; this filter is applied in Filter only after each term's
    /// progress has been looked up.
    /// </summary>
    public IReadOnlyList<FilterChoice<TermStatus?>> Statuses { get; } =
    [
        new(null, "Tous les mots"),
        new(TermStatus.New, "Jamais vus"),
        new(TermStatus.Learning, "En cours d'apprentissage"),
        new(TermStatus.Known, "Appris"),
    ];

    /// <summary>
    /// Assigning the backing fields directly skips the generated change handlers, so Filter does
    /// not run during construction.
    /// </summary>
    public DictionaryViewModel()
    {
        // The first entry of each list is its "all" choice.
        _category = Categories[0];
        _level = Levels[0];
        _status = Statuses[0];
    }

    [ObservableProperty]
    private FilterChoice<GlossaryCategory?> _category;

    [ObservableProperty]
    private FilterChoice<TermLevel?> _level;

    [ObservableProperty]
    private FilterChoice<TermStatus?> _status;

    [ObservableProperty] private string _search = "";
    [ObservableProperty] private bool _learnMode;

    /// <summary>Quitter la lecture encadrée pour consulter le dictionnaire librement.</summary>
    [ObservableProperty] private bool _exploreMode = true;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(QuizActive))]
    [NotifyPropertyChangedFor(nameof(QuizFinished))]
    private bool _quizMode;
    [ObservableProperty] private string _statsText = "";
    [ObservableProperty] private double _knownRatio;
    [ObservableProperty] private TermRow? _selected;
    [ObservableProperty] private bool _detailKnown;

    [RelayCommand]
    private void OpenRelated(string term)
    {
        // Un mot lié absent du filtre courant remet l'exploration sur l'intégralité du dictionnaire.
        if (Terms.All(t => t.Name != term))
        {
            // A setter only notifies when the value actually changes, so the explicit Filter()
            // below guarantees a rebuild even when every filter was already at its default.
            Search = "";
            Category = Categories[0];
            Level = Levels[0];
            Status = Statuses[0];
            Filter();
        }
        // The match is case-sensitive here; if the term is still absent, Selected becomes null,
        // which clears Related but leaves the previous detail fields in place.
        Selected = Terms.FirstOrDefault(t => t.Name == term);
    }

    [RelayCommand]
    private void ToggleKnown()
    {
        if (Selected == null) return;
        // Inverts the status shown in the detail pane: Known becomes not known, and any other
        // status becomes known.
        Service.SetKnown(Selected.Name, !DetailKnown);
        RefreshStats();
        // The name is captured because Filter replaces every row and may move Selected.
        string name = Selected.Name;
        Filter();
        // If the status filter now hides the term, the row that Filter picked (the first row, or
        // null) stays selected.
        Selected = Terms.FirstOrDefault(t => t.Name == name) ?? Selected;
        // Reloads the detail status even when the assignment above left Selected unchanged, in
        // which case the generated setter raises no change.
        OnSelectedChanged(Selected);
    }

    public ObservableCollection<TermRow> Terms { get; } = [];

    [ObservableProperty] private string _detailTerm = "";
    [ObservableProperty] private string _detailEnglish = "";
    [ObservableProperty] private string _detailCategory = "";
    [ObservableProperty] private string _detailLevel = "";
    [ObservableProperty] private string _detailDefinition = "";
    [ObservableProperty] private string _detailExample = "";
    [ObservableProperty] private string _detailStatus = "";

    public ObservableCollection<string> Related { get; } = [];

    /// <summary>
    /// Cards of the current flashcard run; _sessionIndex is both the current card and the number
    /// already answered, and _sessionKnew counts the "yes" answers.
    /// </summary>
    private List<GlossaryTerm> _session = [];
    private int _sessionIndex;
    private int _sessionKnew;

    [ObservableProperty] private bool _cardVisible;
    [ObservableProperty] private bool _revealed;
    [ObservableProperty] private bool _sessionDone;
    [ObservableProperty] private ReportViewModel? _learnReport;

    [ObservableProperty] private string _cardTerm = "";
    [ObservableProperty] private string _cardEnglish = "";
    [ObservableProperty] private string _cardCategory = "";
    [ObservableProperty] private string _cardDefinition = "";
    [ObservableProperty] private string _cardExample = "";
    [ObservableProperty] private string _sessionProgress = "";
    [ObservableProperty] private string _sessionSummary = "";
    /// <summary>
    /// History id of the open flashcard session; it is null when none is open or when
    /// Sessions.Start failed.
    /// </summary>
    private long? _learnSession;

    private int _quizCount;
    private int _quizScore;
    private QuizQuestion? _question;
    /// <summary>
    /// Terms already asked in this quiz, compared case-insensitively, so questions do not repeat
    /// until every candidate has been used.
    /// </summary>
    private readonly HashSet<string> _quizAsked = new(StringComparer.OrdinalIgnoreCase);
    private long? _quizSession;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(QuizActive))]
    [NotifyPropertyChangedFor(nameof(QuizFinished))]
    private bool _quizDone;
    [ObservableProperty] private ReportViewModel? _quizReport;
    [ObservableProperty] private string _quizNextLabel = "Question suivante";

    public ObservableCollection<QuizOption> QuizOptions { get; } = [];
    [ObservableProperty] private string _quizPrompt = "";
    [ObservableProperty] private bool _quizAnswered;
    [ObservableProperty] private bool _quizCorrect;
    [ObservableProperty] private string _quizFeedback = "";
    [ObservableProperty] private string _quizScoreText = "";
    [ObservableProperty] private string _quizProgress = "";
    private readonly Random _rng = new();

    public override void OnShown()
    {
        // Stats first, then the list rebuild, which also restores or picks a selection.
        RefreshStats();
        Filter();
    }

    /// <summary>Ouvre une fiche depuis un autre écran.</summary>
    public override void OnNavigatedWith(object? argument)
    {
        if (argument is not string term) return;
        // Leaving learn or quiz mode here closes its session. The filters are then reset so the
        // requested term cannot be hidden; the lookup is case-insensitive and leaves Selected null
        // when no term matches.
        ShowExplore();
        Search = "";
        Category = Categories[0];
        Level = Levels[0];
        Status = Statuses[0];
        Filter();
        Selected = Terms.FirstOrDefault(t => t.Name.Equals(term, StringComparison.OrdinalIgnoreCase));
    }

    private void RefreshStats()
    {
        var (known, learning, due, total) = Service.Stats();
        StatsText = $"{known} mot(s) appris sur {total} · {learning} en cours · {due} à réviser maintenant";
        // Example: 3 known out of 12 gives 0.25. A total of 0 gives 0 rather than the NaN that
        // 0.0/0 would produce.
        KnownRatio = total == 0 ? 0 : (double)known / total;
    }

    /// <summary>
    /// Every filter change rebuilds the list at once. NextQuestion also reads the category and
    /// level for each question, so changing them mid-quiz affects later questions.
    /// </summary>
    partial void OnCategoryChanged(FilterChoice<GlossaryCategory?> value) => Filter();
    partial void OnLevelChanged(FilterChoice<TermLevel?> value) => Filter();
    partial void OnStatusChanged(FilterChoice<TermStatus?> value) => Filter();
    partial void OnSearchChanged(string value) => Filter();

    public bool QuizActive => QuizMode && !QuizDone;
    public bool QuizFinished => QuizMode && QuizDone;

    private void Filter()
    {
        // Progress is read once per rebuild and looked up by term name.
        var progress = Service.Progress();
        string q = Search.Trim();
        // Remembered so the same term stays selected after the rows are recreated.
        string? keep = Selected?.Name;
        Terms.Clear();
        // Search text matches the term, its English name or its definition, ignoring case; results
        // are sorted by term under French culture rules, ignoring case.
        var matches = Glossary.All
            .Where(t => Category?.Value == null || t.Category == Category.Value)
            .Where(t => Level?.Value == null || t.Level == Level.Value)
            .Where(t => q == "" || t.Term.Contains(q, StringComparison.OrdinalIgnoreCase)
                                || t.English.Contains(q, StringComparison.OrdinalIgnoreCase)
                                || t.Definition.Contains(q, StringComparison.OrdinalIgnoreCase))
            .OrderBy(t => t.Term, StringComparer.Create(new System.Globalization.CultureInfo("fr-FR"), ignoreCase: true));
        foreach (var t in matches)
        {
            // A term with no progress entry counts as New.
            var status = progress.TryGetValue(t.Term, out var p) ? p.Status : TermStatus.New;
            if (Status?.Value != null && status != Status.Value) continue;
            Terms.Add(new TermRow(t, t.Term, t.English, Glossary.CategoryName(t.Category), status));
        }
        // Falls back to the first row, or to null when nothing matches.
        Selected = Terms.FirstOrDefault(t => t.Name == keep) ?? Terms.FirstOrDefault();
    }

    partial void OnSelectedChanged(TermRow? value)
    {
        Related.Clear();
        if (value == null) return;
        GlossaryTerm t = value.Term;
        DetailTerm = t.Term;
        DetailEnglish = t.English;
        DetailCategory = Glossary.CategoryName(t.Category);
        DetailLevel = Glossary.LevelName(t.Level);
        DetailDefinition = t.Definition;
        DetailExample = t.Example;
        // The status comes fresh from Service.Get rather than from the row, so it reflects answers
        // given since the last rebuild.
        TermProgress p = Service.Get(t.Term);
        DetailKnown = p.Status == TermStatus.Known;
        DetailStatus = p.Status switch
        {
            TermStatus.Known => "Appris",
            TermStatus.Learning => $"En cours d'apprentissage · {p.Correct}/{p.Reviews} bonnes réponses",
            _ => "Jamais révisé"
        };
        foreach (string r in t.Related) Related.Add(r);
    }

    /// <summary>Ferme la séance de cartes mémoire en cours, si elle existe.</summary>
    private void CloseLearnSession()
    {
        // The id is cleared first so the same record cannot be closed twice.
        if (_learnSession is not { } id) return;
        _learnSession = null;
        // Answered cards without a finished run are recorded as interrupted, and a run with no
        // answers has its empty record deleted.
        if (_sessionIndex > 0 && !SessionDone) Complete(id, interrupted: true);
        else if (_sessionIndex == 0) Sessions.Delete(id);
    }

    /// <summary>Ferme le quiz en cours, s'il existe.</summary>
    private void CloseQuizSession()
    {
        if (_quizSession is not { } id) return;
        _quizSession = null;
        if (_quizCount > 0 && !QuizDone) Complete(id, interrupted: true);
        else if (_quizCount == 0) Sessions.Delete(id);
    }

    /// <summary>Ferme une séance et renvoie son rapport, ou null en cas d'erreur.</summary>
    private SessionReport? Complete(long id, bool interrupted, params string[] steps)
    {
        // Failures are logged and swallowed; callers then get null and show a plain summary
        // instead of a report.
        try { return S.History.Complete(id, interrupted, steps); }
        catch (Exception e) { S.Log.Error("dictionary", "Rapport de séance", e); return null; }
    }

    private string FilterTitle()
    {
        var parts = new List<string>();
        if (Category?.Value is { } c) parts.Add(Glossary.CategoryName(c));
        if (Level?.Value is { } l) parts.Add(Glossary.LevelName(l));
        // Example: category and level both set give " · <category> · <level>"; with neither set
        // the result is empty. Search and status never appear.
        return parts.Count == 0 ? "" : " · " + string.Join(" · ", parts);
    }

    [RelayCommand]
    private void OpenHistory() => NavigateTo?.Invoke(typeof(HistoryViewModel), null);

    [RelayCommand]
    private void ShowExplore() => ExploreMode = true;

    partial void OnExploreModeChanged(bool value)
    {
        // Turning explore off does nothing itself, because the learn and quiz handlers clear it
        // when they start.
        if (!value) return;
        LearnMode = false;
        QuizMode = false;
        RefreshStats();
        Filter();
    }

    partial void OnLearnModeChanged(bool value)
    {
        if (value)
        {
            // Setting QuizMode to false here closes any running quiz before the flashcard run
            // starts.
            ExploreMode = false;
            QuizMode = false;
            NewSession();
            return;
        }
        CloseLearnSession();
    }

    partial void OnQuizModeChanged(bool value)
    {
        if (value)
        {
            ExploreMode = false;
            LearnMode = false;
            NewQuiz();
            return;
        }
        CloseQuizSession();
    }

    [RelayCommand]
    private void NewSession()
    {
        // Closes a previous run so that restarting does not leave an open history record.
        CloseLearnSession();
        // Only the category and level are passed; the search and status filters do not affect
        // which cards come back.
        _session = Service.Session(QuizLength, Category?.Value, Level?.Value).ToList();
        _sessionIndex = 0;
        _sessionKnew = 0;
        SessionDone = false;
        LearnReport = null;
        SessionSummary = "";
        // With no cards, no history session is started at all.
        if (_session.Count == 0)
        {
            CardVisible = false;
            SessionDone = true;
            SessionSummary = "Rien à réviser pour l'instant dans ce filtre : tous les mots sont appris ou planifiés plus tard. Bravo !";
            return;
        }
        // If Start fails, the run continues without an id, and LogReview receives null.
        try { _learnSession = Sessions.Start("flashcards", "Cartes mémoire" + FilterTitle()); }
        catch (Exception e) { S.Log.Error("dictionary", "Ouverture de la séance", e); }
        ShowCard();
    }

    private void ShowCard()
    {
        // Requires _sessionIndex to be below _session.Count; NewSession and Answer both check this
        // before calling.
        GlossaryTerm t = _session[_sessionIndex];
        CardVisible = true;
        Revealed = false;
        CardTerm = t.Term;
        CardEnglish = t.English;
        CardCategory = Glossary.CategoryName(t.Category) + " · " + Glossary.LevelName(t.Level);
        CardDefinition = t.Definition;
        CardExample = t.Example;
        // Example: index 0 in a 10-card run shows "1 / 10".
        SessionProgress = $"{_sessionIndex + 1} / {_session.Count}";
    }

    [RelayCommand]
    private void Reveal() => Revealed = true;

    [RelayCommand]
    private void Answer(string knew)
    {
        // Ignores answers when no card is on screen, for example after the run has ended.
        if (!CardVisible) return;
        // Only the exact string "yes" counts as known; any other argument is logged as "À revoir".
        bool ok = knew == "yes";
        string term = _session[_sessionIndex].Term;
        Service.Review(term, ok);
        Sessions.LogReview(_learnSession, term, "learn", ok, ok ? "Je savais" : "À revoir");
        if (ok) _sessionKnew++;
        _sessionIndex++;
        if (_sessionIndex >= _session.Count)
        {
            CardVisible = false;
            SessionDone = true;
            if (_learnSession is { } id)
            {
                SessionReport? report = Complete(id, interrupted: false, "Les mots réussis reviendront de plus en plus tard (1 jour, 3 jours, 1 semaine, 3 semaines) : c'est la répétition espacée.");
                LearnReport = report == null ? null : new ReportViewModel(report, null);
            }
            _learnSession = null;
            // The plain score, such as "7/10", is shown only when no report could be built.
            SessionSummary = LearnReport == null ? $"Séance terminée : {_sessionKnew}/{_session.Count} mots connus." : "";
            RefreshStats();
            return;
        }
        ShowCard();
    }

    [RelayCommand]
    private void NewQuiz()
    {
        // Closes any earlier quiz so that its record is either deleted or marked interrupted.
        CloseQuizSession();
        _quizCount = 0;
        _quizScore = 0;
        _quizAsked.Clear();
        QuizReport = null;
        QuizDone = false;
        try { _quizSession = Sessions.Start("quiz", "Quiz de vocabulaire" + FilterTitle()); }
        catch (Exception e) { S.Log.Error("dictionary", "Ouverture du quiz", e); }
        NextQuestion();
    }

    [RelayCommand]
    private void NextQuestion()
    {
        // Reached through the next button after the last question has been answered.
        if (_quizCount >= QuizLength)
        {
            FinishQuiz();
            return;
        }
        var candidates = Glossary.All
            .Where(t => Category?.Value == null || t.Category == Category.Value)
            .Where(t => Level?.Value == null || t.Level == Level.Value).ToList();
        // If the filters match no term, the whole glossary is used instead.
        if (candidates.Count == 0) candidates = Glossary.All.ToList();
        var unseen = candidates.Where(t => !_quizAsked.Contains(t.Term)).ToList();
        // Once every candidate has been asked, the history resets; a filter with 4 terms therefore
        // repeats terms over 10 questions.
        if (unseen.Count == 0) { _quizAsked.Clear(); unseen = candidates; }
        GlossaryTerm answer = unseen[_rng.Next(unseen.Count)];
        _quizAsked.Add(answer.Term);
        _question = Service.Quiz(answer, _rng);
        QuizPrompt = _question.Prompt;
        QuizOptions.Clear();
        foreach (GlossaryTerm option in _question.Options)
            QuizOptions.Add(new QuizOption(option.Term, option == _question.Answer));
        QuizAnswered = false;
        QuizFeedback = "";
        QuizScoreText = _quizCount == 0 ? "Retrouvez le mot qui correspond à la définition." : $"Score : {_quizScore}/{_quizCount}";
        QuizProgress = $"Question {_quizCount + 1} / {QuizLength}";
        // Example: after 9 answers, 9 + 1 >= 10, so the button offers the report instead of
        // another question.
        QuizNextLabel = _quizCount + 1 >= QuizLength ? "Voir le rapport du quiz" : "Question suivante";
    }

    private void FinishQuiz()
    {
        // The report is built only when the quiz has a history id; QuizDone is set in every case.
        if (_quizSession is { } id)
        {
            SessionReport? report = Complete(id, interrupted: false);
            QuizReport = report == null ? null : new ReportViewModel(report, null);
        }
        _quizSession = null;
        QuizDone = true;
    }

    [RelayCommand]
    private void QuizAnswer(string term)
    {
        // Allows exactly one answer per question.
        if (_question == null || QuizAnswered) return;
        // Correctness is judged by comparing term strings, and the chosen term is logged as the
        // answer detail.
        bool ok = term == _question.Answer.Term;
        Service.Review(_question.Answer.Term, ok);
        Sessions.LogReview(_quizSession, _question.Answer.Term, "quiz", ok, term);
        _quizCount++;
        if (ok) _quizScore++;
        QuizCorrect = ok;
        QuizAnswered = true;
        QuizFeedback = ok
            ? $"Exact : « {_question.Answer.Term} » ({_question.Answer.English}). {_question.Answer.Example}"
            : $"La bonne réponse était « {_question.Answer.Term} » ({_question.Answer.English}) : {_question.Answer.Definition}";
        QuizScoreText = $"Score : {_quizScore}/{_quizCount}";
        // Service.Review has changed this term's progress, so the header stats are recomputed.
        RefreshStats();
    }
}
