/*
 * Simulates the profit swings of a tournament player with a given ROI. Prizes stretches a fixed
 * 15-place payout table over about 15% of the field and scales it so the prizes total one buy-in
 * per entrant. PlaceProbabilities bisects on an exponential finish distribution until its expected
 * prize equals 1 + ROI. Simulate then draws finishes from that distribution with a seeded Random
 * and tracks profit, the longest non-cashing streak and cashes per run. It returns percentiles and
 * averages in a VarianceResult, whose Summary renders them as French text.
 */
namespace MelnoVel.Core.Mental;

/// <summary>Résultat d'une simulation de variance.</summary>
public sealed record VarianceResult(
    double Roi,
    int Tournaments,
    int Field,
    int Runs,
    double ExpectedProfit,
    double MedianProfit,
    double Worst10Profit,
    double Best10Profit,
    double LosingShare,
    double AvgLongestDry,
    int Dry90,
    double CashRate,
    IReadOnlyList<IReadOnlyList<double>> SampleCurves)
{
    /// <summary>Résumé lisible destiné au débrief coach.</summary>
    public string Summary
    {
        get
        {
            var fr = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");
            // Adds a plus sign to zero and positive values and rounds to whole buy-ins: 12.4 gives
            // "+12" and -7.6 gives "-8".
            string P(double v) => (v >= 0 ? "+" : "") + v.ToString("0", fr);
            // A losing share under 0.5% would print as "0 fois sur 100", so a different sentence
            // is used instead.
            var parts = new List<string>
            {
                $"Un joueur gagnant (ROI {Roi * 100:+0;-0} %) qui joue {Tournaments} tournois de {Field} joueurs gagne en moyenne {ExpectedProfit.ToString("0", fr)} buy-ins.",
                LosingShare < 0.005
                    ? "Sur ce volume, il ne termine presque jamais perdant."
                    : $"Pourtant, il termine perdant {LosingShare * 100:0} fois sur 100, sans avoir mal joué.",
                $"Sa plus longue série sans place payée dure en moyenne {AvgLongestDry:0} tournois, et dépasse {Dry90} tournois une fois sur dix.",
                $"Dans les 10 % de cas les moins chanceux, le résultat est de {P(Worst10Profit)} buy-ins ; dans les 10 % les plus chanceux, de {P(Best10Profit)} buy-ins.",
            };
            return string.Join(" ", parts);
        }
    }
}

/// <summary>
/// Simulateur de variance d'un tournoi multi-tables.
/// Une distribution de places dérivée d'une structure de prix de type WSOP,
/// recalée pour que l'espérance corresponde au ROI voulu.
/// </summary>
public static class VarianceSimulator
{
    /// <summary>Structure de prix type WSOP rapportée à un tournoi de 100 joueurs (15 places payées).</summary>
    private static readonly double[] Payouts100 =
    {
        25.0, 16.0, 11.5, 9.0, 7.5, 6.0, 5.0, 4.0, 3.5, 2.5, 2.5, 2.0, 2.0, 1.75, 1.75,
    };

    /// <summary>Gains en buy-ins pour chaque rang, sur un tournoi de taille <paramref name="field"/>.</summary>
    public static double[] Prizes(int field)
    {
        var payouts = new double[field];
        // Pays 15% of the field, rounded, with at least one place: 100 players give 15 paid places
        // and 3 players give 1.
        int nPaid = Math.Max(1, (int)Math.Round(field * 0.15));
        var paidRaw = new double[nPaid];
        for (int i = 0; i < nPaid; i++)
        {
            // Maps paid rank i linearly onto table positions 0 to 14. With 30 paid places, i = 1
            // lands at about 0.483.
            double pos = nPaid == 1 ? 0 : i / (double)(nPaid - 1) * (Payouts100.Length - 1);
            int lo = (int)Math.Floor(pos);
            // The clamp keeps the last paid rank, at exactly position 14, from reading past the
            // table.
            int hi = Math.Min(Payouts100.Length - 1, lo + 1);
            // Interpolates between neighbouring entries: position 0.483 gives 25 + (16 − 25) ×
            // 0.483 ≈ 20.65.
            paidRaw[i] = Payouts100[lo] + (Payouts100[hi] - Payouts100[lo]) * (pos - lo);
        }

        // Scaling makes the prizes sum to field, so a uniformly random finish is worth exactly one
        // buy-in, which is ROI 0.
        double raw = paidRaw.Sum();
        for (int i = 0; i < nPaid; i++)
            payouts[i] = paidRaw[i] / raw * field;
        return payouts;
    }

    /// <summary>
    /// Probabilité de chaque rang pour un ROI donné.
    /// Famille de distributions exponentielles, recalée pour que l'espérance des gains vaille 1 + ROI.
    /// </summary>
    public static double[] PlaceProbabilities(int field, double roi)
    {
        double[] prizes = Prizes(field);

        double[] Probs(double lambda)
        {
            var p = new double[field];
            // Lambda 0 gives a uniform distribution. Positive lambda favours top ranks and
            // negative lambda favours bottom ranks.
            for (int i = 0; i < field; i++) p[i] = Math.Exp(-lambda * i / field);
            double s = p.Sum();
            for (int i = 0; i < field; i++) p[i] /= s;
            return p;
        }

        double Ev(double lambda)
        {
            double[] p = Probs(lambda);
            double e = 0;
            for (int i = 0; i < field; i++) e += p[i] * prizes[i];
            return e;
        }

        // Because prizes never rise with rank, Ev grows with lambda, which makes bisection valid.
        // A target outside Ev(-20)..Ev(40) converges to the nearest bound.
        double lo = -20, hi = 40;
        double target = 1 + roi;
        for (int i = 0; i < 80; i++)
        {
            double mid = (lo + hi) / 2;
            if (Ev(mid) < target) lo = mid; else hi = mid;
        }
        return Probs((lo + hi) / 2);
    }

    /// <summary>
    /// Lance la simulation. <paramref name="seed"/> fixe le tirage pour des résultats reproductibles.
    /// </summary>
    public static VarianceResult Simulate(double roi, int tournaments, int field = 100,
        int runs = 2000, int samples = 5, int seed = 12345)
    {
        if (tournaments <= 0 || field < 2 || runs <= 0)
            throw new ArgumentOutOfRangeException(nameof(tournaments));

        double[] prizes = Prizes(field);
        double[] probs = PlaceProbabilities(field, roi);
        var cum = new double[field];
        double acc = 0;
        // Because of rounding, acc may end slightly off 1, so draws are scaled by acc rather than
        // 1.
        for (int i = 0; i < field; i++) { acc += probs[i]; cum[i] = acc; }

        int paid = prizes.Count(p => p > 0);
        var rng = new Random(seed);
        var profits = new double[runs];
        var drySpans = new int[runs];
        long cashed = 0;
        var curves = new List<IReadOnlyList<double>>();
        // Records about 50 points per sample curve. With 1000 tournaments, step is 20; with fewer
        // than 50, every tournament is recorded.
        int step = Math.Max(1, tournaments / 50);

        for (int r = 0; r < runs; r++)
        {
            double profit = 0;
            int streak = 0, worstStreak = 0;
            List<double>? curve = r < samples ? new List<double> { 0 } : null;

            for (int t = 0; t < tournaments; t++)
            {
                // Inverse-CDF draw: BinarySearch returns a match or the complement of the first
                // larger index, which is the rank whose cumulative value reaches u. The Min
                // catches a u beyond the last entry.
                double u = rng.NextDouble() * acc;
                int rank = Array.BinarySearch(cum, u);
                if (rank < 0) rank = ~rank;
                rank = Math.Min(rank, field - 1);

                // Profit is net of the one buy-in, so a missed cash subtracts 1.
                profit += prizes[rank] - 1;
                if (rank < paid) { cashed++; streak = 0; }
                else { streak++; if (streak > worstStreak) worstStreak = streak; }

                if (curve != null && ((t + 1) % step == 0 || t == tournaments - 1))
                    curve.Add(profit);
            }

            profits[r] = profit;
            drySpans[r] = worstStreak;
            if (curve != null) curves.Add(curve);
        }

        var sortedProfits = profits.OrderBy(x => x).ToArray();
        var sortedDry = drySpans.OrderBy(x => x).ToArray();

        // Nearest-rank percentile: with 2000 runs and f = 0.1, the index is round(199.9) = 200.
        double Pct(double[] sorted, double f) =>
            sorted[Math.Clamp((int)Math.Round(f * (sorted.Length - 1)), 0, sorted.Length - 1)];

        // ExpectedProfit is computed as roi × tournaments, not taken from the runs.
        return new VarianceResult(
            Roi: roi,
            Tournaments: tournaments,
            Field: field,
            Runs: runs,
            ExpectedProfit: roi * tournaments,
            MedianProfit: Pct(sortedProfits, 0.5),
            Worst10Profit: Pct(sortedProfits, 0.1),
            Best10Profit: Pct(sortedProfits, 0.9),
            LosingShare: profits.Count(p => p < 0) / (double)runs,
            AvgLongestDry: drySpans.Average(),
            Dry90: sortedDry[Math.Clamp((int)Math.Round(0.9 * (runs - 1)), 0, runs - 1)],
            CashRate: cashed / ((double)runs * tournaments),
            SampleCurves: curves);
    }
}
