/*
 * Maps each occupied seat to a preflop position name. Seats are taken in ascending order starting
 * at the button and wrapping around: button, then the blinds, then the remaining seats named from
 * UTG to CO. No dealer seat, or fewer than two seats, gives an empty map.
 */
namespace MelnoVel.Core.Hands;

/// <summary>Vergibt Preflop-Positionen nach dem Dealer-Button.</summary>
public static class Positions
{
    public static Dictionary<int, string> Assign(IReadOnlyList<int> seats, int? dealerSeat)
    {
        var result = new Dictionary<int, string>();
        if (dealerSeat is null || seats.Count < 2) return result;
        var ordered = seats.OrderBy(s => s).ToList();
        // The button is the first seat at or above dealerSeat, wrapping to the lowest seat if none
        // is; for seats 1, 3, 5, 8 and dealer 6 the order becomes 8, 1, 3, 5.
        var pivot = ordered.FindIndex(s => s >= dealerSeat.Value);
        if (pivot < 0) pivot = 0;
        var after = ordered.Skip(pivot).Concat(ordered.Take(pivot)).ToList();

        // Heads-up, the button and BB are the only labels, and no seat is named SB.
        if (after.Count == 2)
        {
            result[after[0]] = "BTN";
            result[after[1]] = "BB";
            return result;
        }
        result[after[0]] = "BTN";
        result[after[1]] = "SB";
        result[after[2]] = "BB";
        var rest = after.Skip(3).ToList();
        var names = rest.Count switch
        {
            0 => Array.Empty<string>(),
            1 => new[] { "UTG" },
            2 => new[] { "UTG", "CO" },
            3 => new[] { "UTG", "HJ", "CO" },
            4 => new[] { "UTG", "LJ", "HJ", "CO" },
            5 => new[] { "UTG", "UTG+1", "LJ", "HJ", "CO" },
            6 => new[] { "UTG", "UTG+1", "UTG+2", "LJ", "HJ", "CO" },
            _ => new[] { "UTG", "UTG+1", "UTG+2", "MP", "LJ", "HJ", "CO" },
        };
        // With more than seven remaining seats, those beyond the seventh get no name.
        for (int i = 0; i < rest.Count && i < names.Length; i++) result[rest[i]] = names[i];
        return result;
    }
}
