/*
 * Builds poker coaching advice for the hero's current decision, then grades the action actually
 * played against that advice. Advise gathers the table state into a Spot snapshot: legal actions,
 * estimated opponent ranges, equity, stack depths, pot odds and position. It tries the preflop
 * reference path first (push/fold solutions and opening or defence charts) and falls back to
 * Generic, which scores every legal option with a heuristic chip EV. An opponent read is appended
 * once enough hands have been observed. Evaluate takes the advice Advise returned, plus the action
 * played, grades it by reference conformity or by EV gap, and records the result in the shared
 * Session.
 */
using MelnoVel.Core.Academy;
using MelnoVel.Core.Hands;
using MelnoVel.Core.Models;
using MelnoVel.Core.Opponents;
using MelnoVel.Core.Strategy;

namespace MelnoVel.Core.Training;

/// <summary>
/// Le coach : pour la situation en cours, il liste les options légales, estime l'équité de
/// chacune contre les ranges estimées, en déduit une espérance de gain estimée, désigne la
/// meilleure et explique pourquoi — le tout en français. Une fois la décision jouée, il dit
/// simplement si elle diffère beaucoup de la meilleure option et conserve le bilan de session.
///
/// L'espérance de gain est un *ordre de grandeur* : l'EV réelle dépend des mains des adversaires
/// et de leurs décisions à venir, qu'on ne connaît pas. L'estimation s'appuie sur des ranges
/// estimées, sur la cote du pot, sur les outs au tour et sur un coefficient de réalisation ; un
/// bonus de valeur implicite s'appuie sur les outs et les tapis, jamais sur un historique de
/// joueur. Quand une référence sérieuse existe (charts de préflop, solutions de tapis ou de
/// passe), elle prime sur l'estimation. Une lecture d'adversaire demande au moins 15 mains
/// observées.
/// </summary>
public sealed class Coach
{
    /// <summary>
    /// Equity calculator, called once per Advise with the hero's hole cards, the board and one
    /// estimated range string per opponent still in the hand.
    /// </summary>
    private TrainerEquity _equity;
    private readonly StrategyService? _strategy;
    /// <summary>Force de chaque classe de mains contre une main au hasard, calculée au premier
    /// besoin. Sert à donner « dans les X % meilleures mains » ; absente si aucun service de
    /// stratégie n'est configuré.</summary>
    private readonly Lazy<double[]>? _strength;

    /// <summary>
    /// The strategy service is optional: without it the preflop reference path and the percentile
    /// text are both switched off.
    /// </summary>
    public Coach(TrainerEquity equity, StrategyService? strategy = null)
    {
        _equity = equity;
        _strategy = strategy;
        Session = new CoachSession();
        // The strength table is built once, on the first Percentile call. For each class i it
        // averages the equity against every class j, weighted by j's combo count, which gives the
        // equity against a random hand. It needs Count × Count table reads, which is why it is
        // deferred.
        _strength = strategy is null ? null : new Lazy<double[]>(() =>
        {
            var equityTable = strategy.EquityTable;
            return Enumerable.Range(0, HandClasses.Count)
                .Select(i => Enumerable.Range(0, HandClasses.Count).Sum(j => equityTable[i, j] * HandClasses.Combos(j)) / HandClasses.TotalCombos)
                .ToArray();
        });
    }

    /// <summary>
    /// Outlives single hands: every Evaluate call appends its feedback here, so the session summary
    /// grows for as long as this coach is kept.
    /// </summary>
    public CoachSession Session { get; }

    // ── Conseil ──────────────────────────────────────────────────────────

    public CoachAdvice Advise(TrainerGame game)
    {
        var hero = game.Hero;
        var legal = game.GetLegal(game.Players.IndexOf(hero));
        var opponents = game.Players.Where(p => p != hero && p.InHand).ToList();
        var positions = Positions.Assign(game.AliveAtHandStart.Select(i => game.Players[i].Seat).ToList(), game.Players[game.DealerIndex].Seat);
        var ranges = opponents.Select(o => RangeEstimator.Estimate(game, o)).ToList();
        double equity = _equity.Equity(hero.Cards, game.Board, ranges, 40000);
        int bb = game.Level.BigBlind;
        // Chips already put in on this street are added back, so depth is measured from the start
        // of the street. Example: 1800 behind plus a 200 street bet with a 100 big blind gives 20
        // BB.
        double stackBb = (hero.Stack + hero.StreetBet) / (double)bb;
        // Effective depth is the hero's stack capped by the deepest opponent. Example: hero 2000,
        // opponents 1500 and 3000 gives min(2000, 3000) = 2000, which is 20 BB at a 100 big blind.
        // With no opponents, DefaultIfEmpty makes this 0.
        double effBb = Math.Min(hero.Stack + hero.StreetBet, opponents.Select(o => o.Stack + o.StreetBet).DefaultIfEmpty(0).Max()) / (double)bb;
        // Pot-odds break-even equity. Example: 50 to call into a pot of 150 gives 50 / 200 = 25 %.
        // It is 0 when nothing is owed, so check spots never show a requirement.
        double required = legal.ToCall > 0 ? legal.ToCall / (double)(legal.Pot + legal.ToCall) : 0.0;
        // Raw call EV in chips, with no realization discount. Example: 30 % equity, pot 150, call
        // 50 gives 0.3 × 200 − 50 = +10 chips.
        double callEv = legal.ToCall > 0 ? equity * (legal.Pot + legal.ToCall) - legal.ToCall : 0.0;
        string position = positions.GetValueOrDefault(hero.Seat, "");
        bool inPosition = LastToAct(game, hero, opponents);
        var spot = new Spot(game, hero, legal, opponents, ranges, equity, bb, stackBb, effBb, required, callEv, position, inPosition);

        // Preflop returns null whenever no reference fits the spot, and the null-coalescing
        // operator then sends the spot through the generic EV model.
        var advice = game.Street == Street.Preflop
            ? Preflop(spot) ?? Generic(spot)
            : Generic(spot);

        var insight = OpponentInsight(game, hero, opponents, legal);
        // Records are immutable, so the read is appended to a copy of the insights list rather
        // than to the list already held by the advice.
        if (insight != null)
            advice = advice with { Insights = [.. advice.Insights, insight] };

        // These fields are stamped onto the advice whichever path produced it. Evaluate relies on
        // them later: ByReference reads StackBb, ToCall and BigBlind, while Simple and ByEv read
        // CallEv, Equity, RequiredEquity and Pot.
        return advice with
        {
            Equity = equity,
            RequiredEquity = required,
            ToCall = legal.ToCall,
            Pot = legal.Pot,
            CallEv = callEv,
            StackBb = stackBb,
            Opponents = opponents.Count,
            OpponentRanges = ranges,
            BigBlind = bb
        };
    }

    /// <summary>
    /// Picks the one opponent whose tendencies matter. Heads-up that is the single opponent;
    /// otherwise it is the most recent opponent, still in the hand, who bet, raised or went all-in.
    /// Returns null when there is no such player or fewer than 15 hands are observed.
    /// </summary>
    public static string? OpponentInsight(TrainerGame g, TrainerPlayer hero, IReadOnlyList<TrainerPlayer> opponents, LegalActions legal)
    {
        var upstream = opponents.Count == 1
            ? opponents[0]
            : g.HandLog.LastOrDefault(a => a.Player != hero && opponents.Contains(a.Player) &&
                a.Action is TrainerAction.Bet or TrainerAction.Raise or TrainerAction.AllIn)?.Player;
        if (upstream == null)
            return null;
        var stats = g.Opponents.For(upstream);
        if (stats.Hands < 15)
            return null;
        var read = Profiles.Classify(stats);
        // Both flags are forced false preflop, so preflop reads always fall to the default branch
        // and reuse the profile's main tip.
        bool facing = legal.ToCall > 0 && g.Street != Street.Preflop;
        bool checked_ = legal.CanCheck && g.Street != Street.Preflop;
        // The default branch lower-cases the first letter of the main tip and strips trailing
        // periods, so the sentence built below ends with exactly one period.
        string sub = read.Profile switch
        {
            OpponentProfile.Maniac when facing => "il bluffe souvent, vos mains moyennes peuvent payer",
            OpponentProfile.Maniac when checked_ => "pas de bluff ; avec une main forte, misez gros ou laissez-le miser",
            OpponentProfile.Lag when facing => "il bluffe souvent, vos mains moyennes peuvent payer",
            OpponentProfile.Lag when checked_ => "il paie et relance souvent : bluffez peu, misez vos bonnes mains",
            OpponentProfile.Rock when facing => "un joueur passif qui mise a souvent une vraie main, méfiance avec une main moyenne",
            OpponentProfile.Rock when checked_ => "il passe souvent quand il n'a rien touché : une mise peut suffire",
            OpponentProfile.Station when facing => "un joueur passif qui mise a souvent une vraie main, méfiance avec une main moyenne",
            OpponentProfile.Station when checked_ => "ne le bluffez pas ; avec une main de valeur, misez, et plutôt gros",
            OpponentProfile.Tag when facing => "ses mises sont crédibles, ne payez pas trop large",
            OpponentProfile.Tag when checked_ => "il passe souvent quand il n'a rien touché : une mise peut suffire",
            _ => char.ToLowerInvariant(Profiles.MainTip(read.Profile)[0]) + Profiles.MainTip(read.Profile)[1..].TrimEnd('.')
        };
        return $"Lecture de {upstream.Name} : {read.Name.ToLowerInvariant()} ({stats.Describe(false)} ; confiance {read.Confidence}) — {sub}.";
    }

    /// <summary>
    /// Decides whether the hero acts last after the flop among the players still in the hand.
    /// </summary>
    private static bool LastToAct(TrainerGame g, TrainerPlayer hero, List<TrainerPlayer> opponents)
    {
        int n = g.Players.Count;
        // Rank counts seats clockwise from the dealer: the seat after the dealer is 0 and the
        // dealer is n − 1. Example with 6 players and the dealer at index 2: index 3 ranks 0 and
        // index 2 ranks 5.
        int behind(TrainerPlayer p) => ((g.Players.IndexOf(p) - g.DealerIndex - 1) + n) % n; // rang de parole après le flop (0 = premier)
        int me = behind(hero);
        // The hero is in position only if every remaining opponent ranks lower. With no opponents,
        // All returns true.
        return opponents.All(o => behind(o) < me);
    }

    // Cadre de décision préflop : à quelle table on appartient, ce qui s'est passé avant soi.
    private CoachAdvice? Preflop(Spot s)
    {
        // Requires the strategy service and exactly two hole cards; otherwise the generic model
        // handles the spot.
        if (_strategy == null || s.Hero.Cards.Count != 2)
            return null;
        var game = s.Game;
        // Forced blinds and antes are removed so that only voluntary preflop actions are counted.
        var pre = game.HandLog.Where(a => a.Street == Street.Preflop && a.Action is not (TrainerAction.PostSmallBlind or TrainerAction.PostBigBlind or TrainerAction.PostAnte)).ToList();
        // Le héros a déjà parlé.
        if (pre.Any(a => a.Player == s.Hero))
            return null;
        // Bets and all-ins count as raises here; every plain call counts as a limp.
        int raises = pre.Count(a => a.Action is TrainerAction.Bet or TrainerAction.Raise or TrainerAction.AllIn);
        int limpers = pre.Count(a => a.Action == TrainerAction.Call);
        int cls = HandClasses.Of(s.Hero.Cards[0], s.Hero.Cards[1]);
        string handName = HandClasses.Name(cls);
        bool isSb = game.Players.IndexOf(s.Hero) == game.SmallBlindIndex;
        bool isBb = game.Players.IndexOf(s.Hero) == game.BigBlindIndex;
        // Ante expressed in big blinds and snapped to the nearest 0.025 step. Example: ante 12,
        // big blind 100 gives 0.12 / 0.025 = 4.8, which rounds to 5 steps, so 0.125 BB.
        double anteBb = Math.Round(game.Level.Ante / (double)s.Bb / 0.025) * 0.025;
        var insights = new List<string> { $"Votre main : {handName} ({PercentileText(cls)})", $"Position : {(s.Position == "" ? "—" : s.Position)} · tapis effectif {s.EffBb:0.#} BB" };

        // Personne n'a ouvert avant vous : tapis ou passe avec un tapis court (15 BB ou moins),
        // sinon ouverture en relançant.
        if (limpers == 0 && raises == 0 && !isBb)
        {
            // Opponents still in the hand, who in an unopened pot are all the players left to act.
            int opp = s.Opponents.Count;
            if (s.EffBb <= 15)
            {
                // The push/fold solution is looked up by a whole number of big blinds between 1
                // and 25.
                int pushFoldBb = Math.Clamp((int)Math.Round(s.EffBb), 1, 25);
                var solution = _strategy.PushFoldSolution(new PushFoldParameters(pushFoldBb, anteBb), out var tapSource);
                // Small blind against the big blind alone: the solution's push frequency is used
                // directly, and the hero pushes when it is at least 0.5.
                if (isSb && opp == 1)
                {
                    bool pousse = solution.PushFrequency[cls] >= 0.5;
                    insights.Add("Zone tapis ou passe : relancer petit ne laisse plus de marge de manœuvre.");
                    return new CoachAdvice
                    {
                        Kind = pousse ? AdviceKind.AllIn : AdviceKind.Fold,
                        Headline = pousse ? "Tapis" : "Passer",
                        Reason = $"Équilibre de Nash à {pushFoldBb} BB : la petite blinde pousse {solution.PushPercent:P0} des mains ; {handName} : {(pousse ? "tapis" : "passe")} " +
                                 $"(EV du tapis {solution.PushEv[cls]:+0.00;-0.00} BB).",
                        PushFoldZone = true, Concept = "Tapis ou passe", Source = "Équilibre de Nash (tapis ou passe)",
                        FromReference = true, Insights = insights, Skill = SkillId.PushFold
                    };
                }
                // Autres positions ou plusieurs adversaires : la range de poussée se resserre
                // avec chaque joueur restant.
                double factor = Math.Pow(0.62, opp - 1);
                // Push range scaled down for every extra player behind. Example: 3 opponents gives
                // 0.62² ≈ 0.384, so a 40 % push range becomes about 15.4 %.
                double portee = solution.PushPercent * factor;
                // Percentile is the share of combos at least as strong as this class, so a lower
                // value means a stronger hand. The hero pushes when the hand falls inside that
                // share.
                bool pousser = Percentile(cls) <= portee;
                insights.Add("Zone tapis ou passe : relancer petit ne laisse plus de marge de manœuvre.");
                return new CoachAdvice
                {
                    Kind = pousser ? AdviceKind.AllIn : AdviceKind.Fold,
                    Headline = pousser ? "Tapis" : "Passer",
                    Reason = $"Tapis court ({pushFoldBb} BB) avec {opp} joueur(s) derrière : poussez environ les {portee:P0} meilleures mains. {handName} est dans les {Percentile(cls):P0}.",
                    PushFoldZone = true, Concept = "Tapis ou passe", Source = "Nash adapté au nombre de joueurs restants",
                    FromReference = true, Insights = insights, Skill = SkillId.PushFold
                };
            }
            // Plus profond : l'ouverture en relançant s'applique.
            string? chart = isSb ? "SB" : s.Position switch { "BTN" => "BTN", "CO" => "CO", "HJ" => "HJ", "BB" or "" => null, _ => "UTG" };
            // The big blind, or an unknown position, has no opening chart, so the spot goes to
            // Generic. Every other label not listed falls back to the UTG chart.
            if (chart == null)
                return null;
            // The chart id is built from the position key; First throws if no chart has that id.
            var range = HandClasses.Expand(PreflopCharts.All.First(r => r.Id == "cash6-100bb-RFI-" + chart).Ranges["raise"]);
            bool rfi = range.Contains(cls);
            // Smaller 2.2 BB open when under 40 BB effective or with three or fewer players left;
            // 2.5 BB otherwise. Example: a 100 big blind at 2.5 gives a target of 250 before
            // rounding.
            double sizing = s.EffBb < 40 ? 2.2 : game.Players.Count(p => !p.Eliminated) <= 3 ? 2.2 : 2.5;
            int raiseTo = BetSizing.Round(s.Bb * sizing, s.Bb, s.Legal.MinRaiseTo, s.Legal.MaxRaiseTo);
            // The note is shown when the chart key differs from the hero's position label, which
            // happens when an earlier seat borrows the UTG chart.
            insights.Add($"Range d'ouverture {chart} : {HandClasses.Percent(range):P0} des mains" + (chart != s.Position && !isSb ? " (position avancée : range la plus serrée)" : ""));
            return new CoachAdvice
            {
                Kind = rfi ? AdviceKind.Raise : AdviceKind.Fold,
                Headline = rfi ? $"Ouvrir à {raiseTo}" : "Passer",
                SuggestedRaiseTo = rfi ? raiseTo : 0,
                Reason = rfi
                    ? $"{handName} fait partie de la range d'ouverture en {chart}. On ouvre en relançant (environ {sizing:0.#} BB), jamais en limpant."
                    : $"{handName} est trop faible pour ouvrir en {chart} : {opp} joueur(s) parlent encore après vous.",
                Concept = "Ouverture", Source = "Chart d'ouverture 6 joueurs", FromReference = true,
                Insights = insights, Skill = SkillId.PreflopOpen
            };
        }
        // Big blind facing exactly one voluntary aggression and no limpers.
        if (isBb && raises == 1 && limpers == 0)
        {
            var raise = pre.Last(a => a.Action is TrainerAction.Raise or TrainerAction.AllIn);
            var positions = Positions.Assign(game.AliveAtHandStart.Select(i => game.Players[i].Seat).ToList(), game.Players[game.DealerIndex].Seat);
            string villain = positions.GetValueOrDefault(raise.Player.Seat, "");
            // Overrides the position label when the raiser holds the small-blind index.
            if (game.Players.IndexOf(raise.Player) == game.SmallBlindIndex)
                villain = "SB"; // au jeu réduit, l'ouvreur peut être la petite blinde
            // Open size in big blinds, read from the raiser's chips on this street.
            double open = raise.Player.StreetBet / (double)s.Bb;
            // Face à la petite blinde qui pousse tout à 25 BB ou moins : tapis ou passe.
            if (villain == "SB" && raise.Action == TrainerAction.AllIn && s.Opponents.Count == 1 && s.EffBb <= 25 && s.Legal.ToCall > 0)
            {
                // Same 1..25 BB lookup as the opener's side; the solution's call frequency
                // decides, and the hero calls when it is at least 0.5.
                int pushFoldBb = Math.Clamp((int)Math.Round(s.EffBb), 1, 25);
                var solution = _strategy.PushFoldSolution(new PushFoldParameters(pushFoldBb, anteBb), out var tapSource);
                bool suivi = solution.CallFrequency[cls] >= 0.5;
                insights.Add($"À {pushFoldBb} BB, la petite blinde pousse {solution.PushPercent:P0} des mains : sa range est large.");
                return new CoachAdvice
                {
                    Kind = suivi ? AdviceKind.Call : AdviceKind.Fold,
                    Headline = suivi ? "Suivre le tapis" : "Passer",
                    Reason = $"Équilibre de Nash : la grosse blinde suit avec {solution.CallPercent:P0} des mains. {handName} : {(suivi ? "suivi" : "passe")} (EV du suivi {solution.CallEv[cls]:+0.00;-0.00} BB).",
                    PushFoldZone = true, Concept = "Tapis ou passe", Source = "Équilibre de Nash (tapis ou passe)",
                    FromReference = true, Insights = insights, Skill = SkillId.PushFold
                };
            }
            // The defence charts are used only against BTN or CO opens of 2 to 3.2 BB, with at
            // least 30 BB effective and heads-up; any other big-blind spot returns null below.
            if (villain is "BTN" or "CO" && open >= 2 && open <= 3.2 && s.EffBb >= 30 && s.Opponents.Count == 1)
            {
                var def = PreflopCharts.All.First(r => r.Id == $"cash6-100bb-BB-vs-{villain}-2.5");
                // 3-bet is tested before call, so a class listed in both ranges is advised to
                // 3-bet.
                var c = HandClasses.Expand(def.Ranges["3bet"]).Contains(cls) ? "3bet" : HandClasses.Expand(def.Ranges["call"]).Contains(cls) ? "call" : "fold";
                // 3-bet to four times the raiser's street bet. Example: an open to 250 gives 1000
                // before rounding and clamping.
                int raiseTo = BetSizing.Round(raise.Player.StreetBet * 4, s.Bb, s.Legal.MinRaiseTo, s.Legal.MaxRaiseTo);
                insights.Add($"{villain} ouvre large depuis la fin de parole ; vous payez {s.Legal.ToCall} pour un pot de {s.Pot} : équité requise {s.Required:P0}.");
                return new CoachAdvice
                {
                    Kind = c switch { "3bet" => AdviceKind.Raise, "call" => AdviceKind.Call, _ => AdviceKind.Fold },
                    Headline = c switch { "3bet" => $"Sur-relancer à {raiseTo}", "call" => $"Suivre {s.Legal.ToCall}", _ => "Passer" },
                    SuggestedRaiseTo = c == "3bet" ? raiseTo : 0,
                    Reason = c switch
                    {
                        "3bet" => $"{handName} est assez forte pour sur-relancer pour la valeur (environ 4 fois l'ouverture, vous serez hors de position).",
                        "call" => $"Le prix est bon et {handName} joue bien après le flop : on défend en suivant.",
                        _ => $"Même avec un bon prix, {handName} gagne trop rarement contre la range de {villain} : on passe."
                    },
                    Concept = "Défense de grosse blinde",
                    Source = $"Chart de défense contre {villain}",
                    FromReference = true,
                    Insights = insights,
                    Skill = SkillId.BlindDefense
                };
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the share of all combos whose class is at least as strong as this one, the class
    /// itself included. The strongest class therefore returns only its own combo share, and the
    /// weakest returns 1.0.
    /// </summary>
    private double Percentile(int cls)
    {
        // The null-forgiving operator relies on callers reaching this only when a strategy service
        // was given.
        var strength = _strength!.Value;
        double mine = strength[cls];
        return Enumerable.Range(0, HandClasses.Count).Where(i => strength[i] >= mine).Sum(HandClasses.Combos) / (double)HandClasses.TotalCombos;
    }

    /// <summary>
    /// Empty text without a strategy service, so the insight line then shows the hand name with
    /// empty parentheses.
    /// </summary>
    private string PercentileText(int cls) => _strength == null ? "" : $"dans les {Percentile(cls):P0} meilleures mains";

    /// <summary>Conseil général : calcule l'équité de chaque option, estime son espérance de
    /// gain (équité contre les ranges estimées, cote du pot, coefficient de réalisation, outs au
    /// tour, bonus de valeur implicite), retient la meilleure et raconte le raisonnement en
    /// français accessible.</summary>
    private CoachAdvice Generic(Spot s)
    {
        var g = s.Game;
        var legal = s.Legal;
        // Hand reading supplies the made-hand label, the draws, the out count and a strength tier;
        // the tier thresholds below are what drive the wording.
        var read = HandReading.Read(s.Hero.Cards, g.Board);
        var texture = HandReading.Texture(g.Board);
        bool postflop = g.Street != Street.Preflop;
        // Pot floored at 1 so that SPR and the bet-fraction maths never divide by zero.
        int pot = Math.Max(1, s.Pot);
        // Uses only the hero's remaining stack. Example: 900 behind into a pot of 300 gives an SPR
        // of 3.
        double spr = s.Hero.Stack / (double)pot; // profondeur effective en multiples du pot
        int streetsLeft = g.Street switch { Street.Flop => 2, Street.Turn => 1, _ => 0 }; // rues de cartes à venir

        // ── Explications ────────────────────────────────────────────────
        var insights = new List<string>();
        if (postflop)
        {
            // Outs rule: ×4 with two cards to come, ×2 otherwise, capped at 70 %. Example: 9 outs
            // on the flop gives 36 %.
            insights.Add($"Votre main : {read.Made}" + (read.Draws != "" && read.Outs > 0
                ? $" · {read.Draws} ({read.Outs} outs, environ {Math.Min(read.Outs * (streetsLeft == 2 ? 4 : 2), 70)} % d'ici la river)" : ""));
            // Adds the paired note only when the texture label does not already say so. Low SPR
            // with tier 3+ and high SPR with tiers 2–4 each add a caution.
            insights.Add($"Board {texture.Label}{(texture.Paired && !texture.Label.Contains("apparié") ? ", apparié" : "")} · SPR {spr:0.#}" +
                (spr < 2 && read.Tier >= 3 ? " (pot engagé : pas question de passer une bonne main)" : spr > 6 && read.Tier is >= 2 and <= 4 ? " (tapis profonds : prudence avec une seule paire)" : ""));
        }
        insights.Add($"Équité {s.Equity:P0} contre {(s.HeadsUp ? "la range estimée de l'adversaire" : $"{s.Opponents.Count} adversaires")} · " +
                     (postflop ? (s.InPosition ? "vous parlez en dernier" : "vous parlez avant") : $"position {s.Position}"));
        if (legal.ToCall > 0)
            insights.Add($"Cote du pot : {legal.ToCall} à payer pour un pot de {legal.Pot} → équité requise {s.Required:P0}");

        // Cote implicite : jetons gagnés en plus quand le tirage rentre, contre un seul adversaire.
        double playBonus = 0;
        // Implied-odds bonus, applied only postflop with cards to come, a strong draw, heads-up,
        // facing a bet. Example: hero 1000 with 100 to call, opponent 800, pot 400: min(900, 800,
        // 400) = 400, × 0.25 = 100, × 9 outs / 46 ≈ 19.6, × 2 streets ≈ 39 chips.
        if (postflop && streetsLeft > 0 && read.StrongDraw && s.HeadsUp && legal.ToCall > 0)
            playBonus = Math.Min(Math.Min(s.Hero.Stack - legal.ToCall, s.Opponents[0].Stack), pot) * 0.25 *
                        Math.Min(read.Outs, 15) / 46.0 * streetsLeft;

        // EV de chaque option, en jetons.
        var preflopRaises = g.HandLog.Where(a => a.Street == Street.Preflop && Aggressive(a.Action)).ToList();
        // The hero is the preflop aggressor only if the last preflop bet, raise or all-in was the
        // hero's.
        bool preflopAggressor = preflopRaises.Count > 0 && preflopRaises[^1].Player == s.Hero;
        // True when another player has already checked on this street and the hero may still
        // check.
        bool checkedTo = postflop && legal.CanCheck && g.HandLog.Any(a => a.Street == g.Street && a.Action == TrainerAction.Check && a.Player != s.Hero);
        bool cbetSpot = preflopAggressor && g.Street == Street.Flop && legal.CanCheck;
        // Equal share of the pot among the hero and the remaining opponents, used as the multiway
        // value threshold.
        double fairShare = 1.0 / (s.Opponents.Count + 1);

        // Part de l'équité réellement réalisée selon la position et la rue.
        double RealizationRate() => postflop
            ? (s.InPosition ? 0.95 : 0.82) * (s.Equity < 0.3 && streetsLeft > 0 ? 0.9 : 1.0)
            : 0.9;

        // Probabilité que les adversaires passent face à une mise supplémentaire de « bet » jetons.
        double FoldChance(double bet)
        {
            // Base willingness to fold: lower when the hero is raising a bet, higher after a
            // check. A c-bet spot adds 15 % and preflop cuts it by 30 %.
            double factor = legal.ToCall > 0 ? 0.6 : checkedTo ? 1.15 : 1.0;
            if (cbetSpot)
                factor *= 1.15;
            if (!postflop)
                factor *= 0.7;
            // Opponents who call more lower the factor; the average over opponents is clamped to
            // 0.6–1.15 and a null style counts as Regular.
            factor *= Math.Clamp(1.3 - 0.7 * s.Opponents.Average(o => (o.Style ?? BotStyle.Regular).CallingTendency), 0.6, 1.15);
            factor *= texture.Wet ? 0.85 : texture.Dry ? 1.1 : 1.0;
            // Risk-reward ratio times the factors, capped at 60 %, then shrunk by 0.65 for each
            // extra opponent. Example with every factor at 1: bet 50 into 100 gives 50 / 150 ≈ 33
            // % heads-up and about 21.7 % against two opponents.
            return Math.Clamp(bet / (pot + bet) * factor, 0, 0.6) * Math.Pow(0.65, s.Opponents.Count - 1);
        }

        // Équité réalisée quand la mise est payée.
        double PlayoutRate(double foldEquity) =>
            s.Equity >= 0.8 ? s.Equity * 0.95
            : postflop && streetsLeft == 0 ? s.Equity * 0.55
            : s.Equity * (1 - 0.55 * foldEquity) * (s.HeadsUp ? 1.0 : 0.85);

        var options = new List<OptionEv>();
        if (legal.CanCheck)
            options.Add(new OptionEv(AdviceKind.Check, "Checker", s.Equity * pot * RealizationRate()));
        else
        {
            // Fold is the zero anchor; every option is later shown relative to it or to the check.
            options.Add(new OptionEv(AdviceKind.Fold, "Passer", 0));
            // Call EV: the realized share of the final pot minus the call, plus any implied-odds
            // bonus.
            options.Add(new OptionEv(AdviceKind.Call, $"Suivre {legal.ToCall}", s.Equity * (legal.Pot + legal.ToCall) * RealizationRate() - legal.ToCall + playBonus));
        }
        if (legal.CanRaise)
        {
            // Unbet postflop pots try 1/3, 2/3 and full pot; every other raise spot tries three
            // times the current bet.
            var sizes = !postflop ? new[] { 3.0 } : legal.CanCheck ? new[] { 0.33, 0.66, 1.0 } : new[] { 3.0 };
            var produced = new HashSet<int>();
            foreach (var mult in sizes)
            {
                int target = legal.CanCheck && postflop
                    ? BetSizing.Round(pot * mult, s.Bb, legal.MinRaiseTo, legal.MaxRaiseTo)
                    : BetSizing.Round(Math.Max(g.CurrentBet * mult, legal.MinRaiseTo), s.Bb, legal.MinRaiseTo, legal.MaxRaiseTo);
                // Different multipliers can round or clamp to the same amount, so each target is
                // scored only once.
                if (!produced.Add(target)) continue;
                // Chips the hero adds now; the part beyond the call is what opponents must react
                // to in FoldChance.
                var added = target - s.Hero.StreetBet;
                double foldNow = FoldChance(added - legal.ToCall);
                // Win the pot when they fold; otherwise keep the played-out share of pot + hero's
                // chips + their matching chips, minus the hero's chips. Example: pot 100, bet 66
                // with 30 % folds gives 30 + 0.7 × (rate × 232 − 66).
                double ev = foldNow * pot + (1 - foldNow) * (PlayoutRate(foldNow) * (pot + 2 * added - legal.ToCall) - added);
                // A target clamped up to the maximum raise is labelled as an all-in.
                bool allin = target >= legal.MaxRaiseTo;
                options.Add(new OptionEv(allin ? AdviceKind.AllIn : (legal.CanCheck ? AdviceKind.Bet : AdviceKind.Raise),
                    allin ? $"Tapis ({target})" : (legal.CanCheck ? $"Miser {target}" : $"Relancer à {target}"), ev));
            }
        }
        // The list is never empty, since check or fold is always added first.
        var bestNow = options.MaxBy(o => o.Ev)!;
        var tol = Tolerance(s.Bb, pot);
        var passive = options.FirstOrDefault(o => o.Kind is AdviceKind.Check or AdviceKind.Call);
        // Prefers check or call when the best option wins by less than half the tolerance, but a
        // call only if it is worth at least the fold. Example: bb 100, pot 400 gives tol 40; a bet
        // that beats a check by 15 is below 20, so the check is kept.
        if (passive != null && passive != bestNow && bestNow.Ev - passive.Ev < tol / 2.0 &&
            (passive.Kind == AdviceKind.Check || passive.Ev >= options[0].Ev))
            bestNow = passive;
        // EVs are shown relative to check or fold, rounded to 0.1 chip. bestNow keeps its absolute
        // EV, which is why the texts below subtract the baseline.
        double baseline = options[0].Ev; // EV relatives à la première option (checker ou passer)
        options = options.Select(o => o with { Ev = Math.Round(o.Ev - baseline, 1) }).ToList();

        var kind = bestNow.Kind;
        var headline = bestNow.Label;
        // The amount is read back from the label's digits, so "Relancer à 300" gives 300; only
        // bet, raise and all-in labels are parsed.
        int sugg = kind is AdviceKind.Bet or AdviceKind.Raise or AdviceKind.AllIn
            ? int.Parse(new string(bestNow.Label.Where(char.IsDigit).ToArray())) : 0;
        string concept; string reason;

        if (legal.CanCheck)
        {
            if (kind == AdviceKind.Check)
            {
                // Tiers 2–4 are treated as medium hands, for which checking is framed as pot
                // control.
                concept = read.Tier is >= 2 and <= 4 ? "Contrôle du pot" : "Check";
                reason = postflop && read.Tier is >= 2 and <= 4
                    ? $"{Cap(read.Made)} : assez bonne pour aller à l'abattage, pas assez pour miser trois rues. Checker contrôle la taille du pot."
                    : $"Équité {s.Equity:P0} : rien à protéger ni à faire payer. Le check est gratuit" + (s.InPosition ? " et vous voyez la carte suivante." : ".");
            }
            else
            {
                // Value needs 55 % equity heads-up; multiway it needs the larger of 45 % and 1.4 ×
                // the fair share, or tier 5+. Example: 3 opponents gives 0.25 × 1.4 = 0.35, so 45
                // % applies.
                bool valuable = s.Equity >= (s.HeadsUp ? 0.55 : Math.Max(0.45, fairShare * 1.4)) || read.Tier >= 5;
                bool semi = !valuable && !read.StrongDraw && s.Equity >= 0.35;
                // The label is chosen in priority order: value, then strong draw, then protection,
                // then c-bet, then bluff.
                concept = valuable ? "Mise de valeur" : read.StrongDraw ? "Semi-bluff" : semi ? "Mise de protection" : cbetSpot ? "Continuation bet" : "Bluff";
                string dryText = texture.Wet ? "Board coordonné : grosse mise pour faire payer les tirages." : texture.Dry ? "Board sec : une petite mise suffit." : "";
                reason = valuable
                    ? $"{(postflop ? Cap(read.Made) : "Main forte")} (équité {s.Equity:P0}) : misez pour être payé par des mains moins fortes. {dryText}".TrimEnd()
                    : read.StrongDraw ? $"{Cap(read.Draws)} : la mise peut gagner le pot tout de suite, et sinon il vous reste {read.Outs} outs. C'est un semi-bluff."
                    : semi ? $"Main vulnérable (équité {s.Equity:P0}) : une mise fait passer les mains qui pourraient vous dépasser et vous évite de donner une carte gratuite."
                    : cbetSpot ? $"Vous avez relancé avant le flop : votre range a plus de mains fortes sur ce board {texture.Label}. Une continuation bet fait souvent passer l'adversaire (EV estimée {bestNow.Ev - baseline:+0} jetons)."
                    : $"L'adversaire montre de la faiblesse : une mise le fait souvent passer (EV estimée {bestNow.Ev - baseline:+0} jetons).";
            }
        }
        else
        {
            // Lowers the requirement by the implied bonus taken as a share of the final pot; it is
            // used only in the call text.
            double effRequired = s.Required - (playBonus > 0 ? playBonus / (legal.Pot + legal.ToCall) : 0);
            if (kind == AdviceKind.Fold)
            {
                concept = "Cote du pot";
                reason = $"Équité {s.Equity:P0} pour {s.Required:P0} requis : suivre perdrait environ {-s.CallEv:0} jetons en moyenne." +
                         (read.Tier is >= 3 and <= 4 && spr > 6 ? " Une seule paire face à beaucoup de pression avec des tapis profonds, c'est souvent battu." : "");
            }
            else if (kind == AdviceKind.Call)
            {
                // Called "implied odds" only when the bonus exists and raw equity is below the
                // pot-odds requirement.
                concept = playBonus > 0 && s.Equity < s.Required ? "Cote implicite" : "Cote du pot";
                reason = playBonus > 0 && s.Equity < s.Required
                    ? $"Le prix immédiat est un peu cher ({s.Equity:P0} pour {s.Required:P0}), mais avec {read.Outs} outs vous gagnerez gros quand le tirage rentre : la cote implicite rend le suivi rentable."
                    : $"Équité {s.Equity:P0} ≥ {effRequired:P0} requis : suivre est rentable (EV {s.CallEv:+0;-0} jetons)" +
                      (read.Tier is >= 2 and <= 4 && postflop ? ". Relancer ferait passer les mains plus faibles et payer les plus fortes." : ".");
            }
            else // relance ou tapis devant une mise
            {
                // A raise counts as value at 62 % equity or tier 5+; otherwise it is a semi-bluff
                // when any draw exists, or else a pressure raise.
                bool valuable = s.Equity >= 0.62 || read.Tier >= 5;
                concept = valuable ? "Relance de valeur" : read.Draws != "" ? "Semi-bluff" : "Relance de pression";
                reason = valuable
                    ? $"{(postflop ? Cap(read.Made) : "Main très forte")} (équité {s.Equity:P0}) : relancez pour faire grossir le pot" + (spr < 2 ? " ; avec ce SPR, autant engager le tapis." : ".")
                    : read.Draws != "" ? $"{Cap(read.Draws)} avec {read.Outs} outs : la relance peut faire passer l'adversaire, et sinon vous gardez beaucoup d'équité."
                    : $"Relance de pression : l'adversaire passera souvent (EV estimée {bestNow.Ev - baseline:+0} jetons), mais c'est un coup risqué.";
            }
        }

        return new CoachAdvice
        {
            Kind = kind, Headline = headline, Reason = reason, SuggestedRaiseTo = sugg, Concept = concept,
            Insights = insights,
            PushFoldZone = !postflop && s.EffBb <= 12,
            Source = postflop ? "Équité contre les ranges estimées et EV estimée de chaque option" : "Équité contre les ranges estimées",
            Options = options,
            Skill = postflop ? (legal.ToCall > 0 ? SkillId.PotOdds : g.Street == Street.River ? SkillId.RiverBet : SkillId.CBet) : null
        };
    }

    // Écart d'EV toléré entre deux options quasi équivalentes : 0,3 BB ou un dixième du pot,
    // selon ce qui est le plus grand.
    private static double Tolerance(double bb, double pot) => Math.Max(0.3 * bb, 0.1 * pot);

    /// <summary>Première lettre de l'avis en majuscule, sans retoucher le reste (« paire de valets » reste en minuscule).</summary>
    private static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    private static bool Aggressive(TrainerAction a) => a is TrainerAction.Bet or TrainerAction.Raise or TrainerAction.AllIn;

    private static bool Aggressive(AdviceKind k) => k is AdviceKind.Bet or AdviceKind.Raise or AdviceKind.AllIn;

    // ── Évaluation de la décision réelle ──────────────────────────────

    /// <summary>Note une décision. Une référence sérieuse (charts de préflop, solutions de tapis
    /// ou de passe) prime sur la vérification EV : la bonne décision est celle du chart. Sans
    /// référence, on retombe sur l'EV.</summary>
    public CoachFeedback Evaluate(CoachAdvice advice, TrainerAction played)
    {
        // Reference-backed advice is graded by conformity and everything else by EV gap; every
        // feedback, good or bad, is added to the session.
        var feedback = advice.FromReference ? ByReference(advice, played) : ByEv(advice, played);
        Session.Add(feedback);
        return feedback;
    }

    private static CoachFeedback ByReference(CoachAdvice a, TrainerAction played)
    {
        // Going all-in counts as an unjustified shove only above 25 BB.
        bool shoved = played == TrainerAction.AllIn && a.StackBb > 25;
        // Any aggressive action matches bet or raise advice, except an all-in above 25 BB.
        bool conforms = a.Kind switch
        {
            AdviceKind.Fold => played == TrainerAction.Fold,
            AdviceKind.Call => played == TrainerAction.Call,
            AdviceKind.Check => played == TrainerAction.Check,
            AdviceKind.AllIn => played == TrainerAction.AllIn,
            _ => Aggressive(played) && (played != TrainerAction.AllIn || a.StackBb <= 25)
        };
        if (conforms)
            return new CoachFeedback(true,
                $"Conforme à la référence ({a.Source}) : {a.Reason}", 0, false);

        // A fold where the reference advised playing the hand.
        bool stepped = played == TrainerAction.Fold && a.Kind != AdviceKind.Fold;
        bool jammed = shoved;
        // A call where an open was advised and the hero owed at most one big blind, that is, a
        // limp.
        bool limped = played == TrainerAction.Call && a.Kind == AdviceKind.Raise && a.ToCall <= a.BigBlind;
        // Messages are chosen by priority: shove, then limp, then fold of a playable hand, then
        // the generic text.
        string reason = jammed ? $"Tapis de {a.StackBb:0} BB injustifié : vous risquez tout votre tapis là où la référence conseille « {a.Headline} »."
            : limped ? "Limper (suivre la grosse blinde) laisse l'initiative et invite tout le monde dans le pot : ouvrez en relançant."
            : stepped ? $"Vous passez une main que la référence joue ({a.Headline})."
            : $"La référence conseillait « {a.Headline} »";
        // A call where an open was advised is never escalated by the rule below about playing a
        // folding hand.
        bool theoretical = played == TrainerAction.Call && a.Skill.GetValueOrDefault() == SkillId.PreflopOpen;
        // Major error for a large shove, for folding where a raise or all-in was advised, or for
        // playing a hand the reference folds.
        bool needsEv = jammed || (stepped && a.Kind is AdviceKind.Raise or AdviceKind.AllIn) ||
                       (played != TrainerAction.Fold && a.Kind == AdviceKind.Fold && !theoretical);
        // The trailing period is trimmed and then added back, so each message ends with a single
        // period.
        return new CoachFeedback(false, reason.TrimEnd('.') + ".", 0, needsEv) { Verdict = needsEv ? Verdict.MajorError : Verdict.MinorError };
    }

    /// <summary>Notation sans liste d'options : s'appuie sur l'EV du suivi et sur le type de
    /// conseil donné.</summary>
    private static CoachFeedback Simple(CoachAdvice advice, TrainerAction played)
    {
        // Grades advice that has no option list, using only the call EV and whether the advice was
        // aggressive.
        bool aggr = Aggressive(advice.Kind);
        // Facing a bet, a fold is correct exactly when calling had EV ≤ 0; otherwise the positive
        // call EV is recorded as the loss.
        if (played == TrainerAction.Fold && advice.ToCall > 0)
            return advice.CallEv > 0
                ? new CoachFeedback(false, $"Passe alors que suivre rapportait {advice.CallEv:+0} jetons en moyenne (équité {advice.Equity:P0} pour {advice.RequiredEquity:P0} requis).", advice.CallEv, false)
                : new CoachFeedback(true, $"Bonne passe : suivre aurait coûté {-advice.CallEv:0} jetons en moyenne.", 0, false);

        // A losing call records its EV as the loss; a profitable call is marked wrong only when a
        // raise was advised instead.
        if (played == TrainerAction.Call)
            return advice.CallEv < 0
                ? new CoachFeedback(false, $"Suivi perdant : {advice.CallEv:0} jetons en moyenne (équité {advice.Equity:P0} pour {advice.RequiredEquity:P0} requis).", -advice.CallEv, false)
                : new CoachFeedback((!aggr) || advice.Kind == AdviceKind.Call,
                    aggr
                        ? $"Suivi rentable ({advice.CallEv:+0} jetons), mais une relance de valeur était conseillée."
                        : $"Bon suivi : EV {advice.CallEv:+0} jetons.", 0, false);

        if (Aggressive(played))
        {
            // Same rule as elsewhere: an all-in above 25 BB is flagged unless all-in was the
            // advice.
            bool jam = played == TrainerAction.AllIn && advice.StackBb > 25 && advice.Kind != AdviceKind.AllIn;
            return aggr && !jam
                ? new CoachFeedback(true, "Bonne agression, conforme au conseil.", 0, false)
                : jam
                    ? new CoachFeedback(false, $"Tapis de {advice.StackBb:0} BB injustifié : vous risquez tout votre tapis alors que le coach conseillait « {advice.Headline} ».", 0, true)
                    : new CoachFeedback(false, $"Relance discutable : le coach conseillait « {advice.Headline} ».", 0, false);
        }
        // Check ou passe
        return aggr
            ? new CoachFeedback(false, $"Check avec une main forte (équité {advice.Equity:P0}) : vous laissez de la valeur.", 0, false)
            : new CoachFeedback(true, "Bon check.", 0, false);
    }

    private static CoachFeedback ByEv(CoachAdvice a, TrainerAction played)
    {
        // Advice without options is graded by the simpler call-EV rules.
        if (a.Options.Count == 0)
            return Simple(a, played);
        var best = a.Options.MaxBy(o => o.Ev)!;
        // Maps the played action to an option. Bets and raises take the best aggressive option,
        // and an all-in does too when no all-in option exists.
        OptionEv? taken = played switch
        {
            TrainerAction.Fold => a.Options.FirstOrDefault(o => o.Kind == AdviceKind.Fold),
            TrainerAction.Check => a.Options.FirstOrDefault(o => o.Kind == AdviceKind.Check),
            TrainerAction.Call => a.Options.FirstOrDefault(o => o.Kind == AdviceKind.Call),
            TrainerAction.AllIn => a.Options.FirstOrDefault(o => o.Kind == AdviceKind.AllIn) ?? a.Options.Where(o => Aggressive(o.Kind)).MaxBy(o => o.Ev),
            _ => a.Options.Where(o => Aggressive(o.Kind)).MaxBy(o => o.Ev)
        };
        // An action with no matching option is accepted without a loss.
        if (taken == null)
            return new CoachFeedback(true, "Décision enregistrée.", 0, false);

        // Option EVs share one baseline, so the gap is unchanged by it. Example: best 12.0 and
        // taken 4.0 with bb 20 gives 8 chips, or 0.4 BB.
        double loss = Math.Max(0, best.Ev - taken.Ev);
        double lossBb = loss / Math.Max(1, a.BigBlind);
        double pot = Math.Max(1, a.Pot);
        // A large shove is flagged only when it also costs more than 2 BB.
        bool jam = played == TrainerAction.AllIn && a.StackBb > 25 && a.Kind != AdviceKind.AllIn && lossBb > 2;
        // A loss within tolerance counts as correct if it is the best option, and acceptable
        // otherwise.
        if (loss <= Tolerance(a.BigBlind, pot) && !jam)
            return new CoachFeedback(true, taken == best
                ? $"Meilleure option ({a.Concept.ToLowerInvariant()}). {a.Reason}"
                : $"Bonne décision : « {taken.Label} » vaut presque autant que « {best.Label} » (écart {lossBb:0.#} BB).", 0, false)
            { Verdict = taken == best ? Verdict.Correct : Verdict.Acceptable };

        bool passiveReplaced = played is TrainerAction.Check or TrainerAction.Call && Aggressive(best.Kind);
        // Passive play that replaced aggression needs a larger loss to count as severe. Example:
        // bb 100, pot 600 gives 300 for the passive case against 150 otherwise.
        bool severe = jam || loss > (passiveReplaced ? Math.Max(3 * a.BigBlind, 0.5 * pot) : Math.Max(1.5 * a.BigBlind, 0.25 * pot));
        // Messages are chosen in order: a profitable call folded, a losing call made, too passive,
        // too aggressive (or a shove), then the generic gap.
        string msg = played switch
        {
            TrainerAction.Fold when a.CallEv > 0 => $"Passe alors que suivre rapportait {a.CallEv:+0} jetons en moyenne (équité {a.Equity:P0} pour {a.RequiredEquity:P0} requis).",
            TrainerAction.Call when a.CallEv < 0 && best.Kind == AdviceKind.Fold => $"Suivi perdant : {a.CallEv:0} jetons en moyenne (équité {a.Equity:P0} pour {a.RequiredEquity:P0} requis).",
            TrainerAction.Check or TrainerAction.Call when Aggressive(best.Kind) => $"Trop passif : « {best.Label} » rapportait environ {lossBb:0.#} BB de plus ({a.Concept.ToLowerInvariant()}).",
            _ when Aggressive(played) && !Aggressive(best.Kind) => jam
                ? $"Tapis de {a.StackBb:0} BB injustifié : vous risquez tout votre tapis là où « {best.Label} » était meilleur."
                : $"Mise ou relance trop optimiste (équité {a.Equity:P0}) : « {best.Label} » valait environ {lossBb:0.#} BB de plus.",
            _ => $"« {best.Label} » valait environ {lossBb:0.#} BB de plus."
        };
        return new CoachFeedback(false, msg, loss, severe) { Verdict = severe ? Verdict.MajorError : Verdict.MinorError };
    }

    /// <summary>
    /// Snapshot computed once in Advise and shared by Preflop and Generic, so neither of them
    /// recomputes equity or ranges.
    /// </summary>
    private sealed record Spot(TrainerGame Game, TrainerPlayer Hero, LegalActions Legal, List<TrainerPlayer> Opponents,
        List<string> Ranges, double Equity, int Bb, double StackBb, double EffBb, double Required, double CallEv, string Position, bool InPosition)
    {
        /// <summary>
        /// Pot as reported by the legal-actions query for the hero.
        /// </summary>
        public int Pot => Legal.Pot;
        public bool HeadsUp => Opponents.Count == 1;
    }
}
