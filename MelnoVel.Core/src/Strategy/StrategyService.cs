/*
 * Works out the answer to a coaching situation for one poker skill and grades the option a learner
 * picked against it. Evaluate sends each situation, by its skill, to its own analyser. The
 * analysers use exact card calculations on the injected engine, preflop charts matched on every
 * parameter, push-fold solutions from a precomputed library or solved and cached on demand, a
 * one-street postflop model and an ICM model. Each analyser returns a StrategyResult with the
 * recommended option, frequencies per option and sometimes EVs, and Grade turns these into a
 * verdict and a score. Random equity runs are seeded from the situation's Id, so grading the same
 * situation again reproduces the same numbers.
 */
using System.Globalization;
using MelnoVel.Core.Academy;
using MelnoVel.Core.Contracts;
using MelnoVel.Core.Models;

namespace MelnoVel.Core.Strategy;

/// <summary>
/// Analyse une situation du coach donnée par le pack :
/// la réponse juste, d'où elle vient (calcul exact, référence dataset, estimation) et avec quelle confiance.
/// </summary>
public sealed class StrategyService
{
    /// <summary>
    /// Formats the EVs, sizes and bet amounts in fact strings with French number formatting, such
    /// as a comma as decimal separator.
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    private const string PostflopLimits = "Modèle simplifié sur une seule rue : l'adversaire défend sa grosse blinde avec le chart de référence, continue avec ses meilleures mains (et ses tirages au flop) selon la fréquence minimale de défense, et ne relance jamais. Les rues suivantes ne sont pas jouées.";

    private readonly IPokerEngine _engine;
    /// <summary>
    /// The equity table and the push-fold library are loaded on first use, through the injected
    /// factories or the embedded defaults.
    /// </summary>
    private readonly Lazy<PreflopEquityTable> _table;
    private readonly Lazy<PushFoldLibrary> _pushFold;
    /// <summary>
    /// Cache of push-fold solutions solved at run time, keyed by PushFoldParameters.Key; it is
    /// shared by every call on this instance and guarded by locking on itself.
    /// </summary>
    private readonly Dictionary<string, PushFoldSolution> _onDemand = new();

    public StrategyService(IPokerEngine engine, Func<PreflopEquityTable>? table = null, Func<PushFoldLibrary>? pushFold = null)
    {
        _engine = engine;
        // Lazy takes the factory itself, so no table is built until EquityTable, a push-fold solve
        // or an ICM analysis first needs it.
        _table = new Lazy<PreflopEquityTable>(table ?? PreflopEquityTable.Embedded);
        _pushFold = new Lazy<PushFoldLibrary>(pushFold ?? Strategy.PushFoldLibrary.Embedded);
    }

    /// <summary>Charts d'équilibre tapis-passe précalculés.</summary>
    public PushFoldLibrary PushFoldLibrary => _pushFold.Value;

    /// <summary>Le modèle après le flop (une seule rue), sur le moteur du service.</summary>
    public PostflopModel Postflop => new(_engine);

    /// <summary>La table d'équités préflop entre classes de mains.</summary>
    public PreflopEquityTable EquityTable => _table.Value;

    /// <summary>
    /// Looks in the precomputed library first; only a miss runs the solver. The out parameter tells
    /// the caller which of the two produced the line.
    /// </summary>
    public PushFoldSolution PushFoldSolution(PushFoldParameters p, out ReferenceSource source)
    {
        var line = _pushFold.Value.Find(p);
        // Set before the lookup so the library hit can return at once; the on-demand path
        // overwrites it below.
        source = ReferenceSource.PrecomputedSolver;
        if (line is not null)
        {
            return line;
        }
        // The solve happens inside the lock, so two threads asking for the same missing key solve
        // it only once and share one cached instance.
        lock (_onDemand)
        {
            if (!_onDemand.TryGetValue(p.Key, out line))
            {
                // Solves against the preflop equity table, passing 600 as the solver's third
                // argument, and stores the result under the parameter key.
                _onDemand[p.Key] = line = Strategy.PushFoldSolver.Solve(_table.Value, p, 600);
            }
        }
        source = ReferenceSource.OnDemandSolver;
        return line;
    }

    /// <summary>
    /// Skills with no analyser here, listed by name, fall to the last arm and throw
    /// NotSupportedException.
    /// </summary>
    public StrategyResult Evaluate(Situation s) => s.Skill switch
    {
        SkillId.Positions => Positions(s),
        SkillId.PreflopOpen => PreflopOpen(s),
        SkillId.BlindDefense => BlindDefense(s),
        SkillId.PotOdds => PotOdds(s),
        SkillId.Outs => Outs(s),
        SkillId.Equity => EquityQuiz(s),
        SkillId.PushFold => PushFold(s),
        SkillId.CBet => CBet(s),
        SkillId.RiverBet => RiverBet(s),
        SkillId.Icm => IcmCall(s),
        SkillId.HandRead => HandReadAnswer(s),
        SkillId.Draws => DrawCall(s),
        SkillId.OpponentRead or SkillId.Exploit or SkillId.RangeRead => OpponentAnswer(s),
        _ => throw new NotSupportedException(s.Skill.ToString()),
    };

    /// <summary>
    /// Scores are 1 for Correct, 0.75 for Acceptable, 0.4 for MinorError and 0 for MajorError. The
    /// checks run from the most specific rule to the generic EV-loss thresholds.
    /// </summary>
    public Evaluation Grade(Situation s, string chosen)
    {
        // The situation is evaluated before the chosen Id is checked, so an analyser error
        // surfaces ahead of the unknown-answer error.
        var result = Evaluate(s);
        // An Id that matches no option throws rather than being graded as a wrong answer.
        if (!s.Options.Any(o => o.Id == chosen))
        {
            throw new ArgumentException($"Réponse inconnue : {chosen}");
        }

        // A choice equal to the recommendation is Correct with no loss, whatever its EV or
        // frequency.
        if (chosen == result.RecommendedOption)
        {
            return new Evaluation(Verdict.Correct, 1, 0, chosen, result);
        }

        // perte en EV entre l'optimal et le choix, en BB, quand la recommandation a un calcul derrière elle
        double? loss = result.EvBb.TryGetValue(result.RecommendedOption, out var opt) && result.EvBb.TryGetValue(chosen, out var got)
            ? opt - got : null;

        // un choix que la recommandation elle-même retient une fois sur quatre est une variante, pas une faute grave
        if (result.Frequencies.TryGetValue(chosen, out var freq) && freq >= 0.25)
        {
            return new Evaluation(Verdict.Acceptable, 0.75, loss, chosen, result);
        }

        // Outs, Equity and HandRead answers are integers, so a choice one away from the answer,
        // such as 8 outs instead of 9 or an adjacent equity bucket, counts as minor. For PotOdds
        // and Draws, an equity of 0.30 against 0.33 required differs by 0.03, which gives
        // MinorError. When the equities are missing, those skills fall through to the loss
        // thresholds. A severity the pack declares must name a Verdict member, or Enum.Parse
        // throws.
        Verdict verdict = s.Skill switch
        {
            SkillId.Outs or SkillId.Equity or SkillId.HandRead =>
                Math.Abs(int.Parse(chosen, CultureInfo.InvariantCulture) - int.Parse(result.RecommendedOption, CultureInfo.InvariantCulture)) is 1
                    ? Verdict.MinorError : Verdict.MajorError,
            // les fautes déclarées par le pack décident du niveau
            SkillId.PreflopOpen or SkillId.BlindDefense or SkillId.OpponentRead or SkillId.Exploit or SkillId.RangeRead =>
                s.Data.TryGetValue($"severity:{chosen}", out var sev) ? Enum.Parse<Verdict>(sev) : Verdict.MajorError,
            SkillId.PotOdds or SkillId.Draws when result.Equity is { } eq && result.RequiredEquity is { } req =>
                Math.Abs(eq - req) <= 0.015 ? Verdict.Acceptable :
                Math.Abs(eq - req) <= 0.05 ? Verdict.MinorError : Verdict.MajorError,
            SkillId.Positions => Verdict.MajorError,
            // perte en % du prize pool
            SkillId.Icm => loss is { } l ? (l <= 0.3 ? Verdict.Acceptable : l <= 1.5 ? Verdict.MinorError : Verdict.MajorError) : Verdict.MajorError,
            _ => loss is { } l2 ? (l2 <= AcceptableLoss(s) ? Verdict.Acceptable : l2 <= MajorLoss(s) ? Verdict.MinorError : Verdict.MajorError) : Verdict.MajorError,
        };

        // Correct has already returned above, so here the verdict can only be Acceptable,
        // MinorError or MajorError.
        double score = verdict switch { Verdict.Acceptable => 0.75, Verdict.MinorError => 0.4, _ => 0 };
        return new Evaluation(verdict, score, loss, chosen, result);
    }

    // de vraies erreurs d'ordre d'EV mais pas désastreuses (en unités propres à chaque calcul)
    private static double AcceptableLoss(Situation s) => s.Skill switch
    {
        SkillId.PushFold => 0.05,               // unité : % du prize pool
        SkillId.CBet or SkillId.RiverBet => 0.04 * s.PotBb,
        _ => 0.03 * (s.PotBb + s.ToCallBb),
    };

    /// <summary>La perte au-dessus de laquelle on passe de l'erreur mineure à l'erreur majeure.</summary>
    private static double MajorLoss(Situation s) => s.Skill switch
    {
        SkillId.PushFold => 0.3,                // unité : % du prize pool
        SkillId.CBet or SkillId.RiverBet => 0.15 * s.PotBb,
        _ => 0.15 * (s.PotBb + s.ToCallBb),
    };

    /// <summary>
    /// Both the answer and its explanation come straight from the pack data; no calculation is
    /// done.
    /// </summary>
    private static StrategyResult Positions(Situation s) => new()
    {
        RecommendedOption = s.Data["answer"],
        Frequencies = new() { [s.Data["answer"]] = 1 },
        Source = ReferenceSource.ExactCalculation,
        Confidence = 1,
        Limits = "Règle du jeu : aucune approximation.",
        Facts = [s.Data["explanation"]],
    };

    /// <summary>
    /// Recommends raise when the hero's hand class is in the chart's raise range and fold
    /// otherwise, with full frequency on that one option.
    /// </summary>
    private StrategyResult PreflopOpen(Situation s)
    {
        // The match must be exact. The stack is cast to int, which truncates, so a 24.9 BB stack
        // looks for the 24 BB chart.
        var ref_ = PreflopCharts.All.FirstOrDefault(r =>
            r.Situation == "RFI" && r.Format == s.Format && r.Players == s.Players
            && r.HeroPosition == s.HeroPosition && r.StackBb == (int)s.StackBb);
        if (ref_ is null)
        {
            return NoReference(s, "Aucun chart d'ouverture ne correspond exactement à ces paramètres.");
        }
        // Reduces the two hole cards to a preflop hand class index, the form in which the chart
        // ranges are tested.
        int hand = HandClasses.Of(s.HeroCards[0], s.HeroCards[1]);
        bool open = HandClasses.Expand(ref_.Ranges["raise"]).Contains(hand);
        return new StrategyResult
        {
            RecommendedOption = open ? "raise" : "fold",
            Frequencies = new() { [open ? "raise" : "fold"] = 1 },
            Source = ref_.Source,
            ReferenceId = ref_.Id,
            ReferenceVersion = ref_.Version,
            Confidence = .65,
            Limits = ref_.Assumptions,
            Facts =
            [
                $"Range d'ouverture {s.HeroPosition} : {HandClasses.Percent(HandClasses.Expand(ref_.Ranges["raise"])):P0} des mains ({ref_.Ranges["raise"]}).",
                open ? $"{HandClasses.Name(hand)} fait partie de cette range." : $"{HandClasses.Name(hand)} n'en fait pas partie.",
            ],
            Parameters = Params(ref_),
        };
    }

    /// <summary>
    /// Matches a big-blind defence chart against the villain's opening position, then picks 3bet,
    /// call or fold for the hero's hand class.
    /// </summary>
    private StrategyResult BlindDefense(Situation s)
    {
        // The big blind has already posted 1 BB, so an open of 2.5 BB leaves 1.5 BB to call; the
        // check compares OpenSizeBb with ToCallBb + 1 within a small tolerance.
        var ref_ = PreflopCharts.All.FirstOrDefault(r =>
            r.Situation == "BB_VS_OPEN" && r.Format == s.Format && r.Players == s.Players
            && r.HeroPosition == "BB" && r.VillainPosition == s.VillainPosition && r.StackBb == (int)s.StackBb
            && Math.Abs(r.OpenSizeBb - s.ToCallBb - 1) < 1e-9);
        if (ref_ is null)
        {
            return NoReference(s, "Aucun chart de défense ne correspond exactement à ces paramètres.");
        }
        int hand = HandClasses.Of(s.HeroCards[0], s.HeroCards[1]);
        // The 3bet range is tested first, so a hand listed in both ranges is recommended as a
        // 3bet.
        string option = HandClasses.Expand(ref_.Ranges["3bet"]).Contains(hand) ? "3bet"
            : HandClasses.Expand(ref_.Ranges["call"]).Contains(hand) ? "call" : "fold";
        // équité requise : la mise à payer rapportée au pot après le suivi
        double required = s.ToCallBb / (s.PotBb + s.ToCallBb);
        return new StrategyResult
        {
            RecommendedOption = option,
            Frequencies = new() { [option] = 1 },
            RequiredEquity = required,
            PotBb = s.PotBb,
            Source = ref_.Source,
            ReferenceId = ref_.Id,
            ReferenceVersion = ref_.Version,
            Confidence = .6,
            Limits = ref_.Assumptions,
            Facts =
            [
                $"Il faut payer {s.ToCallBb:0.#} BB pour un pot de {s.PotBb:0.#} BB : équité requise {required:P0}.",
                $"Sur-relance : {HandClasses.Percent(HandClasses.Expand(ref_.Ranges["3bet"])):P0} des mains · suivi : {HandClasses.Percent(HandClasses.Expand(ref_.Ranges["call"])):P0}.",
                $"{HandClasses.Name(hand)} : {Label(option)} selon le chart.",
            ],
            Parameters = Params(ref_),
        };
    }

    /// <summary>
    /// Answers to opponent-read, exploit and range-read questions come from the pack; only the
    /// wording of Limits changes with the skill.
    /// </summary>
    private static StrategyResult OpponentAnswer(Situation s)
    {
        // les réponses acceptables déclarées par le pack gardent une fréquence partielle
        var freqs = new Dictionary<string, double> { [s.Data["answer"]] = 1 };
        // Each listed acceptable answer gets frequency 0.3, above the 0.25 cut-off in Grade, so
        // choosing it is graded Acceptable rather than an error.
        foreach (var o in s.Data.GetValueOrDefault("acceptable", "").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            freqs[o] = 0.3;
        }
        string limits = s.Skill switch
        {
            SkillId.OpponentRead => "Seuils de profil usuels pour des tables de 6 joueurs ; sur un petit échantillon, une lecture reste une hypothèse.",
            SkillId.RangeRead => "Charts pédagogiques charts-2026.2 (cash 6 joueurs, 100 BB, ouverture 2,5 BB) : une approximation d'usage courant, pas une sortie de solveur.",
            _ => "Ajustements d'usage contre ce profil (jeu exploitant) : ils supposent que la lecture de l'adversaire est juste.",
        };
        return new StrategyResult
        {
            RecommendedOption = s.Data["answer"],
            Frequencies = freqs,
            Source = ReferenceSource.PedagogicalChart,
            Confidence = .9,
            Limits = limits,
            Facts = s.Data["facts"].Split('|'),
        };
    }

    private static StrategyResult HandReadAnswer(Situation s) => new()
    {
        RecommendedOption = s.Data["answer"],
        Frequencies = new() { [s.Data["answer"]] = 1 },
        Source = ReferenceSource.ExactCalculation,
        Confidence = 1,
        Limits = "Lecture exacte des cartes : aucune approximation.",
        Facts = s.Data["facts"].Split('|'),
    };

    /// <summary>
    /// Reuses the pot-odds result and only adds a rule-of-thumb fact and a note on future streets,
    /// so the recommendation and EVs are the same as in PotOdds.
    /// </summary>
    private StrategyResult DrawCall(Situation s)
    {
        var odds = PotOdds(s);
        int outs = int.Parse(s.Data["outs"], CultureInfo.InvariantCulture);
        int toCome = int.Parse(s.Data["to_come"], CultureInfo.InvariantCulture);
        // The rule of 4 applies with two cards to come and the rule of 2 otherwise, capped at 70:
        // 9 outs with two cards to come gives 36 %, and 20 outs gives 70 %.
        return odds with
        {
            Facts = new[]
            {
                $"Votre tirage : {s.Data["draw"]}, {outs} outs → " +
                $"environ {Math.Min(outs * (toCome == 2 ? 4 : 2), 70)} % de toucher (règle du {(toCome == 2 ? 4 : 2)}).",
            }.Concat(odds.Facts).ToArray(),
            Limits = odds.Limits + (toCome == 1
                ? " Sans cote implicite : on compare au prix immédiat (une carte à venir)."
                : " Tapis : plus aucune mise après, l'équité jusqu'à la river suffit."),
        };
    }

    /// <summary>
    /// Compares the hero's equity against the villain's assumed range with the price of calling,
    /// and recommends call when the call's EV is not negative.
    /// </summary>
    private StrategyResult PotOdds(Situation s)
    {
        // The seed comes from the situation, so repeated grading of one situation sees the same
        // Monte-Carlo equity and the same recommendation.
        var equity = _engine.CalculateEquity(new EquityRequest
        {
            Players = [string.Concat(s.HeroCards.Select(c => c.ToString())), s.VillainRange],
            Board = Card.Format(s.Board),
            Iterations = 60_000,
            Seed = SeedOf(s),
        });
        double heroEquity = equity.Players[0].Equity;
        double required = s.ToCallBb / (s.PotBb + s.ToCallBb);
        // EV of calling relative to folding: with a 10 BB pot, 5 BB to call and 40 % equity, 0.4 ×
        // 15 − 5 = +1 BB, so call; the break-even equity is 5/15 ≈ 33.3 %.
        double ev = heroEquity * (s.PotBb + s.ToCallBb) - s.ToCallBb;
        // A made-hand description is only requested once the flop is out.
        string made = s.Board.Count >= 3 ? _engine.EvaluateHand([.. s.HeroCards, .. s.Board]).Description : "";
        return new StrategyResult
        {
            RecommendedOption = ev >= 0 ? "call" : "fold",
            Frequencies = new() { [ev >= 0 ? "call" : "fold"] = 1 },
            EvBb = new() { ["call"] = Math.Round(ev, 2), ["fold"] = 0 },
            Equity = heroEquity,
            RequiredEquity = required,
            PotBb = s.PotBb,
            Source = ReferenceSource.Estimate,
            Confidence = equity.Kind == ResultKind.Exact ? .95 : .9,
            Limits = $"Équité calculée contre la range supposée de l'adversaire ({s.VillainRangeLabel})." +
                     $" Si sa range réelle diffère, la décision peut changer." +
                     (equity.Kind != ResultKind.Exact ? $" Monte-Carlo : ±{1.96 * equity.Players[0].StdError:P1}." : ""),
            Facts =
            [
                $"Pot de {s.PotBb:0.#} BB, il faut payer {s.ToCallBb:0.#} BB : équité requise {required:P1}.",
                $"Votre équité contre cette range : {heroEquity:P1}{(made != "" ? $" ({made})" : "")}.",
                $"EV du suivi : {ev.ToString("+0.00;-0.00", Fr)} BB par rapport à passer.",
            ],
            Parameters = new() { ["villain_range"] = s.VillainRange, ["iterations"] = equity.Trials.ToString() },
        };
    }

    /// <summary>
    /// Counts the exact outs against the villain's shown hand and recommends that count as the
    /// answer.
    /// </summary>
    private StrategyResult Outs(Situation s)
    {
        var result = _engine.CalculateOuts(
            string.Concat(s.HeroCards.Select(c => c.ToString())),
            string.Concat(s.VillainCards.Select(c => c.ToString())),
            Card.Format(s.Board));
        // 52 cards minus the two hero and two villain cards leaves 48, minus the board: 45 unseen
        // on the flop and 44 on the turn.
        int unseen = 48 - s.Board.Count;
        double odds = (double)result.Count / unseen;
        // A three-card board means two cards are still to come, so the rule of 4 applies; any
        // other board size uses the rule of 2.
        string approx = s.Board.Count == 3 ? $"règle du 4 : ≈ {result.Count * 4} % jusqu'à la river" : $"règle du 2 : ≈ {result.Count * 2} % pour la river";
        return new StrategyResult
        {
            RecommendedOption = result.Count.ToString(),
            Frequencies = new() { [result.Count.ToString()] = 1 },
            Outs = result.Count,
            OutCards = result.Cards,
            Source = ReferenceSource.ExactCalculation,
            Confidence = 1,
            Limits = "Outs comptés contre la main adverse montrée : une carte qui améliore votre main mais aussi la sienne davantage n'est pas un out.",
            Facts =
            [
                $"{result.Count} out(s) : {Card.Format(result.Cards)}.",
                $"Probabilité de toucher à la prochaine carte : {odds:P1} ({approx}).",
            ],
        };
    }

    /// <summary>
    /// Computes the hero's equity against the villain's exact cards, then turns it into one of the
    /// five bucket answers.
    /// </summary>
    private StrategyResult EquityQuiz(Situation s)
    {
        var equity = _engine.CalculateEquity(new EquityRequest
        {
            Players = [string.Concat(s.HeroCards.Select(c => c.ToString())), string.Concat(s.VillainCards.Select(c => c.ToString()))],
            Board = Card.Format(s.Board),
            Iterations = 100_000,
            Seed = SeedOf(s),
        });
        double e = equity.Players[0].Equity;
        // The bounds are half-open: 0.25 falls in bucket 1 and 0.55 in bucket 3.
        int bucket = EquityBucket(e);
        return new StrategyResult
        {
            RecommendedOption = bucket.ToString(),
            Frequencies = new() { [bucket.ToString()] = 1 },
            Equity = e,
            Source = ReferenceSource.ExactCalculation,
            Confidence = equity.Kind == ResultKind.Exact ? 1.0 : .97,
            Limits = equity.Kind == ResultKind.Exact
                ? "Énumération complète de tous les boards possibles."
                : $"Monte-Carlo, {equity.Trials:N0} tirages.",
            Facts = [$"Équité exacte : {e:P1} (victoire {equity.Players[0].Win:P1}, partage {equity.Players[0].Tie:P1})."],
        };
    }

    /// <summary>Indice (0-4) de fourchette d'équité, indexe les <c>EquityBucketLabels</c>.</summary>
    public static int EquityBucket(double e) => e < .25 ? 0 : e < .45 ? 1 : e < .55 ? 2 : e < .75 ? 3 : 4;

    /// <summary>
    /// The order follows EquityBucket's indices 0 to 4.
    /// </summary>
    public static readonly string[] EquityBucketLabels = { "Moins de 25 %", "25 à 45 %", "45 à 55 %", "55 à 75 %", "Plus de 75 %" };

    /// <summary>
    /// Reads the heads-up equilibrium for the hero's hand class: pushing from SB, and calling an
    /// all-in from any other position.
    /// </summary>
    private StrategyResult PushFold(Situation s)
    {
        // The stack is truncated to whole big blinds, the form in which solutions are keyed.
        var p = new PushFoldParameters((int)s.StackBb, s.AnteBb);
        var line = PushFoldSolution(p, out var source);
        int hand = HandClasses.Of(s.HeroCards[0], s.HeroCards[1]);
        bool sb = s.HeroPosition == "SB";
        // Any position other than "SB" is treated as the big blind facing a push.
        double frequency = sb ? line.PushFrequency[hand] : line.CallFrequency[hand];
        double ev = sb ? line.PushEv[hand] : line.CallEv[hand];
        string option = sb ? "push" : "call";
        // A mixed hand is recommended only when its frequency is at least 0.5. The split still
        // goes into Frequencies, so in Grade the less frequent action counts as Acceptable when
        // its frequency is 0.25 or more.
        string recommended = frequency >= 0.5 ? option : "fold";
        return new StrategyResult
        {
            RecommendedOption = recommended,
            Frequencies = new() { [option] = frequency, ["fold"] = 1 - frequency },
            EvBb = new() { [option] = Math.Round(ev, 3), ["fold"] = 0 },
            PotBb = s.PotBb,
            Spr = s.StackBb / Math.Max(0.1, s.PotBb),
            Source = source,
            ReferenceId = p.Key,
            ReferenceVersion = _pushFold.Value.Version,
            Confidence = .9,
            Limits = "Équilibre de Nash tête-à-tête SB contre BB, tapis ou passe uniquement, sans ICM : en tournoi, la pression des paliers de gains peut justifier un jeu plus serré.",
            Facts =
            [
                sb ? $"À {p.StackBb} BB{(p.AnteBb > 0 ? " avec ante" : "")}, la SB pousse {line.PushPercent:P0} des mains à l'équilibre."
                   : $"À {p.StackBb} BB{(p.AnteBb > 0 ? " avec ante" : "")}, la BB suit le tapis avec {line.CallPercent:P0} des mains à l'équilibre.",
                $"{HandClasses.Name(hand)} : {(sb ? "tapis" : "suivi")} {frequency:P0} du temps.",
                $"EV du {(sb ? "tapis" : "suivi")} : {ev.ToString("+0.00;-0.00", Fr)} BB par rapport à passer.",
            ],
            Parameters = new() { ["stack_bb"] = p.StackBb.ToString(), ["ante_bb"] = p.AnteBb.ToString(CultureInfo.InvariantCulture), ["reference"] = p.Key },
        };
    }

    /// <summary>
    /// Runs the one-street continuation-bet model seeded from the situation, then shares the
    /// result-building step with the river analysis.
    /// </summary>
    private StrategyResult CBet(Situation s)
    {
        // continuation-bet en un seul tir : défense minimale de l'adversaire, ses meilleures mains et ses tirages seulement
        var analysis = Postflop.CBet(s.HeroCards, s.Board, s.PotBb, SeedOf(s));
        return PostflopResult(s, analysis, lead: new[]
            {
                $"Votre main : {analysis.MadeHand}. Équité contre toute la range de défense ({analysis.RangeCombos} combinaisons) : {analysis.EquityVsRange:P0}.",
            });
    }

    /// <summary>
    /// The river analysis takes no seed; its first bet size decides which kind of hand the text
    /// describes.
    /// </summary>
    private StrategyResult RiverBet(Situation s)
    {
        var analysis = Postflop.River(s.HeroCards, s.Board, s.PotBb);
        var bet = analysis.Bets[0];
        // With at least 60 % of showdowns won and at least 50 % equity when called, the bet is
        // called value. At 25 % or less of showdowns won, it is called a bluff. Anything between
        // is a medium hand.
        string shape = analysis.EquityVsRange >= .6 && bet.EquityWhenCalled >= .5
            ? "Vous battez assez de mains qui paient : c'est une mise de valeur."
            : analysis.EquityVsRange <= .25
                ? "Votre main ne gagne presque jamais à l'abattage : seule une mise (bluff) peut remporter le pot."
                : "Main moyenne : elle bat les bluffs mais rarement les mains qui paient.";
        return PostflopResult(s, analysis, lead: new[]
            {
                $"Votre main : {analysis.MadeHand}. Elle gagne {analysis.EquityVsRange:P0} des abattages contre la range adverse à la river.",
                shape,
            });
    }

    /// <summary>
    /// Lists the check EV and, for each bet size, its fold frequency, equity when called and EV. It
    /// recommends the option the analysis chose and copies all of the analysis EVs for Grade's loss
    /// calculation.
    /// </summary>
    private StrategyResult PostflopResult(Situation s, PostflopAnalysis analysis, IEnumerable<string> lead)
    {
        var facts = lead.ToList();
        facts.Add("Checker : EV " + analysis.EvCheck.ToString("0.00", Fr) + " BB (votre part du pot à l'abattage).");
        // One fact line is added per bet size, in the order the analysis gives them.
        foreach (var bet in analysis.Bets)
        {
            facts.Add($"Miser {bet.SizeBb.ToString("0.#", Fr)} BB : l'adversaire passe {bet.FoldFrequency:P0} du temps ; payé, vous avez {bet.EquityWhenCalled:P0} d'équité → EV {bet.Ev.ToString("0.00", Fr)} BB.");
        }
        return new StrategyResult
        {
            RecommendedOption = analysis.Best,
            Frequencies = new() { [analysis.Best] = 1 },
            EvBb = new(analysis.Evs),
            Equity = analysis.EquityVsRange,
            PotBb = s.PotBb,
            Source = ReferenceSource.Estimate,
            ReferenceId = "cash6-100bb-BB-vs-BTN-2.5",
            Confidence = .6,
            Limits = PostflopLimits,
            Facts = facts,
            Parameters = new() { ["villain_range"] = "cash6-100bb-BB-vs-BTN-2.5", ["model"] = "une rue, défense minimale" },
        };
    }

    /// <summary>
    /// Stacks and payouts are semicolon-separated lists parsed with the invariant culture; index 0
    /// of stacks is the hero in the big blind and index 1 the small blind.
    /// </summary>
    public static (double[] Stacks, double BbSize, double[] Payouts) IcmData(Situation s) => (
        s.Data["stacks"].Split(';').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray(),
        double.Parse(s.Data["bb"], CultureInfo.InvariantCulture),
        s.Data["payouts"].Split(';').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray());

    /// <summary>
    /// Analyse ICM du suivi d'un tapis de la SB : valeur du tapis du héros s'il passe (<c>M</c>) ou s'il suit (<c>H</c>),
    /// son équité contre la range de tapis de la SB (<c>F</c>), le pourcentage de mains poussées,
    /// l'équité requise en jetons seulement puis avec l'ICM, et la provenance de la range.
    /// </summary>
    public (double M, double H, double F, double PushPercent, double ChipCallThreshold, double IcmCallThreshold, ReferenceSource Source) IcmAnalysis(Situation s)
    {
        // The situation's ICM data is reparsed on each call.
        var (stacks, bb, pay) = IcmData(s);
        // Returns a copy of the stacks with only the two blinds replaced, so each outcome below
        // starts from the unchanged table.
        double[] With(double a, double b) { var x = (double[])stacks.Clone(); x[0] = a; x[1] = b; return x; }

        double bblind = stacks[0], sblind = stacks[1];
        // At most the shorter of the two stacks can change hands.
        double bet = Math.Min(bblind, sblind);
        // Effective stack in big blinds, clamped to 1–25: 1500 chips with a 100 blind gives 15.
        // The SB range is looked up without ante.
        int effective = Math.Clamp((int)Math.Round(bet / bb), 1, 25);
        var line = PushFoldSolution(new PushFoldParameters(effective, 0), out var source);
        int hand = HandClasses.Of(s.HeroCards[0], s.HeroCards[1]);

        // Weighted average of the hero's preflop equity against the SB push range, with each hand
        // class weighted by its push frequency times its combos.
        double weight = 0, equity = 0;
        for (int h = 0; h < HandClasses.Count; h++)
        {
            double w = line.PushFrequency[h] * HandClasses.Combos(h);
            weight += w; equity += w * _table.Value[hand, h];
        }
        // When the range is empty, with no weight, the equity falls back to 0.5.
        equity = weight > 0 ? equity / weight : .5;

        // Folding loses the posted big blind to the SB; the ICM equity at index 0 is the hero's
        // share of the prize pool in that case.
        double m = Icm.Equities(With(bblind - bb, sblind + bb), pay)[0];
        double win = Icm.Equities(With(bblind + bet, sblind - bet), pay)[0];
        double lose = Icm.Equities(With(bblind - bet, sblind + bet), pay)[0];
        // Value of calling: the winning and losing prize-pool values, mixed by the hero's equity.
        double h2 = equity * win + (1 - equity) * lose;
        // Equity at which calling and folding are worth the same. With m = 0.3, lose = 0.1 and win
        // = 0.5, the result is 0.2 / 0.4 = 0.5. The floor on the denominator prevents a division
        // by zero.
        double f = (m - lose) / Math.Max(1e-9, win - lose);
        // Chip-only break-even: the call costs bet − bb, since the blind is already in, for a pot
        // of 2 × bet. With bet = 10 and bb = 1, the result is 9/20 = 45 %.
        double stakesThreshold = (bet - bb) / (2 * bet);
        // The order is positional: the chip-only threshold fills ChipCallThreshold and the ICM
        // threshold fills IcmCallThreshold. IcmCall deconstructs in this same order.
        return (m, h2, equity, line.PushPercent, stakesThreshold, f, source);
    }

    /// <summary>
    /// Recommends call only when the ICM value of calling is higher than that of folding. The
    /// values are reported as percentages of the total prize pool, the unit Grade's Icm thresholds
    /// use.
    /// </summary>
    private StrategyResult IcmCall(Situation s)
    {
        var (m, h2, equity, push, stakes, f, source) = IcmAnalysis(s);
        double totalPrize = IcmData(s).Payouts.Sum();

        // A tie goes to fold.
        string option = h2 > m ? "call" : "fold";
        // The chip-only view, compared with the ICM choice to detect when the two disagree.
        bool chipsCall = equity >= stakes;
        var facts = new List<string>
        {
            $"La SB pousse {push:P0} des mains à ce tapis effectif (équilibre de Nash) : votre équité contre cette range est de {equity:P1}.",
            $"En jetons seulement, il faudrait {stakes:P0} d'équité pour suivre ; avec l'ICM, il en faut {f:P0}.",
            $"Valeur de votre tapis : passer = {m / totalPrize:P1} du prize pool, suivre = {h2 / totalPrize:P1}.",
        };
        // A note is added only when the chip view and the ICM view disagree, to explain which way
        // the pressure pushes.
        if (chipsCall && option == "fold")
        {
            facts.Add("Sans ICM, suivre serait rentable : c'est la pression des places payées (perdre coûte plus que gagner ne rapporte) qui fait passer.");
        }
        else if (!chipsCall && option == "call")
        {
            facts.Add("Particularité : l'ICM rend ici le suivi meilleur qu'en jetons (votre tapis vaut peu, éliminer un adversaire vous rapproche des places payées).");
        }

        return new StrategyResult
        {
            RecommendedOption = option,
            Frequencies = new() { [option] = 1 },
            EvBb = new() { ["fold"] = Math.Round(100 * m / totalPrize, 2), ["call"] = Math.Round(100 * h2 / totalPrize, 2) },
            EvUnit = "% des gains",
            Equity = equity,
            RequiredEquity = f,
            Source = source,
            ReferenceId = "ICM Malmuth-Harville",
            Confidence = .8,
            Limits = "ICM de Malmuth-Harville (les places sont réparties au prorata des jetons), range de tapis de la SB à l'équilibre tête-à-tête sans ICM, équité préflop sans effet des cartes bloquées." +
                     " Les blindes futures et la position ne sont pas modélisées.",
            Facts = facts,
            Parameters = new() { ["stacks"] = s.Data["stacks"], ["payouts"] = s.Data["payouts"], ["bb"] = s.Data["bb"] },
        };
    }

    /// <summary>
    /// Falls back to the first option only to fill the field; zero confidence and the Limits text
    /// mark that no recommendation is given.
    /// </summary>
    private static StrategyResult NoReference(Situation s, string why) => new()
    {
        RecommendedOption = s.Options[0].Id,
        Source = ReferenceSource.Estimate,
        Confidence = 0,
        Limits = $"{why} Le coach ne donne pas de recommandation pour cette situation.",
    };

    /// <summary>
    /// Echoes the matched chart's parameters, with the open size in the invariant culture.
    /// </summary>
    private static Dictionary<string, string> Params(PreflopReference r) => new()
    {
        ["reference"] = r.Id,
        ["format"] = r.Format.ToString(),
        ["players"] = r.Players.ToString(),
        ["position"] = r.HeroPosition,
        ["stack_bb"] = r.StackBb.ToString(),
        ["open_size_bb"] = r.OpenSizeBb.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Unknown option Ids are returned as they are.
    /// </summary>
    public static string Label(string option) => option switch
    {
        "raise" => "ouvrir",
        "fold" => "passer",
        "call" => "suivre",
        "3bet" => "sur-relancer",
        "push" => "tapis",
        "limp" => "limper",
        "check" => "checker",
        "bet33" => "miser un tiers du pot",
        "bet75" => "miser trois quarts du pot",
        _ => option,
    };

    /// <summary>Graine stable par situation : la note d'un même choix ne dépend pas du moment où il a été fait.</summary>
    public static ulong SeedOf(Situation s) => StableHash(s.Id);

    /// <summary>FNV-1a : reproductible d'un processus à l'autre, contrairement à GetHashCode.</summary>
    public static ulong StableHash(string text)
    {
        // The 64-bit FNV offset basis; each UTF-16 char is XORed in whole, then multiplied by the
        // FNV prime, relying on the default wrap-around on overflow.
        ulong hash = 0xCBF29CE484222325UL;
        foreach (char c in text)
        {
            hash = (hash ^ c) * 0x100000001B3UL;
        }
        // The hash never comes out as 0: a zero result is replaced with 1.
        return hash is 0 ? 1 : hash;
    }
}
