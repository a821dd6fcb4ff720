using MelnoVel.Core.Models;

namespace MelnoVel.App.ViewModels;

/// <summary>Renderable card: rank + suit glyph + colour, with a red flag for the colour rule.</summary>
public sealed record CardChip(string Rank, string Suit, bool Red)
{
    public static CardChip From(Card c)
    {
        var s = c.ToString();                       // e.g. "Ah", "Td"
        // Only T is widened to "10"; other ranks keep their single character.
        string rank = s[0] == 'T' ? "10" : s[0].ToString();
        // Any suit letter other than d, c or h shows as spades.
        string suit = s[1] switch { 'd' => "♦", 'c' => "♣", 'h' => "♥", _ => "♠" };
        bool red = s[1] is 'd' or 'h';
        return new CardChip(rank, suit, red);
    }
}
