/*
 * Turns a player's attempt history and per-skill ratings into a diagnosis: error tendencies, a
 * play style, calculation bias, speed and EV averages, strengths, priorities and advice text. A
 * decision error is classified by comparing the aggression levels of the chosen and recommended
 * options, and a math error by comparing its numeric answers. Analyze splits attempts into
 * decision and math sets, weights the tendency counts and derives two leans that StyleOf maps to a
 * profile. It then builds a PlayerDiagnosis whose MainTendencies drive skill boosts and advice.
 * Every member works only from its arguments and the static read-only tables.
 */
namespace MelnoVel.Core.Academy;

using MelnoVel.Core.Strategy;

/// <summary>
/// Moteur de diagnostic : transforme l'historique de l'utilisateur en verdicts
/// lisibles (« trop serré »), en profil de jeu et en conseils ciblés. Entièrement pur.
/// </summary>
public static class Diagnosis
{
    /// <summary>
    /// Niveau d'agressivité d'une décision (0 passif → 4 maximal), indépendant de
    /// l'habillage des actions (« call », « limp », « bet75 »…) ; -1 pour une action
    /// non reconnue.
    /// </summary>
    public static int Aggression(string option) => option switch
    {
        "fold" => 0,
        "check" => 1,
        "call" or "limp" => 2,
        "bet33" => 3,
        "3bet" or "push" or "raise" or "bet75" => 4,
        _ => -1,
    };

    /// <summary>
    /// Tendance d'une erreur : écart d'agressivité entre l'option choisie et la
    /// recommandée. <c>null</c> quand l'écart n'est pas interprétable en
    /// tendance (équivalents comme call/limp, ou action non reconnue).
    /// </summary>
    public static Tendency? TendencyOf(string chosen, string recommended)
    {
        // Both options go through the same scale, so differently named actions at one level
        // compare as equal.
        int c = Aggression(chosen), r = Aggression(recommended);
        // Equal levels give no tendency, as with call versus limp (both 2), and neither does an
        // option unknown to the scale.
        if (c < 0 || r < 0 || c == r) return null;
        // The fold checks come before the level comparison, so a wrong fold is always too tight
        // rather than too passive; for example, fold instead of call gives TooTight.
        if (c == 0) return Tendency.TooTight;          // fold alors qu'il fallait jouer
        if (r == 0) return Tendency.TooLoose;          // jouer alors qu'il fallait passer
        // Otherwise the direction of the gap decides: check (1) instead of bet75 (4) gives
        // TooPassive, and bet75 instead of check gives TooAggressive.
        return c < r ? Tendency.TooPassive : Tendency.TooAggressive;
    }

    /// <summary>
    /// Compétences associées à chaque tendance, par ordre d'importance.
    /// </summary>
    public static IReadOnlyList<SkillId> SkillsFor(Tendency t) => t switch
    {
        Tendency.TooTight => new[] { SkillId.BlindDefense, SkillId.PushFold, SkillId.PotOdds },
        Tendency.TooLoose => new[] { SkillId.PotOdds, SkillId.Draws, SkillId.PreflopOpen, SkillId.Icm, SkillId.BlindDefense },
        Tendency.TooPassive => new[] { SkillId.CBet, SkillId.RiverBet, SkillId.PreflopOpen },
        Tendency.TooAggressive => new[] { SkillId.RiverBet, SkillId.CBet, SkillId.Icm },
        _ => new[] { SkillId.Outs, SkillId.HandRead, SkillId.Equity, SkillId.Draws },
    };

    /// <summary>Compétences « techniques » qui entrent dans le score de précision.</summary>
    public static readonly IReadOnlySet<SkillId> DecisionSkills = new HashSet<SkillId>
    {
        SkillId.PreflopOpen, SkillId.BlindDefense, SkillId.PotOdds, SkillId.PushFold,
        SkillId.CBet, SkillId.RiverBet, SkillId.Icm, SkillId.Draws,
    };

    /// <summary>
    /// Attempts in these skills skip tendency classification and feed the over/under estimation
    /// counts and the math accuracy.
    /// </summary>
    public static readonly IReadOnlySet<SkillId> MathSkills = new HashSet<SkillId>
    {
        SkillId.Outs, SkillId.Equity, SkillId.HandRead,
    };

    /// <summary>Libellé d'une tendance.</summary>
    public static string Name(Tendency t) => t switch
    {
        Tendency.TooTight => "Trop serré",
        Tendency.TooLoose => "Trop large",
        Tendency.TooPassive => "Trop passif",
        Tendency.TooAggressive => "Trop agressif",
        _ => "Calculs approximatifs",
    };

    /// <summary>Explication courte d'une tendance.</summary>
    public static string Explain(Tendency t) => t switch
    {
        Tendency.TooTight => "Vous passez des mains qu'il était rentable de jouer.",
        Tendency.TooLoose => "Vous continuez avec des mains qu'il fallait passer.",
        Tendency.TooPassive => "Vous suivez ou checkez quand miser ou relancer rapportait plus.",
        Tendency.TooAggressive => "Vous misez ou relancez quand checker ou suivre était meilleur.",
        _ => "Vos estimations d'outs et d'équité manquent de précision.",
    };

    /// <summary>
    /// Profil comportemental du joueur, du plus spécifique au plus général,
    /// d'après ses penchants serré/large et passif/agressif.
    /// </summary>
    private static PlayStyle StyleOf(double tightLean, double aggrLean, double accuracy, int decisions)
    {
        // Below four decisions the leans rest on too few points, so the style is reported as still
        // unknown.
        if (decisions < 4)
            return new PlayStyle("unknown", "À découvrir",
                "Pas encore assez de décisions pour dégager un style.",
                "Faites l'évaluation complète ou quelques séances d'exercices.");

        // A lean must pass 0.06 in either direction to count; for example, 10 decisions with a
        // TooTight weight of 3 and a TooLoose weight of 1 give 0.2, which reads as tight.
        bool tight = tightLean > 0.06, loose = tightLean < -0.06;
        bool passive = aggrLean > 0.06, aggr = aggrLean < -0.06;
        // The combined profiles are tested first, so a player who is both tight and passive never
        // falls through to the single-axis profiles below.
        if (tight && passive) return new PlayStyle("rock", "Prudent passif",
            "Vous jouez peu de mains et, quand vous jouez, vous laissez l'initiative à l'adversaire.",
            "Ouvrez plus large en position tardive et misez vos bonnes mains : la prudence vous coûte des jetons sans risque.");
        if (tight && aggr) return new PlayStyle("allin", "Tout ou rien",
            "Vous passez beaucoup, mais quand vous jouez, vous misez trop gros ou trop souvent.",
            "Gardez vos relances pour les bons spots et défendez davantage avec un bon prix.");
        if (loose && passive) return new PlayStyle("station", "Trop curieux",
            "Vous payez trop souvent sans prendre l'initiative : le profil qui finance les autres joueurs.",
            "Avant de suivre, comparez votre équité à la cote du pot ; avec une main forte, misez au lieu de suivre.");
        if (loose && aggr) return new PlayStyle("maniac", "Fonceur",
            "Vous jouez trop de mains et vous les jouez trop fort.",
            "Resserrez vos mains de départ et réservez les grosses mises aux mains qui le justifient.");
        if (tight) return new PlayStyle("tight", "Trop prudent",
            "Vous lâchez des mains qu'il était rentable de jouer.",
            "Fiez-vous au calcul : si le prix est bon, continuez, même sans main exceptionnelle.");
        if (loose) return new PlayStyle("loose", "Trop large",
            "Vous continuez dans des coups qu'il fallait abandonner.",
            "Apprenez à passer : une main moyenne face à beaucoup de pression ne vaut souvent pas le prix.");
        if (passive) return new PlayStyle("passive", "Trop passif",
            "Vous suivez ou checkez quand il fallait miser.",
            "Misez vos mains fortes pour être payé et vos tirages pour gagner le pot tout de suite.");
        if (aggr) return new PlayStyle("aggressive", "Trop agressif",
            "Vous misez ou relancez trop souvent.",
            "Checkez davantage vos mains moyennes : elles gagnent à l'abattage mais perdent quand elles se font relancer.");
        // With no lean past either threshold, accuracy alone separates the two neutral profiles.
        return accuracy >= 0.8 ? Solid : Balanced;
    }

    /// <summary>
    /// Both neutral profiles are built once and returned as shared instances.
    /// </summary>
    private static readonly PlayStyle Solid = new("solid", "Solide",
        "Vos décisions sont justes dans la grande majorité des situations.",
        "Montez en difficulté : ce sont les spots limites qui vous feront encore progresser.");
    private static readonly PlayStyle Balanced = new("balanced", "Équilibré",
        "Vos erreurs ne penchent ni vers la prudence ni vers l'excès.",
        "Travaillez vos compétences les plus faibles une par une : c'est là que se trouve votre marge.");

    /// <summary>
    /// Diagnostic complet d'un joueur à partir de son historique (<paramref name="attempts"/>)
    /// et de ses notes par compétence (<paramref name="ratings"/>).
    /// </summary>
    public static PlayerDiagnosis Analyze(IReadOnlyCollection<AttemptRow> attempts,
        IReadOnlyList<SkillRating> ratings, IReadOnlyCollection<PokerFormat>? formats = null)
    {
        // Décisions de jeu et exercices de calcul, traités séparément.
        var decisions = attempts.Where(a => DecisionSkills.Contains(a.Skill)).ToList();
        // An attempt whose skill is in neither set is left out of both lists but still counts
        // below for timing, EV loss and history counts.
        var math = attempts.Where(a => MathSkills.Contains(a.Skill)).ToList();

        // 1. Tendances : une erreur compte 1, une erreur majeure 2.
        var counts = new Dictionary<Tendency, int>();
        // Only the two error verdicts feed tendencies; any other verdict leaves the counts
        // unchanged.
        foreach (var a in decisions.Where(a => a.Verdict is Verdict.MinorError or Verdict.MajorError))
        {
            var t = TendencyOf(a.Chosen, a.Recommended);
            // A major error weighs 2 and a minor error 1, and an error without an interpretable
            // tendency is dropped.
            if (t is { } tt) counts[tt] = counts.GetValueOrDefault(tt) + (a.Verdict == Verdict.MajorError ? 2 : 1);
        }

        // 2. Biais mathématiques : surestimation ou sous-estimation.
        int mathOver = 0, mathUnder = 0;
        // Any non-correct math answer can show a bias, but only when both answers parse as numbers
        // under the current culture; for example, 8 chosen against 9 recommended adds one to
        // mathUnder.
        foreach (var a in math.Where(a => a.Verdict != Verdict.Correct))
        {
            if (double.TryParse(a.Chosen, out var c) && double.TryParse(a.Recommended, out var r))
            {
                if (c > r) mathOver++;
                else if (c < r) mathUnder++;
            }
        }
        // The Math tendency takes an unweighted error count, since TendencyOf never produces it.
        int mathErr = math.Count(a => a.Verdict is Verdict.MinorError or Verdict.MajorError);
        if (mathErr > 0) counts[Tendency.Math] = mathErr;

        // Accuracy is the mean score, with 0 standing in when there is no decision to average.
        double accuracy = decisions.Count == 0 ? 0 : decisions.Average(a => a.Score);
        double mathAccuracy = math.Count == 0 ? 0 : math.Average(a => a.Score);

        // 3. Profil : penchants rapportés au nombre de décisions.
        int denom = Math.Max(1, decisions.Count);
        // The denominator is at least 1, so an empty history gives leans of 0 instead of a
        // division by zero; a positive lean means too tight (or too passive on the next line), and
        // weighting lets a lean exceed 1.
        double tightLean = (counts.GetValueOrDefault(Tendency.TooTight) - counts.GetValueOrDefault(Tendency.TooLoose)) / (double)denom;
        double aggrLean = (counts.GetValueOrDefault(Tendency.TooPassive) - counts.GetValueOrDefault(Tendency.TooAggressive)) / (double)denom;
        var behavior = StyleOf(tightLean, aggrLean, accuracy, decisions.Count);

        // 3b. Vitesse de décision et perte d'EV moyenne.
        var timed = attempts.Where(a => a.DurationMs is > 0 and < 600_000).ToList();
        // Only durations between 0 and 10 minutes, both excluded, are averaged, then converted to
        // seconds with one decimal; 12,340 ms and 7,660 ms give 10.0.
        double? avgSec = timed.Count == 0 ? null : Math.Round(timed.Average(a => a.DurationMs!.Value) / 1000.0, 1);
        var evd = attempts.Where(a => a.EvLoss is not null && a.Skill != SkillId.Icm).ToList();
        // At least three ICM-free samples are needed, a negative loss counts as 0 and the mean is
        // scaled by 100; losses of 0.02, -0.01 and 0.04 give 2.0.
        double? avgEvLoss = evd.Count < 3 ? null : Math.Round(evd.Average(a => Math.Max(0, a.EvLoss!.Value)) * 100.0, 1);

        // 4. Notes par compétence, complétées par les compteurs de l'historique.
        var historyCounts = attempts.GroupBy(a => a.Skill).ToDictionary(g => g.Key, g => (Attempts: g.Count(), Good: g.Count(a => a.Score >= 0.75)));
        // A rating is kept only if it has history or is flagged as rated, and history counts
        // replace the rating's own attempt count and success rate.
        var skills = ratings.Where(r => historyCounts.ContainsKey(r.Skill) || r.Rated)
            .Select(r => historyCounts.TryGetValue(r.Skill, out var n)
                ? new SkillDiagnosis(r.Skill, r.Rating, n.Attempts, (double)n.Good / n.Attempts)
                : new SkillDiagnosis(r.Skill, r.Rating, r.Attempts, r.SuccessRate))
            .OrderByDescending(s => s.Rating).ToList();
        // Because the list is already sorted by descending rating, the strengths are the two
        // best-rated skills that reach a rating of 45 with at least two attempts.
        var strengths = skills.Where(s => s.Rating >= 45 && s.Attempts >= 2)
            .Take(2).Select(s => s.Skill).ToList();

        // Priorities and Advice start empty because step 5 reads MainTendencies from this record;
        // they are filled in through the `with` at the end.
        var result = new PlayerDiagnosis(decisions.Count, accuracy, counts, math.Count,
            mathAccuracy, mathOver, mathUnder, avgSec, avgEvLoss, behavior,
            skills, strengths, Array.Empty<SkillId>(), Array.Empty<string>());

        // 5. Priorités et conseils : tendances, profil, biais de calcul et vitesse.
        var boost = new Dictionary<SkillId, double>();
        // The tendency at index n adds 12 - 4n to each of its skills, minus 3 per rank in
        // SkillsFor; boosts add up, so PotOdds gets 6 as third skill of a first TooTight and 8 as
        // first skill of a second TooLoose, 14 in all.
        foreach (var (t, n) in result.MainTendencies.Select((t, n) => (t, n)))
            foreach (var (s, i) in SkillsFor(t).Select((s, i) => (s, i)))
                boost[s] = boost.GetValueOrDefault(s) + (12 - 4 * n) - 3 * i;
        // The priority score is 100 minus the rating plus the boost, so a skill rated 40 with a
        // boost of 12 (72) ranks above one rated 30 with no boost (70); strengths are excluded.
        var priorities = skills.Where(s => !strengths.Contains(s.Skill)).OrderByDescending(s => 100 - s.Rating + boost.GetValueOrDefault(s.Skill))
            .Take(3).Select(s => s.Skill).ToList();

        var advice = new List<string>();
        // At most two behavioral tendencies become advice, each as its label followed by its
        // explanation.
        foreach (var t in result.MainTendencies.Where(t => t != Tendency.Math).Take(2))
            advice.Add($"{Name(t)} : {Explain(t)}");
        // The math tip follows the bias direction, and a tie, including no parsed answers, falls
        // back to general calculation landmarks.
        if (result.MainTendencies.Contains(Tendency.Math))
            advice.Add(mathOver > mathUnder
                ? "Vous surestimez vos chances : comptez les outs un par un et retirez ceux qui donnent la main à l'adversaire."
                : mathUnder > mathOver
                    ? "Vous sous-estimez vos chances : n'oubliez aucun out (tirages couleur et quinte, cartes hautes)."
                    : "Reprenez les repères de calcul : règle du 4 au flop, du 2 au turn.");
        // The profile tip is always included, so the advice list is never empty.
        advice.Add(behavior.Tip);
        // The quick-answer warning needs at least four decisions and accuracy below 0.6, and it is
        // only considered when the slow-answer tip does not apply.
        if (avgSec is > 30) advice.Add($"Vous prenez en moyenne {avgSec:0} s par décision : apprenez les repères (cote du pot, ranges d'ouverture) pour décider plus vite.");
        else if (avgSec is < 5 && accuracy < 0.6 && decisions.Count >= 4) advice.Add("Vous répondez très vite mais avec des erreurs : prenez quelques secondes pour faire le calcul.");

        // Repeated advice strings are removed before the empty lists of the intermediate record
        // are replaced.
        return result with { Priorities = priorities, Advice = advice.Distinct().ToList() };
    }
}
