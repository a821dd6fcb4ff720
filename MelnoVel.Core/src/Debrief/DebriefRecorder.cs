using System.Globalization;
using MelnoVel.Core.Academy;
using MelnoVel.Core.Hands;
using MelnoVel.Core.Models;
using MelnoVel.Core.Strategy;
using MelnoVel.Core.Training;

namespace MelnoVel.Core.Debrief;

/// <summary>
/// Observateur de la partie libre d'entraînement : il enregistre, pour chaque décision du héros,
/// l'action et son verdict (via le coach déterministe), et, pour chaque donne, le dénouement et le
/// jet du héros. Tout est capturé au moment où l'état existe — l'état de <see cref="TrainerGame"/>
/// est résolu dès qu'une main se termine.
/// </summary>
public sealed class DebriefRecorder
{
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    private readonly TrainerGame _game;
    private readonly StrategyService? _strategy;
    private readonly TrainerEquity _equity;
    private readonly List<HandRecord> _hands = new();
    private readonly List<DecisionRecord> _decisions = new();
    private readonly List<int> _handDecisions = new();
    private readonly Dictionary<TrainerPlayer, int> _startStacks = new();
    /// <summary>Pile du héros au début de la main en cours.</summary>
    private int _stackBefore;
    /// <summary>Position du héros pour la main en cours (lue au début de la main).</summary>
    private string _position = "";

    public DateTimeOffset StartedAt { get; } = DateTimeOffset.Now;
    public DebriefRecorder(TrainerGame game, StrategyService? strategy, TrainerEquity equity)
    {
        _game = game; _strategy = strategy; _equity = equity;
    }

    public IReadOnlyList<DecisionRecord> Decisions => _decisions;
    public IReadOnlyList<HandRecord> Hands => _hands;

    /// <summary>Début de donne : capture l'état de départ (piles, position, blindes).</summary>
    public void HandStarted()
    {
        _handDecisions.Clear();
        _startStacks.Clear();
        foreach (int i in _game.AliveAtHandStart)
        {
            var p = _game.Players[i];
            // Players with no recorded start stack fall back to stack plus contribution.
            _startStacks[p] = _game.StacksAtHandStart.GetValueOrDefault(p, p.Stack + p.Contributed);
        }
        var hero = _game.Hero;
        // Reads 0 when the hero was not alive at the start of the hand.
        _stackBefore = _startStacks.GetValueOrDefault(hero);
        var positions = Positions.Assign(_game.AliveAtHandStart.Select(i => _game.Players[i].Seat).ToList(), _game.Players[_game.DealerIndex].Seat);
        _position = positions.GetValueOrDefault(hero.Seat, "");
    }

    /// <summary>
    /// Enregistre une décision du héros : le conseil du coach (<paramref name="advice"/>), son
    /// verdict (<paramref name="feedback"/>) et l'action choisie. Retourne l'enregistrement créé.
    /// </summary>
    public DecisionRecord RecordDecision(CoachAdvice advice, CoachFeedback feedback, TrainerAction action)
    {
        var g = _game; var hero = g.Hero; int bb = g.Level.BigBlind;
        var rec = new DecisionRecord
        {
            HandNumber = g.HandNumber,
            Street = g.Street.ToCode(),
            Position = _position,
            HeroCards = Card.Format(hero.Cards),
            Board = Card.Format(g.Board),
            Action = ActionLabel(action),
            Recommended = advice.Headline,
            PotBb = advice.Pot / (double)bb,
            ToCallBb = advice.ToCall / (double)bb,
            StackBb = advice.StackBb,
            Opponents = advice.Opponents,
            Equity = advice.Equity,
            RequiredEquity = advice.ToCall > 0 ? advice.RequiredEquity : null
        };

        // Vérité payoff : la zone push/fold a une stratégie d'équilibre publiée — on utilise CELLE-CI.
        if (TryNash(action) is { } nash)
        {
            rec = rec with
            {
                Verdict = nash.Item2.Verdict,
                EvLossBb = Math.Max(0.0, nash.Item2.EvLossBb ?? 0.0),
                Skill = SkillId.PushFold, // C'est l'exercice push/fold — la compétence de la situation (souvent le coup d'avant)
                Recommended = CoachExplainer.OptionLabel(nash.Item1, nash.Item2.Result.RecommendedOption),
                Method = nash.Item2.Result.Source == ReferenceSource.OnDemandSolver
                    ? "Nash (solveur à la demande)"
                    : "Nash (pré-calculé)",
                Comment = string.Join(" ", nash.Item2.Result.Facts)
            };
        }
        else
        {
            // The coach measures EV loss in chips, and it is converted here to big blinds.
            double lossBb = feedback.EvLost / bb;
            rec = rec with
            {
                Verdict = feedback.Verdict,
                EvLossBb = Math.Max(0.0, lossBb),
                Skill = advice.Skill ?? SkillFor(advice),
                Method = advice.Source,
                Comment = (advice.Concept != "" ? $"[{advice.Concept}] " : "") + feedback.Text
            };
        }
        // The index is taken before Add, so it points to this record.
        _handDecisions.Add(_decisions.Count);
        _decisions.Add(rec);
        return rec;
    }

    /// <summary>Fin de donne : capture le dénouement (résultat, jet du héros).</summary>
    public void HandEnded()
    {
        var g = _game; var hero = g.Hero; int bb = g.Level.BigBlind;
        // Showdown requires a winner holding a shown combination, with the hero's cards shown and
        // the hero not folded.
        bool wentToShowdown = g.LastWinners.Any(w => w.Hand != "") && hero.ShowCards && !hero.Folded;
        var opponents = g.Players.Where(p => !p.IsHero && p.ShowCards && !p.Folded && p.Cards.Count == 2).ToList();
        // The hero's chips beyond the largest other contribution come back to him uncontested, so
        // they are neither won nor part of the pot he contests.
        int heroExcess = Math.Max(0, hero.Contributed - g.Players.Where(p => p != hero).Max(p => p.Contributed));
        int heroShare = g.LastWinners.Where(w => w.Player == hero).Sum(w => w.Amount) - heroExcess;
        // A fold wins over every other outcome, and winning outright requires that no one else
        // shared the pot.
        string result = hero.Folded ? "Couché"
            : heroShare > 0 && g.LastWinners.All(w => w.Player == hero)
                ? (wentToShowdown ? "Remporte le pot à l'abattage" : "Remporte le pot sans abattage")
            : heroShare > 0 ? "Partage / remporte une partie du pot"
            : "Perd le pot";

        double? equity = null;
        double? luck = null;
        bool luckApprox = false;
        if (wentToShowdown && opponents.Count > 0)
        {
            // Équité du héros au moment de la dernière action volontaire (blindes et antes exclues) :
            // la chance est la part gagnée moins l'équité appliquée au pot contesté.
            var lastVoluntary = g.HandLog.LastOrDefault(a => a.Action != TrainerAction.PostAnte && a.Action != TrainerAction.PostSmallBlind && a.Action != TrainerAction.PostBigBlind);
            // The street of the last voluntary action sets how many board cards were known then.
            // With no such action the count is 0, the same as preflop.
            int boardCount = lastVoluntary == null ? 0 : lastVoluntary.Street switch { Street.Preflop => 0, Street.Flop => 3, Street.Turn => 4, _ => 5 };
            // When that action came on the river, no cards were left to come, so neither equity
            // nor luck is computed.
            if (boardCount < 5)
            {
                var board = g.Board.Take(boardCount).ToList();
                // Sample count is set high so that sampling noise stays small next to the luck
                // figure.
                equity = _equity.Equity(hero.Cards, board, opponents.Select(o => string.Concat(o.Cards.Select(c => c.ToString()))).ToList(), 200_000); // assez de jets — sinon la chance écrase la décision
                int heroIn = hero.Contributed - heroExcess;
                // Each player counts only up to the hero's own contribution, so chips the hero
                // could never win are left out.
                int toHero = g.Players.Sum(p => Math.Min(p.Contributed, heroIn));
                // Luck is the chips won minus the share the hero's equity earns of the pot he
                // could contest. Example: hero in for 100, one rival in for 300 and another in for
                // 50 gives toHero = 100 + 100 + 50 = 250. At equity 0.4 the expected share is 100,
                // so winning 250 counts as +150 luck.
                luck = heroShare - (equity.Value * toHero);
                // The figure is only approximate when the showdown is multiway or someone put in
                // more than the hero, because side pots make the single equity-times-pot share
                // inexact.
                luckApprox = opponents.Count > 1 || g.Players.Any(p => p != hero && !p.Folded && p.Contributed > heroIn);
            }
        }

        _hands.Add(new HandRecord
        {
            HandNumber = g.HandNumber,
            Level = g.Level.Level,
            Blinds = $"{g.Level.SmallBlind}/{g.Level.BigBlind}" + (g.Level.Ante > 0 ? $" ante {g.Level.Ante}" : ""),
            BigBlind = bb,
            Position = _position,
            HeroCards = Card.Format(hero.Cards),
            Board = Card.Format(g.Board),
            StackBefore = _stackBefore,
            StackAfter = hero.Stack,
            WentToShowdown = wentToShowdown,
            Opponents = string.Join(", ", opponents.Select(o => $"{o.Name} {Card.Format(o.Cards)}")),
            Outcome = result,
            AllInEquity = equity,
            LuckChips = luck is { } l ? Math.Round(l) : null,
            LuckApproximate = luckApprox,
            DecisionIndexes = _handDecisions.ToList()
        });
    }

    /// <summary>La décision du push/fold contre la stratégie d'équilibre publiée, le cas échéant.</summary>
    private (Situation, Evaluation)? TryNash(TrainerAction action)
    {
        if (_strategy == null || _game.Street != Street.Preflop) return null;
        var g = _game; var hero = g.Hero;
        int heroIdx = g.Players.IndexOf(hero);
        int bb = g.Level.BigBlind;
        // Les actions volontaires pré-flop, dans l'ordre — blindes et antes exclues.
        var preflop = g.HandLog.Where(a => a.Street == Street.Preflop
            && a.Action != TrainerAction.PostAnte
            && a.Action != TrainerAction.PostSmallBlind
            && a.Action != TrainerAction.PostBigBlind).ToList();
        double anteBb = Math.Round(g.Level.Ante / (double)bb, 3);
        // Soit le héros est SB et tous les autres se sont couchés ;
        // soit le héros est BB face au tapis du SB, les autres s'étant couchés.
        TrainerPlayer other; string heroPosition; string chosen;
        // An empty voluntary list also passes All, so the SB facing an unopened pot qualifies.
        if (heroIdx == g.SmallBlindIndex && preflop.All(a => a.Action == TrainerAction.Fold))
        {
            other = g.Players[g.BigBlindIndex]; // l'adversaire est le BB
            if (!other.InHand) return null;
            heroPosition = "SB"; chosen = action switch { TrainerAction.Fold => "fold", TrainerAction.AllIn or TrainerAction.Raise => "push", _ => "" };
        }
        else if (heroIdx == g.BigBlindIndex && preflop.Count > 0 && preflop[^1].Player == g.Players[g.SmallBlindIndex]
            && preflop[^1].Action == TrainerAction.AllIn
            // les seules actions AVANT le tapis du SB sont les couches des autres joueurs
            && preflop.Take(preflop.Count - 1).All(a => a.Action == TrainerAction.Fold))
        {
            other = g.Players[g.SmallBlindIndex];
            heroPosition = "BB"; chosen = action switch { TrainerAction.Fold => "fold", TrainerAction.Call or TrainerAction.AllIn or TrainerAction.Raise => "call", _ => "" };
        }
        else return null;
        // Checks, a limp, bets and other actions have no push/fold option, so they are not graded
        // against equilibrium.
        if (chosen == "") return null;

        // Les piles du spot = celles du DÉBUT DE MAIN.
        double eff = Math.Min(_startStacks.GetValueOrDefault(hero), _startStacks.GetValueOrDefault(other)) / (double)bb;
        int stackBb = (int)Math.Round(eff);
        // Effective stacks are rounded to whole big blinds. Anything outside 2 to 40 BB is not
        // graded this way.
        if (stackBb < 2 || stackBb > 40) return null; // hors zone push/fold

        var situation = new Situation
        {
            Id = $"debrief|{g.HandNumber}",
            Skill = SkillId.PushFold,
            Format = PokerFormat.Mtt,
            Difficulty = 3,
            Players = 2,
            HeroPosition = heroPosition,
            VillainPosition = heroPosition == "SB" ? "BB" : "SB",
            HeroCards = hero.Cards.ToList(),
            StackBb = stackBb,
            AnteBb = anteBb,
            PotBb = g.Pot / (double)bb,
            Question = "",
            Options = heroPosition == "SB"
                ? new[] { new AnswerOption("fold", "Passer"), new AnswerOption("push", "Tapis") }
                : new[] { new AnswerOption("fold", "Passer"), new AnswerOption("call", "Suivre le tapis") }
        };
        return (situation, _strategy.Grade(situation, chosen));
    }

    private SkillId? SkillFor(CoachAdvice a)
    {
        if (a.PushFoldZone) return SkillId.PushFold;
        var g = _game;
        // The BB check comes first, because a BB facing a call of exactly one blind would
        // otherwise fall under the open case.
        bool heroBb = g.Players.IndexOf(g.Hero) == g.BigBlindIndex;
        if (g.Street == Street.Preflop && heroBb && a.ToCall > 0) return SkillId.BlindDefense;
        // A call of at most one big blind is taken to mean the pot is unopened.
        if (g.Street == Street.Preflop && a.ToCall <= g.Level.BigBlind) return SkillId.PreflopOpen;
        if (a.ToCall > 0) return SkillId.PotOdds;
        return null;
    }

    public static string ActionLabel(TrainerAction a) => a switch
    {
        TrainerAction.Fold => "Passe", TrainerAction.Check => "Parole", TrainerAction.Call => "Suit",
        TrainerAction.Bet => "Mise", TrainerAction.Raise => "Relance", TrainerAction.AllIn => "Tapis", _ => a.ToString()
    };

    /// <summary>Le bilan de la partie, construit à partir des enregistrements.</summary>
    public TournamentDebrief Build() => DebriefBuilder.Build(_game, StartedAt, _hands, _decisions);
}
