using MelnoVel.Core.Contracts;
using MelnoVel.Core.Models;

namespace MelnoVel.Core.Strategy;

public sealed record BetOption(string Id, double SizeBb,
    double FoldFrequency, double EquityWhenCalled, double Ev);

public sealed record PostflopAnalysis(
    double EquityVsRange, double EvCheck,
    IReadOnlyList<BetOption> Bets, int RangeCombos, string MadeHand)
{
    /// <summary>What we should do: the highest-EV option, or check.</summary>
    public string Best =>
        Bets.Where(b => b.Ev > EvCheck).OrderByDescending(b => b.Ev)
            .Select(b => b.Id).FirstOrDefault() ?? "check";

    /// <summary>
    /// Rounded to two decimals for display only; Best compares unrounded values. Bet ids must
    /// differ from each other and from "check", or ToDictionary throws.
    /// </summary>
    public IReadOnlyDictionary<string, double> Evs =>
        new[] { ("check", EvCheck) }.Concat(Bets.Select(b => (b.Id, b.Ev)))
            .ToDictionary(x => x.Item1, x => Math.Round(x.Item2, 2));
}

/// <summary>
/// Flop equity and bet sizing against a villain continuing range.
///
/// The villain range is the OPPONENT's preflop call range — the real
/// thing, chart-derived, not a guess. We continue against cbets from
/// strength rankings (equity plus draw credit), which is what unexploited
/// players actually do.
///
/// The two frequencies are solved the way theory says they must be:
///   fold frequency is what makes a bet +EV
///   closed form: B/(P+B) given villain folds, and on a THIN value bet
///   the calling range shrinks, so the weaker hands still fold and
///   the frequency is solved from the marginal strength.
/// </summary>
public sealed class PostflopModel
{
    private readonly IPokerEngine engine;
    public PostflopModel(IPokerEngine engine) => this.engine = engine;

    /// <summary>
    /// Both multiply the break-even calling share in Bet, so the villain calls somewhat less often
    /// than the price alone would allow.
    /// </summary>
    public const double FlopDefense = 0.95;   // after the flop card lands
    public const double RiverDefense = 0.85;  // after the betting has thinned

    /// <summary>The single source of truth both streets read, instead of
    /// two hardcoded ids that drift apart.</summary>
    public const string DefenseReference = "cash6-100bb-BB-vs-BTN-2.5";

    /// <summary>
    /// The villain's defending range as hand classes, both streets reading
    /// the same source.
    /// </summary>
    public static IReadOnlyList<int> DefenseRange() =>
        HandClasses.Expand(PreflopCharts.All.First(x => x.Id == DefenseReference).Ranges["call"])
            .ToList();

    public PostflopAnalysis CBet(IReadOnlyList<Card> hero, IReadOnlyList<Card> flop,
        double potBb, ulong seed)
    {
        var villain = ComboSet.Of(DefenseRange(), hero.Concat(flop));
        var hand = string.Concat(hero.Select(c => c.ToString()));
        var boardStr = Card.Format(flop);

        // Equity and strength per villain combo. A combo with a draw earns
        // credit for it: that IS its strength on the turn, and it is why
        // betting turns from a nut wall into a defendable range.
        var eq = new double[villain.Count];
        var key = new double[villain.Count];
        for (int i = 0; i < villain.Count; i++)
        {
            // Each combo gets its own seed offset, so results repeat for a given seed and combo
            // order.
            eq[i] = engine.CalculateEquity(new EquityRequest
            {
                Players = new[] { hand, ComboSet.Code(villain[i]) },
                Board = boardStr,
                Iterations = 400,
                Seed = seed + (ulong)i,
            }).Players[0].Equity;
            key[i] = Strength(villain[i], flop);
        }

        double checkEquity = eq.Average();

        // Sizes round to the nearest half big blind, ties to even: pot 10 gives bets 3.5 and 7.5.
        var bets = new[] { ("bet33", 0.33), ("bet75", 0.75) }
            .Select(x => Bet(x.Item1, Math.Round(potBb * x.Item2 * 2) / 2, potBb,
                eq, key, FlopDefense))
            .ToList();

        return new PostflopAnalysis(
            checkEquity, checkEquity * potBb, bets, villain.Count,
            engine.EvaluateHand(hero.Concat(flop)).Description);
    }

    /// <summary>
    /// The river: no equity left to realize, so the whole question is the
    /// split — the value we win when called versus the double we give up
    /// by bluffing. That makes Enumeration exact and every suit-overlap
    /// bias in the equity path irrelevant.
    /// </summary>
    public PostflopAnalysis River(IReadOnlyList<Card> hero, IReadOnlyList<Card> board,
        double potBb)
    {
        var villain = ComboSet.Of(DefenseRange(), hero.Concat(board));
        var mine = engine.EvaluateHand(hero.Concat(board)).Value;

        // The defense range the villain actually shows down with: the
        // river checks back his bluffs and weak draws too, so a river bet
        // has to beat the top of his range, not the whole of it.
        var ranked = villain
            .Select(c => (c, value: engine.EvaluateHand(new[] { c.A, c.B }.Concat(board)).Value))
            .OrderByDescending(x => x.value).ToList();
        // Keep the strongest 55%, with at least one whenever any combo survives: 120 combos keep
        // 66.
        var kept = ranked.Take(Math.Max(1, (int)Math.Round(ranked.Count * 0.55)))
            .ToList();

        double[] myEq = kept.Select(x => mine > x.value ? 1.0 : mine == x.value ? 0.5 : 0.0)
            .ToArray();
        // Villain hand values become Bet's ranking key, so river callers are picked by made-hand
        // strength.
        double[] theirValue = kept.Select(x => (double)x.value).ToArray();
        double average = myEq.Average();

        var bets = new[] { Bet("bet75", Math.Round(potBb * 0.75 * 2) / 2, potBb,
            myEq, theirValue, RiverDefense) };

        return new PostflopAnalysis(average, average * potBb, bets, kept.Count,
            engine.EvaluateHand(hero.Concat(board)).Description);
    }

    private static BetOption Bet(string id, double bet, double pot,
        double[] eq, double[] key, double defense)
    {
        // A bet size only commits the bettor to what it is OFFERED: at
        // risk/(pot+2bet) equity. A wide defense range can be offered a
        // smaller bet than its equity alone would imply — which is why the
        // defense range is kept honestly wide instead of kept artificially
        // narrow. Then take the top of the range by strength: the calling
        // frequency falls out rather than being assumed.
        double barrier = pot / (pot + bet);
        int n = eq.Length;
        // Callers are the top share pot/(pot+bet) times defense, never fewer than one: pot 10, bet
        // 7.5, 100 combos and 0.95 give round(54.3) = 54, so fold is 0.46.
        int keep = Math.Clamp((int)Math.Round(n * barrier * defense), 1, n);
        var called = Enumerable.Range(0, n).OrderByDescending(i => key[i]).Take(keep)
            .ToList();

        double fold = 1 - (double)keep / n;
        double equityWhenCalled = called.Average(i => eq[i]);
        // Folds win the pot. When called, the hero wins his equity of the pot plus both bets,
        // minus his own bet: 4.6 + 0.54 × (0.40 × 25 − 7.5) = 5.95.
        double ev = fold * pot + (1 - fold) * (equityWhenCalled * (pot + 2 * bet) - bet);
        return new BetOption(id, bet, fold, equityWhenCalled, ev);
    }

    /// <summary>
    /// Made hand dominating, draw-with-equity second. Made-hand category
    /// dominates because a five is calling against a one; within a band a
    /// draw is worth a redraw's worth of cards.
    /// </summary>
    private double Strength((Card A, Card B) c, IReadOnlyList<Card> flop)
    {
        var cards = new[] { c.A, c.B }.Concat(flop).ToList();
        var made = engine.EvaluateHand(cards);
        double s = (int)made.Category;
        // The credit stays under one, so a draw never reaches the next whole category number.
        if (made.Category <= HandCategory.OnePair && HasDraw(cards, c))
            s += made.Category == HandCategory.HighCard ? 0.9 : 0.5;
        // Category dominates only while made.Value stays below 1e10; within a category, Value
        // breaks ties.
        return s * 1e10 + made.Value;
    }

    /// <summary>Count outs the way a player would: a flush or straight
    /// draw is worth having, the made-hand category is already priced.</summary>
    public static bool HasDraw(IReadOnlyList<Card> cards, (Card A, Card B) hole)
    {
        // Exactly four of a suit, with a hole card among them; five would be a made flush, already
        // priced by category.
        foreach (var grp in cards.GroupBy(x => x.Suit))
            if (grp.Count() == 4 && (hole.A.Suit == grp.Key || hole.B.Suit == grp.Key))
                return true;

        var ranks = cards.Select(x => x.Rank)
            .Concat(cards.Where(x => x.Rank == 12).Select(_ => -1)).ToHashSet();
        // Only open-ended runs from 2345 to TJQK count; a rank at either end makes five in a row.
        // The ace also counts as -1, so A2345 is made, not a draw.
        for (int lo = 0; lo <= 8; lo++)
        {
            var w = Enumerable.Range(lo, 4).ToList();
            if (w.All(ranks.Contains) && (w.Contains(hole.A.Rank) || w.Contains(hole.B.Rank)))
                if (!ranks.Contains(lo - 1) && !ranks.Contains(lo + 4)) return true;
        }
        return false;
    }
}
