using MelnoVel.Core.Models;

namespace MelnoVel.Core.Strategy;

/// <summary>
/// Enumerates the concrete suit-combos of a 169-class range that remain
/// after removing cards that are known dead — the hero's hole cards and,
/// on the flop, the board.
///
/// Deliberately uniform: every surviving combo counts equally, which means
/// a class like AXo contributes twice as many combos as a pocket pair once
/// suits are concrete. That is what "this range, vs this board" means.
/// </summary>
public static class ComboSet
{
    public static List<(Card A, Card B)> Of(IEnumerable<int> classes, IEnumerable<Card> dead)
    {
        var gone = dead.ToHashSet();
        var combos = new List<(Card, Card)>();

        // Sorting the classes makes combo order independent of input order; CBet seeds each
        // combo's equity run by its index.
        foreach (var cls in classes.OrderBy(c => c))
        {
            // 23456789TJQKA -> 0..12
            var name = HandClasses.Name(cls);
            int hi = "23456789TJQKA".IndexOf(name[0]);
            int lo = "23456789TJQKA".IndexOf(name[1]);

            for (int s = 0; s < 4; s++)
            for (int o = 0; o < 4; o++)
            {
                // Before dead cards are removed, each class keeps 6 suit pairs for a pair, 4 for
                // suited and 12 for offsuit.
                if (HandClasses.IsPair(cls) ? o <= s
                   : HandClasses.IsSuited(cls) ? o != s
                   : o == s) continue; // offsuit: different suits
                // Note: for a pair, only take suit pairs in the upper
                // triangle so we count each combo exactly once.

                var a = new Card(hi, s);
                var b = new Card(lo, o);
                // A combo sharing any card with the hero or board is dropped, so a class can
                // contribute fewer combos or none.
                if (gone.Contains(a) || gone.Contains(b)) continue;
                combos.Add((a, b));
            }
        }
        return combos;
    }

    /// <summary>The concrete combo as the engine's hand string: both
    /// cards' text, one after the other.</summary>
    public static string Code((Card A, Card B) c) => $"{c.A}{c.B}";
}
