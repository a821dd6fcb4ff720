/*
 * View model for a poker study page that turns typed hands, ranges, a board and bet sizes into
 * engine requests and shows the answers as a list of findings. Equity, analysis and
 * range-comparison commands run the engine work on a background task, toggle Busy, and report
 * permission or engine errors through Message. Each of these passes through ShowFindings, which
 * keeps the latest analysis in _last so Export can write it out afterwards. Selecting a stored
 * hand switches to replay context, checks the replay permission, then refills the inputs from the
 * hand's recorded actions and cards.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelnoVel.Core.Contracts;
using MelnoVel.Core.Data;
using MelnoVel.Core.Engine;
using MelnoVel.Core.Gto;
using MelnoVel.Core.Models;
using MelnoVel.Core.Permissions;

namespace MelnoVel.App.ViewModels
{
    public sealed partial class LabViewModel : PageViewModel
    {
        /// <summary>
        /// Sets the context part of Scope, so permission checks for every command depend on this
        /// value.
        /// </summary>
        [ObservableProperty] private UsageContext _context = UsageContext.Study;
        [ObservableProperty] private PlatformRow? _platform;
        [ObservableProperty] private HandRow? _selectedHand;

        // un joueur (main ou range) par ligne
        [ObservableProperty] private string _players = "AhKh\nQQ+,AKs,AKo,AQs";
        /// <summary>
        /// Cards are separated by spaces here, the format OnSelectedHandChanged writes back when it
        /// loads a hand.
        /// </summary>
        [ObservableProperty] private string _board = "Kd 7h 2c";
        [ObservableProperty] private string _dead = "";

        /// <summary>
        /// Pot and Bet feed both the pot-odds rows of Equity and the spot built by Analyze; Stack
        /// and Position reach only Analyze.
        /// </summary>
        [ObservableProperty] private double _pot = 100;
        [ObservableProperty] private double _bet = 75;
        [ObservableProperty] private double _stack = 400;
        [ObservableProperty] private string _position = "BTN";

        /// <summary>
        /// Only the Compare command reads these two ranges.
        /// </summary>
        [ObservableProperty] private string _rangeA = "22+,A2s+,KTs+,QTs+,JTs,ATo+,KJo+";
        [ObservableProperty] private string _rangeB = "TT+,AQs+,AKo";
        [ObservableProperty] private bool _busy;
        [ObservableProperty] private string? _message;

        public override string Title => "Laboratoire";
        public ObservableCollection<PlatformRow> Platforms { get; } = new();
        public ObservableCollection<HandRow> Hands { get; } = new();
        public ObservableCollection<GtoFinding> Findings { get; } = new();
        public ObservableCollection<ActionLine> HandActions { get; } = new();
        public UsageContext[] Contexts { get; } = { UsageContext.Study, UsageContext.Replay };

        /// <summary>
        /// A new scope is built on each read, using platform id 1 when no platform is selected, so
        /// it always reflects the current Platform and Context.
        /// </summary>
        private ExecutionScope Scope => new(Platform?.Id ?? 1, Context);
        private GtoAnalysis? _last;

        public override void OnShown()
        {
            Platforms.Clear();
            foreach (var p in S.Repository.ListPlatforms()) Platforms.Add(p);
            // Platform id 2 is preferred, then the first listed one; with an empty list Platform
            // stays null.
            Platform = Platforms.FirstOrDefault(p => p.Id == 2) ?? Platforms.FirstOrDefault();

            Hands.Clear();
            // Only hands with platform id 2 are listed, whatever platform is currently selected.
            foreach (var h in S.Repository.ListHands(200, null).Where(h => h.PlatformId == 2)) Hands.Add(h);
        }

        /// <summary>
        /// The out value is assigned before the null test, so callers get it set even on failure;
        /// on false a message is shown and the command should stop.
        /// </summary>
        private bool EnsureEngine(out IPokerEngine engine)
        {
            engine = S.Engine;
            if (S.Engine is not null) return true;
            Message = "Le moteur C++ (pokerengine.dll) n'est pas chargé.";
            return false;
        }

        /// <summary>
        /// Replaces the visible findings and remembers the analysis, which Export needs before it
        /// can produce a report.
        /// </summary>
        private void ShowFindings(GtoAnalysis a)
        {
            _last = a;
            Findings.Clear();
            foreach (var f in a.Findings) Findings.Add(f);
        }

        [RelayCommand]
        private async Task Equity()
        {
            if (!EnsureEngine(out var engine)) return;
            // Empty lines are dropped and entries trimmed, so trailing spaces or blank lines do
            // not count as players; the default text gives two specs.
            var specs = Players.Split('\n', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries).ToList();
            if (specs.Count < 2) { Message = "Indiquez au moins deux joueurs (une main ou une range par ligne)."; return; }
            // Wrapping the engine ties each call to the permissions of the current Scope.
            var guarded = new GuardedPokerEngine(engine, S.Permissions, Scope);
            Busy = true; Message = null;
            try
            {
                var sw = Stopwatch.StartNew();
                // Running on a worker task keeps the page responsive during the 500,000-iteration
                // request.
                var result = await Task.Run(() => guarded.CalculateEquity(new EquityRequest
                {
                    Players = specs, Board = Board, Dead = Dead, Iterations = 500_000
                }));

                var rows = specs.Select((s, i) =>
                {
                    // Assumes the result lists players in the same order as specs.
                    var p = result.Players[i];
                    // Exact results show no margin; otherwise 1.96 standard errors are shown, e.g.
                    // StdError 0.001 prints as ±0.20 %.
                    var margin = result.Kind == ResultKind.Exact ? "" : $" ±{1.96 * p.StdError:P2}";
                    return new GtoFinding($"Joueur {i + 1} : {s}", $"Équité {p.Equity:P2}{margin} — victoire {p.Win:P2}, partage {p.Tie:P2}", result.Kind);
                }).ToList();

                rows.Add(new GtoFinding("Méthode", result.Kind == ResultKind.Exact
                    ? $"Énumération exhaustive de {result.Trials:N0} boards ({sw.ElapsedMilliseconds} ms)"
                    : $"Monte-Carlo, {result.Trials:N0} tirages ({sw.ElapsedMilliseconds} ms)", result.Kind));

                // With the defaults the call faces a pot of 175 (100 + 75) for a 75 bet; equity is
                // that of the first player.
                if (Pot > 0 && Bet > 0)
                {
                    var odds = guarded.CalculatePotOdds(Pot + Bet, Bet);
                    var ev = guarded.CalculateEV(result.Players[0].Equity, Pot + Bet, Bet);
                    rows.Add(new GtoFinding("Cote du pot (joueur 1 face à la mise)", $"{odds.PotOdds:P1} — équité requise {odds.RequiredEquity:P1}", ResultKind.Exact));
                    rows.Add(new GtoFinding("EV d'un call (équité brute)", $"{ev:+0.00;-0.00} jetons", result.Kind));
                }
                // The villain label joins every remaining spec with " | ", e.g. "QQ+,AKs | 22+".
                ShowFindings(new GtoAnalysis(new GtoSpot { HeroRange = specs[0], VillainRange = string.Join(" | ", specs.Skip(1)), Board = Board, Pot = Pot, BetSize = Bet }, rows, DateTimeOffset.Now));
            }
            catch (Exception ex) when (ex is PermissionDeniedException or PokerEngineException) { Message = ex.Message; }
            finally { Busy = false; }
        }

        [RelayCommand]
        private async Task Outs()
        {
            if (!EnsureEngine(out var engine)) return;
            // Unlike Equity, Outs neither sets Busy nor clears Message.
            var specs = Players.Split('\n', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
            var guarded = new GuardedPokerEngine(engine, S.Permissions, Scope);
            try
            {
                // Throwing here sends the too-few-players case through the same catch that reports
                // engine errors.
                if (specs.Length < 2) throw new PokerEngineException(-3, "Deux mains exactes sont requises.");
                var result = await Task.Run(() => guarded.CalculateOuts(specs[0], specs[1], Board));
                // A flop leaves 45 unseen cards, so 9 outs display as 20.0 %; a malformed board
                // throws FormatException, caught below.
                var remaining = 48 - Card.ParseMany(Board).Count; // 52 − 2 trous − le tableau
                // The outs row is appended to the current findings without replacing them, and
                // _last is not updated.
                Findings.Add(new GtoFinding($"Outs de {specs[0]} contre {specs[1]}",
                    $"{result.Count} carte(s) : {Card.Format(result.Cards)} — {result.Count / (double)remaining:P1} à la prochaine carte", ResultKind.Exact));
            }
            catch (Exception ex) when (ex is PermissionDeniedException or PokerEngineException or FormatException) { Message = ex.Message; }
        }

        [RelayCommand]
        private async Task Analyze()
        {
            var gto = S.CreateGto();
            if (gto is null) { Message = "Le moteur C++ n'est pas chargé."; return; }
            var specs = Players.Split('\n', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
            // Missing lines become empty strings; the selected stored hand, if any, is passed
            // along by id.
            var spot = new GtoSpot
            {
                HandId = SelectedHand?.Id,
                HeroRange = specs.ElementAtOrDefault(0) ?? "", VillainRange = specs.ElementAtOrDefault(1) ?? "",
                Board = Board, Pot = Pot, BetSize = Bet, EffectiveStack = Stack, Position = Position
            };
            Busy = true; Message = null;
            try { ShowFindings(await Task.Run(() => gto.AnalyzeHand(spot, Scope))); }
            catch (Exception ex) when (ex is PermissionDeniedException or PokerEngineException) { Message = ex.Message; }
            finally { Busy = false; }
        }

        [RelayCommand]
        private async Task Compare()
        {
            var gto = S.CreateGto();
            if (gto is null) { Message = "Le moteur C++ n'est pas chargé."; return; }
            Busy = true; Message = null;
            // Works from RangeA, RangeB and Board only, ignoring the player lines.
            try { ShowFindings(await Task.Run(() => gto.CompareRanges(RangeA, RangeB, Board, Scope))); }
            catch (Exception ex) when (ex is PermissionDeniedException or PokerEngineException) { Message = ex.Message; }
            finally { Busy = false; }
        }

        [RelayCommand]
        private void Export()
        {
            var gto = S.CreateGto();
            // Needs a prior ShowFindings call; the same message is shown when the analyzer cannot
            // be created.
            if (gto is null || _last is null) { Message = "Lancez d'abord une analyse."; return; }
            var path = gto.GenerateStudyReport(_last, S.Settings.ReportsDirectory);
            Message = $"Rapport enregistré : {path}";
            // Shell execution opens the report with whatever program the system associates with
            // its file type.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }

        // ------------------------------------------------------------------ analyse d'une main enregistrée

        // Charge les actions et les cartes d'une main enregistrée (permission REPLAY_ANALYSIS).
        // Les cartes réellement montrées sont conservées ; sinon l'adversaire reçoit une range.
        partial void OnSelectedHandChanged(HandRow? value)
        {
            // Clearing comes first so deselecting a hand leaves an empty action list.
            HandActions.Clear();
            if (value is null) return;

            // Context and platform are switched before the permission demand so the check uses the
            // replay scope of that hand's platform.
            Context = UsageContext.Replay;
            Platform = Platforms.FirstOrDefault(p => p.Id == value.PlatformId) ?? Platform;
            try { S.Permissions.Demand(Scope, "REPLAY_ANALYSIS"); }
            catch (PermissionDeniedException ex) { Message = ex.Message; return; }

            var detail = S.Repository.GetHand(value.Id);
            if (detail is null) return;
            // Labels fall back to "?" for a missing nickname and to "s" plus the seat number for a
            // missing position; a duplicate PlayerId would make ToDictionary throw.
            var who = detail.Players.ToDictionary(p => p.PlayerId, p => $"{p.Nickname ?? "?"} ({p.Position ?? "s" + p.Seat})");

            foreach (var a in detail.Actions)
                HandActions.Add(new ActionLine(a.Street, who.GetValueOrDefault(a.PlayerId, "?"), a.ActionType, a.Amount?.ToString("0.##") ?? ""));

            // cartes réellement observées, à la place du placeholder de range
            var heroCards = detail.Cards.Where(c => c.Zone == CardZone.Hero).Select(c => c.CardCode);
            // Board cards keep their stored order and are later joined with spaces.
            var board = detail.Cards.Where(c => c.Zone == CardZone.Board).Select(c => c.CardCode);
            // Showdown cards are grouped per player and joined, e.g. Ah and Kd become "AhKd".
            var shownHands = detail.Cards.Where(c => c.Zone == CardZone.Showdown)
                .GroupBy(c => c.PlayerId).Select(g => string.Concat(g.Select(c => c.CardCode)));

            // Hero cards form the first line; when no hand was shown the single opponent line is
            // "random".
            Players = string.Join("\n", new[] { string.Concat(heroCards) }.Concat(shownHands.Any() ? shownHands : new[] { "random" }));
            Board = string.Join(" ", board);
            // A hand without a recorded pot sets Pot to 0, which skips the pot-odds rows in
            // Equity.
            Pot = detail.Hand.Pot ?? 0;
            // The hero is recorded by TrainerRecorder under the nickname "Vous"; without that row the
            // position is left empty.
            Position = detail.Players.FirstOrDefault(p => p.Nickname == "Vous")?.Position ?? "";
            // The confidence value is printed as a whole percentage.
            Message = $"Main #{value.Id} chargée (confiance des données : {detail.Hand.Confidence:P0}). Les cartes adverses non montrées sont remplacées par une range.";
        }
    }
}
