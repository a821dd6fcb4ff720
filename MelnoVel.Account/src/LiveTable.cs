/*
 * Immutable positional records that carry live table data: a reaction request, betting limits,
 * per-seat state, winners and timestamped reactions. They hold no logic and share no state.
 */
namespace MelnoVel.Account;

public sealed record LiveReactRequest(string Emoji);

public sealed record LiveLegal(
    bool CanCheck,
    int ToCall,
    int MinRaiseTo,
    int MaxRaiseTo,
    bool CanRaise,
    int Pot,
    int BigBlind);

/// <summary>
/// Record equality compares Cards by list reference, not by the cards it contains.
/// </summary>
public sealed record LiveSeat(
    int Seat,
    string Name,
    bool IsBot,
    bool IsMe,
    string AvatarKey,
    int Stack,
    int Bet,
    string LastAction,
    bool Folded,
    bool AllIn,
    bool Dealer,
    bool Away,
    IReadOnlyList<string> Cards,
    bool HasCards);

public sealed record LiveWinner(string Name, int Amount, string Hand);

public sealed record LiveReaction(int Seat, string Emoji, DateTimeOffset At);
