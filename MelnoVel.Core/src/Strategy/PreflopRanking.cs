namespace MelnoVel.Core.Strategy;

/// <summary>
/// Classement des 169 mains préflop par force décroissante, sous forme de percentile cumulé :
/// 0 = meilleure main (AA), ~1 = pire (72o).
/// </summary>
/// <remarks>
/// Progression selon l'échelle de Chen. Le percentile cumulé est l'espace naturel de ces
/// distributions : range de 20 % = tout ce qui est meilleur que le percentile 0,20.
/// </remarks>
public static class PreflopRanking
{
    private const string RankChars = "23456789TJQKA";

    /// <summary>Percentile cumulé de la main (0–1) ; 0 pour les meilleures mains.</summary>
    public static double Percentile(int handClass) => PercentileByClass[handClass];

    /// <summary>Score de Chen de la main (paire AA = 20, 72o = -1 environ).</summary>
    public static double Chen(int handClass)
    {
        // Chen points are ace 10, king 8, queen 7, jack 6, and half the face value otherwise.
        // Index 8 (ten) gives 5 and index 0 (deuce) gives 1.
        static double Points(int r) => r switch
        {
            12 => 10, // As
            11 => 8,  // Roi
            10 => 7,  // Dame
            9 => 6,   // Valet
            _ => (r + 2) / 2.0
        };

        string name = HandClasses.Name(handClass);
        int hi = RankChars.IndexOf(name[0]), lo = RankChars.IndexOf(name[1]);

        // Pairs double the high-card points with a floor of 5, so 22 scores 5 rather than 2 and AA
        // scores 20.
        if (hi == lo) return Math.Max(5, Points(hi) * 2); // paire : double, minimum 5

        double score = Points(hi);
        if (name.EndsWith('s')) score += 2;
        int gap = hi - lo - 1;
        // Gap counts the skipped ranks. 76 has gap 0 and K9 has gap 3, costing 4 points.
        score -= gap switch { 0 => 0, 1 => 1, 2 => 2, 3 => 4, _ => 5 };
        // hi below 10 means the top card is below a queen.
        if (gap <= 1 && hi < 10) score += 1; // bonus de connectivité pour les rangs bas
        return score;
    }

    private static double[] Build()
    {
        // Equal Chen scores are ordered pairs first, then suited, then by the higher top card. Any
        // remaining ties keep class-index order, since the sort is stable.
        var ordered = Enumerable.Range(0, HandClasses.Count)
            .OrderByDescending(Chen)
            .ThenByDescending(i => HandClasses.IsPair(i))
            .ThenByDescending(i => HandClasses.IsSuited(i))
            .ThenByDescending(i => RankChars.IndexOf(HandClasses.Name(i)[0]))
            .ToList();

        var result = new double[HandClasses.Count];
        double total = HandClasses.TotalCombos, cumulative = 0;
        foreach (int c in ordered)
        {
            // Each class takes the midpoint of its combo block. A first class with 6 combos gets
            // 3/total, not 0.
            result[c] = (cumulative + HandClasses.Combos(c) / 2.0) / total; // percentile de la main moyenne
            cumulative += HandClasses.Combos(c);
        }
        return result;
    }

    private static readonly double[] PercentileByClass = Build();
}
