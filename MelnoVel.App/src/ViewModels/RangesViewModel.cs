using System.Collections.ObjectModel;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelnoVel.Core.Ranges;
using MelnoVel.Core.Strategy;

namespace MelnoVel.App.ViewModels;

public sealed partial class RangesViewModel : PageViewModel
{
    // Trois manières d'utiliser le coloriage :
    //   Consulter       : la plage qu'un pro ouvre, celle qu'on rencontre en face ou
    //                     à laquelle on répond. L'élève la reproduit.
    //   Construire      : elle donne sa propre plage face à une situation et on corrige.
    //   Composer        : sans exercice imposé, pour la plage d'un adversaire réel
    //                     (« referme ton BB », « il ouvre beaucoup les paires »). L'élève
    //                     colorie ou saisit une notation, on ne corrige pas : on lui donne
    //                     sa largeur en pourcentage et sa notation à recopier.
    public override string Title => "Ranges";

    private RangeRepository Repo => new(S.Database);

    /// Il y a toujours une plage choisie (rien à « annuler », simplement on en change).
    [ObservableProperty]
    private RangeSpotChoice? _selectedSpot;

    /// <summary>
    /// Each setter ignores false, so only the radio button that becomes checked writes Mode.
    /// </summary>
    public bool ViewMode
    {
        get => Mode == 0;
        set
        {
            if (value)
            {
                Mode = 0;
            }
        }
    }

    public bool BuildMode
    {
        get => Mode == 1;
        set
        {
            if (value)
            {
                Mode = 1;
            }
        }
    }

    public bool FreeMode
    {
        get => Mode == 2;
        set
        {
            if (value)
            {
                Mode = 2;
            }
        }
    }

    /// Consulter reste en lecture seule : on y voit la plage, non une tentative.
    /// Construire n'est saisissable qu'avant « Vérifier ».
    public bool Editable => Mode != 0 && !_checked;

    // Vrai dès la vérification : la grille passe alors en lecture seule et c'est le
    // résultat qui s'affiche, jusqu'à « Recommencer » ou un nouvel exercice.
    private bool _checked;

    [ObservableProperty]
    private string? _resultTitle;

    [ObservableProperty]
    private string? _resultText;

    [ObservableProperty]
    private string? _message;

    // Légende des rôles (sur-relances / suivis). On ne la montre que quand les deux
    // sous-plages sont en jeu, c'est-à-dire en consultation d'une situation de défense.
    [ObservableProperty]
    private bool _showDefenseLegend;

    [ObservableProperty]
    private bool _hasHistory;

    /// <summary>
    /// Built once. Each cell's Class is the integer hand class that is compared against _user and
    /// the expanded reference sets.
    /// </summary>
    public ObservableCollection<RangeCell> Cells { get; } =
        new(RangeGrid.Cells.Select(c => new RangeCell { Class = c }));

    public ObservableCollection<RangeSpotChoice> Spots { get; } = [];

    public ObservableCollection<RangeHistoryLine> History { get; } = [];

    /// <summary>
    /// Hand classes the student has painted or typed. It is a set, so painting a cell twice adds it
    /// only once.
    /// </summary>
    private readonly HashSet<int> _user = [];

    /// 0 Consulter / 1 Construire / 2 Composer. Un entier plutôt qu'un booléen par mode :
    /// trois modes s'excluant sont un seul état, et le binding radio reste le même.
    /// Changer de mode réinitialise l'exercice en cours.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ViewMode), nameof(BuildMode), nameof(FreeMode), nameof(Editable))]
    private int _mode = 1;

    [ObservableProperty]
    private string _spotTitle = "";

    [ObservableProperty]
    private string _spotDescription = "";

    // Largeur de la plage peinte, en clair (« 14 % des mains · 187 combinaisons »).
    // C'est exactement ce qu'il faut redonner oralement quand on prête une plage à un
    // adversaire, d'où le fait que le mode Composer la met en avant.
    [ObservableProperty]
    private string _widthText = "";

    [ObservableProperty]
    private string _notation = "";

    [ObservableProperty]
    private string _typed = "";

    [ObservableProperty]
    private Brush _resultBrush = Brushes.Gray;

    /// <summary>
    /// Chosen at the start of a stroke and kept for every cell dragged over, so re-entering a cell
    /// never toggles it back.
    /// </summary>
    private bool _paintValue;

    // Tant qu'il vaut vrai, SelectedSpot vient d'être remplacé à la recharge : on ne doit
    // pas relancer Reset à chaque affectation (sans quoi changer de score effacerait la grille).
    private bool _loadingSpots;

    private static readonly System.Globalization.CultureInfo Fr = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");

    public RangesViewModel() => LoadSpots();

    public override void OnShown() => LoadSpots();

    /// <summary>
    /// The generated setter skips equal values, so Reset runs here only if the new choice compares
    /// unequal to the current one. A changed best-score text makes it unequal and clears the grid.
    /// </summary>
    private void LoadSpots()
    {
        var best = SafeBest();
        // Read before Spots.Clear so the current spot can be found again among the new choices.
        var keep = SelectedSpot?.Spot?.Id;
        Spots.Clear();
        foreach (var spot in RangeSpots.All)
        {
            Spots.Add(new RangeSpotChoice(
                spot,
                spot.Title,
                spot.Group,
                best.TryGetValue(spot.Id, out var score) ? $"Meilleur score : {score}/100" : "Pas encore travaillée"));
        }

        // On garde la plage en cours, sinon l'ouverture au bouton.
        SelectedSpot = Spots.FirstOrDefault(s => s.Spot?.Id == keep)
                       ?? Spots.FirstOrDefault(s => s.Spot?.Id == "rfi-BTN") ?? Spots[0];
    }

    private Dictionary<string, int> SafeBest()
    {
        try
        {
            return Repo.Best();
        }
        catch (Exception e)
        {
            S.Log.Error("ranges", "Lecture des essais", e);
            // An empty map shows every spot as not yet worked instead of failing the page.
            return [];
        }
    }

    // keepUser : vrai quand on passe sur Composer : on conserve alors ce qui a été peint
    // ou saisi. Faux sinon : on repart d'une grille vierge.
    private void Reset(bool keepUser)
    {
        _checked = false;
        if (!keepUser)
        {
            _user.Clear();
        }

        ResultTitle = ResultText = null;
        Message = null;
        var spot = SelectedSpot?.Spot;
        SpotTitle = Mode == 2 ? "Range libre" : spot?.Title ?? "";
        SpotDescription = Mode switch
        {
            0 => spot?.Description + (spot != null && spot.Group.StartsWith("Défendre")
                ? " En rouge : les sur-relances ; en vert : les suivis." : ""),
            1 => spot?.Description + " Coloriez les mains que vous joueriez (clic ou glisser), puis cliquez sur « Vérifier ».",
            _ => "Composez une range (la vôtre, ou celle que vous prêtez à un adversaire) : l'application calcule sa largeur et l'écrit en notation.",
        };

        // La légende ne sert qu'en consultation d'une situation de défense.
        ShowDefenseLegend = Mode == 0 && spot is not null && spot.Group.StartsWith("Défendre");

        LoadHistory();
        // _checked is a plain field, so Editable has to be announced by hand whenever it changes.
        // Clear, Check and Retry do the same.
        OnPropertyChanged(nameof(Editable));
        Paint();
    }

    private void LoadHistory()
    {
        History.Clear();
        var spot = SelectedSpot?.Spot;
        if (spot is null || Mode != 1)
        {
            // Hors coloriage, l'historique d'exercices n'a pas de sens. On replie le bloc
            // plutôt que d'afficher un historique vide.
            HasHistory = false;
            return;
        }

        try
        {
            // At most 8 attempts for this spot.
            foreach (var d in Repo.Drills(spot.Id, 8))
            {
                History.Add(new RangeHistoryLine(
                    d.At.LocalDateTime.ToString("d MMM, HH'h'mm", Fr),
                    $"{d.Score}/100"));
            }
        }
        catch (Exception e)
        {
            S.Log.Error("ranges", "Historique", e);
        }

        // If reading fails partway, the lines already added stay and still count.
        HasHistory = History.Count > 0;
    }

    /// Affiche ce que le programme attend de nous.
    /// Consulter : la plage de référence, colorée pour être reproduite (ou, en défense,
    /// ses deux sous-plages, sur-relances et suivis, dans deux couleurs distinctes, pour
    /// apprendre à les distinguer).
    /// Construire : la réponse de l'élève, et, une fois « Vérifier » passé, les erreurs.
    /// Composer : ce que l'élève a peint ou saisi, accompagné de sa largeur et de sa notation.
    private void Paint()
    {
        var spot = SelectedSpot?.Spot;
        if (Mode == 0 && spot is not null)
        {
            // Opening : la plage d'ouverture.
            // Défense : on retrouve les deux plages SÉPARÉES de la même ligne, chacune dans
            // sa couleur, au lieu d'une plage colorée en bloc : l'élève voit d'un coup d'œil
            // quelles mains il sur-relance et quelles mains il se contente de suivre.
            var reference = PreflopCharts.All.First(r => r.Id == spot.ReferenceId);

            // A missing key yields an empty set. An opening chart is expected to carry "raise", a
            // defense chart "3bet" and "call".
            var raises = reference.Ranges.TryGetValue("3bet", out var threeBetNotation) ? HandClasses.Expand(threeBetNotation) : [];
            var calls = reference.Ranges.TryGetValue("call", out var callNotation) ? HandClasses.Expand(callNotation) : [];
            var opens = reference.Ranges.TryGetValue("raise", out var raiseNotation) ? HandClasses.Expand(raiseNotation) : [];
            foreach (var cell in Cells)
            {
                // Order matters: opens take precedence, then raises, so a class listed under both
                // 3bet and call shows as a raise.
                cell.State = opens.Contains(cell.Class) ? CellState.Reference
                    : raises.Contains(cell.Class) ? CellState.ReferenceRaise
                    : calls.Contains(cell.Class) ? CellState.ReferenceCall
                    : CellState.None;
            }

            // La largeur annoncée est celle de la ligne affichée.
            var shown = opens.Count > 0 ? opens : raises.Union(calls).ToHashSet();
            WidthText = opens.Count > 0
                ? Width(shown)
                : $"Défense totale : {Width(shown)} (dont sur-relances {RangeGrid.Percent(raises):P0} et suivis {RangeGrid.Percent(calls):P0})";
            Notation = opens.Count > 0
                ? RangeText.Format(opens)
                : "Sur-relances : " + RangeText.Format(raises) + "\nSuivis : " + RangeText.Format(calls);
            return;
        }

        if (_checked && spot is not null && Mode == 1)
        {
            var reference = spot.Reference;
            foreach (var cell in Cells)
            {
                // Painted and in the reference is Correct, painted only is Extra, reference only
                // is Missing, neither is None.
                cell.State = _user.Contains(cell.Class)
                    ? (reference.Contains(cell.Class) ? CellState.Correct : CellState.Extra)
                    : (reference.Contains(cell.Class) ? CellState.Missing : CellState.None);
            }
        }
        else
        {
            // Réponse de l'élève (construire, ou composer). Les erreurs ne se montrent
            // qu'après « Vérifier »: on ne spoile pas le coloriage.
            foreach (var cell in Cells)
            {
                cell.State = _user.Contains(cell.Class) ? CellState.User : CellState.None;
            }
        }

        WidthText = Width(_user);
        Notation = _user.Count == 0 ? "—" : RangeText.Format(_user);
    }

    /// Pourcentage de mains et nombre de combinaisons : c'est l'unité usuelle de la
    /// communauté.
    private static string Width(IEnumerable<int> set)
    {
        var classes = set.ToList();
        // Percent yields a fraction that P1 scales to a percentage. 1 326 is the number of
        // two-card combinations from 52 cards, so 187 combinations is about 14.1 %.
        return $"{RangeGrid.Percent(classes).ToString("P1", Fr)} des mains · {RangeGrid.Combos(classes)} combinaisons sur 1 326";
    }

    public void BeginPaint(RangeCell cell)
    {
        if (!Editable)
        {
            return;
        }

        // Un clic peint ou efface selon la case de départ ; le glissement suit.
        _paintValue = !_user.Contains(cell.Class);
        Paint(cell);
    }

    public void Paint(RangeCell cell)
    {
        if (!Editable)
        {
            return;
        }

        if (_paintValue)
        {
            _user.Add(cell.Class);
        }
        else
        {
            _user.Remove(cell.Class);
        }

        // Only the touched cell is repainted, but width and notation are recomputed from the whole
        // set.
        cell.State = _paintValue ? CellState.User : CellState.None;
        WidthText = Width(_user);
        Notation = _user.Count == 0 ? "—" : RangeText.Format(_user);
    }

    [RelayCommand]
    private void Clear()
    {
        _user.Clear();
        _checked = false;
        ResultTitle = ResultText = null;
        OnPropertyChanged(nameof(Editable));
        Paint();
    }

    [RelayCommand]
    private void ApplyTyped()
    {
        if (!Editable)
        {
            return;
        }

        try
        {
            // Only ArgumentException from the parser becomes a message; other exceptions are not
            // caught here.
            var parsed = RangeText.Parse(Typed);
            if (parsed.Count == 0)
            {
                Message = "Aucune main reconnue. Exemple : 22+, A2s+, KTs+, ATo+";
                return;
            }

            // Typed notation replaces the grid instead of adding to it. An empty parse has already
            // returned and left the grid unchanged.
            _user.Clear();
            _user.UnionWith(parsed);
            Message = null;
            Paint();
        }
        catch (ArgumentException e)
        {
            Message = "Notation non reconnue : " + e.Message + " Exemple : 22+, A2s+, KTs+, ATo+";
        }
    }

    [RelayCommand]
    private void Check()
    {
        // Once checked, further clicks do nothing, so an attempt is saved only once.
        if (Mode != 1 || SelectedSpot?.Spot is not { } spot || _checked)
        {
            return;
        }

        if (_user.Count == 0)
        {
            Message = "Coloriez d'abord les mains que vous joueriez.";
            return;
        }

        var comparison = RangeComparison.Compare(_user, spot.Reference);
        // Set before Paint so the grid shows the correction instead of the raw selection.
        _checked = true;
        OnPropertyChanged(nameof(Editable));
        ResultTitle = $"{comparison.Score}/100";
        ResultText = comparison.Summary;
        // 85 and above is green, 60 to 84 amber, below 60 red.
        ResultBrush = new SolidColorBrush(comparison.Score >= 85
            ? Color.FromRgb(52, 211, 153)
            : comparison.Score >= 60
                ? Color.FromRgb(251, 191, 36)
                : Color.FromRgb(248, 113, 113));

        try
        {
            // A failed save is only logged. The score stays on screen but may be missing from the
            // history and the best score.
            Repo.Save(spot.Id, comparison);
            if (comparison.Score >= 95)
            {
                S.Academy.AddMemory("ranges", $"Range « {spot.Title} » reconstruite parfaitement ({comparison.Score}/100).", 1);
            }

            // These tasks are not awaited, so this catch sees only exceptions thrown before each
            // call returns its task.
            _ = ProgressSync.PushAsync(S);
            _ = CloudSyncRunner.RunAsync(S);
        }
        catch (Exception e)
        {
            S.Log.Error("ranges", "Enregistrement de l'essai", e);
        }

        Paint();
        LoadHistory();

        // Le meilleur score de la plage vient de changer : on rafraîchit sa ligne de la liste
        // en place, sans recharger toute la liste (ce qui effacerait la grille en cours).
        var best = SafeBest();
        var index = Spots.ToList().FindIndex(s => s.Spot?.Id == spot.Id);
        if (index >= 0 && best.TryGetValue(spot.Id, out var score))
        {
            // The record built by with differs from the old one, so assigning SelectedSpot raises
            // OnSelectedSpotChanged. The flag stops that Reset from wiping the checked result.
            _loadingSpots = true;
            Spots[index] = Spots[index] with { Best = $"Meilleur score : {score}/100" };
            SelectedSpot = Spots[index];
            _loadingSpots = false;
        }
    }

    [RelayCommand]
    private void Retry()
    {
        _checked = false;
        ResultTitle = ResultText = null;
        OnPropertyChanged(nameof(Editable));
        Paint();
    }

    [RelayCommand]
    private void CopyNotation()
    {
        try
        {
            // Clipboard access can throw while another process holds the clipboard.
            System.Windows.Clipboard.SetText(Notation);
            Message = "Notation copiée.";
        }
        catch (Exception)
        {
            Message = "Copie impossible.";
        }
    }

    // Changer de plage remet le coloriage à zéro.
    partial void OnSelectedSpotChanged(RangeSpotChoice? value)
    {
        if (!_loadingSpots)
        {
            Reset(false);
        }
    }

    // Changer de mode réinitialise aussi : sans cela un coloriage d'exercice resterait
    // affiché, et pire, enregistré avec le mauvais score si on cliquait ailleurs.
    // Seul le passage sur Composer conserve ce qui a été peint.
    partial void OnModeChanged(int value) => Reset(keepUser: value == 2);
}
