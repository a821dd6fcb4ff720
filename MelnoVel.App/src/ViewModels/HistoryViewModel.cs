/*
 * Builds the history page by merging practice sessions from S.History and tournament debriefs from
 * DebriefRepository into one list. That list is trimmed to the free-plan window, sorted newest
 * first, and a target line is re-selected. Choosing a line either loads a tournament into Debrief
 * or fetches a session report off the UI thread, where a version counter drops stale results.
 * Changing Kind, showing the page, incoming navigation and debrief deletion all lead to Reload,
 * which consumes any pending navigation target exactly once.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelnoVel.Core.Academy;
using MelnoVel.Core.Debrief;
using System.Windows;

namespace MelnoVel.App.ViewModels;

/// <summary>
/// Historique : volume et qualité de la pratique (évaluations, programmes, entraînements, révisions,
/// cartes mémoire, quiz de vocabulaire, tournois), et le rapport de chaque séance, pour la revoir ou
/// reprendre sur ses erreurs. Sur la version gratuite, seul le passé récent est affiché.
/// </summary>
public sealed partial class HistoryViewModel : PageViewModel
{
    /// <summary>
    /// Used only by When, so day and month names are French whatever the machine culture is.
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    public override string Title => "Historique";

    /// <summary>
    /// The null value means every kind; Reload passes Kind.Value to Sessions.List and includes
    /// tournaments only when it is null or "tournament".
    /// </summary>
    public IReadOnlyList<FilterChoice<string>> Kinds { get; } =
    [
        new(null, "Toutes les activités"),
        new("assessment", "Évaluations initiales"),
        new("program", "Programmes du jour"),
        new("free", "Entraînements libres"),
        new("review", "Révisions d'erreurs"),
        new("flashcards", "Cartes mémoire"),
        new("quiz", "Quiz de vocabulaire"),
        new("tournament", "Tournois"),
    ];

    /// <summary>Toutes les activités (séances, tournois), récentes d'abord.</summary>
    public ObservableCollection<HistoryLine> Lines { get; } = [];

    /// <summary>Débriefs des tournois.</summary>
    public DebriefsViewModel Debrief { get; } = new();

    [ObservableProperty] private FilterChoice<string> _kind;
    [ObservableProperty] private HistoryLine? _selected;
    [ObservableProperty] private ReportViewModel? _report;
    [ObservableProperty] private bool _loading;
    [ObservableProperty] private bool _isEmpty;
    [ObservableProperty] private string _totalsText = "";
    [ObservableProperty] private bool _tournamentSelected;
    [ObservableProperty] private string _reviewLabel = "";

    // Activité cible d'une navigation entrante (tableau de bord) : identifiant de session ou de tournoi.
    private long? _pendingId;
    /// <summary>
    /// Incremented by each LoadReportAsync call, so only the most recent request may publish its
    /// report.
    /// </summary>
    private int _loadVersion;
    private long? _pendingTournament;

    public HistoryViewModel()
    {
        // Assigning the field instead of the property avoids firing OnKindChanged, and so Reload,
        // during construction.
        _kind = Kinds[0];
        // Selected is cleared first so Reload does not try to keep the deleted tournament as its
        // target.
        Debrief.Deleted += () =>
        {
            Selected = null;
            Reload();
        };
    }

    public override void OnShown() => Reload();

    public override void OnNavigatedWith(object? argument)
    {
        // Resetting Kind to all activities makes sure the target can appear; if Kind actually
        // changes, OnKindChanged already reloads and consumes the pending id, and the Reload below
        // then keeps that selection through Selected.
        if (argument is long id)
        {
            _pendingId = id;
            Kind = Kinds[0];
        }
        if (argument is TournamentRef tournament)
        {
            _pendingTournament = tournament.Id;
            Kind = Kinds[0];
        }
        Reload();
    }

    private void Reload()
    {
        // Priority is pending tournament, then pending session, then the current selection. For a
        // pending session the kind is ignored, and matching only excludes tournaments, because
        // session and tournament ids may coincide.
        var target = _pendingTournament is { } tournamentId ? ("tournament", tournamentId)
                   : _pendingId is { } sessionId ? ("assessment", sessionId)
                   : (Selected is { } item ? (item.Kind, item.Id) : ((string, long)?)null);
        var pendingSession = _pendingId.HasValue && !_pendingTournament.HasValue;
        // Cleared before loading so a navigation target applies to one reload only.
        _pendingId = null;
        _pendingTournament = null;

        var lines = new List<HistoryLine>();
        // On failure the error is logged and whatever lines were gathered so far are still shown.
        try
        {
            if (Kind.Value != "tournament")
            {
                // Up to 500 sessions of the chosen kind; the same 1L argument goes to the
                // tournament list and the totals.
                foreach (var s in S.History.Sessions.List(Kind.Value, 500, 1L))
                {
                    // Detail example: 3 items in an exercise session with score 0.75 gives "3
                    // questions · 75 % de réussite", with " · interrompue" added when EndedAt is
                    // null.
                    var exercise = SessionKinds.IsExercise(s.Kind);
                    // Sous-titre : le détail du résultat selon la nature de la séance.
                    string detail = $"{s.Items} {(exercise ? "question" : "mot")}{(s.Items > 1 ? "s" : "")}"
                        + (s.Score is { } sc && exercise ? $" · {sc * 100:0} % de réussite" : "")
                        + (s.EndedAt == null ? " · interrompue" : "");
                    // A session without a score shows a dash instead of a grade.
                    lines.Add(new HistoryLine(s.Id, s.Kind, SessionKinds.Name(s.Kind), s.Title,
                        When(s.StartedAt), detail, s.Score is { } score ? SessionReportBuilder.GradeOf(score) : "–",
                        IconOf(s.Kind), s.EndedAt == null, s.StartedAt));
                }
            }
            if (Kind.Value is null or "tournament")
            {
                foreach (var t in new DebriefRepository(S.Database).List(1L, 200))
                {
                    // FinishPosition 1 reads "Tournoi gagné"; position 3 of 9 reads "Tournoi · 3e
                    // sur 9".
                    lines.Add(new HistoryLine(t.Id, "tournament", SessionKinds.Name("tournament"),
                        t.FinishPosition == 1 ? "Tournoi gagné" : $"Tournoi · {t.FinishPosition}e sur {t.Players}",
                        When(t.EndedAt), $"{DebriefBuilder.Plural(t.Hands, "main", "mains")} · note de décision {t.Score:0}/100",
                        t.Grade, IconOf("tournament"), false, t.EndedAt));
                }
            }
            // Totals ignore the Kind filter and the free-plan window; the tournament count repeats
            // the 200-item query.
            var (sessions, exercises, cards, quiz) = S.History.Sessions.Totals(1L);
            int tournaments = new DebriefRepository(S.Database).List(1L, 200).Count;
            TotalsText = $"{sessions} séance(s) · {exercises} exercice(s) corrigé(s) · {cards} carte(s) mémoire · {quiz} réponse(s) de quiz · {tournaments} tournoi(s)";
        }
        catch (Exception ex) { S.Log.Error("history", "Chargement de l'historique", ex); }

        // Sur la version gratuite : seuls les « X derniers jours » sont affichés, tous types confondus.
        // Rien n'est effacé.
        if (S.Account.Gate.HistorySince(DateTimeOffset.Now) is { } since && lines.Any(l => l.At < since))
        {
            // Reached only when some line is older than since, so the notice below appears only
            // when something is actually hidden.
            lines = lines.Where(l => l.At >= since).ToList();
            TotalsText += $" · version gratuite : {S.Account.Gate.Limits.HistoryDays} derniers jours affichés (historique complet à partir de la formule Starter)";
        }

        Lines.Clear();
        // Sessions and tournaments are interleaved purely by their timestamp.
        foreach (var line in lines.OrderByDescending(l => l.At))
        {
            Lines.Add(line);
        }

        IsEmpty = Lines.Count == 0;
        // Falls back to the newest line when the target is gone, for example deleted or filtered
        // out by kind.
        Selected = target is { } t2
            ? (Lines.FirstOrDefault(l => l.Id == t2.Item2 && (pendingSession ? !l.IsTournament : l.Kind == t2.Item1)) ?? Lines.FirstOrDefault())
            : Lines.FirstOrDefault();
        // If Selected was already null, OnSelectedChanged does not run, so the panel state is
        // reset here.
        if (Selected is null)
        {
            Report = null;
            TournamentSelected = false;
        }
    }

    private static string When(DateTimeOffset at)
    {
        var local = at.ToLocalTime();
        // Compared on local dates: an activity from the previous calendar day shows "Hier", and
        // older ones show a French short date.
        string day = local.Date == DateTime.Today ? "Aujourd'hui" : local.Date == DateTime.Today.AddDays(-1) ? "Hier" : local.ToString("ddd d MMM yyyy", Fr);
        return $"{day} · {local:HH:mm}";
    }

    /// <summary>
    /// Tournaments and any unlisted kind share the default glyph.
    /// </summary>
    private static string IconOf(string kind) => kind switch
    {
        "assessment" => "\uE9D9",
        "program" => "\uE787",
        "free" => "\uE7C1",
        "review" => "\uE72C",
        "flashcards" => "\uE82D",
        "quiz" => "\uE897",
        _ => "\uE7FC",
    };

    partial void OnKindChanged(FilterChoice<string> value) => Reload();

    partial void OnSelectedChanged(HistoryLine? value)
    {
        // Cleared before branching so the previous line's report never stays visible.
        Report = null;
        TournamentSelected = false;
        if (value is null)
            return;
        if (value.IsTournament)
        {
            TournamentSelected = true;
            Debrief.Load(value.Id);
            return;
        }
        // Not awaited; LoadReportAsync catches and logs its own exceptions.
        _ = LoadReportAsync(value.Id);
    }

    private async Task LoadReportAsync(long id)
    {
        int version = ++_loadVersion;
        Loading = true;
        try
        {
            // The query runs on the thread pool; after the await, execution continues on the
            // captured context to update bound properties.
            var report = await Task.Run(() => S.History.Report(id));
            if (version != _loadVersion)
                return; // une autre séance a été sélectionnée entre-temps
            Report = report is null ? null : new ReportViewModel(report, Replay);
            // A review label only appears for exercise sessions that contain errors.
            ReviewLabel = report is not null && report.Errors > 0 && SessionKinds.IsExercise(report.Kind)
                ? $"Revoir les erreurs de cette séance ({report.Errors})"
                : "";
        }
        catch (Exception ex) { S.Log.Error("history", "Rapport de séance", ex); }
        finally
        {
            // Only the newest load clears Loading, so an older load finishing first does not hide
            // the indicator of a newer one.
            if (version == _loadVersion)
                Loading = false;
        }
    }

    /// <summary>Rejouer une situation : aller dans le module d'exercices, directement sur cette situation.</summary>
    private static void Replay(string situationId) => NavigateTo?.Invoke(typeof(ExercisesViewModel), situationId);

    [RelayCommand]
    private void ReviewErrors()
    {
        // Sends the whole list of erroneous situations to the exercises page, and does nothing
        // when the list is empty.
        if (Report?.ErrorSituations is { Count: > 0 } ids)
            NavigateTo?.Invoke(typeof(ExercisesViewModel), ids);
    }

    [RelayCommand]
    private void DeleteSelected()
    {
        // Tournaments are not deleted here; their deletion comes through Debrief.Deleted.
        if (Selected is not { IsTournament: false } item)
            return;
        if (MessageBox.Show(
            $"Supprimer « {item.Title} » de l'historique ? Vos niveaux ne changent pas.",
            "Historique", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        S.History.Sessions.Delete(item.Id);
        // Clearing Selected lets Reload fall back to the newest remaining line.
        Selected = null;
        Reload();
    }

    /// <summary>
    /// A null argument opens exercises without a specific situation.
    /// </summary>
    [RelayCommand]
    private void StartTraining() => NavigateTo?.Invoke(typeof(ExercisesViewModel), null);
}

/// <summary>Une action dans le déroulé d'une main de l'historique.</summary>
public sealed record ActionLine(string Street, string Player, string Action, string Amount);
