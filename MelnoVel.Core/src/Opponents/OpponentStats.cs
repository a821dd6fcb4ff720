/*
 * Accumulates HUD counters for each opponent and turns them into rates and French display text.
 * FromTrainer or FromHistory first turn a hand's log into ObservedAction items without blinds or
 * antes. Record then folds that hand into a caller-owned OpponentStats for one player. Each rate
 * divides a count by its own denominator and is null while that denominator is zero, so display
 * text shows "–" instead of dividing by zero. Describe hides secondary stats until MinChances or
 * MinActions is reached.
 */
using MelnoVel.Core.Data;
using MelnoVel.Core.Hands;
using MelnoVel.Core.Models;
using MelnoVel.Core.Training;

namespace MelnoVel.Core.Opponents;

// Statistiques HUD par adversaire : VPIP, PFR, 3-bet, AF, WTSD, C-bet, passe face au c-bet.
// Les statistiques secondaires ne sont affichées qu'à partir d'un nombre minimal d'occasions.
public sealed class OpponentStats
{
    /// <summary>
    /// In Describe, 3-bet, WTSD and fold-to-c-bet appear only once their own chance count reaches
    /// this value.
    /// </summary>
    public const int MinChances = 5;
    /// <summary>
    /// AF appears in Describe only once postflop raises plus calls reach this total.
    /// </summary>
    public const int MinActions = 6;

    public int Hands { get; set; }
    public int Vpip { get; set; }    // a posé d'argent volontairement au préflop (blinds exclues)
    public int Pfr { get; set; }     // a relancé au préflop
    public int ThreeBetChances { get; set; }
    public int ThreeBets { get; set; }  // a 3-bet face à une relance seule
    public int Aggressive { get; set; } // mises + relances post-flop
    public int Calls { get; set; }      // paiements post-flop
    public int SawFlop { get; set; }
    public int Showdowns { get; set; }
    public int CBetChances { get; set; }
    public int CBets { get; set; }      // pari post-flop de l'agresseur préflop au premier tour
    public int FoldToCBetChances { get; set; }
    public int FoldsToCBet { get; set; }

    public double? VpipRate => Hands == 0 ? null : (double)Vpip / Hands;
    public double? PfrRate => Hands == 0 ? null : (double)Pfr / Hands;
    public double? ThreeBetRate => ThreeBetChances == 0 ? null : (double)ThreeBets / ThreeBetChances;
    /// <summary>
    /// With no calls the ratio is undefined, so the raise count is used and capped. 12 raises and 0
    /// calls gives 9.9, 3 raises and 0 calls gives 3.0, and 6 raises over 4 calls gives 1.5.
    /// </summary>
    public double? Af => Aggressive + Calls == 0 ? null : Calls == 0 ? Math.Min(9.9, Aggressive) : (double)Aggressive / Calls;
    public double? WtsdRate => SawFlop == 0 ? null : (double)Showdowns / SawFlop;
    public double? CBetRate => CBetChances == 0 ? null : (double)CBets / CBetChances;
    public double? FoldToCBetRate => FoldToCBetChances == 0 ? null : (double)FoldsToCBet / FoldToCBetChances;

    /// <summary>
    /// Every member is an int counter, so the shallow copy is independent of the source.
    /// </summary>
    public OpponentStats Clone() => (OpponentStats)MemberwiseClone();

    // Format court façon HUD : « 34/27/2,1 · 150 m. ».
    public string HudLine => Hands == 0 ? "aucune main" : $"{Pct(VpipRate)}/{Pct(PfrRate)}/{Num(Af)} · {Hands} m.";

    /// <summary>
    /// VPIP and PFR are always listed, and with full false only AF can be added. The plural "s" is
    /// added only when Hands exceeds one, so zero hands reads "0 main".
    /// </summary>
    public string Describe(bool full = true)
    {
        var parts = new List<string> { "VPIP " + Pct(VpipRate) + " %", "PFR " + Pct(PfrRate) + " %" };
        if (Af is not null && Aggressive + Calls >= MinActions) parts.Add("agression (AF) " + Num(Af));
        if (full && ThreeBetChances >= MinChances) parts.Add("3-bet " + Pct(ThreeBetRate) + " %");
        if (full && SawFlop >= MinChances) parts.Add("abattage (WTSD) " + Pct(WtsdRate) + " %");
        if (full && FoldToCBetChances >= MinChances) parts.Add("passe face au c-bet " + Pct(FoldToCBetRate) + " %");
        return $"{string.Join(" · ", parts)}, sur {Hands} main{(Hands > 1 ? "s" : "")}";
    }

    /// <summary>
    /// A rate of 0.27 becomes "27", and null becomes a dash.
    /// </summary>
    public static string Pct(double? v) => v is double d ? $"{d * 100:0}" : "–";
    /// <summary>
    /// The fr-FR culture uses a decimal comma, so 2.1 prints as "2,1".
    /// </summary>
    public static string Num(double? v) => v is double d ? d.ToString("0.0", Fr) : "–";
    private static readonly System.Globalization.CultureInfo Fr = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");

    // Comptabilise les actions décidées d'une main (blinds exclues).
    public static void Record(IReadOnlyList<ObservedAction> actions, string player, bool sawFlop, bool showdown, OpponentStats s)
    {
        // The hand is counted first, so every recorded hand raises the VPIP and PFR denominators
        // even when the player took no preflop action.
        s.Hands++;
        // Street 0 is treated as preflop. Below, 1 is the flop and anything above 0 is postflop.
        var preflopActs = actions.Where(a => a.Street == 0).ToList();
        int raisesSoFar = 0;
        bool vpip = false, pfr = false, threeBet = false, threeBetChance = false;
        string? aggressor = null;
        foreach (var a in preflopActs)
        {
            if (a.Player == player)
            {
                if (a.Kind is ObservedKind.Call or ObservedKind.Raise) vpip = true;
                if (a.Kind == ObservedKind.Raise) pfr = true;
                // raisesSoFar is read before this action's own raise is added, and only the
                // player's first action after exactly one raise opens a 3-bet chance. Example: A
                // raises, B reraises, A calls. For B, raisesSoFar is 1, so B gets a chance and a
                // 3-bet. A first acted at 0 and later at 2, so A gets no chance.
                if (raisesSoFar == 1 && !threeBetChance)
                {
                    threeBetChance = true;
                    threeBet = a.Kind == ObservedKind.Raise;
                }
            }
            if (a.Kind == ObservedKind.Raise)
            {
                raisesSoFar++;
                // The last preflop raiser becomes the aggressor used in the c-bet checks.
                aggressor = a.Player;
            }
        }
        // These flags are per hand, so several calls or raises in one hand still add only one.
        if (vpip) s.Vpip++;
        if (pfr) s.Pfr++;
        if (threeBetChance) { s.ThreeBetChances++; if (threeBet) s.ThreeBets++; }

        // Postflop counters and the c-bet logic apply only when the player saw the flop.
        if (!sawFlop) return;
        s.SawFlop++;
        if (showdown) s.Showdowns++;
        foreach (var a in actions.Where(x => x.Player == player && x.Street > 0))
        {
            // Any Raise kind counts as aggression, while checks and folds count toward neither
            // side.
            if (a.Kind == ObservedKind.Raise) s.Aggressive++;
            else if (a.Kind == ObservedKind.Call) s.Calls++;
        }
        var flop = actions.Where(a => a.Street == 1).ToList();
        if (aggressor == null || flop.Count == 0) return;
        // Both indexes are -1 when absent. The aggressor c-bets only when their first flop action
        // is also the first flop raise.
        int firstRaise = flop.FindIndex(a => a.Kind == ObservedKind.Raise);
        int aggressorFirst = flop.FindIndex(a => a.Player == aggressor);
        // The aggressor gets a chance only if they acted on the flop and nobody raised before
        // their first action. A raise ahead of them removes the chance.
        if (aggressor == player && aggressorFirst >= 0 && (firstRaise < 0 || firstRaise >= aggressorFirst))
        {
            s.CBetChances++;
            if (firstRaise == aggressorFirst) s.CBets++;
            return;
        }
        // Any other player gets a fold-to-c-bet chance only if the aggressor made the first flop
        // raise. The equality also fails when aggressorFirst is -1.
        if (aggressor != player && firstRaise >= 0 && firstRaise == aggressorFirst)
        {
            // Only the player's first action after the c-bet counts, and no chance is recorded if
            // the player never acts after it.
            var resp = flop.Skip(firstRaise + 1).FirstOrDefault(a => a.Player == player);
            if (resp != null)
            {
                s.FoldToCBetChances++;
                if (resp.Kind == ObservedKind.Fold) s.FoldsToCBet++;
            }
        }
    }

    // Reconstitue les actions observées depuis le journal de l'entraîneur (bot = vérité terrain).
    public static List<ObservedAction> FromTrainer(IReadOnlyList<LoggedAction> log, int bigBlind)
    {
        var actions = new List<ObservedAction>();
        // Preflop starts from the big blind amount, which the first all-in must exceed to count as
        // a raise.
        int currentBet = bigBlind;
        Street street = Street.Preflop;
        foreach (var entry in log)
        {
            // A new street resets the bet to match to 0.
            if (entry.Street != street) { street = entry.Street; currentBet = 0; }
            if (entry.Action == TrainerAction.PostAnte) continue;
            if (entry.Action is TrainerAction.PostSmallBlind or TrainerAction.PostBigBlind)
            {
                // Blind posts only raise the bet to beat and produce no observed action.
                currentBet = Math.Max(currentBet, entry.Amount);
                continue;
            }
            // An all-in is a Raise only when it exceeds the current bet. With a 100 big blind, an
            // all-in for 80 is a Call, while an all-in for 300 is a Raise that lifts the bet to
            // 300. Any other unlisted action maps to Raise.
            var kind = entry.Action switch
            {
                TrainerAction.Fold => ObservedKind.Fold,
                TrainerAction.Check => ObservedKind.Check,
                TrainerAction.Call => ObservedKind.Call,
                TrainerAction.AllIn => entry.Amount > currentBet ? ObservedKind.Raise : ObservedKind.Call,
                _ => ObservedKind.Raise,
            };
            // Calls leave the bet unchanged, so later all-ins are compared with the largest raise
            // or blind on the street.
            if (kind == ObservedKind.Raise) currentBet = Math.Max(currentBet, entry.Amount);
            actions.Add(new ObservedAction((int)entry.Street, entry.Player.Name, kind));
        }
        return actions;
    }

    // Actions observées depuis un historique de main saisi après coup.
    public static List<ObservedAction> FromHistory(ParsedHand h) =>
        h.Actions.Where(a => a.Kind is not (HandActionKind.Ante or HandActionKind.SmallBlind or HandActionKind.BigBlind))
         .Select(a => new ObservedAction((int)a.Street, a.Player,
             a.Kind switch { HandActionKind.Fold => ObservedKind.Fold, HandActionKind.Check => ObservedKind.Check,
                             HandActionKind.Call => ObservedKind.Call, _ => ObservedKind.Raise })).ToList();
}
