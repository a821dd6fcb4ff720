/*
 * Runs a tournament of Texas hold'em at one table. The constructors seat the players, `StartHand`
 * posts antes and blinds and deals, and each `Act` call applies one decision for `ActorIndex`.
 * When no one is left in `_needsToAct`, `EndStreet` either deals the next board cards or calls
 * `Showdown`, and both `Showdown` and an uncontested win go through `EndHand`, which records
 * eliminations and can end the tournament. The state shared between these steps is `CurrentBet`,
 * `_lastRaiseSize`, `_needsToAct` and each player's `StreetBet` and `Contributed`. `StartHand`
 * must come before any `Act`, and `AddPlayer` and `RemovePlayer` are allowed only while `HandOver`
 * is true.
 */
using MelnoVel.Core.Models;
using MelnoVel.Core.Opponents;

namespace MelnoVel.Core.Training;

/// <summary>Partie d'entraînement : déroulement des mains, blindes, abattage et fin de tournoi.</summary>
public sealed class TrainerGame
{
    /// <summary>
    /// Scores a player's hole cards plus the board. At showdown the highest value wins, and equal
    /// values split the pot.
    /// </summary>
    private readonly Func<IReadOnlyList<Card>, uint> _evaluate;
    /// <summary>
    /// Shuffles bot styles and names, draws the first button and shuffles the deck. It is seeded
    /// from `Config.Seed` when one is given, so the same seed repeats the same deals.
    /// </summary>
    private readonly Random _rng;
    /// <summary>
    /// Rebuilt on every hand by `ShuffleDeck`; `Draw` takes cards from its end.
    /// </summary>
    private readonly List<Card> _deck = new(52);
    /// <summary>
    /// Indexes of the players who still have to act on the current street. The street closes when
    /// this set becomes empty.
    /// </summary>
    private readonly HashSet<int> _needsToAct = new();
    /// <summary>
    /// It is reset to the big blind at the start of each street and changes only on a full raise.
    /// Example: with a 100 big blind, a raise to 300 sets it to 200, so the next minimum raise is
    /// to 500.
    /// </summary>
    private int _lastRaiseSize;   // minimum raise size for the current round
    /// <summary>
    /// The level index frozen by `StartHand` when `LevelIndexOverride` is set, so the blinds cannot
    /// change in the middle of a hand. Otherwise it is null.
    /// </summary>
    private int? _handLevel;
    /// <summary>
    /// -1 means no button has been placed yet, and the first `StartHand` then draws it at random.
    /// </summary>
    private int _dealerIndex = -1;

    public TrainerConfig Config { get; }
    /// <summary>
    /// Only the first constructor marks a player as hero. `Hero` uses `First`, which throws when
    /// there is none, so code that may run without a hero checks `HasHero` first.
    /// </summary>
    public List<TrainerPlayer> Players { get; } = new();           // index 0 = hero
    public List<Card> Board { get; } = new();
    public Street Street { get; private set; } = Street.Preflop;
    public int HandNumber { get; private set; }
    public bool HandOver { get; private set; } = true;
    public int DealerIndex => _dealerIndex;
    /// <summary>
    /// Reset to 0 on each new street. Antes never count toward it.
    /// </summary>
    public int CurrentBet { get; private set; }          // highest amount per street
    public int SmallBlindIndex { get; private set; } = -1;
    public int BigBlindIndex { get; private set; } = -1;
    /// <summary>
    /// Null whenever the hand is over.
    /// </summary>
    public int? ActorIndex { get; private set; }
    public List<LoggedAction> HandLog { get; } = new();
    /// <summary>
    /// `Hand` is empty for a pot won without a showdown.
    /// </summary>
    public List<(TrainerPlayer Player, int Amount, string Hand)> LastWinners { get; } = new();
    /// <summary>Position des joueurs en vie au début de la main (pour l'historique).</summary>
    public List<int> AliveAtHandStart { get; } = new();
    /// <summary>Stacks en début de main.</summary>
    private readonly Dictionary<TrainerPlayer, int> _stacksAtHandStart = [];
    /// <summary>
    /// Recorded before antes and blinds are taken.
    /// </summary>
    public IReadOnlyDictionary<TrainerPlayer, int> StacksAtHandStart => _stacksAtHandStart;
    /// <summary>Mémoire des adversaires, mise à jour à chaque fin de main.</summary>
    public OpponentTracker Opponents { get; } = new();
    public bool TournamentOver { get; private set; }
    /// <summary>Total chips in play.</summary>
    public int TotalChips { get; private set; }

    /// <summary>
    /// Raised synchronously by `Emit`. `important` flags hand headers, board cards, pot wins,
    /// eliminations and changes in bot level.
    /// </summary>
    public event Action<GameEvent>? Event;

    /// <summary>Bot competence is not fixed.</summary>
    public double BotStrength { get; private set; }
    public BotSkill BotSkill { get; private set; }


    public TrainerGame(TrainerConfig config, Func<IReadOnlyList<Card>, uint> evaluate)
    {
        // Checks the seat count before anything else is built.
        if (config.Players is < 2 or > 10)
            throw new ArgumentOutOfRangeException(nameof(config), "2 à 10 joueurs");

        Config = config;
        _evaluate = evaluate;
        _rng = config.Seed is { } seed ? new Random(seed) : new Random();
        // Styles are shuffled by random sort keys and then handed out in turn at the `styles[(i -
        // 1) % styles.Count]` step, so when there are more bots than styles the styles repeat.
        var styles = BotSkill.For(config.BotLevel).Styles.OrderBy(_ => _rng.Next()).ToList();
        // With at most nine bots, the twelve entries in `BotNames` always cover `names[i - 1]`.
        var names = BotNames.OrderBy(_ => _rng.Next()).ToList();

        for (var i = 0; i < config.Players; i++)
        {
            var hero = i == 0;
            Players.Add(new TrainerPlayer
            {
                Seat = i + 1,
                IsHero = hero,
                Name = hero ? config.HeroName : names[i - 1],
                Style = hero ? null : styles[(i - 1) % styles.Count],
                Stack = config.StartingStack,
            });
        }
        TotalChips = config.Players * config.StartingStack;
        // Starts at the integer value of the configured level; `AdaptBots` later moves it by
        // fractions.
        BotStrength = (int)config.BotLevel;
        BotSkill = BotSkill.For(config.BotLevel);
    }

    /// <summary>Les sièges sont fournis par l'appelant.</summary>
    public TrainerGame(
        TrainerConfig config,
        IReadOnlyList<SeatSpec> seats,
        Func<IReadOnlyList<Card>, uint> evaluate,
        Random? rng = null)
    {
        if (seats.Count is < 2 or > 10)
            throw new ArgumentOutOfRangeException(nameof(seats), "2 à 10 joueurs");

        // The seat count replaces `Players` in the config, so `Config.Players` always matches the
        // seats passed in.
        Config = config with { Players = seats.Count };
        _evaluate = evaluate;
        // An `rng` supplied by the caller takes precedence over the seed.
        _rng = rng ?? (config.Seed is { } seed ? new Random(seed) : new Random());

        for (var i = 0; i < seats.Count; i++)
        {
            Players.Add(new TrainerPlayer
            {
                Seat = i + 1,
                Name = seats[i].Name,
                Style = seats[i].Style,
                Key = seats[i].Key,
                Stack = seats[i].Stack,
            });
        }
        // Seats can start with different stacks, so the total is summed rather than multiplied.
        TotalChips = Players.Sum(p => p.Stack);
        BotStrength = (int)config.BotLevel;
        BotSkill = BotSkill.For(config.BotLevel);
    }

    /// <summary>Simulation hors-ligne : fournit l'index du niveau de blindes courant.</summary>
    public Func<int>? LevelIndexOverride { get; set; }

    /// <summary>Un joueur s'assoit entre deux mains, à une place libre.</summary>
    public TrainerPlayer AddPlayer(SeatSpec seat, int tableSize)
    {
        if (!HandOver) throw new InvalidOperationException("Une main est en cours");
        var used = Players.Select(p => p.Seat).ToHashSet();
        // Takes the lowest free seat number. Including `Players.Count + 1` in the range guarantees
        // a free number exists. Example: seats 1, 2 and 4 are taken and `tableSize` is 6, so the
        // new player gets seat 3.
        var number = Enumerable.Range(1, Math.Max(tableSize, Players.Count + 1)).First(n => !used.Contains(n));
        var p = new TrainerPlayer
        {
            Seat = number, Name = seat.Name, Style = seat.Style, Key = seat.Key, Stack = seat.Stack,
        };
        // Les joueurs restent triés par numéro de siège.
        var index = Players.FindIndex(x => x.Seat > number);
        if (index < 0) index = Players.Count;
        Players.Insert(index, p);
        // Moves the index along with the shifted list so the button stays on the same player.
        if (_dealerIndex >= index) _dealerIndex++;   // le bouton suit sa place
        TotalChips = Players.Sum(x => x.Stack);
        return p;
    }

    /// <summary>Retire un joueur entre deux mains et recale le bouton.</summary>
    public void RemovePlayer(TrainerPlayer p)
    {
        if (!HandOver) throw new InvalidOperationException("Une main est en cours");
        var i = Players.IndexOf(p);
        // A player who is not seated is ignored.
        if (i < 0) return;
        Players.RemoveAt(i);
        if (_dealerIndex >= 0)
        {
            // When the button player leaves, the button goes to the previous index (wrapping to
            // the last one). The next `NextAlive` call then lands on the player who sat after the
            // one removed.
            if (i < _dealerIndex) _dealerIndex--;
            else if (i == _dealerIndex) _dealerIndex = i > 0 ? i - 1 : Players.Count - 1;
        }
        // An empty table drops the button so that the next hand draws it again.
        if (Players.Count == 0) _dealerIndex = -1;
        TotalChips = Players.Sum(x => x.Stack);
    }

    /// <summary>Ajuste le niveau des bots selon le stack du héros.</summary>
    private void AdaptBots()
    {
        // Runs only when adaptive bots are on and a hero is seated and still alive.
        if (!Config.AdaptiveBots || !HasHero || Hero.Eliminated) return;
        var alive = Players.Count(p => !p.Eliminated);
        // Keeps the ratio above zero so that `Log2` stays finite.
        var heroStack = Math.Max(Hero.Stack, 1);
        var avgStack = (double)TotalChips / alive;  // average including hero stack
        var ratio = heroStack / avgStack;
        // The target is the base level shifted by at most one step either way, then clamped
        // between 0 and `MaxBotLevel`. Example: 9000 chips and 6 alive players give an average of
        // 1500; a hero with 3000 has a ratio of 2, so `Log2` is 1 and the target is the base level
        // + 1.
        var target = Math.Clamp((int)Config.BotLevel + Math.Clamp(Math.Log2(ratio), -1.0, 1.0), 0, (int)Config.MaxBotLevel);
        var before = BotSkill.Level;
        // Moves 30% of the way toward the target on each hand. Example: a strength of 2 with a
        // target of 3 becomes 2.3.
        BotStrength = Math.Round(BotStrength + 0.3 * (target - BotStrength), 3);
        BotSkill = BotSkill.Blend(BotStrength);
        // A message is sent only when the blended level actually crosses to another level.
        if (BotSkill.Level != before)
            Emit(BotSkill.Level > before
                ? $"Vous dominez : les adversaires élèvent leur niveau ({BotSkill.Name.ToLowerInvariant()})."
                : $"Les adversaires relâchent la pression ({BotSkill.Name.ToLowerInvariant()}).", important: true);
    }

    private static readonly string[] BotNames =
    {
        "Ace_Hunter", "RiverQueen", "BluffMaster", "NitKing", "Calimero", "TiltProof",
        "LuckyLuc", "SharkBait", "FoldEquity", "Donkatron", "ShoveBot", "SlowRoll",
    };

    public TrainerPlayer Hero => Players.First(p => p.IsHero);
    private bool HasHero => Players.Any(p => p.IsHero);
    /// <summary>
    /// Sums every contribution in the hand, including antes, earlier streets and chips from players
    /// who folded.
    /// </summary>
    public int Pot => Players.Sum(p => p.Contributed);

    /// <summary>Index du niveau de blindes applicable à la main courante.</summary>
    public int LevelIndex
    {
        get
        {
            // Without an override, the level comes from the hand count, with hand 0 treated as
            // hand 1, and is capped at the last level. Example: with 10 hands per level, hands
            // 1–10 use level 0 and hand 11 uses level 1.
            if (LevelIndexOverride is not { } at)
                return Math.Min((Math.Max(HandNumber, 1) - 1) / Math.Max(1, Config.HandsPerLevel),
                    TrainerConfig.Structure.Count - 1);
            // During a hand the frozen level is used. Between hands the override is asked again,
            // so callers see the next level.
            if (!HandOver && _handLevel is { } level) return level;
            return Math.Clamp(at(), 0, TrainerConfig.Structure.Count - 1);
        }
    }

    /// <summary>Niveau applicable à la main courante : il ne change qu'entre deux mains.</summary>
    public BlindLevel Level => TrainerConfig.Structure[LevelIndex];

    /// <summary>Remaining hands at current level (0 = last level).</summary>
    public int HandsUntilNextLevel => LevelIndex < TrainerConfig.Structure.Count - 1
        ? Config.HandsPerLevel - ((Math.Max(HandNumber, 1) - 1) % Config.HandsPerLevel) - (HandNumber == 0 ? 0 : 1)
        : 0;

    public bool IsHeroTurn => !HandOver && ActorIndex is { } a && Players[a].IsHero;

    public TrainerPlayer? Actor => HandOver || ActorIndex is not { } a ? null : Players[a];
    public IEnumerable<TrainerPlayer> Alive => Players.Where(p => !p.Eliminated);

    /// <summary>Nombre d'adversaires encore dans la main.</summary>
    public int OpponentsInHand(TrainerPlayer p) => Players.Count(x => x != p && x.InHand);

    /// <summary>
    /// Example: `CurrentBet` is 300, the last raise was 200, and the player has put in 100 with
    /// 1000 behind. Then `toCall` is 200, the minimum raise is to 500 and the maximum is to 1100.
    /// </summary>
    public LegalActions GetLegal(int index)
    {
        var p = Players[index];
        // A short stack is asked for no more than it has.
        var toCall = Math.Min(CurrentBet - p.StreetBet, p.Stack);
        var maxRaiseTo = p.StreetBet + p.Stack;
        var minRaiseTo = Math.Min(CurrentBet == 0
            ? Level.BigBlind                                   // mise minimale
            : CurrentBet + _lastRaiseSize,                     // relance minimale
            maxRaiseTo);                                       // plafonnée au tapis
        // Raising requires being able to exceed the current bet and at least one other player for
        // whom `CanAct` holds.
        var canRaise = maxRaiseTo > CurrentBet && Players.Any(x => x != p && x.CanAct);
        return new LegalActions(p.StreetBet >= CurrentBet, toCall, minRaiseTo, maxRaiseTo, canRaise, Pot);
    }

    // ---- déroulement d'une main -------------------------------------------------

    public void StartHand()
    {
        if (TournamentOver) throw new InvalidOperationException("Le tournoi est terminé");
        if (!HandOver) throw new InvalidOperationException("Une main est déjà en cours");
        if (Players.Count(p => !p.Eliminated) < 2) throw new InvalidOperationException("Il faut au moins deux joueurs");

        HandNumber++;
        // Freezes the override's level for the whole hand.
        _handLevel = LevelIndexOverride is { } at ? Math.Clamp(at(), 0, TrainerConfig.Structure.Count - 1) : null;
        HandLog.Clear();
        LastWinners.Clear();
        Board.Clear();
        Street = Street.Preflop;

        foreach (var p in Players)
        {
            p.StreetBet = 0;
            p.Contributed = 0;
            p.Cards.Clear();
            // Eliminated players start folded, so they take no part in the hand.
            p.Folded = p.Eliminated;
            p.LastAction = "";
            p.ShowCards = false;
        }

        AliveAtHandStart.Clear();
        // The list stores indexes into `Players`, and the dealing, antes, seat order and side
        // lists all use this snapshot.
        AliveAtHandStart.AddRange(Players.Where(p => !p.Eliminated).Select(p => Players.IndexOf(p)));
        _stacksAtHandStart.Clear();
        foreach (var i in AliveAtHandStart) _stacksAtHandStart[Players[i]] = Players[i].Stack;
        // le bouton est tiré au hasard à la première main, puis avance d'un joueur en vie
        _dealerIndex = _dealerIndex < 0 ? AliveAtHandStart[_rng.Next(AliveAtHandStart.Count)] : NextAlive(_dealerIndex);

        var headsUp = AliveAtHandStart.Count == 2;
        // Heads-up, the button posts the small blind. Otherwise the next live player after the
        // button does.
        SmallBlindIndex = headsUp ? _dealerIndex : NextAlive(_dealerIndex);
        BigBlindIndex = NextAlive(SmallBlindIndex);
        HandOver = false;

        Emit($"— Main n°{HandNumber} · niveau {Level.Level} ({Level.SmallBlind}/{Level.BigBlind}" +
             (Level.Ante > 0 ? $", ante {Level.Ante}" : "") + ")", important: true);
        // Antes go into `Contributed` only, not into `StreetBet`, so they never count toward what
        // others must call.
        if (Level.Ante > 0)
            foreach (var i in AliveAtHandStart)
            {
                var p = Players[i];
                var ante = Math.Min(Level.Ante, p.Stack);
                p.Stack -= ante;
                p.Contributed += ante;
                Log(p, TrainerAction.PostAnte, ante);
            }
        Post(SmallBlindIndex, Level.SmallBlind, TrainerAction.PostSmallBlind);
        Post(BigBlindIndex, Level.BigBlind, TrainerAction.PostBigBlind);
        // A short-stacked blind may post less than the full amount, so the bet to match is the
        // larger of the two posts. Example: a big blind with 30 chips against a 50 small blind
        // gives 50.
        CurrentBet = Math.Max(Players[SmallBlindIndex].StreetBet, Players[BigBlindIndex].StreetBet);
        // Preflop, the minimum raise increment starts at the big blind.
        _lastRaiseSize = Level.BigBlind;

        ShuffleDeck();

        // Deux cartes chacun, distribuées une à une à partir de la petite blinde.
        for (var round = 0; round < 2; round++)
            foreach (var i in OrderFrom(SmallBlindIndex))
                Players[i].Cards.Add(Draw());

        // The same list keeps each live player who can still act, seat by seat.
        _needsToAct.Clear();
        foreach (var i in AliveAtHandStart.Where(i => Players[i].CanAct))
            _needsToAct.Add(i);
        // If no one can act, or only one player can and has already matched the bet, there is no
        // betting, and `EndStreet` runs the board out.
        if (_needsToAct.Count == 0 || (_needsToAct.Count == 1 && Players[_needsToAct.First()].StreetBet >= CurrentBet))
        {
            _needsToAct.Clear();
            EndStreet();
            return;
        }
        // The first player after the big blind acts first. Heads-up, that is the button.
        ActorIndex = NextNeeding(BigBlindIndex);
    }

    /// <summary>
    /// Takes at most the player's stack. It leaves `CurrentBet` unchanged; `StartHand` sets that
    /// afterwards.
    /// </summary>
    private void Post(int index, int amount, TrainerAction kind)
    {
        var p = Players[index];
        var pay = Math.Min(amount, p.Stack);
        p.Stack -= pay;
        p.StreetBet += pay;
        p.Contributed += pay;
        p.LastAction = kind == TrainerAction.PostSmallBlind ? $"SB {pay}" : $"BB {pay}";
        Log(p, kind, pay);
    }

    public void Act(TrainerAction action, int raiseTo = 0)
    {
        if (HandOver || ActorIndex is not { } index)
            throw new InvalidOperationException("Personne n'a la parole");

        var p = Players[index];
        // Limits are read before any chips move, so each branch sees the state that came before
        // the action.
        var legal = GetLegal(index);

        switch (action)
        {
            case TrainerAction.Fold when !legal.CanCheck:
                p.Folded = true;
                p.LastAction = "Passe";
                Log(p, TrainerAction.Fold, 0);
                _needsToAct.Remove(index);
                break;

            // Folding with nothing to call is treated as a check.
            case TrainerAction.Fold:                   // passe sans rien à payer → check
            case TrainerAction.Check:
                if (!legal.CanCheck) throw new InvalidOperationException("Check impossible : il faut payer " + legal.ToCall);
                p.LastAction = "Parole";
                Log(p, TrainerAction.Check, 0);
                _needsToAct.Remove(index);
                break;

            case TrainerAction.Call when legal.CanCheck:
                goto case TrainerAction.Check;

            // `Put` caps the amount at the stack, so a short call goes all-in and is logged as
            // `AllIn`. The log records the amount added, not the total.
            case TrainerAction.Call:
                Put(p, legal.ToCall);
                p.LastAction = p.Stack == 0 ? $"Tapis {p.StreetBet}" : $"Suit {p.StreetBet}";
                Log(p, p.Stack == 0 ? TrainerAction.AllIn : TrainerAction.Call, legal.ToCall);
                _needsToAct.Remove(index);
                break;

            case TrainerAction.AllIn:
                // tapis : relance au montant maximal
                raiseTo = legal.MaxRaiseTo;
                goto case TrainerAction.Bet;

            case TrainerAction.Bet:
            case TrainerAction.Raise:
            {
                raiseTo = Math.Min(raiseTo, legal.MaxRaiseTo);
                // A raise that cannot exceed the current bet, or that is not allowed, becomes a
                // check or a call. This is how an all-in for less than the bet ends up as a call.
                if (raiseTo <= CurrentBet || !legal.CanRaise)
                {
                    if (legal.CanCheck) goto case TrainerAction.Check;
                    goto case TrainerAction.Call;
                }
                // A raise below the minimum is accepted only when it puts the player all-in.
                if (raiseTo < legal.MinRaiseTo && raiseTo < legal.MaxRaiseTo)
                    throw new InvalidOperationException($"Relance minimale : {legal.MinRaiseTo}");

                // The increment is measured from the current bet. Example: going from 300 to 500
                // is an increment of 200.
                var increment = raiseTo - CurrentBet;
                var wasUnbet = CurrentBet == 0;
                Put(p, raiseTo - p.StreetBet);
                // Full raise reopens action for all; under-raise does not.
                var fullRaise = increment >= _lastRaiseSize;
                // Only a full raise raises the minimum increment. A shorter all-in leaves it
                // unchanged.
                if (fullRaise) _lastRaiseSize = increment;
                CurrentBet = raiseTo;
                // Rebuilt from scratch: the raiser is removed, and every other player who can act
                // and is now below the bet is added.
                _needsToAct.Clear();
                foreach (var i in AliveAtHandStart.Where(i => i != index && Players[i].CanAct
                                                              && (fullRaise || Players[i].StreetBet < CurrentBet)))
                    _needsToAct.Add(i);
                // Preflop the blinds make `CurrentBet` non-zero, so an opening preflop bet is
                // logged as `Raise`. The log records the total `raiseTo`.
                var kind = p.Stack == 0 ? TrainerAction.AllIn : wasUnbet ? TrainerAction.Bet : TrainerAction.Raise;
                p.LastAction = p.Stack == 0 ? $"Tapis {raiseTo}" : wasUnbet ? $"Mise {raiseTo}" : $"Relance {raiseTo}";
                Log(p, kind, raiseTo);
                break;
            }

            default:
                throw new ArgumentException($"Action non jouable : {action}");
        }

        Emit(p.Name + " : " + p.LastAction);

        // The list pattern matches only when exactly one player is still in the hand.
        if (Players.Where(x => x.InHand).ToList() is [{ } sole])
        {
            AwardUncontested(sole);
            return;
        }
        if (_needsToAct.Count == 0)
        {
            EndStreet();
            return;
        }
        // The turn passes clockwise from the current actor to the next player who still has to
        // act.
        ActorIndex = NextNeeding(index);
    }

    /// <summary>Met des jetons au pot, dans la limite du stack.</summary>
    private void Put(TrainerPlayer p, int amount)
    {
        amount = Math.Min(amount, p.Stack);
        p.Stack -= amount;
        p.StreetBet += amount;
        p.Contributed += amount;
    }

    // ---- fin de street et abattage ----------------------------------------------

    private void EndStreet()
    {
        // This loops so that when fewer than two players can bet, the remaining streets are dealt
        // one after another without waiting for any action.
        while (true)
        {
            foreach (var p in Players)
                p.StreetBet = 0;
            CurrentBet = 0;
            // Each street starts unbet, with the minimum raise back at the big blind.
            _lastRaiseSize = Level.BigBlind;

            if (Street == Street.River)
            {
                Showdown();
                return;
            }

            // The flop deals three cards; the turn and the river deal one each.
            var cards = Street == Street.Preflop ? 3 : 1;
            for (var i = 0; i < cards; i++)
                Board.Add(Draw());
            Street = Street == Street.Preflop ? Street.Flop
                   : Street == Street.Flop ? Street.Turn : Street.River;
            Emit($"{Street.ToCode()} : {Card.Format(Board)}", important: true);

            foreach (var p in Players.Where(x => x.InHand))
                p.LastAction = "";
            _needsToAct.Clear();
            foreach (var i in AliveAtHandStart.Where(i => Players[i].CanAct))
                _needsToAct.Add(i);
            // Betting needs at least two players; the first to act is the one after the button.
            if (_needsToAct.Count >= 2)
            {
                ActorIndex = NextNeeding(_dealerIndex);
                return;
            }
            // Otherwise everyone left is all-in or facing no one, so their cards are shown and the
            // next street follows.
            foreach (var p in Players.Where(x => x.InHand)) p.ShowCards = true;  // all-in before showdown
            _needsToAct.Clear();
        }
    }

    private void AwardUncontested(TrainerPlayer winner)
    {
        // The sole remaining player takes the whole pot, including chips from players who folded.
        var pot = Pot;
        winner.Stack += pot;
        LastWinners.Add((winner, pot, ""));
        Emit($"{winner.Name} remporte {pot} (sans abattage)", important: true);
        EndHand();
    }

    private void Showdown()
    {
        Street = Street.Showdown;
        var contenders = Players.Where(p => p.InHand).ToList();
        foreach (var p in contenders) p.ShowCards = true;
        // Each contender is scored once, and these scores are reused for every side pot.
        var values = contenders.ToDictionary(p => p, p => _evaluate(p.Cards.Concat(Board).ToList()));

        // Pots parallèles : un pot par montant de contribution distinct.
        var levels = Players.Where(p => p.Contributed > 0).Select(p => p.Contributed).Distinct().OrderBy(x => x).ToList();
        var previous = 0;
        var winnings = new Dictionary<TrainerPlayer, int>();
        foreach (var level in levels)
        {
            // Each player contributes only the part between the previous level and this one, and
            // players who folded count too.
            var amount = Players.Sum(p => Math.Min(p.Contributed, level) - Math.Min(p.Contributed, previous));
            previous = level;
            if (amount == 0) continue;

            var eligible = contenders.Where(p => p.Contributed >= level).ToList();
            // If only folded players reached this level, the slice goes to the contender who put
            // in the most.
            if (eligible.Count == 0)
                eligible = new List<TrainerPlayer> { contenders.OrderByDescending(p => p.Contributed).First() };
            var best = eligible.Max(p => values[p]);
            var winners = eligible.Where(p => values[p] == best).ToList();

            // Jeton impair : aux premiers gagnants à gauche du bouton.
            var ordered = OrderFrom(NextAlive(_dealerIndex)).Select(i => Players[i]).Where(winners.Contains).ToList();
            var share = amount / winners.Count;
            var odd = amount % winners.Count;
            foreach (var p in ordered)
            {
                var total = share + (odd-- > 0 ? 1 : 0);
                p.Stack += total;
                winnings[p] = winnings.GetValueOrDefault(p) + total;
            }
        }
        // Each winner gets one announcement, with the total summed over all the pots they won.
        foreach (var (p, amount) in winnings)
        {
            var desc = Describe(p);
            LastWinners.Add((p, amount, desc == "" ? "abattage" : desc));
            Emit($"{p.Name} remporte {amount} avec {(desc == "" ? Card.Format(p.Cards) : $"{desc} ({Card.Format(p.Cards)})")}", important: true);
        }
        EndHand();
    }

    public System.Func<System.Collections.Generic.IReadOnlyList<MelnoVel.Core.Models.Card>, string>? Describer { get; set; }

    /// <summary>
    /// Without a `Describer` the result is empty, and callers then fall back to showing the cards.
    /// </summary>
    private string Describe(TrainerPlayer p) => Describer?.Invoke(p.Cards.Concat(Board).ToList()) ?? "";

    private void EndHand()
    {
        HandOver = true;
        ActorIndex = null;
        // The tracker sees the final state before this hand's eliminations are recorded.
        Opponents.HandEnded(this);
        // Players just eliminated: the smaller contribution gets the lower finish.
        var pool = Players.Where(p => !p.Eliminated && p.Stack == 0).OrderBy(p => p.Contributed).ToList();
        var position = Players.Count(p => !p.Eliminated);
        foreach (var p in pool)
        {
            p.Eliminated = true;
            p.FinishPosition = position--;
            Emit($"{p.Name} est éliminé ({p.FinishPosition}e)", important: true);
        }
        // Live game: the tournament never ends here.
        if (Config.Live) return;

        var alive = Players.Where(p => !p.Eliminated).ToList();
        if (alive.Count == 1)
        {
            alive[0].FinishPosition = 1;
            TournamentOver = true;
            Emit($"{alive[0].Name} remporte le tournoi !", important: true);
        }
        else if (HasHero && Hero.Eliminated)
        {
            TournamentOver = true;
        }
        if (!TournamentOver) AdaptBots();
    }

    // ---- outils ------------------------------------------------------------------

    private int NextAlive(int from)
    {
        // Returns `from` itself when no other player is alive.
        for (var step = 1; step <= Players.Count; step++)
        {
            var j = (from + step) % Players.Count;
            if (!Players[j].Eliminated) return j;
        }
        return from;
    }

    private int NextNeeding(int from)
    {
        for (var step = 1; step <= Players.Count; step++)
        {
            var j = (from + step) % Players.Count;
            if (_needsToAct.Contains(j)) return j;
        }
        // Reaching this line means the set was empty when a next actor was requested.
        throw new InvalidOperationException("Aucun joueur ne doit parler");
    }

    private IEnumerable<int> OrderFrom(int start)
    {
        for (var step = 0; step < Players.Count; step++)
        {
            var j = (start + step) % Players.Count;
            // Yields the players who were alive at the start of the hand, including those who have
            // folded since.
            if (AliveAtHandStart.Contains(j)) yield return j;
        }
    }

    private void ShuffleDeck()
    {
        _deck.Clear();
        _deck.AddRange(Card.FullDeck());
        // A Fisher–Yates shuffle. Each hand needs at most 2 × 10 + 5 = 25 of the 52 cards.
        for (var i = _deck.Count - 1; i > 0; i--)
        {
            var j = _rng.Next(i + 1);
            (_deck[i], _deck[j]) = (_deck[j], _deck[i]);
        }
    }

    private Card Draw()
    {
        var card = _deck[^1];
        _deck.RemoveAt(_deck.Count - 1);
        return card;
    }

    /// <summary>
    /// Every entry is stamped with the street that is current at the time of logging.
    /// </summary>
    private void Log(TrainerPlayer p, TrainerAction action, int amount) =>
        HandLog.Add(new LoggedAction(p, Street, action, amount));

    /// <summary>
    /// Does nothing when there are no subscribers.
    /// </summary>
    private void Emit(string text, bool important = false) => Event?.Invoke(new GameEvent(text, important));
}
