using MelnoVel.Core.Models;

namespace MelnoVel.Core.Hands;

/// <summary>
/// Main jouée, telle qu'elle a été lue : en-tête (site, niveau, tournoi ou
/// cash game), sièges et tapis, cartes du hero et du tableau, actions dans
/// l'ordre du jeu, puis gains et mises retournées.
/// Raw : le texte d'origine de la main.
/// </summary>
public sealed class ParsedHand
{
    /// <summary>
    /// Combined with Site in Key, which also prefixes every Situation id built from this hand.
    /// </summary>
    public string HandId { get; init; } = "";
    public HandSite Site { get; init; }
    public string Game { get; init; } = "";          // Hold'em NL
    public DateTime PlayedAt { get; init; }
    public bool Tournament { get; init; }
    public string? TournamentId { get; init; }
    /// <summary>
    /// Empty for chips. Stakes trims the trailing space this leaves.
    /// </summary>
    public string Currency { get; init; } = "";      // € $ ou vide (Chips)
    public decimal SmallBlind { get; init; }
    public decimal BigBlind { get; init; }
    /// <summary>
    /// Settable, unlike the other header fields, so it can be filled in after construction. Stakes
    /// shows it only for tournaments, and PushFold converts it to BB.
    /// </summary>
    public decimal Ante { get; set; }

    public int MaxSeats { get; init; }
    public int ButtonSeat { get; init; }
    /// <summary>
    /// StackOf reads start-of-hand stacks from here and returns 0 for a name that is not seated.
    /// </summary>
    public List<HandSeat> Seats { get; } = [];
    public string? Hero { get; set; }
    /// <summary>
    /// The analyzer skips preflop grading unless there are exactly two cards.
    /// </summary>
    public List<Card> HeroCards { get; } = [];
    /// <summary>
    /// CallDecision takes only the first 3, 4 or 5 cards, according to the street being graded.
    /// </summary>
    public List<Card> Board { get; } = [];

    /// <summary>Toutes les actions, blinde comprise, dans l'ordre du jeu.</summary>
    public List<HandAction> Actions { get; } = [];
    /// <summary>Montant encaissé par joueur.</summary>
    public Dictionary<string, decimal> Collected { get; } = new();
    /// <summary>Surmise retournée par joueur : elle n'a pas nourri le pot.</summary>
    public Dictionary<string, decimal> Returned { get; } = new();
    public Dictionary<string, List<Card>> Shown { get; } = new();

    public string Raw { get; init; } = "";

    /// <summary>Clé stable : site et identifiant de la main.</summary>
    public string Key => $"{Site}:{HandId}";

    /// <summary>Investi par un joueur sur la main entière (surmises retournées déduites).</summary>
    public decimal Invested(string player)
        => Actions.Where(a => a.Player == player).Sum(a => a.Added) - Returned.GetValueOrDefault(player);

    /// <summary>Résultat net d'un joueur sur la main.</summary>
    public decimal Net(string player) => Collected.GetValueOrDefault(player) - Invested(player);

    /// <summary>Empilement d'un joueur en début de main.</summary>
    public decimal StackOf(string player) => Seats.FirstOrDefault(s => s.Name == player)?.Stack ?? 0;

    /// <summary>Niveau de jeu au format courant : « 0,5/1 € » ou « 100/200 ante 20 ».</summary>
    public string Stakes => Tournament
        ? $"{SmallBlind:0.##}/{BigBlind:0.##}" + (Ante > 0 ? $" ante {Ante:0.##}" : "")
        : $"{SmallBlind:0.##}/{BigBlind:0.##} {Currency}".Trim();
}

public sealed record HandSeat(int Seat, string Name, decimal Stack);

/// <summary>
/// Action d'un joueur sur une rue.
/// </summary>
public sealed record HandAction(HandStreet Street, string Player, HandActionKind Kind,
    decimal Added, decimal StreetTotal, bool AllIn)
{
    /// <summary>Action volontaire : ce que la main doit au joueur, pas ce que l'argent lui a fait.</summary>
    public bool Voluntary => Kind is not (HandActionKind.SmallBlind or HandActionKind.BigBlind or HandActionKind.Ante or HandActionKind.Overbet);
}
