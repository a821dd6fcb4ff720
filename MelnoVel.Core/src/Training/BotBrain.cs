/*
 * Picks a bot's poker action and chip amount for one decision. Decide may first take a passive
 * "mistake" action at the skill's mistake rate. Otherwise it estimates equity against random hands
 * through TrainerEquity and branches: short-stack preflop push-or-fold, deeper preflop play
 * through Preflop, and postflop choices that compare equity to thresholds shaped by the style.
 * Size turns a strength into a raise-to amount, rounded by BetSizing.Round and lifted to the
 * maximum when it commits most of the stack. The one shared Random drives mistakes, bluffs, jitter
 * and sizes.
 */
using MelnoVel.Core.Models;
using MelnoVel.Core.Strategy;

namespace MelnoVel.Core.Training;

/// <summary>
/// A bot's per-decision policy, driven by its <see cref="BotStyle"/> and the game's
/// <see cref="BotSkill"/>.
/// </summary>
public sealed class BotBrain
{
    private readonly TrainerEquity _equity;
    private readonly Random _rng;

    public BotBrain(TrainerEquity equity, Random rng)
    {
        _equity = equity;
        _rng = rng;
    }

    public (TrainerAction action, int amount) Decide(TrainerGame game, int index)
    {
        var p = game.Players[index];
        var s = p.Style ?? BotStyle.Regular;
        var skill = game.BotSkill;
        var legal = game.GetLegal(index);
        // A mistake only ends the decision if checking is free or the call costs at most 40% of
        // stack plus street bet. With a stack of 900 and a street bet of 100, that allows calls up
        // to 400. Otherwise the normal logic runs.
        if (skill.MistakeRate > 0 && _rng.NextDouble() < skill.MistakeRate)
        {
            if (legal.CanCheck)
            {
                return (TrainerAction.Check, 0);
            }
            if (legal.ToCall <= 0.4 * (p.Stack + p.StreetBet))
            {
                return (TrainerAction.Call, 0);
            }
        }

        int opponents = Math.Max(1, game.OpponentsInHand(p));
        // Each opponent is modeled as a random hand over 600 iterations, with at least one
        // opponent even when none remain in the hand.
        double eq = _equity.Equity(p.Cards, game.Board, Enumerable.Repeat("random", opponents).ToList(), 600);
        // 1.0 means exactly a fair share of the pot. For example, 0.4 equity against two opponents
        // gives 1.2.
        double fairShareRatio = eq * (opponents + 1);
        int bb = game.Level.BigBlind;
        // This is the effective stack in big blinds, not stack over pot.
        double spr = (p.Stack + p.StreetBet) / (double)bb;
        double price = legal.ToCall > 0 ? legal.ToCall / (double)(legal.Pot + legal.ToCall) : 0d;
        // Looseness lowers both bars. At looseness 1, valueBar is 1.15 and callBar is 0.75.
        double valueBar = 1.6 - 0.45 * s.Looseness;
        double callBar = 1.2 - 0.45 * s.Looseness;
        double u = _rng.NextDouble();

        // Short stack preflop: push, or occasionally bluff-push when unopened
        if (game.Street == Street.Preflop && spr <= 12)
        {
            // The push bar falls linearly as the stack shrinks. With valueBar 1.6 and 6 big
            // blinds, it is 1.6 - 0.25*6/12 = 1.475.
            double push = valueBar - 0.25 * (12 - spr) / 12;
            if (fairShareRatio >= push || (legal.ToCall == 0 && u < s.BluffFrequency))
            {
                return (TrainerAction.AllIn, 0);
            }

            return legal.CanCheck
                ? (TrainerAction.Check, 0)
                : eq > price && fairShareRatio >= push - 0.1
                    ? (TrainerAction.Call, 0)
                    : (TrainerAction.Fold, 0);
        }

        // Big stack preflop: use preflop-specific logic
        if (game.Street == Street.Preflop)
        {
            return Preflop(game, index, p, s, legal);
        }

        if (legal.CanCheck)
        {
            // The same u feeds both tests, so any draw below 0.6*BluffFrequency bets whatever the
            // strength.
            return legal.CanRaise && (fairShareRatio >= valueBar && u < 0.45 + 0.55 * s.Aggression || u < s.BluffFrequency * 0.6)
                ? (TrainerAction.Bet, Size(game, legal, p, fairShareRatio))
                : (TrainerAction.Check, 0);
        }

        if (legal.CanRaise && fairShareRatio >= valueBar + 0.15 && u < 0.35 + 0.6 * s.Aggression)
        {
            return (TrainerAction.Raise, Size(game, legal, p, fairShareRatio));
        }

        var opponentRanges = (skill.ReadsRanges
                ? game.Players.Where(x => x != p && x.InHand).Select(x => RangeEstimator.Estimate(game, x)).ToList()
                : null)
            ?? new List<string>();
        // Equity() returns 1.0 for an empty range list; skip the call outright there.
        double callEq = opponentRanges.Count > 0 ? _equity.Equity(p.Cards, game.Board, opponentRanges, 600) : eq;
        // PriceDiscipline blends the style's call margin toward calling at the bare price.
        double disciplineWeight = 1 - skill.PriceDiscipline;
        // With PriceDiscipline 0 the style margin applies unchanged, and with 1 the margin is
        // exactly 1. For example, CallingTendency 1 with discipline 0.5 gives 0.7*0.5+0.5 = 0.85.
        double callMargin = (1.05 - 0.35 * s.CallingTendency) * disciplineWeight + skill.PriceDiscipline;
        // At full discipline the fairShareRatio gate is skipped, so price alone decides the call.
        if (callEq >= price * callMargin && (skill.PriceDiscipline >= 1d || fairShareRatio >= callBar * (1 - 0.35 * s.CallingTendency)))
        {
            return (TrainerAction.Call, 0);
        }

        return legal.CanRaise && u < s.BluffFrequency * 0.35
            ? (TrainerAction.Raise, Size(game, legal, p, fairShareRatio))
            : (TrainerAction.Fold, 0);
    }

    /// <summary>
    /// Range-aware preflop decision. Reads the hand's tier via <see cref="PreflopRanking"/> against the
    /// bot's <see cref="BotStyle"/> range fields, buffered by position (earlier-seat opens need a
    /// stronger hand), table size and a small per-decision jitter so the same bot sometimes plays a
    /// marginal hand and sometimes folds it.
    /// </summary>
    private (TrainerAction action, int amount) Preflop(TrainerGame game, int index, TrainerPlayer p, BotStyle s, LegalActions legal)
    {
        // An all-in counts as a raise only when it exceeds the largest amount seen so far, which
        // starts at the big blind.
        int bb = game.Level.BigBlind, raises = 0, seen = bb;
        foreach (var a in game.HandLog.Where(a => a.Street == Street.Preflop))
        {
            if (a.Action is TrainerAction.Raise or TrainerAction.Bet || (a.Action == TrainerAction.AllIn && a.Amount > seen))
            {
                raises++;
                seen = Math.Max(seen, a.Amount);
            }
        }
        // Lower percentiles are stronger hands, since every range test below is rank < width.
        double rank = PreflopRanking.Percentile(HandClasses.Of(p.Cards[0], p.Cards[1]));
        // 0 = first-to-act preflop; higher = closer to the button (action comes around last).
        var seatOrder = new List<int>();
        for (int step = 1; step <= game.Players.Count; step++)
        {
            // The list starts after the big blind and ends with it, so the big blind gets
            // fromButton 0. A seat missing from the list gets IndexOf -1, which makes fromButton
            // equal the seat count.
            int i = (game.BigBlindIndex + step) % game.Players.Count;
            if (game.AliveAtHandStart.Contains(i))
            {
                seatOrder.Add(i);
            }
        }
        int fromButton = seatOrder.Count - 1 - seatOrder.IndexOf(index);
        // The last seat gets 1.3, each earlier seat 0.1 less, with a floor of 0.75. Four seats
        // before the last gives 0.9.
        double posMargin = Math.Clamp(1.3 - 0.1 * fromButton, 0.75, 1.3);
        // Short tables widen ranges: 6 seats give 1, 4 give 1.5, and 3 or fewer are capped at 1.6.
        double headcount = Math.Clamp(6d / Math.Max(2, seatOrder.Count), 1d, 1.6);
        double jitter = 0.85 + 0.3 * _rng.NextDouble();
        double stackChips = p.Stack + p.StreetBet;
        bool pricey = legal.ToCall > 0.3 * stackChips;

        if (raises == 0)
        {
            return legal.CanRaise && rank < s.OpenRange * (posMargin * headcount) * jitter
                ? (TrainerAction.Raise, Size(game, legal, p, 2))
                : legal.CanCheck
                    ? (TrainerAction.Check, 0)
                    : rank < s.PlayRange * (posMargin * headcount) * jitter && legal.ToCall <= bb
                        ? (TrainerAction.Call, 0)
                        : (TrainerAction.Fold, 0);
        }

        if (raises == 1)
        {
            // Bluff 3-bets only come from middling hands ranked between 25% and 60%.
            bool bluff3 = rank is > 0.25 and < 0.6 && _rng.NextDouble() < s.BluffFrequency * 0.25;
            if (legal.CanRaise && (rank < s.ThreeBetRange * jitter || bluff3))
            {
                return (TrainerAction.Raise, Size(game, legal, p, 2));
            }

            // The width is scaled 1.4 in the big blind, 0.6 when the raise exceeds 4bb, and 0.5
            // when the call costs over 30% of the stack. Calls cover ranks just beyond the 3-bet
            // range.
            double callWidth = s.CallRange * jitter * (index == game.BigBlindIndex ? 1.4 : 1) * (seen > 4 * bb ? 0.6 : 1) * (pricey ? 0.5 : 1);
            return rank < s.ThreeBetRange + callWidth
                ? (TrainerAction.Call, 0)
                : legal.CanCheck
                    ? (TrainerAction.Check, 0)
                    : (TrainerAction.Fold, 0);
        }

        // Facing two or more raises, aggression 1 and looseness 1 push with the top 10.5% scaled
        // by jitter.
        double pushWidth = (0.025 + 0.08 * s.Aggression * s.Looseness) * jitter;
        if (legal.CanRaise && rank < pushWidth)
        {
            return (TrainerAction.AllIn, 0);
        }

        return rank < pushWidth + 0.03 + 0.08 * s.CallingTendency * s.Looseness
            ? (TrainerAction.Call, 0)
            : legal.CanCheck
                ? (TrainerAction.Check, 0)
                : (TrainerAction.Fold, 0);
    }

    private int Size(TrainerGame game, LegalActions legal, TrainerPlayer p, double strength)
    {
        int bb = game.Level.BigBlind;
        int to;
        if (game.Street == Street.Preflop)
        {
            // Unopened, the raise is 2.2–3bb plus one bb for each other player with exactly a big
            // blind in. Facing a raise, it is three times the current bet.
            to = game.CurrentBet <= bb
                ? (int)(bb * (2.2 + _rng.NextDouble() * 0.8)) + game.Players.Count(x => x.StreetBet == bb && x != p) * bb
                : game.CurrentBet * 3;
        }
        else
        {
            // Postflop bets take 45–80% of the pot, plus 20% more when strength exceeds 2.
            double frac = 0.45 + _rng.NextDouble() * 0.35 + (strength > 2 ? 0.2 : 0);
            to = game.CurrentBet == 0 ? (int)(legal.Pot * frac) : game.CurrentBet * 3;
        }

        to = BetSizing.Round(to, bb, legal.MinRaiseTo, legal.MaxRaiseTo);
        // A raise that puts in at least 60% of the effective stack becomes the maximum raise.
        if (to - p.StreetBet >= 0.6 * (p.Stack + p.StreetBet))
        {
            to = legal.MaxRaiseTo;
        }

        return to;
    }
}
