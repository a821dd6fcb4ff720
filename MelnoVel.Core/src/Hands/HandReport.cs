/*
 * Builds one session summary from a collection of analyzed hands. The static factory Of computes
 * frequency stats, win rates, per-skill and per-position breakdowns, a weighted tendency tally and
 * a sorted list of errors. WeakestSkill then reads the per-skill list that Of produced.
 */
using MelnoVel.Core.Academy;

namespace MelnoVel.Core.Hands;

/// <summary>Aggregated session stats, averaged diagnosis and the worst errors.</summary>
public sealed record HandReport(
    int Hands, double NetBb, double? BbPer100,
    double Vpip, double Pfr, double ThreeBet, double? AggressionFactor, double Wtsd, double WonAtShowdown,
    int Decisions, double Accuracy,
    IReadOnlyList<(SkillId Skill, int Decisions, double Accuracy, int Errors)> BySkill,
    IReadOnlyDictionary<Tendency, int> Tendencies,
    IReadOnlyList<(string Position, int Hands, double NetBb)> ByPosition,
    IReadOnlyList<(AnalyzedHand Hand, HandDecision Decision)> Errors) {
    public static HandReport Of(IReadOnlyCollection<AnalyzedHand> hands) {
        int n = hands.Count;
        // Gives the fraction, not a percentage, of all hands that match the predicate, and 0 for
        // an empty collection; for example, 3 of 12 hands gives 0.25.
        double P(Func<AnalyzedHand, bool> at) => n == 0 ? 0 : (double)hands.Count(at) / n;
        // Only cash hands feed BbPer100, which stays null below 20 of them; for example, 25 cash
        // hands netting +5 bb give 5 / 25 * 100 = 20.0.
        var cash = hands.Where(h => !h.Tournament).ToList();
        int aggressive = hands.Sum(h => h.Aggressive);
        int passive = hands.Sum(h => h.Passive);
        int threeBetChances = hands.Count(h => h.ThreeBetChance);
        int sawFlop = hands.Count(h => h.SawFlop);
        int showdowns = hands.Count(h => h.Showdown);
        // Pairs each decision with its hand so that the error list can carry the hand context.
        var decs = hands.SelectMany(h => h.Decisions.Select(d => (Hand: h, Decision: d))).ToList();

        // Major errors add 2 and minor errors add 1, so one major and one minor error of the same
        // tendency give 3; errors without a tendency are skipped.
        var tendencies = new Dictionary<Tendency, int>();
        foreach (var (_, d) in decs)
            if (d.Verdict is Verdict.MinorError or Verdict.MajorError)
                if (Diagnosis.TendencyOf(d.Chosen, d.Recommended) is { } t)
                    tendencies[t] = tendencies.GetValueOrDefault(t) + (d.Verdict == Verdict.MajorError ? 2 : 1);

        // With no passive actions the aggression factor is the raw aggressive count, or null if
        // that count is also 0. Positions missing from the array get index -1 and sort first.
        // Errors sort by descending verdict value, then by EV loss, with a missing loss counted as
        // 0.
        return new HandReport(
            n, Math.Round(hands.Sum(h => h.NetBb), 1),
            cash.Count < 20 ? null : Math.Round(cash.Sum(h => h.NetBb) / cash.Count * 100, 1),
            P(h => h.Vpip), P(h => h.Pfr),
            threeBetChances == 0 ? 0 : (double)hands.Count(h => h.ThreeBet) / threeBetChances,
            passive == 0 ? (aggressive > 0 ? aggressive : null) : Math.Round((double)aggressive / passive, 2),
            sawFlop == 0 ? 0 : (double)showdowns / sawFlop,
            showdowns == 0 ? 0 : (double)hands.Count(h => h.WonShowdown) / showdowns,
            decs.Count, decs.Count == 0 ? 0 : decs.Average(x => x.Decision.Score),
            decs.GroupBy(x => x.Decision.Skill)
                .Select(g => (g.Key, g.Count(), g.Average(x => x.Decision.Score),
                              g.Count(x => x.Decision.Verdict is Verdict.MinorError or Verdict.MajorError)))
                .OrderByDescending(x => x.Item4).ToList(),
            tendencies,
            hands.GroupBy(h => h.Position)
                .Select(g => (g.Key, g.Count(), Math.Round(g.Sum(h => h.NetBb), 1)))
                .OrderBy(x => Array.IndexOf(new[] { "UTG", "UTG+1", "UTG+2", "MP", "LJ", "HJ", "CO", "BTN", "SB", "BB" }, x.Key)).ToList(),
            decs.Where(x => x.Decision.Verdict is Verdict.MinorError or Verdict.MajorError)
                .OrderByDescending(x => x.Decision.Verdict).ThenByDescending(x => x.Decision.EvLossBb ?? 0).ToList());
    }

    /// <summary>Weakest skill with at least one error.</summary>
    public SkillId? WeakestSkill => BySkill.Where(s => s.Errors > 0)
        .OrderByDescending(s => s.Errors).ThenBy(s => s.Accuracy).Select(s => (SkillId?)s.Skill).FirstOrDefault();
}
