/*
 * Runs the mental-preparation page: a daily check-in with a readiness verdict and a streak count,
 * a timed breathing exercise, a session routine with its debrief, a journal, a tilt questionnaire,
 * a tilt detector fed by tournament debriefs, and a variance chart. OnShown reads the feature
 * gates, then reloads every section from the mental repository. Each command writes through the
 * repository and then re-runs the matching Load methods, so the bound properties always come from
 * stored data. _openId and _open carry the open session from LoadSession to the close and cancel
 * commands. _breathStart and the dispatcher timer carry the breathing exercise between ticks.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelnoVel.Account;
using MelnoVel.Core;
using MelnoVel.Core.Debrief;
using MelnoVel.Core.Mental;

namespace MelnoVel.App.ViewModels;

/// <summary>
/// Préparation mentale. L'application <i>conseille</i> ; elle ne
/// décide pas à la place du joueur et ne lit rien de la partie en cours :
/// tout ici est saisi par le joueur et reste sur son poste. Les
/// décisions profitables et évitables ne sont pas reprises ici : c'est
/// la tendance au <i>déclenchement</i> qui est mesurée.
/// </summary>
public sealed partial class MentalViewModel : PageViewModel
{
    /// <summary>
    /// Fixed French culture for every date and number shown here, so day and month names stay
    /// French whatever the system culture is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Fr = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");

    public override string Title => "Mental";

    private MentalRepository Repo => S.Mental;

    public string HelpLine => "Joueurs Info Service : 09 74 75 13 13 (appel non surtaxé, 7j/7 de 8h à 2h)";

    /// <summary>
    /// One status line shared by all sections; each command clears or overwrites it, so only the
    /// latest outcome is visible.
    /// </summary>
    [ObservableProperty] private string? _message;

    public MentalViewModel()
    {
        // Kinds is set by its property initializer, which runs before this body, so Kinds[0]
        // (training) already exists; the backing field is assigned so no change notification fires
        // during construction.
        _kind = Kinds[0];
        foreach (var question in TiltProfile.Questions)
        {
            // Question indexes start at zero, so index 0 is displayed as "1.".
            var row = new RatingRow($"{question.Index + 1}. {question.Text}", TiltProfile.AnswerLabels, 0);
            row.PropertyChanged += (_, e) =>
            {
                // Only changes to the row's Value refresh the "answered / total" counter; other
                // property changes are ignored.
                if (e.PropertyName == "Value")
                {
                    UpdateTiltProgress();
                }
            };
            TiltQuestions.Add(row);
        }
        // The tick handler is attached once here; ToggleBreath and StopBreath only start and stop
        // the timer, so the handler is never attached twice.
        _breathTimer.Tick += (_, _) => BreathTick();
    }

    /// <summary>
    /// The gates are read before loading because LoadDetector and StartSession check CanDetector
    /// and CanRoutines.
    /// </summary>
    public override void OnShown()
    {
        Message = null;
        var gate = S.Account.Gate;
        CanRoutines = gate.Has(Feature.MentalRoutines);
        CanDetector = gate.Has(Feature.TiltDetector);
        // All loaders share one try block, so an exception in one skips every loader after it and
        // leaves those sections as they were.
        try
        {
            LoadCheckIn();
            LoadSession();
            LoadJournal();
            LoadTiltProfile();
            LoadDetector();
            LoadRisk();
            LoadMentalCoach();
            // The chart is simulated only on the first display; later it is rebuilt only when Roi
            // or Count change, through the partial hooks below.
            if (VarianceCurves is null)
            {
                RunVariance();
            }
        }
        catch (Exception ex)
        {
            S.Log.Error("mental", "Chargement de la page Mental", ex);
            Message = "Impossible de charger vos données de préparation mentale. Le détail est dans le journal technique.";
        }
    }

    /// <summary>
    /// The navigation argument is ignored; navigating here just reloads the page.
    /// </summary>
    public override void OnNavigatedWith(object argument) => OnShown();

    // ------------------------------------------------------------------ coach mental

    public CoachChatViewModel MentalChat { get; } = new() { Mode = "mental" };
    public ObservableCollection<string> Weekly { get; } = new();
    [ObservableProperty] private bool _canMentalCoach;
    [ObservableProperty] private bool _hasWeekly;

    /// <summary>
    /// Fills the weekly report and primes the mental coach chat, only when the MentalCoach feature
    /// is granted.
    /// </summary>
    private void LoadMentalCoach()
    {
        // Module premium. Réservé séparément du micro-coach
        // contextuel, plus large, pour que l'offre puisse évoluer en bloc.
        CanMentalCoach = S.Account.Gate.Has(Feature.MentalCoach);

        // Cleared before the gate check, so an account without the feature never shows a report
        // left over from an earlier load.
        Weekly.Clear();
        if (!CanMentalCoach)
        {
            return;
        }

        foreach (var line in MentalAdvisor.WeeklyReport(Repo))
        {
            Weekly.Add(line);
        }
        HasWeekly = Weekly.Count > 0;

        // The context and starter questions are set only while the chat is empty, so coming back
        // to the page does not reset a conversation already under way.
        if (!MentalChat.HasLines)
        {
            MentalChat.SetContext(
                "Conversation de préparation mentale depuis l'onglet Mental.",
                Array.Empty<string>(),
                new[] {
                "Comment ne plus partir en tilt après un bad beat ?",
                "Je perds depuis deux semaines, je doute de moi",
                "Aide-moi à préparer ma prochaine session",
                "Comment rester concentré sur un long tournoi ?" });
        }
    }

    // ------------------------------------------------------------------ check-in

    public ObservableCollection<RatingRow> CheckInRows { get; } = new()
    {
        new RatingRow("Humeur", MentalAdvisor.MoodLabels),
        new RatingRow("Énergie", MentalAdvisor.EnergyLabels),
        new RatingRow("Sommeil", MentalAdvisor.SleepLabels),
        new RatingRow("Sérénité", MentalAdvisor.CalmLabels),
    };

    [ObservableProperty] private string _checkInNote = "";
    [ObservableProperty] private bool _hasCheckIn;
    [ObservableProperty] private string _readinessTitle = "Comment allez-vous aujourd'hui ?";
    [ObservableProperty] private string _readinessAdvice =
        "Faites votre check-in du jour (30 secondes) : l'application vous dit si c'est un bon jour pour une séance exigeante.";
    [ObservableProperty] private Brush _readinessBrush = new SolidColorBrush(Color.FromRgb(0x22, 0xD3, 0xEE));
    [ObservableProperty] private string _checkInStreak = "";

    /// <summary>
    /// Restores today's check-in into the four rows and the readiness card, then computes the
    /// streak of consecutive days with at least one check-in.
    /// </summary>
    private void LoadCheckIn()
    {
        var today = Repo.TodayCheckIn();
        HasCheckIn = today is not null;
        if (today is not null)
        {
            // Row order is fixed as mood, energy, sleep, calm; SaveCheckIn reads the rows in the
            // same order.
            CheckInRows[0].Set(today.Mood);
            CheckInRows[1].Set(today.Energy);
            CheckInRows[2].Set(today.Sleep);
            CheckInRows[3].Set(today.Calm);
            CheckInNote = today.Note ?? "";
            ShowReadiness(MentalAdvisor.Assess(today));
        }

        // Plusieurs bilans le même jour comptent une fois dans la suite.
        var days = Repo.CheckIns(60).Select(c => c.At.LocalDateTime.Date).Distinct().ToHashSet();
        // The count starts today if today has a check-in, otherwise yesterday, so the streak is
        // not broken before today's check-in is done. Example: check-ins on each of the three
        // previous days but not today give a cursor of yesterday and a streak of 3.
        var cursor = days.Contains(DateTime.Today) ? DateTime.Today : DateTime.Today.AddDays(-1);
        var streak = 0;
        while (days.Contains(cursor))
        {
            streak++;
            cursor = cursor.AddDays(-1);
        }
        // A single day is not shown; from two days on the text reads "N jours de suite".
        CheckInStreak = streak >= 2 ? $"{streak} jours de suite" : "";
    }

    /// <summary>
    /// Copies the verdict texts and picks a brush from the level; any level other than Green or
    /// Caution gets the third colour.
    /// </summary>
    private void ShowReadiness(Readiness readiness)
    {
        ReadinessTitle = readiness.Title;
        ReadinessAdvice = readiness.Advice;
        var color = readiness.Level switch
        {
            ReadinessLevel.Green => Color.FromRgb(0x34, 0xD3, 0x99),
            ReadinessLevel.Caution => Color.FromRgb(0xFB, 0xBF, 0x24),
            _ => Color.FromRgb(0xF8, 0x71, 0x71),
        };
        ReadinessBrush = new SolidColorBrush(color);
    }

    [RelayCommand]
    private void SaveCheckIn()
    {
        // All four answers are required; the note is optional.
        if (CheckInRows.Any(r => r.Value is null))
        {
            Message = "Répondez aux quatre questions du check-in.";
            return;
        }
        // A blank note is stored as null, and any other note is trimmed.
        var check = new CheckIn(CheckInRows[0].Value!.Value, CheckInRows[1].Value!.Value,
            CheckInRows[2].Value!.Value, CheckInRows[3].Value!.Value,
            string.IsNullOrWhiteSpace(CheckInNote) ? null : CheckInNote.Trim());
        Repo.SaveCheckIn(check);
        Message = null;
        // Reloading recomputes HasCheckIn, the readiness card and the streak, and adds the new
        // entry to the journal.
        LoadCheckIn();
        LoadJournal();
        // A non-Green verdict suggests the breathing exercise, but only while it is stopped, so a
        // running exercise keeps its live phase label.
        if (MentalAdvisor.Assess(check).Level != ReadinessLevel.Green && !BreathRunning)
        {
            BreathLabel = "Conseil : commencez par cet exercice de respiration avant votre séance.";
        }
    }

    // ------------------------------------------------------------------ respiration

    [ObservableProperty] private bool _breathRunning;
    [ObservableProperty] private string _breathLabel = "Respiration 4 · 4 · 6 : environ 2 minutes pour faire redescendre la tension.";
    [ObservableProperty] private string _breathCount = "";
    [ObservableProperty] private string _breathCycle = "";
    /// <summary>
    /// Idle circle size; each tick sets it to 70 + 90 × BreathScale(elapsed), for example 115 when
    /// the scale is 0.5.
    /// </summary>
    [ObservableProperty] private double _breathSize = 70;

    /// <summary>
    /// Ticks every 100 ms so the countdown and the circle move smoothly; time is measured from
    /// _breathStart, not by counting ticks, so a late tick causes no drift.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _breathTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(100),
    };
    private DateTime _breathStart;

    /// <summary>
    /// A second press stops the exercise early with its own message; a first press records the
    /// start time and runs.
    /// </summary>
    [RelayCommand]
    private void ToggleBreath()
    {
        if (BreathRunning)
        {
            StopBreath("Exercice interrompu. Vous pouvez le relancer quand vous voulez.");
            return;
        }
        _breathStart = DateTime.Now;
        BreathRunning = true;
        _breathTimer.Start();
        // One immediate tick shows the first phase without waiting for the timer's first interval.
        BreathTick();
    }

    /// <summary>
    /// Returns every breathing property to its idle state, the circle included.
    /// </summary>
    private void StopBreath(string label)
    {
        _breathTimer.Stop();
        BreathRunning = false;
        BreathLabel = label;
        BreathCount = "";
        BreathCycle = "";
        BreathSize = 70;
    }

    private void BreathTick()
    {
        // The phase uses whole seconds, but the circle scale uses the fractional value. For
        // example, at 5.7 s the phase is looked up at 5 and the scale at 5.7.
        var elapsed = (DateTime.Now - _breathStart).TotalSeconds;
        var phase = MentalAdvisor.Breath((int)elapsed);
        // When the phase reports Done, the timer stops here by itself with the completion message.
        if (phase.Done)
        {
            StopBreath("Terminé. Vous pouvez revenir à votre séance, l'esprit plus clair.");
            return;
        }
        BreathLabel = phase.Label;
        BreathCount = phase.SecondsLeft.ToString(Fr);
        BreathCycle = $"Cycle {phase.Cycle} sur {phase.Cycles}";
        BreathSize = 70 + 90 * MentalAdvisor.BreathScale(elapsed);
    }

    // ------------------------------------------------------------------ routines

    [ObservableProperty] private bool _canRoutines;
    [ObservableProperty] private SessionKindChoice _kind;
    public IReadOnlyList<SessionKindChoice> Kinds { get; } = new[]
    {
        new SessionKindChoice(SessionKind.Training, "Entraînement"),
        new SessionKindChoice(SessionKind.Online, "Partie en ligne"),
        new SessionKindChoice(SessionKind.Live, "Partie en live"),
    };

    /// <summary>
    /// Limits are kept as free text; MaxMinutes is parsed only when the session starts, and MaxLoss
    /// is stored as typed.
    /// </summary>
    [ObservableProperty] private string _goal = "";
    [ObservableProperty] private string _maxMinutes = "";
    [ObservableProperty] private string _maxLoss = "";
    [ObservableProperty] private string _intention = "";

    [ObservableProperty] private bool _hasOpenSession;
    [ObservableProperty] private string _openSessionText = "";
    /// <summary>
    /// Id and record of the open session, cached by LoadSession for CloseSession and CancelSession;
    /// both are null when no session is open.
    /// </summary>
    private long? _openId;
    private MentalSession? _open;

    public RatingRow FeelingRow { get; } = new("Ressenti", new[] { "Très mal", "Mal", "Moyen", "Bien", "Très bien" });
    public RatingRow TiltRow { get; } = new("Tilt", new[] { "Aucun", "Léger", "Net", "Fort" }, 0);

    [ObservableProperty] private bool _respectedLimits = true;
    [ObservableProperty] private bool _followedIntention = true;
    [ObservableProperty] private string _frustration = "";
    [ObservableProperty] private string _lesson = "";
    [ObservableProperty] private bool _chasing;
    [ObservableProperty] private bool _overLimit;
    [ObservableProperty] private bool _escape;

    /// <summary>
    /// Records the pre-session routine as an open session, after checking the gate, that a goal or
    /// an intention is given, and that limits are set for real-money play.
    /// </summary>
    [RelayCommand]
    private void StartSession()
    {
        if (!CanRoutines)
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(Goal) && string.IsNullOrWhiteSpace(Intention))
        {
            Message = "Indiquez au moins un objectif ou une intention pour cette session.";
            return;
        }
        // "90" gives 90; "0", "-5", "abc" or an empty field give null, since only positive
        // integers count as a duration.
        int? minutes = int.TryParse(MaxMinutes.Trim(), out var value) && value > 0 ? value : null;
        // Online and live sessions need both a positive duration and a non-blank loss limit; a
        // training session may leave both empty.
        if (Kind.Kind != SessionKind.Training && (minutes is null || string.IsNullOrWhiteSpace(MaxLoss)))
        {
            Message = "Pour une partie d'argent réel, fixez une durée maximale et une perte maximale avant de commencer : c'est la base de la discipline.";
            return;
        }
        Repo.StartSession(new MentalSession
        {
            Kind = Kind.Kind,
            Goal = Goal.Trim(),
            MaxMinutes = minutes,
            MaxLoss = string.IsNullOrWhiteSpace(MaxLoss) ? null : MaxLoss.Trim(),
            Intention = Intention.Trim(),
        });
        // Chained assignment empties all four routine fields for the next session; Kind is kept
        // and picks the message below.
        Goal = MaxMinutes = MaxLoss = Intention = "";
        Message = Kind.Kind == SessionKind.Training
            ? "Routine enregistrée. Bonne séance ! Revenez ici ensuite pour le bilan."
            : "Routine enregistrée. L'application ne vous aide pas pendant la partie : revenez ici après pour le bilan. Bonne session !";
        LoadSession();
        LoadJournal();
    }

    /// <summary>
    /// Completes the open session with the debrief answers, stores it, turns a non-empty lesson
    /// into a coach memory, resets the form and reloads the affected sections.
    /// </summary>
    [RelayCommand]
    private void CloseSession()
    {
        // Does nothing unless LoadSession found an open session.
        if (_openId is not { } id || _open is null)
        {
            return;
        }
        if (FeelingRow.Value is null || TiltRow.Value is null)
        {
            Message = "Indiquez votre ressenti et votre niveau de tilt.";
            return;
        }
        // The `with` expression copies the stored session, so goal, limits and start time are kept
        // and only the debrief fields are added.
        var session = _open with
        {
            EndedAt = DateTimeOffset.Now,
            Feeling = FeelingRow.Value,
            Tilt = TiltRow.Value,
            RespectedLimits = RespectedLimits,
            FollowedIntention = FollowedIntention,
            Frustration = string.IsNullOrWhiteSpace(Frustration) ? null : Frustration.Trim(),
            Lesson = string.IsNullOrWhiteSpace(Lesson) ? null : Lesson.Trim(),
            Chasing = Chasing,
            OverLimit = OverLimit || (!RespectedLimits && _open.Kind != SessionKind.Training),
            Escape = Escape,
        };
        Repo.CloseSession(id, session);
        if (!string.IsNullOrWhiteSpace(session.Lesson))
        {
            // La leçon du joueur devient une mémoire utilisable par le coach.
            S.Academy.AddMemory("mental", "Leçon de session (" +
                MentalAdvisor.KindLabel(session.Kind).ToLowerInvariant() + ") : " + session.Lesson);
        }
        // The form goes back to its defaults: both ratings unset, both checkboxes ticked, text
        // fields empty, risk checkboxes unticked.
        FeelingRow.Set(null);
        TiltRow.Set(null);
        RespectedLimits = FollowedIntention = true;
        Frustration = Lesson = "";
        Chasing = OverLimit = Escape = false;
        // When the session carries a risk signal, no status line is shown; LoadRisk below
        // recomputes the risk message from the stored sessions, this one included. Otherwise a
        // tilt of 2 or more points to the tilt profile.
        Message = session.RiskSignal
            ? null
            : "Bilan enregistré. " +
              (session.Tilt >= 2
                  ? "Le tilt était présent : relisez votre profil de tilt et la parade de votre déclencheur principal."
                  : "Bravo pour la discipline : c'est elle qui fait progresser.");
        LoadSession();
        LoadJournal();
        LoadRisk();
    }

    /// <summary>
    /// Deletes the open session's entry outright, so an abandoned routine leaves nothing in the
    /// journal.
    /// </summary>
    [RelayCommand]
    private void CancelSession()
    {
        if (_openId is not { } id)
        {
            return;
        }
        Repo.Delete(id);
        LoadSession();
        LoadJournal();
    }

    /// <summary>
    /// Caches the open session and builds a one-line summary from its kind, start time, and
    /// whichever of goal, duration, loss limit and intention are filled.
    /// </summary>
    private void LoadSession()
    {
        var open = Repo.OpenSession();
        HasOpenSession = open is not null;
        _openId = open?.Id;
        _open = open?.Session;
        if (open is not null)
        {
            var s = open.Value.Session;
            var parts = new List<string>
            {
                $"{MentalAdvisor.KindLabel(s.Kind)} commencée le {s.StartedAt.LocalDateTime.ToString("dddd d MMMM 'à' HH'h'mm", Fr)}.",
            };
            if (s.Goal.Length > 0) parts.Add("Objectif : " + s.Goal + ".");
            if (s.MaxMinutes is { } minutes) parts.Add($"Durée maximale : {minutes} min.");
            if (!string.IsNullOrWhiteSpace(s.MaxLoss)) parts.Add("Perte maximale : " + s.MaxLoss + ".");
            if (s.Intention.Length > 0) parts.Add("Intention : " + s.Intention + ".");
            OpenSessionText = string.Join(" ", parts);
        }
    }

    // ------------------------------------------------------------------ journal

    public ObservableCollection<JournalLine> Journal { get; } = new();
    [ObservableProperty] private bool _hasJournal;

    /// <summary>
    /// Rebuilds the journal from the repository. Each entry is tried as a check-in, then as a
    /// session, then as tilt answers; the first match wins, and an entry matching none is not
    /// shown.
    /// </summary>
    private void LoadJournal()
    {
        Journal.Clear();
        foreach (var entry in Repo.Entries(null, 40))
        {
            var when = entry.CreatedAt.LocalDateTime.ToString("ddd d MMM, HH'h'mm", Fr);
            var check = entry.AsCheckIn();
            if (check is not null)
            {
                var readiness = MentalAdvisor.Assess(check);
                // The title reuses the readiness title computed again from the stored answers,
                // lowercased after "Check-in : ".
                Journal.Add(new JournalLine(entry.Id, when, "Check-in : " + readiness.Title.ToLowerInvariant(),
                    $"Humeur {check.Mood}/5 · énergie {check.Energy}/5 · sommeil {check.Sleep}/5 · sérénité {check.Calm}/5" +
                    (check.Note is null ? "" : " — " + check.Note)));
                continue;
            }
            var session = entry.AsSession();
            if (session is not null)
            {
                // A session that is not closed is marked "(en cours)" and shows only its goal.
                var title = MentalAdvisor.KindLabel(session.Kind) + (session.Closed ? "" : " (en cours)");
                var bits = new List<string>();
                if (session.Goal.Length > 0) bits.Add("Objectif : " + session.Goal);
                if (session.Closed)
                {
                    bits.Add($"ressenti {session.Feeling}/5, tilt {MentalAdvisor.TiltLabel(session.Tilt)}");
                    if (session.Frustration is not null) bits.Add("frustration : " + session.Frustration);
                    if (session.Lesson is not null) bits.Add("leçon : " + session.Lesson);
                }
                // The session's risk signal is passed on with the line; check-in and tilt lines
                // are built without it.
                Journal.Add(new JournalLine(entry.Id, when, title, string.Join(" · ", bits), session.RiskSignal));
                continue;
            }
            var tilt = entry.AsTiltAnswers();
            if (tilt is not null)
            {
                var profile = TiltProfile.Score(tilt.Scores);
                // Lists the main triggers of the scored answers, or a short reassurance when there
                // are none.
                Journal.Add(new JournalLine(entry.Id, when, "Profil de tilt",
                    profile.Main.Count == 0
                        ? "Peu sensible au tilt."
                        : "Déclencheurs : " + string.Join(", ", profile.Main.Select(m => m.Info.Name.ToLowerInvariant()))));
            }
        }
        HasJournal = Journal.Count > 0;
    }

    /// <summary>
    /// Asks for confirmation, deletes, then reloads the whole page, because the entry may have been
    /// a check-in, a session or a tilt test.
    /// </summary>
    [RelayCommand]
    private void DeleteEntry(JournalLine line)
    {
        if (MessageBox.Show("Supprimer cette entrée du journal ?", "Journal mental",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        Repo.Delete(line.Id);
        OnShown();
    }

    // ------------------------------------------------------------------ risque

    [ObservableProperty] private string? _riskMessage;

    /// <summary>
    /// The risk message combines the stored sessions with the latest tilt profile; the profile is
    /// null when no test was ever taken.
    /// </summary>
    private void LoadRisk()
    {
        var tilt = Repo.LatestTiltAnswers();
        var profile = tilt is null ? null : TiltProfile.Score(tilt.Value.Value.Scores);
        RiskMessage = MentalAdvisor.RiskMessage(Repo.Sessions(60).Select(s => s.Session), profile);
    }

    /// <summary>
    /// UseShellExecute lets the shell open the address in the default browser; without it, .NET on
    /// current runtimes tries to run the address as a program.
    /// </summary>
    [RelayCommand]
    private void OpenHelp() => Process.Start(new ProcessStartInfo("https://www.joueurs-info-service.fr") { UseShellExecute = true });

    // ------------------------------------------------------------------ tilt

    public ObservableCollection<RatingRow> TiltQuestions { get; } = new();
    public ObservableCollection<TiltScoreLine> TiltScores { get; } = new();

    [ObservableProperty] private bool _tiltTestOpen;
    [ObservableProperty] private bool _hasTiltProfile;
    [ObservableProperty] private string _tiltSummary = "";
    [ObservableProperty] private string _tiltDate = "";
    [ObservableProperty] private string _tiltProgress = "";

    /// <summary>
    /// Shows the latest saved tilt test: its summary, date, and one line per trigger, with the main
    /// triggers flagged.
    /// </summary>
    private void LoadTiltProfile()
    {
        TiltScores.Clear();
        var saved = Repo.LatestTiltAnswers();
        HasTiltProfile = saved is not null;
        if (saved is null)
        {
            return;
        }
        var profile = TiltProfile.Score(saved.Value.Value.Scores);
        TiltSummary = profile.Summary;
        TiltDate = "Test fait le " + saved.Value.At.LocalDateTime.ToString("d MMMM yyyy", Fr);
        // Set of main triggers, used to highlight the matching score lines.
        var focus = profile.Main.Select(m => m.Info.Trigger).ToHashSet();
        foreach (var score in profile.Scores)
        {
            TiltScores.Add(new TiltScoreLine(score.Info.Name, score.Level, score.Ratio, $"{score.Percent} %",
                score.Info.Description, score.Info.Signs, score.Info.Remedy, focus.Contains(score.Info.Trigger)));
        }
    }

    /// <summary>
    /// Each run starts with every answer cleared, so a retake never reuses the previous answers.
    /// </summary>
    [RelayCommand]
    private void StartTiltTest()
    {
        foreach (var question in TiltQuestions)
        {
            question.Set(null);
        }
        TiltTestOpen = true;
        UpdateTiltProgress();
    }

    [RelayCommand]
    private void CancelTiltTest() => TiltTestOpen = false;

    private void UpdateTiltProgress()
    {
        // Displays answered over total, for example "k / N réponses".
        TiltProgress = TiltQuestions.Count(q => q.Answered) + " / " + TiltQuestions.Count + " réponses";
    }

    [RelayCommand]
    private void SubmitTiltTest()
    {
        // Every statement must be answered before scoring; the Value!.Value reads below rely on
        // this check.
        if (TiltQuestions.Any(q => !q.Answered))
        {
            Message = "Répondez à toutes les affirmations : il n'y a pas de bonne ou de mauvaise réponse.";
            return;
        }
        var answers = new TiltAnswers(TiltQuestions.Select(q => q.Value!.Value).ToList());
        Repo.SaveTiltAnswers(answers);
        // The profile is scored from the same values that were just saved, so the memory matches
        // the stored test.
        var result = TiltProfile.Score(TiltQuestions.Select(q => q.Value!.Value).ToList());
        S.Academy.AddMemory("mental", result.Main.Count == 0
            ? "Profil de tilt : peu sensible au tilt."
            : "Profil de tilt : déclencheurs principaux " + string.Join(", ", result.Main.Select(m => m.Info.Name.ToLowerInvariant())) + ".");
        // Closes the form and reloads the profile, journal and risk, since all three depend on the
        // latest test.
        TiltTestOpen = false;
        Message = null;
        LoadTiltProfile();
        LoadJournal();
        LoadRisk();
    }

    [ObservableProperty] private bool _canDetector;
    [ObservableProperty] private string _detectorText = "";
    [ObservableProperty] private string _detectorTitle = "";
    [ObservableProperty] private Brush _detectorBrush = Brushes.Gray;
    [ObservableProperty] private string _detectorAfter = "—";
    [ObservableProperty] private string _detectorNormal = "—";
    [ObservableProperty] private string _detectorEvents = "";
    [ObservableProperty] private bool _detectorHasData;

    /// <summary>
    /// Analyses stored tournament debriefs for a drop in decision accuracy after bad beats and big
    /// losses; it runs only when the detector feature is granted.
    /// </summary>
    private void LoadDetector()
    {
        if (!CanDetector)
        {
            return;
        }
        var debriefs = new DebriefRepository(S.Database);
        var summaries = debriefs.List(1, 100);
        // Each summary is expanded into its full debrief; OfType drops nulls and anything that is
        // not a TournamentDebrief.
        var list = summaries.Select(s => debriefs.Get(s.Id)).OfType<TournamentDebrief>().ToList();
        var report = TiltDetector.Analyze(list);
        DetectorText = report.Message;
        DetectorHasData = report.Level != default;
        // Any level other than Strong, Light or None is shown as "not enough data".
        DetectorTitle = report.Level switch
        {
            TiltLevel.Strong => "Tilt marqué après les coups durs",
            TiltLevel.Light => "Légère baisse après les coups durs",
            TiltLevel.None => "Aucun tilt mesuré",
            _ => "Pas encore assez de données",
        };
        DetectorBrush = report.Level switch
        {
            TiltLevel.Strong => new SolidColorBrush(Color.FromRgb(0xF8, 0x71, 0x71)),
            TiltLevel.Light => new SolidColorBrush(Color.FromRgb(0xFB, 0xBF, 0x24)),
            TiltLevel.None => new SolidColorBrush(Color.FromRgb(0x34, 0xD3, 0x99)),
            _ => new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8)),
        };
        // An accuracy is shown only when decisions were counted, for example 0.834 gives "83 %";
        // otherwise a dash.
        DetectorAfter = report.After.Decisions != 0 ? (report.After.Accuracy * 100).ToString("0") + " %" : "—";
        DetectorNormal = report.Normal.Decisions != 0 ? (report.Normal.Accuracy * 100).ToString("0") + " %" : "—";
        // A count of 1 or 0 stays singular and a count of 2 or more takes the plural, for example
        // "1 tournoi analysé · 3 bad beats · 0 grosse perte".
        DetectorEvents = report.Tournaments + " tournoi" + (report.Tournaments > 1 ? "s" : "") + " analysé" + (report.Tournaments > 1 ? "s" : "") +
            " · " + report.BadBeats + " bad beat" + (report.BadBeats > 1 ? "s" : "") + " · " +
            report.BigLosses + " grosse" + (report.BigLosses > 1 ? "s" : "") + " perte" + (report.BigLosses > 1 ? "s" : "");
    }

    // ------------------------------------------------------------------ variance

    [ObservableProperty] private int _roi = 20;
    [ObservableProperty] private int _count = 100;

    /// <summary>
    /// Fixed choices for the ROI (in percent) and the number of tournaments.
    /// </summary>
    public IReadOnlyList<int> RoiChoices { get; } = new[] { 5, 10, 20, 30, 50 };
    public IReadOnlyList<int> CountChoices { get; } = new[] { 50, 100, 250, 500 };

    [ObservableProperty] private string _varianceText = "";
    [ObservableProperty] private Geometry? _varianceCurves;
    [ObservableProperty] private Geometry? _varianceZero;
    [ObservableProperty] private Geometry? _varianceExpected;
    [ObservableProperty] private string _varianceTop = "";
    [ObservableProperty] private string _varianceBottom = "";

    /// <summary>Largeur du tracé.</summary>
    public const double ChartWidth = 560;
    public const double ChartHeight = 170;

    /// <summary>
    /// Changing either choice re-runs the simulation immediately.
    /// </summary>
    partial void OnRoiChanged(int value) => RunVariance();
    partial void OnCountChanged(int value) => RunVariance();

    [RelayCommand]
    private void RunVariance()
    {
        // The ROI is stored in percent and passed as a fraction: 20 gives 0.2. The seed is
        // constant, so the same ROI and count always pass identical arguments.
        var result = VarianceSimulator.Simulate(Roi / 100.0, Count, seed: 12345);
        VarianceText = result.Summary;

        // The vertical range includes the expected profit and zero, so both reference lines stay
        // inside the chart.
        var max = Math.Max(result.SampleCurves.SelectMany(c => c).Max(), result.ExpectedProfit);
        var min = Math.Min(result.SampleCurves.SelectMany(c => c).Min(), 0);
        // A span of at least 1 avoids dividing by zero when every value is the same.
        var span = Math.Max(1, max - min);
        // Maps a value to a WPF y coordinate, which grows downward: min goes to the bottom, max to
        // the top. Example: min -10, max 30, span 40, v 0 gives 170 − 10/40 × 170 = 127.5.
        double Y(double v) => ChartHeight - ((v - min) / span * ChartHeight);

        var group = new GeometryGroup();
        foreach (var curve in result.SampleCurves)
        {
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                // Each curve is an open, unfilled polyline that starts at the left edge.
                ctx.BeginFigure(new System.Windows.Point(0, Y(curve[0])), false, false);
                for (var i = 1; i < curve.Count; i++)
                {
                    // Points are spread evenly across the width; a curve of 101 points steps
                    // 560/100 = 5.6 units per point.
                    ctx.LineTo(new System.Windows.Point(ChartWidth * i / (curve.Count - 1), Y(curve[i])), true, false);
                }
            }
            // Frozen geometries cannot change afterwards, so WPF does not track changes on them,
            // and the group is frozen as well.
            geometry.Freeze();
            group.Children.Add(geometry);
        }
        group.Freeze();
        VarianceCurves = group;

        VarianceZero = new LineGeometry(new System.Windows.Point(0, Y(0)), new System.Windows.Point(ChartWidth, Y(0)));
        // The expected-profit line runs from zero on the left to the expected profit on the right
        // edge.
        VarianceExpected = new LineGeometry(new System.Windows.Point(0, Y(0)), new System.Windows.Point(ChartWidth, Y(result.ExpectedProfit)));
        // Format "+0;-0" signs both cases; zero uses the first section and shows "+0".
        VarianceTop = max.ToString("+0;-0") + " buy-ins";
        VarianceBottom = min.ToString("+0;-0") + " buy-ins";
    }
}
