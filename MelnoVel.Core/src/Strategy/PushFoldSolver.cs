using System.Linq;
using System.Text.Json;

namespace MelnoVel.Core.Strategy;

/// <summary>Solveur du tapis/passe (push/fold) Heads-Up par jeu fictif.</summary>
public static class PushFoldSolver
{
    /// <summary>
    /// Calcule l'équilibre de Nash push/fold pour un format donné. <paramref name="eq"/> est la
    /// table d'équité préflop main contre main (169×169).
    /// </summary>
    public static PushFoldSolution Solve(PreflopEquityTable eq, PushFoldParameters p, int iterations = 400)
    {
        // Hand classes are indexed 0..168 throughout; eq[a, b] is the equity of class a against
        // class b.
        const int n = HandClasses.Count;
        double S = p.StackBb, A = p.AnteBb;
        // With ante A = 0.1 this gives 1.7 bb, which the shover wins when the big blind folds.
        double blinds = 1.5 + 2 * A;            // SB 0.5 + BB 1 + 2 antes
        double pot = 2 * S + 2 * A;             // pot final si appel total

        // Each class is weighted by its combo count, so ranges are averaged over combos, not over
        // classes.
        double[] w = Enumerable.Range(0, n).Select(i => (double)HandClasses.Combos(i)).ToArray();
        var push = Enumerable.Repeat(0.5, n).ToArray();
        var call = Enumerable.Repeat(0.5, n).ToArray();
        var pushEv = new double[n];
        var callEv = new double[n];

        for (int it = 1; it <= iterations; it++)
        {
            // Best response de l'appelant : la BB ayant déjà posé 1 bb, l'appel d'un tapis de S coûte S − 1.
            for (int c = 0; c < n; c++)
            {
                double sum = 0, ev = 0;
                for (int h = 0; h < n; h++)
                {
                    double v = w[h] * push[h];
                    sum += v;
                    ev += v * (eq[c, h] * pot - (S - 1));
                }
                // If no class is shoved, the call EV is -1, so the caller always folds.
                callEv[c] = sum > 0 ? ev / sum : -1;
            }
            // Mise à jour du pusher : gagne les blinds si l'adversaire passe ; sinon eq·pot − (S − 0.5).
            for (int u = 0; u < n; u++)
            {
                double tot = 0, callWeight = 0, weightedEquity = 0;
                for (int h = 0; h < n; h++)
                {
                    tot += w[h];
                    double v = w[h] * call[h];
                    callWeight += v;
                    weightedEquity += v * eq[u, h];
                }
                // The share of combos that call, so 1 − o is the fold probability.
                double o = callWeight / tot;
                // Équité moyenne contre la range d'appel (0.5 si aucun appel).
                double equityVsCall = callWeight > 0 ? weightedEquity / callWeight : 0.5;
                pushEv[u] = (1 - o) * blinds + o * (equityVsCall * pot - (S - 0.5));
            }
            // Moyennage stochastique
            double inv = 1.0 / (it + 1);
            for (int c = 0; c < n; c++)
            {
                push[c] += inv * ((pushEv[c] > 0 ? 1.0 : 0.0) - push[c]);
                call[c] += inv * ((callEv[c] > 0 ? 1.0 : 0.0) - call[c]);
            }
        }

        // Below 0.03 becomes 0 and above 0.97 becomes 1. Anything else rounds to two places, e.g.
        // 0.456 → 0.46.
        static double RoundFrequency(double f) => f < 0.03 ? 0 : f > 0.97 ? 1 : Math.Round(f, 2);
        return new PushFoldSolution
        {
            Parameters = p,
            Iterations = iterations,
            PushFrequency = push.Select(RoundFrequency).ToArray(),
            CallFrequency = call.Select(RoundFrequency).ToArray(),
            PushEv = pushEv.Select(v => Math.Round(v, 4)).ToArray(),
            CallEv = callEv.Select(v => Math.Round(v, 4)).ToArray(),
        };
    }
}
