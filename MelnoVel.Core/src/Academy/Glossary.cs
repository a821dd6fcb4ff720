/*
 * A fixed, read-only dictionary of poker terms, each with a French name, an English equivalent, a
 * category, a difficulty level, a definition, an example and a list of related term names. The
 * entries are built once into the static All table through the short helper T and the one- or
 * two-letter constant aliases for categories and levels. Find and TermOfTheDay both read from that
 * table: Find by matching the French name, and TermOfTheDay by position. CategoryName and
 * LevelName turn the enum values stored on each entry into French labels for display.
 */
namespace MelnoVel.Core.Academy;

/// <summary>Catégories d'entrées du dictionnaire de poker.</summary>
public enum GlossaryCategory
{
    /// <summary>
    /// Members keep their default declaration order. CategoryName gives seven of them their own
    /// label, and Jargon has no arm of its own, so it gets the label from the fallback arm.
    /// </summary>
    Bases, Actions, Positions, Mains, Mathematiques, Strategie, Tournoi, Jargon,
}

/// <summary>
/// Dictionnaire de poker français : ~165 entrées (termes anglais poker réellement utilisés en jeu en
/// ligne, traduction en français clair) plus définitions statistiques des HUD et termes de tournoi.
/// </summary>
public static class Glossary
{
    /// <summary>
    /// The discard arm maps Jargon and any value cast from an integer outside the declared members
    /// to "Jargon et profils". Adding a new category without adding an arm here gives it that label
    /// too.
    /// </summary>
    public static string CategoryName(GlossaryCategory c) => c switch
    {
        GlossaryCategory.Bases => "Bases du jeu",
        GlossaryCategory.Actions => "Actions",
        GlossaryCategory.Positions => "Positions",
        GlossaryCategory.Mains => "Mains et tirages",
        GlossaryCategory.Mathematiques => "Mathématiques",
        GlossaryCategory.Strategie => "Stratégie",
        GlossaryCategory.Tournoi => "Tournoi",
        _ => "Jargon et profils",
    };

    /// <summary>
    /// Only Beginner and Intermediate are matched by name. Advanced, and any other value of
    /// TermLevel, falls to the discard arm and is labelled "Avancé".
    /// </summary>
    public static string LevelName(TermLevel l) => l switch
    {
        TermLevel.Beginner => "Débutant",
        TermLevel.Intermediate => "Intermédiaire",
        _ => "Avancé",
    };

    // Raccourcis pour les catégories et niveaux (lisibilité de la table ci-dessous).
    private const GlossaryCategory B = GlossaryCategory.Bases, A = GlossaryCategory.Actions,
        P = GlossaryCategory.Positions, M = GlossaryCategory.Mains, X = GlossaryCategory.Mathematiques,
        S = GlossaryCategory.Strategie, To = GlossaryCategory.Tournoi, J = GlossaryCategory.Jargon;
    /// <summary>
    /// These are compile-time constants, so they already have their values when the static All
    /// table is built below. Each alias must refer to the intended enum member, because T stores
    /// whatever value it receives with no check.
    /// </summary>
    private const TermLevel D = TermLevel.Beginner, I = TermLevel.Intermediate, Av = TermLevel.Advanced;

    /// <summary>
    /// The arguments are passed to the GlossaryTerm constructor in the order term, English name,
    /// category, level, definition, example, related names. Because related is a params array, any
    /// trailing strings become the related list. An entry with no trailing strings gets an empty
    /// array rather than null. The related names are free text, and no check here confirms that
    /// each one matches an existing entry's Term.
    /// </summary>
    private static GlossaryTerm T(string term, string en, GlossaryCategory c, TermLevel l,
        string def, string ex, params string[] related) => new(term, en, c, l, def, ex, related);

    /// <summary>
    /// The method scans All in table order and returns the first entry whose French Term matches
    /// with an ordinal, case-insensitive comparison. It returns null when nothing matches,
    /// including for a null argument, since string.Equals with one null side is false. English
    /// names are never compared, so "Showdown" finds nothing while "abattage" finds "Abattage".
    /// Accents must match exactly: "Equite" does not find "Équité". If two entries ever share a
    /// Term, only the earlier one is reachable through this method.
    /// </summary>
    public static GlossaryTerm? Find(string term)
        => All.FirstOrDefault(t => string.Equals(t.Term, term, StringComparison.OrdinalIgnoreCase));

    /// <summary>Le terme du jour, tournant cycliquement sur tout le dictionnaire.</summary>
    public static GlossaryTerm TermOfTheDay(DateTime date)
        => All[(int)(((date.Date - new DateTime(2026, 1, 1)).TotalDays % All.Count) + All.Count) % All.Count];

    /// <summary>
    /// The table is built once, when the class is first used, and exposed as IReadOnlyList so
    /// callers cannot assign into it. An entry's category comes from its own argument, not from the
    /// section comment above it. For example, "Bluff catcher" sits among the jargon entries but is
    /// filed under S (strategy). Position in this array matters for TermOfTheDay. Duplicate French
    /// names would make later duplicates unreachable through Find.
    /// </summary>
    public static IReadOnlyList<GlossaryTerm> All { get; } = new GlossaryTerm[]
    {
        // ---- BASES DU JEU ----
        T("Blindes", "Blinds", B, D, "Mises obligatoires posées avant la distribution par les deux joueurs à gauche du bouton. Elles créent un pot à disputer à chaque main.", "En 1/2, la petite blinde met 1 et la grosse blinde met 2 avant de voir ses cartes.", "Petite blinde", "Grosse blinde", "Ante"),
        T("Petite blinde", "Small blind (SB)", B, D, "Mise obligatoire égale en général à la moitié de la grosse blinde, posée par le joueur juste à gauche du bouton.", "En 50/100, la petite blinde met 50.", "Blindes", "Grosse blinde"),
        T("Grosse blinde", "Big blind (BB)", B, D, "Mise obligatoire posée par le deuxième joueur à gauche du bouton. Elle sert aussi d'unité de mesure des tapis (« 20 BB »).", "Avec 2 000 jetons en 50/100, vous avez un tapis de 20 BB.", "Blindes", "Tapis effectif"),
        T("Ante", "Ante", B, D, "Petite mise obligatoire payée par tous les joueurs (ou par la grosse blinde pour tout le monde) avant la distribution, surtout en tournoi. Elle grossit le pot et pousse à jouer plus de mains.", "Au niveau 100/200 ante 25, à 8 joueurs, le pot de départ est de 500.", "Blindes", "Big blind ante"),
        T("Bouton", "Button (BTN)", B, D, "Jeton qui désigne le donneur fictif. Le joueur au bouton parle en dernier après le flop : c'est la meilleure position.", "Le bouton tourne d'une place vers la gauche à chaque main.", "Position", "En position"),
        T("Pot", "Pot", B, D, "Total des jetons misés pendant la main, remporté par le gagnant.", "Après le flop, le pot contient 12 BB.", "Pot annexe", "Cote du pot"),
        T("Tapis", "Stack", B, D, "Ensemble des jetons d'un joueur devant lui. « Faire tapis » signifie miser tous ses jetons.", "Il lui reste un tapis de 35 BB.", "Tapis effectif", "All-in"),
        T("Cartes privées", "Hole cards", B, D, "Les deux cartes distribuées face cachée à chaque joueur, connues de lui seul.", "Vos cartes privées sont As-Roi de cœur.", "Board", "Main"),
        T("Main", "Hand", B, D, "La meilleure combinaison de 5 cartes qu'un joueur peut former avec ses 2 cartes privées et les 5 cartes communes. Désigne aussi une donne complète.", "Avec A♥ R♥ et un board D♥ V♥ 10♥ 4♣ 2♦, votre main est une quinte flush royale.", "Cartes privées", "Board", "Hauteur"),
        T("Board", "Board", B, D, "Les cartes communes posées face visible au centre de la table (flop, turn, river), utilisables par tous les joueurs.", "Board : R♠ 7♦ 2♣ 9♥ A♠.", "Flop", "Turn", "River", "Texture du board"),
        T("Flop", "Flop", B, D, "Les trois premières cartes communes, posées ensemble après le premier tour d'enchères.", "Flop R♠ 7♦ 2♣ : vous touchez la paire de rois.", "Turn", "River", "Board"),
        T("Turn", "Turn", B, D, "La quatrième carte commune, après le deuxième tour d'enchères.", "Le turn 9♥ ne change pas grand-chose.", "Flop", "River"),
        T("River", "River", B, D, "La cinquième et dernière carte commune, suivie du dernier tour d'enchères.", "La river complète votre tirage couleur.", "Turn", "Abattage"),
        T("Préflop", "Preflop", B, D, "Le premier tour d'enchères, avant que le flop ne soit dévoilé.", "La plupart des erreurs de débutant se font préflop en jouant trop de mains.", "Postflop", "Range d'ouverture"),
        T("Postflop", "Postflop", B, D, "Tout ce qui se joue après le flop (flop, turn, river).", "Les décisions postflop dépendent beaucoup de la texture du board.", "Préflop"),
        T("Abattage", "Showdown", B, D, "Moment où les joueurs encore en jeu après la dernière mise montrent leurs cartes pour désigner le gagnant.", "À l'abattage, sa quinte bat votre brelan.", "River", "WTSD"),
        T("Kicker", "Kicker", B, D, "Carte d'accompagnement qui départage deux mains de même combinaison.", "A-R contre A-D sur un board A-8-4-2-7 : même paire d'as, le kicker roi gagne.", "Paire", "Top pair"),
        T("Pot annexe", "Side pot", B, I, "Pot séparé créé quand un joueur est à tapis avec moins de jetons que les autres : il ne peut gagner que la part correspondant à sa mise.", "Le joueur à tapis pour 20 BB ne joue que le pot principal ; les deux autres se disputent le pot annexe.", "Pot", "All-in"),
        T("Partage", "Split pot / chop", B, D, "Situation où plusieurs joueurs ont exactement la même meilleure main : le pot est divisé entre eux.", "Board A-R-D-V-10 : tout le monde a la quinte, le pot est partagé.", "Pot"),
        T("Heads-up", "Heads-up", B, D, "Confrontation à deux joueurs seulement, dans une main ou à une table.", "En heads-up, le bouton est aussi la petite blinde.", "Petite blinde"),
        T("Tour d'enchères", "Betting round", B, D, "Chacune des quatre phases de mises : préflop, flop, turn et river.", "Le tour d'enchères se termine quand tous ont égalisé la dernière mise.", "Préflop", "Flop"),

        // ---- ACTIONS ----
        T("Parole", "Check", A, D, "Ne pas miser tout en restant dans le coup, possible seulement si personne n'a misé avant vous sur ce tour.", "Au flop, vous faites parole pour voir ce que fait l'adversaire.", "Check-raise", "Miser"),
        T("Suivre", "Call", A, D, "Égaliser la mise en cours pour rester dans le coup.", "L'adversaire mise 10, vous suivez en mettant 10.", "Relancer", "Cote du pot"),
        T("Miser", "Bet", A, D, "Mettre des jetons dans le pot quand personne n'a encore misé sur ce tour.", "Au turn, vous misez 2/3 du pot.", "Relancer", "Sizing"),
        T("Relancer", "Raise", A, D, "Augmenter une mise déjà faite. La relance minimale est égale à la dernière augmentation.", "Il mise 10, vous relancez à 30.", "3-bet", "Min-raise"),
        T("Passer", "Fold", A, D, "Abandonner sa main et renoncer au pot. Aussi appelé « se coucher ».", "Face à un gros tapis, vous passez votre paire de 4.", "Fold equity"),
        T("All-in", "All-in / shove", A, D, "Miser la totalité de son tapis (« faire tapis »).", "À 10 BB, vous faites tapis avec A-9.", "Tapis", "Push/fold", "Pot annexe"),
        T("Limper", "Limp", A, D, "Simplement suivre la grosse blinde préflop au lieu de relancer. Souvent considéré comme faible, sauf cas particuliers (petite blinde).", "Trois joueurs limpent, le pot est déjà gros.", "Ouvrir", "Isolation"),
        T("Ouvrir", "Open / raise first in", A, D, "Être le premier à relancer préflop quand tous les joueurs précédents ont passé.", "Au cutoff, vous ouvrez à 2,5 BB avec K-10 assortis.", "Range d'ouverture", "Limper"),
        T("3-bet", "3-bet", A, I, "Sur-relance préflop : relance faite face à une première relance (la grosse blinde compte comme la première « mise »).", "Le bouton ouvre, vous faites 3-bet depuis la grosse blinde.", "4-bet", "Squeeze", "Relancer"),
        T("4-bet", "4-bet", A, I, "Relance face à un 3-bet.", "Vous ouvrez, il 3-bet, vous 4-bet avec les as.", "3-bet", "5-bet"),
        T("5-bet", "5-bet", A, Av, "Relance face à un 4-bet, très souvent un tapis.", "À 100 BB, un 5-bet est presque toujours un all-in.", "4-bet"),
        T("Check-raise", "Check-raise", A, I, "Faire parole, puis relancer quand l'adversaire mise. Coup puissant pour la valeur ou en bluff.", "Vous checkez votre brelan, il mise, vous relancez.", "Parole", "Slow play"),
        T("Continuation bet", "C-bet", A, I, "Mise au flop par le joueur qui a fait la dernière relance préflop, qu'il ait touché ou non.", "Vous ouvrez avec A-R, le flop est 9-6-2, vous continuez par une c-bet.", "Agresseur préflop", "Fold to C-bet", "Initiative"),
        T("Donk bet", "Donk bet", A, I, "Mise faite par un joueur hors de position vers l'agresseur du tour précédent, au lieu de le laisser miser.", "La grosse blinde mise directement au flop vers le relanceur préflop : c'est un donk bet.", "Continuation bet"),
        T("Mise de valeur", "Value bet", A, D, "Mise faite avec une main probablement meilleure, pour être payée par des mains moins fortes.", "Avec la top pair bon kicker à la river, vous misez pour la valeur.", "Thin value", "Bluff"),
        T("Bluff", "Bluff", A, D, "Miser ou relancer avec une main faible pour faire passer des mains meilleures.", "Sur un board très coordonné, vous bluffez avec un tirage raté.", "Semi-bluff", "Fold equity"),
        T("Semi-bluff", "Semi-bluff", A, I, "Bluff avec une main qui peut encore s'améliorer (un tirage) : on gagne si l'adversaire passe ou si le tirage rentre.", "Vous relancez votre tirage couleur au flop : c'est un semi-bluff.", "Bluff", "Tirage"),
        T("Slow play", "Slow play / trap", A, I, "Jouer passivement une main très forte pour laisser l'adversaire miser ou s'améliorer.", "Vous touchez un carré et vous vous contentez de suivre.", "Check-raise"),
        T("Squeeze", "Squeeze", A, Av, "3-bet effectué après une ouverture ET au moins un suivi : on profite de la faiblesse supposée de celui qui a suivi.", "UTG ouvre, le cutoff suit, vous faites un gros 3-bet depuis le bouton.", "3-bet"),
        T("Isolation", "Iso-raise", A, I, "Relance face à un ou plusieurs limpers pour jouer le coup seul contre eux, en position.", "Un joueur faible limpe, vous relancez pour l'isoler.", "Limper"),
        T("Overbet", "Overbet", A, Av, "Mise supérieure à la taille du pot.", "Pot de 20 BB, vous misez 30 BB à la river.", "Sizing", "Polarisation"),
        T("Min-raise", "Min-raise", A, I, "Relance de la taille minimale autorisée (le double de la mise en cours).", "En tournoi, ouvrir min-raise à 2 BB est courant avec un tapis court.", "Relancer"),
        T("Float", "Float", A, Av, "Suivre une mise en position avec une main faible dans l'idée de prendre le pot plus tard.", "Vous suivez la c-bet au flop pour miser au turn si l'adversaire checke.", "En position"),
        T("Barrel", "Barrel", A, I, "Continuer à miser sur plusieurs tours (« double barrel » au turn, « triple barrel » à la river).", "Après la c-bet, vous misez encore au turn : double barrel.", "Continuation bet"),
        T("Hero call", "Hero call", A, I, "Suivre une grosse mise avec une main moyenne en pensant que l'adversaire bluffe.", "Vous payez son tapis river avec une simple paire : hero call réussi, il bluffait.", "Bluff"),
        T("Cold call", "Cold call", A, I, "Suivre une relance préflop sans avoir encore mis de jetons dans le pot.", "HJ ouvre, vous suivez directement depuis le bouton.", "Suivre"),

        // ---- POSITIONS ----
        T("Position", "Position", P, D, "Votre place par rapport au bouton, qui détermine votre ordre de parole. Parler en dernier donne un avantage d'information.", "Au bouton, vous verrez toujours l'action des autres avant de décider.", "En position", "Hors de position", "Bouton"),
        T("En position", "In position (IP)", P, D, "Parler après l'adversaire sur les tours postflop. C'est un avantage majeur.", "Au bouton contre la grosse blinde, vous êtes en position.", "Hors de position", "Position"),
        T("Hors de position", "Out of position (OOP)", P, D, "Parler avant l'adversaire après le flop, donc décider avec moins d'informations.", "En grosse blinde contre le bouton, vous jouez hors de position.", "En position"),
        T("UTG", "Under the gun", P, D, "Premier joueur à parler préflop, juste à gauche de la grosse blinde. Position la plus difficile : il faut jouer serré.", "À 9 joueurs, UTG n'ouvre qu'environ 12 à 15 % des mains.", "Range d'ouverture", "Hijack"),
        T("Hijack", "Hijack (HJ)", P, I, "Position deux places à droite du bouton.", "Au hijack, vous pouvez ouvrir un peu plus large qu'UTG.", "Cutoff", "Lojack"),
        T("Lojack", "Lojack (LJ)", P, I, "Position trois places à droite du bouton (à table pleine).", "À 9 joueurs, le lojack se situe entre les positions du début et le hijack.", "Hijack"),
        T("Cutoff", "Cutoff (CO)", P, D, "Position juste à droite du bouton, la deuxième meilleure de la table.", "Au cutoff, on ouvre environ un quart des mains.", "Bouton", "Hijack"),
        T("Positions de début", "Early position (EP)", P, D, "Les premières places à parler préflop (UTG, UTG+1…). On y joue serré.", "En position de début, évitez les mains assorties faibles.", "UTG", "Positions de fin"),
        T("Positions de fin", "Late position (LP)", P, D, "Les dernières places à parler (cutoff, bouton). On y joue plus de mains.", "Les meilleurs joueurs gagnent l'essentiel de leurs jetons en position de fin.", "Cutoff", "Bouton"),

        // ---- MAINS ET TIRAGES ----
        T("Hauteur", "High card", M, D, "Aucune combinaison : la main vaut sa carte la plus haute.", "Avec A-R sans toucher, vous avez « hauteur As ».", "Paire"),
        T("Paire", "Pair", M, D, "Deux cartes de même rang.", "Vous avez 8-8 : une paire de huit.", "Double paire", "Kicker"),
        T("Double paire", "Two pair", M, D, "Deux paires différentes.", "Avec R-9 sur R-9-4, vous avez double paire rois et neuf.", "Paire", "Brelan"),
        T("Brelan", "Three of a kind", M, D, "Trois cartes de même rang. Avec une paire servie, on parle de « set » ; avec une paire au board, de « trips ».", "Vous avez 7-7 et le flop est 7-R-2 : brelan (set) de sept.", "Set", "Full"),
        T("Set", "Set", M, I, "Brelan formé avec une paire servie et une carte du board. Très caché, donc très rentable.", "Vous touchez le set avec 5-5 sur un flop 5-D-9.", "Brelan", "Paire servie"),
        T("Quinte", "Straight", M, D, "Cinq cartes de rangs consécutifs, de couleurs quelconques. L'as peut être haut (10-V-D-R-A) ou bas (A-2-3-4-5).", "Avec 9-8 sur 7-6-5, vous avez une quinte.", "Roue", "Tirage quinte"),
        T("Couleur", "Flush", M, D, "Cinq cartes de la même couleur (♠, ♥, ♦ ou ♣).", "Cinq cœurs entre vos cartes et le board : c'est une couleur.", "Tirage couleur", "Quinte flush"),
        T("Full", "Full house", M, D, "Un brelan et une paire (« full aux rois par les sept »).", "Avec R-R sur R-7-7, vous avez full aux rois par les sept.", "Brelan", "Carré"),
        T("Carré", "Four of a kind / quads", M, D, "Quatre cartes de même rang.", "Avec 9-9 sur 9-9-2, vous avez un carré de neuf.", "Full"),
        T("Quinte flush", "Straight flush", M, D, "Quinte dont les cinq cartes sont de la même couleur. La plus haute est la quinte flush royale.", "5-6-7-8-9 de pique.", "Quinte flush royale"),
        T("Quinte flush royale", "Royal flush", M, D, "10-V-D-R-A de la même couleur : la meilleure main possible.", "Elle sort environ une fois toutes les 650 000 mains de 5 cartes.", "Quinte flush"),
        T("Paire servie", "Pocket pair", M, D, "Paire formée par vos deux cartes privées.", "Vous recevez D-D : une paire servie de dames.", "Set", "Overpair"),
        T("Overpair", "Overpair", M, I, "Paire servie plus forte que toutes les cartes du board.", "Avec V-V sur 9-6-2, vous avez une overpair.", "Paire servie", "Top pair"),
        T("Top pair", "Top pair", M, D, "Paire formée avec la carte la plus haute du board.", "Avec A-R sur R-8-3, vous avez top pair, kicker as.", "Kicker", "Middle pair"),
        T("Middle pair", "Middle pair", M, I, "Paire formée avec la carte du milieu du board.", "Avec 8-7 sur R-8-3 : middle pair.", "Top pair"),
        T("Assorties", "Suited (s)", M, D, "Deux cartes privées de la même couleur, notées « s » (ex. AKs). Elles gagnent quelques points d'équité grâce aux couleurs.", "A♥ K♥ s'écrit AKs.", "Dépareillées", "Connecteurs"),
        T("Dépareillées", "Offsuit (o)", M, D, "Deux cartes privées de couleurs différentes, notées « o » (ex. AKo).", "A♣ K♦ s'écrit AKo.", "Assorties"),
        T("Connecteurs", "Connectors", M, I, "Deux cartes de rangs qui se suivent (ex. 8-7), qui peuvent former des quintes.", "9-8 assortis est un « suited connector ».", "Assorties", "One-gapper"),
        T("One-gapper", "One-gapper", M, Av, "Deux cartes séparées d'un rang (ex. 9-7).", "J-9 assortis est un one-gapper.", "Connecteurs"),
        T("Broadway", "Broadway", M, I, "Cartes de 10 à l'as, et par extension la quinte 10-V-D-R-A.", "R-V est une main « broadway ».", "Quinte"),
        T("Roue", "Wheel", M, I, "La plus petite quinte : A-2-3-4-5 (l'as compte comme un 1).", "Avec A-3 sur 2-4-5, vous avez la roue.", "Quinte"),
        T("Nuts", "Nuts", M, I, "La meilleure main possible sur un board donné.", "Sur R-D-V-4-2, A-10 détient les nuts (la quinte à l'as).", "Main marginale"),
        T("Tirage", "Draw", M, D, "Main incomplète qui peut devenir forte avec les prochaines cartes.", "Quatre cartes à cœur après le flop : vous avez un tirage couleur.", "Outs", "Tirage couleur", "Semi-bluff"),
        T("Tirage couleur", "Flush draw", M, D, "Quatre cartes de la même couleur, à une carte de la couleur. 9 outs.", "Vous avez A♠ 5♠ sur R♠ 8♠ 2♦.", "Couleur", "Outs"),
        T("Tirage quinte", "Open-ended straight draw (OESD)", M, D, "Quatre cartes consécutives ouvertes des deux côtés : 8 outs pour la quinte.", "Avec 9-8 sur 7-6-2, un 10 ou un 5 vous donne la quinte.", "Ventre mou", "Outs"),
        T("Ventre mou", "Gutshot", M, I, "Tirage quinte qui ne peut être complété que par une seule valeur de carte : 4 outs.", "Avec 9-8 sur 6-5-2, seul un 7 donne la quinte.", "Tirage quinte"),
        T("Backdoor", "Backdoor draw", M, Av, "Tirage qui nécessite deux cartes favorables (turn ET river).", "Avec deux cœurs en main et un cœur au flop, vous avez un backdoor couleur.", "Tirage"),
        T("Overcards", "Overcards", M, I, "Cartes privées plus hautes que toutes celles du board.", "Avec A-R sur 9-6-2, vous avez deux overcards (6 outs pour la paire).", "Outs"),
        T("Main marginale", "Marginal hand", M, I, "Main ni vraiment forte ni vraiment faible, difficile à jouer.", "Une petite paire sur un board avec plusieurs cartes hautes est marginale.", "Showdown value"),
        T("Main premium", "Premium hand", M, D, "Les meilleures mains de départ : AA, RR, DD, AK…", "Avec une main premium, on relance presque toujours.", "Range d'ouverture"),

        // ---- MATHÉMATIQUES ----
        T("Équité", "Equity", X, D, "Part du pot qui vous revient en moyenne, soit vos chances de gagner (plus la moitié des partages) si toutes les cartes étaient dévoilées.", "A-A contre R-R préflop : environ 82 % d'équité.", "Cote du pot", "Fold equity"),
        T("Cote du pot", "Pot odds", X, D, "Rapport entre ce qu'il faut payer et le pot final. Indique l'équité minimale nécessaire pour qu'un suivi soit rentable.", "Payer 10 pour un pot final de 40 : il faut 25 % d'équité.", "Équité requise", "Équité"),
        T("Équité requise", "Required equity", X, D, "Équité minimale pour qu'un suivi soit rentable : montant à payer ÷ (pot + montant à payer).", "Mise de la taille du pot : il faut 33 % d'équité pour suivre.", "Cote du pot"),
        T("Cotes implicites", "Implied odds", X, I, "Gains futurs espérés si votre tirage rentre, qui peuvent justifier un suivi même sans la cote du pot immédiate.", "Avec une petite paire contre un gros tapis, vous suivez pour toucher le set et gagner gros.", "Cote du pot", "Cotes implicites inverses"),
        T("Cotes implicites inverses", "Reverse implied odds", X, Av, "Pertes futures quand vous touchez une main… qui reste battue.", "Toucher une couleur basse quand l'adversaire peut avoir une couleur plus haute.", "Cotes implicites"),
        T("Outs", "Outs", X, D, "Cartes restantes qui améliorent votre main en main gagnante.", "Un tirage couleur a 9 outs.", "Règle du 2 et du 4", "Tirage"),
        T("Règle du 2 et du 4", "Rule of 2 and 4", X, D, "Approximation de l'équité d'un tirage : outs × 4 au flop (pour turn + river), outs × 2 au turn.", "9 outs au flop ≈ 36 % de toucher d'ici la river.", "Outs"),
        T("EV", "Expected value", X, I, "Espérance de gain : ce qu'une décision rapporte (ou coûte) en moyenne si on la répétait à l'infini.", "Suivre avec 40 % d'équité quand 25 % suffisent a une EV positive.", "+EV", "Variance"),
        T("+EV", "+EV / -EV", X, I, "Décision rentable (+EV) ou perdante (-EV) à long terme, indépendamment du résultat d'une main.", "Bien jouer et perdre arrive : une décision +EV reste une bonne décision.", "EV", "Variance"),
        T("Variance", "Variance", X, I, "Écart entre les résultats à court terme et l'espérance. Elle explique les bonnes et mauvaises séries.", "Même en jouant parfaitement, la variance peut faire perdre plusieurs tournois d'affilée.", "EV", "Bad beat"),
        T("Fold equity", "Fold equity", X, I, "Part de vos gains qui vient de la probabilité que l'adversaire passe face à votre mise.", "Un tapis à 12 BB gagne souvent grâce à la fold equity.", "Semi-bluff", "Push/fold"),
        T("SPR", "Stack-to-pot ratio", X, Av, "Rapport entre le tapis effectif et le pot au flop. Un SPR faible pousse à s'engager avec des mains moyennes.", "Tapis de 40 pour un pot de 20 au flop : SPR = 2.", "Tapis effectif", "Pot control"),
        T("MDF", "Minimum defense frequency", X, Av, "Fréquence minimale à laquelle il faut défendre (suivre ou relancer) pour que les bluffs adverses ne soient pas automatiquement rentables : pot ÷ (pot + mise).", "Face à une mise pot, il faut défendre 50 % de sa range.", "Bluff", "GTO"),
        T("Combinaisons", "Combos", X, I, "Nombre de façons de recevoir une main : 6 combinaisons pour une paire, 4 pour une main assortie, 12 pour une main dépareillée.", "A-K représente 16 combinaisons (4 assorties + 12 dépareillées).", "Bloqueurs", "Range"),
        T("Bloqueurs", "Blockers", X, Av, "Cartes que vous détenez et qui réduisent les combinaisons possibles de l'adversaire.", "Avoir l'as de pique sur un board à trois piques empêche l'adversaire d'avoir la couleur max.", "Combinaisons"),
        T("Range", "Range", X, I, "Ensemble des mains qu'un joueur peut avoir dans une situation donnée. On raisonne contre une range, pas contre une main précise.", "La range d'ouverture du bouton contient environ 45 % des mains.", "Range d'ouverture", "Combinaisons"),
        T("Range polarisée", "Polarized range", X, Av, "Range composée de mains très fortes et de bluffs, sans mains moyennes.", "Un gros overbet river est souvent polarisé : les nuts ou rien.", "Range linéaire", "Overbet"),
        T("Range linéaire", "Linear / merged range", X, Av, "Range composée des meilleures mains jusqu'à un certain seuil, sans trou.", "Ouvrir les 20 % meilleures mains est une range linéaire.", "Range polarisée"),
        T("Fréquence", "Frequency", X, Av, "Proportion des fois où une action est choisie dans une stratégie mixte.", "Le solveur mise 60 % du temps et checke 40 % avec cette main.", "GTO", "Stratégie mixte"),

        // ---- STRATÉGIE ----
        T("GTO", "Game theory optimal", S, Av, "Stratégie d'équilibre, inexploitable : l'adversaire ne peut pas gagner davantage en s'adaptant. Elle sert de référence.", "En GTO, vos bluffs et vos mains de valeur sont équilibrés.", "Équilibre de Nash", "Exploitation", "Solveur"),
        T("Exploitation", "Exploitative play", S, I, "S'écarter de l'équilibre pour profiter des erreurs d'un adversaire précis.", "Contre une calling station, on bluffe moins et on mise plus pour la valeur.", "GTO", "Calling station"),
        T("Équilibre de Nash", "Nash equilibrium", S, Av, "Ensemble de stratégies où aucun joueur ne gagne à changer seul la sienne. En fin de tournoi, les charts « tapis ou passe » en sont issus.", "À 10 BB en heads-up, la SB pousse environ 58 % des mains à l'équilibre.", "GTO", "Push/fold"),
        T("Solveur", "Solver", S, Av, "Logiciel qui calcule les stratégies d'équilibre pour une situation précise. À utiliser pour étudier, jamais pendant une partie réelle.", "Un solveur indique qu'il faut parfois checker les tops paires au flop.", "GTO"),
        T("Stratégie mixte", "Mixed strategy", S, Av, "Jouer la même main de plusieurs façons selon des fréquences, pour rester imprévisible.", "Relancer A-5 assortis 30 % du temps et suivre le reste.", "Fréquence", "GTO"),
        T("Range d'ouverture", "Opening range (RFI)", S, D, "Mains avec lesquelles on ouvre depuis une position quand tout le monde a passé.", "Range d'ouverture UTG : environ 15 % des mains ; bouton : environ 45 %.", "Ouvrir", "Position"),
        T("Agresseur préflop", "Preflop aggressor", S, I, "Joueur qui a fait la dernière relance préflop. Il a l'initiative au flop.", "Vous avez ouvert et été suivi : vous êtes l'agresseur préflop.", "Continuation bet", "Initiative"),
        T("Initiative", "Initiative", S, I, "Avantage de celui qui a misé ou relancé en dernier : ses mises sont plus crédibles.", "Avec l'initiative, une c-bet passe souvent sur un board sec.", "Agresseur préflop"),
        T("Texture du board", "Board texture", S, I, "Nature du board : sec (peu de tirages possibles) ou humide/coordonné (beaucoup de tirages).", "R-7-2 dépareillé est sec ; 9♥ 8♥ 7♠ est très humide.", "Board", "Continuation bet"),
        T("Pot control", "Pot control", S, I, "Garder un pot de taille raisonnable avec une main moyenne, en checkant plutôt qu'en misant.", "Avec middle pair au turn, vous checkez pour contrôler le pot.", "Main marginale", "SPR"),
        T("Thin value", "Thin value bet", S, Av, "Mise de valeur avec une main légèrement meilleure que les mains qui vous paient.", "Miser la deuxième paire à la river contre un joueur qui paie avec pire.", "Mise de valeur"),
        T("Showdown value", "Showdown value", S, I, "Capacité d'une main à gagner à l'abattage sans miser.", "Une paire moyenne a de la showdown value : inutile de la transformer en bluff.", "Abattage"),
        T("Sizing", "Bet sizing", S, I, "Taille de la mise par rapport au pot. Elle définit la cote offerte et les mains que vous représentez.", "Petit sizing (1/3 pot) sur board sec, gros sizing sur board humide.", "Overbet", "Miser"),
        T("Polarisation", "Polarization", S, Av, "Construire une range de mises avec des mains très fortes et des bluffs.", "À la river, on polarise souvent les grosses mises.", "Range polarisée"),
        T("Avantage de range", "Range advantage", S, Av, "Situation où votre range contient globalement plus de mains fortes que celle de l'adversaire sur ce board.", "Sur A-R-x, le relanceur préflop a l'avantage de range.", "Range", "Continuation bet"),
        T("Vol de blindes", "Blind steal", S, I, "Ouverture depuis le cutoff, le bouton ou la petite blinde pour gagner les blindes sans combat.", "Au bouton, vous relancez large pour voler les blindes.", "Resteal", "Défense de blinde"),
        T("Resteal", "Resteal", S, Av, "Sur-relance (souvent un tapis) depuis les blindes contre un joueur suspecté de voler.", "Le bouton ouvre large, vous faites tapis 20 BB en grosse blinde.", "Vol de blindes", "3-bet"),
        T("Défense de blinde", "Blind defense", S, I, "Suivre ou sur-relancer depuis les blindes face à une ouverture. La grosse blinde a déjà investi et obtient une bonne cote.", "Face à une ouverture bouton à 2,5 BB, la grosse blinde défend une grande partie de ses mains.", "Grosse blinde", "Cote du pot"),
        T("Image de table", "Table image", S, I, "Perception que les adversaires ont de votre jeu (serré, agressif…).", "Après plusieurs bluffs montrés, votre image est agressive : misez pour la valeur.", "Exploitation"),

        // ---- TOURNOI ----
        T("MTT", "Multi-table tournament", To, D, "Tournoi multitables : les joueurs sont répartis sur plusieurs tables qui se regroupent au fil des éliminations.", "Un MTT du dimanche peut réunir des milliers de joueurs.", "Sit & Go", "Table finale"),
        T("Sit & Go", "Sit & Go (SNG)", To, D, "Tournoi qui démarre dès qu'un nombre fixe de joueurs est inscrit (souvent 6 ou 9).", "Un Sit & Go 6 joueurs paie généralement les 2 premiers.", "MTT"),
        T("Structure", "Structure", To, I, "Organisation d'un tournoi : tapis de départ, durée des niveaux, progression des blindes et antes.", "Une structure lente laisse plus de place au jeu ; une structure turbo pousse au push/fold.", "Niveau de blindes"),
        T("Niveau de blindes", "Blind level", To, D, "Période pendant laquelle les blindes restent fixes, avant d'augmenter.", "Les niveaux durent 10 minutes dans ce tournoi.", "Structure", "Blindes"),
        T("Tapis effectif", "Effective stack", To, I, "Le plus petit des tapis engagés dans un coup : c'est le maximum qu'on peut gagner ou perdre contre ce joueur.", "Vous avez 50 BB, lui 12 BB : le tapis effectif est 12 BB.", "Tapis", "SPR"),
        T("M-ratio", "M-ratio", To, Av, "Nombre de tours de table que vous pouvez survivre sans jouer : tapis ÷ (blindes + antes).", "Avec un M de 5, il est temps de passer en mode tapis ou passe.", "Tapis effectif", "Push/fold"),
        T("Tapis court", "Short stack", To, D, "Joueur ayant peu de jetons (souvent moins de 15-20 BB).", "En tapis court, on ne relance plus petit : on pousse ou on passe.", "Push/fold", "Big stack"),
        T("Big stack", "Big stack / chip leader", To, D, "Joueur ayant beaucoup de jetons, qui peut mettre la pression sur les autres.", "Le chip leader attaque les tapis moyens près de la bulle.", "Tapis court", "Bulle"),
        T("Push/fold", "Push/fold", To, I, "Jeu à tapis court où les seules options sont faire tapis ou passer, guidé par l'équilibre de Nash.", "À 8 BB en petite blinde, on pousse une très grande partie des mains.", "Équilibre de Nash", "Tapis court"),
        T("ICM", "Independent Chip Model", To, Av, "Modèle qui convertit les jetons en valeur monétaire selon la structure des gains. En tournoi, les jetons perdus valent plus que les jetons gagnés.", "Près de la bulle, l'ICM conseille d'éviter les tapis marginaux.", "Bulle", "Table finale"),
        T("Bulle", "Bubble", To, I, "Moment où il ne reste qu'une élimination avant les places payées.", "À la bulle, les tapis moyens se resserrent pour entrer dans les places payées.", "ITM", "ICM"),
        T("ITM", "In the money", To, I, "Être dans les places payées d'un tournoi.", "15 % des joueurs finissent ITM dans ce tournoi.", "Bulle"),
        T("Table finale", "Final table", To, D, "Dernière table d'un tournoi, où se jouent les plus gros gains.", "La table finale réunit les 9 derniers joueurs.", "ICM"),
        T("Recave", "Rebuy / re-entry", To, I, "Possibilité de racheter un tapis après élimination (ou de se réinscrire) pendant une période donnée.", "Le tournoi autorise une recave pendant les 6 premiers niveaux.", "Add-on"),
        T("Add-on", "Add-on", To, I, "Achat de jetons supplémentaires autorisé une seule fois, souvent à la fin de la période de recave.", "À la pause, chacun peut prendre un add-on de 5 000 jetons.", "Recave"),
        T("Bounty", "Bounty / knockout (KO)", To, I, "Prime gagnée en éliminant un joueur.", "Dans un tournoi KO, chaque élimination rapporte une prime immédiate.", "MTT"),
        T("Big blind ante", "Big blind ante (BBA)", To, I, "Format où la grosse blinde paie l'ante pour toute la table, pour accélérer le jeu.", "Niveau 200/400 BBA 400 : la grosse blinde met 800 au total.", "Ante"),
        T("Satellite", "Satellite", To, I, "Tournoi dont les gains sont des places (tickets) pour un tournoi plus important.", "Un satellite à 10 € qualifie pour un tournoi à 100 €.", "MTT"),

        // ---- JARGON ET PROFILS ----
        T("Nit", "Nit", J, I, "Joueur extrêmement serré, qui ne joue que des mains très fortes.", "Quand un nit relance, il a presque toujours une très grosse main.", "Rock", "TAG"),
        T("Rock", "Rock", J, I, "Joueur serré et passif : peu de mains, peu d'agression.", "Contre un rock, volez ses blindes et passez quand il mise.", "Nit"),
        T("TAG", "Tight-aggressive", J, I, "Joueur serré-agressif : peu de mains, mais jouées agressivement. Style solide de référence.", "Un TAG ouvre environ 20 % des mains et relance plus qu'il ne suit.", "LAG", "VPIP"),
        T("LAG", "Loose-aggressive", J, Av, "Joueur large-agressif : beaucoup de mains, jouées avec beaucoup d'agression.", "Un bon LAG met une pression constante sur la table.", "TAG", "Maniaque"),
        T("Calling station", "Calling station", J, D, "Joueur qui suit trop souvent et passe rarement.", "Contre une calling station, ne bluffez pas : misez vos bonnes mains.", "Exploitation"),
        T("Maniaque", "Maniac", J, I, "Joueur ultra-agressif qui relance et bluffe sans cesse.", "Contre un maniaque, laissez-le miser et payez avec des mains fortes.", "LAG"),
        T("Fish", "Fish", J, D, "Joueur faible ou récréatif qui fait beaucoup d'erreurs.", "Les fish font souvent des appels trop larges préflop.", "Regular"),
        T("Regular", "Reg", J, I, "Joueur régulier et généralement compétent.", "Une table pleine de regulars est difficile à battre.", "Fish", "Grinder"),
        T("Grinder", "Grinder", J, I, "Joueur qui joue beaucoup de volume pour obtenir des gains réguliers.", "Un grinder enchaîne des milliers de mains par semaine.", "Regular"),
        T("Tilt", "Tilt", J, D, "État émotionnel (frustration, colère) qui fait prendre de mauvaises décisions.", "Après un bad beat, il part en tilt et joue n'importe quoi.", "Bad beat"),
        T("Bad beat", "Bad beat", J, D, "Perdre un coup en étant très largement favori quand l'argent est entré.", "Vos as perdent contre 7-2 à la river : un bad beat.", "Variance", "Suckout"),
        T("Cooler", "Cooler", J, I, "Coup où deux très grosses mains s'affrontent : la perte est quasi inévitable.", "Vos rois contre ses as préflop : c'est un cooler.", "Bad beat"),
        T("Suckout", "Suckout", J, I, "Gagner un coup grâce aux dernières cartes alors qu'on était derrière.", "Il touche son ventre mou à la river : un suckout.", "Bad beat"),
        T("Leak", "Leak", J, I, "Erreur récurrente dans votre jeu qui vous fait perdre des jetons sur la durée.", "Suivre trop de 3-bets hors de position est un leak fréquent.", "EV"),
        T("Bankroll", "Bankroll", J, D, "Somme dédiée au poker. Sa gestion évite la ruine à cause de la variance.", "Avec 1 000 € de bankroll, jouez des tournois à 10 € maximum.", "Variance"),
        T("HUD", "Heads-up display", J, Av, "Affichage de statistiques adverses sur la table. Autorisé sur certaines salles, interdit sur d'autres : vérifiez toujours les règles.", "Le HUD affiche le VPIP et le PFR de chaque joueur.", "VPIP", "PFR"),
        T("VPIP", "Voluntarily put money in pot", J, I, "Pourcentage des mains où un joueur met volontairement de l'argent préflop (suivre ou relancer, hors blindes).", "Un VPIP de 45 % indique un joueur très large.", "PFR", "TAG"),
        T("PFR", "Preflop raise", J, I, "Pourcentage des mains où un joueur relance préflop.", "VPIP 22 / PFR 18 : profil serré-agressif.", "VPIP", "3-bet"),
        T("AF", "Aggression factor", J, Av, "Rapport entre mises/relances et suivis après le flop. Au-dessus de 3 : joueur très agressif.", "Un AF de 0,8 signale un joueur passif.", "TAG"),
        T("WTSD", "Went to showdown", J, Av, "Pourcentage de fois où un joueur va à l'abattage après avoir vu le flop.", "Un WTSD très élevé trahit une calling station.", "Abattage", "Calling station"),
        T("Échantillon", "Sample size", J, I, "Nombre de mains sur lesquelles reposent des statistiques. Trop petit, il donne des pourcentages trompeurs.", "Sur 12 mains, un VPIP de 60 % ne veut presque rien dire ; sur 200 mains, c'est un vrai profil.", "HUD", "VPIP"),
        T("Bluff catcher", "Bluff catcher", S, I, "Main qui ne bat que les bluffs de l'adversaire : on la paie contre un joueur qui bluffe souvent, on la passe contre un joueur prudent.", "Top paire face à la mise d'un maniaque à la river : un bluff catcher à payer.", "Exploitation", "Maniaque"),
        T("Fold to C-bet", "Fold to continuation bet", J, Av, "Fréquence à laquelle un joueur passe face à une continuation bet.", "Il passe 70 % du temps face aux c-bets : continuez souvent contre lui.", "Continuation bet"),
        T("Run good", "Run good / run bad", J, D, "Avoir de la chance (ou de la malchance) sur une période.", "Il run good : il touche tous ses tirages ce soir.", "Variance"),
    };
}
