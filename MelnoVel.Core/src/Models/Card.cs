namespace MelnoVel.Core.Models;

/// <summary>
/// Une carte de poker. Représentation interne :
///   Rank = 0..12  (2 3 4 5 6 7 8 9 T J Q K A)
///   Suit = 0..3   (c d h s -> 0..3)
///   Index = Rank*4 + Suit  (0..51)
/// C'est un encodage compact stockable en tableau d'entiers. Pour la lecture humaine
/// on utilise la notation standard : 2c 3d ... Tc Jd Qh Ks Ah ("10" est aussi accepté en entrée).
/// </summary>
public readonly record struct Card(int Rank, int Suit)
{
    private const string Ranks = "23456789TJQKA";
    private const string Suits = "cdhs";

    /// <summary>
    /// Example: Ah is rank 12, suit 2, so its index is 12*4+2 = 50.
    /// </summary>
    public int Index => Rank * 4 + Suit;

    /// <summary>
    /// Rank must be 0..12 and Suit 0..3, or the string indexing throws.
    /// </summary>
    public override string ToString() => $"{Ranks[Rank]}{Suits[Suit]}";

    public static Card Parse(string code) =>
        TryParse(code, out var c) ? c : throw new FormatException($"Code de carte invalide : '{code}'");

    public static bool TryParse(string code, out Card card)
    {
        card = default;
        if (string.IsNullOrWhiteSpace(code)) return false;
        code = code.Trim();
        // Accepter "T" et "10" indifféremment.
        if (code.StartsWith("10")) code = "T" + code[2..];
        if (code.Length != 2) return false;

        // Rank is upper-cased and suit lower-cased, so "ah", "Ah" and "AH" all parse to the same
        // card.
        int rank = Ranks.IndexOf(char.ToUpperInvariant(code[0]));
        int suit = Suits.IndexOf(char.ToLowerInvariant(code[1]));
        if (rank < 0 || suit < 0) return false;

        card = new Card(rank, suit);
        return true;
    }

    /// <summary>
    /// Liste de cartes. Accepte : "Ah Ks", "AhKs", "AhKs,QdJc10s", "[\"10s\",\"As\"]".
    /// Les espaces, crochets, virgules et guillemets sont ignorés.
    /// </summary>
    public static IReadOnlyList<Card> ParseMany(string text)
    {
        var result = new List<Card>();
        if (string.IsNullOrWhiteSpace(text)) return result;

        // Nettoyage : on ne garde que les caractères "carte".
        string cleaned = new(text.Where(c => !char.IsWhiteSpace(c) && c != ',' && c != '[' && c != ']' && c != '"').ToArray());
        // Notation "10" -> transformée en "T" avant le découpage en paires.
        cleaned = cleaned.Replace("10", "T");

        if (cleaned.Length % 2 != 0)
            throw new FormatException($"Liste de cartes invalide : '{text}'");

        for (int i = 0; i < cleaned.Length; i += 2)
        {
            var c = Parse(cleaned.Substring(i, 2));
            // Record struct equality compares rank and suit, so a repeated card throws.
            if (result.Contains(c)) throw new FormatException($"Carte en double : {c}");
            result.Add(c);
        }
        return result;
    }

    /// <summary>Toutes les 52 cartes d'un jeu.</summary>
    public static IEnumerable<Card> FullDeck()
    {
        // Rank-major order means the n-th card yielded has Index n.
        for (int r = 0; r < 13; r++)
            for (int s = 0; s < 4; s++)
                yield return new Card(r, s);
    }

    /// <summary>Formate un ensemble de cartes en une chaîne "Ah Ks".</summary>
    public static string Format(IEnumerable<Card> cards) => string.Join(" ", cards);
    public static string Format(Card a, Card b) => Format([a, b]);
}
