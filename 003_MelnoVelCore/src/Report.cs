namespace MelnoVel.Core;

// Modèle de résultat de session (lot 2) — pour les situations d'une session : évaluation
// initiale, programme du jour, entraînement libre. Verdict d'une situation : Correct,
// Partial (partiellement juste), Error (erreur), ErrorMajor (erreur importante), avec une
// perte d'EV éventuelle.

public enum Verdict
{
    /// <summary>
    /// Correct is the default value of Verdict, so an unset verdict reads as Correct.
    /// </summary>
    Correct,
    Partial,
    Error,
    ErrorMajor,
}

// Un item de rapport (une situation) — propriétés init-only.
public sealed record ReportItem(
    int Index,
    string Category,
    string Question,
    string Chosen,
    string Expected,
    Verdict Verdict,
    double? EvLossBb = null,          // perte d'EV en blindes (null si non renseignée)
    string? SituationId = null,       // identifiant de la situation
    int Difficulty = 0, // niveau de difficulté de la situation
    string? Note = null)               // commentaire libre sur la situation
{
    /// <summary>
    /// Partial does not count as an error. Only Error and ErrorMajor do.
    /// </summary>
    public bool IsError => Verdict is Verdict.Error or Verdict.ErrorMajor;
}
