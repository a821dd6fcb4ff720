namespace MelnoVel.Core.Training;

/// <summary>
/// Deliberately rough per-opponent range estimate, used only to drive the trainer's bots toward
/// opponent-modeled decisions.
/// </summary>
public static class RangeEstimator
{
    // Approximate top-N percent preflop ranges.
    public const string Top8 = "88+,AJs+,KQs,AQo+";
    public const string Top15 = "66+,A9s+,KTs+,QJs,AJo+,KQo";
    public const string Top30 = "22+,A2s+,K8s+,Q9s+,J9s+,T9s,98s,87s,A8o+,KTo+,QTo+,JTo";
    public const string Top50 = "22+,A2s+,K4s+,Q6s+,J7s+,T7s+,97s+,86s+,75s+,65s,54s,A2o+,K8o+,Q9o+,J9o+,T9o,98o";

    /// <summary>
    /// Crude range from the opponent's aggression this hand, widened for loose styles. Returns
    /// "random" when the opponent has neither limped nor shown aggression.
    /// </summary>
    public static string Estimate(TrainerGame game, TrainerPlayer p)
    {
        // Only this player's own actions in the current hand log are counted.
        var actions = game.HandLog.Where(a => a.Player == p).ToList();
        // Counts bets, raises and all-ins on every street; the preflop count excludes Bet.
        int raises = actions.Count(a => a.Action is TrainerAction.Raise or TrainerAction.Bet or TrainerAction.AllIn);
        int preflopRaises = actions.Count(a => a.Street == Models.Street.Preflop && a.Action is TrainerAction.Raise or TrainerAction.AllIn);
        bool limped = actions.Any(a => a.Street == Models.Street.Preflop && a.Action == TrainerAction.Call);
        double looseness = (p.Style ?? BotStyle.Regular).Looseness;

        // Tiers run from tightest to widest; a looseness above 0.6 moves the guess one tier wider.
        if (preflopRaises >= 2 || raises >= 3)
        {
            return looseness > 0.6 ? Top15 : Top8;
        }
        if (preflopRaises == 1 || raises >= 2)
        {
            return looseness > 0.6 ? Top30 : Top15;
        }
        // A limp or a single aggressive action gives the widest tier; passivity alone gives no
        // range.
        return limped || raises == 1
            ? (looseness > 0.6 ? Top50 : Top30)
            : "random";
    }
}
