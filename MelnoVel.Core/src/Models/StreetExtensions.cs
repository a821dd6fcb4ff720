/*
 * Maps a board card count to its street and renders a street as an upper-case code.
 */
namespace MelnoVel.Core.Models;

public static class StreetExtensions
{
    /// <summary>
    /// Only counts 0, 3, 4 and 5 are valid; any other, such as 2, throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static Street FromBoardCount(int count) => count switch
    {
        0 => Street.Preflop,
        3 => Street.Flop,
        4 => Street.Turn,
        5 => Street.River,
        _ => throw new ArgumentOutOfRangeException(nameof(count), $"Nombre de cartes de board invalide : {count}")
    };

    public static string ToCode(this Street s) => s.ToString().ToUpperInvariant();
}
