/*
 * Stores and reads poker-tracking data in SQLite: platforms and their per-feature, per-context
 * permission grid, then sessions, tables, hands, and each hand's players, actions, card
 * observations and free-form observations. It also covers player statistics with versioned
 * profiles, solver analyses and installed model versions. Rows hang off each other in the chain
 * platform → session → table → hand, so a hand must be created under an existing table, and a
 * player must come from GetOrCreatePlayer before AddHandPlayer or AddAction can reference it. Most
 * methods open their own connection through the shared database object and dispose it on return.
 * Writes that touch several tables run inside a single transaction, and reads map rows into record
 * types.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using MelnoVel.Core.Contracts;
using MelnoVel.Core.Models;
using MelnoVel.Core.Permissions;

namespace MelnoVel.Core.Data;

public sealed class PokerRepository
{
    /// <summary>
    /// Subquery text listing the ids of every hand whose table belongs to session $s. It is pasted
    /// inside IN (...), so any statement that uses it must bind $s.
    /// </summary>
    private const string SessionHandCte =
        "SELECT h.id FROM hands h JOIN poker_tables t ON h.table_id = t.id WHERE t.session_id = $s";

    /// <summary>
    /// Supplies a fresh connection through Open() on every call. The repository holds no open
    /// connection between calls.
    /// </summary>
    private readonly MelnoVelDatabase _db;

    public PokerRepository(MelnoVelDatabase db) { _db = db; }

    public MelnoVelDatabase Database => _db;

    // ---------------------------------------------------------------- plataformas

    public List<PlatformRow> ListPlatforms()
    {
        using var c = _db.Open();
        // The enabled flag is stored as an integer, and any nonzero value reads as true.
        return Db.Query(c, "SELECT id, name, enabled FROM platforms ORDER BY id",
            r => new PlatformRow(r.GetInt64(0), r.GetString(1), r.GetInt64(2) != 0));
    }

    /// <summary>Cria a plataforma com todas as features desativadas em todos os contextos.</summary>
    public long AddPlatform(string name)
    {
        using var c = _db.Open();
        // The platform row and its whole permission grid are committed together. If any insert
        // throws before Commit, disposing the uncommitted transaction rolls everything back.
        using var tx = c.BeginTransaction();
        // The name is trimmed, and a new platform always starts disabled (enabled = 0).
        var id = Db.Insert(c, "INSERT INTO platforms(name, enabled) VALUES ($n, 0)",
            new Dictionary<string, object?> { ["$n"] = name.Trim() }, tx);
        // Writes one denied row for each feature and each context. With F features and C contexts
        // that is F×C rows, so every cell of the grid exists before UpsertPermission changes it.
        foreach (var feature in Features.All)
        {
            foreach (UsageContext ctx in Enum.GetValues<UsageContext>())
            {
                Db.Execute(c,
                    "INSERT INTO feature_permissions(platform_id, feature_code, context, allowed) VALUES ($p, $f, $c, 0)",
                    new Dictionary<string, object?> { ["$p"] = id, ["$f"] = feature, ["$c"] = ContextCodes.ToCode(ctx) }, tx);
            }
        }
        tx.Commit();
        return id;
    }

    public void SetPlatformEnabled(long id, bool enabled)
    {
        using var c = _db.Open();
        // No existence check is made, so an unknown id updates zero rows silently.
        Db.Execute(c, "UPDATE platforms SET enabled = $e WHERE id = $id",
            new() { ["$e"] = enabled ? 1 : 0, ["$id"] = id });
    }

    // ---------------------------------------------------------------- permissões

    public PermissionRow? GetPermission(long platformId, string feature, UsageContext context)
    {
        using var c = _db.Open();
        // The ON CONFLICT target used by UpsertPermission requires (platform_id, feature_code,
        // context) to be unique. That means at most one row matches here, and null means the cell
        // was never created.
        return Db.Query(c,
            "SELECT * FROM feature_permissions WHERE platform_id=$p AND feature_code=$f AND context=$c",
            MapPermission,
            new() { ["$p"] = platformId, ["$f"] = feature, ["$c"] = ContextCodes.ToCode(context) })
            .FirstOrDefault();
    }

    public List<PermissionRow> ListPermissions(long platformId)
    {
        using var c = _db.Open();
        // Sorting uses the stored context codes and feature codes as strings, not enum order.
        return Db.Query(c,
            "SELECT * FROM feature_permissions WHERE platform_id=$p ORDER BY context, feature_code",
            MapPermission, new() { ["$p"] = platformId });
    }

    /// <summary>
    /// Atualiza (ou cria) a permissão de uma feature num contexto.
    /// Ao registrar <c>allowed=1</c>, carimba <c>verified_at</c>.
    /// </summary>
    public void UpsertPermission(long platformId, string feature, UsageContext context,
        bool allowed, string? sourceUrl)
    {
        using var c = _db.Open();
        // On conflict, all three mutable columns are overwritten. Revoking (allowed=false) clears
        // verified_at, and a null or blank sourceUrl erases any earlier URL instead of keeping it.
        // Granting stamps verified_at with the current time.
        Db.Execute(c,
            @"INSERT INTO feature_permissions(platform_id, feature_code, context, allowed, verified_at, source_url)
VALUES ($p, $f, $c, $a, $v, $s)
ON CONFLICT(platform_id, feature_code, context)
DO UPDATE SET allowed = excluded.allowed, verified_at = excluded.verified_at, source_url = excluded.source_url",
            new()
            {
                ["$p"] = platformId, ["$f"] = feature, ["$c"] = ContextCodes.ToCode(context),
                ["$a"] = allowed ? 1 : 0,
                ["$v"] = allowed ? Db.Now() : null,
                ["$s"] = string.IsNullOrWhiteSpace(sourceUrl) ? null : sourceUrl.Trim(),
            });
    }

    /// <summary>
    /// Columns are read by name, so this mapper works with SELECT * regardless of column order. The
    /// context code is parsed back into the enum, and the nullable text columns go through Db.Str.
    /// </summary>
    private static PermissionRow MapPermission(SqliteDataReader r) => new(
        r.GetInt64(r.GetOrdinal("id")), r.GetInt64(r.GetOrdinal("platform_id")),
        r.GetString(r.GetOrdinal("feature_code")),
        ContextCodes.Parse(r.GetString(r.GetOrdinal("context"))),
        r.GetInt64(r.GetOrdinal("allowed")) != 0,
        Db.Str(r, "verified_at"), Db.Str(r, "source_url"));

    // ---------------------------------------------------------------- sessões

    public long StartSession(long platformId)
    {
        using var c = _db.Open();
        // ended_at stays null here; it is set later by EndSession.
        return Db.Insert(c, "INSERT INTO sessions(platform_id, started_at) VALUES ($p, $t)",
            new() { ["$p"] = platformId, ["$t"] = Db.Now() });
    }

    public void EndSession(long sessionId)
    {
        using var c = _db.Open();
        // The ended_at IS NULL guard makes repeat calls harmless: a second call keeps the first
        // end time.
        Db.Execute(c, "UPDATE sessions SET ended_at = $t WHERE id = $id AND ended_at IS NULL",
            new() { ["$t"] = Db.Now(), ["$id"] = sessionId });
    }

    public List<SessionRow> ListSessions(int limit = 100)
    {
        using var c = _db.Open();
        // Correlated subqueries count the session's tables and the hands under those tables.
        // Sessions come back newest first, capped at $l. Ordinals 0–5 follow the select list as
        // written.
        return Db.Query(c, @"SELECT s.id, s.platform_id, s.started_at, s.ended_at,
       (SELECT COUNT(*) FROM poker_tables t WHERE t.session_id = s.id) AS tables,
       (SELECT COUNT(*) FROM hands h JOIN poker_tables t ON h.table_id = t.id WHERE t.session_id = s.id) AS hands
FROM sessions s ORDER BY s.id DESC LIMIT $l",
            r => new SessionRow(r.GetInt64(0), r.GetInt64(1), r.GetString(2), Db.Str(r, "ended_at"),
                r.GetInt32(4), r.GetInt32(5)),
            new() { ["$l"] = limit });
    }

    public long AddTable(long sessionId, string? reference, string name)
    {
        using var c = _db.Open();
        // reference may be null; only name is always stored.
        return Db.Insert(c,
            "INSERT INTO poker_tables(session_id, table_reference, table_name, detected_at) VALUES ($s, $r, $n, $t)",
            new() { ["$s"] = sessionId, ["$r"] = reference, ["$n"] = name, ["$t"] = Db.Now() });
    }

    public void DeleteSession(long sessionId)
    {
        using var c = _db.Open();
        // Order matters here. Child rows are removed while the hands still exist, because
        // SessionHandCte finds hand ids by joining hands to tables. Deleting hands first would
        // make that subquery empty and leave orphaned actions, players and observations.
        using var tx = c.BeginTransaction();
        // A single parameter dictionary serves every statement, since each one binds only $s.
        var p = new Dictionary<string, object?> { ["$s"] = sessionId };
        // The table names come from this fixed array, so interpolating them into the SQL adds no
        // outside text.
        foreach (var table in new[] { "actions", "hand_players", "card_observations", "observations" })
        {
            Db.Execute(c, $"DELETE FROM {table} WHERE hand_id IN ({SessionHandCte})", p, tx);
        }
        // Solver analyses are kept but detached, with hand_id set to null, rather than deleted
        // along with the session.
        Db.Execute(c, $@"UPDATE solver_analyses SET hand_id = NULL WHERE hand_id IN ({SessionHandCte})", p, tx);
        Db.Execute(c, "DELETE FROM hands WHERE table_id IN (SELECT id FROM poker_tables WHERE session_id = $s)", p, tx);
        Db.Execute(c, "DELETE FROM poker_tables WHERE session_id = $s", p, tx);
        Db.Execute(c, "DELETE FROM sessions WHERE id = $s", p, tx);
        tx.Commit();
    }

    // ---------------------------------------------------------------- jogadores

    public long GetOrCreatePlayer(long platformId, string localIdentifier, string? nickname)
    {
        // An upsert followed by a lookup by natural key is used because, when the row already
        // exists, the insert path does not return the existing id.
        using var c = _db.Open();
        var now = Db.Now();
        // first_seen is written only on the first insert. Later calls refresh last_seen, and a
        // null nickname keeps the stored one through COALESCE.
        Db.Execute(c,
            @"INSERT INTO players(platform_id, local_identifier, nickname, first_seen, last_seen) VALUES ($p, $l, $n, $t, $t)
ON CONFLICT(platform_id, local_identifier) DO UPDATE SET last_seen = $t, nickname = COALESCE($n, nickname)",
            new() { ["$p"] = platformId, ["$l"] = localIdentifier, ["$n"] = nickname, ["$t"] = now });
        return Convert.ToInt64(Db.Scalar(c,
            "SELECT id FROM players WHERE platform_id=$p AND local_identifier=$l",
            new() { ["$p"] = platformId, ["$l"] = localIdentifier })!);
    }

    public List<PlayerRow> ListPlayers(long? platformId = null, string? search = null)
    {
        using var c = _db.Open();
        // A null platformId or a blank search disables that filter. The search text is wrapped as
        // %text% and matched against both nickname and local_identifier. hands counts distinct
        // hands for the player, and the results sort by that count descending, then by nickname.
        return Db.Query(c, @"SELECT p.*, (SELECT COUNT(DISTINCT hp.hand_id) FROM hand_players hp WHERE hp.player_id = p.id) AS hands
FROM players p
WHERE ($pf IS NULL OR p.platform_id = $pf) AND ($q IS NULL OR p.nickname LIKE $q OR p.local_identifier LIKE $q)
ORDER BY hands DESC, p.nickname",
            r => new PlayerRow(r.GetInt64(0), r.GetInt64(1), r.GetString(2), Db.Str(r, "nickname"),
                Db.Str(r, "first_seen"), Db.Str(r, "last_seen"), Convert.ToInt32(r["hands"])),
            new() { ["$pf"] = platformId, ["$q"] = string.IsNullOrWhiteSpace(search) ? null : $"%{search}%" });
    }

    /// <summary>
    /// Loads the full unfiltered player list and searches it in memory, so the cost grows with the
    /// total number of players.
    /// </summary>
    public PlayerRow? GetPlayer(long id) => ListPlayers().FirstOrDefault(p => p.Id == id);

    public void DeletePlayer(long playerId)
    {
        using var c = _db.Open();
        // Removes every row that references the player, then the player row, all in one
        // transaction. The hands themselves remain.
        using var tx = c.BeginTransaction();
        var p = new Dictionary<string, object?> { ["$p"] = playerId };
        foreach (var table in new[] { "actions", "hand_players", "player_statistics", "player_profiles" })
        {
            Db.Execute(c, $"DELETE FROM {table} WHERE player_id = $p", p, tx);
        }
        Db.Execute(c, "DELETE FROM card_observations WHERE player_id = $p", p, tx);
        Db.Execute(c, "DELETE FROM players WHERE id = $p", p, tx);
        tx.Commit();
    }

    // ---------------------------------------------------------------- mãos

    public long CreateHand(long tableId, string? reference, DateTimeOffset startedAt)
    {
        using var c = _db.Open();
        // Every new hand starts at PREFLOP with confidence 1.0. startedAt is stored as an ISO 8601
        // round-trip ("o") string.
        return Db.Insert(c,
            "INSERT INTO hands(table_id, hand_reference, started_at, street, data_confidence) VALUES ($t, $r, $s, 'PREFLOP', 1.0)",
            new() { ["$t"] = tableId, ["$r"] = reference, ["$s"] = startedAt.ToString("o") });
    }

    public void UpdateHand(long handId, Street street, double? pot, double confidence, DateTimeOffset? endedAt = null)
    {
        using var c = _db.Open();
        // street is always overwritten, while a null pot or endedAt keeps the stored value.
        // Confidence can only fall: with 0.9 stored, passing 0.95 keeps 0.9, and passing 0.7
        // stores 0.7. A null stored value counts as 1.0.
        Db.Execute(c,
            @"UPDATE hands SET street = $st, pot_amount = COALESCE($pot, pot_amount),
       data_confidence = MIN(COALESCE(data_confidence, 1.0), $cf), ended_at = COALESCE($e, ended_at)
WHERE id = $id",
            new()
            {
                ["$st"] = street.ToCode(), ["$pot"] = pot, ["$cf"] = confidence,
                ["$e"] = endedAt?.ToString("o"), ["$id"] = handId
            });
    }

    public void AddHandPlayer(long handId, long playerId, int seat, string? position, double? startingStack)
    {
        using var c = _db.Open();
        // Seat, position and starting stack are stored exactly as given. Position and stack may be
        // null.
        Db.Execute(c,
            "INSERT INTO hand_players(hand_id, player_id, seat, position, starting_stack) VALUES ($h, $p, $s, $pos, $st)",
            new() { ["$h"] = handId, ["$p"] = playerId, ["$s"] = seat, ["$pos"] = position, ["$st"] = startingStack });
    }

    public void AddAction(long handId, long playerId, Street street, string actionType, double? amount, int sequence, double confidence = 1.0)
    {
        using var c = _db.Open();
        // sequence_number is what GetHand sorts actions by. observed_at is the time of this write,
        // not the time of the event.
        Db.Execute(c,
            @"INSERT INTO actions(hand_id, player_id, street, action_type, amount, sequence_number, observed_at, confidence)
VALUES ($h, $p, $st, $a, $am, $seq, $t, $c)",
            new()
            {
                ["$h"] = handId, ["$p"] = playerId, ["$st"] = street.ToCode(), ["$a"] = actionType,
                ["$am"] = amount, ["$seq"] = sequence, ["$t"] = Db.Now(), ["$c"] = confidence
            });
    }

    public void AddCardObservation(long handId, long? playerId, Card card, CardZone zone, double confidence = 1.0)
    {
        using var c = _db.Open();
        // The zone is stored as its uppercase enum name. GetHand parses it case-insensitively, so
        // the value round-trips. A null playerId marks a card not tied to a player.
        Db.Execute(c,
            "INSERT INTO card_observations(hand_id, player_id, card_code, card_zone, confidence) VALUES ($h, $p, $c, $z, $cf)",
            new()
            {
                ["$h"] = handId, ["$p"] = playerId, ["$c"] = card.ToString(),
                ["$z"] = zone.ToString().ToUpperInvariant(), ["$cf"] = confidence,
            });
    }

    public void AddObservation(long handId, string type, string value, double confidence)
    {
        using var c = _db.Open();
        // created_at is the time this row is written.
        Db.Execute(c,
            "INSERT INTO observations(hand_id, observation_type, observed_value, confidence, created_at) VALUES ($h, $t, $v, $c, $d)",
            new() { ["$h"] = handId, ["$t"] = type, ["$v"] = value, ["$c"] = confidence, ["$d"] = Db.Now() });
    }

    public List<HandRow> ListHands(int limit = 200, long? playerId = null)
    {
        using var c = _db.Open();
        // The join through sessions supplies platform_id, which MapHand requires. A null playerId
        // lists all hands; otherwise only hands the player sat in are listed. Results are newest
        // first by id, capped at $l.
        return Db.Query(c, @"SELECT h.*, s.platform_id FROM hands h
JOIN poker_tables t ON h.table_id = t.id JOIN sessions s ON t.session_id = s.id
WHERE ($p IS NULL OR h.id IN (SELECT hand_id FROM hand_players WHERE player_id = $p))
ORDER BY h.id DESC LIMIT $l",
            MapHand, new() { ["$l"] = limit, ["$p"] = playerId });
    }

    /// <summary>Detalhe de uma mão, com jogadores, ações e cartas reconhecidas.</summary>
    public HandDetail? GetHand(long handId)
    {
        using var c = _db.Open();
        // The inner joins mean a hand whose table or session row is gone is treated as not found,
        // just like an unknown id.
        var hand = Db.Query(c, @"SELECT h.*, s.platform_id FROM hands h
JOIN poker_tables t ON h.table_id = t.id JOIN sessions s ON t.session_id = s.id WHERE h.id = $id",
            MapHand, new() { ["$id"] = handId }).FirstOrDefault();
        if (hand is null) return null;

        // The three detail queries share this dictionary and the connection that is already open.
        var p = new Dictionary<string, object?> { ["$h"] = handId };
        // Players are ordered by seat. A stored seat is narrowed from long to int, and a null seat
        // stays null.
        var players = Db.Query(c, @"SELECT hp.player_id, pl.nickname, hp.seat, hp.position, hp.starting_stack
FROM hand_players hp JOIN players pl ON pl.id = hp.player_id WHERE hp.hand_id = $h ORDER BY hp.seat",
            r => new HandPlayerRow(r.GetInt64(0), Db.Str(r, "nickname"),
                Db.Lng(r, "seat") is { } s ? (int)s : null, Db.Str(r, "position"), Db.Dbl(r, "starting_stack")), p);

        // Actions are replayed in the order of the sequence numbers recorded by AddAction.
        var actions = Db.Query(c, "SELECT * FROM actions WHERE hand_id = $h ORDER BY sequence_number", r =>
            new ActionRow(r.GetInt64(r.GetOrdinal("player_id")), r.GetString(r.GetOrdinal("street")),
                r.GetString(r.GetOrdinal("action_type")), Db.Dbl(r, "amount"),
                Convert.ToInt32(r["sequence_number"]), Db.Dbl(r, "confidence")), p);

        // Ordering by id returns cards in insertion order. A null confidence is read as 0.
        var cards = Db.Query(c, "SELECT * FROM card_observations WHERE hand_id = $h ORDER BY id", r =>
            new CardObservationRow(Db.Lng(r, "player_id"), r.GetString(r.GetOrdinal("card_code")),
                Enum.Parse<CardZone>(r.GetString(r.GetOrdinal("card_zone")), true), Db.Dbl(r, "confidence") ?? 0), p);

        return new HandDetail(hand, players, actions, cards);
    }

    /// <summary>Todas as mãos em que o jogador participou, com detalhes completos.</summary>
    public List<HandDetail> GetHandsForPlayer(long playerId, int limit = 5000)
        => ListHands(limit, playerId).Select(h => h.Id).Select(GetHand).Where(h => h is not null).Select(h => h!).ToList();

    /// <summary>
    /// Columns are read by name. platform_id only exists when the query joins sessions, as
    /// ListHands and GetHand do.
    /// </summary>
    private static HandRow MapHand(SqliteDataReader r) => new(
        r.GetInt64(r.GetOrdinal("id")), r.GetInt64(r.GetOrdinal("table_id")),
        Db.Str(r, "hand_reference"), Db.Str(r, "started_at"), Db.Str(r, "ended_at"),
        Db.Str(r, "street"), Db.Dbl(r, "pot_amount"), Db.Dbl(r, "data_confidence"),
        r.GetInt64(r.GetOrdinal("platform_id")));

    // ---------------------------------------------------------------- estatísticas e perfil

    public void SaveStatistics(PlayerStatistics stats)
    {
        // Upserts the current statistics and appends a new profile version in one transaction, so
        // the two tables cannot diverge on failure.
        using var c = _db.Open();
        using var tx = c.BeginTransaction();
        // Returns the named stat's Value, or null when the key is absent, so missing stats become
        // NULL columns.
        double? V(string k) => stats.Stats.TryGetValue(k, out var s) ? s.Value : null;
        // The whole object is serialized once and stored both as the current stats_json and as the
        // new profile_json.
        var json = JsonSerializer.Serialize(stats);
        Db.Execute(c,
            @"INSERT INTO player_statistics(player_id, sample_size, vpip, pfr, three_bet, aggression_factor, wtsd,
                              fold_to_three_bet, fold_to_cbet, stats_json, updated_at)
VALUES ($p, $n, $vpip, $pfr, $tb, $af, $wtsd, $f3b, $fcb, $j, $t)
ON CONFLICT(player_id) DO UPDATE SET sample_size=excluded.sample_size, vpip=excluded.vpip, pfr=excluded.pfr,
    three_bet=excluded.three_bet, aggression_factor=excluded.aggression_factor, wtsd=excluded.wtsd,
    fold_to_three_bet=excluded.fold_to_three_bet, fold_to_cbet=excluded.fold_to_cbet,
    stats_json=excluded.stats_json, updated_at=excluded.updated_at",
            new()
            {
                ["$p"] = stats.PlayerId, ["$n"] = stats.Hands,
                ["$vpip"] = V("vpip"), ["$pfr"] = V("pfr"), ["$tb"] = V("three_bet"),
                ["$af"] = V("aggression_factor"), ["$wtsd"] = V("wtsd"),
                ["$f3b"] = V("fold_to_three_bet"), ["$fcb"] = V("fold_to_cbet"),
                ["$j"] = json, ["$t"] = Db.Now()
            }, tx);

        // Versiona o perfil.
        var version = Convert.ToInt32(Db.Scalar(c,
            "SELECT COALESCE(MAX(profile_version), 0) + 1 FROM player_profiles WHERE player_id = $p",
            new() { ["$p"] = stats.PlayerId }, tx));
        // The version is computed inside the same transaction as MAX+1, so a player's first
        // profile gets version 1. Db.Now() is called again here, so updated_at may differ slightly
        // from the statistics row.
        Db.Execute(c,
            "INSERT INTO player_profiles(player_id, profile_version, profile_json, reliability, updated_at) VALUES ($p, $v, $j, $r, $t)",
            new()
            {
                ["$p"] = stats.PlayerId, ["$v"] = version, ["$j"] = json,
                ["$r"] = stats.Reliability, ["$t"] = Db.Now()
            }, tx);
        tx.Commit();
    }

    public PlayerStatistics? GetStatistics(long playerId)
    {
        using var c = _db.Open();
        // Returns null when no row exists. The "as string" cast also yields null if the stored
        // value is not text.
        var json = Db.Scalar(c, "SELECT stats_json FROM player_statistics WHERE player_id = $p",
            new() { ["$p"] = playerId }) as string;
        return json is null ? null : JsonSerializer.Deserialize<PlayerStatistics>(json);
    }

    /// <summary>Histórico de versões do perfil (evolução do jogador).</summary>
    public List<(int Version, double Reliability, string UpdatedAt, PlayerStatistics Profile)> GetProfileHistory(long playerId)
    {
        using var c = _db.Open();
        // Versions come back newest first. A null reliability reads as 0, and each snapshot is
        // deserialized from its stored JSON.
        return Db.Query(c,
            "SELECT profile_version, reliability, updated_at, profile_json FROM player_profiles WHERE player_id = $p ORDER BY profile_version DESC",
            r => (r.GetInt32(0), Db.Dbl(r, "reliability") ?? 0, r.GetString(2),
                  JsonSerializer.Deserialize<PlayerStatistics>(r.GetString(3))!),
            new() { ["$p"] = playerId });
    }

    // ---------------------------------------------------------------- modelos e solver

    public long SaveSolverAnalysis(long? handId, string type, string assumptionsJson, string resultJson, string engineVersion)
    {
        using var c = _db.Open();
        // handId may be null, so an analysis can exist without a hand. DeleteSession also nulls
        // this column rather than deleting the row.
        return Db.Insert(c,
            @"INSERT INTO solver_analyses(hand_id, analysis_type, assumptions_json, result_json, engine_version, created_at)
VALUES ($h, $t, $a, $r, $e, $c)",
            new()
            {
                ["$h"] = handId, ["$t"] = type, ["$a"] = assumptionsJson,
                ["$r"] = resultJson, ["$e"] = engineVersion, ["$c"] = Db.Now()
            });
    }

    public long RegisterModel(string name, string version, string hash)
    {
        using var c = _db.Open();
        // Each call adds a new row; there is no check for an existing name or version.
        return Db.Insert(c,
            "INSERT INTO model_versions(model_name, version, model_hash, installed_at) VALUES ($n, $v, $h, $t)",
            new() { ["$n"] = name, ["$v"] = version, ["$h"] = hash, ["$t"] = Db.Now() });
    }

    public List<ModelVersionRow> ListModels()
    {
        using var c = _db.Open();
        // Ordinals 0–2 assume the table's first columns are id, model_name and version in that
        // order.
        return Db.Query(c, "SELECT * FROM model_versions ORDER BY id DESC",
            r => new ModelVersionRow(r.GetInt64(0), r.GetString(1), r.GetString(2), Db.Str(r, "model_hash"), Db.Str(r, "installed_at")));
    }

    public void DeleteModel(long id)
    {
        using var c = _db.Open();
        // An unknown id deletes nothing and raises no error.
        Db.Execute(c, "DELETE FROM model_versions WHERE id = $id", new() { ["$id"] = id });
    }

    // ---------------------------------------------------------------- resumo

    public (int Platforms, int Sessions, int Players, int Hands, int Actions) Counts()
    {
        using var c = _db.Open();
        // t is interpolated straight into the SQL; the only values passed below are fixed table
        // names. Each count runs as its own query on the one connection.
        int N(string t) => Convert.ToInt32(Db.Scalar(c, $"SELECT COUNT(*) FROM {t}"));
        return (N("platforms"), N("sessions"), N("players"), N("hands"), N("actions"));
    }
}
