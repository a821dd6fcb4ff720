/*
 * Describes each self-declared poker level and compares that self-assessment with a measured
 * rating. Each level has a display name, a description, a prior rating and three assessment
 * difficulties. Compare runs both the level's prior rating and the measured score through
 * ProgressService.LevelOf, then picks one of three French messages by the sign of the difference
 * between the two results.
 */
namespace MelnoVel.Core.Academy;

using System.Linq;

/// <summary>
/// PriorRating stands for the player's claim as a score, since Expected passes it to the same
/// LevelOf used for measured scores.
/// </summary>
public sealed record SelfLevelInfo(
    SelfLevel Id,
    string Name,
    string Description,
    double PriorRating,
    IReadOnlyList<int> AssessmentDifficulties);

public static class SelfLevels
{
    /// <summary>
    /// Entries run from Novice to Pro with rising priors, from 5 to 86, and each difficulty list
    /// has three values between 1 and 5.
    /// </summary>
    public static IReadOnlyList<SelfLevelInfo> All { get; } =
    [
        new(SelfLevel.Novice, "Novice", "Je découvre le poker, j'apprends encore les règles et la valeur des mains.",
            5, [1, 1, 2]),
        new(SelfLevel.Beginner, "Débutant", "Je connais les règles et je joue de temps en temps, surtout à l'instinct.",
            22, [1, 2, 3]),
        new(SelfLevel.Intermediate, "Intermédiaire", "Je joue régulièrement et je connais les bases : positions, cote du pot, outs.",
            45, [2, 3, 4]),
        new(SelfLevel.Experienced, "Expérimenté", "Je travaille mon jeu : ranges par position, tapis ou passe, revue de mains.",
            62, [2, 4, 5]),
        new(SelfLevel.SemiPro, "Semi-pro", "Gros volume de jeu et résultats gagnants sur la durée, en complément d'une autre activité.",
            74, [3, 4, 5]),
        new(SelfLevel.Pro, "Professionnel", "Le poker est mon activité principale ; je cherche à affiner les spots limites.",
            86, [3, 5, 5]),
    ];

    /// <summary>
    /// First throws InvalidOperationException when no entry has the requested Id.
    /// </summary>
    public static SelfLevelInfo Get(SelfLevel l) => All.First(x => x.Id == l);

    /// The level the player's self-assessment suggests.
    public static PlayerLevel Expected(SelfLevel l) => ProgressService.LevelOf(Get(l).PriorRating);

    /// Comment on how the measured skill compares to what the player thought.
    public static string Compare(SelfLevel l, double measured)
    {
        var expected = Expected(l);
        var actual = ProgressService.LevelOf(measured);
        var said = "Vous vous situiez « " + Get(l).Name + " »";
        // The :0 format rounds the score to a whole number, so 73.6 prints as 74/100.
        var got = $"l'évaluation vous place « {ProgressService.LevelName(actual)} » ({measured:0}/100)";
        // Subtracting the two enum values gives the number of levels between them. Above zero, the
        // measured level is higher than expected; zero means they match; below zero, it is lower.
        return (actual - expected) switch
        {
            > 0 => said + " et " + got + " : vous êtes meilleur que vous ne le pensiez. Le programme commencera plus haut.",
            0 => said + " et " + got + " : votre ressenti est juste. Le programme part de là.",
            _ => said + " mais " + got + ". C'est fréquent : l'évaluation mesure des réflexes précis, pas l'expérience de jeu. "
                 + "Le programme reprend les bases qui manquent, vous progresserez vite.",
        };
    }
}
