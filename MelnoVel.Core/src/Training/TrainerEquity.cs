using MelnoVel.Core.Contracts;
using MelnoVel.Core.Engine;
using MelnoVel.Core.Models;

namespace MelnoVel.Core.Training;

/// <summary>
/// Trainer-facing equity estimates against opposing ranges, by delegating to the evaluator
/// engine's Monte Carlo.
/// <para>
/// If the engine throws a <see cref="PokerEngineException"/>, the estimate is repeated with every
/// opponent holding a random hand.
/// </para>
/// </summary>
public sealed class TrainerEquity
{
    private readonly IPokerEngine _engine;
    private readonly Random _rng;

    public TrainerEquity(IPokerEngine engine)
    {
        _engine = engine;
        _rng = new Random();
    }

    /// <summary>
    /// Hero's equity (0..1) against up to nine opposing range descriptors; 1 when there are none.
    /// </summary>
    public double Equity(IReadOnlyList<Card> hole, IReadOnlyList<Card> board, IReadOnlyList<string> opponents, int iterations)
    {
        // With no opponents the engine is never called and hero is treated as a certain winner.
        if (opponents.Count == 0) { return 1d; }
        var players = new List<string> { string.Concat(hole.Select(c => c.ToString())) };
        // Hero is always entry 0, so at most ten players reach the engine and index 0 is read back
        // below.
        players.AddRange(opponents.Take(9));
        try
        {
            var result = _engine.CalculateEquity(new EquityRequest
            {
                Players = players,
                Board = Card.Format(board),
                Iterations = (ulong)iterations,
                Seed = (ulong)_rng.NextInt64(1, long.MaxValue),
            });
            return result.Players[0].Equity;
        }
        catch (PokerEngineException)
        {
            // Fall back to a random hand for each opponent.
            var fallbacks = new List<string> { players[0] };
            // Keeps the same opponent count as the first attempt, capped at nine.
            fallbacks.AddRange(Enumerable.Repeat("random", Math.Min(opponents.Count, 9)));
            var result = _engine.CalculateEquity(new EquityRequest
            {
                Players = fallbacks,
                Board = Card.Format(board),
                Iterations = (ulong)iterations,
            });
            return result.Players[0].Equity;
        }
    }
}
