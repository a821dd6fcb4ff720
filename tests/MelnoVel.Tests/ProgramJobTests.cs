using MelnoVel.Core.Academy;
using Xunit;

namespace MelnoVel.Tests;

public class ProgramJobTests
{
    // Métier 7 : sans cours suivi, le programme du jour vient du profil et reste le même dans la journée.
    [Fact]
    public void TodayProgramWithoutCourseFollowsTheProfile()
    {
        using var t = new TestDb();
        var daily = t.Progress.TodayProgram();
        Assert.Equal(3, daily.Items.Count);
        Assert.All(daily.Items, i => Assert.Equal(5, i.Target));
        Assert.Null(daily.CourseDay);
        Assert.Equal(daily.Id, t.Progress.TodayProgram().Id);
    }
}
