/*
 * Stores training sessions and glossary reviews in SQLite, and each method opens and disposes its
 * own connection from the shared database. A caller gets a session id from Start, may log reviews
 * against that id, and closes the session with Finish, which writes the item count, score, end
 * time and serialized report. List and Get share one query: for a row without a report, it derives
 * the count and average score from the linked attempt and review rows. Delete and StoredReport
 * look up a session by id alone, while the other readers also filter by user.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using MelnoVel.Core.Data;

namespace MelnoVel.Core.Academy;

/// <summary>
/// Records and lists training sessions (<c>Academy.Session</c>), including individually
/// logged glossary studies. A session finished with a report carries the full serialized
/// report; one abandoned mid-way falls back to counting its logged items. Both feed the same log.
/// </summary>
public sealed class SessionRepository
{
    /// <summary>
    /// Enums are written as names, and StoredReport reads the JSON back with these same options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly MelnoVelDatabase _db;
    /// <summary>
    /// Default user id for every method whose caller passes none.
    /// </summary>
    public const long LocalUser = 1;

    public SessionRepository(MelnoVelDatabase db) => _db = db;

    /// <summary>
    /// Writes only the start data, leaving the end time, count, score and report for Finish, and
    /// returns the new row id.
    /// </summary>
    public long Start(string kind, string title, long userId = LocalUser)
    {
        using var conn = _db.Open();
        return Db.Insert(conn,
            "INSERT INTO training_sessions(user_id, kind, title, started_at) VALUES ($u, $k, $t, $s)",
            new Dictionary<string, object?> { ["$u"] = userId, ["$k"] = kind, ["$t"] = title, ["$s"] = Db.Now() });
    }

    public void Finish(long id, SessionReport report)
    {
        using var conn = _db.Open();
        // Once report_json is set, Query trusts items and score from this row instead of counting
        // linked rows. A report with a Count of zero stores a NULL score, and its title replaces
        // the one given to Start.
        Db.Execute(conn,
            "UPDATE training_sessions SET ended_at = $e, items = $n, score = $sc, report_json = $j, title = $t WHERE id = $id",
            new Dictionary<string, object?>
            {
                ["$e"] = report.EndedAt.ToString("o"),
                ["$n"] = report.Count,
                ["$sc"] = report.Count == 0 ? null : report.Score,
                ["$j"] = JsonSerializer.Serialize(report, Json),
                ["$t"] = report.Title,
                ["$id"] = id,
            });
    }

    /// <summary>Deletes a session. In one transaction: the exercise attempts survive with
    /// the link cleared, glossary reviews are removed.</summary>
    public void Delete(long id)
    {
        using var conn = _db.Open();
        using var tx = conn.BeginTransaction();
        // Attempts are detached and reviews deleted before the session row goes. If anything
        // throws before Commit, disposing the transaction rolls all three statements back.
        Db.Execute(conn, "UPDATE exercise_attempts SET session_id = NULL WHERE session_id = $id", new() { ["$id"] = id }, tx);
        Db.Execute(conn, "DELETE FROM glossary_reviews WHERE session_id = $id", new() { ["$id"] = id }, tx);
        Db.Execute(conn, "DELETE FROM training_sessions WHERE id = $id", new() { ["$id"] = id }, tx);
        tx.Commit();
    }

    /// <summary>Sessions with at least one logged item, newest first. The item count is the
    /// report's own count once a session carries one, otherwise the number
    /// of logged attempts/reviews.</summary>
    public List<SessionSummary> List(string? kind = null, int limit = 500, long userId = LocalUser) =>
        Query(kind, null, limit, userId).Where(s => s.Items > 0).ToList();

    /// <summary>
    /// Unlike List, this keeps sessions with zero items, and it returns null for an unknown id or
    /// another user's session.
    /// </summary>
    public SessionSummary? Get(long id, long userId = LocalUser) => Query(null, id, 1, userId).FirstOrDefault();

    private List<SessionSummary> Query(string? kind, long? id, int limit, long userId)
    {
        using var conn = _db.Open();
        // NULL $k or $id switches that filter off. LIMIT applies before List drops empty sessions,
        // so a limit of 500 with 10 empty rows among the newest 500 yields 490. Without a report,
        // the score averages attempt scores only and is NULL when there are no attempts.
        const string sql =
            @"SELECT s.id, s.kind, s.title, s.started_at, s.ended_at,
       CASE WHEN s.report_json IS NOT NULL THEN s.items
            ELSE (SELECT COUNT(*) FROM exercise_attempts a WHERE a.session_id = s.id)
               + (SELECT COUNT(*) FROM glossary_reviews g WHERE g.session_id = s.id) END AS n,
       CASE WHEN s.report_json IS NOT NULL THEN s.score
            ELSE (SELECT AVG(score) FROM exercise_attempts a WHERE a.session_id = s.id) END AS sc,
       s.report_json IS NOT NULL
FROM training_sessions s
WHERE s.user_id = $u AND ($k IS NULL OR s.kind = $k) AND ($id IS NULL OR s.id = $id)
ORDER BY s.started_at DESC, s.id DESC LIMIT $l";
        return Db.Query(conn, sql, r => new SessionSummary(
            r.GetInt64(0), r.GetString(1), r.GetString(2), DateTimeOffset.Parse(r.GetString(3)),
            Db.Str(r, "ended_at") is { } e ? DateTimeOffset.Parse(e) : null,
            r.GetInt32(5), Db.Dbl(r, "sc"), r.GetInt64(7) != 0),
            new() { ["$u"] = userId, ["$k"] = kind, ["$id"] = id, ["$l"] = limit });
    }

    /// <summary>The stored report of one session, or <c>null</c> for a session recorded
    /// without one (still running, or cancelled).</summary>
    public SessionReport? StoredReport(long id)
    {
        using var conn = _db.Open();
        // Only a string result is parsed, so a missing row or a NULL column gives null.
        return Db.Scalar(conn, "SELECT report_json FROM training_sessions WHERE id = $id",
            new() { ["$id"] = id }) is string json
            ? JsonSerializer.Deserialize<SessionReport>(json, Json)
            : null;
    }

    /// <summary>
    /// A null sessionId logs a review that belongs to no session.
    /// </summary>
    public void LogReview(long? sessionId, string term, string mode, bool correct, string? chosen,
                          long userId = LocalUser)
    {
        using var conn = _db.Open();
        Db.Execute(conn,
            "INSERT INTO glossary_reviews(user_id, session_id, term, mode, correct, chosen, created_at) VALUES ($u, $s, $t, $m, $c, $ch, $at)",
            new()
            {
                ["$u"] = userId, ["$s"] = sessionId, ["$t"] = term, ["$m"] = mode,
                ["$c"] = correct ? 1 : 0, ["$ch"] = chosen, ["$at"] = Db.Now()
            });
    }

    public List<GlossaryReviewRow> Reviews(long? sessionId = null, int limit = 5000, long userId = LocalUser)
    {
        using var conn = _db.Open();
        // A null $s returns reviews from every session and unlinked ones, with the most recently
        // inserted first.
        const string sql =
            @"SELECT id, session_id, term, mode, correct, chosen, created_at FROM glossary_reviews
WHERE user_id = $u AND ($s IS NULL OR session_id = $s) ORDER BY id DESC LIMIT $l";
        return Db.Query(conn, sql, r => new GlossaryReviewRow(
            r.GetInt64(0),
            Db.Lng(r, "session_id"),
            r.GetString(2),
            r.GetString(3),
            r.GetInt64(4) != 0,
            Db.Str(r, "chosen"),
            DateTimeOffset.Parse(r.GetString(6))),
            new() { ["$u"] = userId, ["$s"] = sessionId, ["$l"] = limit });
    }

    /// <summary>Total (sessions, drill attempts, study reviews, quiz answers) logged by the
    /// given user only — another local user's work is left out.</summary>
    public (int Sessions, int Attempts, int Studies, int Quizzes) Totals(long userId = LocalUser)
    {
        using var conn = _db.Open();
        var p = new Dictionary<string, object?> { ["$u"] = userId };
        // All four counts reuse one connection and one parameter set.
        int Count(string sql) => Convert.ToInt32(Db.Scalar(conn, sql, p));
        // A session counts if it has a stored item count or any linked attempt or review. Reviews
        // whose mode is neither 'learn' nor 'quiz' are in neither total.
        return (Count("SELECT COUNT(*) FROM training_sessions s WHERE user_id = $u AND (items > 0 OR EXISTS (SELECT 1 FROM exercise_attempts a WHERE a.session_id = s.id) OR EXISTS (SELECT 1 FROM glossary_reviews g WHERE g.session_id = s.id))"),
                Count("SELECT COUNT(*) FROM exercise_attempts WHERE user_id = $u"),
                Count("SELECT COUNT(*) FROM glossary_reviews WHERE user_id = $u AND mode = 'learn'"),
                Count("SELECT COUNT(*) FROM glossary_reviews WHERE user_id = $u AND mode = 'quiz'"));
    }
}
