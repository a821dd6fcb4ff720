/*
 * Runs end-to-end jobs through the native poker engine, each on a fresh App fixture that wires a
 * repository, permission service, engine, strategy service, situation generator and history
 * service over a temporary database. Most tests follow the same path: they generate a situation
 * from skill, format, difficulty and seed, grade an answer through Strategy, record it through
 * Progress, and then check ratings, reviews, courses, exams or session reports. The other tests
 * play a trainer tournament loop with debriefing, import hand-history files into a separate hand
 * store, and call the engine and GTO service under Study and Live scopes. Each test disposes its
 * own App, so no state carries over between tests.
 */
using MelnoVel.Core.Academy;
using MelnoVel.Core.Contracts;
using MelnoVel.Core.Data;
using MelnoVel.Core.Debrief;
using MelnoVel.Core.Engine;
using MelnoVel.Core.Gto;
using MelnoVel.Core.Hands;
using MelnoVel.Core.Mental;
using MelnoVel.Core.Models;
using MelnoVel.Core.Permissions;
using MelnoVel.Core.Strategy;
using MelnoVel.Core.Training;
using Xunit;

namespace MelnoVel.Tests;

/// <summary>Les métiers qui passent par le moteur natif, sur Core joint comme AppServices.Create le joint.</summary>
public class EngineJobTests
{
    /// <summary>Base migrée dans un dossier temporaire, moteur natif, stratégie et générateur.</summary>
    private sealed class App : TestDb
    {
        public PokerRepository Repository { get; }
        public PermissionService Permissions { get; }
        public NativePokerEngine Engine { get; }
        public StrategyService Strategy { get; }
        public SituationGenerator Generator { get; }

        public App()
        {
            Repository = new PokerRepository(Database);
            Permissions = new PermissionService(Repository);
            // If the native engine cannot be created, the assertion fails with the engine's error
            // message, so the null-forgiving assignment below only runs with a real engine.
            Assert.True(NativePokerEngine.TryCreate(out var engine, out var error), error);
            Engine = engine!;
            // The order matters: Strategy needs Engine, Generator needs Engine and Strategy, and
            // History needs Generator.
            Strategy = new StrategyService(Engine);
            Generator = new SituationGenerator(Engine, Strategy);
            History = new HistoryService(Database, Generator);
        }

        /// <summary>
        /// The solutions folder sits under the fixture's temporary directory, so each GtoService
        /// created here reads and writes inside the test's own space.
        /// </summary>
        public GtoService CreateGto() => new(Engine, Permissions, Repository, Path.Combine(Dir, "models", "solutions"));

        /// <summary>Répond à une situation comme la page Exercices (la bonne réponse, ou une autre) et l'enregistre.</summary>
        public Evaluation Answer(Situation s, string mode, long? session, Func<Situation, string, string>? pick = null)
        {
            // The recommended option is computed first and passed to pick, so a test can answer on
            // purpose with a different option; a null pick gives the recommended answer.
            var best = Strategy.Evaluate(s).RecommendedOption;
            var e = Strategy.Grade(s, pick?.Invoke(s, best) ?? best);
            // The attempt is recorded with a fixed value of 2000 for the fourth argument and the
            // caller's session, which may be null.
            Progress.Record(s, e, mode, 2000, session);
            return e;
        }
    }

    /// <summary>
    /// Returns the first option whose Id differs from the recommended one; First throws if the
    /// situation offers no such option.
    /// </summary>
    private static string Other(Situation s, string best) => s.Options.First(o => o.Id != best).Id;

    // Métier 5 : bilan adaptatif rapide, positions toujours manquées, le reste juste.
    [Fact]
    public void Job05_AssessmentAdaptsAndPlacesThePlayer()
    {
        using var app = new App();
        // Cash is saved as the only preferred format, and the self-level is set to beginner before
        // the assessment starts; the assertion below ties that level to a starting difficulty of
        // 2.
        app.Academy.SaveProfile(app.Academy.GetProfile() with { PreferredFormats = [PokerFormat.Cash] });
        app.Progress.SetSelfLevel(SelfLevel.Beginner);
        var adaptive = app.Progress.StartAssessment(AssessmentLength.Quick, 7);
        var session = app.History.Sessions.Start("assessment", "Bilan de niveau rapide");
        // Quick length with seed 7 gives ten skills with three items each.
        Assert.Equal(10 * 3, adaptive.Total);

        int asked = 0;
        // Next returns null once all items are served. Each item is rebuilt from its own seed, so
        // the run repeats the same way.
        while (adaptive.Next() is { } item)
        {
            var s = app.Generator.Create(item.Skill, item.Format, item.Difficulty, item.Seed);
            // Positions items are answered wrong on purpose and all other skills correctly, so the
            // two adaptive paths can be checked apart.
            var e = app.Answer(s, "assessment", session, (x, best) => x.Skill == SkillId.Positions ? Other(x, best) : best);
            // The score is fed back before the next Next call, and that is what moves the
            // difficulty of the skill up or down.
            adaptive.Record(s.Skill, e.Score);
            asked++;
        }
        app.Progress.CompleteAssessment(AssessmentLength.Quick, session);

        Assert.Equal(30, asked);
        // Départ à la difficulté 2 (niveau déclaré « Débutant ») : trois réussites montent à 5, trois échecs descendent à 1.
        Assert.All(adaptive.Skills, k => Assert.Equal(k == SkillId.Positions ? 1 : 5, adaptive.DifficultyOf(k)));
        // Pas de bilan (k = 14) depuis 22 : réussites aux difficultés 2, 3, 4 → 31,25 → 42,82 → 55,50 ;
        // échecs aux difficultés 2, 1, 1 → 17,25 → 8,20 → 1,72. Note globale 50,1 : placement « Expérimenté ».
        var ratings = app.Academy.GetSkills().Where(r => r.Rated).ToList();
        Assert.Equal(10, ratings.Count);
        Assert.All(ratings, r => Assert.Equal(r.Skill == SkillId.Positions ? 1.72 : 55.5, r.Rating));
        // 50.1 matches the plain mean of the ten ratings: (9 × 55.5 + 1.72) / 10 = 50.122, shown
        // to one decimal.
        Assert.Equal(50.1, app.Progress.GlobalRating());
        var snapshot = Assert.Single(app.Progress.AssessmentHistory());
        Assert.Equal((AssessmentLength.Quick, 50.1, 10), (snapshot.Length, snapshot.Global, snapshot.Skills.Count));
        var profile = app.Academy.GetProfile();
        Assert.NotNull(profile.AssessedAt);
        Assert.Equal(SelfLevel.Experienced, profile.Rank);
        // Positions is the only skill answered wrong, and it comes first among the priorities.
        Assert.Equal(SkillId.Positions, app.Progress.Diagnose(session).Priorities[0]);
    }

    // Métier 6 : un exercice libre manqué, corrigé et expliqué, puis enregistré dans la séance.
    [Fact]
    public void Job06_FreeExerciseIsGradedExplainedAndRecorded()
    {
        using var app = new App();
        var session = app.History.Sessions.Start("free", "Entraînement libre · Cote du pot · difficulté 2");
        // The situation Id joins skill, format, difficulty and seed with pipes, and FromId in
        // Job08 rebuilds a situation from that form.
        var s = app.Generator.Create(SkillId.PotOdds, PokerFormat.Cash, 2, 12345);
        Assert.Equal("PotOdds|Cash|2|12345", s.Id);
        var best = app.Strategy.Evaluate(s);
        // The answer is graded with an option other than the recommendation, so the verdict is
        // checked on a miss.
        var e = app.Strategy.Grade(s, Other(s, best.RecommendedOption));

        // La cote du pot et la recommandation suivent l'équité du moteur.
        Assert.Equal(s.ToCallBb / (s.PotBb + s.ToCallBb), e.Result.RequiredEquity!.Value, 9);
        Assert.Equal(e.Result.Equity >= e.Result.RequiredEquity ? "call" : "fold", e.Result.RecommendedOption);
        var gap = Math.Abs(e.Result.Equity!.Value - e.Result.RequiredEquity.Value);
        // The verdict follows the gap between engine equity and required equity: a gap of 0.01 is
        // Acceptable, 0.03 is MinorError and 0.06 is MajorError.
        Assert.Equal(gap <= 0.015 ? Verdict.Acceptable : gap <= 0.05 ? Verdict.MinorError : Verdict.MajorError, e.Verdict);
        // The EV loss reported for the wrong choice equals the size of the call option's EV.
        Assert.Equal(Math.Abs(e.Result.EvBb["call"]), e.EvLossBb!.Value, 9);

        // Joueur débutant confirmé (note 30) : explication simple, étapes du calcul, indice sans la réponse.
        var level = app.Progress.ExplanationLevel();
        Assert.Equal(PlayerLevel.ConfirmedBeginner, level);
        var coach = CoachExplainer.Build(new CoachContext(s, e, level, []));
        Assert.Equal(e.Verdict == Verdict.MajorError ? "Erreur importante" : "Petite erreur", coach.Headline);
        Assert.StartsWith("Ici, il fallait ", coach.Body);
        // The required equity must appear in the body as a whole percent in French formatting, for
        // example 0.333 as 33 %.
        Assert.Contains(e.Result.RequiredEquity.Value.ToString("P0", System.Globalization.CultureInfo.GetCultureInfo("fr-FR")), coach.Body);
        Assert.Equal(4, CoachExplainer.Steps(s, e).Count);
        Assert.Contains("Équité requise", CoachExplainer.Hint(s));

        // Record returns the updated skill rating: after one failed attempt it has one attempt, no
        // success, and sits below the initial rating.
        var rating = app.Progress.Record(s, e, "free", 4000, session);
        Assert.True(rating.Rating < ProgressService.InitialRating);
        Assert.Equal((1, 0), (rating.Attempts, rating.Successes));
        // The known map is keyed by situation Id so the report can match the stored attempt to its
        // situation; the single answer counts as one error.
        var report = app.History.Complete(session, known: new Dictionary<string, Situation> { [s.Id] = s });
        Assert.Equal((1, 1), (report.Count, report.Errors));
        Assert.Equal(s.Id, Assert.Single(app.Academy.GetAttempts(sessionId: session)).SituationId);
    }

    // Métier 7 : un cours commencé, la journée du jour faite en mode programme, puis la suivante.
    [Fact]
    public void Job07_CourseDayIsPlayedThenTheNextDayIsBuilt()
    {
        using var app = new App();
        var course = app.Progress.StartCourse("basics");
        // The started course copies every day of the basics template.
        Assert.Equal(Courses.Template("basics")!.Days.Count, course.Days.Count);
        var day1 = app.Progress.TodayProgram();
        Assert.Equal(1, day1.CourseDay);

        var session = app.History.Sessions.Start("program", "Programme du jour");
        int seed = 1;
        // Each item is topped up from Done to Target, and the seed is raised for every call so the
        // generated situations differ.
        foreach (var item in day1.Items)
            for (int i = item.Done; i < item.Target; i++)
                app.Answer(app.Generator.Create(item.Skill, item.Format, item.Difficulty, seed++), "program", session);

        var done = app.Progress.TodayProgram();
        // Once every item reaches its target, the day's Done equals its Target, and the course
        // counts one day done.
        Assert.Equal((day1.Target, day1.Target), (done.Done, done.Target));
        Assert.Equal(1, app.Progress.ActiveCourse()!.DaysDone);

        // ContinueCourseToday returns true and builds the next course day on the same date.
        Assert.True(app.Progress.ContinueCourseToday());
        var day2 = app.Progress.TodayProgram();
        Assert.Equal(2, day2.CourseDay);
        // Day 2 lists the skills of the course's second day in the same order, with nothing done
        // yet.
        Assert.Equal(course.Days[1].Steps.Select(st => st.Skill), day2.Items.Select(i => i.Skill));
        Assert.Equal(0, day2.Done);
    }

    // Métier 8 : une situation manquée hier revient, rebâtie à l'identique par son identifiant.
    [Fact]
    public void Job08_MissedSituationIsRebuiltForReview()
    {
        using var app = new App();
        var s = app.Generator.Create(SkillId.Outs, PokerFormat.Cash, 3, 4242);
        // Chooses the option numerically furthest from the best one; int.Parse assumes every Outs
        // option Id is a whole number.
        var furthest = (Func<Situation, string, string>)((x, best) =>
            x.Options.OrderByDescending(o => Math.Abs(int.Parse(o.Id) - int.Parse(best))).First().Id);
        Assert.Equal(Verdict.MajorError, app.Answer(s, "free", null, furthest).Verdict);
        // A miss made moments ago is not yet due for review.
        Assert.Empty(app.Progress.DueReviews());

        // Every stored attempt is moved back one day by direct SQL, which makes the earlier miss
        // due.
        using (var c = app.Database.Open())
            Db.Execute(c, "UPDATE exercise_attempts SET created_at = $t",
                new Dictionary<string, object?> { ["$t"] = DateTimeOffset.Now.AddDays(-1).ToString("o") });
        var due = Assert.Single(app.Progress.DueReviews());
        Assert.Equal(s.Id, due);

        // The situation is rebuilt from its Id alone; question, options and all dealt cards must
        // match the original.
        var replay = app.Generator.FromId(due);
        Assert.Equal(s.Question, replay.Question);
        Assert.Equal(s.Options, replay.Options);
        Assert.Equal(s.HeroCards.Concat(s.VillainCards).Concat(s.Board), replay.HeroCards.Concat(replay.VillainCards).Concat(replay.Board));
        // Answering the rebuilt situation correctly removes it from the due list.
        Assert.Equal(Verdict.Correct, app.Answer(replay, "review", null).Verdict);
        Assert.Empty(app.Progress.DueReviews());
    }

    // Métier 9 : 120 exercices corrigés ouvrent l'examen du grade Intermédiaire ; réussi, il promeut.
    [Fact]
    public void Job09_RankExamIsBuiltPassedAndPromotes()
    {
        using var app = new App();
        // With no graded exercise yet, the exam cannot start.
        Assert.False(app.Progress.ExamStatus().CanStart);
        // Four situations at difficulty 3 use seeds 100 to 103.
        var practice = new[] { SkillId.Positions, SkillId.HandRead, SkillId.PotOdds, SkillId.Outs }
            .Select((k, i) => app.Generator.Create(k, PokerFormat.Cash, 3, 100 + i)).ToList();
        // 30 rounds of four correct answers give the 120 graded exercises that open the exam.
        for (int i = 0; i < 30; i++)
            foreach (var s in practice) app.Answer(s, "free", null);

        var status = app.Progress.ExamStatus();
        Assert.Equal(SelfLevel.Intermediate, status.Next!.Rank);
        Assert.True(status.CanStart);

        // The question count and the difficulty of every question come from RankExams for the
        // Intermediate rank.
        var exam = app.Progress.BuildExam(99);
        Assert.Equal(RankExams.Questions(SelfLevel.Intermediate), exam.Count);
        Assert.All(exam, q => Assert.Equal(RankExams.BaseDifficulty(SelfLevel.Intermediate), q.Difficulty));
        var session = app.History.Sessions.Start("exam", "Examen de passage · grade Intermédiaire");
        foreach (var q in exam)
            app.Answer(app.Generator.Create(q.Skill, q.Format, q.Difficulty, q.Seed), "exam", session);

        // Only exam-mode attempts of the exam session are scored; the limit of 5000 keeps all of
        // them in the query.
        var attempts = app.Academy.GetAttempts(limit: 5000, sessionId: session).Where(a => a.Mode == "exam").ToList();
        var record = app.Progress.CompleteExam(attempts);
        Assert.True(record.Passed);
        // All 20 questions get the recommended answer, so the score is 1.0 with no major error.
        Assert.Equal((SelfLevel.Intermediate, 1.0, 0, 20), (record.Rank, record.Score, record.Majors, record.Questions));
        Assert.Equal(SelfLevel.Intermediate, app.Academy.GetProfile().Rank);
        Assert.Equal(SelfLevel.Experienced, app.Progress.ExamStatus().Next!.Rank);
        // Practice answers used a null session, so the exam session is the only one listed.
        Assert.Equal("Examen de grade", SessionKinds.Name(Assert.Single(app.History.Sessions.List()).Kind));
    }

    // Métier 13 : un tournoi de l'entraîneur joué jusqu'au vainqueur, enregistré et débriefé.
    [Fact]
    public void Job13_TrainerTournamentIsPlayedRecordedAndDebriefed()
    {
        using var app = new App();
        // Six players, two hands per blind level and seed 3; hand strength is read from the native
        // engine.
        var game = new TrainerGame(new TrainerConfig { Players = 6, HandsPerLevel = 2, Seed = 3 },
            c => app.Engine.EvaluateHand(c).Value);
        var equity = new TrainerEquity(app.Engine);
        // The bot brain uses a fixed seed, so its choices repeat from run to run.
        var brain = new BotBrain(equity, new Random(3));
        var coach = new Coach(equity, app.Strategy);
        var recorder = new TrainerRecorder(app.Repository, "Entraîneur 6 joueurs");
        var debrief = new DebriefRecorder(game, app.Strategy, equity);

        // La boucle de TrainerViewModel.RunAsync ; le héros joue comme un bot et le coach le juge.
        var handStart = DateTimeOffset.Now;
        // recorded starts true so that the first pass, before any hand is dealt, records nothing.
        var recorded = true;
        // The 400-hand cap stops the loop if the tournament never ends.
        while (game.HandNumber < 400)
        {
            if (game.HandOver)
            {
                if (!recorded)
                {
                    // Each finished hand is debriefed and recorded once, and the flag keeps later
                    // passes from recording it again.
                    debrief.HandEnded(); recorder.RecordHand(game, handStart); recorded = true;
                    // Deux mains par niveau : après une main impaire, il en reste une au niveau en cours.
                    if (game.LevelIndex < TrainerConfig.Structure.Count - 1) Assert.Equal(game.HandNumber % 2, game.HandsUntilNextLevel);
                }
                // The break comes after recording, so the final hand is stored too.
                if (game.TournamentOver) break;
                handStart = DateTimeOffset.Now;
                game.StartHand();
                debrief.HandStarted();
                recorded = false;
                continue;
            }
            // Every seat, the hero's included, is played by the bot brain.
            var (action, amount) = brain.Decide(game, game.ActorIndex!.Value);
            // Only hero turns are advised and judged, and both happen before Act changes the game
            // state.
            if (game.IsHeroTurn)
            {
                var advice = coach.Advise(game);
                debrief.RecordDecision(advice, coach.Evaluate(advice, action), action);
            }
            game.Act(action, amount);
        }
        recorder.End();

        // Fin au vainqueur, ou dès l'élimination du héros : les jetons restent tous en jeu, les places se suivent.
        Assert.True(game.TournamentOver);
        var alive = game.Players.Where(p => !p.Eliminated).ToList();
        // No chips leave play: the surviving stacks add up to the total chips.
        Assert.Equal(game.TotalChips, alive.Sum(p => p.Stack));
        Assert.True(game.Hero.FinishPosition == 1 ? alive.Single() == game.Hero : game.Hero.Eliminated);
        // Eliminated players hold the places below the survivors; with one survivor, places 2 to
        // 6.
        Assert.Equal(Enumerable.Range(alive.Count + 1, 6 - alive.Count), game.Players.Where(p => p.Eliminated).Select(p => p.FinishPosition!.Value).Order());
        // The repository holds exactly one stored hand per hand played.
        Assert.Equal(game.HandNumber, app.Repository.ListHands(1000).Count);

        var felt = debrief.Build();
        var id = new DebriefRepository(app.Database).Save(felt, "trainer", 1);
        var saved = new DebriefRepository(app.Database).Get(id)!;
        Assert.Equal((game.HandNumber, game.Hero.FinishPosition!.Value, game.Hero.Stack), (saved.HandsPlayed, saved.FinishPosition, saved.FinalStack));
        Assert.NotEmpty(saved.DecisionList);
        Assert.Equal(coach.Session.Decisions, saved.Decisions);
        Assert.Equal(game.HandNumber, saved.Hands.Count);
        // The stack curve has one more point than hands played.
        Assert.Equal(game.HandNumber + 1, saved.StackCurve.Count);
        Assert.Equal(DebriefBuilder.GradeOf(saved.Score), saved.Grade);
        Assert.Equal(id, Assert.Single(new DebriefRepository(app.Database).List()).Id);

        // Sous la référence « Tapis » de la petite blinde, suivre (limper) n'est pas conforme.
        var push = new CoachAdvice { Kind = AdviceKind.AllIn, Headline = "Tapis", Reason = "", FromReference = true, ToCall = 50, BigBlind = 100, StackBb = 8 };
        Assert.False(new Coach(equity, app.Strategy).Evaluate(push, TrainerAction.Call).Good);

        // En tête-à-tête à 15 BB, le bot passe jusqu'à ce que le héros, petite blinde, le couvre.
        var hu = new TrainerGame(new TrainerConfig { Players = 2, StartingStack = 300, Seed = 1 }, c => app.Engine.EvaluateHand(c).Value);
        var huDebrief = new DebriefRecorder(hu, app.Strategy, equity);
        // Hands are restarted, with the hero raising and the bot folding, until a hand opens on
        // the hero's turn with the hero holding more chips than the bot.
        for (hu.StartHand(); !hu.IsHeroTurn || hu.Hero.Stack <= hu.Players[1].Stack; hu.StartHand())
            while (!hu.HandOver) hu.Act(hu.IsHeroTurn ? TrainerAction.Raise : TrainerAction.Fold, hu.CurrentBet * 2);
        // HandStarted is called only after the loop, so the debrief covers only the chosen hand.
        huDebrief.HandStarted();
        // Limper n'est pas pousser : la décision n'est pas jugée comme le tapis de l'équilibre.
        var limp = coach.Advise(hu);
        Assert.True(TiltDetector.IsError(huDebrief.RecordDecision(limp, coach.Evaluate(limp, TrainerAction.Call), TrainerAction.Call)));
        // Puis le tapis du héros au flop, payé par le tapis plus court du bot : l'excédent lui revient sans être disputé.
        foreach (var action in new[] { TrainerAction.Call, TrainerAction.Check, TrainerAction.Check, TrainerAction.AllIn, TrainerAction.Call })
            hu.Act(action);
        huDebrief.HandEnded();
        // Il perd le pot disputé (deux fois la mise du bot) : ni partage, ni chance comptée sur cet excédent.
        var shown = huDebrief.Hands[^1];
        // Luck is minus the all-in equity times the contested pot, twice the bot's contribution:
        // equity 0.6 with 100 contributed gives −120.
        Assert.Equal(("Perd le pot", Math.Round(-shown.AllInEquity!.Value * (2 * hu.Players[1].Contributed))), (shown.Outcome, shown.LuckChips));
    }

    // Métier 15 : un historique PokerStars et un Winamax importés, lus, analysés et résumés.
    [Fact]
    public void Job15_HandHistoriesAreImportedAnalysedAndSummarised()
    {
        using var app = new App();
        // Fixture files are copied into the temporary directory and dated one day back;
        // Job15_UnreadableHandsAndRecentFilesAreCounted shows that a file dated now is counted as
        // too recent.
        var files = new[] { "pokerstars-nl2.txt", "winamax-mixed.txt" }.Select(f =>
        {
            var path = Path.Combine(app.Dir, f);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Data", f), path);
            File.SetLastWriteTime(path, DateTime.Now.AddDays(-1));
            return path;
        }).ToList();
        // Imported hands go to their own database file, apart from the fixture's database.
        var store = new HandStore(Path.Combine(app.Dir, "hands.db"));
        var service = new HandImportService(store, app.Strategy);

        var result = service.Import(files, "fichiers", null, DateTime.Now);
        Assert.Equal((2, 5, 0, 0, false), (result.Files, result.Added, result.Duplicates, result.Unreadable, result.Limited));
        Assert.Equal(5, Assert.Single(store.Imports()).Hands);
        // A second import of the same files adds nothing, returns no import Id and counts all five
        // hands as duplicates.
        var again = service.Import(files, "fichiers", null, DateTime.Now);
        Assert.Equal((null, 0, 5), (again.ImportId, again.Added, again.Duplicates));

        // Hands are keyed by site and hand number joined with a colon.
        var hands = store.Hands(result.ImportId).ToDictionary(h => h.Key);
        Assert.Equal(3, hands.Values.Count(h => h.Site == HandSite.PokerStars));
        var open = Assert.Single(hands["PokerStars:248315664012"].Decisions);
        Assert.Equal(("CO", SkillId.PreflopOpen, "raise", "fold", Verdict.MajorError), (hands["PokerStars:248315664012"].Position, open.Skill, open.Chosen, open.Recommended, open.Verdict));
        var aq = hands["PokerStars:248315701377"];
        Assert.Equal(("HJ", -15.5), (aq.Position, aq.NetBb));
        Assert.Equal([(SkillId.PreflopOpen, "raise", Verdict.Correct), (SkillId.PotOdds, "call", Verdict.Correct)],
            aq.Decisions.Select(d => (d.Skill, d.Recommended, d.Verdict)));
        var defense = Assert.Single(hands["Winamax:18567765-261-1710441210"].Decisions);
        Assert.Equal((SkillId.BlindDefense, "fold", "call", Verdict.MajorError), (defense.Skill, defense.Chosen, defense.Recommended, defense.Verdict));
        var push = hands["Winamax:842913405-113-1710441530"];
        Assert.Equal((true, "SB", 11.25), (push.Tournament, push.Position, push.NetBb));
        Assert.Equal((SkillId.PushFold, "push", Verdict.Correct), (push.Decisions[0].Skill, push.Decisions[0].Recommended, push.Decisions[0].Verdict));

        // 1,5 − 15,5 + 0 − 1 + 11,25 BB ; la défense manquée (seule décision, fausse) est le point faible.
        var report = HandReport.Of(hands.Values);
        // The net sum is −3.75 BB, shown to one decimal as −3.8; three of five hands voluntarily
        // put money in and raised preflop.
        Assert.Equal((5, -3.8, 3 / 5.0, 3 / 5.0), (report.Hands, report.NetBb, report.Vpip, report.Pfr));
        // Six decisions across the five hands, of which the CO open and the blind defense are
        // errors.
        Assert.Equal((6, 2), (report.Decisions, report.Errors.Count));
        Assert.Equal(SkillId.BlindDefense, report.WeakestSkill);
    }

    // Métier 15, chemins d'erreur : ce que l'import compte illisible (texte d'en-tête, autre jeu, blindes
    // absentes, main sans cartes du joueur, autre site), un fichier trop récent, et une main après un BOM de jonction.
    [Fact]
    public void Job15_UnreadableHandsAndRecentFilesAreCounted()
    {
        using var app = new App();
        // The first hand of the PokerStars fixture is a valid hand, reused below after the BOM and
        // in the recent file.
        var good = HandHistoryParser.Split(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "pokerstars-nl2.txt"))).First();
        // Two seats and a fold, with no blind posts.
        const string seats = "\nSeat 1: A ($2 in chips)\nSeat 2: B ($2 in chips)\nA: folds\n";
        var joined = "Export du 14/03/2024\n"
            + "PokerStars Hand #1: Omaha Pot Limit ($0.01/$0.02 USD) - 2024/03/14 20:00:00 CET" + seats + "Dealt to A [Ah Kh Qh Jh]\n\n"
            + "PokerStars Hand #2: Hold'em No Limit - 2024/03/14 20:01:00 CET" + seats + "Dealt to A [Ah Kh]\n\n"
            + "PokerStars Hand #3: Hold'em No Limit ($0.01/$0.02 USD) - 2024/03/14 20:02:00 CET" + seats + "\n\uFEFF" + good;
        // Each tuple gives a file name, its content and a day offset for its write time; offset 0
        // dates the file now.
        var files = new[] { ("joint.txt", joined, -1), ("autre-site.txt", "Poker Hand #RC1: Hold'em No Limit ($0.01/$0.02) - 2024/03/14 20:03:00" + seats, -1), ("en-cours.txt", good, 0) }
            .Select(f =>
            {
                var path = Path.Combine(app.Dir, f.Item1);
                File.WriteAllText(path, f.Item2);
                File.SetLastWriteTime(path, DateTime.Now.AddDays(f.Item3));
                return path;
            }).ToList();
        var store = new HandStore(Path.Combine(app.Dir, "hands.db"));

        var result = new HandImportService(store, app.Strategy).Import(files, "fichiers", null, DateTime.Now);
        // All three files are counted, five hands are unreadable, one hand is added and one file
        // is skipped as too recent.
        Assert.Equal((3, 1, 0, 5, 1), (result.Files, result.Added, result.Duplicates, result.Unreadable, result.TooRecentFiles));
        // The only stored hand is the valid one after the BOM; the too-recent file adds nothing.
        Assert.Equal("PokerStars:248315664012", Assert.Single(store.Hands(result.ImportId)).Key);
    }

    // Métier 22 : équité et outs du labo sous permission, refus en direct, analyse de spot et rapport HTML.
    [Fact]
    public void Job22_LabCalculatesUnderPermissionsAndExportsAStudyReport()
    {
        using var app = new App();
        // Study context for user 1, used for the lab calculations and the GTO analysis.
        var study = new ExecutionScope(1, UsageContext.Study);
        var lab = new GuardedPokerEngine(app.Engine, app.Permissions, study);
        // Turn K-7-2-3 : la dame de l'adversaire a 2 outs sur 44 cartes.
        var eq = lab.CalculateEquity(new EquityRequest { Players = ["AhKh", "QsQc"], Board = "Kd 7h 2c 3s", Iterations = 5_000 });
        Assert.Equal(ResultKind.Exact, eq.Kind);
        Assert.Equal(42 / 44.0, eq.Players[0].Equity, 9);
        var outs = lab.CalculateOuts("QsQc", "AhKh", "Kd 7h 2c 3s");
        Assert.Equal(["Qd", "Qh"], outs.Cards.Select(c => c.ToString()).Order());
        // Pot odds: a call of 75 into 175 needs 75 / 250 = 0.3.
        Assert.Equal(0.3, lab.CalculatePotOdds(100 + 75, 75).RequiredEquity, 9);

        var live = new GuardedPokerEngine(app.Engine, app.Permissions, new ExecutionScope(1, UsageContext.Live));
        // The same call in a Live scope throws, and the decision names the equity calculator
        // feature as not allowed.
        var denied = Assert.Throws<PermissionDeniedException>(() => live.CalculateOuts("QsQc", "AhKh", "Kd 7h 2c 3s"));
        Assert.Equal(("EQUITY_CALCULATOR", false), (denied.Decision.Feature, denied.Decision.Allowed));

        var gto = app.CreateGto();
        // In a Live scope, AnalyzeHand throws even for a spot without ranges or board.
        Assert.Throws<PermissionDeniedException>(() => gto.AnalyzeHand(new GtoSpot { Pot = 100, BetSize = 50 }, new ExecutionScope(1, UsageContext.Live)));
        var spot = new GtoSpot { HeroRange = "AhKh", VillainRange = "QsQc", Board = "Kd 7h 2c 3s", Pot = 100, BetSize = 50, EffectiveStack = 300, Position = "BTN" };
        var analysis = gto.AnalyzeHand(spot, study);
        var findings = analysis.Findings.ToDictionary(f => f.Title, f => f.Detail);
        Assert.StartsWith($"{42 / 44.0:P2} (victoire {42 / 44.0:P2}, partage {0:P2}) — énumération complète", findings["Équité du héros"]);
        // Required equity is 50 / (100 + 50 + 50) = 0.25, and MDF is 100 / (100 + 50).
        Assert.StartsWith($"{0.25:P2} — l'équité estimée est supérieure", findings["Équité requise pour payer"]);
        Assert.StartsWith($"{100 / 150.0:P1}", findings["Fréquence minimale de défense (MDF)"]);
        // SPR is 300 / 100, formatted with a decimal comma.
        Assert.Equal("3,00", findings["SPR"]);

        // The report is written under a rapports folder in the temporary directory, and its path
        // is returned.
        var path = gto.GenerateStudyReport(analysis, Path.Combine(app.Dir, "rapports"));
        var html = File.ReadAllText(path);
        // Builds the expected HTML-encoded row without the closing tag, so whatever markup follows
        // does not affect the match.
        static string Row(string label, string value) => $"<tr><td>{System.Net.WebUtility.HtmlEncode(label)}</td><td>{System.Net.WebUtility.HtmlEncode(value)}</td>";
        Assert.Contains(Row("Range héros / A", "AhKh"), html);
        Assert.Contains(Row("Équité du héros", findings["Équité du héros"]), html);
    }
}
