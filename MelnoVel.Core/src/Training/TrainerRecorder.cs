/*
 * Opens a repository session and a TRAINER table on construction, then saves each finished trainer
 * hand as a hand row with its players, seen cards, actions, and final street and pot; End closes
 * the session. Repository player ids are cached per TrainerPlayer, so each player is looked up at
 * most once per recorder. RecordHand reads final stacks, winners and the hand log, so it must run
 * after the hand is over.
 */
namespace MelnoVel.Core.Training;

using MelnoVel.Core.Data;
using MelnoVel.Core.Models;

/// <summary>
/// Enregistre une session d'entraînement dans le schéma universel : chaque main devient un hand_history
/// exploitable par l'analyseur (observations VPIP/PFR/AF…), simulateur CFR, entraînement, dashboard.
/// Le héros est réel ; les autres sont des pseudonymes de bots persistants.
/// </summary>
public sealed class TrainerRecorder
{
    public const long TrainerPlatformId = 2;
    private readonly PokerRepository _repo;
    private readonly long _tableId;
    private readonly Dictionary<TrainerPlayer, long> _ids = new();

    public TrainerRecorder(PokerRepository repo, string title)
    {
        _repo = repo;
        // The session and table are created as soon as the recorder exists, so every hand saved by
        // this instance shares them.
        SessionId = repo.StartSession(TrainerPlatformId);
        _tableId = repo.AddTable(SessionId, "TRAINER", title);
    }

    public long SessionId { get; }
    public long? LastHandId { get; private set; }

    private long PlayerId(TrainerPlayer p)
    {
        if (_ids.TryGetValue(p, out var id)) return id;
        // The hero always maps to one fixed key, while a bot's key is its lowercased name, so the
        // same bot name reuses one player row.
        id = p.IsHero
            ? _repo.GetOrCreatePlayer(TrainerPlatformId, "__hero__", "Vous")
            : _repo.GetOrCreatePlayer(TrainerPlatformId, p.Name.ToLowerInvariant(), p.Name);
        _ids[p] = id;
        return id;
    }

    /// <summary>Persiste une main terminée (comptes de gains/pertes issus du résultat).</summary>
    public void RecordHand(TrainerGame game, DateTimeOffset startedAt)
    {
        var handRow = _repo.CreateHand(_tableId, $"TRAINER-{game.HandNumber:D4}", startedAt);
        var positions = MelnoVel.Core.Hands.Positions.Assign(
            game.AliveAtHandStart.Select(i => game.Players[i].Seat).ToList(),
            game.Players[game.DealerIndex].Seat);

        foreach (var i in game.AliveAtHandStart)
        {
            var p = game.Players[i];
            var won = game.LastWinners.Where(w => w.Player == p).Sum(w => w.Amount);
            // Example: final stack 1700 after winning 400 with 200 put in gives 1700 - 400 + 200 =
            // 1500.
            var startStack = p.Stack - won + p.Contributed;   // stack terminal - gains + mise ⇒ stack de début
            _repo.AddHandPlayer(handRow, PlayerId(p), p.Seat, positions.GetValueOrDefault(p.Seat),
                startingStack: startStack);
            if (p.IsHero)
                foreach (var c in p.Cards)
                    _repo.AddCardObservation(handRow, PlayerId(p), c, CardZone.Hero);
            else if (p.ShowCards && p.Cards.Count == 2)
                foreach (var c in p.Cards)
                    _repo.AddCardObservation(handRow, PlayerId(p), c, CardZone.Showdown);
        }
        foreach (var c in game.Board)
            _repo.AddCardObservation(handRow, null, c, CardZone.Board);

        // The pre-increment numbers the first kept action 1; skipped antes use no number.
        var seq = 0;
        foreach (var a in game.HandLog)
        {
            if (a.Action == TrainerAction.PostAnte) continue;
            // AllIn is stored as RAISE; other actions use their enum name in upper case.
            var kind = a.Action switch
            {
                TrainerAction.PostSmallBlind => "POST_SB",
                TrainerAction.PostBigBlind => "POST_BB",
                TrainerAction.AllIn => "RAISE",
                _ => a.Action.ToString().ToUpperInvariant(),
            };
            // A zero amount, such as a check or fold, is stored as null.
            _repo.AddAction(handRow, PlayerId(a.Player), a.Street, kind,
                a.Amount == 0 ? null : a.Amount, ++seq);
        }

        // A winner with a non-empty hand text means showdown; otherwise the board size gives the
        // street, e.g. 4 cards gives Turn.
        var ended = game.LastWinners.Any(w => w.Hand != "")
            ? Street.Showdown
            : game.Board.Count switch { 0 => Street.Preflop, 3 => Street.Flop, 4 => Street.Turn, _ => Street.River };
        _repo.UpdateHand(handRow, ended, game.LastWinners.Sum(w => w.Amount), 1,
            DateTimeOffset.Now);
        LastHandId = handRow;
    }

    public void End() => _repo.EndSession(SessionId);
}
