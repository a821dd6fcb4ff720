/*
 * Builds training exercises (`Situation` records) for a skill, poker format and difficulty tier,
 * drawing every random choice from a `Random` seeded by an integer, so an id that carries that
 * seed leads back to the same draws. `Create` clamps the tier, checks that the skill supports the
 * format, then calls the matching per-skill builder repeatedly with one shared generator. It
 * scores each candidate by the distance between its measured difficulty and the requested tier.
 * Where the skill has a seed-derived target answer, it adds a penalty of 100 when the strategy
 * service recommends something else, and it keeps the lowest score. `FromId` parses an id back
 * into the same arguments; a trailing version marker on Positions ids picks between the current
 * and the older table layout. The builders share the injected engine and strategy service, a
 * lazily loaded preflop equity table and a lazily computed per-class strength array, and deal
 * cards through the `Shuffled` helper.
 */
using MelnoVel.Core.Contracts;
using MelnoVel.Core.Engine;
using MelnoVel.Core.Hands;
using MelnoVel.Core.Models;
using MelnoVel.Core.Opponents;
using MelnoVel.Core.Ranges;
using MelnoVel.Core.Strategy;
using MelnoVel.Core.Training;

namespace MelnoVel.Core.Academy;

/// <summary>
/// Fabrique une situation concrète (main+board ou position) par compétence
/// et niveau, de façon déterministe à partir d'un identifiant.
/// </summary>
public sealed class SituationGenerator
{
    /// <summary>
    /// Engine used for equity, hand evaluation and out counts by the post-flop builders; its
    /// `PokerEngineException` is turned into a rejected candidate.
    /// </summary>
    private readonly IPokerEngine _engine;
    /// <summary>
    /// Strategy service that judges candidates against the target answer in `Create` and supplies
    /// the EV and ICM figures that set difficulty in several builders.
    /// </summary>
    private readonly StrategyService _strategy;
    /// <summary>
    /// Preflop equity table indexed [hero class, villain class]; it is built only on first use, by
    /// `EquityQuiz`, or through the strength array.
    /// </summary>
    private readonly Lazy<PreflopEquityTable> _table;
    /// <summary>
    /// Per-class average strength, indexed like the table; only `BlindDefense` reads it.
    /// </summary>
    private readonly Lazy<double[]> _strength;
    /// <summary>
    /// Attempts made in `Create` for skills with no target answer that are not given their own
    /// count.
    /// </summary>
    private const int Candidates = 24;

    /// <summary>Version de la génération des positions, inscrite dans les
    /// identifiants des situations de position.</summary>
    public const int PositionsVersion = 2;

    /// <summary>
    /// The table argument is a factory rather than a table, so nothing is loaded until a builder
    /// needs it; without one, `PreflopEquityTable.Embedded` is used as the factory.
    /// </summary>
    public SituationGenerator(IPokerEngine engine, StrategyService strategy,
        Func<PreflopEquityTable>? table = null)
    {
        // Stored as given; every builder that uses the engine or strategy service needs them
        // non-null.
        _engine = engine;
        _strategy = strategy;
        // Wrapping the factory in a `Lazy` means the default `Lazy` thread-safety mode runs it at
        // most once per generator.
        _table = new Lazy<PreflopEquityTable>(table ?? PreflopEquityTable.Embedded);
        // Force des 169 mains (équité moyenne contre une main au hasard) :
        // sert à mesurer l'écart d'une main au seuil de défense.
        _strength = new Lazy<double[]>(() =>
        {
            // Reading the table here forces its lazy load, so the first `BlindDefense` call pays
            // for both the table and this array; entry i of the result averages row i of the
            // table.
            var t = _table.Value;
            // Weighted average of equity against all 169 classes, each weighted by its combo
            // count. Pairs have 6 combos, suited hands 4 and offsuit hands 12, so the weights sum
            // to 13·6 + 78·4 + 78·12 = 1326.
            return Enumerable.Range(0, HandClasses.Count)
                .Select(i => Enumerable.Range(0, HandClasses.Count)
                    .Sum(j => t[i, j] * HandClasses.Combos(j)) / HandClasses.TotalCombos)
                .ToArray();
        });
    }

    /// <summary>
    /// Id layout is skill|format|difficulty|seed, using the enum names; only Positions ids get a
    /// trailing version marker. For example, a Positions exercise at tier 3 with seed 42 becomes
    /// "Positions|&lt;format&gt;|3|42|v2".
    /// </summary>
    public static string MakeId(SkillId skill, PokerFormat format, int difficulty, int seed)
        => $"{skill}|{format}|{difficulty}|{seed}{(skill == SkillId.Positions ? $"|v{PositionsVersion}" : "")}";

    /// <summary>Restaure une situation à partir de son identifiant.</summary>
    public Situation FromId(string id)
    {
        // Each part is parsed back in the order `MakeId` wrote it.
        var parts = id.Split('|');
        // A 5-part id is accepted only if its marker equals the current positions version, so an
        // id carrying any other version marker is refused rather than rebuilt with the wrong
        // layout.
        if (parts.Length is not (4 or 5) || (parts.Length == 5 && parts[4] != $"v{PositionsVersion}"))
            throw new FormatException("Identifiant de situation invalide : " + id);
        // `Enum.Parse` and `int.Parse` throw on names or numbers that do not parse, so a malformed
        // id fails here before anything is generated.
        var skill = Enum.Parse<SkillId>(parts[0]);
        // Only a Positions id without a marker is rebuilt with the older version-1 layout; every
        // other skill ignores the version.
        var version = skill == SkillId.Positions && parts.Length == 4 ? 1 : PositionsVersion;
        // Difficulty and seed are passed through unchanged; the tier is clamped inside `Create`,
        // so an out-of-range tier in an id still rebuilds.
        return Create(skill, Enum.Parse<PokerFormat>(parts[1]), int.Parse(parts[2]), int.Parse(parts[3]), version);
    }

    /// <summary>
    /// Public entry point; new exercises always use the current positions layout.
    /// </summary>
    public Situation Create(SkillId skill, PokerFormat format, int difficulty, int seed)
        => Create(skill, format, difficulty, seed, PositionsVersion);

    /// <summary>
    /// Shared by `Create` and `FromId`; the version argument matters only for the Positions skill.
    /// </summary>
    private Situation Create(SkillId skill, PokerFormat format, int difficulty, int seed, int positionsVersion)
    {
        // Clamping happens before the id is built, so a request for tier 0 or 9 yields an exercise
        // whose id records tier 1 or 5.
        difficulty = Math.Clamp(difficulty, 1, 5);
        // `Skills.Get` describes which formats a skill is offered in; an unsupported pair is
        // rejected before any drawing.
        if (!Skills.Get(skill).Formats.Contains(format))
            throw new ArgumentException($"La compétence « {Skills.Get(skill).Name} » n'est pas proposée en {Skills.FormatName(format)}");

        // Version-1 Positions exercises rebuild the unsuffixed id, so an old id keeps its exact
        // text when reloaded.
        var id = positionsVersion == 1
            ? $"{skill}|{format}|{difficulty}|{seed}"
            : MakeId(skill, format, difficulty, seed);
        // One generator serves all attempts, so each attempt continues the random sequence where
        // the previous one stopped: attempts differ from one another, yet the whole series is
        // fixed by the seed.
        var rng = new Random(seed);
        // Best candidate so far and its score; lower is better.
        Situation? best = null;
        var bestGap = int.MaxValue;

        // Spots à réponse unique : on vise d'abord un spot dont la bonne
        // réponse est la cible du palier (parfois un exercice difficile doit
        // être « passer », parfois une grosse erreur doit être visible).
        var target = TargetAnswer(skill, new Random(seed * 31 + 17));
        // CBet and RiverBet get 6 attempts; OpponentRead, Exploit and RangeRead get a single
        // attempt, since their builders take the tier as given; other skills get 60 attempts when
        // they have a target answer and 24 otherwise.
        var candidates = skill is SkillId.CBet or SkillId.RiverBet ? 6
            : skill is SkillId.OpponentRead or SkillId.Exploit or SkillId.RangeRead ? 1
            : target is null ? Candidates : 60;
        // The loop also stops as soon as a candidate scores 0, that is, it matches the target (if
        // any) at exactly the requested tier.
        for (var attempt = 0; attempt < candidates && bestGap > 0; attempt++)
        {
            // Each builder receives the final id so the candidate already carries it; some
            // builders also take the tier to shape their draw.
            var candidate = skill switch
            {
                SkillId.Positions => positionsVersion == 1
                    ? PositionsV1(id, format, difficulty, rng)
                    : Positions(id, format, difficulty, rng),
                SkillId.PreflopOpen => PreflopOpen(id, format, rng),
                SkillId.BlindDefense => BlindDefense(id, format, rng),
                SkillId.PotOdds => PotOdds(id, format, rng),
                SkillId.Outs => Outs(id, format, rng),
                SkillId.Equity => EquityQuiz(id, format, difficulty, rng),
                SkillId.PushFold => PushFold(id, format, difficulty, rng),
                SkillId.CBet => CBet(id, format, rng),
                SkillId.RiverBet => RiverBet(id, format, rng),
                SkillId.Icm => IcmSpot(id, format, rng),
                SkillId.HandRead => HandRead(id, format, difficulty, rng),
                SkillId.Draws => Draw(id, format, rng),
                SkillId.OpponentRead => OpponentReadSpot(id, format, difficulty, rng),
                SkillId.Exploit => ExploitSpotSituation(id, format, difficulty, rng),
                SkillId.RangeRead => RangeReadSpot(id, format, difficulty, rng),
                _ => throw new NotSupportedException(skill.ToString())
            };
            // A builder returns null when its draw is unusable; that attempt still counts toward
            // the limit.
            if (candidate is null) continue;

            // Builders report difficulties between 1 and 5 and the tier is clamped to that range,
            // so this distance is at most 4.
            var gap = Math.Abs(candidate.Difficulty - difficulty);
            // Because the distance is at most 4, the penalty of 100 puts every candidate whose
            // recommended option matches the target ahead of every one that does not; a
            // mismatching candidate is kept only when no attempt matches.
            if (target is not null && !Matches(target, _strategy.Evaluate(candidate).RecommendedOption))
                gap += 100;
            // A strict comparison, so between equal scores the earliest attempt wins.
            if (gap < bestGap)
            {
                // The candidate is kept whole; its own difficulty is replaced on return.
                best = candidate;
                // A score of 0 here also ends the loop through its condition.
                bestGap = gap;
            }
        }

        // Fails only when every attempt returned null; otherwise the requested tier overwrites the
        // measured difficulty, so callers always see the tier they asked for.
        return (best ?? throw new InvalidOperationException("Impossible de générer la situation"))
            with { Id = id, Difficulty = difficulty };
    }

    /// <summary>
    /// Target answers per skill: fold or play with equal odds for the one-decision skills,
    /// fold/call/3bet with weights 0.4/0.4/0.2 for blind defence, and for Outs "6" one time in four
    /// and "anything but 6" otherwise; all other skills get no target.
    /// </summary>
    private static string? TargetAnswer(SkillId skill, Random rng)
        => skill switch
        {
            SkillId.PreflopOpen or SkillId.PotOdds or SkillId.PushFold or SkillId.Icm
                or SkillId.Draws => rng.NextDouble() < 0.5 ? "fold" : "play",
            SkillId.BlindDefense => rng.NextDouble() switch
            {
                < 0.4 => "fold",
                < 0.8 => "call",
                _ => "3bet"
            },
            SkillId.Outs => rng.NextDouble() < 0.25 ? "6" : "!6",
            _ => null
        };

    /// <summary>
    /// "play" matches any recommendation other than "fold"; a leading '!' matches anything except
    /// the rest of the string; any other target needs an exact match. For example, target "play"
    /// matches "call", while target "!6" rejects "6".
    /// </summary>
    private static bool Matches(string target, string recommended)
        => target == "play" ? recommended != "fold"
            : target.StartsWith('!') ? recommended != target[1..]
            : recommended == target;

    // ------------------------------------------------------------
    // Position à la table
    // ------------------------------------------------------------
    private static Situation Positions(string id, PokerFormat f, int d, Random rng)
    {
        // Les petites tables d'abord : les grandes tables n'arrivent qu'aux
        // paliers supérieurs.
        var sizes = d <= 1 ? new[] { 6, 7 }
            : d <= 2 ? new[] { 6, 7, 8 }
            : new[] { 6, 7, 8, 9, 10 };
        // The table size is drawn from the list allowed for the tier, so tier 1 only ever shows 6
        // or 7 players.
        var players = sizes[rng.Next(sizes.Length)];
        // Les positions sont numérotées avec le bouton à 1 : places à son
        // gauche, jusqu'à la grosse blinde à droite.
        var seats = Enumerable.Range(1, players).ToList();
        // Seats are numbered 1 to players with the button on seat 1, and position names are looked
        // up by seat number.
        var names = MelnoVel.Core.Hands.Positions.Assign(seats, dealerSeat: 1);

        // Le joueur s'assied n'importe où autour de la table.
        var heroIndex = rng.Next(players);
        // heroIndex 0 is the button and heroIndex k sits k seats to its left, so the hero's seat
        // is 1 + heroIndex; the hint arithmetic below puts the small blind at index 1 and the big
        // blind at index 2.
        var heroPos = names[1 + heroIndex];
        // Number of players who act before the hero preflop. Index 3 acts first (0); for index 3
        // or more the count is heroIndex − 3; the button and blinds come after the others. For
        // example, at 6 players the button (0) has 3 players before it and the big blind (2) has
        // 5.
        var toSmallBlind = heroIndex >= 3 ? heroIndex - 3 : players - 3 + heroIndex;
        // Number of players who act after the hero postflop, where the button acts last. For
        // example, at 6 players index 4 has two players after it (index 5 and the button), and the
        // small blind has 5.
        var toBigBlind = heroIndex == 0 ? 0 : players - heroIndex;
        // Signed seat distance from the big blind at index 2: positive puts the big blind that
        // many seats to the hero's right, negative to the left. For example, the button gets −2,
        // meaning the big blind is two seats to its left.
        var toButton = heroIndex - 2;
        // Tier 1 uses only the button hint (0) or the big-blind hint (1); higher tiers can also
        // use the preflop count (2) and the postflop count (3).
        var locationStyle = rng.Next(d <= 1 ? 2 : 4);
        // A distance of 0 means the hero is the big blind, and "0 places" would be no hint, so
        // that case falls back to the button hint.
        if (locationStyle == 1 && toButton == 0) locationStyle = 0;

        // The hint sentence is assembled in French, matching the rest of the exercise text.
        string question;
        switch (locationStyle)
        {
            // The big-blind hint: the sign of the distance chooses right or left, and `Places`
            // handles the singular.
            case 1:
                // Positive means the big blind has already been passed going clockwise from the
                // hero, so it sits to the right.
                question = toButton > 0
                    ? $"La grosse blinde est {Places(toButton)} à votre droite."
                    : $"La grosse blinde est {Places(-toButton)} à votre gauche.";
                // Negative distances are flipped before printing so the count is never negative.
                break;
            // Preflop hint: how many players speak before the hero.
            case 2:
                // A count of 0 means the hero opens the action, which gets its own sentence;
                // otherwise the verb takes the plural ending above one player.
                question = toSmallBlind != 0
                    ? $"Avant le flop, {Players(toSmallBlind)} parle{(toSmallBlind > 1 ? "nt" : "")} avant vous."
                    : "Avant le flop, vous êtes le premier à parler.";
                // End of the preflop-count hint.
                break;
            // Postflop hint: how many players speak after the hero.
            case 3:
                // A count of 0 happens only on the button, which always speaks last after the
                // flop.
                question = toBigBlind != 0
                    ? $"Après le flop, si personne ne se couche, {Players(toBigBlind)} parle{(toBigBlind > 1 ? "nt" : "")} après vous."
                    : "Après le flop, vous parlez toujours en dernier.";
                // End of the postflop-count hint.
                break;
            // Style 0, and style 1 when redirected above: the distance to the button.
            default:
                // The button sits heroIndex seats to the hero's right, because seats run leftward
                // from it.
                question = heroIndex == 0 ? "Vous avez le bouton (donneur)."
                    : $"Le bouton (donneur) est {Places(heroIndex)} à votre droite.";
                // End of the hint selection.
                break;
        }

        // Palier : les positions aux noms évidents d'abord, puis les indices
        // indirects et les grandes tables.
        var diff = heroPos is "BTN" or "SB" or "BB" or "UTG" ? 1
            : heroPos is "CO" or "UTG+1" ? 2 : 3;
        // A big-blind hint counted over more than two seats adds one level.
        if (locationStyle == 1 && Math.Abs(toButton) > 2) diff++;
        // The two counting hints add one level; styles 1 and 2–3 never apply together, so the
        // total from these two lines is at most one.
        if (locationStyle >= 2) diff++;
        // Tables of 8 players or more add one level. For example, a seat named outside both lists
        // (base 3) with a counting hint on 8 players reaches 5.
        if (players >= 8) diff++;

        // Ordre de parole après le flop : du joueur à gauche du bouton
        // jusqu'au bouton.
        var options = seats.Skip(1).Append(1).Select(x => names[x]).ToList();

        // Local helpers for French singular and plural; counts reaching them are positive.
        string Places(int n) => n == 1 ? "1 place" : $"{n} places";
        // Same pattern for players.
        string Players(int n) => n == 1 ? "1 joueur" : $"{n} joueurs";

        // Avant le flop, les blindes parlent après les autres.
        var preflopOrder = options.Skip(2).Concat(options.Take(2)).ToList();

        // The options are the postflop order reversed, so the list starts at the button and walks
        // back around the table; the clamp keeps the stored difficulty between 1 and 5.
        return new Situation
        {
            Id = id,
            Skill = SkillId.Positions,
            Format = f,
            Difficulty = Math.Clamp(diff, 1, 5),
            Players = players,
            Question = $"Table de {players} joueurs. {question} Quelle est votre position ?",
            Options = Enumerable.Reverse(options).Select(n => new AnswerOption(n, n)).ToList(),
            Data = new()
            {
                ["answer"] = heroPos,
                ["explanation"] =
                    "La parole tourne dans le sens des aiguilles d'une montre. " +
                    $"Avant le flop : {string.Join(", ", preflopOrder)}. " +
                    $"Après le flop : {string.Join(", ", options)} (le bouton parle en dernier)."
            }
        };
    }

    /// <summary>Ancienne génération : tables de 6, 8 ou 9 places seulement.
    /// Conservée pour relire les identifiants sans version.</summary>
    private static Situation PositionsV1(string id, PokerFormat f, int d, Random rng)
    {
        // Table size is 6 for tiers 1–2, 8 for tiers 3–4 and 9 for tier 5.
        var size = d <= 2 ? 6 : d <= 4 ? 8 : 9;
        var seats = Enumerable.Range(1, size).ToList();
        // Same seat-to-name lookup as the current layout, with the button on seat 1.
        var names = MelnoVel.Core.Hands.Positions.Assign(seats, dealerSeat: 1);
        // Au premier palier, le joueur est assis près du bouton.
        var heroIndex = d <= 1 ? rng.Next(0, 3) : rng.Next(0, size);
        // heroIndex counts seats to the button's left, as in the current layout.
        var heroPos = names[1 + heroIndex];
        // The postflop speaking order, joined into a single string for the explanation.
        var options = string.Join(", ", seats.Skip(1).Append(1).Select(x => names[x]));

        // Le palier dépend de la position du joueur et de la taille de la
        // table : un bouton à 9 joueurs est plus difficile à deviner qu'un
        // bouton à 6.
        var isBlind = heroPos is "BTN" or "SB" or "BB";
        // The button and blinds are rated the tier itself, capped at 2; other seats get 3, 4 or 5
        // by table size. `Create` replaces this value with the requested tier anyway.
        var diff = isBlind ? Math.Min(d, 2) : size switch { 8 => 4, 6 => 3, _ => 5 };

        // The option list, reversed to start at the button, is rebuilt here from the same seat
        // order.
        return new Situation
        {
            Id = id,
            Skill = SkillId.Positions,
            Format = f,
            Difficulty = diff,
            Players = size,
            Question = $"Table de {size} joueurs. {(heroIndex == 0 ? "Vous avez le bouton (donneur)." : $"Le bouton (donneur) est {heroIndex} place(s) à votre droite.")} Quelle est votre position ?",
            Options = seats.Skip(1).Append(1).Select(x => names[x]).Reverse().Select(n => new AnswerOption(n, n)).ToList(),
            Data = new()
            {
                ["answer"] = heroPos,
                ["explanation"] = $"La parole tourne dans le sens des aiguilles d'une montre. En partant du joueur à gauche du bouton : {options}."
            }
        };
    }

    // ------------------------------------------------------------
    // Préflop : ouverture 6-max 100 BB sans limpeur
    // ------------------------------------------------------------
    private Situation PreflopOpen(string id, PokerFormat f, Random rng)
    {
        // Index of the hero's seat in the raise-first-in order; the positions before it are the
        // ones that fold.
        var posIndex = rng.Next(PreflopCharts.RfiOrder.Length);
        // Seat name matching that index.
        var pos = PreflopCharts.RfiOrder[posIndex];
        // Two cards dealt from a fresh shuffle of the shared generator.
        var (c1, c2) = RandomHand(rng);
        // Hand class used to look up chart membership.
        var cls = HandClasses.Of(c1, c2);

        // Seuil d'ouverture : première position, dans l'ordre de parole,
        // dont la range d'ouverture contient la main.
        var cutoff = PreflopCharts.RfiOrder
            .Select((po, i) => (po, i))
            .Where(x => HandClasses.Expand(PreflopCharts.All
                .First(r => r.Id == $"cash6-100bb-RFI-{x.po}").Ranges["raise"]).Contains(cls))
            .Select(x => x.i)
            .DefaultIfEmpty(5)
            .Min();
        // The hand opens when the first seat that opens it is the hero's or an earlier one; a hand
        // in no chart gets cutoff 5 through `DefaultIfEmpty`.
        var shouldOpen = cutoff <= posIndex;
        // Seats between the hero and the threshold; 0 means the hand is exactly at the edge of the
        // hero's range.
        var gap = Math.Abs(cutoff - posIndex);

        // Closer to the threshold is harder. For example, cutoff 2 with the hero at index 3 gives
        // a gap of 1, so difficulty 4.
        int diff = gap switch { 0 => 5, 1 => 4, 2 => 3, 3 => 2, _ => 1 };

        // Grades for wrong options, keyed "severity:<option id>" with a `Verdict` name; the
        // correct option gets no entry.
        var severity = new Dictionary<string, string>();
        if (shouldOpen)
        {
            // When the hand should be opened, folding at the exact threshold is acceptable, one
            // seat past it is a minor error, and further is a major one.
            severity["severity:fold"] = (cutoff == posIndex ? Verdict.Acceptable : cutoff == posIndex - 1 ? Verdict.MinorError : Verdict.MajorError).ToString();
        }
        else
        {
            // When the hand should be folded, opening one seat too early is minor and anything
            // earlier is major.
            severity["severity:raise"] = (cutoff == posIndex + 1 ? Verdict.MinorError : Verdict.MajorError).ToString();
        }
        // Limping is a minor error only from the small blind and a major error everywhere else,
        // whatever the hand.
        severity["severity:limp"] = (pos == "SB" ? Verdict.MinorError : Verdict.MajorError).ToString();

        // Every position before the hero folds; for the first seat the list is empty and the
        // history says the hero speaks first.
        var history = PreflopCharts.RfiOrder.Take(posIndex).Select(x => $"{x} passe").ToList();
        // A pot of 1.5 BB is the two blinds; no option has an entry when it is the correct action
        // for the hand.
        return new Situation
        {
            Id = id,
            Skill = SkillId.PreflopOpen,
            Format = f,
            Difficulty = diff,
            Players = 6,
            HeroPosition = pos,
            HeroCards = new[] { c1, c2 },
            PotBb = 1.5,
            StackBb = 100,
            History = history.Count > 0 ? history : new[] { "Vous êtes le premier à parler." },
            Question = $"Cash game 6 joueurs, 100 BB. Tout le monde a passé jusqu'à vous en {pos}. Que faites-vous avec {Card.Format(c1, c2)} ?",
            Options = new[]
            {
                new AnswerOption("fold", "Passer"),
                new AnswerOption("limp", "Limper (suivre 1 BB)"),
                new AnswerOption("raise", "Ouvrir à 2,5 BB")
            },
            Data = severity
        };
    }

    // ------------------------------------------------------------
    // Préflop : défense en grosse blinde face à une ouverture
    // ------------------------------------------------------------
    private Situation BlindDefense(string id, PokerFormat f, Random rng)
    {
        // L'ouverture vient du bouton ou du cut-off.
        var villain = rng.Next(2) == 0 ? "BTN" : "CO";
        // Charts are looked up by id; `First` throws if no chart has this id.
        var chart = PreflopCharts.All.First(r => r.Id == $"cash6-100bb-BB-vs-{villain}-2.5");
        // The hero's cards come from a fresh shuffle.
        var (c1, c2) = RandomHand(rng);
        // Class used both for chart membership and as an index into the strength array.
        var cls = HandClasses.Of(c1, c2);

        // Classement de la référence : pour chaque main, le type de défense
        // dominant parmi les trois réponses possibles.
        var threeBet = HandClasses.Expand(chart.Ranges["3bet"]);
        // Call and 3-bet sets are expanded separately so the weakest defended hand can be found
        // across both.
        var call = HandClasses.Expand(chart.Ranges["call"]);
        // A class listed for 3-betting counts as a 3-bet even if it also appears in the call
        // range.
        var action = threeBet.Contains(cls) ? "3bet" : call.Contains(cls) ? "call" : "fold";

        // Écart à la main la plus faible défendue : près du seuil, le spot
        // est serré.
        var strength = _strength.Value;
        // Strength of the weakest hand the chart defends in any way; `Min` throws if both ranges
        // are empty.
        var marginal = call.Concat(threeBet).Min(i => strength[i]);
        // Distance from that threshold in average equity; it is measured against the weakest
        // defended hand even for folds.
        var distance = Math.Abs(strength[cls] - marginal);

        // 3-bet hands are fixed at tier 2; otherwise closer to the threshold is harder. For
        // example, a distance of 0.02 gives tier 4 and 0.08 gives tier 2.
        int diff = action == "3bet" ? 2 : distance < 0.015 ? 5 : distance < 0.03 ? 4 : distance < 0.06 ? 3 : distance < 0.1 ? 2 : 1;

        // Spots within 0.03 of the threshold soften the cost of picking the wrong side of it.
        var marginalSpot = distance < 0.03;
        var severity = new Dictionary<string, string>();
        // Grades follow the chart action for the class.
        switch (action)
        {
            case "3bet":
                // For a 3-bet hand, flatting keeps most of the value and is acceptable, while
                // folding is a major error.
                severity["severity:call"] = Verdict.Acceptable.ToString();
                severity["severity:fold"] = Verdict.MajorError.ToString();
                break;
            case "call":
                // For a calling hand, 3-betting is minor; folding is minor only near the
                // threshold.
                severity["severity:3bet"] = Verdict.MinorError.ToString();
                severity["severity:fold"] = (marginalSpot ? Verdict.MinorError : Verdict.MajorError).ToString();
                break;
            default:
                // For a folding hand, calling is minor only near the threshold, and 3-betting is
                // always major.
                severity["severity:call"] = (marginalSpot ? Verdict.MinorError : Verdict.MajorError).ToString();
                severity["severity:3bet"] = Verdict.MajorError.ToString();
                break;
        }

        // Positions before the opener fold; `TakeWhile` stops at the opener, so the button opener
        // follows UTG, HJ and CO folding.
        var history = new[] { "UTG", "HJ", "CO", "BTN" }.TakeWhile(x => x != villain)
            .Select(x => x + " passe").ToList();
        history.Add($"{villain} ouvre à 2,5 BB");
        // A cut-off open leaves the button still to act, and it folds.
        if (villain == "CO") history.Add("BTN passe");
        // The small blind always folds, leaving the hero heads-up.
        history.Add("SB passe");

        // The pot of 4 BB is the 2.5 BB open plus both blinds, and calling costs 1.5 BB on top of
        // the posted big blind.
        return new Situation
        {
            Id = id,
            Skill = SkillId.BlindDefense,
            Format = f,
            Difficulty = diff,
            Players = 6,
            HeroPosition = "BB",
            VillainPosition = villain,
            HeroCards = new[] { c1, c2 },
            PotBb = 4,
            ToCallBb = 1.5,
            StackBb = 100,
            History = history,
            Question = $"Vous êtes en grosse blinde avec {Card.Format(c1, c2)}. {villain} ouvre à 2,5 BB, la petite blinde passe. Que faites-vous ?",
            Options = new[]
            {
                new AnswerOption("fold", "Passer"),
                new AnswerOption("call", "Suivre 1,5 BB"),
                new AnswerOption("3bet", "Sur-relancer à 11 BB")
            },
            Data = severity
        };
    }

    // ------------------------------------------------------------
    // Calcul de cotes à la river : seuil de rentabilité
    // ------------------------------------------------------------

    // Trois ranges adverses, de la plus large à la plus serrée, pour que le
    // board et le sizing produisent une équité variée.
    private static readonly (string Range, string Label)[] VillainRanges =
    {
        ("22+,A2s+,K4s+,Q6s+,J7s+,T7s+,97s+,86s+,75s+,65s,54s,A2o+,K8o+,Q9o+,J9o+,T9o,98o", "range large (~50 % des mains)"),
        ("22+,A2s+,K8s+,Q9s+,J9s+,T9s,98s,87s,A8o+,KTo+,QTo+,JTo", "range moyenne (~30 % des mains)"),
        ("66+,A9s+,KTs+,QJs,AJo+,KQo", "range serrée (~15 % des mains)")
    };

    /// <summary>
    /// Returns null when the engine rejects the equity request, which makes `Create` try another
    /// deal.
    /// </summary>
    private Situation? PotOdds(string id, PokerFormat f, Random rng)
    {
        // One shuffle feeds both hero and board, so they never share a card.
        var deck = Shuffled(rng);
        // Hero takes the first two cards.
        var hero = deck.Take(2).ToArray();
        // A full five-card river board.
        var board = deck.Skip(2).Take(5).ToArray();
        // One of the three villain ranges, with the label shown to the player.
        var (villainRange, label) = VillainRanges[rng.Next(VillainRanges.Length)];
        // Pot before the bet, a whole number of BB from 6 to 40.
        var pot = Math.Round(6 + rng.NextDouble() * 34);
        // Bet sizes as fractions of the pot.
        var sizes = new[] { 0.33, 0.5, 0.75, 1.0, 1.5 };
        // Bet rounded to the nearest half BB. For example, a pot of 20 at 0.33 gives 13.2 half-BB
        // units, rounded to 13, so 6.5 BB.
        var call = Math.Round(pot * sizes[rng.Next(sizes.Length)] * 2) / 2;
        // Pot including the villain's bet, which is what the hero faces.
        var potAfter = pot + call;

        double heroEquity;
        try
        {
            // Equity against the whole range on the final board, requested with a fixed iteration
            // count and seed so the same spot asks for the same estimate.
            heroEquity = _engine.CalculateEquity(new EquityRequest
            {
                Players = new[] { string.Concat(hero.Select(c => c.ToString())), villainRange },
                Board = Card.Format(board),
                Iterations = 4000,
                Seed = 7
            }).Players[0].Equity;
        }
        catch (PokerEngineException)
        {
            // An engine error rejects only this candidate; `Create` counts it as a failed attempt.
            return null;
        }

        // The hero must win call / (pot after the bet + call) to break even. For example, a pot of
        // 20 and a bet of 10 give 10 / 40 = 0.25.
        var breakEven = call / (potAfter + call);
        // Distance between actual and required equity.
        var gap = Math.Abs(heroEquity - breakEven);
        // The closer the equity is to break-even, the harder the decision: gaps over 0.25 give
        // tier 1 and gaps of 0.04 or less give tier 5.
        var diff = gap > 0.25 ? 1 : gap > 0.15 ? 2 : gap > 0.08 ? 3 : gap > 0.04 ? 4 : 5;
        // No severity data: the two options are simply right or wrong. `PotBb` already includes
        // the villain's bet.
        return new Situation
        {
            Id = id,
            Skill = SkillId.PotOdds,
            Format = f,
            Difficulty = diff,
            Players = 2,
            HeroCards = hero,
            Board = board,
            VillainRange = villainRange,
            VillainRangeLabel = label,
            PotBb = potAfter,
            ToCallBb = call,
            StackBb = 100,
            History = new[] { $"River. Pot de {pot:0.#} BB.", $"L'adversaire mise {call:0.#} BB.", "Range supposée de l'adversaire : " + label + "." },
            Question = $"River : {Card.Format(board)}. Vous avez {Card.Format(hero)}. L'adversaire mise {call:0.#} BB dans un pot de {pot:0.#} BB. Suivez-vous ?",
            Options = new[] { new AnswerOption("fold", "Passer"), new AnswerOption("call", $"Suivre {call:0.#} BB") }
        };
    }

    // ------------------------------------------------------------
    // Force d'une main : reconnaître sa propre main sur le board
    // ------------------------------------------------------------

    // Libellés et définitions utilisés partout où l'on enseigne ces notions :
    // une même main y est appelée la même chose d'un écran à l'autre.
    public static readonly string[] MadeHandLabels =
    {
        "Rien (hauteur)", "Petite paire", "Paire moyenne",
        "Top paire, kicker faible", "Top paire bon kicker, ou paire supérieure au board",
        "Deux paires, ou brelan avec une paire du board", "Brelan avec une paire servie (set)",
        "Quinte, couleur ou mieux"
    };

    /// <summary>
    /// Indexed by the tier that `HandReading.Read` reports, in the same order as `MadeHandLabels`;
    /// `HandRead` reads the entry for the tier it finds.
    /// </summary>
    private static readonly string[] MadeHandDefinitions =
    {
        "Aucune de vos cartes ne s'associe au board : votre main vaut sa plus haute carte.",
        "Votre paire est sous la deuxième carte du board : elle bat surtout les bluffs.",
        "Votre paire est sous la plus haute carte du board : main d'abattage, à jouer prudemment.",
        "Top paire, mais votre deuxième carte (le kicker) est faible : les autres top paires vous battent souvent.",
        "Top paire avec un bon kicker, ou paire servie plus haute que tout le board : une main de valeur.",
        "Deux de vos cartes s'associent au board, ou une seule avec une paire déjà au board : forte, mais attention au board apparié.",
        "Paire servie + une carte du board : le set, très fort et bien caché.",
        "Une combinaison de cinq cartes (quinte, couleur, full…) qui utilise vos cartes."
    };

    /// <summary>
    /// One row per difficulty tier; `HandRead` picks a target tier uniformly from a row, so a
    /// repeated entry (tier 5 lists 5 twice) is drawn more often. The values are indices into the
    /// eight made-hand labels.
    /// </summary>
    private static readonly int[][] HandReadTiers =
    {
        new[] { 0, 4, 6, 3 },
        new[] { 0, 1, 2, 3, 4, 6 },
        new[] { 0, 1, 2, 3, 4, 5, 6, 7 },
        new[] { 0, 1, 2, 3, 4, 5, 6, 7 },
        new[] { 1, 2, 3, 4, 5, 5, 7, 0 }
    };

    // ------------------------------------------------------------
    // Spots d'exploitation : adapter sa décision au profil en face
    // ------------------------------------------------------------

    /// <summary>Un spot où la bonne réponse dépend surtout du profil adverse :
    /// la même situation demande l'inverse contre une autre personne.</summary>
    private enum ExploitSpot { ThinValue, Bluff, BluffCatch, Steal, ValueSize, FaceThreeBet, CBet }

    /// <summary>
    /// `Answer` is the correct option id; options in `Acceptable` are graded acceptable, those in
    /// `Major` major errors, and any other wrong option a minor error.
    /// </summary>
    private sealed record ExploitRule(string Answer, string[] Acceptable, string[] Major, string Why);

    // Réponses proposées pour chaque spot.
    private static readonly Dictionary<ExploitSpot, (string Id, string Label)[]> SpotOptions = new()
    {
        [ExploitSpot.ThinValue] = new[] { ("bet50", "Miser la moitié du pot (valeur)"), ("check", "Checker et aller à l'abattage") },
        [ExploitSpot.Bluff] = new[] { ("bet75", "Bluffer (trois quarts du pot)"), ("check", "Checker et abandonner le pot") },
        [ExploitSpot.BluffCatch] = new[] { ("call", "Suivre"), ("fold", "Passer") },
        [ExploitSpot.Steal] = new[] { ("raise", "Ouvrir à 2,5 BB"), ("fold", "Passer") },
        [ExploitSpot.ValueSize] = new[] { ("bet33", "Petite mise (un tiers du pot)"), ("bet100", "Grosse mise (le pot)"), ("check", "Checker") },
        [ExploitSpot.FaceThreeBet] = new[] { ("fold", "Passer"), ("call", "Suivre"), ("allin", "Tapis") },
        [ExploitSpot.CBet] = new[] { ("bet33", "Continuation bet (un tiers du pot)"), ("check", "Checker") }
    };

    /// <summary>La règle d'exploitation d'un spot contre un profil donné.</summary>
    private static ExploitRule? Rule(ExploitSpot spot, OpponentProfile p) => (spot, p) switch
    {
        (ExploitSpot.ThinValue, OpponentProfile.Station) => new ExploitRule("bet50", Array.Empty<string>(), Array.Empty<string>(),
            "Une calling station paie avec n'importe quelle paire, même plus faible que la vôtre : une mise de valeur « fine » rapporte. Checker vous fait rater ce gain."),
        (ExploitSpot.ThinValue, OpponentProfile.Maniac) => new ExploitRule("bet50", Array.Empty<string>(), Array.Empty<string>(),
            "Un maniaque qui checke la river a souvent raté son bluff ; il paie volontiers avec moins bien que vous : misez pour la valeur."),
        (ExploitSpot.ThinValue, OpponentProfile.Rock) => new ExploitRule("check", Array.Empty<string>(), Array.Empty<string>(),
            "Un joueur serré-passif ne paie qu'avec des mains meilleures que la vôtre : votre mise ne serait payée que par mieux. Checkez et allez à l'abattage."),
        (ExploitSpot.ThinValue, OpponentProfile.Tag) => new ExploitRule("check", Array.Empty<string>(), Array.Empty<string>(),
            "Un serré-agressif qui checke la river a une main moyenne ou rien : il passera les mains plus faibles et paiera avec les meilleures. Checkez."),
        (ExploitSpot.Bluff, OpponentProfile.Rock) => new ExploitRule("bet75", Array.Empty<string>(), Array.Empty<string>(),
            "Votre main ne gagne jamais à l'abattage, et un joueur serré-passif passe tout ce qui n'est pas très fort : c'est le profil idéal pour bluffer."),
        (ExploitSpot.Bluff, OpponentProfile.Tag) => new ExploitRule("bet75", Array.Empty<string>(), Array.Empty<string>(),
            "Un serré-agressif sait passer : son check montre de la faiblesse, et votre main ne gagne pas à l'abattage. Une mise crédible le fait passer souvent."),
        (ExploitSpot.Bluff, OpponentProfile.Station) => new ExploitRule("check", Array.Empty<string>(), new[] { "bet75" },
            "On ne bluffe pas une calling station : elle paie avec n'importe quelle paire. Abandonnez ce pot plutôt que d'y remettre des jetons."),
        (ExploitSpot.Bluff, OpponentProfile.Maniac) => new ExploitRule("check", Array.Empty<string>(), Array.Empty<string>(),
            "Un maniaque paie et relance beaucoup trop : votre bluff serait souvent payé. Gardez vos jetons pour vos mains fortes."),
        (ExploitSpot.BluffCatch, OpponentProfile.Maniac) => new ExploitRule("call", Array.Empty<string>(), new[] { "fold" },
            "Un maniaque mise gros avec beaucoup de bluffs : votre top paire est souvent devant. Passer ici, c'est le laisser vous voler."),
        (ExploitSpot.BluffCatch, OpponentProfile.Lag) => new ExploitRule("call", Array.Empty<string>(), Array.Empty<string>(),
            "Un large-agressif bluffe souvent à la river : votre main bat tous ses bluffs. Suivre est rentable contre lui."),
        (ExploitSpot.BluffCatch, OpponentProfile.Rock) => new ExploitRule("fold", Array.Empty<string>(), new[] { "call" },
            "Un joueur serré-passif ne mise gros à la river qu'avec une très grosse main : vous êtes presque toujours battu. Passez."),
        (ExploitSpot.BluffCatch, OpponentProfile.Station) => new ExploitRule("fold", Array.Empty<string>(), Array.Empty<string>(),
            "Une calling station suit beaucoup mais mise rarement : quand elle prend l'initiative avec une grosse mise, elle a une vraie main. Passez."),
        (ExploitSpot.Steal, OpponentProfile.Rock) => new ExploitRule("raise", Array.Empty<string>(), Array.Empty<string>(),
            "Les blindes serrées-passives défendent très peu : ouvrir au bouton les fait passer la plupart du temps, même avec une main moyenne."),
        (ExploitSpot.Steal, OpponentProfile.Tag) => new ExploitRule("raise", Array.Empty<string>(), Array.Empty<string>(),
            "Des blindes serrées passent souvent : depuis le bouton, une ouverture avec cette main est rentable."),
        (ExploitSpot.Steal, OpponentProfile.Maniac) => new ExploitRule("fold", Array.Empty<string>(), Array.Empty<string>(),
            "Un maniaque dans les blindes sur-relance très souvent : avec une main moyenne, vous devrez passer après avoir investi. Gardez vos jetons."),
        (ExploitSpot.Steal, OpponentProfile.Station) => new ExploitRule("fold", Array.Empty<string>(), Array.Empty<string>(),
            "Une calling station paie votre ouverture et vous suit jusqu'au bout : avec une main moyenne, vous ne volerez rien et jouerez hors de vos forces."),
        (ExploitSpot.ValueSize, OpponentProfile.Station) => new ExploitRule("bet100", Array.Empty<string>(), new[] { "check" },
            "Une calling station paie même les grosses mises : avec une très bonne main, faites grossir le pot au maximum."),
        (ExploitSpot.ValueSize, OpponentProfile.Maniac) => new ExploitRule("bet100", Array.Empty<string>(), new[] { "check" },
            "Un maniaque paie (et relance) avec beaucoup de mains : une grosse mise rapporte bien plus qu'une petite."),
        (ExploitSpot.ValueSize, OpponentProfile.Rock) => new ExploitRule("bet33", Array.Empty<string>(), Array.Empty<string>(),
            "Un joueur serré-passif passe face aux grosses mises s'il n'a pas une très bonne main : une petite mise se fait payer plus souvent."),
        (ExploitSpot.FaceThreeBet, OpponentProfile.Rock) => new ExploitRule("fold", Array.Empty<string>(), new[] { "allin" },
            "Un joueur serré-passif ne sur-relance qu'avec les toutes meilleures mains (QQ+, AK) : votre main est loin derrière. Passez."),
        (ExploitSpot.FaceThreeBet, OpponentProfile.Tag) => new ExploitRule("fold", new[] { "call" }, Array.Empty<string>(),
            "Les 3-bets d'un serré-agressif sont solides : votre main est souvent dominée. Passer est le plus simple ; suivre reste jouable en position."),
        (ExploitSpot.FaceThreeBet, OpponentProfile.Maniac) => new ExploitRule("allin", new[] { "call" }, new[] { "fold" },
            "Un maniaque sur-relance avec énormément de mains : la vôtre est largement devant sa range. Faites tapis (ou au moins suivez) : passer serait une grosse erreur."),
        (ExploitSpot.FaceThreeBet, OpponentProfile.Lag) => new ExploitRule("call", new[] { "allin" }, Array.Empty<string>(),
            "Un large-agressif sur-relance souvent et légèrement : votre main est assez forte pour continuer. Suivre est le plus solide."),
        (ExploitSpot.CBet, OpponentProfile.Rock) => new ExploitRule("bet33", Array.Empty<string>(), Array.Empty<string>(),
            "Un serré-passif passe dès qu'il n'a pas touché le flop : une petite continuation bet rapporte le pot très souvent."),
        (ExploitSpot.CBet, OpponentProfile.Tag) => new ExploitRule("bet33", Array.Empty<string>(), Array.Empty<string>(),
            "Sur un flop sec qui favorise le relanceur, un serré-agressif passe ses mains ratées : continuez avec une petite mise."),
        (ExploitSpot.CBet, OpponentProfile.Station) => new ExploitRule("check", Array.Empty<string>(), Array.Empty<string>(),
            "Une calling station paie le flop avec n'importe quoi : une continuation bet sans main ne la fera pas passer. Checkez et misez quand vous toucherez."),
        _ => null
    };

    /// <summary>Une donne honnête pour le spot : spot de valeur ou de bluff
    /// garanti sur la main et le board du joueur, spot préflop avec une main
    /// du domaine voulu. Lève une exception si aucun tirage ne convient.</summary>
    private static (Card[] hero, Card[] board) DealFor(ExploitSpot spot, Random rng)
    {
        // Number of board cards: none for the preflop spots, a flop for the c-bet and a full river
        // otherwise.
        var count = spot switch
        {
            ExploitSpot.Steal or ExploitSpot.FaceThreeBet => 0,
            ExploitSpot.CBet => 3,
            _ => 5
        };
        // Each try deals a fresh shuffle from the shared generator; after 5000 misses the method
        // throws.
        for (var tries = 0; tries < 5000; tries++)
        {
            // Hero and board come from the same shuffle, so no card repeats.
            var deck = Shuffled(rng);
            // Hero takes the first two cards.
            var hero = deck.Take(2).ToArray();
            // With a count of 0 the board is empty.
            var board = deck.Skip(2).Take(count).ToArray();

            // Preflop spots are judged only by the hero's class percentile in the preflop ranking.
            if (count == 0)
            {
                // Percentile of the hero's class, compared with fixed bounds below.
                var pct = PreflopRanking.Percentile(HandClasses.Of(hero[0], hero[1]));
                // A steal wants a middling hand, strictly between 0.32 and 0.55; facing a 3-bet
                // wants a strong but not premium hand, strictly between 0.05 and 0.12.
                if (spot == ExploitSpot.Steal ? pct is > 0.32 and < 0.55 : pct is > 0.05 and < 0.12)
                    return (hero, board);
                // Out-of-band preflop hands are redealt.
                continue;
            }

            // Made-hand tier and outs of the hero's hand on this board.
            var made = HandReading.Read(hero, board);
            // True when at least two board cards share a rank.
            var paired = board.GroupBy(c => c.Rank).Any(g => g.Count() >= 2);
            // Value spots need a modest made hand (tiers 2–3) or a bluff-catcher (3–4) on an
            // unpaired board, and value sizing needs tier 6 or better. Bluffs need no made hand,
            // with both hero cards below the board's top rank, a condition dropped after 3000
            // tries. The c-bet needs no hand on an unpaired three-suit flop topped by rank 9 or
            // more, hero ranks of 8 or more, and at most 6 outs.
            var ok = spot switch
            {
                ExploitSpot.ThinValue => made.Tier is >= 2 and <= 3 && !paired,
                ExploitSpot.Bluff => made.Tier == 0 && (hero.All(c => c.Rank < board.Max(b => b.Rank))
                    || (made.Tier == 0 && tries > 3000)),
                ExploitSpot.BluffCatch => made.Tier is >= 3 and <= 4 && !paired,
                ExploitSpot.ValueSize => made.Tier >= 6,
                ExploitSpot.CBet => made.Tier == 0 && !paired
                    && board.Select(c => c.Suit).Distinct().Count() == 3
                    && board.Max(c => c.Rank) >= 9
                    && hero.All(c => c.Rank >= 8)
                    && made.Outs <= 6,
                _ => false
            };
            // The first deal meeting the spot's rule is returned.
            if (ok) return (hero, board);
        }
        // `Create` does not catch this exception, so it reaches the caller.
        throw new InvalidOperationException($"Donne impossible pour {spot}");
    }

    /// <summary>
    /// Picks a spot and opponent profile that have a rule, deals cards that fit the spot, samples
    /// stats that look like the profile, and grades the options from the rule.
    /// </summary>
    private static Situation ExploitSpotSituation(string id, PokerFormat f, int d, Random rng)
    {
        // Rule for the drawn spot and profile; the loop ends only once it is non-null.
        ExploitRule? rule;
        // Initial values are overwritten on the first pass through the loop.
        var spot = ExploitSpot.ThinValue;
        // Starts as Unknown; a known profile is always drawn before use.
        var profile = OpponentProfile.Unknown;
        // Pairs without a rule are redrawn.
        do
        {
            // Every spot value has the same chance.
            var spots = Enum.GetValues<ExploitSpot>();
            spot = spots[rng.Next(spots.Length)];
            // Only known profiles are drawn, so the opponent is never Unknown.
            profile = Profiles.Known[rng.Next(Profiles.Known.Count)];
            rule = Rule(spot, profile);
        } while (rule is null);

        // Deals only after a rule exists, so the hand suits the spot.
        var (hero, board) = DealFor(spot, rng);
        // The sample size runs one tier easier than the tier itself: tiers 1 and 2 both get the
        // largest samples, and tier 5 gets the tier-4 range.
        var readStake = Math.Max(1, d - 1);
        // Hands observed, used for stat sampling.
        var hands = HandsFor(readStake, rng);
        // Stats whose classification matches the profile when one of the samples did; the
        // sampler's last-sample fallback keeps the result non-null here.
        var stats = SampleStats(profile, hands, rng);
        // Tiers 1–2 name the profile outright; higher tiers show only the stats, passing `d >= 4`
        // to `Describe`.
        var sayProfile = d <= 2 ? $"Votre adversaire est un joueur « {Profiles.Name(profile)} » : {stats.Describe(false)}"
            : $"Votre adversaire affiche : {stats.Describe(d >= 4)}";

        // Street and board text, shown in the history.
        string context;
        // Pot and amount to call are set per spot.
        double pot, toCall;
        // Positions and story sentence, also set per spot.
        string heroPos, villainPos, story;
        // Each case sets pot, call, positions and story in one place.
        switch (spot)
        {
            // Thin value: a river pot of 10–19 BB that the villain checks to the hero.
            case ExploitSpot.ThinValue:
                // No bet to call; the hero has position.
                pot = 10 + rng.Next(10); toCall = 0; heroPos = "BTN"; villainPos = "BB";
                // Story for the checked river.
                story = $"Vous avez suivi jusqu'à la river en position. L'adversaire checke. Pot : {pot} BB.";
                // The context follows the board length.
                context = board.Length == 3 ? "Flop " + Card.Format(board) : "River " + Card.Format(board); break;
            // Bluff: a river pot of 10–21 BB, checked to the hero.
            case ExploitSpot.Bluff:
                // No bet to call; the hero is in the cut-off.
                pot = 10 + rng.Next(12); toCall = 0; heroPos = "CO"; villainPos = "BB";
                // Story of the missed draw.
                story = $"Votre tirage a raté. L'adversaire checke la river. Pot : {pot} BB.";
                // River context.
                context = "River " + Card.Format(board); break;
            // Bluff-catch: the villain bets the full pot, so the amount to call equals a pot of
            // 14–25 BB.
            case ExploitSpot.BluffCatch:
                // The call amount equals the pot.
                pot = 14 + rng.Next(12); toCall = pot; heroPos = "BTN"; villainPos = "BB";
                // Story of the pot-sized bet.
                story = $"L'adversaire mise le pot à la river : {toCall} BB dans un pot de {pot} BB.";
                // River context.
                context = "River " + Card.Format(board); break;
            // Steal: an unopened pot of just the blinds.
            case ExploitSpot.Steal:
                // No call; button against the big blind.
                pot = 1.5; toCall = 0; heroPos = "BTN"; villainPos = "BB";
                // Both blinds share the profile.
                story = "Tout le monde a passé jusqu'à vous. Les deux blindes ont le même profil.";
                // Preflop context.
                context = "Avant le flop"; break;
            // Value sizing: a river pot of 12–23 BB, checked to the hero.
            case ExploitSpot.ValueSize:
                // No call; the hero is on the button.
                pot = 12 + rng.Next(12); toCall = 0; heroPos = "BTN"; villainPos = "BB";
                // Story of the strong hand.
                story = $"L'adversaire checke la river. Pot : {pot} BB. Vous avez une main très forte.";
                // River context.
                context = "River " + Card.Format(board); break;
            // Facing a 3-bet: pot 13 BB = 2.5 open + 9 three-bet + both blinds; calling costs 9 −
            // 2.5 = 6.5 BB.
            case ExploitSpot.FaceThreeBet:
                // Cut-off against the button.
                pot = 13; toCall = 6.5; heroPos = "CO"; villainPos = "BTN";
                // The effective stack is 40 BB, matching `StackBb` below.
                story = "Vous avez ouvert à 2,5 BB au cut-off ; le bouton sur-relance à 9 BB. Tapis effectif : 40 BB.";
                // Preflop context.
                context = "Avant le flop"; break;
            // Remaining spot, the c-bet: a 5.5 BB pot after a 2.5 BB button open called by the big
            // blind.
            default:
                // No call; button against the big blind.
                pot = 5.5; toCall = 0; heroPos = "BTN"; villainPos = "BB";
                // Story of the missed flop.
                story = $"Vous avez ouvert au bouton, la grosse blinde a suivi puis checke le flop. Pot : {pot} BB. Vous n'avez rien touché.";
                // Flop context.
                context = "Flop " + Card.Format(board); break;
        }

        // Options in the order listed for the spot.
        var options = SpotOptions[spot].Select(o => new AnswerOption(o.Id, o.Label)).ToList();
        // `profile` and `spot` are stored alongside the answer as enum names.
        var data = new Dictionary<string, string>
        {
            ["answer"] = rule.Answer,
            ["profile"] = profile.ToString(),
            ["spot"] = spot.ToString()
        };
        // Each wrong option is graded by the rule: listed as acceptable, listed as major,
        // otherwise minor. For example, a bluff-catch against Rock has answer fold and grades call
        // as a major error.
        foreach (var o in options.Where(o => o.Id != rule.Answer))
            data["severity:" + o.Id] = (rule.Acceptable.Contains(o.Id) ? Verdict.Acceptable
                : rule.Major.Contains(o.Id) ? Verdict.MajorError : Verdict.MinorError).ToString();
        // The acceptable options are also stored as a comma-separated list, only when there are
        // any.
        if (rule.Acceptable.Length > 0) data["acceptable"] = string.Join(",", rule.Acceptable);

        // Classification of the sampled stats, used only for its explanation text.
        var read = Profiles.Classify(stats);
        var facts = new List<string>();
        // From tier 3, the profile name and the classifier's reasoning are shown after the answer,
        // since those tiers hide the name in the question.
        if (d > 2) facts.Add("Lecture : " + Profiles.Name(profile) + ". " + read.Reason);
        // The rule's explanation follows.
        facts.Add(rule.Why);
        // Closing sentence shared by every spot.
        facts.Add("Contre un joueur inconnu, on jouerait la référence ; ici, ses habitudes changent la meilleure décision : c'est le jeu exploitant.");
        // Facts are joined with '|', so none of these texts may contain that character.
        data["facts"] = string.Join("|", facts);

        // Difficulty is the tier itself; the stack is 40 BB only for the 3-bet spot.
        return new Situation
        {
            Id = id,
            Skill = SkillId.Exploit,
            Format = f,
            Difficulty = d,
            Players = 6,
            HeroPosition = heroPos,
            VillainPosition = villainPos,
            HeroCards = hero,
            Board = board,
            PotBb = pot,
            ToCallBb = toCall,
            StackBb = spot == ExploitSpot.FaceThreeBet ? 40 : 100,
            History = new[] { context, sayProfile },
            Question = $"Vous avez {Card.Format(hero)}. {story} Que faites-vous ?",
            Options = options,
            Data = data
        };
    }

    // ------------------------------------------------------------
    // Profil d'un adversaire : classer un joueur à ses statistiques
    // ------------------------------------------------------------

    /// <summary>Prototype d'échantillon pour produire, par simulation, des
    /// statistiques typiques d'un profil.</summary>
    private sealed record Prototype(double Vpip, double Pfr, double Af, double Wtsd, double ThreeBet, double FoldCBet);

    /// <summary>
    /// Target rates per profile: VPIP, PFR and WTSD are fractions of hands, Af is an aggression
    /// ratio, and 3-bet and fold-to-c-bet are per-chance rates; any other profile gets middling
    /// values.
    /// </summary>
    private static Prototype Proto(OpponentProfile p) => p switch
    {
        OpponentProfile.Tag => new Prototype(0.21, 0.17, 2.6, 0.26, 0.07, 0.55),
        OpponentProfile.Lag => new Prototype(0.36, 0.28, 3.2, 0.28, 0.12, 0.40),
        OpponentProfile.Rock => new Prototype(0.13, 0.05, 1.0, 0.24, 0.02, 0.65),
        OpponentProfile.Station => new Prototype(0.50, 0.07, 0.6, 0.40, 0.02, 0.20),
        OpponentProfile.Maniac => new Prototype(0.66, 0.50, 4.5, 0.33, 0.30, 0.25),
        _ => new Prototype(0.27, 0.15, 1.7, 0.27, 0.06, 0.45)
    };

    /// <summary>Binomiale par sommation de tirages successifs.</summary>
    private static int Binomial(Random rng, int n, double p)
    {
        // Count of successes; n of 0 or less returns 0.
        var x = 0;
        // One uniform draw per trial, so cost grows with n.
        for (var i = 0; i < n; i++)
            if (rng.NextDouble() < p) x++;
        // The count lies between 0 and n.
        return x;
    }

    /// <summary>Tire des tables de stats qui ressemblent au profil et dont le
    /// classement redonne bien ce profil ; à défaut, rend le dernier tirage.</summary>
    private static OpponentStats? SampleStats(OpponentProfile target, int hands, Random rng)
    {
        // Target rates for the requested profile.
        var p = Proto(target);
        // Latest sample, returned if none classifies as the target.
        OpponentStats? anyway = null;
        // Up to 300 fresh samples.
        for (var t = 0; t < 300; t++)
        {
            // Every counter is derived from the observed hand count.
            var s = new OpponentStats { Hands = hands };
            // Hands played voluntarily.
            s.Vpip = Binomial(rng, hands, p.Vpip);
            // Raises are sampled among the voluntarily played hands at PFR/VPIP, so PFR over all
            // hands stays near the target. For example, Tag gives 0.17 / 0.21 ≈ 0.81, and the
            // guard avoids dividing by zero.
            s.Pfr = Binomial(rng, s.Vpip, p.Vpip <= 0 ? 0 : p.Pfr / p.Vpip);
            // Flops seen come from the played hands plus a tenth of all hands, each seen three
            // times in four, and at least 1.
            s.SawFlop = Math.Max(1, Binomial(rng, s.Vpip + hands / 10, 0.75));
            // Showdowns reached, out of flops seen.
            s.Showdowns = Binomial(rng, s.SawFlop, p.Wtsd);
            // Postflop decisions, about 1.2 per flop seen and at least 2.
            var decisions = Math.Max(2, Binomial(rng, s.SawFlop * 2, 0.6));
            // With success rate Af/(1+Af), aggressive actions divided by calls comes out near Af.
            // For example, Af 3 gives 0.75, about three bets or raises per call.
            s.Aggressive = Binomial(rng, decisions, p.Af / (1 + p.Af));
            // Calls are the remaining decisions.
            s.Calls = decisions - s.Aggressive;
            // One 3-bet chance per five hands, at least 1.
            s.ThreeBetChances = Math.Max(1, hands / 5);
            // 3-bets taken out of those chances.
            s.ThreeBets = Binomial(rng, s.ThreeBetChances, p.ThreeBet);
            // One c-bet faced per three flops seen, at least 1.
            s.FoldToCBetChances = Math.Max(1, s.SawFlop / 3);
            // Folds to a c-bet.
            s.FoldsToCBet = Binomial(rng, s.FoldToCBetChances, p.FoldCBet);
            // Kept as the fallback.
            anyway = s;
            // The first sample the classifier labels as the target is returned.
            if (Profiles.Classify(s).Profile == target) return s;
        }
        // Non-null after the loop, which always runs.
        return anyway;
    }

    /// <summary>Nombre de mains observées selon l'étape, comme à la table.</summary>
    private static int HandsFor(int d, Random rng) => d switch
    {
        1 => 150 + rng.Next(150),
        2 => 80 + rng.Next(70),
        3 => 45 + rng.Next(55),
        4 => 28 + rng.Next(35),
        _ => 18 + rng.Next(25)
    };

    /// <summary>Exercice de profil : des statistiques tirées pour un profil
    /// connu, que le joueur doit classer.</summary>
    private static Situation OpponentReadSpot(string id, PokerFormat f, int d, Random rng)
    {
        // À partir du palier 3, parfois un tout petit échantillon, trop court
        // pour conclure.
        var inconnu = d >= 3 && rng.NextDouble() < 0.15;
        // For a too-small sample the intended answer is Unknown.
        var profile = inconnu ? OpponentProfile.Unknown : Profiles.Known[rng.Next(Profiles.Known.Count)];
        // A too-small sample has 6–14 hands; otherwise the size follows the tier.
        var hands = inconnu ? 6 + rng.Next(9) : HandsFor(d, rng);
        // Even a tiny sample is drawn from a real profile, so its numbers look like a style.
        var stats = SampleStats(inconnu ? Profiles.Known[rng.Next(Profiles.Known.Count)] : profile, hands, rng);
        // The classification decides the answer.
        var read = Profiles.Classify(stats);
        // The expected answer is the classifier's verdict, not the profile used to draw the stats.
        var actual = read.Profile;

        // One option per known profile, in `Profiles.Known` order.
        var options = Profiles.Known.Select(p => new AnswerOption(p.ToString(), Profiles.Name(p))).ToList();
        // From tier 3 the player can also answer that the sample is too short.
        if (d >= 3) options.Add(new AnswerOption(OpponentProfile.Unknown.ToString(), Profiles.Name(OpponentProfile.Unknown)));

        // The answer is stored as the profile enum name.
        var data = new Dictionary<string, string> { ["answer"] = actual.ToString() };
        // Every non-answer option gets a severity.
        foreach (var o in options)
        {
            // Option ids are profile enum names, so they parse back.
            var guess = Enum.Parse<OpponentProfile>(o.Id);
            // The correct option is skipped.
            if (guess == actual) continue;
            // Any confusion involving Unknown, or between profiles that `Profiles.Close` pairs, is
            // minor; others are major.
            var close = actual == OpponentProfile.Unknown || guess == OpponentProfile.Unknown
                || Profiles.Close(actual, guess);
            // Grade stored per option id.
            data["severity:" + o.Id] = (close ? Verdict.MinorError : Verdict.MajorError).ToString();
        }

        // The classifier's explanation comes first.
        var facts = new List<string> { read.Reason };
        if (actual == OpponentProfile.Unknown)
            facts.Add("Sur si peu de mains, quelques coups suffisent à tout changer : continuez à observer avant de coller une étiquette.");
        else
        {
            // Signature sentence naming the profile.
            facts.Add($"Un joueur « {Profiles.Name(actual)} » {Profiles.Signature(actual)}.");
            // Main advice against that profile.
            var tip = Profiles.MainTip(actual);
            // The tip's first letter is lowercased so it reads as the end of the sentence.
            facts.Add($"Contre lui : {char.ToLowerInvariant(tip[0]) + tip[1..]}");
            // Sample-size comment: 100 hands or more is solid, 40–99 enough to act on, fewer still
            // to confirm.
            facts.Add($"Confiance {read.Confidence} ({hands} mains) : {(hands >= 100 ? "l'échantillon est solide." : hands >= 40 ? "assez pour agir, en restant attentif." : "à confirmer sur les mains suivantes.")}");
        }
        data["facts"] = string.Join("|", facts);

        // Tier 3 and above pass true to `Describe`.
        return new Situation
        {
            Id = id,
            Skill = SkillId.OpponentRead,
            Format = f,
            Difficulty = d,
            Players = 6,
            History = new[] { $"Après {hands} mains à la même table ({Skills.FormatName(f).ToLowerInvariant()})", "Statistiques observées : " + stats.Describe(d >= 3) },
            Question = "Quel est le profil de ce joueur ?",
            Options = options,
            Data = data
        };
    }

    /// <summary>
    /// Adds a French gloss to the four opening seats and the small blind; other names are returned
    /// unchanged.
    /// </summary>
    private static string PositionName(string pos) => pos switch
    {
        "UTG" => "UTG (premier à parler)",
        "HJ" => "HJ (hijack)",
        "CO" => "CO (cut-off)",
        "BTN" => "BTN (bouton)",
        "SB" => "SB (petite blinde)",
        _ => pos
    };

    /// <summary>
    /// Opening seats in speaking order; the first-open scenario uses index 4 for "never".
    /// </summary>
    private static readonly string[] OpenPositions = { "UTG", "HJ", "CO", "BTN" };

    /// <summary>
    /// Width answers in percent, sorted ascending; scenario 2 grades by index distance in this
    /// array.
    /// </summary>
    private static readonly int[] WidthChoices = { 10, 15, 20, 27, 35, 41, 55 };

    /// <summary>Lecture de ranges : appartenance d'une main à une range,
    /// largeur d'une range d'ouverture, ou première position d'où une main
    /// s'ouvre.</summary>
    private static Situation RangeReadSpot(string id, PokerFormat f, int d, Random rng)
    {
        // Scenario 0 picks the hand inside a range and 1 the hand outside it, 2 estimates a
        // range's width, and 3 asks from which seat a hand first opens; tier 1 never gets scenario
        // 3.
        var scenario = rng.Next(d <= 1 ? 3 : 4);
        // Explanation sentences, joined with '|' at the end.
        var facts = new List<string>();
        // Answer, severities and facts.
        var data = new Dictionary<string, string>();
        // Set by each scenario branch.
        string question, context;
        // Set by each branch.
        List<AnswerOption> options;

        // Both membership scenarios share this branch.
        if (scenario <= 1)
        {
            // Below tier 3 only opening ranges are used, and the small-blind opening range is left
            // out at tier 1.
            var pool = RangeSpots.All.Where(s => d >= 3 || s.Id.StartsWith("rfi-"))
                .Where(s => s.Id != "rfi-SB" || d >= 2).ToList();
            // Spot drawn uniformly from the pool.
            var spot = pool[rng.Next(pool.Count)];
            // The reference range of that spot.
            var range = spot.Reference;

            // Une main du bon côté de la range et trois de l'autre, plus ou
            // moins proches de sa frontière selon le palier.
            var exclude = new HashSet<int>();
            // The correct hand sits on the asked-for side: inside for scenario 0, outside for
            // scenario 1.
            var right = PickHand(range, scenario == 0, d, rng, exclude);
            // Excluded so no hand appears twice among the options.
            exclude.Add(right);
            // Three hands from the other side.
            var wrong = new List<int>();
            for (var i = 0; i < 3; i++)
            {
                // Distractors come from the opposite side, at the same tier distance from the
                // boundary.
                var hand = PickHand(range, scenario != 0, d, rng, exclude);
                // Excluded so no hand repeats.
                exclude.Add(hand);
                // Added to the distractors.
                wrong.Add(hand);
            }

            // Shuffled by random sort keys, so the correct hand's place varies; option ids are
            // class names.
            options = wrong.Append(right).OrderBy(_ => rng.Next()).ToList()
                .Select(c => new AnswerOption(HandClasses.Name(c), HandLabel(c))).ToList();
            // The answer is the class name.
            data["answer"] = HandClasses.Name(right);

            // Opening spot ids start with "rfi-" followed by the position.
            var isOpening = spot.Id.StartsWith("rfi-");
            // `Id[4..]` drops the "rfi-" prefix; non-opening spots are told apart by an id ending
            // in "call".
            var where = isOpening
                ? "s'ouvre depuis " + PositionName(spot.Id[4..])
                : spot.Id.EndsWith("call") ? "la grosse blinde paie" : "la grosse blinde sur-relance";
            // The question wording follows the scenario and the spot type.
            question = scenario == 0
                ? isOpening
                    ? "Laquelle de ces mains s'ouvre depuis " + PositionName(spot.Id[4..]) + " ?"
                    : spot.Description + " Laquelle de ces mains fait partie de cette range ?"
                : isOpening
                    ? "Laquelle de ces mains ne s'ouvre PAS depuis " + PositionName(spot.Id[4..]) + " ?"
                    : spot.Description + " Laquelle de ces mains n'en fait PAS partie ?";
            // Opening spots describe the situation; others use the spot title.
            context = isOpening
                ? "Ouverture " + spot.Id[4..] + " · 6 joueurs, 100 BB, tout le monde a passé jusqu'à vous"
                : spot.Title;

            // Range width as a whole percentage, followed by the range text.
            facts.Add($"Range « {spot.Title} » : environ {RangeGrid.Percent(range):P0} des mains, soit {RangeText.Format(range)}.");
            // Names the correct hand and its side.
            facts.Add(scenario == 0
                ? $"{HandClasses.Name(right)} {where} ; les trois autres mains n'en font pas partie."
                : $"{HandClasses.Name(right)} est hors de cette range ; les trois autres mains en font partie.");
            // General reason for the range shape.
            facts.Add(isOpening
                ? "Plus vous êtes tôt dans la parole, plus il reste de joueurs derrière vous qui peuvent avoir mieux : la range se resserre."
                : "Face à une ouverture, la grosse blinde a déjà payé 1 BB et ferme l'action : elle défend large, mais pas n'importe quoi.");
            // Every wrong hand here is a major error.
            foreach (var wrongId in options.Where(o => o.Id != data["answer"]))
                data["severity:" + wrongId.Id] = Verdict.MajorError.ToString();
        }
        else if (scenario == 2)
        {
            // One opening seat drawn uniformly from the raise-first-in order.
            var pos = MelnoVel.Core.Strategy.PreflopCharts.RfiOrder[rng.Next(MelnoVel.Core.Strategy.PreflopCharts.RfiOrder.Length)];
            // That seat's opening range.
            var range = RangeSpots.Get("rfi-" + pos).Reference;
            // Range width in percent.
            var pct = RangeGrid.Percent(range) * 100;

            // Nearest width choice, with ties going to the smaller. For example, 24 % gives 27,
            // since 3 is less than 4.
            int answer = WidthChoices.OrderBy(w => Math.Abs(w - pct)).First();
            // Index of the answer in `WidthChoices`.
            var idx = Array.IndexOf(WidthChoices, answer);
            // Débutant : des réponses très éloignées de la bonne (10 ou 55 %)
            // pour que l'ordre de grandeur soit net ; avancé : des voisines qui
            // demandent une estimation fine.
            var choices = new SortedSet<int> { answer };
            // From tier 3 the nearest choices by index are offered; below that the farthest. For
            // example, with answer 27, tier 1 offers 10, 55 and 15, while tier 3 offers 20, 35 and
            // 15.
            foreach (var w in WidthChoices.Where(w => w != answer).OrderBy(w =>
                d >= 3 ? Math.Abs(Array.IndexOf(WidthChoices, w) - idx) : -Math.Abs(Array.IndexOf(WidthChoices, w) - idx)).Take(3))
                choices.Add(w);
            // The `SortedSet` lists the four options in ascending order.
            options = choices.Select(w => new AnswerOption(w.ToString(), $"Environ {w} %")).ToList();
            // The answer is the percentage as text.
            data["answer"] = answer.ToString();
            // Every other option gets a grade.
            foreach (var o in options.Where(o => o.Id != data["answer"]))
            {
                // Distance in positions within `WidthChoices`.
                var gap = Math.Abs(Array.IndexOf(WidthChoices, int.Parse(o.Id)) - idx);
                // The immediate neighbour is minor; anything farther is major.
                data["severity:" + o.Id] = (gap == 1 ? Verdict.MinorError : Verdict.MajorError).ToString();
            }

            // Question naming the seat.
            question = "Environ quelle part des mains ouvre-t-on depuis " + PositionName(pos) + " ?";
            // Shared context for opening spots.
            context = "Ouverture " + pos + " · 6 joueurs, 100 BB, tout le monde a passé jusqu'à vous";
            // Exact width, rounded, and range text.
            facts.Add($"Depuis {pos}, la range d'ouverture représente environ {pct:0} % des mains : {RangeText.Format(range)}.");
            // Fixed reference widths.
            facts.Add("Repères à 6 joueurs : UTG ≈ 15 %, HJ ≈ 19 %, CO ≈ 27 %, BTN ≈ 41 %, SB ≈ 36 %. Chaque place vers le bouton élargit la range.");
        }
        else
        {
            // Une main tirée dans la tranche propre à une position, ou hors
            // de toute range d'ouverture.
            var ranges = OpenPositions.Select(p => RangeSpots.Get("rfi-" + p).Reference).ToList();
            // The last range is the button's, the widest of the four used here.
            var widest = ranges[^1];
            // 0–3 picks a seat's own band; 4 picks a hand no seat opens.
            var target = rng.Next(5);
            int cls;
            // A hand outside the button range, drawn at tier 3 or above so it stays near the
            // boundary.
            if (target == 4)
                cls = PickHand(widest, false, Math.Max(3, d), rng, new HashSet<int>());
            else
            {
                // Hands that open at the target seat but not at the seat before it. `rng.Next` on
                // an empty band returns 0, so the indexing fails.
                var band = Enumerable.Range(0, HandClasses.Count).Where(c => ranges[target].Contains(c) && (target == 0 || !ranges[target - 1].Contains(c))).ToList();
                // Uniform pick within the band.
                cls = band[rng.Next(band.Count)];
            }

            // The answer comes from membership of the drawn hand, not from the band target; -1
            // means no seat opens it.
            var firstOpen = Enumerable.Range(0, 4).FirstOrDefault(i => ranges[i].Contains(cls), -1);
            // No opening seat gives the answer "never".
            var answer = firstOpen < 0 ? "never" : OpenPositions[firstOpen];
            // Four seats plus "never", in that order.
            options = OpenPositions.Select(p => new AnswerOption(p, "Dès " + PositionName(p))).Append(new AnswerOption("never", "Jamais, même au bouton")).ToList();
            // The answer is a seat name or "never".
            data["answer"] = answer;
            // "Never" counts as index 4 so distances can be measured.
            var correct = firstOpen < 0 ? 4 : firstOpen;
            // Every other option gets a grade.
            foreach (var o in options.Where(o => o.Id != data["answer"]))
            {
                // Option index on the same scale.
                var guess = o.Id == "never" ? 4 : Array.IndexOf(OpenPositions, o.Id);
                // A neighbouring seat is minor; farther is major.
                data["severity:" + o.Id] = (Math.Abs(guess - correct) == 1 ? Verdict.MinorError : Verdict.MajorError).ToString();
            }

            // The question shows the hand with its nature.
            question = "Avec " + HandLabel(cls) + ", à partir de quelle position ouvre-t-on quand tout le monde a passé ?";
            // Context with the class name.
            context = "Votre main : " + HandClasses.Name(cls) + " · 6 joueurs, 100 BB, tout le monde a passé jusqu'à vous";
            // The explanation depends on where the hand first opens.
            facts.Add(firstOpen < 0
                ? HandClasses.Name(cls) + " ne fait partie d'aucune range d'ouverture, même au bouton : on la passe."
                : firstOpen == 0
                    ? HandClasses.Name(cls) + " est assez forte pour s'ouvrir dès UTG, donc depuis toutes les positions."
                    : $"{HandClasses.Name(cls)} s'ouvre dès {OpenPositions[firstOpen]}, mais pas depuis {OpenPositions[firstOpen - 1]} : avant, trop de joueurs restent à parler.");
            // States the nesting rule shown to the player.
            facts.Add("Une main ouverte depuis une position s'ouvre aussi depuis toutes les positions plus proches du bouton.");
        }

        // Facts joined with '|'.
        data["facts"] = string.Join("|", facts);
        // Difficulty is the tier as given.
        return new Situation
        {
            Id = id,
            Skill = SkillId.RangeRead,
            Format = f,
            Difficulty = d,
            Players = 6,
            History = new[] { context },
            Question = question,
            Options = options,
            Data = data
        };
    }

    /// <summary>Nom de la classe de main, avec sa nature : paire, assorties
    /// ou dépareillées.</summary>
    private static string HandLabel(int c)
    {
        // Class name, the base of the label.
        var name = HandClasses.Name(c);
        // Pairs are marked, names ending in 's' are suited, and everything else is offsuit.
        return HandClasses.IsPair(c) ? name + " (paire)"
            : name.EndsWith('s') ? name + " (assorties)" : name + " (dépareillées)";
    }

    /// <summary>
    /// Picks a class on the requested side of the range, avoiding excluded ones, from the slice
    /// matching the tier.
    /// </summary>
    private static int PickHand(IReadOnlySet<int> range, bool inside, int d, Random rng, ISet<int> exclude)
    {
        // Share of hands in the range, on the same scale as the class percentile.
        var width = RangeGrid.Percent(range);
        // Classes sorted farthest first by the gap between their percentile and the range width,
        // so early entries are clear-cut and late ones sit near the boundary.
        var ordered = Enumerable.Range(0, HandClasses.Count).Where(c => range.Contains(c) == inside && !exclude.Contains(c))
            .Select(c => (c, gap: Math.Abs(PreflopRanking.Percentile(c) - width))).OrderByDescending(x => x.gap).ToList();
        // Number of eligible classes.
        var n = ordered.Count;
        // Tier d takes the d-th fifth of the list: tier 1 the clearest hands, tier 5 the closest
        // to the boundary.
        var from = (int)(n * (d - 1) / 5.0);
        // At least one entry. For example, 40 classes at tier 2 give entries 8–15.
        var to = Math.Max(from + 1, (int)(n * d / 5.0));
        // Slice for this tier.
        var band = ordered.Skip(from).Take(to - from).ToList();
        // An empty slice falls back to the whole list.
        return (band.Count > 0 ? band : ordered)[rng.Next(Math.Max(1, band.Count > 0 ? band.Count : ordered.Count))].c;
    }

    /// <summary>Exercice de lecture de main : on tire une main et un board
    /// visant une force donnée, le joueur désigne la force de sa meilleure
    /// main. Le palier fixe la longueur du board et la présence de boards
    /// appariés.</summary>
    private static Situation HandRead(string id, PokerFormat f, int d, Random rng)
    {
        // Target tier from the row for difficulty d; `Create` keeps d between 1 and 5.
        var target = HandReadTiers[d - 1][rng.Next(HandReadTiers[d - 1].Length)];
        // Filled by the loop.
        Card[] hero = Array.Empty<Card>(), board = Array.Empty<Card>();
        // Placeholder read, replaced once a deal is read.
        MelnoVel.Core.Training.HandRead read = new(0, "", 0, false, false, false, false, false);
        // Board length, set each try.
        var size = 3;
        // Up to 4000 deals; the loop stops when a deal reaches the target tier, and the answer
        // always comes from the read rather than from the target.
        for (var tries = 0; tries < 4000; tries++)
        {
            // Fresh shuffle each try.
            var deck = Shuffled(rng);
            // Tiers 1–2 use the flop, tier 3 the flop or turn, tier 4 the turn or river, tier 5
            // the river.
            size = d > 2 ? d switch { 3 => 3 + rng.Next(2), 4 => 4 + rng.Next(2), _ => 5 } : 3;
            // Hero takes the first two cards.
            hero = deck.Take(2).ToArray();
            // Board of the chosen length.
            board = deck.Skip(2).Take(size).ToArray();
            // True when two board cards share a rank.
            var paired = board.GroupBy(c => c.Rank).Any(g => g.Count() >= 2);
            // Paired boards are kept out of tiers 1–3.
            if (d <= 3 && paired) continue;
            // At tier 5, during the first 2000 tries half of the unpaired boards are dropped,
            // which favours paired ones.
            if (d == 5 && !paired && tries < 2000 && rng.Next(2) == 0) continue;
            // Tier and draws for this deal.
            read = HandReading.Read(hero, board);
            // A deal reaching the target ends the search.
            if (read.Tier == target) break;
        }

        // Recomputed for the final board.
        var boardPaired = board.GroupBy(c => c.Rank).Any(g => g.Count() >= 2);
        // The answer is the made-hand tier, matching option ids 0–7.
        var madeTier = read.Tier;
        // The street name follows the board length.
        var context = size switch { 3 => "Flop", 4 => "Turn", _ => "River" };
        // Rank values index into "23456789TJQKA", 0 being a deuce.
        var high = board.Max(c => c.Rank);
        // The made hand, its definition, the top board card and a paired-board warning.
        var facts = new List<string>
        {
            $"Vous avez : {read.Made}.",
            MadeHandDefinitions[read.Tier],
            "Plus haute carte du board : " + "23456789TJQKA"[high] +
                (boardPaired ? " · board apparié : méfiez-vous des brelans et des fulls adverses" : "") + "."
        };
        // A draw line appears only when the read reports a draw with outs.
        if (read.Draws != "" && read.Outs > 0) facts.Add($"En plus : {read.Draws} ({read.Outs} outs).");

        // Choix imposé : chaque force est nommée clairement, sans demander
        // de vocabulaire.
        return new Situation
        {
            Id = id,
            Skill = SkillId.HandRead,
            Format = f,
            Difficulty = Math.Clamp(d, 1, 5),
            Players = 2,
            HeroCards = hero,
            Board = board,
            History = new[] { $"{context} : {Card.Format(board)}" },
            Question = $"{context} : {Card.Format(board)}. Vous avez {Card.Format(hero)}. Qu'avez-vous exactement ?",
            Options = MadeHandLabels.Select((l, i) => new AnswerOption(i.ToString(), l)).ToList(),
            Data = new() { ["answer"] = madeTier.ToString(), ["facts"] = string.Join("|", facts) }
        };
    }

    // ------------------------------------------------------------
    // Tirages : suivre ou passer selon les cotes
    // ------------------------------------------------------------
    private Situation? Draw(string id, PokerFormat f, Random rng)
    {
        // The flop one time in three, otherwise the turn.
        var flop = rng.Next(3) == 0;
        // Gutshots count as draws one time in three.
        var allowGutshot = rng.Next(3) == 0;
        // Kept outside the loop for the villain search.
        Card[] deck = Array.Empty<Card>(), hero = Array.Empty<Card>(), board = Array.Empty<Card>();
        // Set once a deal shows a draw.
        MelnoVel.Core.Training.HandRead? draw = null;
        // Up to 400 deals.
        for (var tries = 0; tries < 400 && draw is null; tries++)
        {
            // The shuffled list is copied into an array.
            deck = Shuffled(rng).ToArray();
            // Hero takes the first two cards.
            hero = deck.Take(2).ToArray();
            // Flop or turn board.
            board = deck.Skip(2).Take(flop ? 3 : 4).ToArray();
            // Read of the hero's hand on this board.
            var read = HandReading.Read(hero, board);
            // The hero must have no made hand and hold a flush draw or open-ender, or a gutshot
            // when allowed.
            if (read.Tier == 0 && (read.FlushDraw || read.OpenEnded || (read.Gutshot && allowGutshot)))
                draw = read;
        }
        // No draw found means `Create` retries.
        if (draw is null) return null;

        // L'adversaire a une main faite meilleure que celle du joueur.
        var rest = deck.Skip(2 + board.Length).ToList();
        // Hero's current hand value, to beat.
        var heroValue = _engine.EvaluateHand(hero.Concat(board)).Value;
        // First qualifying pair.
        Card[]? villain = null;
        // Walks the undealt cards in disjoint consecutive pairs until one qualifies.
        for (var i = 0; i + 1 < rest.Count && villain is null; i += 2)
        {
            // Candidate villain hand.
            var candidate = new[] { rest[i], rest[i + 1] };
            // Villain made tier on the same board.
            var tier = HandReading.Read(candidate, board).Tier;
            // The villain needs a made hand in tiers 4–6 that already beats the hero.
            if (tier is >= 4 and <= 6 && _engine.EvaluateHand(candidate.Concat(board)).Value > heroValue)
                villain = candidate;
        }
        // No such pair means `Create` retries.
        if (villain is null) return null;

        // Villain cards as text for the equity request.
        var villainHand = string.Concat(villain.Select(c => c.ToString()));
        // Pot from 6 to 30 BB, whole.
        var pot = Math.Round(6 + rng.NextDouble() * 24);
        // On the flop the bet is a shove of 1.2–3 pots in whole BB; on the turn it is a pot
        // fraction rounded to half a BB.
        var bet = flop
            ? Math.Round(pot * (1.2 + rng.NextDouble() * 1.8))
            : Math.Round(pot * new[] { 0.2, 0.25, 0.33, 0.4, 0.5, 0.75, 1.0 }[rng.Next(7)] * 2) / 2;

        // Set by the request below.
        double heroEquity;
        // An engine error rejects the deal.
        try
        {
            // Equity against the exact villain hand, requested with a fixed iteration count and
            // seed.
            heroEquity = _engine.CalculateEquity(new EquityRequest
            {
                Players = new[] { string.Concat(hero.Select(c => c.ToString())), villainHand },
                Board = Card.Format(board),
                Iterations = 4000,
                Seed = 7
            }).Players[0].Equity;
        }
        catch (PokerEngineException)
        {
            // `Create` counts this as a failed attempt.
            return null;
        }

        // Pot including the bet.
        var potAfter = pot + bet;
        // Same break-even as the river odds exercise. For example, a pot of 10 and a bet of 5 give
        // 5 / 20 = 0.25.
        var breakEven = bet / (potAfter + bet);
        // Equity margin against the price.
        var gap = Math.Abs(heroEquity - breakEven);
        // Thresholds tighter than the river odds exercise: gaps over 0.2 give tier 1 and 0.035 or
        // less give tier 5.
        var diff = gap > 0.2 ? 1 : gap > 0.12 ? 2 : gap > 0.07 ? 3 : gap > 0.035 ? 4 : 5;
        // Street label.
        var street = flop ? "Flop" : "Turn";
        // Data keeps the out count, the draw text and the cards to come: 2 on the flop, 1 on the
        // turn.
        return new Situation
        {
            Id = id,
            Skill = SkillId.Draws,
            Format = f,
            Difficulty = diff,
            Players = 2,
            HeroCards = hero,
            Board = board,
            VillainRange = villainHand,
            VillainRangeLabel = "une main faite meilleure que la vôtre (au moins une paire)",
            PotBb = potAfter,
            ToCallBb = bet,
            StackBb = 100,
            History = new[]
            {
                $"{street}. Pot de {pot:0.#} BB.",
                flop ? $"L'adversaire fait tapis : {bet:0.#} BB." : $"L'adversaire mise {bet:0.#} BB.",
                "On suppose que l'adversaire a déjà une main faite meilleure que la vôtre."
            },
            Question = $"{street} : {Card.Format(board)}. Vous avez {Card.Format(hero)}, {draw.Draws}. L'adversaire {(flop ? "fait tapis pour" : "mise")} {bet:0.#} BB dans un pot de {pot:0.#} BB. Suivez-vous ?",
            Options = new[] { new AnswerOption("fold", "Passer"), new AnswerOption("call", $"Suivre {bet:0.#} BB") },
            Data = new() { ["outs"] = draw.Outs.ToString(), ["draw"] = draw.Draws, ["to_come"] = flop ? "2" : "1" }
        };
    }

    // ------------------------------------------------------------
    // Outs : combien de cartes qui font progresser la main ?
    // ------------------------------------------------------------
    private Situation? Outs(string id, PokerFormat f, Random rng)
    {
        // One shuffle for both hands and the board.
        var deck = Shuffled(rng);
        // Hero takes the first two cards.
        var hero = deck.Take(2).ToArray();
        // Villain takes the next two.
        var villain = deck.Skip(2).Take(2).ToArray();
        // A turn one time in three, a flop otherwise.
        var boardLen = rng.Next(3) == 0 ? 4 : 3;
        // Board after the four hole cards.
        var board = deck.Skip(4).Take(boardLen).ToArray();
        // Current hero value.
        var heroValue = _engine.EvaluateHand(hero.Concat(board)).Value;
        // Current villain value.
        var villainValue = _engine.EvaluateHand(villain.Concat(board)).Value;
        // Le joueur doit être derrière : les outs sont les cartes qui le
        // font passer devant.
        if (heroValue >= villainValue) return null;

        // Outs are the cards that put the hero ahead of the known villain hand.
        var outs = _engine.CalculateOuts(string.Concat(hero.Select(c => c.ToString())),
            string.Concat(villain.Select(c => c.ToString())), Card.Format(board));
        // Counts of 0 or above 21 are rejected.
        if (outs.Count is < 1 or > 21) return null;

        // Starts at 1, plus one above 6 outs, one above 12 and one on the flop. For example, 8
        // flop outs give 3.
        var diff = 1 + (outs.Count > 6 ? 1 : 0) + (outs.Count > 12 ? 1 : 0) + (boardLen != 4 ? 1 : 0);

        // Cartes qui améliorent la main sans la faire passer devant : elles
        // rendent le compte plus piégeux.
        var used = hero.Concat(villain).Concat(board).ToHashSet();
        // Unseen cards that raise the hero's hand category without being outs.
        var improvingCards = Card.FullDeck().Count(c => !used.Contains(c)
            && _engine.EvaluateHand(hero.Concat(board).Append(c)).Category
                > _engine.EvaluateHand(hero.Concat(board)).Category
            && !outs.Cards.Contains(c));
        // Such cards make the count harder by one level.
        if (improvingCards > 0) diff++;
        // Keeps the tier at 5 or below.
        diff = Math.Clamp(diff, 1, 5);

        // Les autres propositions sont la vraie quantité décalée de quelques
        // unités (sans doublon, jamais négative).
        var offered = new SortedSet<int> { outs.Count };
        // Deltas are tried in random order until four options exist; four positive deltas are
        // always valid, so four are reached.
        foreach (var delta in new[] { -2, 1, 2, -4, 4, 3, -1 }.OrderBy(_ => rng.Next()))
        {
            // Stop at four.
            if (offered.Count >= 4) break;
            // Candidate count.
            var n = outs.Count + delta;
            // Negative counts are skipped; duplicates are absorbed by the set.
            if (n >= 0) offered.Add(n);
        }

        // Street name.
        var phase = boardLen == 3 ? "Flop" : "Turn";
        // Option ids are the counts as text, sorted ascending by the set; no Data is attached.
        return new Situation
        {
            Id = id,
            Skill = SkillId.Outs,
            Format = f,
            Difficulty = diff,
            Players = 2,
            HeroCards = hero,
            VillainCards = villain,
            Board = board,
            History = new[] { phase + " : " + Card.Format(board), "L'adversaire montre " + Card.Format(villain) + "." },
            Question = $"{phase} {Card.Format(board)}. Vous avez {Card.Format(hero)}, l'adversaire {Card.Format(villain)}. Combien avez-vous d'outs pour passer devant à la prochaine carte ?",
            Options = offered.Select(o => new AnswerOption(o.ToString(), $"{o} out{(o > 1 ? "s" : "")}")).ToList()
        };
    }

    // ------------------------------------------------------------
    // Estimer l'équité : le joueur choisit la fourchette qui contient son
    // équité.
    // ------------------------------------------------------------
    private Situation? EquityQuiz(string id, PokerFormat f, int targetDifficulty, Random rng)
    {
        // One shuffle for both hands and the flop.
        var deck = Shuffled(rng);
        // Hero takes the first two cards.
        var hero = deck.Take(2).ToArray();
        // Villain takes the next two.
        var villain = deck.Skip(2).Take(2).ToArray();
        // Tapis préflop deux fois sur trois aux paliers élevés, une fois sur
        // trois sinon.
        var preflop = targetDifficulty >= 3 ? rng.Next(3) != 0 : rng.Next(3) == 0;
        // Preflop has an empty board.
        var board = preflop ? Array.Empty<Card>() : deck.Skip(4).Take(3).ToArray();
        // Preflop equity comes from the class table; flop equity from the engine with a fixed
        // seed.
        var equity = preflop
            ? _table.Value[HandClasses.Of(hero[0], hero[1]), HandClasses.Of(villain[0], villain[1])]
            : _engine.CalculateEquity(new EquityRequest
            {
                Players = new[] { string.Concat(hero.Select(c => c.ToString())), string.Concat(villain.Select(c => c.ToString())) },
                Board = Card.Format(board),
                Iterations = 3000,
                Seed = 3
            }).Players[0].Equity;

        // Distance to the nearest of these four values; equities near them are harder.
        var gap = new[] { 0.25, 0.45, 0.55, 0.75 }.Min(x => Math.Abs(equity - x));
        // Preflop adds one level. For example, a flop equity of 0.52 is 0.03 from 0.55, giving
        // tier 4.
        var diff = (gap > 0.12 ? 1 : gap > 0.07 ? 2 : gap > 0.035 ? 3 : 4) + (preflop ? 1 : 0);
        // Options come from the strategy service's equity buckets; their index is the id.
        return new Situation
        {
            Id = id,
            Skill = SkillId.Equity,
            Format = f,
            Difficulty = Math.Clamp(diff, 1, 5),
            Players = 2,
            HeroCards = hero,
            VillainCards = villain,
            Board = board,
            History = preflop
                ? new[] { "Les deux joueurs sont à tapis avant le flop." }
                : new[] { "Flop : " + Card.Format(board), "Les deux joueurs sont à tapis." },
            Question = preflop
                ? $"Tapis préflop : {Card.Format(hero)} contre {Card.Format(villain)}. Quelle est votre équité ?"
                : $"Flop {Card.Format(board)} : {Card.Format(hero)} contre {Card.Format(villain)}, à tapis. Quelle est votre équité ?",
            Options = StrategyService.EquityBucketLabels.Select((l, i) => new AnswerOption(i.ToString(), l)).ToList()
        };
    }

    // ------------------------------------------------------------
    // Push/fold tournoi
    // ------------------------------------------------------------
    private Situation PushFold(string id, PokerFormat f, int targetDifficulty, Random rng)
    {
        // Tournament format posts an ante of 1/8 BB per player.
        var ante = f == PokerFormat.Mtt ? 0.125 : 0;
        // Le palier fixe la fourchette de tapis effectif.
        var stack = targetDifficulty switch
        {
            1 => rng.Next(3, 8),
            2 => rng.Next(5, 11),
            3 => rng.Next(8, 15),
            4 => rng.Next(10, 20),
            _ => rng.Next(12, 26)
        };
        // Heads-up: the hero is the small blind or the big blind, equally likely.
        var heroSb = rng.Next(2) == 0;
        // Hand from a fresh shuffle.
        var (c1, c2) = RandomHand(rng);

        // A skeleton with placeholder difficulty 3, so the strategy service can evaluate it.
        var skeleton = new Situation
        {
            Id = id,
            Skill = SkillId.PushFold,
            Format = f,
            Difficulty = 3,
            Players = 2,
            HeroPosition = heroSb ? "SB" : "BB",
            VillainPosition = heroSb ? "BB" : "SB",
            HeroCards = new[] { c1, c2 },
            StackBb = stack,
            AnteBb = ante,
            PotBb = 1.5 + 2 * ante + (heroSb ? 0 : stack - 0.5),
            ToCallBb = heroSb ? 0 : stack - 1,
            History = new[]
            {
                $"{Skills.FormatName(f)}, tapis effectif {stack} BB{(ante > 0 ? ", ante 1/8 BB" : "")}.",
                heroSb ? "Tous les joueurs passent jusqu'à vous en petite blinde." : "Tous passent, la petite blinde fait tapis."
            },
            Question = heroSb
                ? $"Tapis effectif {stack} BB. Tout le monde passe jusqu'à vous en petite blinde avec {Card.Format(c1, c2)}. Tapis ou passe ?"
                : $"Tapis effectif {stack} BB. La petite blinde fait tapis. Vous êtes en grosse blinde avec {Card.Format(c1, c2)}. Suivez-vous ?",
            Options = heroSb
                ? new[] { new AnswerOption("fold", "Passer"), new AnswerOption("push", $"Tapis ({stack} BB)") }
                : new[] { new AnswerOption("fold", "Passer"), new AnswerOption("call", $"Suivre ({stack - 1} BB)") }
        };

        // Le palier est déduit de l'écart d'EV entre les options.
        var analyze = _strategy.Evaluate(skeleton);
        // Spread between the best and worst option EVs.
        var spread = Math.Abs(analyze.EvBb.Values.Max() - analyze.EvBb.Values.Min());
        // A wide spread is easy: over 1 BB gives tier 1, 0.1 BB or less gives tier 5.
        var tight = spread > 1 ? 1 : spread > 0.5 ? 2 : spread > 0.25 ? 3 : spread > 0.1 ? 4 : 5;
        // Same spot, with the measured difficulty.
        return skeleton with { Difficulty = tight };
    }

    // ------------------------------------------------------------
    // Post-flop heads-up en cash : le bouton ouvre à 2,5 BB, la grosse
    // blinde suit et checke.
    // ------------------------------------------------------------
    private const string ButtonOpen = "cash6-100bb-RFI-BTN";

    /// <summary>Tire une main de la range d'ouverture, pondérée par le nombre
    /// de combinaisons de chaque classe.</summary>
    private static (Card, Card) FromRange(string referenceId, Random rng)
    {
        // Classes in the button opening range, sorted so the weighted walk follows a fixed order.
        var range = HandClasses.Expand(PreflopCharts.All
            .First(r => r.Id == referenceId).Ranges["raise"]).OrderBy(c => c).ToList();
        // Total number of combinations.
        var total = range.Sum(HandClasses.Combos);
        // Uniform index over all combinations.
        var pick = rng.Next(total);
        // Subtracts each class's combinations until the index goes negative.
        foreach (var cls in range)
        {
            // For example, with classes of 6, 4 and 12 combos, pick 7 falls in the second class.
            pick -= HandClasses.Combos(cls);
            // Cards sampled within the chosen class.
            if (pick < 0) return HandClasses.SampleCards(cls, rng);
        }
        // Last class if the walk ends.
        return HandClasses.SampleCards(range[^1], rng);
    }

    /// <summary>Difficulté déduite de l'écart entre les deux meilleures options.</summary>
    private static int GapDifficulty(IEnumerable<double> evs, double scale)
    {
        // EVs from best to worst.
        var ordered = evs.OrderByDescending(x => x).ToList();
        // Gap between the two best options relative to the scale; fewer than two options give tier
        // 1.
        var gap = ordered.Count < 2 ? 1 : (ordered[0] - ordered[1]) / Math.Max(1e-9, scale);
        // For example, EVs 1.2 and 0.8 on a 5.5 scale give 0.073, so tier 4.
        return gap > 0.25 ? 1 : gap > 0.15 ? 2 : gap > 0.08 ? 3 : gap > 0.04 ? 4 : 5;
    }

    private Situation CBet(string id, PokerFormat f, Random rng)
    {
        // Hero hand from the button opening range.
        var (c1, c2) = FromRange(ButtonOpen, rng);
        // A second shuffle supplies the flop, skipping the hero's cards.
        var board = Shuffled(rng).Where(c => c != c1 && c != c2).Take(3).ToArray();
        // Hero cards as an array.
        var hero = new[] { c1, c2 };
        // A 5.5 BB pot; the extra argument is a stable hash of the id, so every attempt under one
        // id passes the same value.
        var analysis = _strategy.Postflop.CBet(hero, board, 5.5,
            StrategyService.StableHash(id));

        // Difficulty from the EV gap over the pot; stack 97.5 BB after the open.
        return new Situation
        {
            Id = id,
            Skill = SkillId.CBet,
            Format = f,
            Difficulty = GapDifficulty(analysis.Evs.Values, 5.5),
            Players = 2,
            HeroPosition = "BTN",
            VillainPosition = "BB",
            HeroCards = hero,
            Board = board,
            PotBb = 5.5,
            StackBb = 97.5,
            VillainRangeLabel = "défense de grosse blinde contre le bouton",
            History = new[]
            {
                "Vous ouvrez à 2,5 BB au bouton, la petite blinde passe, la grosse blinde suit.",
                $"Flop : {Card.Format(board)} · pot de 5,5 BB.",
                "La grosse blinde checke."
            },
            Question = $"Flop {Card.Format(board)}. Vous avez {Card.Format(hero)} au bouton et la grosse blinde checke. Que faites-vous ?",
            Options = new[]
            {
                new AnswerOption("check", "Checker"),
                new AnswerOption("bet33", "Miser 2 BB (1/3 du pot)"),
                new AnswerOption("bet75", "Miser 4 BB (3/4 du pot)")
            }
        };
    }

    private Situation RiverBet(string id, PokerFormat f, Random rng)
    {
        // Hero hand from the button opening range.
        var (c1, c2) = FromRange(ButtonOpen, rng);
        // A river board from a second shuffle, skipping the hero's cards.
        var board = Shuffled(rng).Where(c => c != c1 && c != c2).Take(5).ToArray();
        // Possible pots in BB.
        var pots = new[] { 8d, 12, 16, 20, 26 };
        // One drawn uniformly.
        var pot = pots[rng.Next(pots.Length)];
        // Mise standard : les trois quarts du pot, arrondis au demi-BB.
        var probe = Math.Round(pot * 0.75 * 2) / 2;
        // Hero cards as an array.
        var hero = new[] { c1, c2 };
        // River analysis for the hero hand and pot.
        var analysis = _strategy.Postflop.River(hero, board, pot);

        // Stack assumes each player put in half the pot; for example, a pot of 20 leaves 90 BB.
        return new Situation
        {
            Id = id,
            Skill = SkillId.RiverBet,
            Format = f,
            Difficulty = GapDifficulty(analysis.Evs.Values, pot),
            Players = 2,
            HeroPosition = "BTN",
            VillainPosition = "BB",
            HeroCards = hero,
            Board = board,
            PotBb = pot,
            StackBb = 100 - pot / 2,
            VillainRangeLabel = "défense de grosse blinde arrivée à la river",
            History = new[]
            {
                "Vous avez ouvert au bouton, la grosse blinde a suivi.",
                $"La main est arrivée à la river : {Card.Format(board)} · pot de {pot:0.#} BB.",
                "La grosse blinde checke."
            },
            Question = $"River {Card.Format(board)}, pot de {pot:0.#} BB. Vous avez {Card.Format(hero)} au bouton et la grosse blinde checke. Que faites-vous ?",
            Options = new[]
            {
                new AnswerOption("check", "Checker (abattage)"),
                new AnswerOption("bet75", $"Miser {probe:0.#} BB (3/4 du pot)")
            }
        };
    }

    // ------------------------------------------------------------
    // Spot ICM : en fin de tournoi, la valeur des jetons n'est pas linéaire
    // et freine les prises de risque.
    // ------------------------------------------------------------

    /// <returns>Null si les tapis tirés ne conviennent pas.</returns>
    private Situation? IcmSpot(string id, PokerFormat f, Random rng)
    {
        // The bubble two times in three.
        var bulle = rng.Next(3) != 0;
        // Four players on the bubble, three in the money.
        var players = bulle ? 4 : 3;
        // Prize shares in percent.
        var payouts = new[] { 50d, 30, 20 };
        // Big blind in chips.
        var bb = new[] { 300d, 400, 600 }[rng.Next(3)];
        // Random weights between 0.35 and 1.35.
        var weights = Enumerable.Range(0, players).Select(_ => 0.35 + rng.NextDouble()).ToArray();
        // Stacks share 13,500 chips by weight, rounded to hundreds, with a floor of 2 BB.
        var stacks = weights.Select(x => Math.Max(2 * bb,
                Math.Round(x / weights.Sum() * 13500 / 100) * 100)).ToArray();
        // The biggest stack absorbs the rounding.
        var topUp = Array.IndexOf(stacks, stacks.Max());
        // After this the total is exactly 13,500, which can leave that stack below 2 BB.
        stacks[topUp] += 13500 - stacks.Sum();

        // Seat 0 is the hero, in the big blind.
        var me = stacks[0];
        // Seat 1 is the small blind who shoves.
        var villainStack = stacks[1];
        // Rejects spots where the shorter stack exceeds 25 BB or any stack is under 2 BB.
        if (Math.Min(me, villainStack) / bb > 25 || stacks.Any(x => x < 2 * bb)) return null;

        // Invariant culture, so stored numbers parse the same everywhere.
        string Inv(double x) => x.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // Hero hand.
        var hero = RandomHand(rng);
        // The call is capped by the effective stack.
        var call = Math.Min(me, villainStack);
        // Other seats are listed as numbered players.
        var others = Enumerable.Range(2, players - 2)
            .Select(i => $"Joueur {i - 1} : {stacks[i]:N0} jetons ({stacks[i] / bb:0.#} BB)").ToList();

        // PotBb is the shove plus the hero's big blind. For example, with bb 400 and a 3,000-chip
        // shove the pot is 8.5 BB and the call 6.5 BB.
        var skeleton = new Situation
        {
            Id = id,
            Skill = SkillId.Icm,
            Format = f,
            Difficulty = 3,
            Players = players,
            HeroPosition = "BB",
            VillainPosition = "SB",
            HeroCards = new[] { hero.Item1, hero.Item2 },
            StackBb = me / bb,
            PotBb = (villainStack + bb) / bb,
            ToCallBb = (call - bb) / bb,
            History = new[]
            {
                $"{Skills.FormatName(f)} · {players} joueurs restants · gains 50 / 30 / 20 % pour les 3 premiers{(bulle ? " : c'est la bulle" : "")}.",
                $"Blindes {bb / 2:N0} / {bb:N0}.",
                $"Vous (grosse blinde) : {me:N0} jetons ({me / bb:0.#} BB) · petite blinde : {villainStack:N0} jetons ({villainStack / bb:0.#} BB)."
            }.Concat(others).Concat(new[] { "Tout le monde passe, la petite blinde fait tapis." }).ToList(),
            Question = $"{(bulle ? "Bulle" : "Places payées")} : {players} joueurs, gains 50 / 30 / 20 %. La petite blinde ({villainStack / bb:0.#} BB) fait tapis. " +
                $"Vous êtes en grosse blinde avec {Card.Format(hero.Item1, hero.Item2)} et {me / bb:0.#} BB. Suivez-vous ?",
            Options = new[]
            {
                new AnswerOption("fold", "Passer"),
                new AnswerOption("call", $"Suivre ({(call - bb) / bb:0.#} BB)")
            },
            Data = new() { ["stacks"] = string.Join(";", stacks.Select(Inv)), ["bb"] = Inv(bb), ["payouts"] = string.Join(";", payouts.Select(Inv)) }
        };

        // Le palier vient de l'écart entre les deux premières valeurs de
        // l'analyse ICM.
        var analysis = _strategy.IcmAnalysis(skeleton);
        // Spread between the analysis's two values.
        var spread = Math.Abs(analysis.Item2 - analysis.Item1);
        // Over 3 gives tier 1; 0.3 or less gives tier 5.
        var tight = spread > 3 ? 1 : spread > 1.5 ? 2 : spread > 0.7 ? 3 : spread > 0.3 ? 4 : 5;
        // Returns the skeleton with the measured difficulty.
        return skeleton with { Difficulty = tight };
    }

    // ------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------
    private static (Card, Card) RandomHand(Random rng)
    {
        // Fresh shuffle of the full deck.
        var deck = Shuffled(rng);
        // First two cards, always distinct.
        return (deck[0], deck[1]);
    }

    /// <summary>
    /// Fisher–Yates shuffle of a full deck, driven only by the given generator.
    /// </summary>
    private static List<Card> Shuffled(Random rng)
    {
        // A new 52-card list each call.
        var deck = Card.FullDeck().ToList();
        // From the last card down to the second.
        for (var i = deck.Count - 1; i > 0; i--)
        {
            // Swap partner from 0 to i.
            var j = rng.Next(i + 1);
            (deck[i], deck[j]) = (deck[j], deck[i]);
        }
        // Each call consumes 51 draws from the generator.
        return deck;
    }
}
