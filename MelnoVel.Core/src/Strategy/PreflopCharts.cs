/*
 * Builds a fixed list of preflop reference ranges. The five open-raise entries come from Rfi and
 * hold only a "raise" range; the two big-blind-versus-open entries hold "3bet" and "call" ranges.
 * Every entry shares the same Version and the Hyp text, with one situation-specific sentence
 * appended after it. All lists the open-raise entries in the same position order as RfiOrder,
 * followed by the big-blind entries. The range strings use the usual shorthand (such as "22+" or
 * "A2s-ATs") and are not parsed here.
 */
namespace MelnoVel.Core.Strategy;

/// <summary>Base pédagogique de repères préflop : cash 6 joueurs, tapis 100 BB, open 2,5 BB.</summary>
/// <remarks>
/// Approximations pédagogiques, non solveur.
/// Clés de range : raise (open), 3bet, call ; le reste des mains est un fold.
/// </remarks>
public static class PreflopCharts
{
    /// <summary>
    /// Copied into every entry's Version, so changing it relabels all seven references at once.
    /// </summary>
    public const string Version = "charts-2026.2";
    /// <summary>
    /// Shared prefix of every Assumptions string; each entry adds its own sentence, starting with a
    /// space.
    /// </summary>
    private const string Hyp = "Cash 6 joueurs, tapis 100 BB, ouverture 2,5 BB, pas d'ante, sans rake. Approximation pédagogique (non solveur).";

    /// <summary>
    /// The Id is derived from the position, so "CO" gives "cash6-100bb-RFI-CO". VillainPosition is
    /// left null because nobody has opened before the hero.
    /// </summary>
    private static PreflopReference Rfi(string pos, string range) => new()
    {
        Id = $"cash6-100bb-RFI-{pos}",
        Format = PokerFormat.Cash, Players = 6, HeroPosition = pos, Situation = "RFI",
        StackBb = 100, OpenSizeBb = 2.5, Source = ReferenceSource.PedagogicalChart, Version = Version,
        Assumptions = Hyp + " Tous les joueurs précédents ont passé.",
        Ranges = new Dictionary<string, string> { ["raise"] = range }
    };

    /// <summary>
    /// Built once, when the class is first used. The big-blind entries have no "raise" key, and
    /// both use Situation "BB_VS_OPEN".
    /// </summary>
    public static IReadOnlyList<PreflopReference> All { get; } =
    [
        Rfi("UTG", "55+,A2s+,K9s+,QTs+,JTs,T9s,98s,AJo+,KQo"),
        Rfi("HJ",  "44+,A2s+,K8s+,Q9s+,J9s+,T9s,98s,87s,ATo+,KJo+,QJo"),
        Rfi("CO",  "22+,A2s+,K5s+,Q8s+,J8s+,T8s+,97s+,87s,76s,65s,A8o+,KTo+,QTo+,JTo"),
        Rfi("BTN", "22+,A2s+,K2s+,Q5s+,J7s+,T7s+,96s+,86s+,75s+,65s,54s,A2o+,K8o+,Q9o+,J9o+,T9o"),
        Rfi("SB",  "22+,A2s+,K5s+,Q7s+,J7s+,T7s+,97s+,86s+,76s,65s,A4o+,K9o+,Q9o+,J9o+,T9o"),

        new PreflopReference
        {
            Id = "cash6-100bb-BB-vs-BTN-2.5", Format = PokerFormat.Cash, Players = 6,
            HeroPosition = "BB", VillainPosition = "BTN", Situation = "BB_VS_OPEN",
            StackBb = 100, OpenSizeBb = 2.5, Source = ReferenceSource.PedagogicalChart, Version = Version,
            Assumptions = Hyp + " Le bouton ouvre à 2,5 BB, la petite blinde passe.",
            Ranges = new Dictionary<string, string>
            {
                ["3bet"] = "TT+,AJs+,KQs,AQo+,A5s-A4s",
                ["call"] = "22-99,A2s-ATs,K2s-KJs,Q4s+,J6s+,T6s+,96s+,85s+,75s+,64s+,54s,A2o-AJo,K7o+,Q8o+,J8o+,T8o+,98o"
            }
        },
        new PreflopReference
        {
            Id = "cash6-100bb-BB-vs-CO-2.5", Format = PokerFormat.Cash, Players = 6,
            HeroPosition = "BB", VillainPosition = "CO", Situation = "BB_VS_OPEN",
            StackBb = 100, OpenSizeBb = 2.5, Source = ReferenceSource.PedagogicalChart, Version = Version,
            Assumptions = Hyp + " Le cutoff ouvre à 2,5 BB, le bouton et la petite blinde passent.",
            Ranges = new Dictionary<string, string>
            {
                ["3bet"] = "JJ+,AQs+,KQs,A5s-A4s,AQo+",
                ["call"] = "22-TT,A2s-AJs,K4s-KJs,Q6s-QJs,J7s+,T7s+,96s+,86s+,75s+,64s+,53s+,A4o-AJo,K9o+,Q9o+,J9o+,T9o,98o"
            }
        }
    ];

    /// <summary>Positions dans l'ordre d'action du RFI.</summary>
    public static readonly string[] RfiOrder = ["UTG", "HJ", "CO", "BTN", "SB"];
}
