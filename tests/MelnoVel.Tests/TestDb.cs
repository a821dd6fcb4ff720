/*
 * Gives each test its own migrated MelnoVel database in a unique temporary folder, with the
 * academy repository and the progress and history services built on it, and deletes everything on
 * Dispose. Answer feeds hand-built situations into ProgressService.Record with no strategy engine.
 */
using MelnoVel.Core.Academy;
using MelnoVel.Core.Data;
using MelnoVel.Core.Strategy;
using Microsoft.Data.Sqlite;

namespace MelnoVel.Tests;

/// <summary>Une base MelnoVel migrée dans un dossier temporaire, comme AppServices.Create la prépare.</summary>
public class TestDb : IDisposable
{
    /// <summary>
    /// A new GUID for each instance keeps concurrent tests from sharing a folder.
    /// </summary>
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "melnovel-tests-" + Guid.NewGuid().ToString("N"));
    public MelnoVelDatabase Database { get; }
    public AcademyRepository Academy { get; }
    public ProgressService Progress { get; }
    /// <summary>
    /// A protected init lets a derived fixture put another HistoryService in place through an
    /// initializer.
    /// </summary>
    public HistoryService History { get; protected init; }

    public TestDb()
    {
        Database = new MelnoVelDatabase(Path.Combine(Dir, "melnovel.db"));
        Database.Migrate();
        Academy = new AcademyRepository(Database);
        Progress = new ProgressService(Academy);
        History = new HistoryService(Database);
    }

    /// <summary>Enregistre une réponse à une situation construite à la main (pas de moteur).</summary>
    public void Answer(SkillId skill, int difficulty, Verdict verdict, double score, double? evLoss = null, long? sessionId = null, string id = "s1")
    {
        // Option a is always the recommended one; the chosen option is a for a Correct verdict and
        // b otherwise. Calls reuse the id s1 unless the caller passes another.
        var situation = new Situation
        {
            Id = id, Skill = skill, Format = PokerFormat.Cash, Difficulty = difficulty, Question = "Q",
            Options = [new("a", "A"), new("b", "B")],
        };
        var result = new StrategyResult { RecommendedOption = "a", Source = ReferenceSource.Estimate, Confidence = 1, Limits = "" };
        Progress.Record(situation, new Evaluation(verdict, score, evLoss, verdict == Verdict.Correct ? "a" : "b", result), "free", 1000, sessionId);
    }

    public void Dispose()
    {
        // Releases pooled connections so the database file can be deleted along with the folder.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Dir, recursive: true);
    }
}
