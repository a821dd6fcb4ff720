namespace MelnoVel.Core;

// Modèle de résultat de session — pour les situations d'une session : évaluation
// initiale, programme du jour, entraînement libre. Verdict d'une situation (Academy.Verdict) :
// Correct, Acceptable, MinorError, MajorError, avec une perte d'EV éventuelle.

// Un item de rapport (une situation) — propriétés init-only.
public sealed record ReportItem(
    int Index,
    string Category,
    string Question,
    string Chosen,
    string Expected,
    Academy.Verdict Verdict,
    double? EvLossBb = null,          // perte d'EV en blindes (null si non renseignée)
    string? SituationId = null,       // identifiant de la situation
    int Difficulty = 0, // niveau de difficulté de la situation
    string? Note = null)               // commentaire libre sur la situation
{
    /// <summary>
    /// Acceptable does not count as an error. Only MinorError and MajorError do.
    /// </summary>
    public bool IsError => Verdict is Academy.Verdict.MinorError or Academy.Verdict.MajorError;
}
