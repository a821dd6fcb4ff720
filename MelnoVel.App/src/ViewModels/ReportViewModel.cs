/*
 * Turns a finished session report into display-ready text for a report screen. The constructor
 * formats the header, statistics, skill changes and findings once, then maps every question to an
 * immutable line kept in a private list. A visible collection is rebuilt from that list whenever
 * the errors-only toggle changes. A replay command hands a question's situation id to the callback
 * given at construction.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelnoVel.Core.Academy;

namespace MelnoVel.App.ViewModels;

/// <summary>Une question du rapport, prête à afficher.</summary>
public sealed record ReportItemLine(int Index, string Category, string Question, string Chosen, string Expected,
    string VerdictLabel, string VerdictKind, string Ev, bool IsError, bool ShowExpected, string? SituationId,
    bool CanReplay);

/// <summary>Un niveau qui a bougé à l'issue de la session.</summary>
public sealed record SkillChangeLine(string Name, string Change, string Delta, bool Up, bool Down, string Level,
    string Detail);

/// <summary>Le rapport d'une session à la fin de l'entraînement (ou dans l'historique).</summary>
public sealed partial class ReportViewModel : ObservableObject
{
    /// <summary>
    /// The French culture makes dates, decimal commas and day or month names French whatever the
    /// machine's culture is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Fr = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");
    private readonly Action<string>? _replay;
    /// <summary>
    /// Holds every question line, unfiltered; Items only ever receives a filtered copy of it.
    /// </summary>
    private readonly List<ReportItemLine> _all;

    public SessionReport Report { get; }

    // --- en-tête
    public string Title { get; }
    public string Subtitle { get; }
    public string Grade { get; }
    public System.Windows.Media.Geometry ScoreArc { get; }
    public string ScoreText { get; }
    public string Headline { get; }

    // --- stats
    public string SuccessText { get; }
    public int Correct { get; }
    public int Acceptable { get; }
    public int MinorErrors { get; }
    public int MajorErrors { get; }
    public string EvText { get; }
    public bool ShowEv { get; }
    public bool IsExercise { get; }
    public string DurationText { get; }

    // --- placement théorique (indicatif)
    public string? Positioning { get; }
    public bool HasPositioning => Positioning != null;

    // --- progression
    public ObservableCollection<SkillChangeLine> SkillLines { get; } = new();
    public bool HasSkills => SkillLines.Count > 0;

    // --- constats
    public IReadOnlyList<string> Strengths { get; }
    public IReadOnlyList<string> Weaknesses { get; }
    public IReadOnlyList<string> NextSteps { get; }
    public bool HasStrengths => Strengths.Count > 0;
    public bool HasWeaknesses => Weaknesses.Count > 0;

    // --- questions
    public int ErrorCount { get; }
    public bool HasErrors => ErrorCount > 0;
    public ObservableCollection<ReportItemLine> Items { get; } = new();
    [ObservableProperty] private bool _errorsOnly;

    public ReportViewModel(SessionReport r, Action<string>? replay = null)
    {
        Report = r;
        _replay = replay;
        // Set first because ShowEv and each line's verdict label below depend on it.
        IsExercise = SessionKinds.IsExercise(r.Kind);
        Title = r.Title;
        var date = r.StartedAt.ToLocalTime();
        Subtitle = SessionKinds.Name(r.Kind) + " · " + date.ToString("dddd d MMMM yyyy 'à' HH:mm", Fr)
            + (r.Interrupted ? " · interrompue" : "");

        Grade = r.Grade;
        ScoreArc = Gauge.Arc(r.Score);
        // A session without questions shows no score; otherwise the 0–1 score is scaled, e.g.
        // 0.836 gives "84/100".
        ScoreText = r.Count == 0 ? "" : $"{r.Score * 100:0}/100";
        Headline = r.Headline;

        SuccessText = r.Count == 0 ? "–" : $"{r.SuccessRate * 100:0} %";
        Correct = r.Correct;
        Acceptable = r.Acceptable;
        MinorErrors = r.MinorErrors;
        MajorErrors = r.MajorErrors;
        // Loss is shown only for exercises above 0.005 BB, so a loss that would print as "0 BB"
        // stays hidden.
        ShowEv = IsExercise && r.EvLostBb > 0.005;
        EvText = r.EvLostBb.ToString("0.##", Fr) + " BB";
        var duration = TimeSpan.FromMilliseconds(r.DurationMs);
        // From one minute on, whole minutes and padded seconds are shown, e.g. 125000 ms gives "2
        // min 05 s", while 45000 ms gives "45 s".
        DurationText = duration.TotalMinutes >= 1
            ? $"{(int)duration.TotalMinutes} min {duration.Seconds:00} s"
            : $"{duration.Seconds} s";

        Positioning = r.Positioning;

        foreach (var change in r.Skills)
        {
            var skill = Skills.Get(change.Skill);
            var level = ProgressService.LevelName(ProgressService.LevelOf(change.After));
            // The delta keeps one decimal and an explicit sign, e.g. 1.26 gives "+1,3"; a value
            // that rounds to zero falls to the third section and gives "0". Changes within ±0.05
            // set neither Up nor Down.
            SkillLines.Add(new SkillChangeLine(
                skill.Name,
                $"{change.Before:0} → {change.After:0}",
                change.Delta.ToString("+0.0;-0.0;0", Fr),
                change.Delta > 0.05,
                change.Delta < -0.05,
                level,
                $"{change.Count} question(s) · {change.AverageScore * 100:0} % de réussite"));
        }

        Strengths = r.Strengths;
        Weaknesses = r.Weaknesses;
        NextSteps = r.NextSteps;

        // Exercises use the verdict name; other sessions only say whether the answer was an error.
        // Loss text appears only when a loss exists above 0.005 BB, e.g. 0.5 gives "−0,5 BB". The
        // expected answer is shown only for errors where it is non-empty and differs from the
        // chosen one. Replay is offered only when both a callback and a situation id exist.
        _all = r.Items.Select(i => new ReportItemLine(
            i.Index, i.Category, i.Question, i.Chosen, i.Expected,
            IsExercise ? SessionReportBuilder.VerdictName(i.Verdict) : (i.IsError ? "À revoir" : "Connu"),
            i.Verdict.ToString(),
            i.EvLossBb is > 0.005 ? "−" + i.EvLossBb.Value.ToString("0.##", Fr) + " BB" : "",
            i.IsError,
            ShowExpected: i.IsError && i.Expected != "" && i.Expected != i.Chosen,
            SituationId: i.SituationId,
            CanReplay: replay != null && i.SituationId != null)).ToList();
        // Taken from the report rather than counted from the lines, so it stays the same while the
        // list is filtered.
        ErrorCount = r.Errors;
        Refresh();
    }

    private void Refresh()
    {
        // The same collection instance is cleared and refilled, so bindings on Items stay
        // attached; with the toggle off, every line is added back.
        Items.Clear();
        foreach (var item in _all.Where(i => !ErrorsOnly || i.IsError))
            Items.Add(item);
    }

    /// <summary>
    /// Generated hook of the errors-only property; each change rebuilds the visible list.
    /// </summary>
    partial void OnErrorsOnlyChanged(bool value) => Refresh();

    [RelayCommand]
    private void Replay(string? situationId)
    {
        // A null id or a missing callback makes the command do nothing.
        if (situationId != null)
            _replay?.Invoke(situationId);
    }

    /// <summary>Les situations en erreur (pour relancer un entraînement ciblé).</summary>
    public IReadOnlyList<string> ErrorSituations =>
        Report.Items.Where(i => i.IsError && i.SituationId != null).Select(i => i.SituationId!).ToList();
}
