/*
 * Stores mental-game records (daily check-ins, play sessions and tilt-profile answers) as JSON
 * rows in one mental_entries table, tagged by a kind string and the fixed user id. Add and Update
 * write the JSON, with enums as names. Entries reads rows back newest first, and the typed methods
 * filter by kind and convert each row through MentalEntry. Each call opens and disposes its own
 * connection. SaveCheckIn overwrites the check-in created on today's local date, if it finds one,
 * and otherwise inserts a new one.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using MelnoVel.Core.Data;

namespace MelnoVel.Core.Mental;

public sealed class MentalRepository
{
    private MelnoVelDatabase _db;
    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };
    /// <summary>
    /// Malformed or mismatched JSON comes back as null instead of a JsonException, so callers can
    /// skip unreadable rows.
    /// </summary>
    internal static T? Read<T>(string json) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(json, Json); }
        catch (JsonException) { return null; }
    }
    private const long User = 1;
    public MentalRepository(MelnoVelDatabase db) => _db = db;

    /// <summary>
    /// created_at and updated_at get the same timestamp, so a row that was never updated has equal
    /// values.
    /// </summary>
    private long Add(string kind, object data)
    {
        using var conn = _db.Open();
        var now = Db.Now();
        return Db.Insert(conn, "INSERT INTO mental_entries(user_id, kind, created_at, updated_at, data_json) VALUES ($u, $k, $t, $t, $d)",
            new Dictionary<string, object?> { ["$u"] = User, ["$k"] = kind, ["$t"] = now, ["$d"] = JsonSerializer.Serialize(data, data.GetType(), Json) });
    }

    private void Update(long id, object data)
    {
        using var conn = _db.Open();
        Db.Execute(conn, "UPDATE mental_entries SET data_json = $d, updated_at = $t WHERE id = $id", new Dictionary<string, object?>
        {
            ["$d"] = JsonSerializer.Serialize(data, data.GetType(), Json), ["$t"] = Db.Now(), ["$id"] = id
        });
    }

    public List<MentalEntry> Entries(string? kind = null, int limit = 500)
    {
        using var conn = _db.Open();
        // With a null kind, the filter is left out; $k is still bound but unused. The id tiebreak
        // orders rows with the same timestamp newest-inserted first.
        return Db.Query(conn, "SELECT id, kind, created_at, updated_at, data_json FROM mental_entries WHERE user_id = $u" + (kind is null ? "" : " AND kind = $k") + " ORDER BY created_at DESC, id DESC LIMIT $n",
            r => new MentalEntry(r.GetInt64(0), r.GetString(1), DateTimeOffset.Parse(r.GetString(2)), DateTimeOffset.Parse(r.GetString(3)), r.GetString(4)),
            new Dictionary<string, object?> { ["$u"] = User, ["$k"] = kind, ["$n"] = limit });
    }

    public void Delete(long id)
    {
        using var conn = _db.Open();
        Db.Execute(conn, "DELETE FROM mental_entries WHERE id = $id", new Dictionary<string, object?> { ["$id"] = id });
    }

    public void SaveCheckIn(CheckIn checkIn)
    {
        var today = TodayCheckInEntry();
        if (today is not null) Update(today.Id, checkIn);
        else Add("checkin", checkIn);
    }

    /// <summary>
    /// Only the five newest check-ins are scanned. Their local date is compared with
    /// DateTime.Today.
    /// </summary>
    private MentalEntry? TodayCheckInEntry() => Entries("checkin", 5).FirstOrDefault(e => e.CreatedAt.LocalDateTime.Date == DateTime.Today);
    public CheckIn? TodayCheckIn() => TodayCheckInEntry()?.AsCheckIn();
    public List<(DateTimeOffset At, CheckIn Value)> CheckIns(int limit = 60) =>
        Entries("checkin", limit).Select(e => (e.CreatedAt, Value: e.AsCheckIn())).Where(x => x.Value is not null).Select(x => (x.CreatedAt, x.Value!)).ToList();

    public long StartSession(MentalSession session)
    {
        // Whatever the caller passed, the stored session starts now and is open.
        return Add("session", session with { StartedAt = DateTimeOffset.Now, EndedAt = null });
    }
    public (long Id, MentalSession Session)? OpenSession()
    {
        // Rows that fail to parse give a null session and never match. When no row matches,
        // FirstOrDefault yields the default tuple, which has a null session, so the next line
        // returns null.
        var open = Entries("session", 20).Select(x => (x.Id, session: x.AsSession())).FirstOrDefault(x => x.session is { Closed: false });
        return open.session is null ? null : (open.Id, open.session);
    }
    /// <summary>
    /// An EndedAt already set is kept; otherwise the session is stamped as ending now.
    /// </summary>
    public void CloseSession(long id, MentalSession session) => Update(id, session with { EndedAt = session.EndedAt ?? DateTimeOffset.Now });
    public List<(long Id, MentalSession Session)> Sessions(int limit = 100) =>
        Entries("session", limit).Select(e => (e.Id, Session: e.AsSession())).Where(x => x.Session is not null).Select(x => (x.Id, x.Session!)).ToList();

    public void SaveTiltAnswers(TiltAnswers answers) => Add("tilt_profile", answers);
    public (DateTimeOffset At, TiltAnswers Value)? LatestTiltAnswers()
    {
        // Only the newest row is read, so if it is unreadable the result is null, even when older
        // rows exist.
        var entry = Entries("tilt_profile", 1).FirstOrDefault();
        var answers = entry?.AsTiltAnswers();
        return answers is null ? null : (entry!.CreatedAt, answers);
    }
}
