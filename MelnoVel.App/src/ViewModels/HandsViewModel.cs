/*
 * Runs the hands page. It lists the detected history folders and the stored imports, and it
 * imports history files through HandImportService on a background task. For the selected import it
 * shows a report, an opponent notebook and a street-by-street replay of one hand. Selecting an
 * import calls Load, which reloads the analyzed hands, rebuilds the stat, tendency, skill and
 * position lines, then calls LoadOpponents and FillHands. FillHands picks a hand, and that
 * selection runs ShowHand. The _loading flag keeps the rebuild in LoadImports from loading data
 * for intermediate selections, and the account gate limits how many hands are analyzed and whether
 * the notebook appears.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using MelnoVel.Account;
using MelnoVel.Core.Academy;
using MelnoVel.Core.Hands;
using MelnoVel.Core.Models;
using MelnoVel.Core.Opponents;
using MelnoVel.Core.Strategy;

namespace MelnoVel.App.ViewModels;

public sealed partial class HandsViewModel : PageViewModel
{
    /// <summary>
    /// All dates and numbers shown on the page use this culture, so decimals get a comma and month
    /// and day names are French.
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>Mains analysées sans analyse payante.</summary>
    public const int PreviewHands = 10;

    public override string Title => "Mes mains";

    /// <summary>
    /// Detected history folders, each paired with a short display label built in OnShown.
    /// </summary>
    public ObservableCollection<FolderChoice> Folders { get; } = [];
    public ObservableCollection<ImportChoice> Imports { get; } = [];
    public ObservableCollection<StatTile> Stats { get; } = [];
    public ObservableCollection<LeakLine> Leaks { get; } = [];
    public ObservableCollection<LeakLine> SkillLines { get; } = [];
    public ObservableCollection<string> PositionLines { get; } = [];
    public ObservableCollection<HandLine> HandLines { get; } = [];
    public ObservableCollection<DecisionView> Decisions { get; } = [];
    public ObservableCollection<ReplayStreet> Replay { get; } = [];

    [ObservableProperty]
    private string _opponentsText;

    public ObservableCollection<OpponentBookLine> Opponents { get; } = [];

    [ObservableProperty]
    private ImportChoice _selectedImport;

    [ObservableProperty]
    private HandLine _selectedHand;

    [ObservableProperty]
    private bool _errorsOnly;

    [ObservableProperty]
    private bool _busy;

    [ObservableProperty]
    private string _message;

    [ObservableProperty]
    private bool _hasHands;

    /// <summary>Formule Elite : analyse complète des mains.</summary>
    [ObservableProperty]
    private bool _fullAccess;

    [ObservableProperty]
    private string _accessText = "";

    [ObservableProperty]
    private string _reportTitle = "";

    [ObservableProperty]
    private string _trainText;

    [ObservableProperty]
    private string _handTitle = "";

    [ObservableProperty]
    private string _handSubtitle = "";

    [ObservableProperty]
    private bool _hasSelection;

    /// <summary>
    /// Weakest skill of the current report; when it is null there is no training text and
    /// TrainWeakest does nothing.
    /// </summary>
    private SkillId? _weakest;
    /// <summary>
    /// Analyzed hands of the current selection, capped at 20000; FillHands filters this list and
    /// ShowHand looks hands up in it by key.
    /// </summary>
    private List<AnalyzedHand> _hands = [];
    /// <summary>
    /// True only while LoadImports rebuilds Imports, so selection changes during the rebuild do not
    /// each trigger a load.
    /// </summary>
    private bool _loading;

    partial void OnSelectedImportChanged(ImportChoice value)
    {
        // LoadImports clears the flag before assigning its final selection, so only that last
        // assignment loads data.
        if (!_loading) Load(value);
    }

    /// <summary>
    /// Every new selection, including null, rebuilds the detail panes.
    /// </summary>
    partial void OnSelectedHandChanged(HandLine value) => ShowHand(value);

    /// <summary>
    /// Toggling the error filter only refilters the hands already in _hands, with no storage query.
    /// </summary>
    partial void OnErrorsOnlyChanged(bool value) => FillHands();

    public override void OnShown()
    {
        // Checked on every display, so a change of subscription shows up the next time the page
        // opens.
        FullAccess = S.Account.Gate.Has(Feature.HandAnalysis);
        AccessText = FullAccess
            ? "Formule Elite : toutes vos mains sont analysées."
            : $"Aperçu : les {PreviewHands} mains les plus récentes de chaque import sont analysées. "
              + "L'analyse complète de vos mains est incluse dans la formule Elite.";

        Folders.Clear();
        // The label keeps the site and the last two path segments, for example a folder
        // …\B\history under a site gives "site · B/history"; a path with no parent directory uses
        // the full path in place of the parent name.
        foreach (var (site, path) in HandFolders.Detect())
            Folders.Add(new FolderChoice(site, path,
                $"{site} · {Path.GetFileName(Path.GetDirectoryName(path) ?? path)}/{Path.GetFileName(path)}"));
        // Reopening the page tries to keep the import that was already selected.
        LoadImports(SelectedImport?.Id);
    }

    private void LoadImports(long? select)
    {
        _loading = true;
        Imports.Clear();
        var imports = S.Hands.Imports();
        // The aggregate entry has a null Id and appears only when at least one import exists; its
        // count is the sum of the hands in every import.
        if (imports.Count > 0)
            Imports.Add(new ImportChoice(null, $"Toutes mes mains ({imports.Sum(i => i.Hands)})"));
        foreach (var i in imports)
            Imports.Add(new ImportChoice(i.Id,
                $"{i.ImportedAt.LocalDateTime.ToString("d MMM yyyy HH:mm", Fr)} · {i.Source} · {i.Hands} mains"));

        _loading = false;
        // An id that is not found, such as null after a deletion, falls back to the first entry,
        // which is the aggregate one.
        SelectedImport = Imports.FirstOrDefault(x => x.Id == select) ?? Imports.FirstOrDefault();
        // With no imports the selection is null, and assigning null to null raises no change, so
        // Load is called directly to clear the page.
        if (SelectedImport is null) Load(null);
    }

    /// <summary>Charge un import vers l'interface et analyse son résumé et ses mains.</summary>
    private void Load(ImportChoice? choice)
    {
        // With no imports at all, storage is not queried; otherwise a null Id asks for the hands
        // of every import.
        _hands = choice is null && Imports.Count == 0
            ? []
            : S.Hands.Hands(choice?.Id, 20000);
        HasHands = _hands.Count > 0;
        // The report is built even from an empty list, because the leak, skill and position lists
        // below are filled from it whether or not there are hands.
        var report = HandReport.Of(_hands);

        ReportTitle = choice?.Id is null ? "Bilan de toutes vos mains importées" : "Bilan de cet import";
        Stats.Clear();
        if (HasHands)
        {
            Stats.Add(new StatTile("Mains", report.Hands.ToString(Fr), "Mains où vous aviez des cartes."));
            Stats.Add(new StatTile("Résultat",
                report.NetBb.ToString("+0.#;-0.#;0", Fr) + " BB"
                + (report.BbPer100 is { } per ? " · " + per.ToString("+0.#;-0.#;0", Fr) + " BB/100" : ""),
                "Gains en grosses blindes. Sur peu de mains, le résultat dépend surtout de la chance : jugez plutôt la qualité des décisions."));
            Stats.Add(new StatTile("VPIP / PFR", report.Vpip.ToString("P0", Fr) + " / " + report.Pfr.ToString("P0", Fr),
                "VPIP : mains jouées volontairement. PFR : mains relancées avant le flop. Repères en 6 joueurs : environ 22 % / 18 %."));
            Stats.Add(new StatTile("3-bet", report.ThreeBet.ToString("P0", Fr),
                "Sur-relances quand quelqu'un avait déjà relancé. Repère : 6 à 9 %."));
            Stats.Add(new StatTile("Agressivité", report.AggressionFactor is { } aggro ? aggro.ToString("0.0", Fr) : "—",
                "Mises et relances divisées par les suivis après le flop. Repère : 2 à 3 ; en dessous de 1,5 le jeu est passif."));
            Stats.Add(new StatTile("Abattage", report.Wtsd.ToString("P0", Fr) + " · gagnés " + report.WonAtShowdown.ToString("P0", Fr),
                "Part des flops vus qui vont à l'abattage, et part des abattages gagnés. Repères : 25-30 % et plus de 50 %."));
            // Shows a dash when no decision could be judged, so no accuracy appears for zero
            // decisions.
            Stats.Add(new StatTile("Décisions corrigées", report.Decisions != 0 ? $"{report.Decisions} · {report.Accuracy.ToString("P0", Fr)} justes" : "—",
                "Décisions que le moteur sait juger : ouverture, défense de grosse blinde, tapis ou passe, payer une mise à la river ou un tapis."));
        }

        Leaks.Clear();
        // Bars are scaled against the most frequent tendency, with the divisor floored at 1 for an
        // empty or all-zero report; counts 8 and 2 give bars of 1.0 and 0.25.
        var max = Math.Max(1, report.Tendencies.Values.DefaultIfEmpty(0).Max());
        foreach (var (tendency, count) in report.Tendencies.OrderByDescending(kv => kv.Value))
            Leaks.Add(new LeakLine(Diagnosis.Name(tendency), Diagnosis.Explain(tendency), count / (double)max));

        SkillLines.Clear();
        // The skill accuracy also serves as the bar value of the line.
        foreach (var (skill, judged, accuracy, errors) in report.BySkill)
            SkillLines.Add(new LeakLine(Skills.Get(skill).Name,
                $"{judged} décision(s) · {accuracy.ToString("P0", Fr)} justes · {errors} erreur(s)", accuracy));

        PositionLines.Clear();
        foreach (var (position, hands, net) in report.ByPosition)
            PositionLines.Add($"{position} : {hands} mains · {net.ToString("+0.#;-0.#;0", Fr)} BB");

        // LoadOpponents reads HasHands, which is set above, and FullAccess, which OnShown sets, so
        // it must run after both.
        LoadOpponents(choice);

        _weakest = report.WeakestSkill;
        TrainText = _weakest is { } s
            ? $"Votre fuite principale : {Skills.Get(s).Name}. Entraînez-vous dessus avec des situations du même type."
            : null;
        // Runs last because it selects a hand from _hands, and that selection fills the detail
        // panes.
        FillHands();
    }

    /// <summary>Carnet des adversaires : relu depuis les historiques, avec la formule Elite seule.</summary>
    private void LoadOpponents(ImportChoice? choice)
    {
        Opponents.Clear();
        // With no hands there is nothing to profile, so the text is cleared as well as the list.
        if (!HasHands)
        {
            OpponentsText = null;
            return;
        }
        if (!FullAccess)
        {
            OpponentsText = "Le carnet des adversaires (profil, statistiques et plan de jeu de chaque joueur croisé) est inclus dans la formule Elite.";
            return;
        }
        try
        {
            // Rereads the raw histories of up to 5000 hands of the selection; OfType drops the
            // texts the parser could not turn into a ParsedHand.
            var parsed = S.Hands.RawTexts(choice?.Id, 5000)
                .Select(HandHistoryParser.Parse)
                .OfType<ParsedHand>();
            // The 15 is the minimum number of shared hands that the messages below report.
            var entries = OpponentBook.Build(parsed, 15);
            // Only the first 20 entries are listed, while the summary text counts every entry.
            foreach (var e in entries.Take(20))
            {
                // Keeps the first two exploits of the profile, one per line, each as action and
                // reason.
                var exploits = Profiles.Exploits(e.Read.Profile).Take(2)
                    .Select(x => x.Action + " : " + x.Why);
                Opponents.Add(new OpponentBookLine(e.Name, e.Read.Name,
                    "confiance " + e.Read.Confidence,
                    e.Stats.Describe(full: true), string.Join("\n", exploits)));
            }
            OpponentsText = entries.Count == 0
                ? "Aucun adversaire n'apparaît dans au moins 15 de vos mains : importez davantage de mains pour profiler les joueurs que vous croisez souvent."
                : $"{entries.Count} adversaire{(entries.Count > 1 ? "s" : "")} croisé{(entries.Count > 1 ? "s" : "")} dans au moins 15 mains. "
                  + "Ces lectures servent à préparer vos prochaines sessions : relisez-les avant de jouer, jamais pendant.";
        }
        catch (System.Exception ex)
        {
            S.Log.Error("hands", "Carnet des adversaires", ex);
            OpponentsText = "Impossible de relire les historiques pour profiler vos adversaires.";
        }
    }

    private void FillHands()
    {
        HandLines.Clear();
        // Shows at most 2000 lines, keeping only hands with an error when the filter is on.
        foreach (var h in _hands.Where(h => !ErrorsOnly || h.HasError).Take(2000))
        {
            // Worst may be null when no decision was judged; the label and the verdict kind are
            // then empty.
            var verdict = h.Worst;
            HandLines.Add(new HandLine(h.Key, h.PlayedAt.ToString("dd/MM HH:mm", Fr), h.Position,
                h.HeroCards, h.NetBb.ToString("+0.#;-0.#;0", Fr) + " BB", h.NetBb >= 0,
                verdict switch { Verdict.MajorError => "Erreur", Verdict.MinorError => "Imprécision", Verdict.Correct or Verdict.Acceptable => "Juste", _ => "" },
                verdict?.ToString() ?? "", h.Stakes));
        }
        // Preselects the first hand with a major or minor error, else the first line; on an empty
        // list the selection becomes null and the detail panes clear.
        SelectedHand = HandLines.FirstOrDefault(l => l.VerdictKind is "MajorError" or "MinorError") ?? HandLines.FirstOrDefault();
    }

    /// <summary>Affiche une main : cartes, position, résultat, analyse des décisions et avancement rue par rue.</summary>
    private void ShowHand(HandLine? line)
    {
        Decisions.Clear();
        Replay.Clear();
        HasSelection = line is not null;
        if (line is null) return;
        // The line came from _hands, so its key is expected to be found there.
        var h = _hands.First(x => x.Key == line.Key);
        HandTitle = $"{h.HeroCards} en {h.Position} · {h.NetBb.ToString("+0.#;-0.#;0", Fr)} BB";
        HandSubtitle = $"{h.Site} · {(h.Tournament ? "tournoi" : "cash game")} {h.Stakes} · {h.Players} joueurs · tapis {h.StackBb:0.#} BB · {h.PlayedAt.ToString("dddd d MMMM HH:mm", Fr)}";

        foreach (var d in h.Decisions)
            Decisions.Add(new DecisionView(d.Spot,
                d.Verdict switch { Verdict.Correct => "Bonne décision", Verdict.Acceptable => "Acceptable", Verdict.MinorError => "Imprécision", _ => "Erreur" },
                d.Verdict.ToString(),
                $"Vous avez choisi « {StrategyService.Label(d.Chosen)} » · le moteur conseille « {StrategyService.Label(d.Recommended)} »"
                + (d.EvLossBb is { } loss && loss > 0.005 ? $" · coût estimé {d.EvLossBb:0.##} {d.EvUnit}" : ""),
                d.Facts, d.Note));

        // The replay needs the raw history; when it is missing or cannot be parsed, the decisions
        // stay visible but no street is added.
        var raw = S.Hands.Raw(h.Key);
        var replayed = raw is null ? null : HandHistoryParser.Parse(raw);
        if (replayed is null) return;
        // Amounts are divided by the big blind of the parsed hand, so 0.50 with a 0.20 big blind
        // shows as 2.5 BB.
        var bb = (double)replayed.BigBlind;
        string Bb(decimal v) => $"{(double)v / bb:0.##} BB";
        string Who(string n) => n == replayed.Hero ? "Vous" : n;
        // Calls and bets show the amount added, while any other kind not listed shows the street
        // total, as "raises to".
        string Act(HandAction a)
        {
            var who = Who(a.Player);
            var verb = a.Kind switch
            {
                HandActionKind.Ante => "paie l'ante (" + Bb(a.Added) + ")",
                HandActionKind.SmallBlind => "paie la petite blinde (" + Bb(a.Added) + ")",
                HandActionKind.BigBlind => "paie la grosse blinde (" + Bb(a.Added) + ")",
                HandActionKind.Fold => "passe",
                HandActionKind.Check => "checke",
                HandActionKind.Call => "suit " + Bb(a.Added),
                HandActionKind.Bet => "mise " + Bb(a.Added),
                _ => "relance à " + Bb(a.StreetTotal),
            };
            return who + " " + verb + (a.AllIn ? " (tapis)" : "");
        }
        // Streets come in enum order, and a street with no action is skipped.
        foreach (HandStreet street in Enum.GetValues<HandStreet>())
        {
            var actions = replayed.Actions.Where(a => a.Street == street).ToList();
            if (actions.Count == 0) continue;
            // Board cards visible on that street: 3 on the flop, 4 on the turn, 5 on the river;
            // other streets show the hero's cards instead.
            var boardBefore = street switch { HandStreet.Flop => 3, HandStreet.Turn => 4, HandStreet.River => 5, _ => 0 };
            var title = street switch { HandStreet.Preflop => "Avant le flop", HandStreet.Flop => "Flop", HandStreet.Turn => "Turn", _ => "River" };
            Replay.Add(new ReplayStreet(title,
                boardBefore == 0 ? "Vos cartes : " + h.HeroCards : Card.Format(replayed.Board.Take(boardBefore)),
                actions.Select(Act).ToList()));
        }
        var lines = new List<string>();
        // The closing section appears only when some cards were shown or some pot was collected.
        foreach (var (player, cards) in replayed.Shown) lines.Add(Who(player) + " montre " + Card.Format(cards));
        foreach (var (player, amount) in replayed.Collected) lines.Add(Who(player) + " remporte " + Bb(amount));
        if (lines.Count > 0)
            Replay.Add(new ReplayStreet("Fin de la main",
                replayed.Board.Count > 0 ? Card.Format(replayed.Board) : "", lines));
    }

    [RelayCommand]
    private async Task ImportFilesAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Historiques de mains Winamax ou PokerStars",
            Filter = "Historiques de mains (*.txt)|*.txt",
            Multiselect = true,
        };
        // The dialog opens in the first detected folder, if any.
        if (Folders.FirstOrDefault() is { } folder) dialog.InitialDirectory = folder.Path;
        if (dialog.ShowDialog() != true) return;
        // The source label is the file name for a single file, otherwise the number of files.
        await ImportAsync(dialog.FileNames, dialog.FileNames.Length == 1
            ? Path.GetFileName(dialog.FileNames[0]) : $"{dialog.FileNames.Length} fichiers");
    }

    [RelayCommand]
    private Task ImportFolderAsync(FolderChoice folder)
    {
        string[] files;
        // Searches subfolders too; only I/O and access errors become a message, and other
        // exceptions propagate to the command.
        try { files = Directory.GetFiles(folder.Path, "*.txt", SearchOption.AllDirectories); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Message = "Dossier illisible : " + ex.Message;
            return Task.CompletedTask;
        }
        return ImportAsync(files, "dossier " + folder.Site);
    }

    private async Task ImportAsync(IReadOnlyList<string> files, string source)
    {
        // Without a loaded strategy engine, or with no files, nothing is imported and the reason
        // goes to Message.
        if (S.Strategy is null) { Message = "Le moteur poker n'est pas chargé : analyse impossible."; return; }
        if (files.Count == 0) { Message = "Aucun fichier d'historique trouvé."; return; }
        Busy = true;
        Message = $"Lecture de {files.Count} fichier(s)…";
        try
        {
            // Progress is created on the UI thread, so reports from the background import update
            // Message there.
            var progress = new Progress<string>(t => Message = t);
            // The gate is checked again at import time; without the analysis feature each import
            // is limited to PreviewHands analyzed hands, and null means no limit.
            var limit = S.Account.Gate.Has(Feature.HandAnalysis) ? (int?)null : PreviewHands;
            var service = new HandImportService(S.Hands, S.Strategy);
            // The import runs on a pool thread so the window stays responsive, with the current
            // time passed for the recent-file check reported below.
            var result = await Task.Run(() =>
                service.Import(files, source, limit, DateTime.Now, progress));
            var parts = new List<string> { $"{result.Added} main(s) analysée(s)" };
            if (result.Duplicates > 0) parts.Add($"{result.Duplicates} déjà importée(s)");
            if (result.Unreadable > 0) parts.Add($"{result.Unreadable} illisible(s) ou d'un autre jeu");
            if (result.TooRecentFiles > 0)
                parts.Add($"{result.TooRecentFiles} fichier(s) modifié(s) il y a moins de 15 min ignoré(s) : l'analyse se fait après la session");
            if (result.Limited) parts.Add($"aperçu : {result.NotAnalyzed} autre(s) main(s) non analysée(s) (analyse complète avec la formule Elite)");
            Message = string.Join(" · ", parts) + ".";
            S.Log.Info("hands", "Import " + source + " : " + Message);
            // Reloads the list and selects the new import, which loads its report.
            LoadImports(result.ImportId);
        }
        catch (Exception ex)
        {
            Message = "Import impossible : " + ex.Message;
            S.Log.Error("hands", "Import", ex);
        }
        finally { Busy = false; }
    }

    [RelayCommand]
    private void DeleteImport()
    {
        // The aggregate entry has no id, so there is nothing to delete.
        if (SelectedImport?.Id is not { } id) return;
        if (MessageBox.Show("Supprimer cet import et ses mains ? (Les fichiers d'origine ne sont pas touchés.)",
            "Supprimer l'import", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Only the stored import and its hands are removed; the source files stay on disk.
        S.Hands.DeleteImport(id);
        // With no id to keep, the selection falls back to the first remaining entry.
        LoadImports(null);
    }

    [RelayCommand]
    private void TrainWeakest()
    {
        // Does nothing when the report found no weakest skill.
        if (_weakest is not { } skill) return;
        // The weakest skill is trained in its first format.
        NavigateTo?.Invoke(typeof(ExercisesViewModel), (skill, Skills.Get(skill).Formats[0]));
    }

    /// <summary>
    /// Opens the account page with no parameter.
    /// </summary>
    [RelayCommand]
    private void OpenFormulas() => NavigateTo?.Invoke(typeof(AccountViewModel), null);
}
