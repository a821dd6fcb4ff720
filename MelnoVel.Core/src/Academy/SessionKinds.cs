namespace MelnoVel.Core.Academy;

// Différenciation des modes d'entraînement — identifiants de mode stockés en base.

public static class SessionKinds
{
    /// <summary>
    /// IsExercise and Name compare these strings by exact, case-sensitive equality. Renaming one
    /// changes how rows already stored with the old value are classified and labelled.
    /// </summary>
    public const string Assessment = "assessment";
    public const string Program = "program";
    public const string Free = "free";
    public const string Review = "review";
    /// <summary>
    /// Flashcards, Quiz and Tournament are the kinds that IsExercise rejects.
    /// </summary>
    public const string Flashcards = "flashcards";
    public const string Quiz = "quiz";                 // quiz de vocabulaire
    public const string Tournament = "tournament";     // tournoi d'entraînement
    public const string Exam = "exam";                 // examen de grade

    // Les modes qui font un « exercice » : l'évaluation initiale, le programme du jour,
    // l'entraînement libre, la révision d'erreurs et l'examen de grade. Les autres modes
    // sont exclus.
    public static bool IsExercise(string kind) =>
        kind == Assessment || kind == Program || kind == Free || kind == Review || kind == Exam;

    // Libellé affiché dans l'historique.
    public static string Name(string kind) => kind switch
    {
        Assessment => "Évaluation initiale",
        Program => "Programme du jour",
        Free => "Entraînement libre",
        Review => "Révision d'erreurs",
        Flashcards => "Cartes mémoire",
        Quiz => "Quiz de vocabulaire",
        Tournament => "Tournoi d'entraînement",
        Exam => "Examen de grade",
        _ => kind,
    };
}
