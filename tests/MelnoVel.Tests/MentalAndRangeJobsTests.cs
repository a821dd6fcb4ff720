/*
 * Covers the mental and range workflows on a TestDb database. The tests score a painted range
 * against a chart and save it, handle daily check-ins and the tilt questionnaire, detect tilt from
 * saved tournament debriefs, simulate variance, and build the weekly mental report, the coach
 * summary and the range text grammar. Most tests write through a repository and read back through
 * an advisor or analyser, so they check the stored form as well as the scoring.
 */
using MelnoVel.Core.Academy;
using MelnoVel.Core.Data;
using MelnoVel.Core.Debrief;
using MelnoVel.Core.Mental;
using MelnoVel.Core.Ranges;
using MelnoVel.Core.Strategy;
using Xunit;

namespace MelnoVel.Tests;

public class MentalAndRangeJobsTests
{
    // Métier 16 : une range coloriée, notée contre la référence puis enregistrée.
    [Fact]
    public void PaintedRangeIsScoredAndSaved()
    {
        using var t = new TestDb();
        var spot = RangeSpots.Get("rfi-UTG");
        var reference = spot.Reference;
        var dropped = reference.First(c => HandClasses.Combos(c) == 6);          // une paire oubliée
        // A class with 12 combos is an offsuit hand outside the reference.
        var added = Enumerable.Range(0, 169).First(c => !reference.Contains(c) && HandClasses.Combos(c) == 12);
        var user = reference.Where(c => c != dropped).Append(added).ToHashSet();

        var c = RangeComparison.Compare(user, reference);
        int refCombos = reference.Sum(HandClasses.Combos);
        // The score is shared combos over combos in either range, (ref − 6) / (ref + 12), taken as
        // a percentage and rounded.
        Assert.Equal((int)Math.Round(100.0 * (refCombos - 6) / (refCombos + 12)), c.Score);
        Assert.Equal([dropped], c.Missing);
        Assert.Equal([added], c.Extra);
        Assert.Equal(100, RangeComparison.Compare(reference, reference).Score);

        var ranges = new RangeRepository(t.Database);
        ranges.Save(spot.Id, c);
        ranges.Save(spot.Id, RangeComparison.Compare(reference, reference));
        var drills = ranges.Drills(spot.Id);
        // Drills lists the newest result first, and Best keeps the top score for each spot.
        Assert.Equal([(100, 0, 0), (c.Score, 1, 1)], drills.Select(d => (d.Score, d.Missing, d.Extra)));
        Assert.Equal(100, ranges.Best()[spot.Id]);
    }

    // Métier 17 : check-in du jour jugé, session à risque, questionnaire de tilt noté.
    [Fact]
    public void CheckInAndTiltQuestionnaireAreAssessed()
    {
        using var t = new TestDb();
        var mental = new MentalRepository(t.Database);
        mental.SaveCheckIn(new CheckIn(5, 5, 4, 4));
        Assert.Equal(ReadinessLevel.Green, MentalAdvisor.Assess(mental.TodayCheckIn()!).Level);
        mental.SaveCheckIn(new CheckIn(3, 2, 2, 3, "nuit courte"));
        // A second check-in on the same day replaces the first one.
        Assert.Single(mental.CheckIns());
        Assert.Equal(ReadinessLevel.Rest, MentalAdvisor.Assess(mental.TodayCheckIn()!).Level);

        var id = mental.StartSession(new MentalSession { Kind = SessionKind.Online, Goal = "Rester discipliné" });
        // OpenSession returns the session that has not been closed, along with its id.
        Assert.Equal(id, mental.OpenSession()!.Value.Id);
        mental.CloseSession(id, mental.OpenSession()!.Value.Session with { Chasing = true, Tilt = 2 });
        Assert.Null(mental.OpenSession());
        // Closing the session with Chasing set makes the risk message warn about playing to win
        // back losses.
        Assert.Contains("jouer pour vous refaire", MentalAdvisor.RiskMessage(mental.Sessions().Select(s => s.Session)));

        // Injustice (questions 0 et 8) au maximum, argent (7 et 15) à 5/6, le reste à zéro.
        var answers = new int[16];
        answers[0] = answers[8] = answers[7] = 3;
        answers[15] = 2;
        mental.SaveTiltAnswers(new TiltAnswers(answers));
        // The scores are read back from storage before the profile is built.
        var profile = TiltProfile.Score(mental.LatestTiltAnswers()!.Value.Value.Scores);
        Assert.Equal([TiltTrigger.BadBeat, TiltTrigger.Money], profile.Main.Select(m => m.Info.Trigger));
        // Each trigger sums two answers from 0 to 3: money reaches 3 + 2 = 5 of 6, which is 83 %
        // and rated Fort, and injustice at 6 of 6 ranks first.
        Assert.Equal(("Fort", 83), (profile.Main[1].Level, profile.Main[1].Percent));
        Assert.True(profile.MoneyPressure);
        Assert.Contains("pression de l'argent", MentalAdvisor.RiskMessage([], profile));
        // Exactly 16 answers are required, so 15 throw.
        Assert.Throws<ArgumentException>(() => TiltProfile.Score(new int[15]));
    }

    // Métier 18 : le tilt détecté sur les bilans de tournoi enregistrés.
    [Fact]
    public void TiltIsDetectedFromSavedDebriefs()
    {
        using var t = new TestDb();
        var debriefs = new DebriefRepository(t.Database);
        // Without any debrief the level is NotEnoughData.
        Assert.Equal(TiltLevel.NotEnoughData, TiltDetector.Analyze([]).Level);

        // Trois pertes de 20 BB (mains 10, 20, 30) ; les 12 décisions qui suivent sont à moitié des
        // suivis perdants, les 12 autres sont justes.
        var hands = new[] { 10, 20, 30 }.Select(n => new HandRecord { HandNumber = n, BigBlind = 100, StackBefore = 3000, StackAfter = 1000 }).ToList();
        // Even indexes are calls where the advice was to fold, which count as too loose; odd
        // indexes are correct folds.
        var after = new[] { 11, 12, 13, 14, 21, 22, 23, 24, 31, 32, 33, 34 }.Select((n, i) => i % 2 == 0
            ? new DecisionRecord { HandNumber = n, Action = "Suit", Recommended = "Passer", Verdict = Verdict.MajorError, EvLossBb = 2 }
            : new DecisionRecord { HandNumber = n, Action = "Passe", Recommended = "Passer", Verdict = Verdict.Correct });
        var other = Enumerable.Range(40, 12).Select(n => new DecisionRecord { HandNumber = n, Action = "Passe", Recommended = "Passer", Verdict = Verdict.Correct });
        debriefs.Save(new TournamentDebrief { Players = 6, FinishPosition = 4, HandsPlayed = 60, Hands = hands, DecisionList = [.. after, .. other] });

        // List returns summaries, and Get reloads each full debrief.
        var saved = debriefs.List().Select(s => debriefs.Get(s.Id)).OfType<TournamentDebrief>().ToList();
        var report = TiltDetector.Analyze(saved);
        Assert.Equal(TiltLevel.Strong, report.Level);
        // Each hand lost 2000 chips at a 100 big blind, which is 20 BB, so it counts as a big loss
        // and not a bad beat.
        Assert.Equal((3, 0, 3), (report.Events, report.BadBeats, report.BigLosses));
        // Within the four hands after each loss, 6 errors in 12 decisions give 50 % accuracy
        // against 100 % elsewhere, a drop of 50 points.
        Assert.Equal((12, 6, 6), (report.After.Decisions, report.After.Errors, report.After.TooLoose));
        Assert.Equal(50, report.AccuracyDrop, 6);
        Assert.Contains("trop s'engager", report.Message);
    }

    // Métier 19 : la simulation de variance.
    [Fact]
    public void VarianceSimulationMatchesTheRoi()
    {
        var prizes = VarianceSimulator.Prizes(100);
        // Fifteen places are paid, and the payouts sum to 100, the value passed in.
        Assert.Equal(15, prizes.Count(p => p > 0));
        Assert.Equal(100, prizes.Sum(), 6);
        var probs = VarianceSimulator.PlaceProbabilities(100, 0.2);
        // At 20 % ROI the expected prize per entry is 1.2.
        Assert.Equal(1.2, probs.Select((p, i) => p * prizes[i]).Sum(), 6);

        var r = VarianceSimulator.Simulate(0.2, 500);
        // 500 entries at 20 % ROI give 0.2 × 500 = 100 expected profit.
        Assert.Equal(100, r.ExpectedProfit, 6);
        // Records compare lists by reference, so the curves are copied over before checking that a
        // second run gives the same figures.
        Assert.Equal(r, VarianceSimulator.Simulate(0.2, 500) with { SampleCurves = r.SampleCurves });
        Assert.True(r.Worst10Profit < r.MedianProfit && r.MedianProfit < r.Best10Profit);
        Assert.InRange(r.MedianProfit, 50, 150);
        Assert.InRange(r.CashRate, 0.15, 0.25);
        Assert.Equal(5, r.SampleCurves.Count);
        Assert.All(r.SampleCurves, c => Assert.Equal(51, c.Count));
    }

    // Métier 20 : le rapport mental de la semaine et le résumé transmis au coach, tirés du journal enregistré.
    [Fact]
    public void WeeklyMentalReportAndCoachSummaryReadTheJournal()
    {
        using var t = new TestDb();
        var mental = new MentalRepository(t.Database);
        // Now is set a minute ahead so that entries written during the test fall before it.
        var now = DateTimeOffset.Now.AddMinutes(1);
        mental.SaveCheckIn(new CheckIn(4, 4, 4, 4));
        using (var c = t.Database.Open())
            Db.Execute(c, "UPDATE mental_entries SET created_at = $t", new() { ["$t"] = now.AddDays(-8).ToString("o") });
        mental.SaveCheckIn(new CheckIn(2, 4, 2, 3));
        // Closed starts a session and then closes it with the same data, which gives it a report.
        void Closed(MentalSession s) => mental.CloseSession(mental.StartSession(s), s);
        Closed(new MentalSession { EndedAt = now.AddDays(-10), Tilt = 3, RespectedLimits = false, Chasing = true });
        Closed(new MentalSession { EndedAt = now.AddDays(-2), Tilt = 1, RespectedLimits = false, FollowedIntention = true, Feeling = 2 });
        Closed(new MentalSession { EndedAt = now.AddHours(-1), Tilt = 2, Feeling = 4, Lesson = "Je m'arrête après deux caves perdues" });
        // This session stays open and is not counted.
        mental.StartSession(new MentalSession { Goal = "en cours" });
        var answers = new int[16];
        // Questions 5 and 13 at the maximum make fatigue the only strong trigger.
        answers[5] = answers[13] = 3;
        mental.SaveTiltAnswers(new TiltAnswers(answers));

        // La semaine d'avant (check-in à J-8, session à J-10) ne sert qu'aux tendances ; la session ouverte n'est pas comptée.
        var r = MentalAdvisor.WeeklyReport(mental, now);
        Assert.Equal(7, r.Count);
        // The trends compare this week's check-in with the backdated one: mood 2 against 4 is
        // down, and energy 4 against 4 is stable.
        Assert.Equal("1 check-in sur 7 jours. Moyennes : humeur 2,0/5 (en baisse), énergie 4,0/5 (stable), sommeil 2,0/5 (en baisse), sérénité 3,0/5 (en baisse).", r[0]);
        Assert.StartsWith("1 jour en « prudence »", r[1]);
        Assert.StartsWith("Le sommeil est votre point faible", r[2]);
        // The session from ten days back falls outside the week, which leaves 2 sessions with a
        // report.
        Assert.Equal(["2 sessions avec bilan · limites respectées 1/2 · tilt moyen net.", "Intention tenue 1 fois sur 2.",
            "Leçon à garder : « Je m'arrête après deux caves perdues »."], r.Skip(3).Take(3));
        Assert.Contains("la routine avant chaque session", r[6]);
        // Thirty days later nothing falls within the week, so the report is empty.
        Assert.Empty(MentalAdvisor.WeeklyReport(mental, now.AddDays(30)));

        // CoachSummary gives the day's check-in, the strong tilt triggers and the last closed
        // session on three lines.
        Assert.Equal("Check-in du jour : humeur 2/5, énergie 4/5, sommeil 2/5, sérénité 3/5 (Prudence : fatigue).\n" +
            "Déclencheurs de tilt : fatigue (fort).\n" +
            "Dernière session : ressenti 4/5, tilt net, leçon notée : « Je m'arrête après deux caves perdues ».", MentalAdvisor.CoachSummary(mental));
    }

    // Grammaire des ranges (métier 16, cartes de référence) : « + », tirets, poids, casse, erreur ; la notation relue à l'identique.
    [Fact]
    public void RangeGrammarExpandsAndFormatsBack()
    {
        static string Names(string r) => string.Join(" ", HandClasses.Expand(r).Order().Select(HandClasses.Name));
        // A pair followed by + climbs up to AA.
        Assert.Equal("JJ QQ KK AA", Names("JJ+"));
        // An offsuit hand followed by + raises the kicker up to one below the top card.
        Assert.Equal("AJo AQo AKo", Names("AJo+"));
        // A dash range is inclusive and works in either direction.
        Assert.Equal("33 44 55", Names("55-33"));
        Assert.Equal("A2s A3s A4s A5s", Names("A5s-A2s"));
        Assert.Equal("65s 76s 87s", Names("87s-65s"));
        // Case, card order, blank entries and the :0.5 weight are all accepted, and Expand drops
        // the weight.
        Assert.Equal("KK AKs AKo", Names(" kk , KA, aks:0.5,,"));
        Assert.Empty(HandClasses.Expand(""));
        foreach (var bad in new[] { "AKx", "ZZ", "AK-", "A" })
            Assert.StartsWith("Classe de main inconnue", Assert.Throws<ArgumentException>(() => RangeText.Parse(bad)).Message);

        // Format sorts the classes and compresses runs back into + and dash notation.
        Assert.Equal("77+, A2s-A5s, ATs+, K9o, KQo", RangeText.Format(RangeText.Parse("KQo, ATs+, 77+, K9o, A5s-A2s")));
        foreach (var range in PreflopCharts.All.SelectMany(c => c.Ranges.Values))
        {
            var set = HandClasses.Expand(range);
            // Every chart range comes back unchanged after Format followed by Parse.
            Assert.True(set.SetEquals(RangeText.Parse(RangeText.Format(set))), range);
        }
    }
}
