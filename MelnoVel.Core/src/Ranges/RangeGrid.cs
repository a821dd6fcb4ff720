using MelnoVel.Core.Strategy;

namespace MelnoVel.Core.Ranges;

/// <summary>Grille 13x13 des mains : paire sur la diagonale, suited au-dessus, offsuit
/// dessous. <see cref="Cells"/> liste les 169 classes dans l'ordre ligne par ligne.</summary>
public static class RangeGrid
{
    /// <summary>
    /// Ordered high to low, so index 0 is the ace and a smaller row index means a higher rank.
    /// </summary>
    public const string Ranks = "AKQJT98765432";

    /// <summary>Classe de la case (rang × colonne, 0 = As).</summary>
    public static int ClassAt(int row, int col)
    {
        var high = Ranks[row];
        var low = Ranks[col];
        if (row == col) return HandClasses.Of($"{high}{low}");
        // Above the diagonal the row rank is the higher card. Below it the column rank is higher,
        // so it is written first: row 1 (K), col 0 (A) gives "AKo".
        return row < col
            ? HandClasses.Of($"{high}{low}s")
            : HandClasses.Of($"{low}{high}o");
    }

    /// <summary>
    /// 169 entries in row-major order: the class at (row, col) sits at index row * 13 + col.
    /// </summary>
    public static IReadOnlyList<int> Cells { get; } = Enumerable.Range(0, 13)
        .SelectMany(r => Enumerable.Range(0, 13).Select(c => ClassAt(r, c)))
        .ToList();

    /// <summary>Nombre de combos couverts (poids 6/4/12).</summary>
    public static int Combos(IEnumerable<int> classes) => classes.Sum(HandClasses.Combos);

    /// <summary>
    /// Returns a fraction of the 1326 two-card combos, not a percentage: AA alone gives 6 / 1326 ≈
    /// 0.0045.
    /// </summary>
    public static double Percent(IEnumerable<int> classes) => Combos(classes) / (double)HandClasses.TotalCombos;
}

/// <summary>Lecture de la notation de range utilisée par les cartes : "77+, ATs+,
/// KQo" — une main seule, un suffixe "+" ou un tiret "77-99".</summary>
public static class RangeText
{
    /// <summary>
    /// Ascending order, the reverse of RangeGrid.Ranks: index 12 is the ace.
    /// </summary>
    private const string Low = "23456789TJQKA";

    public static HashSet<int> Parse(string text) => HandClasses.Expand(text ?? "");

    /// <summary>Notation canonique d'un ensemble de classes, regroupée par motifs
    /// contigus (paires "22-88", suited "ATs-AJs", etc.) — sert à exprimer les
    /// mains oubliées ou en trop du diagnostic.</summary>
    public static string Format(IReadOnlySet<int> set)
    {
        var parts = new List<string>();

        var pairs = Runs(Enumerable.Range(0, 13)
            .Where(r => set.Contains(HandClasses.Of($"{Low[r]}{Low[r]}"))).ToList());
        // A pair run that reaches the aces is written with "+": 77 through AA gives "77+", and AA
        // alone gives "AA".
        parts.AddRange(pairs.Select(run =>
            run.hi == 12 ? run.lo == 12 ? "AA" : $"{Low[run.lo]}{Low[run.lo]}+"
            : run.lo == run.hi ? $"{Low[run.lo]}{Low[run.lo]}"
            : $"{Low[run.lo]}{Low[run.lo]}-{Low[run.hi]}{Low[run.hi]}"));

        foreach (var suffix in new[] { "s", "o" })
            for (var hi = 12; hi >= 1; hi--)
            {
                var run = Runs(Enumerable.Range(0, hi)
                    .Where(k => set.Contains(HandClasses.Of($"{Low[hi]}{Low[k]}{suffix}"))).ToList());
                foreach (var (lo, hiKicker) in run)
                {
                    var head = Low[hi];
                    // "+" is used only for a run of two or more that ends on the kicker just below
                    // the head. ATs, AJs, AQs, AKs gives "ATs+", while AKs alone stays "AKs".
                    parts.Add(hiKicker == hi - 1 && lo < hiKicker
                        ? $"{head}{Low[lo]}{suffix}+"
                        : lo == hiKicker ? $"{head}{Low[lo]}{suffix}"
                        : $"{head}{Low[lo]}{suffix}-{head}{Low[hiKicker]}{suffix}");
                }
            }

        return string.Join(", ", parts);
    }

    private static IEnumerable<(int lo, int hi)> Runs(List<int> ranks)
    {
        // Sorts the caller's list in place. Runs only join consecutive values, which needs
        // ascending order.
        ranks.Sort();
        for (var i = 0; i < ranks.Count; i++)
        {
            var hi = i;
            while (hi + 1 < ranks.Count && ranks[hi + 1] == ranks[hi] + 1) hi++;
            yield return (ranks[i], ranks[hi]);
            // The for loop then steps past the run just yielded.
            i = hi;
        }
    }
}

/// <summary>Comparaison d'une range tracée avec celle de la référence (relation
/// "binaire positive" simplifiée : intersection sur l'union, pondérée par les
/// poids combinatoires).</summary>
public sealed record RangeComparison(
    int Score,
    IReadOnlySet<int> Correct,
    IReadOnlySet<int> Missing,
    IReadOnlySet<int> Extra,
    double UserPercent,
    double ReferencePercent)
{
    public static RangeComparison Compare(IReadOnlySet<int> user, IReadOnlySet<int> reference)
    {
        var correct = user.Intersect(reference).ToHashSet();
        var missing = reference.Except(user).ToHashSet();
        var extra = user.Except(reference).ToHashSet();
        var union = RangeGrid.Combos(user.Union(reference));
        // Two empty ranges count as a perfect match. Otherwise the score is the combo-weighted
        // overlap: user {AA, KK} against reference {AA, AKs} gives 100 × 6 / 16 = 38.
        var score = union == 0
            ? 100
            : (int)Math.Round(100.0 * RangeGrid.Combos(correct) / union);
        return new RangeComparison(
            score, correct, missing, extra,
            RangeGrid.Percent(user), RangeGrid.Percent(reference));
    }

    public string Verdict => Score switch
    {
        >= 95 => "Parfait : votre range est celle de la référence.",
        >= 85 => "Très bien : quelques mains limites seulement.",
        >= 70 => "Bien : l'idée est là, mais plusieurs mains diffèrent.",
        >= 50 => "À retravailler : la largeur ou le choix des mains s'écarte nettement.",
        _ => "Loin de la référence : revoyez la grille de cette position avant de réessayer.",
    };

    public string Summary
    {
        get
        {
            var fr = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");
            // A ±15% band around the reference width: against 20%, above 23% is too wide and below
            // 17% is too tight.
            var width = UserPercent > ReferencePercent * 1.15 ? " Votre range est trop large."
                : UserPercent < ReferencePercent * 0.85 ? " Votre range est trop serrée."
                : "";
            return $"{Verdict} Vous jouez {UserPercent.ToString("P0", fr)} des mains, "
                   + $"la référence {ReferencePercent.ToString("P0", fr)}.{width}"
                   + (Missing.Count > 0 ? " Mains oubliées : " + RangeText.Format(Missing) + "." : "")
                   + (Extra.Count > 0 ? " Mains en trop : " + RangeText.Format(Extra) + "." : "");
        }
    }
}
