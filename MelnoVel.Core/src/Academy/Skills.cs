/*
 * Holds a fixed catalogue of academy skills and a helper that turns a poker format into a display
 * label. Each skill record carries a display name, a description, a phase used for grouping, the
 * formats it applies to, and a minimum rank that defaults to Novice when omitted. Callers read the
 * whole list through All or fetch one entry by id with Get. The file also declares the record for
 * one answer choice in a quiz.
 */
using MelnoVel.Core.Strategy;

namespace MelnoVel.Core.Academy;

/// <summary>Fiche d'une compétence de l'académie.</summary>
public sealed record SkillInfo(SkillId Id, string Name, string Description, string Phase, IReadOnlyList<PokerFormat> Formats, SelfLevel MinRank = SelfLevel.Novice);

/// <summary>Référentiel immuable des 15 compétences.</summary>
public static class Skills
{
    /// <summary>
    /// Shared by most entries: every skill built with it refers to this same array instance rather
    /// than to its own copy.
    /// </summary>
    private static readonly PokerFormat[] AllFormats = [PokerFormat.Cash, PokerFormat.Mtt, PokerFormat.SitAndGo];
    /// <summary>
    /// Limits push/fold and ICM to tournament formats, so those skills do not apply to cash games.
    /// </summary>
    private static readonly PokerFormat[] Tournaments = [PokerFormat.Mtt, PokerFormat.SitAndGo];

    /// <summary>
    /// Built once with the class; list order is the order callers see, and Get returns the first
    /// entry whose id matches.
    /// </summary>
    public static IReadOnlyList<SkillInfo> All { get; } =
    [
        new(SkillId.Positions, "Positions", "Reconnaître sa position et l'ordre de parole.", "Fondamentaux", AllFormats),
        new(SkillId.HandRead, "Lire sa main", "Savoir ce que l'on a vraiment : top paire, kicker, paire supérieure, set…", "Fondamentaux", AllFormats),
        new(SkillId.RangeRead, "Lire une range", "Savoir quelles mains font partie d'une range de référence, sa largeur, et depuis quelle position ouvrir une main.", "Préflop", AllFormats, SelfLevel.Beginner),
        new(SkillId.PreflopOpen, "Ouverture préflop", "Ouvrir ou passer selon sa main et sa position.", "Préflop", new[] { PokerFormat.Cash }),
        new(SkillId.BlindDefense, "Défense de grosse blinde", "Passer, suivre ou sur-relancer face à une ouverture.", "Préflop", new[] { PokerFormat.Cash }),
        new(SkillId.PotOdds, "Cote du pot", "Comparer son équité au prix à payer.", "Postflop", AllFormats),
        new(SkillId.Outs, "Outs", "Compter les cartes qui améliorent la main.", "Postflop", AllFormats),
        new(SkillId.Equity, "Équité", "Estimer ses chances de gagner contre une main.", "Mathématiques", AllFormats),
        new(SkillId.Draws, "Jouer un tirage", "Payer ou passer avec un tirage couleur ou quinte, selon les outs et le prix.", "Postflop", AllFormats, SelfLevel.Beginner),
        new(SkillId.PushFold, "Tapis ou passe", "Jouer un tapis court en fin de tournoi.", "Tournoi", Tournaments),
        new(SkillId.CBet, "Continuation bet", "Miser (petit ou gros) ou checker au flop après avoir relancé avant le flop.", "Postflop", AllFormats, SelfLevel.Intermediate),
        new(SkillId.RiverBet, "Value ou bluff à la river", "Miser pour être payé, bluffer, ou checker pour aller à l'abattage.", "Postflop", AllFormats, SelfLevel.Intermediate),
        new(SkillId.Icm, "ICM (bulle)", "Suivre ou passer un tapis quand les places payées changent la valeur des jetons.", "Tournoi", Tournaments, SelfLevel.Intermediate),
        new(SkillId.OpponentRead, "Profiler un adversaire", "Reconnaître un profil (serré, large, passif, agressif…) à partir de ses statistiques VPIP, PFR et agression.", "Adversaires", AllFormats, SelfLevel.Beginner),
        new(SkillId.Exploit, "Exploiter un adversaire", "Choisir l'ajustement qui profite des habitudes d'un adversaire : bluffer, miser fin, payer ou passer.", "Adversaires", AllFormats, SelfLevel.Intermediate)
    ];

    /// <summary>
    /// Scans All in order; LINQ First throws InvalidOperationException when no entry has the id.
    /// </summary>
    public static SkillInfo Get(SkillId id) => All.First(s => s.Id == id);

    /// <summary>
    /// The discard arm catches every other value, so SitAndGo and any undefined enum value both
    /// yield "Sit &amp; Go".
    /// </summary>
    public static string FormatName(PokerFormat f) => f switch
    {
        PokerFormat.Cash => "Cash game",
        PokerFormat.Mtt => "Tournoi (MTT)",
        _ => "Sit & Go"
    };
}

/// <summary>Une proposition de réponse d'un quiz.</summary>
public sealed record AnswerOption(string Id, string Label);
