/*
 * Holds a fixed catalogue of French-language course sheets, each giving one skill a title, a short
 * summary, a few key points and a worked example. For finds a skill's sheet by scanning the
 * catalogue in order. The static import of SkillId lets each entry name its skill directly, as
 * Positions rather than SkillId.Positions. The catalogue currently holds fifteen sheets, one for
 * each SkillId value it names. It runs from table basics (positions, reading a hand, ranges,
 * opponent profiles) through decisions (draws, opening, blind defence, pot odds, outs, equity,
 * push-or-fold, c-bets, river bets) to tournament ICM.
 */
using static MelnoVel.Core.Academy.SkillId;

namespace MelnoVel.Core.Academy;

/// <summary>Une fiche de cours : les réflexes d'une compétence avant de s'entraîner.</summary>
public sealed record Lesson(
    SkillId Skill,
    string Title,
    string Summary,
    IReadOnlyList<string> KeyPoints,
    string Example);

/// <summary>
/// Callers reach the sheets only through All and For. Nothing here changes them after construction,
/// so every caller sees the same list in the same order, and For depends on that order. The key
/// points are a list, so each entry can hold a different number of them: three, four or five in the
/// current sheets. This keeps the sheets free to vary in length without changing the record.
/// </summary>
public static class Lessons
{
    /// <summary>La fiche d'une compétence.</summary>
    public static Lesson For(SkillId skill) => All.First(l => l.Skill == skill);

    /// <summary>
    /// The list is built once when the class is first used, and each read of All returns that same
    /// instance. For uses LINQ First on this list. If a SkillId has no sheet, First throws
    /// InvalidOperationException rather than returning null. If two sheets share a skill, the
    /// earlier one wins and the later one is never reached through For. Several sheets show their
    /// rules with numbers. For the pot-odds rule, required equity = call ÷ (pot after the bet +
    /// call): a bet of 5 into 10 gives 5 ÷ (15 + 5) = 25 %. The draws sheet applies the same rule:
    /// a bet of 10 into 10 gives 10 ÷ (20 + 10) ≈ 33 %.
    /// </summary>
    public static IReadOnlyList<Lesson> All { get; } =
    [
        new(Positions, "Les positions à la table",
            "Votre place par rapport au bouton (le donneur) décide de l'ordre de parole. Parler en dernier est un avantage : vous voyez ce que font les autres avant de décider.",
            [
                "Avant le flop, la parole commence à gauche de la grosse blinde (UTG) et finit par les blindes.",
                "Après le flop, la petite blinde parle en premier et le bouton en dernier.",
                "Plus vous êtes proche du bouton, plus vous pouvez jouer de mains.",
            ],
            "À 6 joueurs : UTG, HJ, CO, BTN, puis SB et BB. Le CO (cut-off) est la place juste avant le bouton."),

        new(HandRead, "Lire sa main",
            "Avant toute décision, il faut savoir ce que l'on a vraiment. Une paire n'est pas l'autre : tout dépend des cartes du board.",
            [
                "Top paire : votre carte s'associe à la plus haute carte du board. Le kicker (votre autre carte) départage les top paires.",
                "Paire supérieure (overpair) : une paire servie plus haute que toutes les cartes du board.",
                "Set : une paire servie qui trouve sa troisième carte au board. Un brelan avec une paire du board est moins caché.",
                "Paire moyenne ou petite paire : souvent assez pour aller à l'abattage, rarement pour miser trois fois.",
            ],
            "Avec A♠ K♦ sur K♥ 8♣ 2♦ : top paire de rois avec le meilleur kicker. Avec Q♠ Q♦ sur le même board : paire de dames, sous le roi du board."),

        new(RangeRead, "Lire une range",
            "Une range, c'est l'ensemble des mains qu'un joueur joue dans une situation. On ne devine pas une main précise : on raisonne sur toute la liste.",
            [
                "La grille 13 × 13 : les paires sur la diagonale, les mains assorties (s) au-dessus, les dépareillées (o) en dessous.",
                "Notation : « 77+ » = 77, 88… jusqu'à AA ; « ATs+ » = ATs, AJs, AQs, AKs.",
                "La position décide de la largeur : UTG ≈ 15 % des mains, HJ ≈ 19 %, CO ≈ 27 %, BTN ≈ 41 % à 6 joueurs.",
                "Une main ouverte depuis une position s'ouvre aussi depuis toutes les positions plus proches du bouton.",
                "Lire la range adverse : s'il ouvre UTG, sa range est forte ; votre main moyenne y est souvent dominée.",
            ],
            "UTG : 55+, A2s+, K9s+, QTs+, JTs, T9s, 98s, AJo+, KQo (≈ 15 %). Au bouton, on ajoute presque toutes les mains assorties, les As dépareillés et les connecteurs (≈ 41 %)."),

        new(OpponentRead, "Profiler un adversaire",
            "Chaque joueur a des habitudes. Trois chiffres suffisent à les repérer : combien de mains il joue, combien il en relance, et s'il mise ou suit après le flop.",
            [
                "VPIP : part des mains où il met de l'argent volontairement avant le flop. Sous 20 % : serré. Au-delà de 35-40 % : large.",
                "PFR : part des mains qu'il relance avant le flop. PFR proche du VPIP = agressif ; PFR très inférieur = il suit (passif).",
                "Agression (AF) après le flop : (mises + relances) ÷ suivis. Au-dessus de 2,5 : très agressif ; sous 1 : passif.",
                "Six profils : serré-agressif (21/17), large-agressif (36/28), serré-passif (13/5), calling station (50/7), maniaque (66/50), régulier (sans excès).",
                "Moins de 15 mains : trop tôt pour conclure. À 40 mains, une idée ; à 100 mains, une certitude raisonnable.",
            ],
            "VPIP 48 % et PFR 6 % sur 60 mains : il joue une main sur deux mais n'en relance presque aucune. C'est une calling station : ne la bluffez pas, misez vos bonnes mains."),

        new(Exploit, "Exploiter un adversaire",
            "Contre un joueur inconnu, on joue la référence. Dès qu'on a repéré ses habitudes, on s'en écarte pour profiter de ses erreurs : c'est le jeu exploitant.",
            [
                "Calling station : jamais de bluff ; misez pour la valeur plus fin (même une paire moyenne) et plus gros.",
                "Serré-passif : volez ses blindes, continuez au flop, mais passez quand il mise gros : il a une vraie main.",
                "Maniaque : payez plus large, ne bluffez pas, laissez-le miser quand vous êtes fort.",
                "Large-agressif : payez plus souvent ses mises à la river, sur-relancez pour la valeur avec vos bonnes mains.",
                "Serré-agressif : respectez ses relances, bluffez quand il montre de la faiblesse.",
            ],
            "River, vous avez une paire moyenne et l'adversaire checke. Contre une calling station, misez : elle paie avec moins bien. Contre un serré-passif, checkez : il ne paierait qu'avec mieux."),

        new(Draws, "Jouer un tirage",
            "Un tirage n'est pas encore une main : il gagne seulement s'il rentre. Pour le payer, comparez vos chances au prix demandé.",
            [
                "Tirage couleur : 9 outs. Quinte par les deux bouts : 8 outs. Quinte ventrale : 4 outs.",
                "Au turn (une carte à venir) : outs × 2 ≈ % de toucher. Au flop face à un tapis (deux cartes) : outs × 4.",
                "Équité requise = mise à payer ÷ (pot après la mise + mise à payer).",
                "Une grosse mise rend un tirage trop cher ; une petite mise lui offre le bon prix.",
            ],
            "Turn, tirage couleur (9 outs ≈ 18 %). Pot de 10 BB, l'adversaire mise 10 : il faut 33 % → passez. S'il mise 3 : il faut 19 % → c'est presque le bon prix."),

        new(PreflopOpen, "Ouvrir avant le flop",
            "Quand tout le monde a passé avant vous, on « ouvre » en relançant (environ 2,5 BB) ou on passe. Limper (suivre la grosse blinde) est presque toujours une erreur.",
            [
                "Plus il reste de joueurs à parler après vous, plus il faut une main forte : ouvrez serré en UTG, large au bouton.",
                "Relancer donne l'initiative : vous pouvez gagner le pot tout de suite ou continuer à miser au flop.",
                "Les mains assorties et connectées se jouent mieux en position tardive.",
            ],
            "Le bouton ouvre environ 45 % des mains, UTG environ 15 %."),

        new(BlindDefense, "Défendre sa grosse blinde",
            "En grosse blinde, vous avez déjà payé 1 BB : face à une ouverture, le prix pour voir le flop est bas. On défend donc beaucoup de mains, mais pas n'importe lesquelles.",
            [
                "Comparez le prix à payer au pot : face à 2,5 BB, il faut environ 27 % d'équité.",
                "Sur-relancez (3-bet) vos meilleures mains pour faire grossir le pot.",
                "Plus l'ouvreur est en position tardive, plus sa range est large : défendez plus contre le bouton que contre UTG.",
            ],
            "Contre une ouverture du bouton, KTo se suit ; 72o se passe malgré le prix bas."),

        new(PotOdds, "La cote du pot",
            "Suivre une mise est rentable si vos chances de gagner dépassent le prix relatif à payer. C'est le calcul de base de toute décision de suivi.",
            [
                "Équité requise = mise à payer ÷ (pot après la mise + mise à payer).",
                "Mise d'un demi-pot : 25 % d'équité requise. Mise du pot : 33 %.",
                "Votre équité se mesure contre la range de l'adversaire, pas contre une seule main.",
            ],
            "Pot de 10 BB, l'adversaire mise 5 : vous payez 5 pour un pot final de 20, il faut 25 % d'équité."),

        new(Outs, "Compter ses outs",
            "Un out est une carte qui vous fait passer devant. Les compter permet d'estimer vite vos chances de toucher.",
            [
                "Tirage couleur : 9 outs. Tirage quinte par les deux bouts : 8 outs.",
                "Règle du 4 au flop (outs × 4 ≈ % jusqu'à la river), règle du 2 au turn.",
                "Méfiez-vous des outs « sales » : une carte qui vous améliore mais améliore davantage l'adversaire n'est pas un out.",
            ],
            "Au flop avec un tirage couleur : 9 outs × 4 ≈ 36 % de toucher d'ici la river."),

        new(Equity, "L'équité",
            "L'équité est votre part du pot si la main allait jusqu'au bout : vos chances de gagner (plus la moitié des partages).",
            [
                "Paire contre deux cartes plus basses : environ 80 %.",
                "Paire contre deux cartes plus hautes : environ 55 % (le « coin flip »).",
                "Deux cartes hautes contre deux plus basses : environ 60 à 65 %.",
            ],
            "AK contre 22 avant le flop : environ 47 % contre 53 %."),

        new(PushFold, "Tapis ou passe",
            "Avec un tapis court (moins de 15 à 20 BB), relancer petit ne sert plus à rien : on pousse tapis ou on passe. Les tables d'équilibre (Nash) donnent les mains à jouer.",
            [
                "Plus votre tapis est court, plus vous poussez de mains.",
                "En petite blinde contre la grosse blinde, on pousse très large à 10 BB.",
                "Pour suivre un tapis, il faut une main plus forte que pour pousser : pousser gagne aussi quand l'autre passe.",
            ],
            "À 10 BB, la petite blinde pousse environ 60 % des mains en tête-à-tête."),

        new(CBet, "Le continuation bet",
            "Après avoir relancé avant le flop, vous pouvez continuer à miser au flop : c'est le « c-bet ». Il gagne souvent le pot tout de suite, mais pas sur tous les flops.",
            [
                "Une mise gagne de deux façons : l'adversaire passe (fold equity), ou il paie et vous avez la meilleure main.",
                "Sur un flop sec et haut (K72 dépareillé), une petite mise (1/3 du pot) suffit souvent.",
                "Sur un flop bas et connecté (876 assorti), la défense touche beaucoup : checkez davantage vos mains faibles.",
                "Avec une main moyenne, checker contrôle la taille du pot.",
            ],
            "Au bouton avec AQ sur K72 : une petite mise fait passer les mains sans paire et se fait payer par les rois plus faibles."),

        new(RiverBet, "Valeur ou bluff à la river",
            "À la river, il n'y a plus de carte à venir : une mise sert soit à être payé par pire (valeur), soit à faire passer mieux (bluff). Les mains moyennes, elles, préfèrent l'abattage.",
            [
                "Misez pour la valeur si les mains qui vous paient sont surtout moins bonnes que la vôtre.",
                "Bluffez avec les mains qui ne gagnent jamais à l'abattage : c'est le seul moyen de remporter le pot.",
                "Checkez les mains moyennes : elles battent les bluffs mais perdent contre les mains qui paient.",
                "Un bluff de 3/4 du pot doit réussir environ 43 % du temps pour être rentable.",
            ],
            "Double paire sur une river sans danger : misez. Hauteur roi sans tirage arrivé : bluff possible. Petite paire : checkez."),

        new(Icm, "L'ICM et la bulle",
            "En tournoi, les jetons ne valent pas de l'argent de façon proportionnelle : perdre son tapis coûte plus que doubler ne rapporte. L'ICM traduit les tapis en part des gains.",
            [
                "À la bulle, les tapis moyens doivent suivre beaucoup plus serré qu'en cash game.",
                "Le gros tapis peut mettre la pression : les autres ont peur de sauter juste avant les places payées.",
                "Un tout petit tapis, lui, a peu à perdre : il peut suivre plus large.",
                "L'équité requise avec l'ICM est toujours à comparer à celle « en jetons ».",
            ],
            "Sit & Go, 4 joueurs pour 3 places payées : avec un tapis moyen, A9o se passe souvent contre le tapis du chip leader, alors qu'en jetons il se suivrait."),
    ];
}
