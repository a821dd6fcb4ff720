using MelnoVel.Account;
using MelnoVel.Core.Academy;
using Xunit;

namespace MelnoVel.Tests;

public class ProgramAndCoachJobsTests
{
    // Métier 7 : le programme du jour, d'après le profil puis d'après la journée du cours suivi.
    [Fact]
    public void TodayProgramFollowsTheProfileThenTheCourse()
    {
        using var t = new TestDb();
        var daily = t.Progress.TodayProgram();
        Assert.Equal(3, daily.Items.Count);
        Assert.All(daily.Items, i => Assert.Equal(5, i.Target));
        Assert.Null(daily.CourseDay);
        Assert.Equal(daily.Id, t.Progress.TodayProgram().Id);

        t.Progress.StartCourse("basics");
        var day1 = t.Progress.TodayProgram();
        Assert.Equal(1, day1.CourseDay);
        var step = Assert.Single(day1.Items);
        Assert.Equal((SkillId.Positions, 8, 0), (step.Skill, step.Target, step.Done));

        for (int i = 0; i < 3; i++) t.Answer(SkillId.Positions, 1, Verdict.Correct, 1, id: "p" + i);
        Assert.Equal(3, t.Progress.TodayProgram().Done);
    }

    // Métier 11 : le coach IA est ouvert à chaque formule (le serveur compte les questions).
    [Fact]
    public void CoachIsOpenToEveryTier()
    {
        Assert.All(Enum.GetValues<Tier>(), tier => Assert.True(new FeatureGate(tier).Has(Feature.CoachIa)));
    }
}
