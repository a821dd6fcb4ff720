/*
 * Keeps analyzed hands in a SQLite file with two tables: one row per import batch, and one row per
 * hand keyed by its hand key, holding the analysis as JSON plus the raw text. Each public method
 * opens its own connection with pooling off and disposes it before returning, so calls share no
 * connection state. Save and DeleteImport run inside a transaction, so a batch is written or
 * removed as a whole.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace MelnoVel.Core.Hands;

/// <summary>SQLite-Speicher für importierte Hände.</summary>
public sealed class HandStore
{
    private readonly string _connectionString;

    public HandStore(string filePath)
    {
        // Creates the folder of the database file before the first connection opens it.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
        _connectionString = new SqliteConnectionStringBuilder { DataSource = filePath, Pooling = false }.ToString();
        using var c = Open();
        // IF NOT EXISTS lets the constructor run against an existing database without changing its
        // schema or data.
        Exec(c, """
            CREATE TABLE IF NOT EXISTS hand_imports (id INTEGER PRIMARY KEY, imported_at TEXT NOT NULL, source TEXT NOT NULL, hands INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS imported_hands (
                key TEXT PRIMARY KEY, import_id INTEGER NOT NULL, played_at TEXT NOT NULL, analysis_json TEXT NOT NULL, raw TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS ix_imported_hands_import ON imported_hands(import_id);
            """);
    }

    private SqliteConnection Open()
    {
        var c = new SqliteConnection(_connectionString);
        c.Open();
        return c;
    }

    /// <summary>
    /// Runs one statement that returns no rows, optionally inside a transaction; a null parameter
    /// value is bound as SQL NULL.
    /// </summary>
    private static void Exec(SqliteConnection c, string sql, SqliteTransaction? tx = null, params (string, object?)[] p)
    {
        using var command = c.CreateCommand();
        command.CommandText = sql;
        command.Transaction = tx;
        foreach (var (name, value) in p) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        command.ExecuteNonQuery();
    }

    public bool Contains(string key)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM imported_hands WHERE key = $k";
        cmd.Parameters.AddWithValue("$k", key);
        // ExecuteScalar yields null when no row matches, so any returned value means the key is
        // stored.
        return cmd.ExecuteScalar() is not null;
    }

    public long Save(string source, IReadOnlyList<(AnalyzedHand Hand, string Raw)> hands)
    {
        using var c = Open();
        using var tx = c.BeginTransaction();
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // Both statements run in one command, and the scalar is the rowid of the new batch row,
        // which is its id because id is an INTEGER PRIMARY KEY.
        cmd.CommandText = "INSERT INTO hand_imports(imported_at, source, hands) VALUES ($t, $s, $n); SELECT last_insert_rowid();";
        // Round-trip "o" format, which Imports reads back with DateTimeOffset.Parse.
        cmd.Parameters.AddWithValue("$t", DateTimeOffset.Now.ToString("o"));
        cmd.Parameters.AddWithValue("$s", source);
        cmd.Parameters.AddWithValue("$n", hands.Count);
        var importId = (long)cmd.ExecuteScalar()!;
        foreach (var (h, raw) in hands)
        {
            // INSERT OR IGNORE skips a hand whose key is already stored and leaves it under its
            // earlier import, while the batch row still counts it in hands.
            Exec(c, "INSERT OR IGNORE INTO imported_hands(key, import_id, played_at, analysis_json, raw) VALUES ($k, $i, $p, $j, $r)", tx,
                ("$k", h.Key), ("$i", importId), ("$p", h.PlayedAt.ToString("o")),
                ("$j", JsonSerializer.Serialize(h, Json)), ("$r", raw));
        }
        // Disposing the transaction without this commit rolls back the batch row and all of its
        // hand rows.
        tx.Commit();
        return importId;
    }

    public List<HandImportInfo> Imports()
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT id, imported_at, source, hands FROM hand_imports ORDER BY id DESC";
        using var r = cmd.ExecuteReader();
        var list = new List<HandImportInfo>();
        while (r.Read()) list.Add(new HandImportInfo(r.GetInt64(0), DateTimeOffset.Parse(r.GetString(1)), r.GetString(2), r.GetInt32(3)));
        return list;
    }

    public List<AnalyzedHand> Hands(long? importId = null, int limit = 20000)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // A null importId makes the first condition true, so hands from every import are returned,
        // ordered by the stored played_at text with the newest first.
        cmd.CommandText = "SELECT analysis_json FROM imported_hands WHERE ($i IS NULL OR import_id = $i) ORDER BY played_at DESC LIMIT $l";
        cmd.Parameters.AddWithValue("$i", (object?)importId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$l", limit);
        using var r = cmd.ExecuteReader();
        var list = new List<AnalyzedHand>();
        // A row whose JSON deserializes to null is dropped.
        while (r.Read()) { var h = JsonSerializer.Deserialize<AnalyzedHand>(r.GetString(0), Json); if (h is not null) list.Add(h); }
        return list;
    }

    public List<string> RawTexts(long? importId = null, int limit = 5000)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT raw FROM imported_hands WHERE ($i IS NULL OR import_id = $i) ORDER BY played_at DESC LIMIT $l";
        cmd.Parameters.AddWithValue("$i", (object?)importId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$l", limit);
        using var r = cmd.ExecuteReader();
        var list = new List<string>();
        while (r.Read()) if (!r.IsDBNull(0)) list.Add(r.GetString(0));
        return list;
    }

    public string? Raw(string key)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT raw FROM imported_hands WHERE key = $k";
        cmd.Parameters.AddWithValue("$k", key);
        // Returns null when no hand with this key is stored.
        return cmd.ExecuteScalar() as string;
    }

    public void DeleteImport(long id)
    {
        using var c = Open();
        using var tx = c.BeginTransaction();
        // Removes the batch's hands and then its batch row in one transaction, so neither is left
        // behind without the other.
        Exec(c, "DELETE FROM imported_hands WHERE import_id = $i", tx, ("$i", id));
        Exec(c, "DELETE FROM hand_imports WHERE id = $i", tx, ("$i", id));
        tx.Commit();
    }

    /// <summary>
    /// Enums are written and read as their names, not as numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };
}
