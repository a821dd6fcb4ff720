/*
 * Drives the academy services through a TestDb fixture and checks what a player would see. It
 * covers dashboard figures and badges after a few recorded exercises, a session report built at
 * completion and read back from storage, and a glossary quiz whose answers feed both spaced
 * repetition and the session log. Each test records answers first and only then reads the
 * summaries, because every reader works from what is stored.
 */
using MelnoVel.Core;
using MelnoVel.Core.Academy;
using Xunit;

namespace MelnoVel.Tests;

public class AcademyJobsTests
{
    // Métier 10 : les chiffres du tableau de bord après des exercices enregistrés.
    [Fact]
    public void DashboardFiguresFollowRecordedAttempts()
    {
        using var t = new TestDb();
        // A fresh database reports the initial rating before anything is recorded.
        Assert.Equal(ProgressService.InitialRating, t.Progress.GlobalRating());

        // Difficulté 3 (note 50) depuis 30 : 35,05 puis 39,71 puis 43,92, puis l'erreur : 41,66.
        for (int i = 0; i < 3; i++) t.Answer(SkillId.PotOdds, 3, Verdict.Correct, 1);
        t.Answer(SkillId.PotOdds, 3, Verdict.MajorError, 0);

        var rating = t.Academy.GetSkills().Single(s => s.Skill == SkillId.PotOdds);
        Assert.Equal(4, rating.Attempts);
        Assert.Equal(3, rating.Successes);
        Assert.Equal(41.66, rating.Rating);
        // With only PotOdds practised, the global rating equals that skill's 41.66 rounded to one
        // decimal.
        Assert.Equal(41.7, t.Progress.GlobalRating());

        var weekly = t.Progress.Weekly();
        Assert.Equal(4, weekly.Exercises);
        // 3 of the 4 answers are correct, which gives 0.75.
        Assert.Equal(0.75, weekly.SuccessRate, 3);
        Assert.Equal(SkillId.PotOdds, Assert.Single(weekly.Improved).Skill);

        var status = t.Progress.RankStatus();
        Assert.NotNull(status.Next);
        // The exercise requirement for the next rank counts the 4 recorded exercises against its
        // threshold.
        Assert.Contains(status.Requirements, r => r.Progress == $"4 / {status.Next!.Exercises}");

        var achievements = new AchievementService(t.Database);
        // Check returns only newly earned badges, so a second call right after yields nothing
        // while Earned still holds the badge.
        Assert.Equal(["skill_PotOdds_1"], achievements.Check().Select(b => b.Code));
        Assert.Empty(achievements.Check());
        Assert.Equal("skill_PotOdds_1", Assert.Single(achievements.Earned()).Badge.Code);
    }

    // Métier 14 : le bilan d'une séance, construit puis relu depuis la base.
    [Fact]
    public void SessionReportIsBuiltStoredAndReadBack()
    {
        using var t = new TestDb();
        // Passing the session id and an item key with each answer attaches the answer to that
        // session.
        var id = t.History.Sessions.Start(SessionKinds.Free, "Entraînement libre");
        t.Answer(SkillId.PotOdds, 2, Verdict.Correct, 1, 0, id, "s1");
        t.Answer(SkillId.PotOdds, 2, Verdict.Acceptable, 0.75, 0.2, id, "s2");
        t.Answer(SkillId.Outs, 2, Verdict.MajorError, 0, 1.5, id, "s3");

        // Complete builds and stores the report, and Report reads it back; the loop checks that
        // both give the same figures.
        var built = t.History.Complete(id);
        var read = t.History.Report(id)!;
        foreach (var r in new[] { built, read })
        {
            Assert.Equal(3, r.Count);
            Assert.Equal((1, 1, 0, 1), (r.Correct, r.Acceptable, r.MinorErrors, r.MajorErrors));
            Assert.Equal(1, r.Errors);
            // An acceptable answer counts as a success but not as an error, so 2 of 3 succeed and
            // there is 1 error.
            Assert.Equal(2 / 3.0, r.SuccessRate, 6);
            // The score averages the values passed with each answer, (1 + 0.75 + 0) / 3 = 0.5833;
            // EvLostBb sums 0 + 0.2 + 1.5 = 1.7.
            Assert.Equal(0.5833, r.Score);
            Assert.Equal("D", r.Grade);
            Assert.Equal(1.7, r.EvLostBb);
            Assert.Equal(3000, r.DurationMs);
            Assert.Equal([false, false, true], r.Items.Select(i => i.IsError));
            Assert.Equal(Verdict.MajorError, r.Items[2].Verdict);
            // The skill that drew the major error is listed among the weaknesses.
            Assert.Contains(r.Weaknesses, w => w.StartsWith("Outs"));
        }
        var summary = Assert.Single(t.History.Sessions.List());
        // The session list carries the item count and the score, and flags that a report exists.
        Assert.Equal((3, 0.5833, true), (summary.Items, summary.Score, summary.HasReport));
    }

    // Métier 21 : un quiz du glossaire répondu, puis revu par répétition espacée.
    [Fact]
    public void GlossaryQuizIsAnsweredAndReviewed()
    {
        using var t = new TestDb();
        var glossary = new GlossaryService(t.Database);
        // A session with a fixed seed picks terms only from the requested category.
        var terms = glossary.Session(2, GlossaryCategory.Bases, seed: 7);
        Assert.All(terms, x => Assert.Equal(GlossaryCategory.Bases, x.Category));

        var question = glossary.Quiz(terms[0], new Random(1));
        // The quiz offers four distinct options, one of them the right term, and the prompt does
        // not contain the term itself.
        Assert.Equal(4, question.Options.Distinct().Count());
        Assert.Contains(terms[0], question.Options);
        Assert.DoesNotContain(terms[0].Term, question.Prompt, StringComparison.OrdinalIgnoreCase);

        var quiz = t.History.Sessions.Start(SessionKinds.Quiz, "Quiz de vocabulaire");
        var now = DateTimeOffset.Now;
        glossary.Review(terms[0].Term, true, now);
        // Review moves the term between repetition boxes, while LogReview stores the answer for
        // the quiz report; the two are recorded separately.
        t.History.Sessions.LogReview(quiz, terms[0].Term, "quiz", true, terms[0].Term);
        glossary.Review(terms[1].Term, false, now);
        t.History.Sessions.LogReview(quiz, terms[1].Term, "quiz", false, terms[0].Term);

        // Boîte 1 pour les deux : à revoir dans 10 minutes. Le mot su une 2e fois passe en boîte 2 (demain).
        var later = now.AddMinutes(15);
        Assert.Equal((0, 2, 0, 2), (glossary.Stats(now).Known, glossary.Stats(now).Learning, glossary.Stats(now).Due, glossary.Stats(later).Due));
        Assert.Equal(2, glossary.Review(terms[0].Term, true, later).Box);
        Assert.Equal(1, glossary.Stats(later).Due);
        // Only the missed term is due at that time, so a one-term session taken then returns it.
        Assert.Equal(terms[1], glossary.Session(1, GlossaryCategory.Bases, now: later)[0]);

        var report = t.History.Complete(quiz);
        // Two logged answers, one right and one wrong, make up the quiz report.
        Assert.Equal((2, 1, 1), (report.Count, report.Correct, report.Errors));
        Assert.Equal(terms[1].Term, report.Items[1].Expected);
    }
}
