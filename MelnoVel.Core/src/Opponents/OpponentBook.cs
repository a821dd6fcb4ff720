using MelnoVel.Core.Hands;

namespace MelnoVel.Core.Opponents;

/// <summary>
/// Construit la base de données d'adversaires à partir d'un historique de mains, en agrégeant
/// les statistiques de chaque joueur observé (hors héros). Seuls les joueurs ayant au moins
/// <c>minHands</c> mains sont retenus, triés par nombre de mains décroissant.
/// </summary>
public static class OpponentBook
{
    public static List<OpponentEntry> Build(IEnumerable<ParsedHand> hands, int minHands = 15)
    {
        // The comparer is ordinal, so names that differ only in case become separate opponents.
        var players = new Dictionary<string, OpponentStats>(StringComparer.Ordinal);

        foreach (var h in hands)
        {
            var obsActions = OpponentStats.FromHistory(h);

            var foldedSeats = obsActions.Where(a => a.Kind == ObservedKind.Fold).Select(a => a.Player).ToHashSet();

            // Joueurs ayant replié préflop.
            var foldedPreflop = obsActions.Where(a => a.Street == 0 && a.Kind == ObservedKind.Fold)
                                          .Select(a => a.Player)
                                          .ToHashSet();

            var flopDealt = h.Board.Count >= 3;

            // La main compte comme allée au showdown si au moins deux joueurs restent en lice avec un flop
            // distribué, ou si au moins deux mains ont été montrées.
            var activeAtShowdown = h.Seats.Count(x => !foldedSeats.Contains(x.Name)) >= 2;
            // Since && binds tighter than ||, two shown hands count as a showdown even when no
            // flop was dealt.
            bool showdown = flopDealt && activeAtShowdown || h.Shown.Count >= 2;

            foreach (var seat in h.Seats)
            {
                if (seat.Name == h.Hero)
                    continue;

                // A seated player with no action in either list is skipped, so they get no entry
                // and no hand is counted.
                bool acted = obsActions.Any(a => a.Player == seat.Name) ||
                           h.Actions.Any(a => a.Player == seat.Name);

                if (!acted)
                    continue;

                if (!players.TryGetValue(seat.Name, out var stats))
                    players[seat.Name] = stats = new OpponentStats();

                // Le flop a été distribué et le joueur n'a pas replié préflop.
                bool sawFlop = flopDealt && !foldedPreflop.Contains(seat.Name);

                // The showdown flag also requires that the player never folded on any street, not
                // just preflop.
                OpponentStats.Record(obsActions, seat.Name, sawFlop, sawFlop && showdown && !foldedSeats.Contains(seat.Name), stats);
            }
        }

        // The minHands threshold applies after every hand is aggregated, so players seen less
        // often are dropped entirely.
        return
            players.Where(kv => kv.Value.Hands >= minHands)
                   .Select(kv => new OpponentEntry(kv.Key, kv.Value, Profiles.Classify(kv.Value)))
                   .OrderByDescending(e => e.Stats.Hands)
                   .ToList();
    }
}
