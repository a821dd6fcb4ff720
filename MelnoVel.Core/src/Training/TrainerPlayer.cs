using MelnoVel.Core.Models;

namespace MelnoVel.Core.Training;

/// <summary>
/// One seat at a demo table — either the human or a bot with its current table style. Stacks are in chips.
/// </summary>
public sealed class TrainerPlayer
{
    public required int Seat { get; init; }            // seat number, 1 … playerCount
    public required string Name { get; init; }
    public bool IsHero { get; init; }
    public string? Key { get; init; }                  // client seat key, null otherwise
    /// <summary>
    /// A seat is a bot exactly when Style is set, whatever IsHero says.
    /// </summary>
    public bool IsBot => Style is not null;
    public BotStyle? Style { get; init; }

    public int Stack { get; internal set; }            // chips behind — playable money
    public int StreetBet { get; internal set; }        // chips wagered in the current street round
    public int Contributed { get; internal set; }      // chips wagered this hand (all streets, incl. antes)
    public bool Folded { get; internal set; }
    public bool Eliminated { get; internal set; }      // hand not dealt
    public int? FinishPosition { get; internal set; }  // players remaining when this one busted (null while playing)
    public bool ShowCards { get; internal set; }       // cards shown face-up
    public List<Card> Cards { get; } = [];
    public string LastAction { get; internal set; } = ""; // shown under this player's stack until they act again

    /// <summary>
    /// Contributed &gt; 0 keeps a seat that starts a hand with no chips from counting as all-in.
    /// </summary>
    public bool AllIn => Stack == 0 && !Folded && !Eliminated && Contributed > 0;
    public bool InHand => !Folded && !Eliminated;
    /// <summary>
    /// All-in players stay InHand but can no longer act.
    /// </summary>
    public bool CanAct => InHand && Stack > 0;
}
