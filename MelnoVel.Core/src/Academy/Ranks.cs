namespace MelnoVel.Core.Academy;

using System.Linq;

/// <summary>
/// The rank ladder: the self-declared poker levels reused as ranks. Reaching a rank takes exercises,
/// a global rating and skill ratings at the rank's bar.
/// </summary>
public sealed record RankInfo(
    SelfLevel Rank,
    string Name,
    string Description,
    int Exercises,
    double GlobalRating,
    int SkillsCount,
    double SkillRating);

public static class Ranks
{
    /// SkillsCount meaning all the skills.
    public const int AllSkills = int.MaxValue;

    public static IReadOnlyList<RankInfo> All { get; } =
    [
        new(SelfLevel.Novice, "Novice", "Vous découvrez les règles et le vocabulaire.", 0, 0, 0, 0),
        new(SelfLevel.Beginner, "Débutant", "Vous connaissez les positions et les mains à jouer.", 30, 20, 2, 25),
        new(SelfLevel.Intermediate, "Intermédiaire", "Vous raisonnez en cote du pot et en équité. Les compétences postflop et l'ICM s'ouvrent.", 120, 38, 4, 40),
        new(SelfLevel.Experienced, "Expérimenté", "Vos décisions préflop sont solides et vous jouez bien après le flop.", 300, 52, 6, 50),
        new(SelfLevel.SemiPro, "Semi-pro", "Vous maîtrisez la plupart des spots et faites peu d'erreurs.", 600, 65, 6, 62),
        new(SelfLevel.Pro, "Pro", "Toutes vos compétences sont au niveau des meilleurs.", 1000, 78, AllSkills, 72),
    ];

    public static RankInfo Get(SelfLevel r) => All.First(x => x.Rank == r);

    /// The requirements for a rank, with the progress toward each.
    public static IReadOnlyList<RankRequirement> Check(
        RankInfo rank, int exercises, double global, IReadOnlyList<double> skillRatings)
    {
        var r = new List<RankRequirement>();
        // Ratio is not capped, so it can pass 1 while the shown count stops at the bar: 45
        // exercises toward 30 shows "30 / 30" with ratio 1.5. A zero bar counts as met, which
        // avoids dividing by zero.
        r.Add(new RankRequirement($"{rank.Exercises} exercices corrigés",
            $"{Math.Min(exercises, rank.Exercises)} / {rank.Exercises}",
            rank.Exercises == 0 ? 1 : (double)exercises / rank.Exercises));
        r.Add(new RankRequirement($"Note globale de {rank.GlobalRating:0}/100", $"{global:0} / {rank.GlobalRating:0}",
            rank.GlobalRating == 0 ? 1 : global / rank.GlobalRating));
        // A zero SkillsCount, as for Novice, adds no skill requirement.
        if (rank.SkillsCount > 0)
        {
            // AllSkills resolves to however many skills exist. A fixed count is lowered to that
            // number, so with 3 skills the Intermediate bar of 4 asks for 3. No skills at all
            // counts as met.
            var needed = rank.SkillsCount == AllSkills ? skillRatings.Count : Math.Min(rank.SkillsCount, skillRatings.Count);
            var strong = skillRatings.Count(x => x >= rank.SkillRating);
            var what = rank.SkillsCount == AllSkills ? "Toutes vos compétences" : $"{needed} compétences";
            r.Add(new RankRequirement($"{what} à {rank.SkillRating:0}/100 ou plus",
                $"{Math.Min(strong, needed)} / {needed}", needed == 0 ? 1 : (double)strong / needed));
        }
        return r;
    }

    /// Initial rank from the measured global rating: the calibration. 0-19 Novice,
    /// 20-34 Beginner, 35-49 Intermediate, 50+ Experienced.
    public static SelfLevel Placement(double global) => global switch
    {
        < 20 => SelfLevel.Novice, < 35 => SelfLevel.Beginner, < 50 => SelfLevel.Intermediate, _ => SelfLevel.Experienced,
    };
}

/// One requirement of a rank and the player's progress toward it. An unmet requirement shows how far away the player is.
public sealed record RankRequirement(string Label, string Progress, double Ratio)
{
    public bool Met => Ratio >= 1;
}

/// The current rank and the next one, with the progress toward it.
public sealed record RankStatus(RankInfo Current, RankInfo Next, IReadOnlyList<RankRequirement> Requirements)
{
    /// <summary>
    /// Each ratio is capped at 1 before averaging, so a surplus on one requirement cannot hide a
    /// shortfall on another: ratios 1.5 and 0.5 give 0.75.
    /// </summary>
    public double Progress => Requirements.Count == 0 ? 1 : Requirements.Average(r => Math.Min(1, r.Ratio));
}
