using MelnoVel.Core.Academy;
using MelnoVel.Core.Models;
using MelnoVel.Core.Strategy;

namespace MelnoVel.Core.Hands;

/// <summary>
/// Fait passer une main réelle devant le moteur d'entraînement. Le joueur a
/// déjà pris les décisions importantes d'une main : on les reconstitue le plus
/// fidèlement possible, puis on les jauge contre les références du coach pour
/// ne garder que les instants qui valent la peine d'être revus.
///
/// Décisions reconstituées, celles dont la référence est solide : l'ouverture
/// préflop, la défense de grosse blinde, le push or fold et l'appel face à une
/// mise au postflop.
/// </summary>
public sealed class HandAnalyzer(StrategyService strategy)
{
    private const string ApproxNote = "Approximation : référence cash game 6 joueurs, 100 BB.";

    /// <summary>
    /// Rejoue les actions de la main dans l'ordre : statistiques du hero (mêmes définitions
    /// que OpponentStats) et décisions jugées au passage.
    /// </summary>
    public AnalyzedHand Analyze(ParsedHand h)
    {
        var hero = h.Hero!;
        // Bouton 0 : ligne de table absente, les positions restent inconnues (« ? »).
        var seatPos = Positions.Assign(h.Seats.Select(s => s.Seat).ToList(), h.ButtonSeat == 0 ? null : h.ButtonSeat);
        string PosOf(string name) => h.Seats.FirstOrDefault(s => s.Name == name) is { } seat && seatPos.TryGetValue(seat.Seat, out var p) ? p : "?";
        var pos = PosOf(hero);
        var players = h.Seats.Count;

        var decisions = new List<HandDecision>();
        var folded = new HashSet<string>();
        int raises = 0, callers = 0, aggressive = 0, passive = 0;
        bool vpip = false, pfr = false, threeBetChance = false, threeBet = false;
        HandAction? lastRaise = null, lastBet = null;
        HandStreet? heroFold = null;
        var street = HandStreet.Preflop;
        decimal pot = 0, heroIn = 0, heroStreet = 0;

        foreach (var a in h.Actions)
        {
            if (a.Street != street) { street = a.Street; lastBet = null; heroStreet = 0; }
            // Antes et blindes ne sont pas des décisions.
            if (a.Player == hero && a.Kind is not (HandActionKind.Ante or HandActionKind.SmallBlind or HandActionKind.BigBlind))
            {
                if (a.Street == HandStreet.Preflop)
                {
                    if (a.Kind is HandActionKind.Call or HandActionKind.Raise) vpip = true;
                    if (a.Kind == HandActionKind.Raise) pfr = true;
                    // Occasion de 3-bet : la première action face à exactement une relance.
                    if (raises == 1 && !threeBetChance) { threeBetChance = true; threeBet = a.Kind == HandActionKind.Raise; }
                    if (PreflopDecision(h, hero, pos, players, a, raises, callers, lastRaise, folded, PosOf) is { } d) decisions.Add(d);
                }
                else
                {
                    if (a.Kind is HandActionKind.Bet or HandActionKind.Raise) aggressive++;
                    else if (a.Kind == HandActionKind.Call) passive++;
                    // Payer ou passer face à une mise, seul contre un adversaire, quand plus rien ne
                    // suit : à la river, ou face à un tapis (le sien ou celui de l'adversaire).
                    var owed = lastBet is null ? 0 : lastBet.StreetTotal - heroStreet;
                    var left = h.StackOf(hero) - heroIn;
                    var toCall = Math.Min(owed, left);
                    if (a.Kind is HandActionKind.Call or HandActionKind.Fold && owed > 0 && h.HeroCards.Count == 2
                        && h.Seats.Count(s => s.Name != hero && !folded.Contains(s.Name)) == 1
                        && (a.Street == HandStreet.River || lastBet!.AllIn || toCall == left))
                        // Le pot compte la mise à payer, sans la part qu'on ne peut pas couvrir.
                        decisions.Add(CallDecision(h, a, (double)((pot - owed + toCall) / h.BigBlind), (double)(toCall / h.BigBlind)));
                }
                if (a.Kind == HandActionKind.Fold) heroFold = a.Street;
            }

            if (a.Kind == HandActionKind.Fold) folded.Add(a.Player);
            if (a.Kind is HandActionKind.Bet or HandActionKind.Raise) lastBet = a;
            if (a.Street == HandStreet.Preflop && a.Kind == HandActionKind.Raise) { raises++; lastRaise = a; }
            if (a.Street == HandStreet.Preflop && a.Kind == HandActionKind.Call) callers++;
            pot += a.Added;
            if (a.Player == hero)
            {
                heroIn += a.Added;
                if (a.Kind != HandActionKind.Ante) heroStreet = a.StreetTotal;
            }
        }

        // Comme OpponentBook : flop distribué sans avoir passé préflop ; abattage si le hero
        // n'a jamais passé et qu'il reste au moins deux joueurs, ou deux mains montrées.
        var sawFlop = h.Board.Count >= 3 && heroFold is not HandStreet.Preflop;
        var showdown = sawFlop && heroFold is null
                    && (h.Seats.Count(s => !folded.Contains(s.Name)) >= 2 || h.Shown.Count >= 2);
        return new AnalyzedHand(h.Key, h.Site, h.HandId, h.PlayedAt, h.Tournament, h.Stakes, hero,
            Card.Format(h.HeroCards), pos, players, (double)(h.Net(hero) / h.BigBlind), (double)(h.StackOf(hero) / h.BigBlind),
            vpip, pfr, threeBetChance, threeBet, sawFlop, showdown,
            showdown && h.Collected.GetValueOrDefault(hero) > 0, aggressive, passive, decisions);
    }

    // ---------- décisions préflop ----------

    /// <summary>
    /// Tapis effectif en BB : le plus petit entre le tapis du hero et le plus
    /// gros tapis des adversaires encore en lice.
    /// </summary>
    private static double EffectiveBb(ParsedHand h, string hero, IEnumerable<string> opponents)
        => (double)Math.Min(h.StackOf(hero), opponents.Select(h.StackOf).DefaultIfEmpty(h.StackOf(hero)).Max()) / (double)h.BigBlind;

    private HandDecision? PreflopDecision(ParsedHand h, string hero, string pos, int players,
        HandAction a, int raises, int callers, HandAction? lastRaise, HashSet<string> folded, Func<string, string> posOf)
    {
        // Opponents still in the hand: the hero and anyone in folded are excluded.
        var opponents = h.Seats.Select(s => s.Name).Where(n => n != hero && !folded.Contains(n)).ToList();
        // OpenSituation reads cards[0] and cards[1], so exactly two hole cards are required.
        if (h.HeroCards.Count != 2) return null;
        var bb = (double)h.BigBlind;
        // && binds before ||, so this is the small blind, or the button in a two-handed game.
        var headsUp = pos == "SB" || players == 2 && pos == "BTN";

        // 1. Personne n'est encore entré dans le coup avant le hero.
        if (raises == 0 && callers == 0 && pos != "BB")
        {
            // Petite blinde, personne n'a encore joué : c'est un tapis ou se coucher.
            if (headsUp && opponents.Count == 1)
            {
                var stackBb = EffectiveBb(h, hero, opponents);
                if (stackBb <= 25)
                {
                    // A raise counts as a push when it is all-in or puts in at least 60% of the
                    // starting stack. At 20 BB, a raise to 12 BB qualifies. A limp or a small
                    // raise is not graded.
                    string? pf = a.Kind == HandActionKind.Fold ? "fold"
                               : a.Kind == HandActionKind.Raise && (a.AllIn || a.StreetTotal >= 0.6m * h.StackOf(hero)) ? "push"
                               : null;
                    return pf is null ? null
                        : PushFold(h, sb: true, stackBb, h.HeroCards, pf, $"Petite blinde, tapis effectif {stackBb:0} BB, tout le monde a passé");
                }
            }

            // Ouverture sous 40 BB : aucune référence juste, on ne juge pas.
            var bbNow = EffectiveBb(h, hero, opponents);
            // A heads-up small blind deeper than 25 BB falls through to this check and is graded
            // as an open.
            if (bbNow < 40) return null;

            // Seats outside BTN, CO, HJ and SB are judged with the UTG chart. Heads-up, the button
            // uses the small blind chart. The null result is checked just below.
            var fromSeat = pos switch
            {
                "BTN" => players == 2 ? "SB" : pos, // heads-up : le bouton open en SB
                "CO" or "HJ" or "SB" => pos,
                "BB" or "?" => null!,
                _ => "UTG",
            };
            if (fromSeat is null) return null;
            var chosen = a.Kind switch
            {
                HandActionKind.Fold => "fold",
                HandActionKind.Call => "limp",
                HandActionKind.Raise => "raise",
                _ => "",
            };
            if (chosen == "") return null;
            var open = OpenSituation(h, fromSeat, h.HeroCards);
            // Exact only when 6-handed cash, 80 to 130 BB deep, and the seat was not remapped.
            // Anything else carries ApproxNote.
            var exact = players == 6 && !h.Tournament && bbNow is >= 80 and <= 130 && fromSeat == pos;
            return Grade(open, chosen, HandStreet.Preflop, $"Ouverture en {pos} ({players} joueurs, {bbNow:0} BB)",
                exact ? null : ApproxNote);
        }

        // 2. Défense de grosse blinde face à une ouverture.
        if (pos == "BB" && raises == 1 && callers == 0 && lastRaise is not null)
        {
            // Heads-up, the opener is always the small blind, whatever seat label it has.
            var villain = posOf(lastRaise.Player);
            if (players == 2) villain = "SB";
            var openerBb = (double)lastRaise.StreetTotal / bb;

            // Tapis or fold : au-delà de 25 BB, la référence ne s'applique plus.
            if (villain == "SB" && lastRaise.AllIn && opponents.Count == 1)
            {
                var vBb = EffectiveBb(h, hero, opponents);
                // Above 25 BB the push/fold charts no longer apply, so the spot is skipped.
                if (vBb > 25) return null;
                var pf = a.Kind switch { HandActionKind.Fold => "fold", HandActionKind.Call => "call", _ => null };
                return pf is null ? null
                    : PushFold(h, sb: false, vBb, h.HeroCards, pf, $"Grosse blinde, la petite blinde pousse {vBb:0} BB");
            }

            // Défense d'un open, référence à 100 BB.
            if (villain is not ("BTN" or "CO") || openerBb is < 2 or > 3.2 || EffectiveBb(h, hero, opponents) < 40 || opponents.Count != 1) return null;
            var chosen = a.Kind switch { HandActionKind.Fold => "fold", HandActionKind.Call => "call", HandActionKind.Raise => "3bet", _ => "" };
            if (chosen == "") return null;
            var situation = DefenseSituation(h, villain, h.HeroCards);
            // Exact only for an open between 2.2 and 2.8 BB, in 6-handed cash at 80 to 130 BB.
            var exact = players == 6 && !h.Tournament
                     && EffectiveBb(h, hero, opponents) is >= 80 and <= 130 && Math.Abs(openerBb - 2.5) <= 0.3;
            return Grade(situation, chosen, HandStreet.Preflop,
                $"Grosse blinde face à une ouverture {villain} à {openerBb:0.#} BB",
                exact ? null : ApproxNote + " Ouverture ramenée à 2,5 BB.");
        }

        return null;
    }

    private HandDecision Grade(Situation s, string chosen, HandStreet street, string spot, string? note)
    {
        var e = strategy.Grade(s, chosen);
        return new HandDecision(s.Skill, street, spot, chosen, e.Result.RecommendedOption, e.Verdict,
            e.Score, e.EvLossBb, e.Result.EvUnit, e.Result.Facts, e.Result.Limits, note);
    }

    /// <summary>
    /// Ouverture préflop, jugée sur la référence cash 6 joueurs 100 BB.
    /// La sévérité d'une erreur suit l'écart entre la position du joueur et la
    /// première position d'où la table ouvre la main : passer une main ouvrable
    /// depuis bien plus tôt compte plus que passer une main marginale, et un
    /// limp coûte moins en petite blinde qu'ailleurs.
    /// </summary>
    private static Situation OpenSituation(ParsedHand h, string pos, IReadOnlyList<Card> cards)
    {
        var cls = HandClasses.Of(cards[0], cards[1]);
        var order = Array.IndexOf(PreflopCharts.RfiOrder, pos);
        // Tightness is the earliest index in the RFI order whose raise range holds the hand, or 5
        // if no seat opens it. First throws if any seat's chart id is missing.
        var tightness = PreflopCharts.RfiOrder.Select((po, i) => (po, i))
            .Where(x => HandClasses.Expand(PreflopCharts.All.First(r => r.Id == "cash6-100bb-RFI-" + x.po).Ranges["raise"]).Contains(cls))
            .Select(x => x.i).DefaultIfEmpty(5).Min();
        var data = new Dictionary<string, string>();
        // If the hand opens from this seat or an earlier one, folding is the mistake, graded by
        // distance: same seat is negligible, one seat earlier is minor, further is major.
        // Otherwise raising is the mistake: one seat too loose is minor, more is major.
        if (tightness <= order)
            data["severity:fold"] = (tightness == order ? Verdict.Acceptable
                : tightness == order - 1 ? Verdict.MinorError : Verdict.MajorError).ToString();
        else
            data["severity:raise"] = (tightness == order + 1 ? Verdict.MinorError : Verdict.MajorError).ToString();
        // A limp always counts as an error: minor from the small blind, major elsewhere.
        data["severity:limp"] = (pos == "SB" ? Verdict.MinorError : Verdict.MajorError).ToString();
        return new Situation
        {
            Id = $"Hand|{h.Key}|open", Skill = SkillId.PreflopOpen, Format = PokerFormat.Cash, Difficulty = 3,
            Players = 6, HeroPosition = pos, HeroCards = [.. cards],
            PotBb = 1.5, StackBb = 100,
            Question = "Main réelle",
            Options = [new("fold", "Passer"), new("limp", "Limper"), new("raise", "Ouvrir")],
            Data = data,
        };
    }

    /// <summary>
    /// Défense de grosse blinde. La référence cash 100 BB ne couvre que
    /// l'ouverture à 2,5 BB : les tailles voisines y sont ramenées, ce que la
    /// note de la décision signale.
    /// </summary>
    private static Situation DefenseSituation(ParsedHand h, string villain, IReadOnlyList<Card> cards) => new()
    {
        Id = $"Hand|{h.Key}|bb", Skill = SkillId.BlindDefense, Format = PokerFormat.Cash, Difficulty = 3,
        Players = 6, HeroPosition = "BB", VillainPosition = villain, HeroCards = [.. cards],
        PotBb = 4, ToCallBb = 1.5, StackBb = 100,
        Question = "Main réelle",
        Options = [new("fold", "Passer"), new("call", "Suivre"), new("3bet", "Sur-relancer")],
        Data = new() { ["severity:call"] = Verdict.MinorError.ToString(), ["severity:3bet"] = Verdict.MinorError.ToString() },
    };

    // ---------- décisions push or fold ----------

    private HandDecision PushFold(ParsedHand h, bool sb, double effBb, IReadOnlyList<Card> cards, string chosen, string spot)
    {
        // Math.Round rounds halves to even, so 12.5 BB becomes depth 12. The value is then kept
        // within the 1 to 25 BB charts.
        var depth = (int)Math.Clamp(Math.Round(effBb), 1, 25);
        // Ante in BB, rounded to the nearest 0.025. An ante of 30 at a 400 big blind gives 0.075.
        // A zero big blind counts as no ante.
        var ante = h.BigBlind == 0 ? 0 : Math.Round((double)h.Ante / (double)h.BigBlind / 0.025) * 0.025;
        // Facing the push, the big blind adds the small blind's extra depth - 0.5 to the pot. At
        // depth 10 with no ante, the pot is 11 BB and 9 BB is left to call.
        var situation = new Situation
        {
            Id = $"Hand|{h.Key}|pf", Skill = SkillId.PushFold, Format = h.Tournament ? PokerFormat.Mtt : PokerFormat.Cash,
            Difficulty = 3, Players = 2, HeroPosition = sb ? "SB" : "BB", VillainPosition = sb ? "BB" : "SB",
            HeroCards = [.. cards], StackBb = depth, AnteBb = ante,
            PotBb = 1.5 + 2 * ante + (sb ? 0 : depth - 0.5),
            ToCallBb = sb ? 0 : depth - 1,
            Question = "Main réelle",
            Options = sb ? [new("fold", "Passer"), new("push", "Tapis")] : [new("fold", "Passer"), new("call", "Suivre")],
        };
        // With more than two seated, the spot is still graded as SB versus BB, with a note saying
        // so.
        return Grade(situation, chosen, HandStreet.Preflop, spot,
            h.Seats.Count > 2 ? "Référence tête-à-tête petite blinde contre grosse blinde (les autres joueurs ont passé)." : null);
    }

    // ---------- décision d'appel au postflop ----------

    /// <summary>
    /// Postflop, décision reconstituée : payer ou se coucher face à une mise,
    /// mesurée avec les pot odds contre une range adverse moyenne supposée.
    /// </summary>
    private HandDecision CallDecision(ParsedHand h, HandAction a, double potBb, double toCallBb)
    {
        // Any street other than flop or turn takes all five board cards.
        var cardCount = a.Street == HandStreet.Flop ? 3 : a.Street == HandStreet.Turn ? 4 : 5;
        var situation = new Situation
        {
            Id = $"Hand|{h.Key}|{a.Street}", Skill = SkillId.PotOdds,
            Format = h.Tournament ? PokerFormat.Mtt : PokerFormat.Cash, Difficulty = 3, Players = 2,
            HeroCards = [.. h.HeroCards], Board = [.. h.Board.Take(cardCount)],
            VillainRange = "22+,A2s+,K8s+,Q9s+,J9s+,T9s,98s,87s,A8o+,KTo+,QTo+,JTo",
            VillainRangeLabel = "range moyenne supposée (~30 % des mains)",
            PotBb = Math.Round(potBb, 2), ToCallBb = Math.Round(toCallBb, 2), StackBb = 100,
            Question = "Main réelle",
            Options = [new("fold", "Passer"), new("call", "Suivre")],
        };
        var street = a.Street switch { HandStreet.Flop => "flop", HandStreet.Turn => "turn", _ => "river" };
        return Grade(situation, a.Kind == HandActionKind.Call ? "call" : "fold", a.Street,
            $"Payer {toCallBb:0.#} BB au {street} (pot de {potBb:0.#} BB)",
            "Range adverse supposée moyenne : son jeu réel peut la resserrer ou l'élargir.");
    }
}
