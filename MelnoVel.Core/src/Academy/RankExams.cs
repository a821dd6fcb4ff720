namespace MelnoVel.Core.Academy;

// Académie de poker — examens de grade : nombre de situations, seuil de réussite,
// difficulté de base et règles affichées, selon le grade cible.
//
// Règles : 2 erreurs importantes maximum, sinon c'est l'échec (pas d'indice ni de leçon
// pendant l'examen — un examen quitté compte comme un échec) ; en cas d'échec, nouvel essai
// 24 h plus tard.
public static class RankExams
{
    /// <summary>
    /// Rules quotes this value, so the wait shown to the player follows any change here.
    /// </summary>
    public const int CooldownHours = 24;
    /// <summary>
    /// This limit is inclusive. Rules allows at most this many major errors, so a third one fails
    /// the exam.
    /// </summary>
    public const int MaxMajorErrors = 2;

    // 20 situations, 24 pour le dernier grade.
    public static int Questions(SelfLevel target) => target < SelfLevel.Pro ? 20 : 24;

    // Seuil de bonnes réponses (0.75 / 0.78 / 0.8) — d'un grade à l'autre les reads se
    // resserrent.
    public static double PassScore(SelfLevel target) => target switch
    {
        SelfLevel.SemiPro => 0.78,
        SelfLevel.Pro => 0.8,
        _ => 0.75,
    };

    // Difficulté de base des situations de l'examen.
    public static int BaseDifficulty(SelfLevel target) => target switch
    {
        SelfLevel.Beginner => 2,
        SelfLevel.Intermediate => 3,
        SelfLevel.Experienced => 3,
        SelfLevel.SemiPro => 4,
        _ => 4,
    };

    // Les règles affichées sur la page d'examen : nombre de situations, seuil, droit à 2
    // erreurs importantes, pas d'indice et nouvel essai 24 h après un échec.
    public static string Rules(SelfLevel target) =>
        $"{Questions(target)} situations des compétences du grade, un cran plus difficiles. Réussite avec au moins {PassScore(target):P0} de bonnes réponses " +
        $"et au plus {MaxMajorErrors} erreurs importantes. Pas d'indice ni de leçon pendant l'examen ; un examen quitté compte comme un échec. " +
        $"En cas d'échec, nouvel essai {CooldownHours} h plus tard.";
}

// Une tentative d'examen de grade.
public sealed record RankExamRecord(
    long Id, SelfLevel Rank, DateTimeOffset At, double Score, int Majors, int Questions, bool Passed);

// État de l'entrée en examen : le grade réel, le grade cible (suivant) s'il y en a un, si les
// prérequis sont tenus, la date du prochain essai autorisé et la dernière tentative.
public sealed record RankExamStatus(
    RankInfo Current, RankInfo? Next, bool Eligible, DateTimeOffset? RetryAt, RankExamRecord? Last)
{
    /// <summary>
    /// Any RetryAt value blocks a start, even one already in the past, so it has to be null once
    /// the wait is over. With no Next rank, no exam can start.
    /// </summary>
    public bool CanStart => Next is not null && Eligible && RetryAt is null;
}
