/*
 * Stores one summary row per range drill in range_drills and reads the rows back newest first. It
 * also derives the best score per spot from those rows.
 */
using Microsoft.Data.Sqlite;
using MelnoVel.Core.Data;

namespace MelnoVel.Core.Ranges;

// Persistance des exercices de ranges (table range_drills).
public sealed class RangeRepository
{
    private readonly MelnoVelDatabase _db;
    /// <summary>
    /// Every row is written and read under user id 1.
    /// </summary>
    private const long User = 1;

    public RangeRepository(MelnoVelDatabase db) => _db = db;

    /// <summary>
    /// Only the counts of missing and extra entries are stored, not the lists. INSERT OR IGNORE
    /// silently skips the row on a constraint conflict.
    /// </summary>
    public void Save(string spot, RangeComparison c)
    {
        using var conn = _db.Open();
        Db.Execute(conn,
            @"INSERT OR IGNORE INTO range_drills(user_id, spot, created_at, score, missing, extra)
              VALUES ($u, $s, $t, $sc, $m, $e)",
            new() { ["$u"] = User, ["$s"] = spot, ["$t"] = Db.Now(), ["$sc"] = c.Score,
                    ["$m"] = c.Missing.Count, ["$e"] = c.Extra.Count });
    }

    /// <summary>
    /// Best calls this with the default limit, so it only sees the 500 most recent drills.
    /// </summary>
    public List<RangeDrill> Drills(string? spot = null, int limit = 500)
    {
        using var conn = _db.Open();
        // The spot filter is added only for a non-null spot. Sorting by created_at and then id
        // gives a stable newest-first order.
        return Db.Query(conn,
            "SELECT id, spot, created_at, score, missing, extra FROM range_drills WHERE user_id = $u"
            + (spot == null ? "" : " AND spot = $s") + " ORDER BY created_at DESC, id DESC LIMIT $n",
            r => new RangeDrill(r.GetInt64(0), r.GetString(1),
                DateTimeOffset.Parse(r.GetString(2)), r.GetInt32(3), r.GetInt32(4), r.GetInt32(5)),
            new() { ["$u"] = User, ["$s"] = spot, ["$n"] = limit });
    }

    // Record (meilleur score) par spot.
    public Dictionary<string, int> Best() =>
        Drills().GroupBy(d => d.Spot).ToDictionary(g => g.Key, g => g.Max(d => d.Score));
}
