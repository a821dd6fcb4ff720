/*
 * Drives the training page: a placement assessment, the daily program, free practice, rank exams
 * and replay of exact situations all share one loop. Each start command fills a queue of QueueItem
 * entries and calls Begin, which opens a history session and calls NextAsync. NextAsync may show a
 * skill lesson first, generates a situation off the UI thread and calls Show. AnswerAsync grades
 * the choice, records progress, builds the correction and, in an adaptive assessment, enqueues the
 * next question. Finish runs when the queue empties or the user quits: it saves results, builds
 * the session report, checks badges and starts the syncs.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelnoVel.Core.Academy;
using MelnoVel.Core.Models;
using MelnoVel.Core.Strategy;
namespace MelnoVel.App.ViewModels;

/// <summary>Entraînement : bilan, programme du jour, entraînement libre, examen de grade,
/// correction détaillée (verdict, explication, EV, source), progression,
/// badges et révision des erreurs.</summary>
public sealed partial class ExercisesViewModel : PageViewModel
{
    /// <summary>
    /// Every percentage, signed number and date shown on this page is formatted with this culture,
    /// so decimals use a comma, for example "+1,8".
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");
    /// <summary>
    /// Static, so it is shared by every instance for the life of the process: HashSet.Add returns
    /// false for a rank already present, and each rank's exam is therefore announced at most once.
    /// </summary>
    private static readonly HashSet<SelfLevel> ExamAnnounced = new();

    // ----- Entraînement libre -----
    public ObservableCollection<SkillChoice> SkillChoices { get; } = new(
        Skills.All.Select(s => new SkillChoice(s.Id, s.MinRank > 0 ? s.Name + " · dès " + Ranks.Get(s.MinRank).Name : s.Name)));
    /// <summary>
    /// Refilled by OnFreeSkillChanged with the formats supported by the selected skill.
    /// </summary>
    public ObservableCollection<PokerFormat> Formats { get; } = new();
    public int[] Difficulties { get; } = [1, 2, 3, 4, 5];

    /// <summary>
    /// The constructor sets this to the first choice, which runs OnFreeSkillChanged and fills
    /// Formats.
    /// </summary>
    [ObservableProperty] private SkillChoice _freeSkill;
    [ObservableProperty] private PokerFormat _freeFormat;
    [ObservableProperty] private int _freeDifficulty = 2;

    /// <summary>
    /// Rebuilds the format list for the new skill. If the current format is not offered by it, the
    /// first one is selected, so FreeFormat always names a format the skill supports.
    /// </summary>
    partial void OnFreeSkillChanged(SkillChoice value)
    {
        Formats.Clear();
        if (value is null) return;
        foreach (var f in Skills.Get(value.Id).Formats) Formats.Add(f);
        if (!Formats.Contains(FreeFormat)) FreeFormat = Formats[0];
    }

    // ----- Positionnement -----
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowHome), nameof(CanConfirmPositioning))] private bool _positioning;
    /// <summary>
    /// The positioning fields below all raise CanConfirmPositioning, so the confirm button updates
    /// as soon as any of them changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanConfirmPositioning))] private SelfLevelChoice _selectedSelfLevel;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanConfirmPositioning))] private bool _playCash;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanConfirmPositioning))] private bool _playMtt;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanConfirmPositioning))] private bool _playSng;
    /// <summary>
    /// Null when the stored objective is not one of the Objectives entries; ConfirmPositioning then
    /// keeps the stored value.
    /// </summary>
    [ObservableProperty] private string _objective;
    [ObservableProperty] private bool _quickAssessment;
    public System.Collections.Generic.IReadOnlyList<SelfLevelChoice> SelfLevelChoices { get; } =
        SelfLevels.All.Select(l => new SelfLevelChoice(l.Id, l.Name, l.Description)).ToList();
    public System.Collections.Generic.IReadOnlyList<string> Objectives { get; } =
        new[] { "Découvrir le jeu et ses règles", "Progresser pour le plaisir", "Gagner régulièrement", "Réussir en tournoi", "Devenir professionnel" };
    /// <summary>
    /// Confirming needs a declared level and at least one format ticked.
    /// </summary>
    public bool CanConfirmPositioning => SelectedSelfLevel is not null && (PlayCash || PlayMtt || PlaySng);

    /// <summary>
    /// The home panel shows only when no situation, report, positioning form or lesson is on
    /// screen. Each of those flags raises ShowHome when it changes.
    /// </summary>
    public bool ShowHome => !HasSituation && !Finished && !Positioning && !LessonVisible;

    // Bilan adaptatif (CAT) -- les questions suivantes dépendent des réponses.
    private MelnoVel.Core.Academy.AdaptiveAssessment? _adaptive;
    /// <summary>
    /// Set by Finish after a completed assessment and cleared by Begin.
    /// </summary>
    [ObservableProperty] private bool _assessmentDone;

    // ----- Leçon vue avant la première situation d'une compétence -----
    [ObservableProperty] private string _lessonSkill = "";
    [ObservableProperty] private string _lessonTitle = "";
    [ObservableProperty] private string _lessonSummary = "";
    [ObservableProperty] private string _lessonExample = "";
    [ObservableProperty] private string _lessonButton = "";
    public ObservableCollection<string> LessonPoints { get; } = new();
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowHome))] private bool _lessonVisible;
    /// <summary>
    /// True when the lesson was opened over a running situation, so closing it returns to that
    /// situation instead of taking the next queue item.
    /// </summary>
    private bool _lessonResumes;

    // ----- Aide contextuelle (difficulté × profil), sans donner la réponse -----
    [ObservableProperty] private string? _hintText;
    /// <summary>
    /// Set by ShowHint and reset by Show for each new situation. AnswerAsync reads it to cap the
    /// verdict.
    /// </summary>
    private bool _hintUsed;

    // ----- Coach personnalisé -----
    public CoachChatViewModel Chat { get; } = new();

    // ----- Entraînement -----
    [ObservableProperty] private ExerciseMode _mode;
    /// <summary>
    /// Pending items of the current session. The adaptive assessment holds only the next question;
    /// AnswerAsync adds one more after each answer.
    /// </summary>
    private readonly Queue<QueueItem> _queue = new();
    /// <summary>
    /// _total is the announced length used for the progress bar. _done counts graded answers and
    /// decides in Quit whether a report is produced.
    /// </summary>
    private int _total, _done;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowHome))] private bool _hasSituation;
    /// <summary>
    /// The situation now on screen. AnswerAsync and ShowHint work on it.
    /// </summary>
    private Situation? _situation;
    /// <summary>
    /// Restarted by Show and read by AnswerAsync, so the recorded time runs from display to answer.
    /// </summary>
    private readonly Stopwatch _clock = new();
    /// <summary>
    /// Null when opening the history session failed or after CloseReport. Without it, no report or
    /// exam result is saved.
    /// </summary>
    private long? _sessionId;
    /// <summary>
    /// Mode of the last finished session, kept because Finish resets Mode to None. Repeat uses it.
    /// </summary>
    private ExerciseMode _lastMode;
    /// <summary>
    /// Source of the seeds for the queued items and of the assessment and exam seeds.
    /// </summary>
    private readonly Random _seeds = new();
    [ObservableProperty] private bool _answered;
    /// <summary>
    /// True while a situation is being generated or graded; AnswerAsync ignores clicks while it is
    /// set.
    /// </summary>
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private double _progressValue;
    [ObservableProperty] private string _modeTitle = "";
    [ObservableProperty] private string _progressText = "";
    [ObservableProperty] private string _skillName = "";
    [ObservableProperty] private string _contextLine = "";
    [ObservableProperty] private string _difficultyStars = "";
    [ObservableProperty] private string _question = "";
    [ObservableProperty] private bool _showVillain, _hasHeroCards, _hasBoard;
    public ObservableCollection<CardChip> HeroCards { get; } = new();
    public ObservableCollection<CardChip> VillainCards { get; } = new();
    public ObservableCollection<CardChip> Board { get; } = new();
    public ObservableCollection<string> History { get; } = new();
    public ObservableCollection<OptionButton> Options { get; } = new();

    // ----- Correction -----
    public ObservableCollection<FactLine> Facts { get; } = new();
    public ObservableCollection<EvLine> EvLines { get; } = new();
    public ObservableCollection<string> Steps { get; } = new();
    [ObservableProperty] private string _verdictText = "";
    [ObservableProperty] private string _verdictKind = "";
    [ObservableProperty] private string _explanation = "";
    [ObservableProperty] private string _sourceText = "";
    [ObservableProperty] private string _limitsText = "";
    [ObservableProperty] private string _ratingText = "";
    [ObservableProperty] private string _situationId = "";
    [ObservableProperty] private string _nextLabel = "Situation suivante";

    [ObservableProperty] private string _message;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowHome))] private bool _finished;
    [ObservableProperty] private ReportViewModel _report;
    [ObservableProperty] private string _promotionText;
    [ObservableProperty] private string _badgeText;
    [ObservableProperty] private bool _canRepeat;
    [ObservableProperty] private string _certificatePath;
    // ----- Situations corrigées dans cette séance (exactes) -----
    private readonly Dictionary<string, Situation> _known = new();
    /// <summary>
    /// Fingerprints shown in this session. Generate skips them so a spot does not repeat within a
    /// session.
    /// </summary>
    private readonly HashSet<string> _seen = new();
    // Ne pas reproposer des spots trop proches d'un résultat récent.
    private readonly Dictionary<SkillId, HashSet<string>> _recent = new();

    public override string Title => "Exercices";

    /// <summary>
    /// Selecting the first skill here fills Formats and FreeFormat through OnFreeSkillChanged.
    /// </summary>
    public ExercisesViewModel()
    {
        FreeSkill = SkillChoices[0];
    }

    public override void OnShown()
    {
        if (S.Generator is null)
            Message = "Le moteur poker C++ n'est pas chargé : les exercices sont indisponibles.";
    }

    /// <summary>
    /// Routes by the runtime type of the argument. A (skill, format) tuple starts free practice at
    /// the difficulty recommended for the skill's current rating. A mode starts the assessment or
    /// the program. An AssessmentLength presets QuickAssessment. A RankExamRequest starts the exam.
    /// A single id or a list of ids starts an exact replay.
    /// </summary>
    public override void OnNavigatedWith(object? argument)
    {
        switch (argument)
        {
            case (SkillId skill, PokerFormat format):
                FreeSkill = SkillChoices.First(c => c.Id == skill);
                FreeFormat = format;
                // First throws when the skill has no entry in the skill list. The exception is not
                // caught here.
                var rating = S.Academy.GetSkills().First(s => s.Skill == skill).Rating;
                FreeDifficulty = ProgressService.RecommendedDifficulty(rating);
                StartFree();
                break;
            case ExerciseMode mode:
                switch (mode)
                {
                    case ExerciseMode.Assessment:
                        StartAssessment();
                        break;
                    case ExerciseMode.Program:
                        StartProgram();
                        break;
                }
                break;
            // Bilan demandé avec une longueur précise.
            case AssessmentLength length:
                QuickAssessment = length == AssessmentLength.Quick;
                StartAssessment();
                break;
            case RankExamRequest: StartExam(); break;   // Rangs
            case string situationId:
                StartReview([situationId], "Rejouer une situation");
                break;
            case IReadOnlyList<string> ids:
                StartReview(ids, "Révision des erreurs");
                break;
        }
    }

    // ----- Démarrage ---------------------------------------------------

    [RelayCommand]
    private void StartAssessment()
    {
        if (!Ready()) return;
        CloseReport();
        var profile = S.Academy.GetProfile();
        SelectedSelfLevel = profile.SelfLevel is { } sl ? SelfLevelChoices.First(c => c.Id == sl) : null;
        PlayCash = profile.PreferredFormats.Contains(PokerFormat.Cash);
        PlayMtt = profile.PreferredFormats.Contains(PokerFormat.Mtt);
        PlaySng = profile.PreferredFormats.Contains(PokerFormat.SitAndGo);
        // A stored objective that is not one of the fixed choices shows as no selection.
        Objective = Objectives.Contains(profile.Objective ?? "") ? profile.Objective : null;
        Positioning = true;
    }

    [RelayCommand] private void CancelPositioning() => Positioning = false;

    [RelayCommand]
    private void ConfirmPositioning()
    {
        // Repeats the CanConfirmPositioning check, since a command can run without the button's
        // state.
        if (!CanConfirmPositioning || SelectedSelfLevel is null) return;
        var formats = new List<PokerFormat>();
        if (PlayCash) formats.Add(PokerFormat.Cash);
        if (PlayMtt) formats.Add(PokerFormat.Mtt);
        if (PlaySng) formats.Add(PokerFormat.SitAndGo);
        var profile = S.Academy.GetProfile();
        // The ticked formats replace the stored preferred formats. A null objective keeps the
        // stored one.
        S.Academy.SaveProfile(profile with
        {
            PreferredFormats = formats,
            Objective = Objective ?? profile.Objective,
        });
        S.Progress.SetSelfLevel(SelectedSelfLevel.Id);
        Positioning = false;

        // Only the first adaptive question is queued. No quota is applied here, and assessment
        // attempts are also excluded from the daily count in ApplyQuota.
        _queue.Clear();
        // Bilan adaptatif -- la première question est choisie d'après le
        // niveau déclaré, les suivantes s'adaptent aux réponses.
        _adaptive = S.Progress.StartAssessment(
            QuickAssessment ? AssessmentLength.Quick : AssessmentLength.Complete,
            _seeds.Next());
        var first = _adaptive.Next();
        if (first is not null)
            _queue.Enqueue(new QueueItem(first.Skill, first.Format, first.Difficulty, first.Seed));
        Begin(ExerciseMode.Assessment, QuickAssessment ? "Bilan de niveau rapide" : "Bilan de niveau complet");
    }

    [RelayCommand]
    private void StartProgram()
    {
        if (!Ready()) return;
        CloseReport();
        var program = S.Progress.TodayProgram();
        _queue.Clear();
        // On alterne les compétences du programme, tour par tour, jusqu'à l'objectif de chacune.
        var pending = program.Items.Where(i => !i.Completed).ToList();
        if (pending.Count == 0)
        {
            Message = "Le programme du jour est terminé. Bravo ! Continuez en entraînement libre si vous le souhaitez.";
            return;
        }
        // Round-robin over the items: round r enqueues every item that still needs more than r
        // answers. For example, with A needing 3 and B needing 1, round 0 adds A and B, round 1
        // adds A and round 2 adds A, giving A B A A.
        for (int round = 0; pending.Any(i => i.Target - i.Done > round); round++)
            foreach (var item in pending.Where(i => i.Target - i.Done > round))
                _queue.Enqueue(new QueueItem(item.Skill, item.Format, item.Difficulty, _seeds.Next(1, int.MaxValue)));
        if (!ApplyQuota()) return;
        Begin(ExerciseMode.Program, "Programme du jour");
    }

    [RelayCommand]
    private void StartFree()
    {
        if (!Ready() || FreeSkill is null) return;
        CloseReport();
        _queue.Clear();
        for (int i = 0; i < 10; i++)
            _queue.Enqueue(new QueueItem(FreeSkill.Id, FreeFormat, FreeDifficulty, _seeds.Next(1, int.MaxValue)));
        if (!ApplyQuota()) return;
        Begin(ExerciseMode.Free, $"Entraînement libre · {FreeSkill.Name} · difficulté {FreeDifficulty}");
    }

    /// <summary>Rejoue les erreurs récentes de la base (situation exacte).</summary>
    private void StartReview(IReadOnlyList<string> situationIds, string title)
    {
        if (!Ready() || situationIds.Count == 0) return;
        CloseReport();
        _queue.Clear();
        foreach (var id in situationIds)
        {
            // identifiant encodable : au moins quatre champs séparés par « | »
            var parts = id.Split('|');
            if (parts.Length >= 4 && Enum.TryParse<SkillId>(parts[0], out var skill)
                                  && Enum.TryParse<PokerFormat>(parts[1], out var format)
                                  && int.TryParse(parts[2], out var seed))
                _queue.Enqueue(new QueueItem(skill, format, seed, 0, id));
        }
        if (_queue.Count == 0 || !ApplyQuota()) return;
        Begin(ExerciseMode.Review, title);
    }

    /// <summary>Limite quotidienne des formules payantes (Gratuit 10 / Pro illimité).</summary>
    private bool ApplyQuota()
    {
        var gate = S.Account.Gate;
        var today = S.Academy.GetAttempts(since: new DateTimeOffset(DateTime.Today), limit: 5000).Count(a => a.Mode != "assessment");
        var gateCheck = gate.CanStartExercises(today, false);
        if (!gateCheck.Allowed)
        {
            _queue.Clear();
            Message = gateCheck.Reason + " (Profil › Compte)";
            return false;
        }
        // ExercisesLeft returns null for unlimited tiers, which skips trimming.
        if (gate.ExercisesLeft(today) is { } left && left < _queue.Count)
        {
            var keep = _queue.Take(left).ToList();
            _queue.Clear();
            foreach (var item in keep) _queue.Enqueue(item);
            Message = $"Formule {gate.TierName} : il vous reste {left} exercice(s) corrigé(s) aujourd'hui. Les formules Pro et Elite sont illimitées (Profil › Compte).";
        }
        return true;
    }

    /// <summary>
    /// Clears any previous message first, so a stale notice from an earlier start does not stay on
    /// screen. Returns false, with an explanation, when the generator or the strategy engine is not
    /// loaded.
    /// </summary>
    private bool Ready()
    {
        Message = null;
        if (S.Generator is null || S.Strategy is null)
        {
            Message = "Le moteur poker C++ n'est pas chargé : les exercices sont indisponibles.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// These strings are stored with the session and each attempt. ApplyQuota filters on
    /// "assessment" and Finish on "exam", so they must stay in step with those filters.
    /// </summary>
    private static string KindOf(ExerciseMode m) => m switch
    {
        ExerciseMode.Assessment => "assessment",
        ExerciseMode.Program => "program",
        ExerciseMode.Review => "review",
        ExerciseMode.Exam => "exam",
        _ => "free",
    };

    // ----- Boucle ------------------------------------------------------

    private void Begin(ExerciseMode mode, string? title)
    {
        Mode = mode;
        ModeTitle = title;
        // Drops an adaptive assessment left over from an earlier session, so only an assessment
        // feeds answers to it.
        if (mode != ExerciseMode.Assessment) _adaptive = null;
        // Un bilan adaptatif a une longueur connue à l'avance.
        _total = _adaptive?.Total ?? _queue.Count;
        AssessmentDone = false;
        _done = 0;
        _known.Clear();
        _seen.Clear();
        _recent.Clear();
        Finished = false;
        try { _sessionId = S.History.Sessions.Start(KindOf(mode), title); }
        catch (Exception ex) { S.Log.Error("exercises", "Ouverture de la séance", ex); _sessionId = null; }
        _ = NextAsync();
    }

    [RelayCommand]
    private void Quit()
    {
        LessonVisible = false;
        _queue.Clear();
        Answered = false;
        // Interrompre un bilan l'annule (pas de niveau calculé sur 2 réponses).
        if (Mode == ExerciseMode.Assessment && _done > 0) _adaptive = null;
        // With no answers given, the empty session is deleted instead of producing a report, except
        // in an exam: quitting it counts as a failure (RankExams.Rules, ProgressService.CompleteExam).
        if (_done > 0 || Mode == ExerciseMode.Exam) Finish(interrupted: true);
        else
        {
            if (_sessionId is { } sessionId) try { S.History.Sessions.Delete(sessionId); } catch (Exception ex) { S.Log.Error("exercises", "Séance vide", ex); }
            _sessionId = null;
            Mode = ExerciseMode.None;
            HasSituation = false;
        }
    }

    /// <summary>Leçon vue avant la première situation d'une compétence.</summary>
    private void ShowLesson(SkillId skill, bool resumes, string button)
    {
        var lesson = Lessons.For(skill);
        LessonSkill = Skills.Get(skill).Name.ToUpperInvariant();
        LessonTitle = lesson.Title;
        LessonSummary = lesson.Summary;
        LessonExample = lesson.Example;
        LessonButton = button;
        Fill(LessonPoints, lesson.KeyPoints);
        _lessonResumes = resumes;
        HasSituation = false;
        LessonVisible = true;
        try { S.Progress.MarkLessonSeen(skill); }
        catch (Exception ex) { S.Log.Error("exercises", "Leçon vue", ex); }
    }

    [RelayCommand]
    private void ReviewLesson()
    {
        if (_situation is { } s && HasSituation)
            ShowLesson(s.Skill, resumes: true, "Revenir à la situation");
        else if (FreeSkill is not null && ShowHome)
            ShowLesson(FreeSkill.Id, resumes: false, "Fermer la leçon");
    }

    [RelayCommand]
    private async Task CloseLessonAsync()
    {
        LessonVisible = false;
        if (_lessonResumes) { HasSituation = true; return; }
        if (Mode != ExerciseMode.None && _queue.Count > 0) await NextAsync();
    }

    /// <summary>Passe à la situation suivante, en offrant la leçon d'une compétence
    /// avant sa première situation.</summary>
    [RelayCommand]
    private async Task NextAsync()
    {
        Answered = false;
        PromotionText = null;
        if (_queue.Count == 0) { Finish(interrupted: false); return; }
        // Leçon vue avant la première situation d'une compétence : apprentissage
        // dirigé au lieu d'un quiz sans repère.
        var peek = _queue.Peek();
        // Assessments, exams and exact replays never stop for a lesson.
        if (Mode is not (ExerciseMode.Assessment or ExerciseMode.Exam)
            && !peek.Exact && !S.Progress.LessonSeen(peek.Skill))
        {
            ShowLesson(peek.Skill, resumes: false, "C'est parti");
            return;
        }
        var item = _queue.Dequeue();
        Busy = true;
        try
        {
            // Exact replays skip the recent-spot filter, since they must reproduce one specific
            // situation.
            HashSet<string> recent = item.Exact ? [] : Recent(item.Skill);
            // Generation runs on the thread pool. A failure shows a message and leaves the item
            // dequeued, so the session does not advance on its own.
            var s = await Task.Run(() => Generate(item, recent));
            Show(s);
        }
        catch (Exception ex)
        {
            Message = "Situation impossible à générer : " + ex.Message;
            S.Log.Error("exercises", "Génération", ex);
        }
        finally { Busy = false; }
    }

    /// <summary>Fingerprints récents d'une compétence, chargés une fois par séance.</summary>
    private HashSet<string> Recent(SkillId skill)
    {
        if (!_recent.TryGetValue(skill, out var set))
        {
            try { set = S.Academy.RecentFingerprints(skill); }
            catch (Exception) { set = []; }
            _recent[skill] = set;
        }
        return set;
    }

    /// <summary>Génère la situation, en évitant la répétition immédiate (spot déjà vu
    /// dans la séance) et les spots trop proches des résultats récents de la base :
    /// on rejoue une graine jusqu'à obtenir un spot distinct.</summary>
    private Situation Generate(QueueItem q, HashSet<string> recent)
    {
        var gen = S.Generator;
        if (q.ExactId is not null) return gen.FromId(q.ExactId);
        var rng = new Random(q.Seed);
        Situation? firstOfSeries = null;
        for (int attempt = 0; attempt < 24; attempt++)
        {
            var seed = attempt == 0 ? q.Seed : rng.Next(1, int.MaxValue);
            var s = gen.Create(q.Skill, q.Format, q.Difficulty, seed);
            if (_seen.Contains(s.Fingerprint)) continue;
            // Remembers the first unseen spot, used as the fallback when all 24 attempts fail the
            // filters.
            firstOfSeries ??= s;
            // Éviter la répétition immédiate de spots trop proches.
            if (attempt >= 14 || !recent.Contains(s.Fingerprint)) return s;
        }
        // Pas de spot distinct trouvé : dernier essai sans filtre.
        return firstOfSeries ?? gen.Create(q.Skill, q.Format, q.Difficulty, rng.Next(1, int.MaxValue));
    }

    private void Show(Situation s)
    {
        _situation = s;
        _seen.Add(s.Fingerprint);
        if (_recent.TryGetValue(s.Skill, out var rec)) rec.Add(s.Fingerprint);
        HasSituation = true;
        SituationId = s.Id;
        SkillName = Skills.Get(s.Skill).Name;
        // Five stars in all; for example, difficulty 3 gives ★★★☆☆.
        DifficultyStars = new string('★', s.Difficulty) + new string('☆', 5 - s.Difficulty);
        var ctx = new List<string> { Skills.FormatName(s.Format) };
        if (s.HeroPosition != "") ctx.Add("position " + s.HeroPosition);
        if (s.StackBb > 0) ctx.Add($"tapis {s.StackBb:0.#} BB");
        if (s.PotBb > 0) ctx.Add($"pot {s.PotBb:0.#} BB");
        ContextLine = string.Join(" · ", ctx);
        Question = s.Question;
        // Card collections are rebuilt rather than updated, so a card from the previous situation
        // never stays on screen.
        Fill(HeroCards, s.HeroCards.Select(CardChip.From));
        Fill(VillainCards, s.VillainCards.Select(CardChip.From));
        ShowVillain = s.VillainCards.Count > 0;
        HasHeroCards = s.HeroCards.Count > 0;
        HasBoard = s.Board.Count > 0;
        Fill(Board, s.Board.Select(CardChip.From));
        Fill(History, s.History);
        Fill(Options, s.Options.Select(o => new OptionButton(o.Id, o.Label)));
        // The counter shows the situation being played, for example "3 / 10" after two answers,
        // while the bar shows the completed share, 0.2.
        ProgressText = $"{_done + 1} / {_total}";
        ProgressValue = _total == 0 ? 0 : (double)_done / _total;
        // The label announces the report when this is the last situation of the announced total.
        NextLabel = _done + 1 >= _total ? "Voir le rapport de la séance" : "Situation suivante";
        HintText = null;
        _hintUsed = false;
        Steps.Clear();
        _clock.Restart();
    }

    [RelayCommand]
    private async Task AnswerAsync(string optionId)
    {
        if (_situation is null || Answered || Busy) return;
        var s = _situation;
        var elapsedMs = _clock.ElapsedMilliseconds;
        Busy = true;
        try
        {
            // skill_before lit AVANT l'enregistrement pour calculer le gain réel.
            double before = S.Academy.GetSkills().First(x => x.Skill == s.Skill).Rating;

            var eval = await Task.Run(() => S.Strategy.Grade(s, optionId));
            // Répondre après avoir consulté l'aide ne peut plus donner une
            // réussite parfaite — le verdict est ramené à l'erreur mineure (score 0,75).
            if (_hintUsed && eval.Verdict == Verdict.Correct)
                eval = eval with { Verdict = Verdict.MinorError, Score = 0.75 };
            // The current Mode string is stored with the attempt; ApplyQuota and Finish later
            // filter attempts on it.
            var summary = S.Progress.Record(s, eval, KindOf(Mode), elapsedMs, _sessionId);

            // L'adaptation attend la réponse -- on demande la question suivante.
            if (Mode == ExerciseMode.Assessment && _adaptive is not null)
            {
                // The assessment picks its next question from this score, so the queue grows one
                // item per answer until Next returns null.
                _adaptive.Record(s.Skill, eval.Score);
                var next = _adaptive.Next();
                if (next is not null) _queue.Enqueue(new QueueItem(next.Skill, next.Format, next.Difficulty, next.Seed));
            }

            var notes = new List<string>();
            // Le système n'est qu'un repère pendant un bilan :
            // ni promotion ni annonce de grade avant les résultats complets.
            if (Mode != ExerciseMode.Assessment)
            {
            // Promotion and the exam notice are skipped during an assessment.
            if (S.Progress.CheckPromotion() is { } promoted)
                notes.Add($"Promotion : vous passez « {promoted.Name} » ! {promoted.Description}");
            // Annonce l'examen quand la condition est atteinte.
            if (Mode != ExerciseMode.Assessment && Mode != ExerciseMode.Exam)
            {
                var exam = S.Progress.ExamStatus();
                // Announces an exam only when it can start and its rank was not announced earlier
                // in this process.
                if (exam is { CanStart: true, Next: { } nextRank } && ExamAnnounced.Add(nextRank.Rank))
                    notes.Add($"Examen débloqué : vous pouvez passer l'examen du grade « {nextRank.Name} » depuis le tableau de bord.");
            }
            }
            foreach (var badge in S.CheckBadges())
                notes.Add($"Nouveau badge : « {badge.Name} » ({badge.Description.TrimEnd('.')}).");
            PromotionText = notes.Count == 0 ? null : string.Join("\n", notes);
            // Keeps the graded situation so the session report can refer to it exactly.
            _known[s.Id] = s;

            // Erreurs majeures récentes (7 jours) sur la même compétence.
            var recent = S.Academy.GetAttempts(since: DateTimeOffset.Now.AddDays(-7), limit: 50)
                .Where(a => a.Skill == s.Skill && a.Verdict == Verdict.MajorError)
                .Select(a => a.SituationId).ToList();

            // Explication multicouche + étapes visibles (CoachExplainer).
            var coach = CoachExplainer.Build(new CoachContext(s, eval, S.Progress.ExplanationLevel(), recent));

            // Une erreur majeure répétée (3 fois en 7 jours) alimente la mémoire coach.
            if (eval.Verdict == Verdict.MajorError && recent.Count >= 3)
                S.Academy.AddMemory("recurring_error",
                    $"Erreurs répétées en « {Skills.Get(s.Skill).Name} » ({recent.Count} erreurs majeures en 7 jours).");

            VerdictKind = eval.Verdict.ToString();
            // After a wrong answer, the headline also names the recommended option.
            VerdictText = coach.Headline + (eval.Verdict == Verdict.Correct
                ? ""
                : " · réponse attendue : " + CoachExplainer.OptionLabel(s, eval.Result.RecommendedOption));
            Explanation = coach.Body;
            Fill(Facts, eval.Result.Facts.Select(f => new FactLine(f)));
            // Étapes visibles du coach, ordonnées et sobres.
            Fill(Steps, CoachExplainer.Steps(s, eval).Select((t, i) => $"{i + 1}. {t}"));
            // Each option's EV is signed with two decimals, for example 0.5 shows as "+0,50", and
            // the recommended option is flagged.
            Fill(EvLines, eval.Result.EvBb.Select(kv => new EvLine(
                CoachExplainer.OptionLabel(s, kv.Key),
                kv.Value.ToString("+0.00;-0.00;0", Fr) + " " + eval.Result.EvUnit,
                kv.Key == eval.Result.RecommendedOption)));
            SourceText = $"{CoachExplainer.SourceName(eval.Result.Source)}{(eval.Result.ReferenceId is { } referenceId ? " · " + referenceId : "")} · confiance {eval.Result.Confidence:P0}";
            LimitsText = eval.Result.Limits;

            // Chat coach guidé par boutons fixes (« Pourquoi ma réponse est mauvaise ? »...).
            var (chatContext, chatFacts) = CoachChatViewModel.ForExercise(s, eval, coach.Body);
            // Suggested chat questions differ for a correct answer and for a mistake.
            Chat.SetContext(chatContext, chatFacts, eval.Verdict == Verdict.Correct
                ? ["Quelle est la règle à retenir ?", "Dans quel cas la réponse changerait ?"]
                : ["Pourquoi ma réponse est une erreur ?", "Comment raisonner la prochaine fois ?", "Dans quel cas ma réponse serait bonne ?"]);

            // For example, a rating going from 52.3 to 54.1 shows "54/100 (+1,8)" followed by the
            // level name.
            double gain = summary.Rating - before;
            RatingText = $"{Skills.Get(s.Skill).Name} : {summary.Rating:0}/100 ({gain.ToString("+0.0;-0.0;0", Fr)}) · {ProgressService.LevelName(ProgressService.LevelOf(summary.Rating))}";
            // _done grows only after a successful grading, so Quit and the progress bar count
            // graded answers only.
            _done++;
            ProgressValue = _total == 0 ? 0 : (double)_done / _total;
            Answered = true;
        }
        catch (Exception ex)
        {
            Message = "Correction impossible : " + ex.Message;
            S.Log.Error("exercises", "Correction", ex);
        }
        finally { Busy = false; }
    }

    private void Finish(bool interrupted)
    {
        HasSituation = false;
        var notes = new List<string>();
        string? before = null;
        double? after = null;
        if (Mode == ExerciseMode.Assessment && !interrupted)
        {
            // Snapshot AVANT nouveau bilan — delta de niveau mesuré.
            var previous = S.Progress.AssessmentHistory().FirstOrDefault();
            S.Progress.CompleteAssessment(_adaptive?.Length ?? AssessmentLength.Complete, _sessionId);
            after = S.Progress.GlobalRating();
            if (S.Academy.GetProfile().SelfLevel is { } selfLevel)
                before = SelfLevels.Compare(selfLevel, after.Value);
            notes.Add($"Niveau global mesuré : {ProgressService.LevelName(ProgressService.LevelOf(after.Value))} ({after:0}/100)" +
                      (previous is null ? "." : $", {after.Value - previous.Global:+0;-0;0} point(s) depuis votre bilan du {previous.At.LocalDateTime:d MMMM}."));
            if (_sessionId is { } assessmentSessionId)
            {
                var d = S.Progress.Diagnose(assessmentSessionId);
                notes.Add($"Votre style de jeu : « {d.Style.Name} ». {d.Style.Description}");
                if (d.Priorities.Count > 0)
                    notes.Add($"Vos priorités : {string.Join(", ", d.Priorities.Select(p => Skills.Get(p).Name))}.");
            }
            notes.Add("Votre diagnostic complet et vos programmes sont dans « Mon plan ».");
            AssessmentDone = true;
        }
        else if (Mode == ExerciseMode.Assessment)
            notes.Add("L'évaluation n'est pas terminée : relancez-la pour obtenir votre niveau global et votre programme personnalisé.");
        else if (Mode == ExerciseMode.Program && !interrupted)
            notes.Add("Programme du jour terminé : revenez demain, il s'adaptera à ces résultats.");
        // Mode Examen : calcul du résultat et certificat visuel si grade obtenu.
        CertificatePath = null;
        // Only this session's attempts recorded in exam mode are scored; an interrupted exam is
        // passed to CompleteExam as such.
        if (Mode == ExerciseMode.Exam && _sessionId is { } examSessionId)
            try
            {
                var attempts = S.Academy.GetAttempts(limit: 5000, sessionId: examSessionId).Where(a => a.Mode == "exam").ToList();
                var record = S.Progress.CompleteExam(attempts, interrupted);
                var passedRank = Ranks.Get(record.Rank);
                if (record.Passed)
                {
                    // Exam outcome notes are inserted at the top so they lead the report.
                    notes.Insert(0, $"Examen réussi ! Vous obtenez le grade « {passedRank.Name} » ({record.Score.ToString("P0", Fr)} de bonnes réponses, {record.Majors} erreur(s) importante(s)). {passedRank.Description}");
                    // A certificate failure is only logged; CertificatePath then stays null and no
                    // sharing note is added.
                    try { CertificatePath = Certificates.Create(record, S.Account.DisplayName); }
                    catch (Exception ex) { S.Log.Error("exercises", "Certificat de grade", ex); }
                    if (CertificatePath is not null) notes.Insert(1, "Votre certificat est enregistré dans Images › MelnoVel AI : partagez-le !");
                }
                else
                    notes.Insert(0, interrupted
                        ? "Examen quitté : il compte comme un échec. Nouvel essai possible dans 24 h."
                        : $"Examen non réussi : {record.Score.ToString("P0", Fr)} de bonnes réponses et {record.Majors} erreur(s) importante(s) (il faut {RankExams.PassScore(record.Rank).ToString("P0", Fr)} et au plus 2 erreurs importantes). Revoyez vos erreurs ; nouvel essai possible dans 24 h.");
            }
            catch (Exception ex) { S.Log.Error("exercises", "Résultat de l'examen", ex); }
        try
        {
            if (_sessionId is { } sid)
            {
                // Saving the report needs a session id; without one, Report keeps its previous
                // value. CloseReport sets it to null before every new start.
                var r = S.History.Complete(sid, interrupted, notes, before, after, _known);
                Report = new ReportViewModel(r, ReplayOne);
                ReviewLabel = r.Errors > 0 ? $"Revoir mes erreurs ({r.Errors})" : "";
            }
        }
        catch (Exception ex)
        {
            S.Log.Error("exercises", "Rapport de séance", ex);
            Message = "Rapport indisponible : " + ex.Message;
        }
        // Badges and syncs come once the session is closed (the « Sans faute » series needs its end)
        // and the exam or assessment is saved. The syncs are started without being awaited.
        var badges = S.CheckBadges();
        // La ligue suit la progression hors bilan.
        if (Mode != ExerciseMode.Assessment) LeagueSync.PushAsync(S);
        // Synchronisation de la progression et sauvegarde cloud.
        ProgressSync.PushAsync(S);
        CloudSyncRunner.RunAsync(S);
        BadgeText = badges.Count == 0 ? null : "Nouveau badge : " + string.Join(", ", badges.Select(b => $"« {b.Name} »")) + " !";
        _lastMode = Mode;
        CanRepeat = Mode == ExerciseMode.Free;
        // The report view shows only when a report object exists; otherwise the page returns home.
        Finished = Report is not null;
        Mode = ExerciseMode.None;
    }

    [RelayCommand]
    private void ShowHint()
    {
        // Aide sans la réponse, indisponible en bilan et en examen ; elle plafonne la note.
        if (_situation is null || Answered || Mode is ExerciseMode.Assessment or ExerciseMode.Exam) return;
        HintText = CoachExplainer.Hint(_situation);
        _hintUsed = true;
    }

    /// <summary>Diagnostic, taxonomie CAT et programme personnalisé.</summary>
    [RelayCommand] private void OpenPlan() => NavigateTo?.Invoke(typeof(PlanViewModel), null);

    [RelayCommand]
    private void OpenCertificate() { if (CertificatePath is { }) Certificates.Open(CertificatePath); }

    /// <summary>Examen de passage de grade : mode fermé non reprenable.</summary>
    [RelayCommand]
    private void StartExam()
    {
        if (!Ready()) return;
        var status = S.Progress.ExamStatus();
        if (status.Next is null) { Message = "Vous avez atteint le grade maximal : bravo !"; return; }
        if (!status.Eligible) { Message = "L'examen du grade « " + status.Next.Name + " » s'ouvre quand tous ses critères sont remplis (tableau de bord)."; return; }
        if (status.RetryAt is { } retry) { Message = "Nouvel essai possible le " + retry.LocalDateTime.ToString("dddd d MMMM à HH:mm", Fr) + "."; return; }
        if (MessageBox.Show($"Examen de passage au grade « {status.Next.Name} ».\n\n{RankExams.Rules(status.Next.Rank)}\n\nCommencer maintenant ?", "Examen de passage", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        CloseReport();
        _queue.Clear();
        foreach (var item in S.Progress.BuildExam(_seeds.Next()))
            _queue.Enqueue(new QueueItem(item.Skill, item.Format, item.Difficulty, item.Seed));
        Begin(ExerciseMode.Exam, "Examen de passage · grade " + status.Next.Name);
    }

    // ----- Révision des erreurs --------------------------

    [ObservableProperty] private string _reviewLabel = "";
    /// <summary>
    /// Passed to each report so a single situation can be replayed from it.
    /// </summary>
    private void ReplayOne(string situationId) => StartReview([situationId], "Rejouer une situation");

    [RelayCommand]
    private void ReviewErrors()
    {
        // Replays every error listed in the current report, if there is at least one.
        var ids = Report?.ErrorSituations;
        if (ids is { Count: > 0 }) StartReview(ids, "Révision des erreurs");
    }

    [RelayCommand]
    private void Repeat() { if (_lastMode == ExerciseMode.Free) StartFree(); }

    [RelayCommand]
    private void OpenHistory()
    {
        // The id is read before CloseReport clears it, so the history page opens on the session
        // just finished.
        var id = _sessionId;
        CloseReport();
        NavigateTo?.Invoke(typeof(HistoryViewModel), id);
    }

    /// <summary>
    /// Also forgets the session id, so an old session is not reused after a new start.
    /// </summary>
    [RelayCommand] private void CloseReport() { Finished = false; Report = null; _sessionId = null; }

    /// <summary>
    /// Clears then adds one by one, so bound lists show exactly the new items.
    /// </summary>
    private static void Fill<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var item in items) target.Add(item);
    }

    /// <summary>
    /// One planned situation: skill, format, difficulty and seed to generate it, or an exact id to
    /// rebuild a stored one.
    /// </summary>
    private sealed record QueueItem(SkillId Skill, PokerFormat Format, int Difficulty, int Seed, string? ExactId = null)
    {
        public bool Exact => ExactId is not null;
    }
}
