using MelnoVel.Core.Models;

namespace MelnoVel.Core.Training;

/// <summary>Texture du board pour le rapport : sèche ou humide.</summary>
public sealed record BoardTexture(string Label, bool Paired, bool Monotone, bool TwoTone, bool Connected)
{
    public bool Dry => !Connected && !Monotone && !TwoTone;
    /// <summary>
    /// A board can be neither dry nor wet, for example two-tone but not connected.
    /// </summary>
    public bool Wet => Monotone || (Connected && TwoTone);
}

/// <summary>
/// Lecture de la main : catégorie réelle + tirages IMPLICITES (la force n'en dépend pas) et la
/// nuance « tirage gros/moyen » avant la river.
/// </summary>
public sealed record HandRead(
    int Tier, string Made, int Outs, bool FlushDraw, bool NutFlushDraw,
    bool OpenEnded, bool Gutshot, bool Overcards)
{
    /// <summary>Tirage gros : 8 outs et plus.</summary>
    public bool StrongDraw => Outs >= 8;
    public string Draws => string.Join(" + ", new[] {
        FlushDraw ? (NutFlushDraw ? "tirage couleur max" : "tirage couleur") : null,
        OpenEnded ? "tirage quinte par les deux bouts" : Gutshot ? "tirage quinte ventral" : null,
        Overcards && Tier == 0 ? "deux overcards" : null
    }.Where(x => x != null));
}

/// <summary>
/// Lecture de la main et de la texture du board, sur des cartes réelles. On nomme la force
/// réelle dès qu'elle est définie ; les tirages sont implicites (outs) et ne comptent qu'avant
/// la river.
/// </summary>
public static class HandReading
{
    static readonly string[] RankNames = { "2", "3", "4", "5", "6", "7", "8", "9", "10", "valet", "dame", "roi", "as" };

    /// <summary>
    /// Catégorie sur 5 cartes+ (8 = quinte-couleur … 0 = hauteur) : regroupements des rangs et
    /// tests de quinte par pivot (chaque fenêtre sur 5 rangs, l’as compté deux fois).
    /// </summary>
    public static int Category(IReadOnlyList<Card> cards)
    {
        var counts = cards.GroupBy(c => c.Rank).Select(g => g.Count()).OrderByDescending(n => n).ToList();
        var flushSuit = cards.GroupBy(c => c.Suit).FirstOrDefault(g => g.Count() >= 5);
        if (flushSuit != null && HasStraight(flushSuit.Select(c => c.Rank))) return 8;
        if (counts[0] == 4) return 7;
        // A second group of 2 or more means two trips also count as a full house.
        if (counts[0] == 3 && counts.Count > 1 && counts[1] >= 2) return 6;
        if (flushSuit != null) return 5;
        if (HasStraight(cards.Select(c => c.Rank))) return 4;
        if (counts[0] == 3) return 3;
        if (counts[0] == 2 && counts.Count > 1 && counts[1] == 2) return 2;
        return counts[0] == 2 ? 1 : 0;
    }

    public static bool HasStraight(IEnumerable<int> ranks)
    {
        var set = ranks.ToHashSet();
        // The ace is also counted as rank -1, so the wheel A-2-3-4-5 is found when high reaches 3
        // (window -1..3).
        if (set.Contains(12)) set.Add(-1);
        for (int high = 12; high >= 3; high--)
            if (Enumerable.Range(high - 4, 5).All(set.Contains)) return true;
        return false;
    }

    /// <summary>Texture du board : monocolore/bicolore, appariement, connexité des rangs.</summary>
    public static BoardTexture Texture(IReadOnlyList<Card> board)
    {
        if (board.Count < 3) return new BoardTexture("préflop", false, false, false, false);
        var paired = board.GroupBy(c => c.Rank).Any(g => g.Count() >= 2);
        var maxSuit = board.GroupBy(c => c.Suit).Max(g => g.Count());
        bool monotone = maxSuit >= 3, twoTone = maxSuit == 2;
        // Connexité : au moins 3 rangs distincts tenant dans 5 consécutifs (as bas compté).
        var ranks = board.Select(c => c.Rank).Distinct().ToList();
        if (ranks.Contains(12)) ranks.Add(-1);
        // For K-Q-9 (11, 10, 7), the window 7..11 holds three ranks, so the board is connected.
        bool connected = ranks.Any(lo => ranks.Count(r => r >= lo && r <= lo + 4) >= 3);
        string label = monotone ? "monocolore"
            : connected && twoTone ? "très coordonné"
            : connected ? "connecté"
            : twoTone ? "deux couleurs"
            : paired ? "apparié et sec" : "sec";
        return new BoardTexture(label, paired, monotone, twoTone, connected);
    }

    /// <summary>
    /// Lit la main : catégorie réelle des 5+ cartes (set distingué du brelan avec une paire au
    /// board, paires notées relativement au board), puis tirages implicites avant la river.
    /// </summary>
    public static HandRead Read(IReadOnlyList<Card> hole, IReadOnlyList<Card> board)
    {
        if (board.Count < 3 || hole.Count != 2) return new HandRead(0, "", 0, false, false, false, false, false);
        var all = hole.Concat(board).ToList();
        int cat = Category(all);
        // The board is categorised only on the river. -1 otherwise lets any straight or better
        // pass the comparison.
        int boardCat = board.Count >= 5 ? Category(board) : -1;
        var boardRanks = board.Select(c => c.Rank).OrderByDescending(r => r).ToList();
        int top = boardRanks[0];
        var distinct = boardRanks.Distinct().ToList();
        int second = distinct.Count > 1 ? distinct[1] : -1;
        int tier; string made;
        // A made hand of straight or better is named only if it beats what the board shows by
        // itself.
        if (cat >= 4 && cat > boardCat && Used(hole, board, cat))
        {
            tier = 7;
            made = cat switch { 4 => "quinte", 5 => "couleur", 6 => "full", 7 => "carré", _ => "quinte flush" };
        }
        else
        {
            bool pocket = hole[0].Rank == hole[1].Rank;
            var paired = hole.Where(h => board.Any(b => b.Rank == h.Rank)).Select(h => h.Rank).Distinct().ToList();
            if (pocket && board.Any(b => b.Rank == hole[0].Rank))
            {
                tier = 6; made = "brelan de " + RankNames[hole[0].Rank] + " (set)";
            }
            else if (!pocket && paired.Count == 1 && board.Count(b => b.Rank == paired[0]) >= 2)
            {
                tier = 5; made = "brelan de " + RankNames[paired[0]];
            }
            else if (paired.Count == 2)
            {
                tier = 5; made = "deux paires";
            }
            else if (pocket)
            {
                int p = hole[0].Rank;
                if (p > top) { tier = 4; made = "paire de " + RankNames[p] + " supérieure au board"; }
                else if (p > second) { tier = 2; made = "paire de " + RankNames[p] + " moyenne"; }
                else { tier = 1; made = "petite paire de " + RankNames[p]; }
            }
            else if (paired.Count == 1)
            {
                int r = paired[0];
                int kicker = hole.First(h => h.Rank != r).Rank;
                // A kicker of 8 or more is a ten or higher.
                if (r == top) { tier = kicker >= 8 ? 4 : 3; made = "top paire (" + RankNames[r] + ")" + (kicker >= 8 ? ", bon kicker" : ", kicker faible"); }
                else if (r == second) { tier = 2; made = "paire moyenne (" + RankNames[r] + ")"; }
                else { tier = 1; made = "petite paire (" + RankNames[r] + ")"; }
            }
            else { tier = 0; made = "hauteur " + RankNames[Math.Max(hole[0].Rank, hole[1].Rank)]; }
        }
        bool fd = false, nut = false, oesd = false, gs = false;
        int outs = 0;
        // Overcards need both hole cards above the top board card, with no pair, before the river.
        bool ovs = tier == 0 && board.Count < 5 && hole.All(h => h.Rank > top);
        if (board.Count < 5 && tier < 7)
        {
            // This needs exactly four cards of one suit, at least one of them a hole card.
            var suit = all.GroupBy(c => c.Suit).FirstOrDefault(g => g.Count() == 4 && hole.Any(h => h.Suit == g.Key));
            if (suit != null) { fd = true; nut = hole.Any(h => h.Suit == suit.Key && h.Rank == 12); outs += 9; }
            var ranks = all.Select(c => c.Rank).ToHashSet();
            if (!HasStraight(ranks))
            {
                int straightOuts = Enumerable.Range(0, 13).Count(r => !ranks.Contains(r)
                    && HasStraight(ranks.Append(r)) && !HasStraight(board.Select(b => b.Rank).Append(r)));
                // Two or more completing ranks count as open-ended. With a flush draw, 6 and 3 are
                // used instead of 8 and 4 so that straight cards of the draw's suit are not
                // counted twice (9 + 6 = 15).
                if (straightOuts >= 2) { oesd = true; outs += fd ? 6 : 8; }
                else if (straightOuts == 1) { gs = true; outs += fd ? 3 : 4; }
            }
            // The 3 overcard outs are added only when there is no other draw.
            if (ovs && !fd && !oesd && !gs) outs += 3;
        }
        return new HandRead(tier, made, outs, fd, nut, oesd, gs, ovs);
    }

    /// <summary>
    /// Before the river this is always true. On the river, either one hole card with the board
    /// reaches the category, or the full hand ranks above the board alone.
    /// </summary>
    static bool Used(IReadOnlyList<Card> hole, IReadOnlyList<Card> board, int cat) =>
        board.Count < 5
        || hole.Any(h => Category(board.Append(h).ToList()) >= cat)
        || Category(hole.Concat(board).ToList()) > Category(board);
}
