using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace MelnoVel.Core.Data;

/// <summary>
/// Base locale SQLite au format portable : un fichier unique, fonctionnant sans internet ni fichier de configuration.
/// Toutes les connexions sont ouvertes avec un délai d'attente, des clés étrangères actives et un journal WAL.
/// </summary>
public sealed class MelnoVelDatabase
{
    /// <summary>
    /// Built once in the constructor and shared by every Open call.
    /// </summary>
    private readonly string _connectionString;

    public string FilePath { get; }

    public MelnoVelDatabase(string filePath)
    {
        // Resolved to a full path so a later change of working directory cannot redirect the file.
        FilePath = Path.GetFullPath(filePath);
        // SQLite creates a missing file under ReadWriteCreate but not a missing folder.
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = FilePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
            Pooling = true,
        }.ToString();
    }

    /// <summary>Ouvre une connexion configurée pour un usage concurrent (capture + interface graphique).</summary>
    public SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        // foreign_keys is a per-connection setting that SQLite leaves off by default, so it must
        // be set on every open for the REFERENCES clauses to be enforced. busy_timeout makes a
        // locked write wait up to 5000 ms before failing. WAL lets readers proceed while one
        // writer holds the lock.
        using var pragma = connection.CreateCommand();
        pragma.CommandText = "PRAGMA foreign_keys = ON; PRAGMA journal_mode = WAL; PRAGMA busy_timeout = 5000;";
        pragma.ExecuteNonQuery();
        return connection;
    }

    /// <summary>Version actuelle du schéma appliqué sur le fichier.</summary>
    public int SchemaVersion
    {
        get
        {
            // Creating the bookkeeping table first lets a brand-new file report 0 instead of
            // failing, which means this getter can write to the file.
            using var connection = Open();
            EnsureMigrationTable(connection);
            return Convert.ToInt32(Db.Scalar(connection, "SELECT COALESCE(MAX(version), 0) FROM schema_migrations")!);
        }
    }

    /// <summary>Applique, dans l'ordre, toutes les migrations non encore appliquées. Idempotente.</summary>
    public IReadOnlyList<string> Migrate()
    {
        var applied = new List<string>();
        using var connection = Open();
        EnsureMigrationTable(connection);
        // COALESCE turns an empty table into 0, so every listed migration runs on a fresh file.
        var current = Convert.ToInt32(Db.Scalar(connection, "SELECT COALESCE(MAX(version), 0) FROM schema_migrations")!);

        foreach (var migration in Migrations.All.Where(m => m.Version > current).OrderBy(m => m.Version))
        {
            // The schema change and its schema_migrations row commit together. If a step throws,
            // disposing the uncommitted transaction rolls it back and stops the loop, while
            // earlier steps stay committed.
            using var transaction = connection.BeginTransaction();
            Db.Execute(connection, migration.Sql, tx: transaction);
            Db.Execute(connection,
                "INSERT INTO schema_migrations(version, name, applied_at) VALUES ($v, $n, $t)",
                new Dictionary<string, object?>
                {
                    ["$v"] = migration.Version, ["$n"] = migration.Name, ["$t"] = Db.Now(),
                }, transaction);
            transaction.Commit();
            // Lists only the steps applied by this call. An up-to-date file returns an empty list.
            applied.Add($"v{migration.Version} — {migration.Name}");
        }
        return applied;
    }

    /// <summary>Vérifie l'intégrité du fichier (utilisée après import et en diagnostic).</summary>
    public string IntegrityCheck()
    {
        using var connection = Open();
        // integrity_check yields a first row reading ok when the file is sound. The fallback text
        // covers a NULL result.
        var result = Db.Scalar(connection, "PRAGMA integrity_check")?.ToString() ?? "inconnu";
        using var fk = connection.CreateCommand();
        // foreign_key_check returns one row per offending row and nothing when all references
        // resolve. For example, 3 rows give "ok; 3 violation(s) de clé étrangère".
        fk.CommandText = "PRAGMA foreign_key_check";
        using var reader = fk.ExecuteReader();
        var violations = 0;
        while (reader.Read()) violations++;
        return violations == 0 ? result : $"{result}; {violations} violation(s) de clé étrangère";
    }

    private static void EnsureMigrationTable(SqliteConnection c)
    {
        Db.Execute(c, "CREATE TABLE IF NOT EXISTS schema_migrations (version INTEGER PRIMARY KEY, name TEXT NOT NULL, applied_at TEXT NOT NULL)");
    }
}
