namespace MelnoVel.Account;

/// <summary>One row of the standings panel — a player's position, name and stack, and whether
/// they are out, the current user, or a bot.</summary>
public sealed record LiveStanding(int Position, string Name, int Stack, bool Eliminated, bool IsMe, bool IsBot);

/// <summary>The state of a live table: the hand and street, seats, board and pot, whose turn it is
/// and until when, the current user's legal actions, the winners and the reactions.</summary>
public sealed record LiveTableView(
    int TableNumber, int Tables, int HandNumber, string Street,
    IReadOnlyList<LiveSeat> Seats, IReadOnlyList<string> Board, int Pot,
    int? ActorSeat, DateTimeOffset? TurnDeadline,
    LiveLegal MyLegal, IReadOnlyList<LiveWinner> Winners, IReadOnlyList<LiveReaction> Reactions);

/// <summary>A player's overall stats.</summary>
public sealed record LiveStats(int Played, int Wins, int Podiums, int? BestPosition);
