using System.IO.Compression;
using Microsoft.Data.Sqlite;

namespace MelnoVel.Core.Data;

/// <summary>
/// Copie de la progression dans le cloud. Quatre gestes possibles au démarrage :
/// rien (déjà à jour), téléverser (progression plus riche ici), restaurer (le cloud gagne),
/// fusionner (les deux ont progressé).
/// </summary>
public static class CloudCopy
{
    /// <summary>
    /// The SQL in this class writes the literal 1 for user_id and for the profile id. Change those
    /// values together with this constant.
    /// </summary>
    private const int UserId = 1;   // un seul joueur local tant qu'il n'y a pas de compte

    /// <summary>Empreinte de la progression : le nombre seul masquait les modifications (profil, bilan, courses, niveau).</summary>
    public static string Stamp(MelnoVelDatabase db)
    {
        // Each part pairs a count with a latest date or a sum, so edits that keep the row count
        // still change the stamp. For example, one more course day raises SUM(days_done). The
        // result is only compared for equality with the stored stamp.
        using var c = db.Open();
        // A null or DBNull scalar becomes an empty part rather than an exception.
        string Q(string sql) => Convert.ToString(Db.Scalar(c, sql)) ?? "";
        return string.Join("|",
            Q("SELECT COUNT(*) || ':' || COALESCE(MAX(created_at), '') FROM exercise_attempts"),
            Q("SELECT COUNT(*) || ':' || COALESCE(MAX(ended_at), '') FROM training_tournaments"),
            Q("SELECT COUNT(*) FROM achievements"),
            Q("SELECT COUNT(*) FROM assessments"),
            Q("SELECT COUNT(*) FROM rank_exams"),                                   // + l'atteinte d'un grade
            Q("SELECT COUNT(*) || ':' || COALESCE(MAX(updated_at), '') FROM mental_entries"),  // état, objectifs, phases
            Q("SELECT COUNT(*) FROM range_drills"),
            Q("SELECT COUNT(*) || ':' || COALESCE(SUM(days_done), 0) || ':' || COALESCE(GROUP_CONCAT(status), '') FROM training_courses"),
            Q("SELECT COUNT(*) || ':' || COALESCE(MAX(created_at), '') FROM glossary_reviews"),
            Q("SELECT COUNT(*) || ':' || COALESCE(SUM(reviews), 0) FROM glossary_progress"),
            Q("SELECT COALESCE(rank, '') || ':' || COALESCE(assessed_at, '') || ':' || COALESCE(lessons_seen, '') || ':' || COALESCE(self_level, '') || ':' || preferred_formats || ':' || username || ':' || COALESCE(objective, '') || ':' || daily_minutes || ':' || explanation_level FROM user_profiles WHERE id = 1"));
    }

    /// <summary>
    /// Combine compares this count with the received copy's count to decide which side becomes the
    /// base.
    /// </summary>
    public static long AttemptCount(MelnoVelDatabase db)
    {
        using var c = db.Open();
        return Convert.ToInt64(Db.Scalar(c, "SELECT COUNT(*) FROM exercise_attempts"));
    }

    /// <summary>Copie prise à chaud (cohérente même pendant un tournoi), compressée pour le cloud.</summary>
    public static byte[] Export(MelnoVelDatabase db)
    {
        var file = TempFile();
        try
        {
            // BackupDatabase copies a consistent snapshot even while other connections write.
            // Pooling=false means no pooled handle keeps the temp file open after the using block.
            using (var from = db.Open())
            using (var to = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString()))
            {
                to.Open();
                from.BackupDatabase(to);
            }
            using var raw = new MemoryStream();
            // The GZip stream must be disposed before ToArray so its final block is flushed.
            // leaveOpen keeps raw readable after that.
            using (var gz = new GZipStream(raw, CompressionLevel.SmallestSize, leaveOpen: true))
                using (var fs = File.OpenRead(file)) fs.CopyTo(gz);
            return raw.ToArray();
        }
        finally { Delete(file); }
    }

    /// <summary>Le cloud remplace la base locale (appareil neuf, ou cloud plus avancé).</summary>
    public static void Replace(MelnoVelDatabase db, byte[] data)
    {
        // Unpack has already checked the copy and migrated it to this schema.
        var file = Unpack(data);
        try
        {
            using (var src = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString()))
            using (var dst = db.Open())
            {
                src.Open();
                src.BackupDatabase(dst);                // remplace le contenu de la base en place
            }
            // The backup also overwrites schema_migrations, so Migrate runs against the restored
            // content.
            db.Migrate();
        }
        finally { Delete(file); }
    }

    /// <summary>Les deux appareils ont progressé : on additionne l'autre dans la base locale (INSERT OR IGNORE).</summary>
    public static void Combine(MelnoVelDatabase db, byte[] remote)
    {
        var file = Unpack(remote);
        try
        {
            long remoteCount;
            using (var probe = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString()))
            {
                probe.Open();
                remoteCount = Convert.ToInt64(Db.Scalar(probe, "SELECT COUNT(*) FROM exercise_attempts"));
            }
            // Only strictly more attempts in the cloud make the cloud the base. A tie or fewer
            // keeps the local base and merges the copy into it.
            if (remoteCount > AttemptCount(db))
            {
                // Le cloud a pris la main : ne pas fusionner dans l'ancienne base (les mêmes identifiants
                // referaient surface) mais reprendre le cloud, en gardant une copie de ce qui ne vient pas du cloud.
                var localBackup = Export(db);
                // The local snapshot is taken before Replace overwrites the database, so
                // local-only rows can be merged back afterwards.
                Replace(db, remote);
                // Unpack makes a second temp file that the finally below does not delete, hence
                // deleteAfter true. The local copy also goes through the integrity and schema
                // checks.
                MergeFile(db, Unpack(localBackup), deleteAfter: true);
                return;
            }
            // The finally below deletes file, so MergeFile must not.
            MergeFile(db, file, deleteAfter: false);
        }
        finally { Delete(file); }
    }

    private static void MergeFile(MelnoVelDatabase db, string otherFile, bool deleteAfter)
    {
        try
        {

        using var c = db.Open();
        // The other copy is reachable as schema r from here on. DETACH sits in finally so a failed
        // merge does not leave it attached.
        Db.Execute(c, "ATTACH DATABASE $f AS r", new() { ["$f"] = otherFile });
        try
        {
            // The transaction is scoped to the inner try block, so it is committed or rolled back
            // before DETACH runs. Any exception rolls back every table together, the profile
            // included.
            using var tx = c.BeginTransaction();

            // Séances : les identifiants de l'autre appareil ne correspondent pas aux nôtres,
            // on les fait correspondre (séance retrouvée par date, type et titre, sinon ajoutée).
            var sessionMap = new Dictionary<long, long>();
            // Sessions must go first: sessionMap, from remote id to local id, is read by the
            // attempt and glossary review loops. A NULL start, kind or title never compares equal,
            // so such a session is inserted as a new row.
            foreach (var s in Db.Query(c,
                "SELECT id, kind, title, started_at, ended_at, items, score, report_json FROM r.training_sessions",
                x => (Id: Convert.ToInt64(x["id"]), Kind: Db.Str(x, "kind"), Title: Db.Str(x, "title"), Start: Db.Str(x, "started_at"),
                      End: Db.Str(x, "ended_at"), Items: Convert.ToInt64(x["items"]), Score: Db.Dbl(x, "score"), Report: Db.Str(x, "report_json")), tx: tx))
            {
                var existing = Db.Scalar(c, "SELECT id FROM training_sessions WHERE started_at = $s AND kind = $k AND title = $t",
                    new() { ["$s"] = s.Start, ["$k"] = s.Kind, ["$t"] = s.Title }, tx);
                sessionMap[s.Id] = existing is null or DBNull ? Db.Insert(c,
                    "INSERT INTO training_sessions(user_id, kind, title, started_at, ended_at, items, score, report_json) VALUES ($u, $k, $t, $s, $e, $i, $sc, $r)",
                    new() { ["$u"] = UserId, ["$k"] = s.Kind, ["$t"] = s.Title, ["$s"] = s.Start, ["$e"] = s.End, ["$i"] = s.Items, ["$sc"] = s.Score, ["$r"] = s.Report }, tx)
                    : Convert.ToInt64(existing);
            }

            // Tentatives : la clé (situation + date) repère une tentative déjà présente.
            foreach (var row in Db.Query(c, "SELECT * FROM r.exercise_attempts", x => Enumerable.Range(0, x.FieldCount)
                .ToDictionary(x.GetName, i => x.IsDBNull(i) ? (object?)null : x.GetValue(i)), tx: tx))
            {
                // Skip the row when an attempt with the same situation and timestamp already
                // exists locally. SELECT 1 finds no row, and so gives null, otherwise.
                if (Db.Scalar(c, "SELECT 1 FROM exercise_attempts WHERE situation_id = $s AND created_at = $t",
                    new() { ["$s"] = row["situation_id"], ["$t"] = row["created_at"] }, tx) is not null) continue;
                // id is dropped so the local table assigns a fresh one. Only names made of ASCII
                // letters, digits and underscores are kept, because they are spliced into the SQL
                // text.
                var cols = row.Keys.Where(k => k != "id" && k.All(ch => char.IsAsciiLetterOrDigit(ch) || ch == '_')).ToList();
                // session_id is rewritten through sessionMap when a mapping exists, otherwise
                // copied as is. user_id is forced to the local player.
                var pars = cols.ToDictionary(k => "$" + k, k => k switch
                {
                    "session_id" when row[k] is long old && sessionMap.TryGetValue(old, out var newId) => (object?)newId,
                    "user_id" => UserId,
                    _ => row[k]
                });
                Db.Execute(c, $"INSERT INTO exercise_attempts({string.Join(",", cols)}) VALUES ({string.Join(",", cols.Select(k => "$" + k))})", pars, tx);
            }

            // A tournament counts as already present when both its start and its end times match.
            Db.Execute(c, @"INSERT INTO training_tournaments(user_id, source, started_at, ended_at, players, finish_position, hands, score, grade, debrief_json)
                            SELECT 1, source, started_at, ended_at, players, finish_position, hands, score, grade, debrief_json FROM r.training_tournaments t
                            WHERE NOT EXISTS (SELECT 1 FROM training_tournaments m WHERE m.started_at = t.started_at AND m.ended_at = t.ended_at)", tx: tx);

            // INSERT OR IGNORE skips only rows that conflict with a unique constraint of the local
            // table. Every other row is added.
            Db.Execute(c, "INSERT OR IGNORE INTO achievements(user_id, code, earned_at) SELECT 1, code, earned_at FROM r.achievements", tx: tx);
            Db.Execute(c, @"INSERT OR IGNORE INTO assessments(user_id, created_at, length, global, style, skills_json)
                            SELECT 1, created_at, length, global, style, skills_json FROM r.assessments", tx: tx);
            Db.Execute(c, @"INSERT OR IGNORE INTO rank_exams(user_id, rank, created_at, score, majors, questions, passed)
                            SELECT 1, rank, created_at, score, majors, questions, passed FROM r.rank_exams", tx: tx);
            Db.Execute(c, @"INSERT OR IGNORE INTO range_drills(user_id, spot, created_at, score, missing, extra)
                            SELECT 1, spot, created_at, score, missing, extra FROM r.range_drills", tx: tx);

            // Notes mentales : la plus récente l'emporte.
            Db.Execute(c, @"INSERT OR IGNORE INTO mental_entries(user_id, kind, created_at, updated_at, data_json)
                            SELECT 1, kind, created_at, updated_at, data_json FROM r.mental_entries", tx: tx);
            // Entries are matched on kind and created_at. Data and updated_at come from the same
            // remote row, and only where the remote updated_at compares greater, so equal times
            // keep the local text.
            Db.Execute(c, @"UPDATE mental_entries SET
                                data_json = (SELECT o.data_json FROM r.mental_entries o WHERE o.kind = mental_entries.kind AND o.created_at = mental_entries.created_at),
                                updated_at = (SELECT o.updated_at FROM r.mental_entries o WHERE o.kind = mental_entries.kind
                                              AND o.created_at = mental_entries.created_at)
                            WHERE user_id = 1 AND EXISTS (SELECT 1 FROM r.mental_entries o WHERE o.kind = mental_entries.kind
                                AND o.created_at = mental_entries.created_at AND o.updated_at > mental_entries.updated_at)", tx: tx);

            // Les courses se poursuivent (days_done monte ailleurs) : on prend partout le plus avancé et le statut
            // le plus décisif, puis on referme les courses « actives » restées ouvertes en double de l'autre appareil.
            Db.Execute(c, @"INSERT OR IGNORE INTO training_courses(user_id, code, name, started_at, days_json, days_done, intensive, status, ended_at)
                            SELECT 1, code, name, started_at, days_json, days_done, intensive, status, ended_at FROM r.training_courses", tx: tx);
            // Courses are matched on started_at. days_done keeps the higher value: 3 here and 5
            // there gives 5. A remote status other than 'active' overwrites the local one; an
            // active or absent remote course keeps it.
            Db.Execute(c, @"UPDATE training_courses SET
                                days_done = MAX(days_done, COALESCE((SELECT o.days_done FROM r.training_courses o WHERE o.started_at = training_courses.started_at), 0)),
                                status = COALESCE((SELECT CASE WHEN o.status <> 'active' THEN o.status END FROM r.training_courses o
                                                   WHERE o.started_at = training_courses.started_at), status)
                            WHERE user_id = 1", tx: tx);
            // Every active course older than the newest active one becomes 'stopped'. With active
            // courses started on the 1st and the 5th, only the 5th stays active.
            Db.Execute(c, @"UPDATE training_courses SET status = 'stopped' WHERE user_id = 1 AND status = 'active'
                              AND started_at < (SELECT MAX(started_at) FROM training_courses WHERE user_id = 1 AND status = 'active')", tx: tx);

            // Mémoire de coaching : une note de l'autre appareil est ajoutée si le même contenu
            // n'y est pas déjà (la date n'entre pas en compte).
            Db.Execute(c, @"INSERT INTO coach_memory(user_id, kind, content, created_at)
                            SELECT 1, kind, content, created_at FROM r.coach_memory k
                            WHERE NOT EXISTS (SELECT 1 FROM coach_memory m WHERE m.kind = k.kind AND m.content = k.content)", tx: tx);

            // Reviews are matched on term and timestamp. A review whose session has no mapping
            // gets a NULL session_id.
            foreach (var g in Db.Query(c, "SELECT session_id, term, mode, correct, chosen, created_at FROM r.glossary_reviews",
                x => (SessionId: Db.Lng(x, "session_id"), Term: Db.Str(x, "term"), Mode: Db.Str(x, "mode"), Correct: Convert.ToInt64(x["correct"]), Chosen: Db.Str(x, "chosen"), CreatedAt: Db.Str(x, "created_at")), tx: tx))
                if (Db.Scalar(c, "SELECT 1 FROM glossary_reviews WHERE term = $t AND created_at = $a", new() { ["$t"] = g.Term, ["$a"] = g.CreatedAt }, tx) is null)
                    Db.Execute(c, "INSERT INTO glossary_reviews(user_id, session_id, term, mode, correct, chosen, created_at) VALUES (1, $s, $t, $m, $c, $ch, $a)",
                        new() { ["$s"] = g.SessionId is { } old && sessionMap.TryGetValue(old, out var newId) ? newId : null, ["$t"] = g.Term, ["$m"] = g.Mode, ["$c"] = g.Correct, ["$ch"] = g.Chosen, ["$a"] = g.CreatedAt }, tx);
            // The remote row wins only with strictly more reviews, e.g. 6 against 4. Equal counts
            // keep the local row, and the -1 lets a term absent locally always pass.
            Db.Execute(c, @"INSERT OR REPLACE INTO glossary_progress(user_id, term, box, reviews, correct, last_reviewed, due_at)
                            SELECT 1, g.term, g.box, g.reviews, g.correct, g.last_reviewed, g.due_at FROM r.glossary_progress g
                            WHERE g.reviews > COALESCE((SELECT m.reviews FROM glossary_progress m WHERE m.user_id = 1 AND m.term = g.term), -1)", tx: tx);
            // Same rule per skill, comparing attempts.
            Db.Execute(c, @"INSERT OR REPLACE INTO player_skills(user_id, skill, rating, attempts, successes, updated_at)
                            SELECT 1, s.skill, s.rating, s.attempts, s.successes, s.updated_at FROM r.player_skills s
                            WHERE s.attempts > COALESCE((SELECT m.attempts FROM player_skills m WHERE m.user_id = 1 AND m.skill = s.skill), -1)", tx: tx);
            // The profile is merged last, inside the same transaction.
            MergeProfile(c, tx);
            tx.Commit();
        }
        finally { Db.Execute(c, "DETACH DATABASE r"); }

        }
        finally { if (deleteAfter) Delete(otherFile); }
    }

    /// <summary>
    /// Ranks run from lowest to highest and are compared by index. An unknown or null rank gives -1
    /// and loses to any listed rank.
    /// </summary>
    private static readonly string[] RankOrder = { "Novice", "Beginner", "Intermediate", "Experienced", "SemiPro", "Pro" };

    // Le réglage le plus avancé l'emporte ; les dates vont au plus ancien (c'est le passé qu'il faut conserver).
    internal static int RankIndex(string rank) => rank is null ? -1 : Array.IndexOf(RankOrder, rank);

    private static void MergeProfile(SqliteConnection c, SqliteTransaction tx)
    {
        var rows = Db.Query(c, @"SELECT 'm' AS src, rank, rank_at, assessed_at, lessons_seen, self_level FROM user_profiles WHERE id = 1
                                 UNION ALL SELECT 'r', rank, rank_at, assessed_at, lessons_seen, self_level FROM r.user_profiles WHERE id = 1",
            x => (Src: Db.Str(x, "src"), Rank: Db.Str(x, "rank"), RankAt: Db.Str(x, "rank_at"), Assessed: Db.Str(x, "assessed_at"), Lessons: Db.Str(x, "lessons_seen"), Level: Db.Str(x, "self_level")), tx: tx);
        // Fewer than two rows means one side has no profile 1, and the local profile is left as
        // is.
        if (rows.Count < 2) return;
        var mine = rows.First(r => r.Src == "m");
        var other = rows.First(r => r.Src == "r");
        // rank and rank_at come from the same row so they stay paired. On an equal index the local
        // rank stays.
        var rank = RankIndex(other.Rank) > RankIndex(mine.Rank) ? other : mine;
        // The earliest date wins, by ordinal text comparison. Nulls are ignored, and two nulls
        // give null.
        var assessed = new[] { mine.Assessed, other.Assessed }.Where(a => a is not null).OrderBy(a => a, StringComparer.Ordinal).FirstOrDefault();
        // This is the union of both comma lists, local order first, with empty items and
        // duplicates dropped: "a,b" and "b,c" give "a,b,c". An empty result is stored as NULL.
        var lessons = string.Join(",", (mine.Lessons ?? "").Split(',').Concat((other.Lessons ?? "").Split(',')).Where(s => s.Length > 0).Distinct());
        // self_level keeps the local value and takes the remote one only when the local one is
        // NULL.
        Db.Execute(c, "UPDATE user_profiles SET rank = $rk, rank_at = $ra, assessed_at = $a, lessons_seen = $l, self_level = COALESCE(self_level, $sl) WHERE id = 1",
            new() { ["$rk"] = rank.Rank, ["$ra"] = rank.RankAt, ["$a"] = assessed, ["$l"] = lessons.Length == 0 ? null : lessons, ["$sl"] = other.Level }, tx);
    }

    /// <summary>
    /// A new GUID per call gives every export and unpack its own file.
    /// </summary>
    private static string TempFile() => Path.Combine(Path.GetTempPath(), $"pa-sync-{Guid.NewGuid():N}.db");

    /// <summary>La copie reçue peut venir d'ailleurs : on la vérifie, et on n'accepte pas un schéma plus récent que l'application.</summary>
    private static string Unpack(byte[] data)
    {
        var file = TempFile();
        try
        {
            using (var raw = new MemoryStream(data))
            using (var gz = new GZipStream(raw, CompressionMode.Decompress))
            using (var fs = File.Create(file))
                gz.CopyTo(fs);

            using (var check = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString()))
            {
                check.Open();
                // The copy is rejected unless the check returns exactly "ok".
                if (Convert.ToString(Db.Scalar(check, "PRAGMA integrity_check")) != "ok")
                    throw new InvalidDataException("Copie de progression endommagée.");
                // A copy without a schema_migrations table raises SqliteException and is reported
                // below as unreadable.
                var cloudVersion = Convert.ToInt32(Db.Scalar(check, "SELECT COALESCE(MAX(version), 0) FROM schema_migrations"));
                // Le numéro maximal des migrations est la version de schéma que cette version sait lire.
                var supported = Migrations.All.Max(m => m.Version);
                if (cloudVersion > supported)
                    throw new InvalidDataException("Copie de progression créée par une version plus récente : mettez l'application à jour.");
            }
            new MelnoVelDatabase(file).Migrate();   // schéma plus ancien : on le met au niveau de cette version
            // Des connexions poolées peuvent tenir le fichier (sous Windows il ne se supprimerait pas).
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            return file;
        }
        catch (Exception ex) when (ex is SqliteException or IOException && ex is not InvalidDataException)
        {
            // base endommagée ou fichier illisible.
            Delete(file);
            // Only SQLite and IO failures are wrapped here. A corrupt gzip stream throws
            // InvalidDataException itself and, like the version check, leaves through the next
            // catch unchanged. Both paths delete the temp file.
            throw new InvalidDataException("Copie de progression illisible.", ex);
        }
        catch { Delete(file); throw; }
    }

    private static void Delete(string path)
    {
        // Les connexions poolées gardent le fichier ouvert : on les ferme avant de supprimer
        // (sinon Windows refuse et la synchronisation suivante échoue avec « Accès refusé »).
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // SQLite may leave -wal and -shm files beside the database, so they are removed too.
        // IOException is ignored so cleanup never replaces an error already propagating, at the
        // cost of a leftover temp file.
        foreach (var f in new[] { path, path + "-wal", path + "-shm" })
            try { if (File.Exists(f)) File.Delete(f); } catch (IOException) { }
    }
}
