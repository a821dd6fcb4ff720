using System.Linq;

namespace MelnoVel.Core.Strategy;

/// <summary>ICM (Independent Chip Model) — équité en argent d'une distribution de stacks.</summary>
/// <remarks>
/// Modèle de Malmuth-Harville : chaque joueur encore en lice prend la place suivante avec une
/// probabilité proportionnelle à sa part de tapis.
/// </remarks>
public static class Icm
{
    /// <summary>Équité en argent de chaque stack pour la distribution de gains donnée.</summary>
    /// <param name="stacks">Tapis de chaque joueur (0 pour un joueur éliminé).</param>
    /// <param name="payouts">Gains prévus par place, du premier au dernier.</param>
    public static double[] Equities(IReadOnlyList<double> stacks, IReadOnlyList<double> payouts)
    {
        // Stacks of zero or below count as eliminated and are kept out of the recursion.
        int n = stacks.Count;
        var result = new double[n];
        var alive = Enumerable.Range(0, n).Where(i => stacks[i] > 0).ToList();
        var dead  = Enumerable.Range(0, n).Where(i => stacks[i] <= 0).ToList();
        // Eliminated players fill the lowest places in index order. With 3 alive and 2 eliminated,
        // the first takes place 3 and the second place 4. Places past the payout list pay 0.
        for (int k = 0; k < dead.Count; k++)
        {
            int place = alive.Count + k;            // les éliminés prennent les places basses
            result[dead[k]] = place < payouts.Count ? payouts[place] : 0;
        }
        Recurse(stacks, payouts, alive, 0, 1.0, result);
        return result;
    }

    private static void Recurse(
        IReadOnlyList<double> stacks, IReadOnlyList<double> payouts,
        List<int> alive, int place, double prob, double[] result)
    {
        // Stops when paid places run out, nobody is left, or the branch probability drops below
        // 1e-12, which prunes negligible finishing orders.
        if (place >= payouts.Count || alive.Count == 0 || prob < 1e-12) return;
        double total = alive.Sum(i => stacks[i]);
        foreach (int i in alive)
        {
            double p = prob * stacks[i] / total;
            result[i] += p * payouts[place];
            // Cost grows with every ordering of alive players over the paid places.
            Recurse(stacks, payouts, alive.Where(j => j != i).ToList(), place + 1, p, result);
        }
    }
}
