/*
 * Loads one stored tournament debrief by id and turns it into bindable French display text, a
 * gauge fraction, scaled stack-chart point lists and three row collections. Load sets _current,
 * which Delete later uses to remove that record, hide the view and raise Deleted. Train sends a
 * skill review row to the exercises page with a chosen format.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelnoVel.Core.Academy;
using MelnoVel.Core.Debrief;
using MelnoVel.Core.Strategy;

namespace MelnoVel.App.ViewModels;

/// <summary>Historique + détail d'un tournoi : score, leaks, main polarisante, courbe de stack.</summary>
public sealed partial class DebriefsViewModel : ObservableObject
{
    /// <summary>
    /// Size of the chart's drawing space; every curve point and StartLineY are computed in these
    /// units, with y growing downward.
    /// </summary>
    private const double ChartW = 640, ChartH = 170;
    private static readonly System.Globalization.CultureInfo Fr = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");

    [ObservableProperty] private bool _hasDebrief;
    [ObservableProperty] private string _headline = "";
    [ObservableProperty] private string _grade = "";
    [ObservableProperty] private double _score;
    [ObservableProperty] private Geometry? _scoreArc;
    [ObservableProperty] private string _decisionsText = "";
    [ObservableProperty] private string _evText = "";
    [ObservableProperty] private string _luckText = "";
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private PointCollection _curve = new();
    [ObservableProperty] private PointCollection _curveArea = new();
    [ObservableProperty] private double _startLineY;
    [ObservableProperty] private string _curveMax = "";

    public ObservableCollection<PivotalLine> Pivotal { get; } = new();
    public ObservableCollection<ReviewLine> Reviews { get; } = new();
    public ObservableCollection<DecisionLine> ErrorsList { get; } = new();

    public event Action? Deleted;
    private TournamentDebrief? _current;
    private static AppServices S => App.Services;

    public void Load(long id)
    {
        var d = new DebriefRepository(S.Database).Get(id);
        _current = d;
        // When no debrief exists only this flag changes, so the other properties keep whatever the
        // previous load set.
        HasDebrief = d is not null;
        if (d is null) return;

        Headline = d.FinishPosition == 1 ? $"Victoire sur {d.Players} joueurs" : $"{d.FinishPosition}e sur {d.Players} joueurs";
        Score = d.Score;
        Grade = d.Grade;
        // The score is divided by 100 to give a fraction; for example, 75 becomes 0.75.
        ScoreArc = Gauge.Arc(d.Score / 100);
        DecisionsText = $"{d.GoodDecisions}/{d.Decisions} bonne{(d.GoodDecisions > 1 ? "s" : "")} décision{(d.GoodDecisions > 1 ? "s" : "")} · {DebriefBuilder.Plural(d.MajorErrors, "erreur importante", "erreurs importantes")}";
        EvText = d.EvLossBb.ToString("0.#", Fr) + " BB d'EV perdue";
        // Luck text appears only when at least one hand carries a LuckChips value, and it is shown
        // with an explicit sign.
        LuckText = d.Hands.Any(h => h.LuckChips is not null) ? "Chance sur les tapis : " + d.LuckChips.ToString("+#,0;-#,0;0", Fr) + " jetons" : "Aucun tapis montré";
        Summary = d.Summary;

        // Courbe de stack — fond plein + ligne de base tournoi.
        var curve = d.StackCurve;
        // The vertical scale is the peak stack, at least 1, plus 8% headroom. With a peak of 5000,
        // max is 5400, and a stack of 2700 lands at y = 170 − 0.5 × 170 = 85.
        var max = Math.Max(1, curve.Max(p => p.Stack)) * 1.08;
        var line = new PointCollection();
        for (var i = 0; i < curve.Count; i++)
            line.Add(new System.Windows.Point(curve.Count == 1 ? 0 : i * ChartW / (curve.Count - 1), ChartH - curve[i].Stack / max * ChartH));
        // The fill polygon copies the line, then closes along the bottom right and bottom left
        // corners.
        var area = new PointCollection(line) { new System.Windows.Point(ChartW, ChartH), new System.Windows.Point(0, ChartH) };
        // Freezing makes both collections read-only before they are handed to bindings.
        line.Freeze(); area.Freeze();
        Curve = line;
        CurveArea = area;
        StartLineY = ChartH - d.StartingStack / max * ChartH;
        CurveMax = $"max {curve.Max(p => p.Stack):#,0} jetons";

        Pivotal.Clear();
        foreach (var p in d.Pivotal)
        {
            var h = p.Hand;
            Pivotal.Add(new PivotalLine(
                $"Main n°{h.HandNumber} · niveau {h.Level} ({h.Blinds}) · {h.Position}",
                h.HeroCards, h.Board == "" ? "—" : h.Board,
                h.Delta.ToString("+#,0;-#,0", Fr) + " jetons (" + h.DeltaBb.ToString("+0.#;-0.#", Fr) + " BB)",
                h.Delta > 0, p.Verdict, p.Explanation, h.AllInEquity is double e ? "Équité au tapis : " + e.ToString("P0", Fr) : ""));
        }

        // Fiches compétence.
        Reviews.Clear();
        foreach (var r in d.SkillReviews)
            Reviews.Add(new ReviewLine(r.Skill, Skills.Get(r.Skill).Name,
                $"{r.Decisions} décision(s) · {r.Errors} erreur(s)" + (r.EvLossBb > 0.05 ? " · " + r.EvLossBb.ToString("0.#", Fr) + " BB perdus" : r.Errors > 0 ? " · écarts au chart de référence" : ""),
                r.Errors > 0));

        // Erreurs décision par décision, triées par coût.
        ErrorsList.Clear();
        // Keeps only minor and major errors, most costly first, and at most 15 of them.
        foreach (var x in d.DecisionList.Where(x => x.Verdict is Verdict.MinorError or Verdict.MajorError).OrderByDescending(x => x.EvLossBb).Take(15))
            ErrorsList.Add(new DecisionLine($"n°{x.HandNumber}", x.Street,
                $"{x.HeroCards}{(x.Board != "" ? " · board " + x.Board : "")} · {x.Position} · {x.StackBb:0.#} BB",
                x.Action, x.Recommended, x.Verdict == Verdict.MajorError ? "Erreur importante" : "Petite erreur", x.Verdict.ToString(), x.Method));
    }

    [RelayCommand]
    private void Train(ReviewLine? line)
    {
        if (line is null) return;
        var formats = Skills.Get(line.Skill).Formats;
        // Cash is preferred whenever the skill supports it; otherwise the skill's first listed
        // format is used.
        var format = formats.Contains(PokerFormat.Cash) ? PokerFormat.Cash : formats[0];
        PageViewModel.NavigateTo?.Invoke(typeof(ExercisesViewModel), (line.Skill, format));
    }

    [RelayCommand]
    private void Delete()
    {
        if (_current is null) return;
        // Nothing is deleted unless the user answers Yes.
        if (MessageBox.Show("Supprimer ce tournoi et son débrief ?", "Historique",
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        new DebriefRepository(S.Database).Delete(_current.Id);
        _current = null;
        HasDebrief = false;
        // Listeners can refresh the history once the record is gone.
        Deleted?.Invoke();
    }
}
