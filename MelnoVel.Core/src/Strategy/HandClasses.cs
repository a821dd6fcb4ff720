namespace MelnoVel.Core.Strategy;

using MelnoVel.Core.Models;

/// <summary>
/// Les 169 classes de mains : 13 paires, 78 suited, 78 offsuit — forme canonique « AKs », « 77 », « T9o »
/// (rang le plus fort d'abord). L'index suit l'ordre : paires 22 … AA, puis les suited, puis les offsuit.
/// Combinatoire : paire 6 combos, suited 4, offsuit 12 — somme = 1326.
/// </summary>
public static class HandClasses
{
    /// <summary>
    /// Rank index runs 0..12. Card.Rank indexes this string directly, so both orders must match.
    /// </summary>
    private const string Ranks = "23456789TJQKA";   // rang 0..12 = «2».. «A»
    public const int Count = 169;

    private static readonly string[] Names;
    private static readonly Dictionary<string, int> Index = new();

    static HandClasses()
    {
        var names = new List<string>();
        // Index layout is pairs 0..12, suited 13..90, then offsuit 91..168. Combos, IsPair and
        // IsSuited rely on these bounds, so this loop order must stay.
        for (var r = 0; r < 13; r++) names.Add($"{Ranks[r]}{Ranks[r]}");           // paires
        foreach (var suffix in new[] { "s", "o" })
            for (var hi = 1; hi < 13; hi++)
                for (var lo = 0; lo < hi; lo++)
                    names.Add($"{Ranks[hi]}{Ranks[lo]}{suffix}");
        Names = names.ToArray();
        for (var i = 0; i < Names.Length; i++) Index[Names[i]] = i;
    }

    public static string Name(int index) => Names[index];
    public static IReadOnlyList<string> All => Names;

    /// <summary>Index depuis une notation « AKs », « pp », « T9o » (ou déjà canonique).</summary>
    public static int Of(string name)
    {
        // Throws for anything that does not normalize to one of the 169 names.
        if (!Index.TryGetValue(Normalize(name), out var i))
            throw new ArgumentException("Classe de main inconnue : " + name);
        return i;
    }

    public static int Of(Card a, Card b)
    {
        var hi = Math.Max(a.Rank, b.Rank);
        var lo = Math.Min(a.Rank, b.Rank);
        // The order of the two cards does not matter.
        if (hi == lo) return Index[$"{Ranks[hi]}{Ranks[hi]}"];
        return Index[$"{Ranks[hi]}{Ranks[lo]}{(a.Suit == b.Suit ? "s" : "o")}"];
    }

    /// <summary>Combos de cartes d'une classe (6 / 4 / 12).</summary>
    public static int Combos(int index) => index < 13 ? 6 : (index < 91 ? 4 : 12);

    /// <summary>
    /// 13 pairs × 6 + 78 suited × 4 + 78 offsuit × 12 = 1326 combos.
    /// </summary>
    public const int TotalCombos = 1326;
    public static bool IsPair(int index) => index < 13;
    public static bool IsSuited(int index) => index >= 13 && index < 91;

    private static string Normalize(string n)
    {
        n = n.Trim();
        if (n.Length < 2) return n;
        var a = char.ToUpperInvariant(n[0]);
        var b = char.ToUpperInvariant(n[1]);
        // The higher rank goes first, so "ka" and "AK" reach the same class. An unknown character
        // leaves a name that Of rejects.
        if (Ranks.IndexOf(a) < Ranks.IndexOf(b)) (a, b) = (b, a);
        if (a == b) return $"{a}{b}";
        // Two distinct ranks without a suffix count as offsuit: "AK" becomes "AKo".
        if (n.Length < 3) return $"{a}{b}o";
        // Only the third character is read, so "AKsx" becomes "AKs"; anything but s or o gives an
        // unknown class.
        return $"{a}{b}{char.ToLowerInvariant(n[2])}";
    }

    /// <summary>
    /// Ensemble de classes depuis un texte de plage style « 22+, ATs+, KJo+, AJo:0.5, A2s-A5s ».
    /// Une fréquence « AKo:0.8 » est ignorée : la classe est comptée pleine.
    /// </summary>
    public static HashSet<int> Expand(string range)
    {
        var result = new HashSet<int>();
        // Blank entries are skipped, so an empty range gives an empty set.
        foreach (var raw in range.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            // A weight such as ":0.5" is dropped and the class counts whole.
            var token = raw.Split(':')[0].Trim();             // fréquence ignorée ici (classes pleines)
            if (token.Length == 0) continue;

            if (token.Contains('-'))
            {
                var bounds = token.Split('-');
                var ia = Of(bounds[0]);
                var ib = Of(bounds[1]);
                // bornes sous forme canonique
                var a = Names[ia];
                var b = Names[ib];
                var i0 = Math.Min(ia, ib);
                var i1 = Math.Max(ia, ib);
                // A pair range is a contiguous index span: "22-55" gives 22, 33, 44, 55.
                if (IsPair(ia) && IsPair(ib))
                    for (var j = i0; j <= i1; j++) result.Add(j);
                else if (a[0] == b[0])
                {
                    // suited ou offsuit, même rang haut : on itère sur le rang bas
                    var loRank = Math.Min(Ranks.IndexOf(a[1]), Ranks.IndexOf(b[1]));
                    // With the same high rank, the low rank is walked using the first bound's
                    // suffix. "A2s-A5s" gives A2s, A3s, A4s, A5s.
                    var hiRank = Math.Max(Ranks.IndexOf(a[1]), Ranks.IndexOf(b[1]));
                    for (var lr = loRank; lr <= hiRank; lr++)
                        result.Add(Of($"{a[0]}{Ranks[lr]}{a[2]}"));
                }
                else
                {
                    // même écart entre les rangs (connecteurs)
                    var gap = Ranks.IndexOf(a[0]) - Ranks.IndexOf(a[1]);
                    // Keeps the first bound's rank gap while walking the high rank. "T9s-54s" has
                    // gap 1 and gives 54s, 65s … T9s.
                    var loHigh = Math.Min(Ranks.IndexOf(a[0]), Ranks.IndexOf(b[0]));
                    var hiHigh = Math.Max(Ranks.IndexOf(a[0]), Ranks.IndexOf(b[0]));
                    for (var hr = loHigh; hr <= hiHigh; hr++)
                        result.Add(Of($"{Ranks[hr]}{Ranks[hr - gap]}{a[2]}"));
                }
                continue;
            }

            // « 22+ » : paires vers le haut ; « ATs+ » : kicker vers le haut
            var plus = token.EndsWith('+');
            var core = plus ? token[..^1] : token;
            var i = Of(core);
            if (!plus) { result.Add(i); continue; }

            var name = Names[i];
            if (IsPair(i))
            {
                // "TT+" gives TT through AA; "22+" gives all 13 pairs.
                for (var k = i; k < 13; k++) result.Add(k);     // 22+ → jusqu'à AA
            }
            else
            {
                // « AJo+ » → AJo, AQo, AKo ; « K5s+ » → K5s … KQs. Le joker remonte le kicker.
                var hi = Ranks.IndexOf(name[0]);
                var lo = Ranks.IndexOf(name[1]);
                // The kicker rises to one below the high card: "ATs+" gives ATs, AJs, AQs, AKs.
                for (var lr = lo; lr < hi; lr++) result.Add(Of($"{name[0]}{Ranks[lr]}{name[2]}"));
            }
        }
        // The set merges classes named by several tokens.
        return result;
    }

    /// <summary>Pourcentage du jeu (1326) représenté par un ensemble de classes.</summary>
    public static double Percent(IEnumerable<int> classes) => classes.Sum(Combos) / (double)TotalCombos;

    /// <summary>Cartes « représentatives » d'une classe pour test de carte bloquante.</summary>
    public static (Card, Card) SampleCards(int index, Random rng)
    {
        var name = Names[index];
        var high = Ranks.IndexOf(name[0]);
        var low = Ranks.IndexOf(name[1]);
        // Suits are random. Pairs and offsuit classes redraw until the second suit differs, while
        // suited classes reuse the first suit.
        var s1 = rng.Next(4);
        int s2;
        if (IsPair(index))
            do s2 = rng.Next(4); while (s2 == s1);
        else if (IsSuited(index)) s2 = s1;
        else
            do s2 = rng.Next(4); while (s2 == s1);
        return (new Card(high, s1), new Card(low, s2));
    }
}
