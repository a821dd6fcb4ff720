/*
 * Extension methods that run SQL on a SqliteConnection. Execute, Scalar, Insert and Query pass
 * their SQL, named parameters and optional transaction through Build, run the command and then
 * dispose it. The reader helpers turn DBNull into null inside the row-mapping callbacks given to
 * Query.
 */
namespace MelnoVel.Core.Data;

using Microsoft.Data.Sqlite;

/// <summary>Schlanke Dapper-artige Hilfen ueber Microsoft.Data.Sqlite.</summary>
public static class Db
{
    /// <summary>
    /// Local time in round-trip "o" format with its offset, so the text parses back to the same
    /// instant.
    /// </summary>
    public static string Now() => DateTimeOffset.Now.ToString("o");

    public static int Execute(this SqliteConnection c, string sql,
        Dictionary<string, object?>? p = null, SqliteTransaction? tx = null)
    {
        using var cmd = Build(c, sql, p, tx);
        return cmd.ExecuteNonQuery();
    }

    public static object? Scalar(this SqliteConnection c, string sql,
        Dictionary<string, object?>? p = null, SqliteTransaction? tx = null)
    {
        using var cmd = Build(c, sql, p, tx);
        var v = cmd.ExecuteScalar();
        // DBNull becomes null, so a stored NULL and a query with no rows both come back as null.
        return v is DBNull ? null : v;
    }

    public static long Insert(this SqliteConnection c, string sql,
        Dictionary<string, object?>? p = null, SqliteTransaction? tx = null)
    {
        // The appended SELECT gives the rowid of the row this connection just inserted.
        using var cmd = Build(c, sql + "; SELECT last_insert_rowid();", p, tx);
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    public static List<T> Query<T>(this SqliteConnection c, string sql,
        Func<SqliteDataReader, T> map, Dictionary<string, object?>? p = null,
        SqliteTransaction? tx = null)
    {
        using var cmd = Build(c, sql, p, tx);
        using var r = cmd.ExecuteReader();
        var list = new List<T>();
        while (r.Read()) list.Add(map(r));
        return list;
    }

    public static string? Str(this SqliteDataReader r, string col)
        => r[col] is DBNull ? null : r[col]?.ToString();

    /// <summary>
    /// Convert throws if the stored value is not numeric.
    /// </summary>
    public static double? Dbl(this SqliteDataReader r, string col)
        => r[col] is DBNull ? null : Convert.ToDouble(r[col]);

    public static long? Lng(this SqliteDataReader r, string col)
        => r[col] is DBNull ? null : Convert.ToInt64(r[col]);

    private static SqliteCommand Build(SqliteConnection c, string sql,
        Dictionary<string, object?>? p, SqliteTransaction? tx)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.Transaction = tx;
        if (p != null)
            foreach (var (k, v) in p)
                cmd.Parameters.AddWithValue(k, v ?? DBNull.Value);
        return cmd;
    }
}
