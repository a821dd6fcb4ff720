using MelnoVel.Core.Strategy;

namespace MelnoVel.Core.Ranges;

/// <summary>Une situation d'entraînement au tracé : ouverture ou défense, en face d'une
/// référence de <see cref="PreflopCharts"/> et d'une action à retrouver.</summary>
public sealed record RangeSpot(
    string Id,
    string Title,
    string Description,
    string Group,
    string ReferenceId,
    string Action)
{
    /// <summary>La grille de la référence pour cette action.</summary>
    public HashSet<int> Reference =>
        HandClasses.Expand(PreflopCharts.All.First(r => r.Id == ReferenceId).Ranges[Action]);
}

/// <summary>
/// Each "3bet"/"call" pair shares one ReferenceId and differs only by Action, so the two grids are
/// checked separately. RangeSpot.Reference re-expands the chart entry on every access.
/// </summary>
public static class RangeSpots
{
    /// <summary>
    /// The first spot with a matching Id wins, so Ids must stay unique. An unknown id makes First
    /// throw InvalidOperationException.
    /// </summary>
    public static RangeSpot Get(string id) => All.First(s => s.Id == id);

    /// <summary>Ouverture depuis chaque position (chart RFI 6-max 100bb), puis défense
    /// de la grosse blinde contre un bouton et un cut-off qui ouvrent à 2,5 BB —
    /// choix sur-relance (3bet) ou suivre (call) séparés, comme dans le drill.</summary>
    public static IReadOnlyList<RangeSpot> All { get; } = new[]
    {
        new RangeSpot("rfi-UTG", "Ouverture UTG",
            "Premier à parler, 5 joueurs derrière vous : seules les bonnes mains.",
            "Ouvrir (tout le monde a passé)", "cash6-100bb-RFI-UTG", "raise"),
        new RangeSpot("rfi-HJ", "Ouverture HJ",
            "Le hijack : encore 4 joueurs derrière vous.",
            "Ouvrir (tout le monde a passé)", "cash6-100bb-RFI-HJ", "raise"),
        new RangeSpot("rfi-CO", "Ouverture CO",
            "Le cut-off, juste avant le bouton : on s'élargit nettement.",
            "Ouvrir (tout le monde a passé)", "cash6-100bb-RFI-CO", "raise"),
        new RangeSpot("rfi-BTN", "Ouverture BTN",
            "Le bouton : la meilleure place, vous parlez en dernier après le flop.",
            "Ouvrir (tout le monde a passé)", "cash6-100bb-RFI-BTN", "raise"),
        new RangeSpot("rfi-SB", "Ouverture SB",
            "Petite blinde contre la grosse blinde seule : large, mais hors de position.",
            "Ouvrir (tout le monde a passé)", "cash6-100bb-RFI-SB", "raise"),
        new RangeSpot("bb-btn-3bet", "BB contre BTN : sur-relancer",
            "Le bouton ouvre à 2,5 BB : les mains que la grosse blinde sur-relance.",
            "Défendre la grosse blinde", "cash6-100bb-BB-vs-BTN-2.5", "3bet"),
        new RangeSpot("bb-btn-call", "BB contre BTN : suivre",
            "Le bouton ouvre à 2,5 BB : les mains que la grosse blinde paie (hors sur-relances).",
            "Défendre la grosse blinde", "cash6-100bb-BB-vs-BTN-2.5", "call"),
        new RangeSpot("bb-co-3bet", "BB contre CO : sur-relancer",
            "Le cut-off ouvre à 2,5 BB : les sur-relances de la grosse blinde.",
            "Défendre la grosse blinde", "cash6-100bb-BB-vs-CO-2.5", "3bet"),
        new RangeSpot("bb-co-call", "BB contre CO : suivre",
            "Le cut-off ouvre à 2,5 BB : les mains que la grosse blinde paie.",
            "Défendre la grosse blinde", "cash6-100bb-BB-vs-CO-2.5", "call"),
    };
}
