/*
 * Runs the trainer screen: the user picks table size, speed, bot level, coach mode and theme, then
 * plays a tournament against bots whose state is exposed as bindable properties. NewTournament
 * checks the engine and the daily allowance, builds the game, bot brain, coach and recorders, and
 * starts RunAsync. That loop deals hands, gets coach advice before each hero decision, waits for a
 * button through a TaskCompletionSource, and pauses before each bot action. Refresh copies game
 * state into seats, board and texts after each step; Finish scores the session, reveals opponent
 * reads and awards badges.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using MelnoVel.Account;
using MelnoVel.Core.Academy;
using MelnoVel.Core.Debrief;
using MelnoVel.Core.Hands;
using MelnoVel.Core.Models;
using MelnoVel.Core.Strategy;
using MelnoVel.Core.Training;
using MelnoVel.Core.Opponents;
using MelnoVel.Core.Mental;
using SkillLevel = MelnoVel.Core.Training.BotLevel;

namespace MelnoVel.App.ViewModels;

public sealed partial class TrainerViewModel : PageViewModel
{
    /// <summary>Niveau du bot : une valeur fixe, ou "adaptive" pour s'ajuster au joueur.</summary>
    public sealed record BotLevelChoice(string Id, string Name, string Description);

    // Table dessinée sur 900×540 ; les sièges sont placés sur une ellipse centrée.
    private const double W = 900;
    private const double H = 540;
    /// <summary>
    /// Seat centres lie on an ellipse centred at (Cx, Cy) with horizontal and vertical semi-axes Rx
    /// and Ry, inside the 900×540 drawing; BuildSeats computes the positions from these.
    /// </summary>
    private const double Cx = 450;
    private const double Cy = 255;
    private const double Rx = 375;
    private const double Ry = 200;

    public override string Title => "Entraîneur";

    /// <summary>
    /// Table sizes offered for a new tournament; the chosen one becomes TrainerConfig.Players.
    /// </summary>
    public int[] PlayerCounts { get; } = { 6, 8, 9 };
    /// <summary>
    /// These labels are matched by string in Delay: Lente and Rapide each get their own pause, and
    /// anything else gets the Normale one.
    /// </summary>
    public string[] Speeds { get; } = { "Lente", "Normale", "Rapide" };

    [ObservableProperty]
    private int _playerCount = 6;

    [ObservableProperty]
    private string _speed = "Normale";

    /// <summary>
    /// Niveaux proposés au départ. "adaptive" vient en tête : le tournoi s'ajuste ensuite,
    /// main par main, au niveau réel du joueur.
    /// </summary>
    public IReadOnlyList<BotLevelChoice> BotLevels { get; } = new BotLevelChoice[]
        {
            new("adaptive", "Adaptatif", "Part de votre niveau global mesuré (débutants sous 35/100, intermédiaires jusqu'à 65, experts au-delà), puis s'ajuste à chaque main : plus vous dominez la table, plus ils durcissent leur jeu ; s'ils vous malmènent, ils relâchent la pression."),
        }.Concat(BotSkill.All.Select(b => new BotLevelChoice(b.Level.ToString(), b.Name,
            b.Description))).ToList();

    /// <summary>Adaptatif tel qu'affiché : à quel niveau il joue au moment du départ.</summary>
    [ObservableProperty]
    private string _botLevelText = "";

    /// <summary>
    /// The constructor assigns this field directly, so restoring the saved choice does not trigger
    /// OnBotLevelChanged and write the settings back.
    /// </summary>
    [ObservableProperty]
    private BotLevelChoice _botLevel;

    /// <summary>
    /// Refreshes the displayed text and stores the choice's Id, either adaptive or an enum member
    /// name, in the settings.
    /// </summary>
    partial void OnBotLevelChanged(BotLevelChoice value)
    {
        UpdateBotLevelText();
        Persist(() => S.Settings.TrainerBotLevel = value.Id);
    }

    /// <summary>Le coach parle sur chaque main (par défaut) ou attend le verdict.</summary>
    [ObservableProperty]
    private bool _liveCoach = true;

    /// <summary>
    /// LiveCoach and ReviewCoach act as a pair of radio buttons. Turning one on turns the other
    /// off, and each handler ignores the false value, so the cascade stops after one hop and only
    /// the mode just chosen is saved.
    /// </summary>
    partial void OnLiveCoachChanged(bool value)
    {
        if (!value) return;
        ReviewCoach = false;
        Persist(() => S.Settings.TrainerCoachMode = "live");
        // Applies the new mode at once if the hero is in the middle of a decision.
        ApplyCoachMode();
    }

    [ObservableProperty]
    private bool _reviewCoach;

    partial void OnReviewCoachChanged(bool value)
    {
        if (!value) return;
        LiveCoach = false;
        Persist(() => S.Settings.TrainerCoachMode = "review");
        ApplyCoachMode();
    }

    [ObservableProperty]
    private string _coachHint = "Le coach s'active dès que c'est à vous de jouer.";

    /// <summary>
    /// Without App.Services, the level falls back to the first choice (adaptive) and coaching to
    /// live, because only an explicit review setting selects review.
    /// </summary>
    public TrainerViewModel()
    {
        var settings = App.Services?.Settings;
        _botLevel = BotLevels.FirstOrDefault(b => b.Id == settings?.TrainerBotLevel) ?? BotLevels[0];
        _liveCoach = settings?.TrainerCoachMode != "review";
        _reviewCoach = !_liveCoach;
        UpdateBotLevelText();
    }

    private void UpdateBotLevelText()
    {
        // For the adaptive choice, the text names the level that ResolveBotLevel gives at this
        // moment, then adds the description; a fixed level shows its description only.
        BotLevelText = BotLevel.Id == "adaptive"
            ? "Adaptatif : " + BotSkill.For(ResolveBotLevel()).Name.ToLowerInvariant()
              + " pour votre niveau actuel. " + BotLevel.Description
            : BotLevel.Description;
    }

    /// <summary>
    /// Turns the selected choice into a concrete enum value. SkillLevel is the same enum as
    /// BotLevel, a name that inside this class also belongs to the selected-choice property. A
    /// fixed choice parses its Id, so every non-adaptive Id must be a member name. Adaptive maps
    /// the player's global rating, and if reading the rating throws, intermediate is used.
    /// </summary>
    private BotLevel ResolveBotLevel()
    {
        BotLevel chosen;
        if (BotLevel.Id != "adaptive")
            chosen = Enum.Parse<BotLevel>(BotLevel.Id);
        else
        {
            try { chosen = BotSkill.FromRating(S.Progress.GlobalRating()); }
            catch (Exception) { chosen = SkillLevel.Intermediate; }
        }

        // Les adversaires experts sont réservés aux formules payantes : sans cet accès,
        // le niveau retombe à intermédiaire.
        if (chosen == SkillLevel.Expert && App.Services != null &&
            !S.Account.Gate.Has(Feature.ExpertBots))
            return SkillLevel.Intermediate;

        return chosen;
    }

    /// <summary>
    /// Runs a settings change and then saves. Any exception from either step is logged and
    /// swallowed, so a failed save does not interrupt the screen. NewTournament passes an empty
    /// action just to save.
    /// </summary>
    private void Persist(Action change)
    {
        try
        {
            change();
            S.SaveSettings();
        }
        catch (Exception x)
        {
            App.Services?.Log.Error("trainer", "Enregistrement des préférences", x);
        }
    }

    private void ApplyCoachMode()
    {
        // Acts only while the hero is deciding. With no advice yet, or after the decision,
        // switching modes must not show or hide panels over the verdict.
        if (!IsHeroTurn || _advice == null || _decided) return;
        if (LiveCoach) ShowAdvice(_advice);
        else HideBeforeDecision();
    }

    /// <summary>
    /// Re-evaluates the adaptive level each time the page is shown, so the text reflects the rating
    /// at that moment.
    /// </summary>
    public override void OnShown() => UpdateBotLevelText();

    /// <summary>Thèmes de table disponibles (affichés dans la toolbar).</summary>
    public IReadOnlyList<TableTheme> Themes => TableTheme.All;

    [ObservableProperty]
    private bool _numbersVisible;

    [ObservableProperty]
    private bool _verdictVisible;

    [ObservableProperty]
    private bool _verdictGood;

    [ObservableProperty]
    private string _verdictTitle = "";

    [ObservableProperty]
    private string _verdictText = "";

    /// <summary>
    /// True from the moment the hero's action is evaluated until the next hero turn; ApplyCoachMode
    /// reads it so the verdict stays in place.
    /// </summary>
    private bool _decided;

    [ObservableProperty]
    private bool _revealStyles;

    /// <summary>
    /// Styles only reach the seats through Refresh, so toggling the option redraws them.
    /// </summary>
    partial void OnRevealStylesChanged(bool value) => Refresh();

    /// <summary>Le dossier de décision, avec l'EV de chaque option, vient en complément.</summary>
    public ObservableCollection<string> AdviceInsights { get; } = new();

    public ObservableCollection<EvOptionLine> AdviceOptions { get; } = new();
    /// <summary>
    /// Mode "révision du coach" : décidez sans aide, le verdict arrive après le coup.
    /// </summary>
    private void HideBeforeDecision()
    {
        // Hides the numbers, advice and reading panels together; RunAsync clears the verdict
        // separately before each new decision.
        NumbersVisible = false;
        AdviceVisible = false;
        ReadingVisible = false;
        CoachHint = "À vous de jouer, sans aide. Le coach vous dira juste après si votre décision était la bonne.";
    }

    /// <summary>Affiche le correctif sous le choix, une fois la décision prise.</summary>
    private void ShowVerdict(CoachAdvice a, CoachFeedback fb)
    {
        // ShowAdvice fills in every number and the EV table first; then the prompt panel is hidden
        // again, so the verdict appears next to the full reading.
        ShowAdvice(a);
        AdviceVisible = false;        // déjà décidé : on montre le verdict, pas l'incitation
        VerdictGood = fb.Good;
        // Correct, Acceptable and MajorError each get their own title, and any other verdict gets
        // the generic to-review title.
        VerdictTitle = fb.Verdict == Verdict.Correct ? "Bonne décision"
            : fb.Verdict == Verdict.Acceptable ? "Décision correcte"
            : fb.Verdict == Verdict.MajorError ? "Erreur importante" : "Décision à revoir";
        // For a decision not judged good, the coach's headline and reason are appended so the
        // correction sits under the player's choice.
        VerdictText = fb.Text + (fb.Good ? "" : " Le coach conseillait : " + a.Headline + ". " + a.Reason);
        VerdictVisible = true;
        CoachHint = "";
    }

    /// <summary>
    /// Active l'affichage des petits chiffres : équité main/range et pot odds quand c'est
    /// à vous.
    /// </summary>
    private void ShowAdvice(CoachAdvice a)
    {
        NumbersVisible = true;
        CoachHint = "";
        // P1 formats a fraction as a percentage with one decimal, for example 0.437 becomes 43.7
        // %, with spacing and separator taken from the current culture.
        EquityText = $"{a.Equity:P1}";
        EquityArc = Gauge.Arc(a.Equity);
        EquityDetail = $"contre {a.Opponents} adversaire(s) · ranges estimées d'après leurs actions";
        // When there is something to pay, the line compares the price with the pot and the
        // required equity and shows the call's EV with an explicit sign; otherwise it shows the
        // pot and the stack in big blinds.
        OddsText = a.ToCall > 0
            ? $"À payer {a.ToCall} · pot {a.Pot} · équité requise {a.RequiredEquity:P1} · EV du suivi {a.CallEv:+0;-0}"
            : $"Rien à payer · pot {a.Pot} · tapis {a.StackBb:0.#} BB";
        AdviceVisible = true;
        AdviceHeadline = (a.PushFoldZone ? "Zone tapis/passe · " : "") + a.Headline;
        AdviceReason = a.Reason;
        AdviceConcept = a.Concept;
        AdviceSource = "Source : " + a.Source;
        AdviceInsights.Clear();
        foreach (var line in a.Insights) AdviceInsights.Add(line);
        AdviceOptions.Clear();
        // EVs are shown in big blinds, and Max(1, …) keeps a zero big blind from dividing by zero.
        // Example: an EV of 250 chips at a 100 big blind reads +2,5 BB, since the French culture
        // uses a comma.
        double bb = Math.Max(1, a.BigBlind);
        // The option with the highest EV is marked as best; with no options, bestOpt is null and
        // no line is marked.
        var bestOpt = a.Options.Count == 0 ? null : a.Options.MaxBy(o => o.Ev);
        foreach (var o in a.Options.OrderByDescending(o => o.Ev))
            AdviceOptions.Add(new EvOptionLine(o.Label,
                (o.Ev / bb).ToString("+0.0;-0.0;0", System.Globalization.CultureInfo.GetCultureInfo("fr-FR")) + " BB",
                o == bestOpt));
        ReadingVisible = true;
    }

    [ObservableProperty]
    private string? _themeNote;

    /// <summary>
    /// Themes at index FreeThemes and beyond, here from the third entry of TableTheme.All onward,
    /// need the TableThemes feature.
    /// </summary>
    private const int FreeThemes = 2;

    /// <summary>
    /// Set by OnThemeChanging to the theme in place before the latest change, so a refused choice
    /// can be rolled back.
    /// </summary>
    private TableTheme _previousTheme;
    /// <summary>
    /// Starts from the saved theme id; Get returns the first theme for a missing or unknown id,
    /// including when App.Services is null.
    /// </summary>
    [ObservableProperty]
    private TableTheme _theme = TableTheme.Get(App.Services?.Settings.TableTheme);
    partial void OnThemeChanging(TableTheme oldValue, TableTheme newValue) => _previousTheme = oldValue;
    partial void OnThemeChanged(TableTheme value)
    {
        ThemeNote = null;
        // Without the feature, picking a locked theme shows a note and restores the previous one.
        // With no App.Services this check is skipped.
        if (App.Services != null && !S.Account.Gate.Has(Feature.TableThemes) &&
            TableTheme.All.ToList().IndexOf(value) >= FreeThemes)
        {
            ThemeNote = "« " + value.Name + " » est réservé aux abonnés (dès la formule Starter).";
            // Falls back to the first theme if no previous value was recorded.
            var back = _previousTheme ?? TableTheme.All[0];
            // Retour différé : changer la propriété pendant sa notification est ignoré en cascade.
            Application.Current.Dispatcher.BeginInvoke(() => Theme = back);
            // Returning here means the locked theme is never saved. When the deferred reset lands,
            // this handler runs again for the restored theme and saves that one.
            return;
        }
        try
        {
            S.Settings.TableTheme = value.Id;
            S.SaveSettings();
        }
        catch (Exception x) { S.Log.Error("trainer", "Enregistrement du thème", x); }
    }
    [ObservableProperty]
    private bool _running;

    [ObservableProperty]
    private bool _isHeroTurn;

    [ObservableProperty]
    private double _raiseAmount;

    /// <summary>
    /// With no bet on the street the button reads as a bet, otherwise as a raise to a total; the
    /// amount is always the total, not the increment.
    /// </summary>
    partial void OnRaiseAmountChanged(double value) =>
        RaiseLabel = _game != null && _game.CurrentBet == 0 ? $"Miser {value:0}" : $"Relancer à {value:0}";

    [ObservableProperty]
    private double _raiseMin;

    [ObservableProperty]
    private double _raiseMax;

    [ObservableProperty]
    private bool _canRaise;

    [ObservableProperty]
    private Geometry? _equityArc;

    /// <summary>
    /// Seats and their order are built once per tournament in BuildSeats; Refresh only updates each
    /// seat's contents.
    /// </summary>
    public ObservableCollection<TrainerSeat> Seats { get; } = new();
    public ObservableCollection<CardChip> Board { get; } = new();
    /// <summary>
    /// Newest entries first, capped at 200 by AddLog.
    /// </summary>
    public ObservableCollection<string> Log { get; } = new();
    /// <summary>
    /// Newest feedback first: RunAsync inserts each evaluated decision at index 0.
    /// </summary>
    public ObservableCollection<FeedbackLine> Feedback { get; } = new();

    [ObservableProperty]
    private string _pot = "";

    [ObservableProperty]
    private string _levelText = "";

    [ObservableProperty]
    private string _tournamentText = "";

    [ObservableProperty]
    private string _callLabel = "Suivre";

    [ObservableProperty]
    private string _raiseLabel = "Relancer";

    // Aide : lisible sans connaître le vocabulaire du poker. L'incertitude est rappelée.
    [ObservableProperty]
    private bool _readingVisible;

    [ObservableProperty]
    private string _equityText = "—";

    [ObservableProperty]
    private string _equityDetail = "";

    [ObservableProperty]
    private string _adviceHeadline = "";

    [ObservableProperty]
    private string _adviceReason = "";

    [ObservableProperty]
    private string _adviceConcept = "";

    [ObservableProperty]
    private string _adviceSource = "";

    [ObservableProperty]
    private string _oddsText = "";

    [ObservableProperty]
    private bool _adviceVisible;

    [ObservableProperty]
    private string _scoreText = "";

    [ObservableProperty]
    private string? _resultTitle;

    [ObservableProperty]
    private string _resultText = "";

    [ObservableProperty]
    private string? _message;

    [ObservableProperty]
    private string _handResult = "";

    [ObservableProperty]
    private string? _handResultDetail;

    [ObservableProperty]
    private bool _handResultVisible;

    /// <summary>Surveille la dégradation mentale (pas une métrique de rendement).</summary>
    private TiltMonitor _tilt = new();

    /// <summary>Lignes du tableau des adversaires (HUD de référence).</summary>
    public ObservableCollection<OpponentLine> Opponents { get; } = new();

    /// <summary>Profils proposables pour noter votre lecture de chaque adversaire.</summary>
    public IReadOnlyList<ProfileChoice> ProfileChoices { get; } =
        new[] { new ProfileChoice(null, "— pas encore d'avis —") }
            .Concat(Profiles.Known.Select(p => new ProfileChoice(p, Profiles.Name(p)))).ToList();

    /// <summary>Aide optionnelle : chiffres de chaque siège, affichée par défaut.</summary>
    [ObservableProperty]
    private bool _showHud = true;

    /// <summary>
    /// The per-seat HUD line is only filled in by Refresh, so toggling the option redraws the
    /// seats.
    /// </summary>
    partial void OnShowHudChanged(bool value) => Refresh();

    [ObservableProperty]
    private bool _opponentsOpen = true;

    /// <summary>Phase mentale : conseil de gestion, distinct du conseil technique.</summary>
    [ObservableProperty]
    private string? _mentalTip;

    /// <summary>Résultat de la lecture des adversaires (fin de tournoi).</summary>
    [ObservableProperty]
    private string? _readsSummary;

    /// <summary>Bilan pédagogique final, à ouvrir depuis l'historique.</summary>
    [ObservableProperty]
    private long? _lastDebriefId;

    /// <summary>
    /// Per-tournament objects, replaced together in NewTournament. The loop and the helpers it
    /// calls use the null-forgiving operator on them because they only run after a tournament has
    /// been built.
    /// </summary>
    private TrainerGame? _game;
    private BotBrain? _brain;
    private Coach? _coach;
    private TrainerRecorder? _recorder;
    private DebriefRecorder? _debrief;
    /// <summary>
    /// Hand number at which the current MentalTip was set; the tip is cleared once more than two
    /// further hands have started.
    /// </summary>
    private int _tipHand;

    /// <summary>
    /// Advice for the current hero decision; ApplyCoachMode reuses it when the coach mode is
    /// switched in the middle of a decision.
    /// </summary>
    private CoachAdvice? _advice;
    /// <summary>
    /// Links the loop to the buttons: RunAsync awaits its task, Submit completes it with the chosen
    /// action and amount, and cancelling it ends the wait on stop or restart.
    /// </summary>
    private TaskCompletionSource<(TrainerAction, int)>? _heroTcs;
    /// <summary>
    /// Cancels the running loop's delays and background steps when a tournament is stopped or
    /// replaced.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Rotation between view seats and player indexes, used by Refresh; BuildSeats sets it to 0, so
    /// view seat v shows player v.
    /// </summary>
    private int _seatOffset;

    /// <summary>Ce qui a été récolté en fin de tournoi (badges), à afficher sur l'écran.</summary>
    public ObservableCollection<RewardLine> Rewards { get; } = new();

    [ObservableProperty]
    private string? _rewardTitle;

    [ObservableProperty]
    private bool _won;

    /// <summary>
    /// Slider increment for the raise amount, set for each decision by PrepareHeroControls.
    /// </summary>
    [ObservableProperty]
    private double _raiseStep = 1;

    [RelayCommand]
    private void ToggleOpponents() => OpponentsOpen = !OpponentsOpen;

    /// <summary>
    /// Pause in milliseconds before each bot action. After a hand the pause is three times this
    /// value, but never less than 2600 ms.
    /// </summary>
    private int Delay => Speed switch
    {
        "Lente" => 1300,
        "Rapide" => 250,
        _ => 700,
    };

    [RelayCommand]
    private void NewTournament()
    {
        Message = null;
        // Hand values and equity both come from the engine, so without it no tournament starts.
        if (S.Engine == null)
        {
            Message = "Le moteur C++ n'est pas chargé : l'entraîneur ne peut pas démarrer.";
            return;
        }

        var gate = S.Account.Gate;
        // The daily counter is keyed by the local date in year-month-day form; on the first start
        // of a new day the count is reset before the gate checks it.
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        if (S.Settings.TournamentsDay != today)
        {
            S.Settings.TournamentsDay = today;
            S.Settings.TournamentsCount = 0;
        }

        // The gate decides from today's count, and the count only goes up once the start is
        // allowed.
        var limit = gate.CanStartTournament(S.Settings.TournamentsCount);
        if (!limit.Allowed)
        {
            // During a running tournament the refusal is shown in a dialog and the current
            // tournament continues; otherwise it goes to the inline message with a pointer to the
            // account page.
            if (Running) System.Windows.MessageBox.Show(
                limit.Reason, "Version gratuite",
                MessageBoxButton.OK, MessageBoxImage.Information);
            else Message = limit.Reason + " (Profil › Compte)";
            return;
        }
        // This only informs the user; the downgrade itself comes from ResolveBotLevel and
        // MaxBotLevel below.
        if (BotLevel.Id == "Expert" &&
            !gate.Has(Feature.ExpertBots))
            Message = "Adversaires experts : réservés aux formules Pro et Elite. Ce tournoi se joue contre des intermédiaires.";

        // The tournament counts against today's allowance as soon as it passes the checks, and the
        // count is saved through Persist.
        S.Settings.TournamentsCount++;
        Persist(() => { });

        // Tears down any previous run: cancels its loop, releases a pending hero decision and
        // closes its recorder. When the old loop's finally block runs, _game already points to the
        // new game, so it leaves Running alone.
        _cts?.Cancel();
        _heroTcs?.TrySetCanceled();
        _recorder?.End();

        var engine = S.Engine;
        var equity = new TrainerEquity(engine);
        var botLevel = ResolveBotLevel();
        UpdateBotLevelText();
        // Eight hands per blind level. The delegate gives the game hand-strength values from the
        // engine.
        _game = new TrainerGame(
            new TrainerConfig
            {
                Players = PlayerCount,
                HandsPerLevel = 8,
                BotLevel = botLevel,
                AdaptiveBots = BotLevel.Id == "adaptive",
                // Formule gratuite : adversaires intermédiaires au plus.
                MaxBotLevel = gate.Has(Feature.ExpertBots) ? SkillLevel.Expert : SkillLevel.Intermediate
            },
            c => engine.EvaluateHand(c).Value);
        // Readable hand names, used by HandName once the flop is out.
        _game.Describer = c => engine.EvaluateHand(c).Description;
        // Game events are marshalled to the dispatcher, so the Log collection is only changed on
        // the UI thread.
        _game.Event += e => Application.Current.Dispatcher.BeginInvoke(() => AddLog(e));

        _brain = new BotBrain(equity, new Random());
        _coach = new Coach(equity, S.Strategy);
        _recorder = new TrainerRecorder(S.Repository, $"Entraîneur {PlayerCount} joueurs");
        _debrief = new DebriefRecorder(_game, S.Strategy, equity);
        // A new tilt monitor for each tournament, so mental state does not carry over from the
        // previous one.
        _tilt = new TiltMonitor();
        MentalTip = null;
        LastDebriefId = null;
        BuildSeats();

        Opponents.Clear();
        // One reads line per bot, starting on the no-opinion choice.
        foreach (var p in _game.Players.Where(p => p.IsBot))
            Opponents.Add(new OpponentLine { Player = p, Guess = ProfileChoices[0] });
        ReadsSummary = null;
        Log.Clear();
        Feedback.Clear();
        ResultText = "";
        ResultTitle = null;
        Rewards.Clear();
        RewardTitle = null;
        Won = false;
        VerdictVisible = false;
        AdviceVisible = false;
        NumbersVisible = false;
        CoachHint = "Adversaires : " + BotSkill.For(botLevel).Name.ToLowerInvariant() +
                    ". Le coach s'active dès que c'est à vous de jouer.";

        // RunAsync is started without awaiting; its own try/catch/finally handles errors and
        // cleanup.
        _cts = new CancellationTokenSource();
        Running = true;
        RunAsync(_cts.Token);
    }

    [RelayCommand]
    private void Stop()
    {
        // Cancelling the token and the pending decision makes the loop exit through
        // OperationCanceledException; Running and IsHeroTurn are also cleared here right away
        // instead of waiting for the loop's finally.
        _cts?.Cancel();
        _heroTcs?.TrySetCanceled();
        Running = false;
        IsHeroTurn = false;
    }

    private void BuildSeats()
    {
        Seats.Clear();
        int n = _game!.Players.Count;
        _seatOffset = 0; // Players[0] = héros, placé en bas de l'ellipse
        for (int i = 0; i < n; i++)
        {
            // Seat i sits at angle π/2 + 2πi/n on the ellipse. With screen y pointing down, π/2 is
            // the bottom, so the hero (player 0) sits bottom centre. Example with 6 players: seat
            // 0 is centred at (450, 455) and seat 1, at 150°, near (125, 355).
            double angle = Math.PI / 2 + 2 * Math.PI * i / n;
            double sx = Cx + Rx * Math.Cos(angle);
            double sy = Cy + Ry * Math.Sin(angle);
            // La mise se pose entre le siège et le centre de la table.
            double bx = Cx + (sx - Cx) * 0.55;
            // The bet marker sits 55% of the way from the table centre to the seat; for seat 0
            // that is (450, 365).
            double by = Cy + (sy - Cy) * 0.55;
            // The fixed offsets shift the computed centre points to the top-left corners the view
            // positions elements from.
            Seats.Add(new TrainerSeat { Index = i,
                X = sx - 80, Y = sy - 52, // centrage siège
                BetX = bx - 40, BetY = by - 12 }); // centrage puce
        }
        Refresh();
    }

    /// <summary>
    /// Each pass of the loop does one of three things: close and deal a hand, wait for the hero, or
    /// play one bot action. Awaited steps resume on the context that started the loop, so game
    /// state and bound properties change there, while coach, bot and debrief analysis run on the
    /// thread pool.
    /// </summary>
    private async Task RunAsync(CancellationToken ct)
    {
        var game = _game!;
        try
        {
            var handStart = DateTimeOffset.Now;
            // Set false when a hand is dealt and true once that hand has been analysed and stored,
            // so each hand is recorded once.
            var recorded = true;          // la première main n'est pas encore jouée
            while (!ct.IsCancellationRequested)
            {
                if (game.HandOver)
                {
                    if (!recorded)
                    {
                        try
                        {
                            await Task.Run(() => _debrief!.HandEnded(), ct);
                            // The tilt monitor reads the last analysed hand; a returned note
                            // becomes the mental tip and remembers its hand number.
                            if (_debrief!.Hands.Count > 0 &&
                                _tilt.HandEnded(_debrief.Hands[^1]) is { } handNote)
                            { MentalTip = handNote; _tipHand = game.HandNumber; }
                        }
                        catch (Exception x)
                        { S.Log.Error("trainer", "Analyse de la main impossible", x); }
                        // Analysis and storage each have their own try, so a failure in one still
                        // lets the other run and the tournament go on.
                        try { _recorder!.RecordHand(game, handStart); }
                        catch (Exception x) { S.Log.Error("trainer", "Enregistrement de la main impossible", x); }
                        recorded = true;
                        // Winners are highlighted and the hand result is shown during the pause
                        // that follows.
                        Refresh(showWinners: true);
                        await Task.Delay(Math.Max(2600, Delay * 3), ct);
                    }
                    // The end of the tournament is only checked once the last hand has been
                    // recorded.
                    if (game.TournamentOver) { Finish(); return; }
                    handStart = DateTimeOffset.Now;
                    game.StartHand();
                    _debrief!.HandStarted();
                    // Example: a tip set at hand 5 is cleared when hand 8 starts.
                    if (MentalTip != null && game.HandNumber > _tipHand + 2) MentalTip = null;
                    recorded = false;
                    Refresh();
                    continue;
                }

                if (game.IsHeroTurn)
                {
                    // Advice is computed before the hero's controls are enabled, so it is ready
                    // for either coach mode.
                    var advice = await Task.Run(() => _coach!.Advise(game), ct);
                    _advice = advice;
                    _decided = false;
                    VerdictVisible = false;
                    if (LiveCoach) ShowAdvice(_advice); else HideBeforeDecision();
                    PrepareHeroControls();

                    // A new completion source for each decision; Submit does nothing until
                    // IsHeroTurn is true.
                    _heroTcs = new TaskCompletionSource<(TrainerAction, int)>();
                    IsHeroTurn = true;
                    Refresh();
                    // Stop or restart cancels this task, which throws OperationCanceledException
                    // out of the loop.
                    var (action, amount) = await _heroTcs.Task;
                    IsHeroTurn = false;

                    // Evaluation and recording happen before the action is applied, so they see
                    // the same decision point the advice was made for.
                    var fb = _coach!.Evaluate(advice, action);
                    var record = await Task.Run(() => _debrief!.RecordDecision(advice, fb, action), ct);
                    // Decision-level tips need the MentalCoach feature; the per-hand note is not
                    // gated.
                    if (S.Account.Gate.Has(Feature.MentalCoach) &&
                        _tilt.Decision(record) is { } tip) { MentalTip = tip; _tipHand = game.HandNumber; }
                    Feedback.Insert(0, new FeedbackLine(fb.Good, $"Main {game.HandNumber} · {game.Street.ToCode()} — {fb.Text}"));
                    _decided = true;
                    ShowVerdict(advice, fb);
                    UpdateScore();

                    // The amount only matters for raises; the other buttons submit 0.
                    game.Act(action, amount);
                    Refresh();
                }
                else
                {
                    // Même immédiat, deux joueurs consécutifs ne doivent jamais se lire comme
                    // une seule première action sur la table.
                    await Task.Delay(Delay, ct);
                    // ActorIndex is expected to be set whenever the hand is not over and it is not
                    // the hero's turn.
                    int actor = game.ActorIndex!.Value;
                    var (botAction, botAmount) = await Task.Run(() => _brain!.Decide(game, actor), ct);
                    game.Act(botAction, botAmount);
                    Refresh();
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception x)
        {
            // Any other failure ends the loop with a message and a log entry.
            Message = "Erreur de l'entraîneur : " + x.Message;
            S.Log.Error("trainer", "Boucle de jeu interrompue", x);
        }
        finally
        {
            // A loop replaced by a newer tournament leaves the live run's state alone.
            if (ReferenceEquals(game, _game))
            {
                Running = false;
                IsHeroTurn = false;
            }
        }
    }

    private void Finish()
    {
        // La session d'entraînement se lit : progression, badges, et un bilan par décision.
        var hero = _game!.Hero;
        var session = _coach!.Session;
        // Example: finishing fourth of six gives the title Éliminé · 4e sur 6.
        ResultTitle = hero.FinishPosition == 1
            ? "Victoire !" : $"Éliminé · {hero.FinishPosition}e sur {_game.Players.Count}";
        ResultText = hero.FinishPosition == 1
            ? $"Vous remportez le tournoi en {_game.HandNumber} mains."
            : $"Vous sortez à la {hero.FinishPosition}e place après {_game.HandNumber} mains.";
        // Accuracy is a fraction shown as a whole percentage, next to the raw good/total count.
        ResultText += $" Décisions conformes au coach : {session.Accuracy:P0} " +
                      $"({session.Good}/{session.Decisions}), EV perdue estimée : {session.EvLost:0} jetons.";
        // Reads are revealed before the debrief, so their summary is appended to the result text
        // first.
        RevealReads();
        _recorder?.End();
        try
        {
            // The debrief is saved and its id kept for OpenDebrief; if this fails, only the grade
            // line is missing.
            var debrief = _debrief!.Build();
            LastDebriefId = new DebriefRepository(S.Database).Save(debrief, "trainer", 1);
            ResultText += $" Note de décision : {debrief.Score:0}/100 ({debrief.Grade}).";
        }
        catch (Exception x)
        { S.Log.Error("trainer", "Débrief impossible", x); }

        var earned = new List<Badge>();
        // The expert-win badge needs first place while the game's bot skill is Expert, which the
        // gate only allows with the ExpertBots feature.
        if (hero.FinishPosition == 1 && _game.BotSkill.Level == SkillLevel.Expert)
        {
            try { if (S.Achievements.Award("expert_win", 1)) earned.Add(AchievementService.Get("expert_win")!); }
            catch (Exception x) { S.Log.Error("trainer", "Badge", x); }
        }
        earned.AddRange(S.CheckBadges());

        Rewards.Clear();
        foreach (var b in earned) Rewards.Add(new RewardLine(b.Icon, b.Name, b.Description));
        // A win shows the trophy title even with no new badge; a loss shows a title only if badges
        // were earned.
        RewardTitle = hero.FinishPosition == 1 ? "Trophée du vainqueur"
            : earned.Count > 0 ? "Badges débloqués" : null;
        Won = hero.FinishPosition == 1;

        Running = false;
        // These syncs are started without awaiting.
        LeagueSync.PushAsync(S);   // le classement d'activité reflète l'entraînement
        ProgressSync.PushAsync(S);
        CloudSyncRunner.RunAsync(S);
    }

    /// <summary>
    /// For each bot, compares its real style, the profile its statistics suggest and the user's
    /// guess. Only lines with a guess are scored: guesses on 3 of 5 bots with 2 right give 2
    /// profils trouvés sur 3.
    /// </summary>
    private void RevealReads()
    {
        var game = _game!;
        int scored = 0, right = 0;
        foreach (var line in Opponents)
        {
            var actual = Profiles.Of(line.Player.Style);
            var stats = game.Opponents.For(line.Player);
            var classified = Profiles.Classify(stats).Profile;
            line.Stats = stats.Describe(false);
            line.Truth = "Style réel : " + Profiles.Name(actual)
                + (classified == OpponentProfile.Unknown ? " · trop peu de mains pour le lire"
                   : classified == actual ? " · ses statistiques le montraient bien"
                   : " · ses statistiques faisaient penser à : " + Profiles.Name(classified).ToLowerInvariant());
            // The first choice has a null profile, so leaving a bot at no opinion keeps it out of
            // the score.
            if (line.Guess?.Profile is { } guessed)
            {
                scored++;
                line.Correct = guessed == actual;
                if (line.Correct) right++;
            }
            line.Revealed = true;
        }
        ReadsSummary = scored == 0
            ? "Vous n'avez noté aucune lecture. Au prochain tournoi, choisissez un profil pour chaque adversaire dans « Vos lectures » : c'est le meilleur entraînement pour apprendre à lire une table."
            : $"Lecture des adversaires : {right} profil{(right > 1 ? "s" : "")} trouvé{(right > 1 ? "s" : "")} sur {scored}."
              + (right == scored ? " Excellente lecture de table !" : " Comparez vos lectures aux styles réels ci-dessous.");
        // Only when at least one read was scored does it go into the result text and the coach's
        // memory.
        if (scored > 0)
        {
            ResultText += " " + ReadsSummary;
            try { S.Academy.AddMemory("opponents", $"Tournoi de l'Entraîneur : {right}/{scored} profils d'adversaires bien lus."); }
            catch (Exception x) { S.Log.Error("trainer", "Mémoire du coach", x); }
        }
    }

    [RelayCommand]
    private void OpenDebrief()
    {
        // Does nothing until a debrief has been saved.
        if (LastDebriefId is { } id) PageViewModel.NavigateTo?.Invoke(typeof(HistoryViewModel), new TournamentRef(id));
    }

    /// <summary>
    /// Sets the buttons from the hero's legal options. The call button reads check when nothing is
    /// owed, all-in when the amount owed reaches the stack, and otherwise call with the amount.
    /// </summary>
    private void PrepareHeroControls()
    {
        var game = _game!;
        int hero = game.Players.IndexOf(game.Hero);
        var legal = game.GetLegal(hero);
        CallLabel = legal.CanCheck ? "Parole" : legal.ToCall >= game.Hero.Stack ? $"Tapis {legal.ToCall}" : $"Suivre {legal.ToCall}";
        // Raising is offered only if the largest allowed total is above the current bet.
        CanRaise = legal.CanRaise && legal.MaxRaiseTo > game.CurrentBet;
        RaiseMin = legal.MinRaiseTo;
        RaiseMax = legal.MaxRaiseTo;
        RaiseStep = BetSizing.Unit(legal.MinRaiseTo, game.Level.BigBlind);
        // Uses the coach's suggested total when it is positive, otherwise the minimum raise.
        RaiseAmount = _advice?.SuggestedRaiseTo is int suggested and > 0 ? suggested : legal.MinRaiseTo;
        // Called directly because the generated setter raises no change when the amount equals the
        // previous one, while the label also depends on the street's current bet.
        OnRaiseAmountChanged(RaiseAmount);
    }

    private void UpdateScore()
    {
        var session = _coach!.Session;
        ScoreText = $"{session.Good}/{session.Decisions} décisions conformes ({session.Accuracy:P0}) · EV perdue {session.EvLost:0} jetons";
    }

    private void AddLog(GameEvent e)
    {
        // Newest first; once there are more than 200 entries, the oldest are removed.
        Log.Insert(0, e.Text);
        while (Log.Count > 200) Log.RemoveAt(Log.Count - 1);
    }

    /// <summary>
    /// Rebuilds all display state from the game and does nothing before a tournament exists;
    /// showWinners is only passed as true right after a hand is recorded.
    /// </summary>
    private void Refresh(bool showWinners = false)
    {
        var game = _game;
        if (game == null) return;
        int bb = game.Level.BigBlind;

        // Positions come from the seats alive at hand start and the dealer's seat; before the
        // first hand there are none.
        var positions = game.HandNumber == 0 ? new Dictionary<int, string>()
            : Positions.Assign(game.AliveAtHandStart.Select(i => game.Players[i].Seat).ToList(),
                game.Players[game.DealerIndex].Seat);

        // Revealed lines keep the full statistics written by RevealReads.
        foreach (var line in Opponents.Where(o => !o.Revealed))
            line.Stats = game.HandNumber == 0 ? "Aucune main jouée"
                : game.Opponents.For(line.Player).Describe(true) + (line.Player.Eliminated ? " · éliminé" : "");

        for (int v = 0; v < Seats.Count; v++)
        {
            var s = Seats[v];
            // With _seatOffset at 0, view seat v shows player v; the modulo keeps the index in
            // range for any offset.
            var p = game.Players[(v + _seatOffset) % game.Players.Count];
            s.Name = p.Name;
            s.IsHero = p.IsHero;
            // Example: 1500 chips at a 100 big blind reads 1500 · 15 BB.
            s.Stack = p.Eliminated ? $"Éliminé ({p.FinishPosition}e)" : $"{p.Stack} · {(double)p.Stack / bb:0.#} BB";
            s.Bet = p.StreetBet > 0 ? p.StreetBet.ToString() : "";
            s.Action = p.LastAction;
            s.Position = p.Eliminated ? "" : positions.GetValueOrDefault(p.Seat, "");
            // Bot styles show only when RevealStyles is on; the hero never gets a style label.
            s.Style = p.IsHero || !RevealStyles ? "" : p.Style?.Name ?? "";
            s.Hud = !p.IsHero && !p.Eliminated && ShowHud && game.HandNumber > 0 ? game.Opponents.For(p).HudLine : "";
            // IsActor compares indexes with ActorIndex, so at most one seat is marked as acting.
            s.IsActor = !game.HandOver && game.ActorIndex == game.Players.IndexOf(p);
            s.IsDealer = game.HandNumber > 0 && game.DealerIndex == game.Players.IndexOf(p) && !p.Eliminated;
            s.Folded = p.Folded && !p.Eliminated;
            s.Eliminated = p.Eliminated;
            s.Winner = showWinners && game.LastWinners.Any(w => w.Player == p);
            if (s.Winner)
            {
                // A player who won several pots shows the sum of all of them.
                s.Action = $"Gagne {game.LastWinners.Where(w => w.Player == p).Sum(w => w.Amount)}";
            }
            // Cards are face up for the hero or a player showing them; any other player still in
            // the hand with two cards shows backs.
            bool showFace = p.IsHero || p.ShowCards;
            s.ShowBacks = !showFace && p.InHand && p.Cards.Count == 2;
            s.Cards.Clear();
            // A folded hero still sees their cards, labelled as folded; folded bots and eliminated
            // players show none.
            bool showCards = showFace && (!p.Folded || p.IsHero) && !p.Eliminated;
            if (showCards)
                foreach (var c in p.Cards) s.Cards.Add(CardChip.From(c));
            s.HandName = showCards && p.Cards.Count == 2 ? (p.Folded ? "Couché · " : "") + HandName(p, game) : "";
        }

        Board.Clear();
        foreach (var c in game.Board) Board.Add(CardChip.From(c));

        // Between hands the pot text is empty, and the result banner shows the payout instead.
        Pot = game.HandOver ? "" : (game.Pot > 0 ? $"Pot {game.Pot}" : "");
        ShowHandResult(showWinners ? game : null);
        int alive = game.Players.Count(p => !p.Eliminated);
        // Average stack over the players still in; Max(1, …) guards against a zero count.
        int avg = game.TotalChips / Math.Max(1, alive);
        // Only players with strictly more chips count, so ties share a rank: with stacks 3000,
        // 2000 and 2000, the hero on 2000 is second.
        int rank = 1 + game.Players.Count(p => !p.Eliminated && p.Stack > game.Hero.Stack);

        LevelText = $"Niveau {game.Level.Level} · blindes {game.Level.SmallBlind}/{game.Level.BigBlind}" +
                    (game.Level.Ante > 0 ? $" · ante {game.Level.Ante}" : "") +
                    (game.HandsUntilNextLevel > 0 ? $" · prochain niveau dans {game.HandsUntilNextLevel} main(s)" : "");
        TournamentText = $"Main {game.HandNumber} · {alive}/{game.Players.Count} joueurs · votre rang {rank} · tapis moyen {avg} ({(double)avg / bb:0.#} BB)";
    }

    /// <summary>Affiche directement la main (ex. « Paire », « Couleur »), hors aide.</summary>
    private static string HandName(TrainerPlayer p, TrainerGame g)
    {
        // Once the flop is out, the engine's describer names the best hand from hole cards and
        // board; before that, or if it throws, the preflop class is used.
        if (g.Board.Count >= 3 && g.Describer != null)
        {
            try { return g.Describer(p.Cards.Concat(g.Board).ToList()); }
            catch { /* évaluation impossible : repli sur le nom de main préflop */ }
        }
        int cls = HandClasses.Of(p.Cards[0], p.Cards[1]);
        string name = HandClasses.Name(cls);
        // Pairs read as a dealt pair; other hands take the first two characters of the class name
        // followed by the word for suited or offsuit.
        return HandClasses.IsPair(cls)
            ? $"Paire servie ({name})"
            : name[..2] + " " + (HandClasses.IsSuited(cls) ? "assorties" : "dépareillées");
    }

    private void ShowHandResult(TrainerGame? g)
    {
        if (g == null || g.LastWinners.Count == 0)
        {
            HandResultVisible = false;
            return;
        }
        // Winners are grouped per player across main and side pots, summing amounts and keeping
        // the first non-empty hand name; the largest total comes first.
        var wins = g.LastWinners
            .GroupBy(w => w.Player)
            .Select(x => (Player: x.Key, Amount: x.Sum(w => w.Amount), Hand: x.Select(w => w.Hand).FirstOrDefault(h => h != "") ?? ""))
            .OrderByDescending(x => x.Amount).ToList();
        string who(TrainerPlayer p) => p.IsHero ? "Vous remportez" : $"{p.Name} remporte";
        // A split is reported only when several players won and all share the same non-empty hand.
        // Otherwise the biggest winner is named with their hand, and the others appear below as
        // side pots.
        HandResult = wins.Count > 1 && wins.All(x => x.Hand != "") && wins.Select(x => x.Hand).Distinct().Count() == 1
            ? "Pot partagé : " + string.Join(" et ", wins.Select(x => x.Player.IsHero ? "vous" : x.Player.Name))
            : $"{who(wins[0].Player)} {wins[0].Amount} jetons" + (wins[0].Hand != "" ? " avec " + Lower(wins[0].Hand) : "");
        var details = new List<string>();
        // An empty hand name on the top winner means no showdown took place.
        if (wins[0].Hand == "") details.Add("Tous les adversaires se sont couchés : pas d'abattage.");
        if (HandResult.StartsWith("Pot partagé", StringComparison.Ordinal))
            details.Add(Capital(Lower(wins[0].Hand)) + " des deux côtés · "
                + string.Join(" · ", wins.Select(x => $"{(x.Player.IsHero ? "vous" : x.Player.Name)} +{x.Amount}")));
        else
            foreach (var side in wins.Skip(1))
                details.Add($"Pot annexe : {(side.Player.IsHero ? "vous" : side.Player.Name)} +{side.Amount}"
                    + (side.Hand != "" ? " (" + Lower(side.Hand) + ")" : ""));
        var hero = g.Hero;
        // The hero's losing hand is spelled out only when they reached a showdown without winning
        // any pot.
        if (!wins.Any(x => x.Player.IsHero) && hero.ShowCards && !hero.Folded && wins[0].Hand != "")
            details.Add("Vous perdez à l'abattage avec " + Card.Format(hero.Cards) + ".");
        // Lowercases the first letter unless the second is also uppercase, so Paire becomes paire
        // while a name starting with two capitals is kept, as are one-letter names.
        string Lower(string h) => h.Length <= 1 || !char.IsUpper(h[0]) || char.IsUpper(h[1])
            ? h : char.ToLowerInvariant(h[0]) + h[1..];
        string Capital(string h) => h.Length > 0 ? char.ToUpperInvariant(h[0]) + h[1..] : h;
        HandResultDetail = details.Count > 0 ? string.Join("  ", details) : null;
        HandResultVisible = true;
    }

    /// <summary>
    /// Clearing IsHeroTurn first turns a second click before the loop resumes into a no-op;
    /// TrySetResult also does nothing on a source already completed or cancelled.
    /// </summary>
    private void Submit(TrainerAction a, int amount = 0)
    {
        if (!IsHeroTurn || _heroTcs == null) return;
        IsHeroTurn = false;
        _heroTcs.TrySetResult((a, amount));
    }

    [RelayCommand]
    private void Fold() => Submit(TrainerAction.Fold);

    [RelayCommand]
    private void CheckCall()
    {
        var game = _game;
        if (game == null) return;
        // Check or call is worked out again from the current legal options, not from the button
        // label.
        bool canCheck = game.GetLegal(game.Players.IndexOf(game.Hero)).CanCheck;
        Submit(canCheck ? TrainerAction.Check : TrainerAction.Call);
    }

    [RelayCommand]
    private void Raise()
    {
        int bb = _game?.Level.BigBlind ?? 1;
        // The slider value is rounded with BetSizing against the big blind and the legal minimum
        // and maximum before it is submitted.
        Submit(TrainerAction.Raise, BetSizing.Round(RaiseAmount, bb, (int)RaiseMin, (int)RaiseMax));
    }

    [RelayCommand]
    private void AllIn() => Submit(TrainerAction.AllIn);

    [RelayCommand]
    private void Preset(string kind)
    {
        var game = _game;
        if (game == null) return;
        // Example for half: current bet 200, pot 600 and 200 to call give 200 + 400 = 600. x3
        // triples the current bet, or gives three big blinds when nothing has been bet; any other
        // kind falls back to the minimum raise.
        var legal = game.GetLegal(game.Players.IndexOf(game.Hero));
        // RaiseAmount désigne un total ; Pot et ToCall sont déjà en jetons.
        double total = kind switch
        {
            "half" => game.CurrentBet + (legal.Pot + legal.ToCall) * 0.5,
            "pot" => game.CurrentBet + (legal.Pot + legal.ToCall),
            "x3" => game.CurrentBet != 0 ? game.CurrentBet * 3 : game.Level.BigBlind * 3,
            _ => legal.MinRaiseTo,
        };
        // The result goes through the same rounding as Raise, and setting RaiseAmount updates the
        // button label.
        RaiseAmount = BetSizing.Round(total, game.Level.BigBlind, (int)RaiseMin, (int)RaiseMax);
    }
}
