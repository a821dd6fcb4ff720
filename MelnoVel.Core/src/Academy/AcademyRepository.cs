/*
 * Stores and reads a player's training state in a SQLite database reached through
 * `MelnoVelDatabase` and the `Db` helpers. The state covers the profile, per-skill ratings,
 * exercise attempts, training programs, assessments, rank exams, courses and coach notes. Each
 * method that touches the database opens its own connection and disposes it on return. Writes that
 * span several statements run in one transaction, so either every row changes or none does. Enums
 * are stored as their names and parsed back, profile lists are stored as comma-joined text, and
 * course days and assessment skill maps are stored as JSON using the shared `Json` options.
 * `SaveAttempt` links the tables: it records the attempt, replaces the skill rating and advances
 * today's daily program item.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using MelnoVel.Core.Data;
using MelnoVel.Core.Strategy;

namespace MelnoVel.Core.Academy;

/// <summary>Read/write layer over the user-data database: profile, per-skill ratings and attempt history.</summary>
public sealed class AcademyRepository
{
    private readonly MelnoVelDatabase _db;
    /// <summary>
    /// Default user id for every method with a `userId` parameter; `GetProfile` and `SaveProfile`
    /// match it against `user_profiles.id`.
    /// </summary>
    public const long LocalUser = 1;

    public AcademyRepository(MelnoVelDatabase db) { _db = db; }
    public MelnoVelDatabase Database => _db;

    /// <summary>
    /// Several columns are read by position, so this depends on the column order of `user_profiles`
    /// (for example `created_at` at index 10). `First()` throws when no row has the id. Parse
    /// failures are handled differently per field: an unknown preferred-format name throws, an
    /// unknown lesson name is dropped, a missing or unknown rank becomes `Beginner`, and a missing
    /// self level becomes null. For example, "a,,b" in `lessons_seen` yields two entries because
    /// empty entries are removed.
    /// </summary>
    public UserProfile GetProfile(long userId = LocalUser)
    {
        using var c = _db.Open();
        return Db.Query(c, "SELECT * FROM user_profiles WHERE id = $id", r => new UserProfile
        {
            Id = r.GetInt64(0), Username = r.GetString(1), Email = Db.Str(r, "email"), Language = r.GetString(3),
            Country = Db.Str(r, "country"), AccountType = r.GetString(5), ExplanationLevel = r.GetString(6),
            PreferredFormats = r.GetString(7).Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Enum.Parse<PokerFormat>).ToList(),
            Objective = Db.Str(r, "objective"), DailyMinutes = Convert.ToInt32(r["daily_minutes"]),
            CreatedAt = r.GetString(10), AssessedAt = Db.Str(r, "assessed_at"),
            SelfLevel = Enum.TryParse<SelfLevel>(Db.Str(r, "self_level"), out var sl) ? sl : null,
            Rank = Enum.TryParse<SelfLevel>(Db.Str(r, "rank"), out var rk) ? rk : SelfLevel.Beginner,
            RankAt = Db.Str(r, "rank_at"),
            LessonsSeen = (Db.Str(r, "lessons_seen") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(x => Enum.TryParse<SkillId>(x, out var s) ? (SkillId?)s : null).OfType<SkillId>().ToList(),
        }, new Dictionary<string, object?> { ["$id"] = userId }).First();
    }

    /// <summary>
    /// Writes every editable field except `AccountType` and `CreatedAt`, matched by `p.Id`. If no
    /// row has that id, nothing is changed and no error is raised. Lessons are deduplicated before
    /// joining, so [X, X, Y] is stored as "X,Y".
    /// </summary>
    public void SaveProfile(UserProfile p)
    {
        using var c = _db.Open();
        Db.Execute(c, """
            UPDATE user_profiles SET username=$u, email=$e, language=$l, country=$c, explanation_level=$x, preferred_formats=$f,
                   objective=$o, daily_minutes=$m, assessed_at=$a, self_level=$sl, rank=$rk, rank_at=$ra, lessons_seen=$ls WHERE id=$id
            """, new Dictionary<string, object?>
        {
            ["$u"] = p.Username, ["$e"] = p.Email, ["$l"] = p.Language, ["$c"] = p.Country,
            ["$x"] = p.ExplanationLevel, ["$f"] = string.Join(",", p.PreferredFormats),
            ["$o"] = p.Objective, ["$m"] = p.DailyMinutes, ["$a"] = p.AssessedAt,
            ["$sl"] = p.SelfLevel?.ToString(), ["$rk"] = p.Rank.ToString(), ["$ra"] = p.RankAt,
            ["$ls"] = string.Join(",", p.LessonsSeen.Distinct()), ["$id"] = p.Id,
        });
    }

    /// <summary>Ratings for every skill, defaulting to each skill's base rating when never attempted.</summary>
    public IReadOnlyList<SkillRating> GetSkills(long userId = LocalUser)
    {
        using var c = _db.Open();
        // `ToDictionary` throws on a repeated skill. The `ON CONFLICT(user_id, skill)` upserts
        // below need a unique key on that pair, which rules out repeats. `Enum.Parse` throws on a
        // skill name that no longer exists.
        var rows = Db.Query(c, "SELECT skill, rating, attempts, successes FROM player_skills WHERE user_id = $u", r => new SkillRating(
                Enum.Parse<SkillId>(r.GetString(0)), r.GetDouble(1), r.GetInt32(2), r.GetInt32(3)),
            new Dictionary<string, object?> { ["$u"] = userId }).ToDictionary(s => s.Skill);
        // The result has one entry per skill in `Skills.All`, in that order. Stored rows for
        // skills outside that list are dropped. A skill with no row gets
        // `ProgressService.InitialRating` with 0 attempts and 0 successes.
        return Skills.All.Select(s => rows.TryGetValue(s.Id, out var sr) ? sr : new SkillRating(s.Id, ProgressService.InitialRating, 0, 0)).ToList();
    }

    /// <summary>
    /// The caller computes `updated`; its attempts and successes overwrite the stored counts rather
    /// than being added to them, so they must already be cumulative. The third statement matches
    /// today's local date as yyyy-MM-dd against a 'daily' program. It then advances the lowest-id
    /// item of this skill that is still below target. For example, with items 2/2 and 0/3 for the
    /// skill, the second becomes 1/3. With no such item, nothing changes.
    /// </summary>
    public void SaveAttempt(long userId, Situation s, Evaluation e, string mode, long? durationMs, SkillRating updated, long? sessionId = null)
    {
        using var c = _db.Open();
        using var tx = c.BeginTransaction();
        Db.Execute(c, """
            INSERT INTO exercise_attempts(user_id, situation_id, skill, format, difficulty, mode, chosen, recommended, verdict, score,
                ev_loss, duration_ms, rating_after, source, created_at, session_id, fingerprint)
            VALUES ($u, $sid, $sk, $f, $d, $m, $ch, $rec, $v, $sc, $ev, $dur, $ra, $src, $t, $ses, $fp)
            """, new Dictionary<string, object?>
        {
            ["$u"] = userId, ["$sid"] = s.Id, ["$sk"] = s.Skill.ToString(), ["$f"] = s.Format.ToString(), ["$d"] = s.Difficulty,
            ["$m"] = mode, ["$ch"] = e.Chosen, ["$rec"] = e.Result.RecommendedOption, ["$v"] = e.Verdict.ToString(),
            ["$sc"] = e.Score, ["$ev"] = e.EvLossBb, ["$dur"] = durationMs, ["$ra"] = updated.Rating,
            ["$src"] = e.Result.Source.ToString(), ["$t"] = Db.Now(), ["$ses"] = sessionId, ["$fp"] = s.Fingerprint,
        }, tx);
        // The upsert inserts the first rating for a skill, or replaces rating, counts and
        // `updated_at` when the (user, skill) pair already exists.
        Db.Execute(c, """
            INSERT INTO player_skills(user_id, skill, rating, attempts, successes, updated_at) VALUES ($u, $s, $r, $a, $ok, $t)
            ON CONFLICT(user_id, skill) DO UPDATE SET rating = excluded.rating, attempts = excluded.attempts,
                successes = excluded.successes, updated_at = excluded.updated_at
            """, new Dictionary<string, object?>
        {
            ["$u"] = userId, ["$s"] = updated.Skill.ToString(), ["$r"] = updated.Rating,
            ["$a"] = updated.Attempts, ["$ok"] = updated.Successes, ["$t"] = Db.Now(),
        }, tx);
        // Progres dzisiejszego programu: pierwszy nieukończony punkt z tej umiejętności.
        Db.Execute(c, """
            UPDATE training_program_items SET done_count = done_count + 1
            WHERE id = (SELECT i.id FROM training_program_items i JOIN training_programs p ON p.id = i.program_id
            WHERE p.user_id = $u AND p.kind = 'daily' AND p.period_start = $day AND i.skill = $s AND i.done_count < i.target_count
            ORDER BY i.id LIMIT 1)
            """, new Dictionary<string, object?>
        {
            ["$u"] = userId, ["$day"] = DateTime.Today.ToString("yyyy-MM-dd"), ["$s"] = s.Skill.ToString(),
        }, tx);
        // The attempt, the rating and the program progress become visible together only here. An
        // exception earlier disposes the uncommitted transaction, and none of the three writes
        // remain.
        tx.Commit();
    }

    /// <summary>
    /// Returns newest attempts first by id, at most `limit` rows; a negative limit removes the cap
    /// in SQLite. A null `since` or null `sessionId` turns that filter off. `since` is sent as
    /// round-trip "o" text and compared with `created_at` as text. Reads are positional and follow
    /// the insert column order after `id` and `user_id`.
    /// </summary>
    public List<AttemptRow> GetAttempts(long userId = LocalUser, DateTimeOffset? since = null, int limit = 5000, long? sessionId = null)
    {
        using var c = _db.Open();
        return Db.Query(c, """
            SELECT * FROM exercise_attempts WHERE user_id = $u AND ($since IS NULL OR created_at >= $since)
                AND ($ses IS NULL OR session_id = $ses) ORDER BY id DESC LIMIT $l
            """, r => new AttemptRow(
            r.GetInt64(0), r.GetString(2), Enum.Parse<SkillId>(r.GetString(3)), Enum.Parse<PokerFormat>(r.GetString(4)),
            r.GetInt32(5), r.GetString(6), r.GetString(7), r.GetString(8), Enum.Parse<Verdict>(r.GetString(9)),
            r.GetDouble(10), Db.Dbl(r, "ev_loss"), Db.Lng(r, "duration_ms"), r.GetDouble(13), r.GetString(14),
            DateTimeOffset.Parse(r.GetString(15)), Db.Lng(r, "session_id"), Db.Str(r, "fingerprint")),
            new Dictionary<string, object?> { ["$u"] = userId, ["$since"] = since?.ToString("o"), ["$l"] = limit, ["$ses"] = sessionId });
    }

    /// <summary>Liczba zapisanych prób poza diagnozą.</summary>
    public int CountPracticeAttempts(long userId = LocalUser)
    {
        using var c = _db.Open();
        // A NULL `mode` compares as unknown in `<>`, so such rows are not counted either.
        return Convert.ToInt32(Db.Scalar(c, "SELECT COUNT(*) FROM exercise_attempts WHERE user_id = $u AND mode <> 'assessment'",
            new Dictionary<string, object?> { ["$u"] = userId }));
    }

    /// <summary>Ostatnio wyświetlone pozycje danej umiejętności — repo zapamiętuje to, co już wpadło w trening.</summary>
    public HashSet<string> RecentFingerprints(SkillId skill, int limit = 300, long userId = LocalUser)
    {
        using var c = _db.Open();
        // Takes the last `limit` fingerprinted attempts of the skill. Repeats collapse in the set,
        // so 300 rows with 40 duplicates give 260 entries.
        return Db.Query(c, "SELECT fingerprint FROM exercise_attempts WHERE user_id = $u AND skill = $s AND fingerprint IS NOT NULL ORDER BY id DESC LIMIT $l",
            r => r.GetString(0), new Dictionary<string, object?> { ["$u"] = userId, ["$s"] = skill.ToString(), ["$l"] = limit })
            .ToHashSet();
    }

    /// <summary>Startowy rating odpowiedni dla poziomu gracza — tylko jeśli brak prób (nie nadpisuje postępu).</summary>
    public void SetPriorRatings(double rating, long userId = LocalUser)
    {
        // The `WHERE` on `DO UPDATE` lets only unplayed skills take the new rating. For example,
        // with rating 1200: a skill with 5 attempts at 1350 keeps 1350, a skill with no row is
        // inserted at 1200, and a row with 0 attempts at 1000 becomes 1200.
        using var c = _db.Open();
        using var tx = c.BeginTransaction();
        foreach (var s in Skills.All)
            Db.Execute(c, """
                INSERT INTO player_skills(user_id, skill, rating, attempts, successes, updated_at) VALUES ($u, $s, $r, 0, 0, $t)
                ON CONFLICT(user_id, skill) DO UPDATE SET rating = excluded.rating, updated_at = excluded.updated_at
                WHERE player_skills.attempts = 0
                """, new Dictionary<string, object?> { ["$u"] = userId, ["$s"] = s.Id.ToString(), ["$r"] = rating, ["$t"] = Db.Now() }, tx);
        tx.Commit();
    }

    // ---- Programy treningowe ----

    /// <summary>Aktualny program dla danego rodzaju i okresu (ostatni wygenerowany).</summary>
    public TrainingProgram? GetProgram(string kind, string periodStart, long userId = LocalUser)
    {
        using var c = _db.Open();
        // Several programs can share a kind and period because `SaveProgram` always inserts, so
        // only the highest id is used.
        var prog = Db.Query(c, "SELECT id, course_day FROM training_programs WHERE user_id=$u AND kind=$k AND period_start=$p ORDER BY id DESC LIMIT 1",
            r => (Id: r.GetInt64(0), Day: r.IsDBNull(1) ? (int?)null : r.GetInt32(1)),
            new Dictionary<string, object?> { ["$u"] = userId, ["$k"] = kind, ["$p"] = periodStart });
        if (prog.Count == 0) return null;
        long progId = prog[0].Id;
        // Columns 4 to 6 are `difficulty`, `target_count` and `done_count` in the insert order of
        // `SaveProgram`; column 1, `program_id`, is skipped.
        var items = Db.Query(c, "SELECT * FROM training_program_items WHERE program_id = $p ORDER BY id", r => new ProgramItem(
            r.GetInt64(0), Enum.Parse<SkillId>(r.GetString(2)), Enum.Parse<PokerFormat>(r.GetString(3)), r.GetInt32(4), r.GetInt32(5),
            r.GetInt32(6), r.GetString(7)), new Dictionary<string, object?> { ["$p"] = progId });
        return new TrainingProgram(progId, kind, periodStart, items, prog[0].Day);
    }

    /// <summary>
    /// Never replaces an existing program for the period; it adds a newer one whose items start at
    /// `done_count` 0. The read-back after commit returns the highest id for the period, which is
    /// this row when ids grow. With no items, the program is returned empty.
    /// </summary>
    public TrainingProgram SaveProgram(string kind, string periodStart, IEnumerable<ProgramItem> items, long userId = LocalUser,
        int? courseDay = null)
    {
        using var c = _db.Open();
        using var tx = c.BeginTransaction();
        long progId = Db.Insert(c, "INSERT INTO training_programs(user_id, kind, period_start, created_at, course_day) VALUES ($u, $k, $p, $t, $cd)",
            new Dictionary<string, object?> { ["$u"] = userId, ["$k"] = kind, ["$p"] = periodStart, ["$t"] = Db.Now(), ["$cd"] = courseDay }, tx);
        foreach (var i in items)
            Db.Execute(c, "INSERT INTO training_program_items(program_id, skill, format, difficulty, target_count, done_count, reason) " +
                          "VALUES ($p, $s, $f, $d, $tc, 0, $r)",
                new Dictionary<string, object?> { ["$p"] = progId, ["$s"] = i.Skill.ToString(), ["$f"] = i.Format.ToString(),
                    ["$d"] = i.Difficulty, ["$tc"] = i.Target, ["$r"] = i.Reason }, tx);
        tx.Commit();
        return GetProgram(kind, periodStart, userId)!;
    }

    /// <summary>Usuwa program okresu, jeśli nie ukończono w nim ani jednej pozycji; zwraca czy usunięto.</summary>
    public bool DeleteUnstartedProgram(string kind, string periodStart, long userId = LocalUser, bool force = false)
    {
        // Only the latest program of the period is considered. If it is deleted, an older program
        // for the same period, if any, becomes the one `GetProgram` returns.
        var prog = GetProgram(kind, periodStart, userId);
        // force — świadome przeliczenie planu po zmianie profilu; bez tego ukończonego programu nie ruszamy.
        if (prog is null || (prog.Done > 0 && !force)) return false;
        using var c = _db.Open();
        using var tx = c.BeginTransaction();
        // Items are removed before their program row, and both deletes are inside one transaction.
        Db.Execute(c, "DELETE FROM training_program_items WHERE program_id = $p", new Dictionary<string, object?> { ["$p"] = prog.Id }, tx);
        Db.Execute(c, "DELETE FROM training_programs WHERE id = $p", new Dictionary<string, object?> { ["$p"] = prog.Id }, tx);
        tx.Commit();
        return true;
    }

    // ---- Diagnozy (punkt startowy) ----

    public void SaveAssessment(AssessmentLength length, double global, string? style, IReadOnlyDictionary<SkillId, double> skills, long userId = LocalUser)
    {
        using var c = _db.Open();
        // `INSERT OR IGNORE` drops the row silently if a constraint rejects it. The skill map is
        // written with the same `Json` options that `GetAssessments` reads it with.
        Db.Execute(c, "INSERT OR IGNORE INTO assessments(user_id, created_at, length, global, style, skills_json) VALUES ($u, $t, $l, $g, $s, $j)",
            new Dictionary<string, object?>
            {
                ["$u"] = userId, ["$t"] = Db.Now(), ["$l"] = length.ToString(), ["$g"] = global, ["$s"] = style,
                ["$j"] = JsonSerializer.Serialize(skills, Json),
            });
    }

    public List<AssessmentSnapshot> GetAssessments(long userId = LocalUser)
    {
        using var c = _db.Open();
        // Ordered by `created_at` as text, newest first. An unknown length name falls back to
        // `Quick`, and JSON `null` gives an empty map.
        return Db.Query(c, "SELECT id, created_at, length, global, style, skills_json FROM assessments WHERE user_id = $u ORDER BY created_at DESC",
            r => new AssessmentSnapshot(r.GetInt64(0), DateTimeOffset.Parse(r.GetString(1)),
                Enum.TryParse<AssessmentLength>(r.GetString(2), out var l) ? l : AssessmentLength.Quick, r.GetDouble(3), Db.Str(r, "style"),
                JsonSerializer.Deserialize<Dictionary<SkillId, double>>(r.GetString(5), Json) ?? new()),
            new Dictionary<string, object?> { ["$u"] = userId });
    }

    public void SaveExam(SelfLevel rank, double score, int majors, int questions, bool passed, long userId = LocalUser)
    {
        using var c = _db.Open();
        // `passed` is stored as 1 or 0. As with assessments, a rejected row is ignored without an
        // error.
        Db.Execute(c, "INSERT OR IGNORE INTO rank_exams(user_id, rank, created_at, score, majors, questions, passed) VALUES ($u, $r, $t, $s, $m, $q, $p)",
            new Dictionary<string, object?>
            {
                ["$u"] = userId, ["$r"] = rank.ToString(), ["$t"] = Db.Now(), ["$s"] = score,
                ["$m"] = majors, ["$q"] = questions, ["$p"] = passed ? 1 : 0,
            });
    }

    public List<RankExamRecord> GetExams(long userId = LocalUser)
    {
        using var c = _db.Open();
        // Rows with equal `created_at` are ordered by id, newest first. Any stored value other
        // than 1 reads as not passed.
        return Db.Query(c, "SELECT id, rank, created_at, score, majors, questions, passed FROM rank_exams WHERE user_id = $u ORDER BY created_at DESC, id DESC",
            r => new RankExamRecord(r.GetInt64(0), Enum.Parse<SelfLevel>(r.GetString(1)), DateTimeOffset.Parse(r.GetString(2)),
                r.GetDouble(3), r.GetInt32(4), r.GetInt32(5), r.GetInt32(6) == 1),
            new Dictionary<string, object?> { ["$u"] = userId });
    }

    // ---- Kursy treningowe ----

    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };

    /// <summary>Rozpoczyna kurs (poprzedni aktywny zostaje przerwany) i zwraca utworzony rekord.</summary>
    public ActiveCourse? StartCourse(string code, string name, IReadOnlyList<CourseDay> days, bool intensive, long userId = LocalUser)
    {
        // The previous active course is stopped and the new one is inserted in one transaction.
        // The insert sets no status, so the method returns the new course only if it reads back as
        // active; otherwise it returns null.
        using var c = _db.Open();
        using var tx = c.BeginTransaction();
        Db.Execute(c, "UPDATE training_courses SET status = 'stopped', ended_at = $t WHERE user_id = $u AND status = 'active'",
            new Dictionary<string, object?> { ["$u"] = userId, ["$t"] = Db.Now() }, tx);
        Db.Insert(c, "INSERT INTO training_courses(user_id, code, name, started_at, days_json, intensive) VALUES ($u, $c, $n, $t, $d, $i)",
            new Dictionary<string, object?>
            {
                ["$u"] = userId, ["$c"] = code, ["$n"] = name, ["$t"] = Db.Now(),
                ["$d"] = JsonSerializer.Serialize(days, Json), ["$i"] = intensive ? 1 : 0,
            }, tx);
        tx.Commit();
        return GetActiveCourse(userId);
    }

    /// <summary>
    /// Picks the newest active course by `started_at`, then id; returns null when none is active.
    /// </summary>
    public ActiveCourse? GetActiveCourse(long userId = LocalUser) => GetCourses(userId, activeOnly: true).FirstOrDefault();

    /// <summary>Kursy użytkownika od najnowszego — domyślnie pełna historia, przy activeOnly tylko aktywne.</summary>
    public List<ActiveCourse> GetCourses(long userId = LocalUser, bool activeOnly = false)
    {
        using var c = _db.Open();
        // The only text concatenated into the SQL is the fixed status filter. Days are
        // deserialized with the same `Json` options used by `StartCourse`.
        return Db.Query(c, "SELECT id, code, name, started_at, days_json, days_done, intensive, status FROM training_courses " +
            "WHERE user_id = $u" + (activeOnly ? " AND status = 'active'" : "") + " ORDER BY started_at DESC, id DESC",
            r => new ActiveCourse(
                r.GetInt64(0), r.GetString(1), r.GetString(2), DateTimeOffset.Parse(r.GetString(3)),
                JsonSerializer.Deserialize<List<CourseDay>>(r.GetString(4), Json) ?? new(),
                r.GetInt32(5), r.GetInt32(6) == 1, r.GetString(7)),
            new Dictionary<string, object?> { ["$u"] = userId });
    }

    public void UpdateCourse(long id, int daysDone, string status)
    {
        using var c = _db.Open();
        // Setting `active` clears `ended_at`. Any other status keeps an existing `ended_at` or
        // fills in the current time. For example, stopped at T1 and then 'finished' keeps T1. Rows
        // are matched by id alone, with no user check.
        Db.Execute(c, "UPDATE training_courses SET days_done = $d, status = $s, ended_at = CASE WHEN $s = 'active' THEN NULL ELSE COALESCE(ended_at, $t) END WHERE id = $id",
            new Dictionary<string, object?> { ["$d"] = daysDone, ["$s"] = status, ["$t"] = Db.Now(), ["$id"] = id });
    }

    // ---- Pamięć trenera AI ----

    public List<CoachMemoryEntry> GetMemory(long userId = LocalUser)
    {
        using var c = _db.Open();
        // Returns notes newest first by id.
        return Db.Query(c, "SELECT id, kind, content, created_at FROM coach_memory WHERE user_id = $u ORDER BY id DESC",
            r => new CoachMemoryEntry(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3)),
            new Dictionary<string, object?> { ["$u"] = userId });
    }

    public void AddMemory(string kind, string content, long userId = LocalUser)
    {
        using var c = _db.Open();
        // Every new note is inserted with the current time as `created_at`.
        Db.Execute(c, "INSERT INTO coach_memory(user_id, kind, content, created_at) VALUES ($u, $k, $c, $t)",
            new Dictionary<string, object?> { ["$u"] = userId, ["$k"] = kind, ["$c"] = content, ["$t"] = Db.Now() });
    }

    public void UpdateMemory(long id, string content)
    {
        using var c = _db.Open();
        // Matched by id alone; an unknown id changes nothing.
        Db.Execute(c, "UPDATE coach_memory SET content = $c WHERE id = $id", new Dictionary<string, object?> { ["$c"] = content, ["$id"] = id });
    }

    public void DeleteMemory(long id)
    {
        using var c = _db.Open();
        // Matched by id alone; deleting an id that does not exist is not an error.
        Db.Execute(c, "DELETE FROM coach_memory WHERE id = $id", new Dictionary<string, object?> { ["$id"] = id });
    }

    /// <summary>Czyści postęp: próby, programy, stan umiejętności, diagnozy, kursy, egzaminy i pamięć trenera.
    /// Profil zostaje, z wyzerowanym poziomem, rangą i obejrzanymi lekcjami.</summary>
    public void ResetProgress(long userId = LocalUser)
    {
        using var c = _db.Open();
        using var tx = c.BeginTransaction();
        var p = new Dictionary<string, object?> { ["$u"] = userId };
        // Items have no `user_id`, so they are found through their programs. This must run before
        // `training_programs` is cleared, or the subquery would match nothing and the items would
        // remain.
        Db.Execute(c, "DELETE FROM training_program_items WHERE program_id IN (SELECT id FROM training_programs WHERE user_id = $u)", p, tx);
        // The table names come from this fixed list; each one is emptied for the user inside the
        // same transaction.
        foreach (var t in new[] { "training_programs", "exercise_attempts", "glossary_reviews", "training_sessions", "player_skills",
                     "coach_memory", "training_tournaments", "glossary_progress", "achievements", "assessments", "training_courses",
                     "rank_exams", "range_drills" })
            Db.Execute(c, "DELETE FROM " + t + " WHERE user_id = $u", p, tx);
        // The profile row and its account fields stay. With `rank` NULL, `GetProfile` then reports
        // the rank as `Beginner`.
        Db.Execute(c, "UPDATE user_profiles SET assessed_at = NULL, self_level = NULL, rank = NULL, rank_at = NULL, lessons_seen = NULL WHERE id = $u", p, tx);
        tx.Commit();
    }
}
