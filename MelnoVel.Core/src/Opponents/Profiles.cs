/*
 * Turns an opponent's accumulated statistics into a named profile with a confidence level and a
 * written reason, and provides the text shown for each profile. Classify checks the hand count,
 * then hands VPIP, PFR, their ratio and post-flop aggression to Profile, whose ordered thresholds
 * choose the label. Name, Signature, Weakness, Exploits and MainTip are lookups on the resulting
 * profile. Of maps a bot style back to a profile by matching its name against the same labels Name
 * produces, and Close says which pairs of profiles sit next to each other.
 */
using MelnoVel.Core.Training;

namespace MelnoVel.Core.Opponents;

/// <summary>
/// Stateless: every member is a pure function of its arguments, except Known, which is a fixed
/// list.
/// </summary>
public static class Profiles
{
    /// <summary>
    /// Nombre de mains en dessous duquel on ne publie pas de lecture : VPIP et PFR ne
    /// sont pas encore des pourcentages fiables.
    /// </summary>
    public const int MinHands = 15;

    /// <summary>
    /// Any value not listed, including Unknown, falls to the default text; the six labels must stay
    /// identical to the strings matched in Of, or known bot styles will map to Unknown.
    /// </summary>
    public static string Name(OpponentProfile p) => p switch
    {
        OpponentProfile.Tag => "Serré-agressif",
        OpponentProfile.Lag => "Large-agressif",
        OpponentProfile.Rock => "Serré-passif",
        OpponentProfile.Station => "Calling station",
        OpponentProfile.Maniac => "Maniaque",
        OpponentProfile.Regular => "Régulier",
        _ => "Pas assez de mains pour conclure",
    };

    /// <summary>
    /// Le profil d'un style de bot connu, lu d'apr&#232;s le nom de son style.
    /// </summary>
    public static OpponentProfile Of(BotStyle? style) => style?.Name switch
    {
        "Serré-agressif" => OpponentProfile.Tag,
        "Large-agressif" => OpponentProfile.Lag,
        "Serré-passif" => OpponentProfile.Rock,
        "Calling station" => OpponentProfile.Station,
        "Maniaque" => OpponentProfile.Maniac,
        "Régulier" => OpponentProfile.Regular,
        _ => OpponentProfile.Unknown,
    };

    /// <summary>Ce qui casse en face.</summary>
    public static string Weakness(OpponentProfile p) => p switch
    {
        OpponentProfile.Tag => "il passe ses mains ratées et ne bluffe pas beaucoup",
        OpponentProfile.Lag => "il bluffe et relance trop souvent",
        OpponentProfile.Rock => "il passe trop souvent et ne joue que ses très bonnes mains",
        OpponentProfile.Station => "il paie beaucoup trop, même avec des mains faibles",
        OpponentProfile.Maniac => "il mise, relance et bluffe presque tout le temps",
        OpponentProfile.Regular => "pas de faiblesse évidente",
        _ => "on ne la connaît pas encore",
    };

    /// <summary>
    /// Describes the statistical pattern that Profile looks for; it is a separate text from
    /// Weakness, which says what the opponent does wrong.
    /// </summary>
    public static string Signature(OpponentProfile p) => p switch
    {
        OpponentProfile.Tag => "joue peu de mains (VPIP bas) mais relance la plupart d'entre elles (PFR proche du VPIP), et mise plus qu'il ne suit",
        OpponentProfile.Lag => "joue beaucoup de mains et les joue en relançant : VPIP et PFR élevés, beaucoup d'agression",
        OpponentProfile.Rock => "joue très peu de mains et relance rarement : VPIP et PFR bas, peu d'agression",
        OpponentProfile.Station => "entre dans beaucoup de coups mais relance rarement : gros écart entre VPIP et PFR, il suit plus qu'il ne mise",
        OpponentProfile.Maniac => "joue presque tout et relance sans cesse : VPIP et PFR très élevés, agression extrême",
        OpponentProfile.Regular => "a des statistiques équilibrées, sans excès : ni trop serré, ni trop large, ni passif, ni maniaque",
        _ => "n'a pas encore joué assez de mains : les pourcentages varient encore beaucoup",
    };

    /// <summary>
    /// Requires at least MinHands hands; below that the result is always Unknown with confidence
    /// "aucune", whatever the percentages say.
    /// </summary>
    public static OpponentRead Classify(OpponentStats s)
    {
        if (s.Hands < MinHands)
        {
            // French plural agreement: 0 and 1 stay singular, so 1 hand gives "Seulement 1 main
            // observée" and 3 give "Seulement 3 mains observées".
            var hands = s.Hands;
            return new OpponentRead(
                OpponentProfile.Unknown,
                "aucune",
                $"Seulement {hands} main{(hands > 1 ? "s" : "")} observée{(hands > 1 ? "s" : "")} : il en faut au moins {MinHands} pour se faire une première idée.");
        }

        // Past the hand-count check, VpipRate and PfrRate are read with the null-forgiving
        // operator, so this code depends on both being set once enough hands are recorded.
        var vpip = s.VpipRate!.Value;
        var pfr = s.PfrRate!.Value;
        // Missing aggression is treated as 1.5; since Profile only uses af in the test af < 0.8, a
        // missing value never pushes a player into Station on its own.
        var af = s.Af ?? 1.5;
        // La part de ses entrées sur le pot qu'il formule en relance : c'est
        // elle qui sépare un calling station (il joue beaucoup mais ne relance
        // jamais) d'un large-agressif (il joue beaucoup et relance).
        var ratio = vpip <= 0 ? 0.0 : pfr / vpip;

        // Example: VPIP 0.50 and PFR 0.10 give ratio 0.2, which is below 0.35 with VPIP at least
        // 0.4, so the player is classed Station.
        var label = Profile(vpip, pfr, ratio, af);
        // Confidence depends only on the hand count: 15 to 39 hands is "faible", 40 to 99
        // "moyenne", 100 or more "forte".
        var confidence = s.Hands >= 100 ? "forte" : s.Hands >= 40 ? "moyenne" : "faible";

        // Only the numbers behind the chosen label are printed, rounded to whole percents, so
        // 0.234 shows as 23 %.
        var reason = label switch
        {
            OpponentProfile.Maniac =>
                $"VPIP de {vpip * 100:0} % et PFR de {pfr * 100:0} % : il joue et relance presque tout.",
            OpponentProfile.Station =>
                $"VPIP de {vpip * 100:0} % mais PFR de {pfr * 100:0} % : il entre dans beaucoup de coups en suivant, sans prendre l'initiative.",
            OpponentProfile.Lag =>
                $"VPIP de {vpip * 100:0} % avec un PFR de {pfr * 100:0} % : large et agressif.",
            OpponentProfile.Rock =>
                $"VPIP de {vpip * 100:0} % et PFR de {pfr * 100:0} % : très peu de mains, peu de relances.",
            OpponentProfile.Tag =>
                $"VPIP de {vpip * 100:0} % et PFR de {pfr * 100:0} % : peu de mains, mais jouées en relançant.",
            _ =>
                $"VPIP de {vpip * 100:0} % et PFR de {pfr * 100:0} % : rien d'extrême.",
        };

        // On complète avec le chiffre post-flop, seulement quand il y a
        // assez d'actions pour qu'il vaille quelque chose.
        if (s.Af is { } af2 && s.Aggressive + s.Calls >= OpponentStats.MinActions)
        {
            // Aggression of 2.5 or more is tagged very aggressive and below 1 passive. The extra
            // warning appears when the action count, though past MinActions, is still under
            // MinHands (15).
            reason += $" Agression après le flop : {OpponentStats.Num(af2)}" +
                      (af2 >= 2.5 ? " (très agressif)." : af2 < 1 ? " (passif : il suit plus qu'il ne mise)." : ".") +
                      (s.Aggressive + s.Calls < Profiles.MinHands ? " Ce chiffre repose sur peu de coups : fiez-vous d'abord au VPIP et au PFR." : "");
        }

        // The label, confidence and reason are computed independently; confidence never changes
        // the label.
        return new OpponentRead(label, confidence, reason);
    }

    /// <summary>
    /// Le profil d&#233;duit des pourcentages bruts : VPIP, PFR, part des entr&#233;es
    /// faites en relance et agression apr&#232;s le flop.
    /// </summary>
    public static OpponentProfile Profile(double vpip, double pfr, double ratio, double af)
    {
        // The tests run in order and the first match wins, so a PFR of 0.4 or more is Maniac
        // whatever the other numbers are. For example, VPIP 0.60 with PFR 0.35 is also Maniac.
        if (pfr >= 0.4 || vpip >= 0.55 && pfr >= 0.33)
            return OpponentProfile.Maniac;
        // Wide players are split by the ratio: those with few entries made as raises are Station,
        // and the rest fall to Lag on the next line.
        if (vpip >= 0.4 && ratio < 0.35)
            return OpponentProfile.Station;
        if (vpip >= 0.4)
            return OpponentProfile.Lag;
        // Tight players: VPIP 0.20 with PFR 0.15 gives ratio 0.75, which is Tag; VPIP 0.20 with
        // PFR 0.05 gives ratio 0.25, which is Rock.
        if (vpip < 0.25)
            return ratio >= 0.55 ? OpponentProfile.Tag : OpponentProfile.Rock;
        // Only VPIP from 0.25 to under 0.4 reaches this point. A ratio under 0.3, or a ratio under
        // 0.4 with low post-flop aggression, still reads as Station.
        if (ratio < 0.3 || ratio < 0.4 && af < 0.8)
            return OpponentProfile.Station;
        // Example: VPIP 0.28 with PFR 0.20 (ratio about 0.71) is Tag, while VPIP 0.35 with PFR
        // 0.25 (same ratio) is Lag.
        if (ratio >= 0.65)
            return vpip < 0.3 ? OpponentProfile.Tag : OpponentProfile.Lag;
        // Mid-range players without a clear raise bias end here; for example, VPIP 0.30 with PFR
        // 0.10 (ratio about 0.33) is Regular when af is 0.8 or more.
        return OpponentProfile.Regular;
    }

    /// <summary>
    /// Vrai quand deux profils sont identiques ou voisins (on peut h&#233;siter de l'un &#224; l'autre).
    /// </summary>
    public static bool Close(OpponentProfile a, OpponentProfile b) => a == b || (a, b) switch
    {
        (OpponentProfile.Tag, OpponentProfile.Rock) or (OpponentProfile.Rock, OpponentProfile.Tag) => true,
        (OpponentProfile.Tag, OpponentProfile.Regular) or (OpponentProfile.Regular, OpponentProfile.Tag) => true,
        (OpponentProfile.Lag, OpponentProfile.Maniac) or (OpponentProfile.Maniac, OpponentProfile.Lag) => true,
        (OpponentProfile.Lag, OpponentProfile.Regular) or (OpponentProfile.Regular, OpponentProfile.Lag) => true,
        (OpponentProfile.Station, OpponentProfile.Regular) or (OpponentProfile.Regular, OpponentProfile.Station) => true,
        _ => false,
    };

    /// <summary>Comment jouer contre ce profil, le conseil principal en premier.</summary>
    public static IReadOnlyList<Exploit> Exploits(OpponentProfile p) => p switch
    {
        OpponentProfile.Station =>
        [
            new Exploit("Ne bluffez pas", "il paie avec presque tout : un bluff ne fait pas passer quelqu'un qui ne passe jamais."),
            new Exploit("Misez pour la valeur, plus fin et plus gros", "il paie avec des mains plus faibles que les vôtres : une top paire, voire une paire moyenne, mérite trois mises."),
            new Exploit("Respectez ses relances", "un joueur passif qui relance tient presque toujours une vraie main."),
        ],
        OpponentProfile.Rock =>
        [
            new Exploit("Volez ses blindes", "il défend très peu : ouvrez large quand il est dans les blindes."),
            new Exploit("Continuez souvent au flop", "il passe dès qu'il n'a rien touché : une continuation bet rapporte beaucoup."),
            new Exploit("Passez face à ses grosses mises", "quand il mise fort ou relance, il a une très bonne main : ne payez pas avec une main moyenne."),
            new Exploit("Misez petit pour la valeur", "il ne paie qu'avec de bonnes mains : une petite mise se fait payer plus souvent."),
        ],
        OpponentProfile.Tag =>
        [
            new Exploit("Respectez ses 3-bets", "ses sur-relances sont solides : passez les mains moyennes."),
            new Exploit("Bluffez quand il montre de la faiblesse", "il sait passer : un check de sa part sur un board qui vous favorise est une occasion."),
            new Exploit("Volez-le avec modération", "il défend correctement : n'ouvrez pas n'importe quoi contre lui."),
        ],
        OpponentProfile.Lag =>
        [
            new Exploit("Payez plus large", "il bluffe souvent : une top paire et même une paire moyenne peuvent payer ses mises."),
            new Exploit("Laissez-le miser", "avec une main forte, checkez ou suivez : il mettra lui-même les jetons au milieu."),
            new Exploit("Sur-relancez pour la valeur plus large", "il ouvre beaucoup de mains faibles : vos bonnes mains valent un 3-bet."),
            new Exploit("Évitez les bluffs coûteux", "il paie et relance souvent : vos bluffs passent moins bien."),
        ],
        OpponentProfile.Maniac =>
        [
            new Exploit("Payez beaucoup plus large", "il mise et relance avec n'importe quoi : vos mains moyennes sont souvent devant."),
            new Exploit("Ne bluffez jamais", "il ne passe pas et relance volontiers : gardez vos jetons pour vos bonnes mains."),
            new Exploit("Misez gros pour la valeur", "il paie et relance avec des mains faibles : faites grossir le pot quand vous êtes fort."),
            new Exploit("Ne volez pas ses blindes", "il sur-relance très souvent : vos ouvertures légères seraient punies."),
        ],
        OpponentProfile.Regular =>
        [
            new Exploit("Jouez votre jeu de référence", "pas de faiblesse évidente : les charts et la cote du pot restent vos meilleurs repères."),
            new Exploit("Observez ses écarts", "notez ses habitudes (c-bet systématique, passe trop face aux mises) avant d'ajuster."),
        ],
        _ =>
        [
            new Exploit("Jouez votre jeu de référence", "trop peu de mains pour savoir : n'ajustez pas encore."),
            new Exploit("Observez", "regardez qui entre dans les coups, qui relance et qui va à l'abattage."),
        ],
    };

    /// <summary>Le conseil principal contre ce profil, en une phrase.</summary>
    public static string MainTip(OpponentProfile p)
    {
        // Every branch of Exploits, the default included, returns at least two entries, so index 0
        // always exists and is the tip listed first.
        var first = Exploits(p)[0];
        return first.Action + ", car " + first.Why;
    }

    /// <summary>Les profils qu'on sait reconna&#238;tre.</summary>
    public static IReadOnlyList<OpponentProfile> Known { get; } =
    [
        OpponentProfile.Tag,
        OpponentProfile.Lag,
        OpponentProfile.Rock,
        OpponentProfile.Station,
        OpponentProfile.Maniac,
        OpponentProfile.Regular,
    ];
}
