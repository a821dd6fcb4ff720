using MelnoVel.Core.Training;

namespace MelnoVel.Core.Opponents;

/// <summary>
/// Le tracker d'adversaires : les statistiques d'un joueur se cumulent sur toutes
/// les mains qu'il joue &#224; la table.
/// </summary>
public sealed class OpponentTracker
{
    /// <summary>
    /// Keyed by player instance and never cleared, so the totals span the whole session.
    /// </summary>
    private readonly Dictionary<TrainerPlayer, OpponentStats> _stats = [];

    /// <summary>
    /// Les statistiques cumul&#233;es pour ce joueur, cr&#233;&#233;es &#224; la demande.
    /// </summary>
    public OpponentStats For(TrainerPlayer p) =>
        _stats.TryGetValue(p, out var s) ? s : _stats[p] = new OpponentStats();

    /// <summary>La lecture du moment pour ce joueur.</summary>
    public OpponentRead Read(TrainerPlayer p) => Profiles.Classify(For(p));

    /// <summary>
    /// &#192; appeler <b>une fois par main termin&#233;e</b>. Convertit le journal de la main
    /// en <see cref="ObservedAction"/> et met &#224; jour les cumuls de chaque joueur
    /// pr&#233;sent au d&#233;but de la main.
    /// </summary>
    public void HandEnded(TrainerGame game)
    {
        var sawFlop = game.Board.Count >= 3;
        var showdown = game.LastWinners.Any(w => w.Hand != "");

        // The log is converted once and shared by every player in the loop.
        var observed = OpponentStats.FromTrainer(game.HandLog, game.Level.BigBlind);

        // Only players seated at the start of the hand are counted. Calling this twice for one
        // hand counts every action twice.
        foreach (var actorIdx in game.AliveAtHandStart)
        {
            var actor = game.Players[actorIdx];
            var foldedPreflop = game.HandLog.Any(a =>
                a.Player == actor && a.Street == Models.Street.Preflop && a.Action == TrainerAction.Fold);
            // A-t-il joué après le flop : il a agi sur une rue suivante ou il est
            // allé jusqu'à l'abattage sans passer avant le flop.
            var playedPostflop = sawFlop && !foldedPreflop &&
                (game.HandLog.Any(a => a.Player == actor && a.Street != Models.Street.Preflop) || showdown);

            // Showdown is credited only to a player who played after the flop and had not folded
            // by the end.
            OpponentStats.Record(observed, actor.Name, playedPostflop, playedPostflop && showdown && !actor.Folded, For(actor));
        }
    }
}
