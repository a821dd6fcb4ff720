/*
 * Drives the evening tournament screen: a background loop fetches live state from S.Account, and
 * Apply copies it into bindable text, flags and collections. A 250 ms dispatcher timer then
 * recomputes countdowns, action timers and the banner from that stored state and an estimated
 * server clock. The loop waits on a known state version while the page is selected, the player is
 * registered, or a running table is shown; otherwise it parks until OnShown wakes it or three
 * minutes pass. Seats are rotated so the player's seat comes first and are placed on fixed layout
 * spots. Commands go through Run, which ignores a call while another is in flight and shows
 * account errors in Error.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelnoVel.Account;

namespace MelnoVel.App.ViewModels;

/// <summary>
/// Le tournoi du soir :
/// - L’écran de table est légèrement plus riche que la Ligue (avatar, émoji, timer d’action,
///   bannière contextuelle) ;
/// - Une boucle long poll maintient l’état live pendant que l’écran est ouvert, y compris si le
///   joueur a choisi autre chose mais s’est inscrit ou est actuellement assis à la table ;
/// - Le timeout de 25 s reste une indication locale : c’est le serveur qui décide.
/// </summary>
public sealed partial class LiveViewModel : PageViewModel
{
    public override string Title => "Tournoi du soir";
    public string[] Emojis => LiveRules.Emojis;

    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>
    /// Layout per display slot: seat position and where its bet is drawn. Slot 0 is the bottom spot
    /// that ApplyTable's rotation gives to the player; indexes past the end reuse the last entry.
    /// </summary>
    private static readonly (double X, double Y, double BetX, double BetY)[] Spots =
    [
        (425, 474, 600, 430), (60, 372, 225, 372), (60, 128, 225, 222), (425, 64, 470, 196),
        (790, 128, 715, 222), (790, 372, 715, 372), (425, 474, 600, 430)
    ];

    public ObservableCollection<LiveSeatVm> Seats { get; } = [];
    public ObservableCollection<CardChip> Board { get; } = [];
    public ObservableCollection<LiveStandingRow> Standings { get; } = [];

    private LiveState? _state;
    private TimeSpan _clockSkew;
    private readonly DispatcherTimer _timer;

    /// <summary>
    /// The timer ticks on the UI thread, so Refresh can touch bound properties directly. The
    /// Changed handler is marshalled to the dispatcher and starts the loop once the user is signed
    /// in; both hooks are skipped when App.Services is null.
    /// </summary>
    public LiveViewModel()
    {
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _timer.Tick += (_, _) => Refresh();
        _timer.Start();
        if (App.Services != null)
            S.Account.Changed += () => Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                if (S.Account.IsSignedIn) StartLoop();
            });
    }

    /// <summary>
    /// _loopStarted keeps LoopAsync to a single running instance; _busy is the reentrancy flag used
    /// by Run.
    /// </summary>
    private bool _loopStarted, _busy;
    /// <summary>
    /// Completed by Wake to cut short the idle wait in LoopAsync; continuations run asynchronously
    /// so TrySetResult does not run the loop inline on the caller's stack.
    /// </summary>
    private TaskCompletionSource _wake = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public override void OnShown()
    {
        StartLoop();
        Wake();
    }

    private void Wake() => _wake.TrySetResult();

    private void StartLoop()
    {
        // Returns early when a loop already runs, there are no services, or nobody is signed in; a
        // later sign-in reaches this again through Account.Changed.
        if (_loopStarted || App.Services == null || !S.Account.IsSignedIn) return;
        _loopStarted = true;
        _ = LoopAsync();
    }

    private async Task LoopAsync()
    {
        long? version = null;
        while (true)
        {
            // While signed out, polls the sign-in flag every 5 s and forgets the version so the
            // first request after sign-in does not wait on stale state.
            if (!S.Account.IsSignedIn) { await Task.Delay(5000); version = null; continue; }
            // Long poll sur la version connue seulement quand l’état live est suivi de près.
            bool watching = IsSelected || Registered ||
                (_state?.Phase == "running" && _state.Table != null);
            try
            {
                // The version is passed only while watching, and the second argument is true only
                // when watching and a version from a previous response is in hand; otherwise both
                // are null/false.
                var state = await S.Account.LiveStateAsync(watching ? version : null, watching && version != null);
                version = state.Version;
                Apply(state);
                Error = null;
            }
            catch (AccountException ex)
            {
                // Account errors reach the UI only when the page is selected; other exceptions are
                // only logged. Both paths drop the version and back off 4 s before retrying.
                if (IsSelected) Error = ex.Message;
                version = null;
                await Task.Delay(4000);
                continue;
            }
            catch (Exception ex)
            {
                S.Log.Info("live", "Tournoi du soir : " + ex.Message);
                version = null;
                await Task.Delay(4000);
                continue;
            }
            // Same watching test as above, re-evaluated on the state just applied, so registering
            // or being seated keeps the loop busy without waiting.
            if (!IsSelected && !Registered && !(_state?.Phase == "running" && _state.Table != null))
            {
                // Attente d’une nouvelle consultation, avec un rafraîchissement toutes les trois minutes.
                _wake = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                // A fresh completion source is installed before waiting so a Wake after this point
                // ends the wait; the version is then dropped so the next fetch returns current
                // state instead of waiting for a change.
                await Task.WhenAny(_wake.Task, Task.Delay(TimeSpan.FromMinutes(3)));
                version = null;
            }
        }
    }

    /// <summary>
    /// Local clock corrected by the skew measured at the last Apply.
    /// </summary>
    private DateTimeOffset ServerNow => DateTimeOffset.UtcNow + _clockSkew;

    private void Apply(LiveState s)
    {
        _state = s;
        // Skew = server time minus local time; if the server reports 10:00:05 when the local clock
        // reads 10:00:00, ServerNow runs 5 s ahead of local time.
        _clockSkew = s.ServerTime - DateTimeOffset.UtcNow;
        Loaded = true;
        Premium = s.Premium;
        Phase = s.Phase;
        // Registered is true only during the registration phase, so once the tournament starts the
        // loop keeps watching through the running-table test instead.
        Registered = s.IAmRegistered && s.Phase == "registration";
        // Fills the pseudonym from the server only when the field is empty, so text the user is
        // typing is not overwritten.
        if (s.MyPseudonym != null && string.IsNullOrEmpty(Pseudonym)) Pseudonym = s.MyPseudonym;
        Message = s.Message;
        // Away is derived from the server message prefix, with an ordinal comparison.
        Away = s.Message?.StartsWith("Vous êtes absent", StringComparison.Ordinal) == true;

        var start = s.StartsAt.ToLocalTime();
        // Same-day starts read "Ce soir à" plus the time; "HH\\hmm" prints a literal h between
        // hours and minutes. Other days use the French weekday, day and month names.
        StartText = start.Date == DateTime.Today
            ? "Ce soir à " + start.ToString("HH\\hmm")
            : "" + start.ToString("dddd d MMMM", Fr) + " à " + start.ToString("HH\\hmm");
        RegisteredText = s.Registered switch { 0 => "Aucun inscrit pour l'instant", 1 => "1 joueur inscrit", _ => s.Registered + " joueurs inscrits" };
        var mine = s.MyStats;
        // Plurals are chosen per count; Played 1, Wins 0, Podiums 2 gives "1 tournoi joué · 0
        // victoire · 2 podiums". With nothing played, or no stats, the fallback sentence is used.
        StatsText = mine is { Played: > 0 } ? $"{mine.Played} tournoi{(mine.Played > 1 ? "s" : "")} joué{(mine.Played > 1 ? "s" : "")} · {mine.Wins} victoire{(mine.Wins > 1 ? "s" : "")} · {mine.Podiums} podium{(mine.Podiums > 1 ? "s" : "")}" + (mine.BestPosition is { } b ? " · meilleure place : " + Place(b) : "") : "Pas encore de tournoi joué.";
        LevelText = "Niveau " + s.Level + " · blindes " + s.SmallBlind + "/" + s.BigBlind + (s.Ante > 0 ? " · ante " + s.Ante : "");
        PlayersText = s.Entrants > 0 ? s.PlayersLeft + " joueur" + (s.PlayersLeft > 1 ? "s" : "") + " en jeu sur " + s.Entrants + " (" + s.Humans + " élève" + (s.Humans > 1 ? "s" : "") + ")" : "";

        var running = s.Phase == "running";
        // A notice from registering or unregistering survives only while the phase is still
        // registration.
        if (s.Phase != "registration") Notice = null;
        // ShowTable needs a running table and no finishing position yet; once MyPosition is set,
        // ShowResult takes over.
        ShowTable = running && s.Table != null && s.MyPosition == null;
        ShowResult = s.MyPosition != null && s.Phase is "running" or "finished";
        ShowRunningWithoutMe = running && s.Table == null && s.MyPosition == null;
        ShowRegistration = s.Phase == "registration" && s.Premium;
        ShowPremiumPitch = !s.Premium && s.Phase != "unavailable";
        ShowFinishedWithoutMe = s.Phase == "finished" && s.MyPosition == null;

        if (s.MyPosition is { } me)
        {
            ResultTitle = s.Phase == "finished"
                ? (me == 1 ? "Vous remportez le tournoi du soir !" : $"Vous terminez {Place(me)} sur {s.Entrants}")
                : $"Éliminé : vous terminez {Place(me)} sur {s.Entrants}";
            ResultDetail = $"+{LiveRules.Points(me, s.Entrants)} points au classement de la semaine." +
                (s.Phase == "running" ? " Le tournoi continue : suivez le classement ci-dessous." : " Prochain tournoi demain à la même heure.");
        }

        Standings.Clear();
        // At most 60 standings rows are shown. Stacks use N0 with commas replaced by spaces, so
        // 12,500 becomes "12 500" when the culture groups with commas.
        foreach (var row in s.Standings.Take(60))
            Standings.Add(new LiveStandingRow(row.Position.ToString(), row.Name,
                row.Eliminated ? "éliminé" : $"{row.Stack:N0}".Replace(',', ' '), row.IsMe, row.IsBot, row.Eliminated));

        ApplyTable(s.Table);
        Refresh();
    }

    private static string Place(int p) => p == 1 ? "1er" : p + "e";

    private void ApplyTable(LiveTableView? t)
    {
        // Without a table every table collection is emptied and MyTurn is cleared, so no action
        // buttons remain from a previous hand.
        if (t == null) { Seats.Clear(); Board.Clear(); MyTurn = false; return; }
        TableText = t.Tables > 1 ? $"Table {t.TableNumber} sur {t.Tables} · main n°{t.HandNumber}" : $"Table finale · main n°{t.HandNumber}";
        // Le joueur occupe toujours la première place, en bas de la table.
        var me = t.Seats.FirstOrDefault(x => x.IsMe);
        var ordered = t.Seats.OrderBy(x => x.Seat).ToList();
        if (me != null)
        {
            var at = ordered.IndexOf(me);
            // Rotates the seat-ordered list so the player is first; seats 1,3,4,6 with the player
            // on seat 4 become 4,6,1,3.
            ordered = ordered.Skip(at).Concat(ordered.Take(at)).ToList();
        }
        // Seat view models are matched by seat number and reused, so only seats gone from the
        // table are removed and avatars already loaded are kept.
        foreach (var gone in Seats.Where(v => ordered.All(x => x.Seat != v.Seat)).ToList()) Seats.Remove(gone);
        for (int i = 0; i < ordered.Count; i++)
        {
            var src = ordered[i];
            var vm = Seats.FirstOrDefault(v => v.Seat == src.Seat);
            if (vm == null) { vm = new LiveSeatVm { Seat = src.Seat }; Seats.Add(vm); }
            var spot = Spots[Math.Min(i, Spots.Length - 1)];
            vm.X = spot.Item1; vm.Y = spot.Item2; vm.BetX = spot.Item3; vm.BetY = spot.Item4;
            vm.Name = src.Name; vm.Initial = src.Name.Length > 0 ? src.Name[..1].ToUpperInvariant() : "?";
            // "Tapis" appears only when the stack is zero and the seat is all-in; otherwise the
            // number is shown, zero included.
            vm.Stack = src.Stack > 0 || !src.AllIn ? $"{src.Stack:N0}".Replace(',', ' ') : "Tapis";
            vm.Action = src.LastAction; vm.Bet = src.Bet > 0 ? $"{src.Bet:N0}".Replace(',', ' ') : null;
            vm.IsBot = src.IsBot; vm.IsMe = src.IsMe; vm.Folded = src.Folded;
            vm.Dealer = src.Dealer; vm.Away = src.Away; vm.IsActor = t.ActorSeat == src.Seat;
            vm.Cards = src.Cards?.Select(Chip).ToList() ?? [];
            // Card backs are drawn when the player holds cards whose faces are not sent.
            vm.ShowBacks = src.Cards == null && src.HasCards;
            // Avatars reload only when the key changes; the image is cleared first and
            // LoadAvatarAsync drops a result whose key no longer matches.
            if (vm.AvatarKey != src.AvatarKey)
            {
                vm.AvatarKey = src.AvatarKey; vm.Avatar = null;
                if (src.AvatarKey != null) _ = LoadAvatarAsync(vm, src.AvatarKey);
            }
            // Only the latest reaction per seat is shown, with its expiry; Refresh clears it once
            // ServerNow passes that time.
            var last = t.Reactions.Where(r => r.Seat == src.Seat).OrderBy(r => r.At).LastOrDefault();
            if (last != null) { vm.Reaction = last.Emoji; vm.ReactionUntil = last.At.AddSeconds(LiveRules.ReactionVisibleSeconds); }
        }

        Board.Clear();
        foreach (var c in t.Board) Board.Add(Chip(c));
        Pot = t.Pot > 0 ? $"Pot {t.Pot:N0}".Replace(',', ' ') : "";
        // The hand name is appended only when present and not "abattage".
        Winners = string.Join("  ·  ", t.Winners.Select(w => $"{w.Name} remporte {w.Amount:N0}".Replace(',', ' ') + (string.IsNullOrEmpty(w.Hand) || w.Hand == "abattage" ? "" : " (" + w.Hand.ToLowerInvariant() + ")")));
        var l = t.MyLegal;
        // MyTurn follows the presence of legal actions for the player; RaiseTo is recomputed on
        // each update where they are present.
        MyTurn = l != null;
        if (l != null)
        {
            CanCheck = l.CanCheck; CanRaise = l.CanRaise;
            CallText = l.CanCheck ? "Parole" : $"Suivre {l.ToCall:N0}".Replace(',', ' ');
            RaiseMin = l.MinRaiseTo; RaiseMax = l.MaxRaiseTo;
            // Point de départ confortable : deux tiers du pot, arrondi sur une belle valeur.
            RaiseTo = MelnoVel.Core.Training.BetSizing.Round(PotRaise(t, l, 0.66), l.BigBlind, l.MinRaiseTo, l.MaxRaiseTo);
        }
    }

    /// <summary>
    /// Target total = my current bet + amount to call + (pot + amount to call) × fraction, clamped
    /// to the legal range; bet 20, call 40, pot 100, fraction 0.66 gives 20 + 40 + 92.4 = 152.4.
    /// </summary>
    private static double PotRaise(LiveTableView t, LiveLegal l, double fraction) =>
        Math.Clamp((t.Seats.FirstOrDefault(x => x.IsMe)?.Bet ?? 0) + l.ToCall + (l.Pot + l.ToCall) * fraction,
            l.MinRaiseTo, l.MaxRaiseTo);

    /// <summary>
    /// Two-character codes: a leading T maps to "10", d/c/h pick their suit and any other suit
    /// letter becomes spades; diamonds and hearts are flagged red.
    /// </summary>
    private static CardChip Chip(string code) => new(code[0] == 'T' ? "10" : code[0].ToString(),
            code[1] switch { 'd' => "♦", 'c' => "♣", 'h' => "♥", _ => "♠" },
            code[1] is 'd' or 'h');

    [ObservableProperty] private bool _loaded;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _notice;
    [ObservableProperty] private bool _premium;
    [ObservableProperty] private string _phase = "";
    [ObservableProperty] private bool _showRegistration, _showTable, _showResult, _showRunningWithoutMe, _showFinishedWithoutMe, _showPremiumPitch;
    [ObservableProperty] private bool _registered;
    [ObservableProperty] private string _pseudonym = "", _startText = "", _countdown = "", _registeredText = "", _statsText = "", _levelText = "", _playersText = "";
    [ObservableProperty] private string? _nextLevelText;
    [ObservableProperty] private string _tableText = "", _pot = "", _winners = "", _resultTitle = "", _resultDetail = "";
    [ObservableProperty] private string? _message;
    [ObservableProperty] private bool _away;
    [ObservableProperty] private bool _myTurn, _canCheck, _canRaise;
    [ObservableProperty] private string _callText = "", _raiseText = "", _myTimeText = "";
    [ObservableProperty] private double _raiseMin, _raiseMax, _raiseTo;
    [ObservableProperty] private bool _bannerVisible;
    [ObservableProperty] private string _bannerText = "";

    partial void OnRaiseToChanged(double value)
    {
        // Falls back to 20 as the rounding step when no state has been applied yet.
        int big = _state?.BigBlind ?? 20;
        int rounded = MelnoVel.Core.Training.BetSizing.Round(value, big, (int)RaiseMin, (int)RaiseMax);
        // When rounding moves the value by more than half a unit, RaiseTo is set to the rounded
        // value, which runs this handler again; that second pass writes the text.
        if (Math.Abs(rounded - value) > 0.5) { RaiseTo = rounded; return; }
        RaiseText = rounded >= RaiseMax ? $"Tapis ({rounded:N0})".Replace(',', ' ') : $"Relancer à {rounded:N0}".Replace(',', ' ');
    }

    private void Refresh()
    {
        var s = _state; if (s == null) return;
        var now = ServerNow;
        TimeSpan toStart = s.StartsAt - now;
        // Over an hour shows hours and minutes, e.g. 1 h 05 min for 65.5 minutes left; under an
        // hour shows minutes and seconds, e.g. 4 min 07 s.
        Countdown = s.Phase == "registration"
            ? toStart <= TimeSpan.Zero ? "Départ imminent…" : toStart.TotalHours >= 1 ? $"Départ dans {(int)toStart.TotalHours} h {toStart.Minutes:00} min" : $"Départ dans {toStart.Minutes} min {toStart.Seconds:00} s"
            : "";
        // The level countdown is shown only while the next level time is still ahead of ServerNow,
        // e.g. "2:05" for 125 s left.
        if (s.NextLevelAt is { } next && next > now) NextLevelText = $"Blindes suivantes dans {(int)(next - now).TotalMinutes}:{(next - now).Seconds:00}"; else NextLevelText = null;

        // Décompte local de l’action, rafraîchi à chaque tick sans attendre le serveur.
        var deadline = s.Table?.TurnDeadline;
        foreach (var seat in Seats)
        {
            // TimeLeft is the fraction of the action time remaining, clamped to 0–1; half the
            // allotted seconds left gives 0.5, and non-acting seats get 0.
            seat.TimeLeft = seat.IsActor && deadline != null ? Math.Clamp((deadline.Value - now).TotalSeconds / LiveRules.ActionSeconds, 0, 1) : 0;
            if (seat.ReactionUntil is { } until && until < now) { seat.Reaction = null; seat.ReactionUntil = null; }
        }

        // Seconds are rounded up and floored at zero, so 3.2 s left shows "4 s".
        MyTimeText = MyTurn && deadline != null ? $"{Math.Max(0, (int)Math.Ceiling((deadline.Value - now).TotalSeconds))} s" : "";

        // Bandeau léger, caché quand l'écran du tournoi est déjà affiché.
        bool inTournament = s.Phase == "running" && s.Table != null && s.MyPosition == null;
        bool soon = s.Phase == "registration" && s.IAmRegistered && toStart <= TimeSpan.FromMinutes(10);
        // The banner shows only while this page is not selected, for a running table or a
        // registered start within ten minutes.
        BannerVisible = !IsSelected && (inTournament || soon);
        BannerText = inTournament
            ? (MyTurn ? "Tournoi du soir : c'est à vous de parler !" : "Le tournoi du soir est en cours : votre table vous attend.")
            : soon ? "Le tournoi du soir commence " + (toStart <= TimeSpan.Zero ? "maintenant" : $"dans {Math.Max(1, (int)Math.Ceiling(toStart.TotalMinutes))} min") + "." : "";
    }

    private async Task LoadAvatarAsync(LiveSeatVm vm, string key)
    {
        var img = await S.Account.AvatarAsync(key);
        if (vm.AvatarKey == key) vm.Avatar = img;
    }

    private async Task Run(Func<Task> action)
    {
        // A call made while another command is running returns at once rather than queueing. Only
        // AccountException is turned into Error; other exceptions propagate after _busy is reset.
        if (_busy) return; _busy = true; Error = null;
        try { await action(); }
        catch (AccountException ex) { Error = ex.Message; }
        finally { _busy = false; }
    }

    [RelayCommand]
    private Task RegisterAsync() => Run(async () =>
    {
        // The trimmed pseudonym is validated here and the same trimmed value is sent; afterwards
        // state is reloaded with a non-waiting fetch so the screen reflects the change at once.
        if (!LeagueRules.ValidPseudonym(Pseudonym.Trim())) { Error = "Pseudonyme de 3 à 20 caractères : lettres, chiffres, espace, point, tiret ou souligné."; return; }
        await S.Account.RegisterLiveAsync(Pseudonym.Trim());
        Notice = "Inscription enregistrée : rendez-vous à l'heure du départ, l'application vous préviendra.";
        Apply(await S.Account.LiveStateAsync(null, false));
    });

    [RelayCommand]
    private Task UnregisterAsync() => Run(async () =>
    {
        await S.Account.UnregisterLiveAsync();
        Notice = "Inscription annulée.";
        Apply(await S.Account.LiveStateAsync(null, false));
    });

    private Task Act(string action, int amount = 0) => Run(async () =>
    {
        var t = _state?.Table; if (t == null) return;
        MyTurn = false; // optimiste : le serveur confirmera au prochain état
        // The hand number from the last applied state goes with the action, so it refers to the
        // hand on screen.
        await S.Account.LiveActAsync(new LiveActRequest(action, amount, t.HandNumber));
    });

    [RelayCommand] private Task Fold() => Act("fold");
    [RelayCommand] private Task CheckCall() => Act(CanCheck ? "check" : "call");
    /// <summary>
    /// A raise at or above the maximum is sent as all-in; the amount is truncated to an integer.
    /// </summary>
    [RelayCommand] private Task Raise() => Act(RaiseTo >= RaiseMax ? "allin" : "raise", (int)RaiseTo);
    [RelayCommand] private Task AllIn() => Act("allin");
    /// <summary>
    /// Setting RaiseTo passes through OnRaiseToChanged, so presets are rounded and labelled like
    /// slider moves; any kind other than min, half or pot selects the maximum.
    /// </summary>
    [RelayCommand] private void Preset(string kind)
    {
        var t = _state?.Table; var l = t?.MyLegal; if (l == null) return;
        RaiseTo = kind switch
        {
            "min" => l.MinRaiseTo,
            "half" => PotRaise(t!, l, 0.5),
            "pot" => PotRaise(t!, l, 1),
            _ => l.MaxRaiseTo
        };
    }

    [RelayCommand]
    private Task React(string emoji) => Run(() => S.Account.LiveReactAsync(emoji));

    [RelayCommand]
    private Task Back() => Run(() => S.Account.LiveBackAsync());

    [RelayCommand]
    private void GoPremium() => NavigateTo?.Invoke(typeof(AccountViewModel), null);

    /// <summary>
    /// Navigates to this page's own type, used from the banner shown while another page is
    /// selected.
    /// </summary>
    [RelayCommand]
    private void Open() => NavigateTo?.Invoke(typeof(LiveViewModel), null);
}
