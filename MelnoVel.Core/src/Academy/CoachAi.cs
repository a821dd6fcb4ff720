/*
 * Turns an evaluation that has already been computed for a poker training situation into French
 * coaching text, without recomputing anything. Build handles low confidence first, then picks a
 * headline from the verdict. It then sends the work to one of three writers, chosen by player
 * level, which build sentences from the result's facts, equity, EV and frequencies, and it may add
 * a reminder about recurring errors. Hint is used before the answer and Steps after a miss, both
 * keyed by skill. OptionLabel, ActionPhrase, SourceName and Pct are shared formatting helpers, and
 * NoLanguageModel wraps the same deterministic text behind the language-model interface.
 */
using MelnoVel.Core.Models;
using MelnoVel.Core.Strategy;

namespace MelnoVel.Core.Academy;

/// <summary>
/// Ce que l'IA reçoit : la situation, son verdict DÉJÀ CALCULÉ, et le profil du joueur.
/// L'IA explique ; elle ne recalcule pas, ne change pas le verdict.
/// </summary>
public sealed record CoachContext(Situation Situation, Evaluation Evaluation, PlayerLevel Level, IReadOnlyList<string> RecentErrors);

/// <summary>Sortie du coach : un verdict explicite + le raisonnement vérifiable + les limites.</summary>
public sealed record CoachExplanation(string Headline, string Body, IReadOnlyList<string> Details, string Limits);

/// <summary>
/// Fallback ICoachLanguageModel: Available is always false, and ExplainAsync returns the
/// deterministic body from CoachExplainer.Explain as an already completed task, never reading the
/// cancellation token.
/// </summary>
public sealed class NoLanguageModel : ICoachLanguageModel
{
    public bool Available => false;
    public Task<string> ExplainAsync(CoachContext context, CancellationToken ct = default)
        => Task.FromResult(CoachExplainer.Explain(context));
}

/// <summary>
/// Coach pédagogique déterministe. Toutes les affirmations viennent du verdict et des facts vérifiés ;
/// rien n'est calculé ni inventé ici. Adapte le ton au niveau et rappelle les erreurs récurrentes.
/// </summary>
public static class CoachExplainer
{
    /// <summary>
    /// Fixed French culture, so that percentages and decimals passed through it use a decimal comma
    /// whatever the machine culture is; interpolations without it ({s.ToCallBb:0.#}, {kv.Value:P0},
    /// {r.Confidence:P0}) still follow the current culture.
    /// </summary>
    static readonly System.Globalization.CultureInfo Fr = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>
    /// Keeps only the body; the headline, details and limits that Build produces are dropped.
    /// </summary>
    public static string Explain(CoachContext c) => Build(c).Body;

    public static CoachExplanation Build(CoachContext c)
    {
        // A confidence of zero or below ends the method early with a fixed refusal, so no level
        // text and no recurring-error reminder are produced in that case.
        var s = c.Situation; var ev = c.Evaluation; var r = ev.Result;

        // 1. Verdict explicite (le point pédagogique principal)
        if (r.Confidence <= 0)
            return new CoachExplanation("Pas de référence fiable",
                "Je n'ai pas de référence fiable pour cette situation : je préfère ne pas vous donner de recommandation.",
                r.Facts, r.Limits);

        // The label is resolved once and reused by every level writer; an option id missing from
        // the situation falls back to StrategyService.Label.
        var best = OptionLabel(s, r.RecommendedOption);
        // The discard arm covers MajorError and any other verdict value, so an unlisted verdict
        // reads as a major error.
        var headline = ev.Verdict switch
        {
            Verdict.Correct => "Bonne décision",
            Verdict.Acceptable => "Alternative acceptable",
            Verdict.MinorError => "Petite erreur",
            _ => "Erreur importante",
        };

        // 2. Explication adaptée au niveau
        var body = c.Level switch
        {
            <= PlayerLevel.ConfirmedBeginner => Beginner(s, ev, best),
            PlayerLevel.Intermediate => Intermediate(s, ev, best),
            _ => Advanced(s, ev, best),
        };

        // 3. Rappel des erreurs récurrentes
        if (c.RecentErrors.Count >= 2 && ev.Verdict == Verdict.MajorError)
            body += " C'est un point qui revient souvent dans vos derniers exercices (" + Skills.Get(s.Skill).Name + ") : je vous en proposerai davantage.";

        // Facts and Limits pass through unchanged as Details and Limits, the same as in the
        // low-confidence return; body may already carry the reminder, added only with at least two
        // recent errors and a MajorError verdict.
        return new CoachExplanation(headline, body, r.Facts, r.Limits);
    }

    // --- Débutant : phrases simples, une à la fois, jargon expliqué ---
    static string Beginner(Situation s, Evaluation e, string best)
    {
        var r = e.Result;
        // For an option id that ActionPhrase does not map, the action phrase is the option label
        // itself.
        var action = ActionPhrase(r.RecommendedOption, best);
        // For these skills the answer is a category name, not a move, so the verdict line quotes
        // the label instead of saying what one had to do.
        var answerIsLabel = s.Skill is SkillId.Positions or SkillId.HandRead or SkillId.OpponentRead or SkillId.RangeRead;
        var verdictLine = answerIsLabel
            ? (e.Verdict == Verdict.Correct ? "Oui : " + best + "." : "La bonne réponse : " + best + ".")
            : (e.Verdict == Verdict.Correct ? $"Oui, il fallait {action}." : $"Ici, il fallait {action}.");
        // Each skill reads a different part of the result: RangeRead skips the first fact, Exploit
        // drops facts that start with the unknown-player sentence, Draws falls back to the word
        // "vos" when Data has no "outs", and a missing equity prints as a dash through Pct.
        string rest = s.Skill switch
        {
            SkillId.Positions => r.Facts.FirstOrDefault() ?? "",
            SkillId.PreflopOpen => r.RecommendedOption == "raise"
                ? $"Depuis cette position, {s.HandClass} fait partie des mains assez fortes pour ouvrir. Quand on ouvre, on relance au lieu de suivre : on prend l'initiative."
                : $"Depuis cette position, {s.HandClass} n'est pas assez forte : beaucoup de joueurs doivent encore parler après vous, et ils peuvent avoir mieux.",
            SkillId.BlindDefense => r.RecommendedOption switch
            {
                "3bet" => $"{s.HandClass} est une main très forte : on relance pour faire grossir le pot.",
                "call" => $"Vous avez déjà mis 1 BB et le prix pour voir le flop est bas : {s.HandClass} vaut la peine d'être jouée.",
                _ => $"Même si le prix est bas, {s.HandClass} gagnera trop rarement : mieux vaut passer.",
            },
            SkillId.PotOdds => $"Vous gagnez ce coup {Pct(r.Equity)} du temps, et il vous faut au moins {Pct(r.RequiredEquity)} pour que suivre soit rentable.",
            SkillId.Outs => $"Vos outs sont les cartes qui vous font passer devant : ici il y en a {r.Outs}.",
            SkillId.HandRead => string.Join(" ", r.Facts.Take(2)),
            SkillId.OpponentRead => string.Join(" ", r.Facts.Take(2)),
            SkillId.RangeRead => string.Join(" ", r.Facts.Skip(1).Take(2)),
            SkillId.Exploit => string.Join(" ", r.Facts.Where(f => !f.StartsWith("Contre un joueur inconnu"))),
            SkillId.Draws => $"Avec {s.Data.GetValueOrDefault("outs", "vos")} outs, vous gagnez environ {Pct(r.Equity)} du temps, et il faut au moins {Pct(r.RequiredEquity)} pour que suivre soit rentable : " + (r.RecommendedOption == "call" ? "le prix est bon, on suit." : "c'est trop cher, on passe."),
            SkillId.Equity => "Votre chance de gagner est de " + Pct(r.Equity) + ".",
            SkillId.PushFold => r.RecommendedOption == "fold"
                ? $"Avec {s.StackBb:0} BB, {s.HandClass} n'est pas assez forte pour risquer tout votre tapis ici."
                : $"Avec un tapis court ({s.StackBb:0} BB), {s.HandClass} est assez forte pour {action} : " + (r.RecommendedOption == "push" ? "vous gagnez souvent les blindes sans combat, et vous avez de bonnes chances si on vous suit." : "contre la range large d'une petite blinde qui pousse beaucoup, elle gagne assez souvent."),
            SkillId.CBet => r.RecommendedOption == "check"
                ? "Sur ce flop, miser ne rapporte pas assez : la grosse blinde paierait avec trop de mains qui vous battent ou vous rattrapent. Checker garde le pot petit."
                : "Miser est rentable ici : l'adversaire passe souvent, et quand il paie vous avez encore " + Pct(r.Equity) + " de chances en moyenne.",
            SkillId.RiverBet => r.RecommendedOption == "check"
                ? "Votre main gagne assez souvent à l'abattage mais se ferait payer surtout par mieux : checkez et montrez vos cartes."
                : r.Equity >= 0.5 ? "Votre main est forte : misez pour vous faire payer par des mains moins bonnes."
                : "Votre main ne gagne presque jamais à l'abattage : une mise (bluff) est le seul moyen de remporter ce pot.",
            SkillId.Icm => r.RecommendedOption == "fold" ? "À la bulle, perdre votre tapis coûte plus cher que doubler ne rapporte : avec " + Pct(r.Equity) + " de chances, il faut passer." : "Avec " + Pct(r.Equity) + " de chances, suivre reste rentable même en tenant compte des places payées.",
            _ => ""
        };
        // A skill not listed in the switch gives an empty rest, so the result is the verdict line
        // followed by one space.
        return verdictLine + " " + rest;
    }

    // --- Intermédiaire : concept + nuance ---
    static string Intermediate(Situation s, Evaluation e, string best)
    {
        var r = e.Result;
        // Every verdict other than Correct, Acceptable included, opens with what the reference
        // says rather than with praise.
        var parts = new List<string> { e.Verdict == Verdict.Correct
            ? "Bonne décision : " + best + "."
            : "La référence indique : " + best + "." };
        parts.AddRange(r.Facts);
        // The cost sentence appears only when EvLossBb has a value above 0.0001, so null, zero and
        // rounding noise stay silent; for example a loss of 1.5 prints as "1,50" followed by the
        // result's EV unit.
        if (e.EvLossBb is { } loss && loss > 0.0001)
            parts.Add($"Votre choix coûte environ {loss.ToString("0.00", Fr)} {r.EvUnit} par rapport à la meilleure option.");
        // Acceptable is the only verdict that gets this reassurance; the other sentences are added
        // the same way whatever the verdict.
        if (e.Verdict == Verdict.Acceptable)
            parts.Add("Votre choix fait partie des options jouables dans cette situation.");
        return string.Join(" ", parts);
    }

    // --- Avancé : fréquences, EV, source ---
    static string Advanced(Situation s, Evaluation e, string best)
    {
        var r = e.Result;
        var parts = new List<string> { "Action de référence : " + best + "." };
        // Frequencies are listed when there is more than one option, or when a frequency lies
        // strictly between 0 and 1; a single pure action at 100 % is left out as adding nothing.
        if (r.Frequencies.Count > 1 || r.Frequencies.Values.Any(f => f > 0 && f < 1))
            parts.Add("Fréquences : " + string.Join(", ", r.Frequencies.Select(kv => $"{OptionLabel(s, kv.Key)} {kv.Value:P0}")) + ".");
        // The three format sections print positives with a plus sign, negatives with a minus sign
        // and exact zero as "0"; for example 0.5 gives "+0,50" and -1.2 gives "-1,20".
        if (r.EvBb.Count > 0) parts.Add("EV : " + string.Join(", ", r.EvBb.Select(kv => $"{OptionLabel(s, kv.Key)} {kv.Value.ToString("+0.00;-0.00;0", Fr)} {r.EvUnit}")) + ".");
        parts.AddRange(r.Facts);
        // The reference id and version are added only when they are non-null, and confidence is
        // shown as a whole percentage.
        parts.Add($"Source : {SourceName(r.Source)}{(r.ReferenceId != null ? " « " + r.ReferenceId + " »" : "")}{(r.ReferenceVersion != null ? " (v" + r.ReferenceVersion + ")" : "")}, confiance {r.Confidence:P0}.");
        return string.Join(" ", parts);
    }

    /// <summary>Indice à l'énoncé (niveau débutant) : la méthode, sans donner la réponse.</summary>
    public static string Hint(Situation s)
    {
        var pot = s.PotBb; var call = s.ToCallBb;
        // The share of the final pot that the call represents: a call of 2 into a pot of 6 gives 2
        // ÷ 8 = 25 %, and with nothing to call the value is 0.
        var equityNeeded = call > 0 ? call / (pot + call) : 0;
        // The Draws hint names the rule of 4 when the board has three cards (flop) and the rule of
        // 2 otherwise; the PushFold hint depends on whether the hero sits in the SB.
        return s.Skill switch
        {
            SkillId.Positions => "Repérez le bouton, puis comptez dans le sens des aiguilles d'une montre : SB, BB, puis UTG… jusqu'au cut-off.",
            SkillId.HandRead => "Comparez vos cartes à la plus haute carte du board : s'associent-elles avec elle, avec une carte plus basse, ou pas du tout ?",
            SkillId.PreflopOpen => "Comptez les joueurs qui parlent encore après vous : plus ils sont nombreux, plus votre main doit être forte.",
            SkillId.BlindDefense => $"Vous payez {s.ToCallBb:0.#} BB pour un pot de {s.PotBb:0.#} BB : il vous faut environ {equityNeeded:P0} d'équité. L'ouvreur en fin de parole joue beaucoup de mains.",
            SkillId.PotOdds => $"Équité requise = {s.ToCallBb:0.#} ÷ ({s.PotBb:0.#} + {s.ToCallBb:0.#}) = {equityNeeded:P0}. Votre main gagne-t-elle plus souvent que ça contre cette range ?",
            SkillId.Draws => $"Comptez vos outs, puis appliquez la règle du {(s.Board.Count == 3 ? 4 : 2)}. Il vous faut {equityNeeded:P0} d'équité.",
            SkillId.Outs => "Cherchez les cartes qui vous font passer devant, sans en compter une qui améliore aussi l'adversaire.",
            SkillId.Equity => "Repères : paire contre deux cartes plus hautes ≈ 55 % ; deux cartes hautes contre deux plus basses ≈ 60-65 % ; main dominée ≈ 30 %.",
            SkillId.PushFold => s.HeroPosition == "SB" ? $"À {s.StackBb:0} BB, la petite blinde pousse d'autant plus large que son tapis est court. Votre main est-elle dans le haut du paquet ?" : "Pour suivre un tapis, il faut une main plus forte que pour pousser : pousser gagne aussi quand l'autre passe.",
            SkillId.CBet => "Qui touche le mieux ce flop : votre range de relanceur ou celle de la grosse blinde ? Et votre main a-t-elle besoin de protection ?",
            SkillId.RiverBet => "Si vous misez, qui vous paie : des mains moins bonnes (valeur) ou seulement des meilleures ? Votre main gagne-t-elle parfois à l'abattage ?",
            SkillId.Icm => "À la bulle, sauter coûte plus cher que doubler ne rapporte : l'équité requise est plus haute qu'en jetons.",
            SkillId.OpponentRead => "Regardez d'abord le VPIP (combien de mains il joue), puis l'écart avec le PFR (relance-t-il ses mains ou se contente-t-il de suivre ?), enfin l'agression. Et combien de mains a-t-on vu ?",
            SkillId.RangeRead => "Repères à 6 joueurs : UTG ≈ 15 % des mains, HJ ≈ 19 %, CO ≈ 27 %, BTN ≈ 41 %. Les paires, les As assortis et les grosses cartes entrent en premier ; les mains dépareillées faibles en dernier.",
            SkillId.Exploit => "Que fait ce joueur trop souvent : suivre, passer, bluffer ? Choisissez l'action qui profite de cette habitude, pas celle que vous joueriez contre n'importe qui.",
            _ => "Prenez le temps de lister les informations : position, tapis, prix à payer.",
        };
    }

    /// <summary>Étapes de résolution pour un élève qui n'a pas trouvé (méthode, pas seulement le résultat).</summary>
    public static IReadOnlyList<string> Steps(Situation s, Evaluation e)
    {
        var r = e.Result;
        var best = OptionLabel(s, r.RecommendedOption);
        switch (s.Skill)
        {
            case SkillId.BlindDefense:
            case SkillId.PotOdds:
            case SkillId.Draws:
                // The step-by-step method needs RequiredEquity; without it, control breaks out of
                // the switch and the method returns an empty list.
                if (r.RequiredEquity is { } req)
                {
                    var steps = new List<string> { $"Le prix : {s.ToCallBb:0.#} BB à payer pour un pot de {s.PotBb:0.#} BB." };
                    steps.Add($"L'équité requise : {s.ToCallBb:0.#} ÷ ({s.PotBb:0.#} + {s.ToCallBb:0.#}) = {req.ToString("P0", Fr)}.");
                    if (s.Skill == SkillId.Draws && s.Data.TryGetValue("outs", out var outs))
                        steps.Add($"Vos outs : {outs} → environ {Math.Min(int.Parse(outs) * (s.Board.Count == 3 ? 4 : 2), 70)} % (règle du {(s.Board.Count == 3 ? 4 : 2)}).");
                    // With no computed equity, the last step only cites the chart's
                    // recommendation.
                    if (r.Equity is { } eq)
                    {
                        // When both values round to the same whole percentage, one decimal is
                        // shown so that the comparison stays readable; for example 0.254 against
                        // 0.25 shows "25,4 %" against "25,0 %" and not "25 %" twice.
                        var fmt = eq.ToString("P0", Fr) == req.ToString("P0", Fr) ? "P1" : "P0";
                        steps.Add($"Votre équité réelle contre {s.VillainRangeLabel ?? "sa range"} : {eq.ToString(fmt, Fr)}.");
                        // The ≥ or < sign comes from the raw doubles, not from the rounded
                        // strings.
                        steps.Add($"{eq.ToString(fmt, Fr)} {(eq >= req ? "≥" : "<")} {req.ToString(fmt, Fr)} → {best}.");
                    }
                    else steps.Add("Selon le chart : " + best + ".");
                    return steps;
                }
                break;
            case SkillId.HandRead:
                // Rank is used as an index into the rank string, so 0 prints as "2" and 12 as "A";
                // the second step takes equal hero ranks to mean a pocket pair.
                return new[] {
                    $"Plus haute carte du board : {"23456789TJQKA"[s.Board.Max(c => c.Rank)]}.",
                    s.HeroCards[0].Rank == s.HeroCards[1].Rank
                        ? "Vous avez une paire servie : est-elle au-dessus du board, en dessous, ou a-t-elle trouvé sa troisième carte ?"
                        : "Vos cartes s'associent-elles au board ? Avec la plus haute carte (top paire) ou une plus basse ?",
                    "Réponse : " + best + ".",
                };
            case SkillId.PushFold:
                // PushFold steps are the result's facts as they stand, with null entries turned
                // into empty strings; the index parameter is not used.
                return r.Facts.Select((f, i) => f ?? "").ToList();
            case SkillId.OpponentRead:
                return new[] {
                    "VPIP : la part des mains qu'il joue. Sous 20 % : serré ; au-delà de 35-40 % : large.",
                    "PFR comparé au VPIP : proche = il relance ses mains (agressif) ; très inférieur = il suit (passif).",
                    "Agression (AF) après le flop : au-dessus de 2,5 il mise et relance beaucoup ; sous 1 il suit surtout.",
                    "Réponse : " + best + ".",
                };
            case SkillId.RangeRead:
                return new[] {
                    "Repérez la position : plus il reste de joueurs derrière vous, plus la range est serrée.",
                    "Classez les mains : paires et As assortis d'abord, puis grosses cartes, connecteurs assortis, et enfin les dépareillées faibles.",
                    "Réponse : " + best + ".",
                };
            case SkillId.Exploit:
                // The profile comes from Data["profile"] through Enum.Parse on its name, and
                // Unknown is used when the key is absent.
                var profile = s.Data.TryGetValue("profile", out var p) ? Enum.Parse<Opponents.OpponentProfile>(p) : Opponents.OpponentProfile.Unknown;
                return new[] {
                    "Profil de l'adversaire : " + Opponents.Profiles.Name(profile).ToLowerInvariant() + ".",
                    "Sa faiblesse : " + Opponents.Profiles.Weakness(profile) + ".",
                    "L'action qui en profite : " + best + ".",
                };
        }
        // Reached by any skill without its own case, and by the three price skills when
        // RequiredEquity is null.
        return Array.Empty<string>();
    }

    /// <summary>
    /// Maps option ids to French infinitives that fit after "il fallait"; "push" and "allin" give
    /// the same phrase, and unknown ids return the label passed in.
    /// </summary>
    public static string ActionPhrase(string option, string label) => option switch
    {
        "fold" => "passer",
        "call" => "suivre",
        "raise" => "ouvrir (relancer)",
        "3bet" => "sur-relancer",
        "push" => "faire tapis",
        "limp" => "limper",
        "check" => "checker",
        "bet33" => "miser un tiers du pot",
        "bet75" => "miser trois quarts du pot",
        "bet50" => "miser la moitié du pot",
        "bet100" => "miser le pot",
        "allin" => "faire tapis",
        _ => label,
    };

    /// <summary>
    /// The discard arm gives the equity-estimate wording, so any source not listed here is
    /// described that way.
    /// </summary>
    public static string SourceName(ReferenceSource s) => s switch
    {
        ReferenceSource.ExactCalculation => "calcul exact",
        ReferenceSource.PrecomputedSolver => "solution pré-calculée par le solveur",
        ReferenceSource.OnDemandSolver => "solveur à la demande",
        ReferenceSource.PedagogicalChart => "chart pédagogique (approximation)",
        _ => "estimation par calcul d'équité",
    };

    /// <summary>
    /// Takes the label of the first option whose Id matches; a null or empty label falls back to
    /// StrategyService.Label.
    /// </summary>
    public static string OptionLabel(Situation s, string id)
    {
        var opt = s.Options.FirstOrDefault(o => o.Id == id)?.Label;
        if (string.IsNullOrEmpty(opt)) return StrategyService.Label(id);
        // Les libellés sont des phrases COMPLÈTES (« Vous pouvez passer », « Vous avez tapis ») :
        // pour les insérer dans une phrase, on met leur première lettre en minuscule.
        // Exception : les libellés-noms propres (« UTG », « CO », « BTN », « SB », « BB »…) restent tels quels.
        if (opt.Length > 1 && char.IsUpper(opt[1])) return opt; // sigle : UTG, HJ, CO, BTN, SB, BB, NL
        // Lowercases only the first letter so the label can sit inside a sentence, for example
        // "Vous pouvez passer" becomes "vous pouvez passer"; a one-character label is simply
        // lowercased.
        return char.ToLowerInvariant(opt[0]) + opt[1..];
    }

    /// <summary>
    /// A null value prints as a dash; otherwise a whole percentage in French format, for example
    /// 0.333 gives "33 %".
    /// </summary>
    static string Pct(double? v) => v is null ? "—" : ((double)v).ToString("P0", Fr);
}
