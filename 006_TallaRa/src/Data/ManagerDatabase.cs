/*
 * A local SQLite catalogue of computers, game profiles, per-profile bot settings JSON and
 * key/value settings. The constructor creates the database file and runs Migrate, so every later
 * call finds the tables and columns it expects. Each public method opens its own short-lived
 * connection through Open, runs its commands and disposes it, so the class keeps no state besides
 * the connection string. Saving bot settings first copies the row being replaced into a capped
 * history table. Dates are stored as round-trip strings and parsed back with their kind kept.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using Alrorex.Shared;

namespace TallaRa.Data;

/// <summary>Local catalogue (SQLite) of computers, profiles and settings.</summary>
public sealed class ManagerDatabase
{
    /// <summary>How many superseded save states are retained per profile.</summary>
    public const int SettingsHistoryLimit = 20;

    /// <summary>The SELECT list shared by every profile query, mapped through <see cref="ReadProfile"/>.</summary>
    private const string ProfileColumns =
        "id, name, computer_id, group_name, username, password_protected, secondary_protected, server_name, character_name,\n" +
        "silkroad_dir, division_index, proxy_kind, proxy_host, proxy_port, proxy_user, proxy_password_protected, mode,\n" +
        "relogin_enabled, relogin_base, relogin_max_delay, relogin_attempts, keepalive, updated_utc, is_simulation, exclude_start_all";

    /// <summary>Columns added after the schema first shipped, applied to older databases on open.</summary>
    internal static readonly (string Name, string Definition)[] AddedProfileColumns =
        [("exclude_start_all", "INTEGER NOT NULL DEFAULT 0")];

    /// <summary>
    /// Built once in the constructor and reused by every Open call and by ConnectionString, so all
    /// connections point at the same file with the same options.
    /// </summary>
    private readonly string _connectionString;

    public ManagerDatabase(string path)
    {
        // SQLite can create the database file but not its folder, so the parent directory is
        // created first; CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // ReadWriteCreate creates the file on first run instead of failing, and the shared cache
        // lets connections in this process share one page cache.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWriteCreate, Cache = SqliteCacheMode.Shared }.ToString();
        // The migration runs before the object can be used, so no method needs to check the schema
        // itself.
        Migrate();
    }

    /// <summary>
    /// Lets other code open its own connections to the same file with the same options.
    /// </summary>
    public string ConnectionString => _connectionString;

    private SqliteConnection Open()
    {
        var c = new SqliteConnection(_connectionString);
        c.Open();
        using var pragma = c.CreateCommand();
        pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON;";
        pragma.ExecuteNonQuery();
        return c;
    }

    private void Migrate()
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // Every statement uses IF NOT EXISTS, so Migrate can run on each start. The profiles
        // definition here lacks is_simulation and exclude_start_all. Those are added by the ALTER
        // steps below, so fresh and older databases end up with the same columns. The history
        // index on (profile_id, id) serves the per-profile, newest-first history queries.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS computers (
                id TEXT PRIMARY KEY, name TEXT NOT NULL, kind TEXT NOT NULL, agent_id TEXT UNIQUE,
                secret_protected BLOB, paired_utc TEXT, last_seen_utc TEXT, agent_version TEXT);
            CREATE TABLE IF NOT EXISTS profiles (
                id TEXT PRIMARY KEY, name TEXT NOT NULL UNIQUE, computer_id TEXT, group_name TEXT NOT NULL DEFAULT '',
                username TEXT NOT NULL, password_protected BLOB, secondary_protected BLOB,
                server_name TEXT NOT NULL, character_name TEXT NOT NULL, silkroad_dir TEXT NOT NULL, division_index INTEGER NOT NULL DEFAULT 0,
                proxy_kind TEXT NOT NULL, proxy_host TEXT NOT NULL DEFAULT '', proxy_port INTEGER NOT NULL DEFAULT 0, proxy_user TEXT,
                proxy_password_protected BLOB, mode TEXT NOT NULL, relogin_enabled INTEGER NOT NULL, relogin_base INTEGER NOT NULL,
                relogin_max_delay INTEGER NOT NULL, relogin_attempts INTEGER NOT NULL, keepalive INTEGER NOT NULL,
                updated_utc TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS settings (key TEXT PRIMARY KEY, value TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS bot_settings (profile_id TEXT PRIMARY KEY, json TEXT NOT NULL, updated_utc TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS bot_settings_history (id INTEGER PRIMARY KEY AUTOINCREMENT, profile_id TEXT NOT NULL, json TEXT NOT NULL,
                saved_utc TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS ix_bot_settings_history_profile ON bot_settings_history (profile_id, id);
            """;
        cmd.ExecuteNonQuery();
        // Lightweight additive migration for databases built before simulation profiles existed.
        var haveColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var info = c.CreateCommand())
        {
            info.CommandText = "PRAGMA table_info(profiles)";
            using var r = info.ExecuteReader();
            while (r.Read()) haveColumns.Add(r.GetString(1));
        }
        // NOT NULL DEFAULT 0 fills existing rows, so profiles created before this column existed
        // read back as non-simulation.
        if (!haveColumns.Contains("is_simulation"))
        {
            using var alter = c.CreateCommand();
            alter.CommandText = "ALTER TABLE profiles ADD COLUMN is_simulation INTEGER NOT NULL DEFAULT 0";
            alter.ExecuteNonQuery();
        }
        // The same set is passed on, so columns that already exist are skipped. A new column must
        // be appended to AddedProfileColumns and also to ProfileColumns, ReadProfile and
        // UpsertProfile, with the same ordinal order in each.
        AddMissingProfileColumns(c, haveColumns);

        // Tables of the shared proxy library.
        ProxyLibraryStore.EnsureSchema(c);
    }

    /// <summary>Adds <see cref="AddedProfileColumns"/> columns missing from an existing <c>profiles</c> table.</summary>
    private static void AddMissingProfileColumns(SqliteConnection c, HashSet<string> columns)
    {
        // Runs in array order. Each ALTER adds the column with its default, so existing rows get a
        // valid value without a separate UPDATE.
        foreach (var (name, definition) in AddedProfileColumns)
        {
            if (columns.Contains(name)) continue;
            using var alter = c.CreateCommand();
            // The name and definition are built into the SQL text because SQLite cannot bind
            // parameters in DDL. Both come only from the static array.
            alter.CommandText = $"ALTER TABLE profiles ADD COLUMN {name} {definition}";
            alter.ExecuteNonQuery();
            // Records the column as present, so a repeated entry in the array is skipped instead
            // of failing on a second ALTER.
            columns.Add(name);
        }
    }

    // -- bot settings ----------------------------------------------------------------------------

    public string? GetBotSettingsJson(Guid profileId)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT json FROM bot_settings WHERE profile_id = $id";
        cmd.Parameters.AddWithValue("$id", profileId.ToString());
        // ExecuteScalar yields null when no row matches, so a profile that was never saved returns
        // null rather than throwing.
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>
    /// Saves bot settings. The JSON is sanitised first through <see cref="TaxiRemoval"/>;
    /// if sanitising yields nothing, the JSON is stored as given.
    /// </summary>
    public void SaveBotSettingsJson(Guid profileId, string json)
    {
        // The sanitiser's out value is discarded. A null result means the caller's JSON is kept
        // unchanged.
        json = TaxiRemoval.SanitizeJson(json, out _) ?? json;

        using var c = Open();
        // One transaction covers the read of the old row, the history insert and trim, and the
        // upsert, so either all of them commit or none do.
        using var tx = c.BeginTransaction();
        var id = profileId.ToString();
        // The "O" format is ISO 8601 round-trip text, which GetBotSettingsHistory and ReadDate
        // parse back with RoundtripKind as UTC.
        var now = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);

        // The save actually being replaced goes to history first, while it still exists —
        // there is otherwise no way back from accidentally overwriting a working setup.
        string? previous = null, previousSavedUtc = null;
        using (var sel = c.CreateCommand())
        {
            sel.Transaction = tx;
            sel.CommandText = "SELECT json, updated_utc FROM bot_settings WHERE profile_id = $id";
            sel.Parameters.AddWithValue("$id", id);
            using var r = sel.ExecuteReader();
            if (r.Read()) { previous = r.GetString(0); previousSavedUtc = r.GetString(1); }
        }
        // Nothing is archived on a profile's first save, when there is no previous row. Nothing is
        // archived when the new JSON is identical either, so repeated saves of the same setup do
        // not push real history out of the capped list.
        if (previous is not null && previous != json)
        {
            using var hist = c.CreateCommand();
            hist.Transaction = tx;
            // The insert stores the old JSON with its own original save time, not the archiving
            // time. The delete then keeps only the newest $limit ids for this profile. For
            // example, with 20 rows already kept, the 21st insert removes the row with the lowest
            // id.
            hist.CommandText = """
                INSERT INTO bot_settings_history (profile_id, json, saved_utc) VALUES ($id, $json, $saved);
                DELETE FROM bot_settings_history WHERE profile_id = $id AND id NOT IN
                    (SELECT id FROM bot_settings_history WHERE profile_id = $id ORDER BY id DESC LIMIT $limit);
                """;
            hist.Parameters.AddWithValue("$id", id);
            hist.Parameters.AddWithValue("$json", previous);
            // Falls back to the current time if no previous timestamp was read.
            hist.Parameters.AddWithValue("$saved", previousSavedUtc ?? now);
            hist.Parameters.AddWithValue("$limit", SettingsHistoryLimit);
            hist.ExecuteNonQuery();
        }

        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // The upsert keys on profile_id, so a profile has at most one current settings row, and
        // updated_utc becomes the time of this save.
        cmd.CommandText = """
            INSERT INTO bot_settings (profile_id, json, updated_utc) VALUES ($id, $json, $now)
            ON CONFLICT(profile_id) DO UPDATE SET json = $json, updated_utc = $now
            """;
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$json", json);
        cmd.Parameters.AddWithValue("$now", now);
        cmd.ExecuteNonQuery();
        tx.Commit();
    }

    /// <summary>The retained superseded save states for a profile, newest first.</summary>
    public IReadOnlyList<(long Id, DateTime SavedUtc)> GetBotSettingsHistory(Guid profileId)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // AUTOINCREMENT ids only grow, so ordering by id descending gives newest first even if
        // saved_utc values are not in order.
        cmd.CommandText = "SELECT id, saved_utc FROM bot_settings_history WHERE profile_id = $id ORDER BY id DESC";
        cmd.Parameters.AddWithValue("$id", profileId.ToString());
        using var r = cmd.ExecuteReader();
        // Each saved_utc string is parsed with RoundtripKind, so the value keeps its UTC kind from
        // the stored "O" text.
        var rows = new List<(long, DateTime)>();
        while (r.Read()) rows.Add((r.GetInt64(0), DateTime.Parse(r.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)));
        return rows;
    }

    public string? GetBotSettingsHistoryJson(Guid profileId, long historyId)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // Matching on both ids means a history id belonging to another profile returns null. Rows
        // already trimmed by SaveBotSettingsJson also return null.
        cmd.CommandText = "SELECT json FROM bot_settings_history WHERE profile_id = $id AND id = $hid";
        cmd.Parameters.AddWithValue("$id", profileId.ToString());
        cmd.Parameters.AddWithValue("$hid", historyId);
        return cmd.ExecuteScalar() as string;
    }

    // -- computers -------------------------------------------------------------------------------

    public IReadOnlyList<ComputerRecord> GetComputers()
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // Results are grouped by kind text, then sorted by name within each kind.
        cmd.CommandText = "SELECT id, name, kind, agent_id, secret_protected, paired_utc, last_seen_utc, agent_version FROM computers ORDER BY kind, name";
        using var r = cmd.ExecuteReader();
        var list = new List<ComputerRecord>();
        // Enum.Parse throws if the stored kind text matches no ComputerKind member. Nullable
        // columns map to null, and secrets come back as raw byte arrays.
        while (r.Read())
            list.Add(new ComputerRecord
            {
                Id = Guid.Parse(r.GetString(0)), Name = r.GetString(1),
                Kind = Enum.Parse<ComputerKind>(r.GetString(2)),
                AgentId = r.IsDBNull(3) ? null : r.GetString(3),
                SecretProtected = r.IsDBNull(4) ? null : (byte[])r[4],
                PairedUtc = ReadDate(r, 5), LastSeenUtc = ReadDate(r, 6),
                AgentVersion = r.IsDBNull(7) ? null : r.GetString(7),
            });
        return list;
    }

    public void UpsertComputer(ComputerRecord computer)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // Upsert keyed on id. Because agent_id is UNIQUE, saving a second computer with an agent
        // id already used by another row fails with a constraint error instead of merging them.
        cmd.CommandText = """
            INSERT INTO computers (id, name, kind, agent_id, secret_protected, paired_utc, last_seen_utc, agent_version)
            VALUES ($id, $name, $kind, $agent, $secret, $paired, $seen, $version)
            ON CONFLICT(id) DO UPDATE SET name=$name, kind=$kind, agent_id=$agent, secret_protected=$secret,
                paired_utc=$paired, last_seen_utc=$seen, agent_version=$version;
            """;
        cmd.Parameters.AddWithValue("$id", computer.Id.ToString());
        cmd.Parameters.AddWithValue("$name", computer.Name);
        cmd.Parameters.AddWithValue("$kind", computer.Kind.ToString());
        cmd.Parameters.AddWithValue("$agent", (object?)computer.AgentId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$secret", (object?)computer.SecretProtected ?? DBNull.Value);
        // Date turns a missing timestamp into DBNull, so the column stores NULL rather than an
        // empty string.
        cmd.Parameters.AddWithValue("$paired", Date(computer.PairedUtc));
        cmd.Parameters.AddWithValue("$seen", Date(computer.LastSeenUtc));
        cmd.Parameters.AddWithValue("$version", (object?)computer.AgentVersion ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    public void DeleteComputer(Guid id)
    {
        using var c = Open();
        // References are cleared before the delete and inside the same transaction. Profiles that
        // pointed at the computer survive with no computer, and none is left pointing at a deleted
        // id.
        using var tx = c.BeginTransaction();
        using var clear = c.CreateCommand();
        clear.Transaction = tx;
        clear.CommandText = "UPDATE profiles SET computer_id = NULL WHERE computer_id = $id";
        clear.Parameters.AddWithValue("$id", id.ToString());
        clear.ExecuteNonQuery();
        using var del = c.CreateCommand();
        del.Transaction = tx;
        del.CommandText = "DELETE FROM computers WHERE id = $id";
        del.Parameters.AddWithValue("$id", id.ToString());
        del.ExecuteNonQuery();
        tx.Commit();
    }

    // -- profiles --------------------------------------------------------------------------------

    public IReadOnlyList<ProfileRecord> GetProfiles()
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // The column order comes from ProfileColumns and must match the ordinals ReadProfile
        // reads. Rows are sorted by group, then by name.
        cmd.CommandText = $"SELECT {ProfileColumns} FROM profiles ORDER BY group_name, name";
        using var r = cmd.ExecuteReader();
        var list = new List<ProfileRecord>();
        while (r.Read()) list.Add(ReadProfile(r));
        return list;
    }

    public ProfileRecord? GetProfile(Guid id)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = $"SELECT {ProfileColumns} FROM profiles WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id.ToString());
        using var r = cmd.ExecuteReader();
        // id is the primary key, so at most one row matches; no match returns null.
        return r.Read() ? ReadProfile(r) : null;
    }

    /// <summary>
    /// Maps by position, ordinal 0 to 24, in exactly the ProfileColumns order. Integer flags become
    /// true for any non-zero value. Enum.Parse throws on proxy kind or mode text that matches no
    /// member.
    /// </summary>
    private static ProfileRecord ReadProfile(SqliteDataReader r) => new()
    {
        Id = Guid.Parse(r.GetString(0)), Name = r.GetString(1),
        ComputerId = r.IsDBNull(2) ? null : Guid.Parse(r.GetString(2)),
        Group = r.GetString(3), Username = r.GetString(4),
        PasswordProtected = r.IsDBNull(5) ? null : (byte[])r[5],
        SecondaryProtected = r.IsDBNull(6) ? null : (byte[])r[6],
        ServerName = r.GetString(7), CharacterName = r.GetString(8), SilkroadDirectory = r.GetString(9),
        DivisionIndex = r.GetInt32(10),
        ProxyKind = Enum.Parse<ProxyKind>(r.GetString(11)), ProxyHost = r.GetString(12), ProxyPort = r.GetInt32(13),
        ProxyUser = r.IsDBNull(14) ? null : r.GetString(14),
        ProxyPasswordProtected = r.IsDBNull(15) ? null : (byte[])r[15],
        Mode = Enum.Parse<ConnectionMode>(r.GetString(16)),
        ReloginEnabled = r.GetInt32(17) != 0, ReloginBaseSeconds = r.GetInt32(18),
        ReloginMaxDelaySeconds = r.GetInt32(19), ReloginMaxAttempts = r.GetInt32(20),
        KeepAliveSeconds = r.GetInt32(21), UpdatedUtc = r.GetString(22),
        IsSimulation = r.GetInt32(23) != 0,
        ExcludeFromStartAll = r.GetInt32(24) != 0,
    };

    /// <summary>
    /// Inserts or fully overwrites the row keyed by id. Because name is UNIQUE, saving a different
    /// id under an existing profile name fails with a constraint error.
    /// </summary>
    public void UpsertProfile(ProfileRecord p)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
            INSERT INTO profiles (id, name, computer_id, group_name, username, password_protected, secondary_protected, server_name,
                character_name, silkroad_dir, division_index, proxy_kind, proxy_host, proxy_port, proxy_user, proxy_password_protected,
                mode, relogin_enabled, relogin_base, relogin_max_delay, relogin_attempts, keepalive, updated_utc, is_simulation, exclude_start_all)
            VALUES ($id, $name, $computer, $group, $user, $pw, $sec, $server, $char, $dir, $div, $pkind, $phost, $pport, $puser, $ppw,
                $mode, $rel, $rbase, $rmax, $ratt, $ka, $now, $sim, $excl)
            ON CONFLICT(id) DO UPDATE SET name=$name, computer_id=$computer, group_name=$group, username=$user, password_protected=$pw,
                secondary_protected=$sec, server_name=$server, character_name=$char, silkroad_dir=$dir, division_index=$div,
                proxy_kind=$pkind, proxy_host=$phost, proxy_port=$pport, proxy_user=$puser, proxy_password_protected=$ppw, mode=$mode,
                relogin_enabled=$rel, relogin_base=$rbase, relogin_max_delay=$rmax, relogin_attempts=$ratt, keepalive=$ka, updated_utc=$now,
                is_simulation=$sim, exclude_start_all=$excl;
            """;
        cmd.Parameters.AddWithValue("$id", p.Id.ToString());
        cmd.Parameters.AddWithValue("$name", p.Name);
        cmd.Parameters.AddWithValue("$computer", (object?)p.ComputerId?.ToString() ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$group", p.Group);
        cmd.Parameters.AddWithValue("$user", p.Username);
        cmd.Parameters.AddWithValue("$pw", (object?)p.PasswordProtected ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$sec", (object?)p.SecondaryProtected ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$server", p.ServerName);
        cmd.Parameters.AddWithValue("$char", p.CharacterName);
        cmd.Parameters.AddWithValue("$dir", p.SilkroadDirectory);
        cmd.Parameters.AddWithValue("$div", p.DivisionIndex);
        cmd.Parameters.AddWithValue("$pkind", p.ProxyKind.ToString());
        cmd.Parameters.AddWithValue("$phost", p.ProxyHost);
        cmd.Parameters.AddWithValue("$pport", p.ProxyPort);
        cmd.Parameters.AddWithValue("$puser", (object?)p.ProxyUser ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ppw", (object?)p.ProxyPasswordProtected ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$mode", p.Mode.ToString());
        cmd.Parameters.AddWithValue("$rel", p.ReloginEnabled ? 1 : 0);
        cmd.Parameters.AddWithValue("$rbase", p.ReloginBaseSeconds);
        cmd.Parameters.AddWithValue("$rmax", p.ReloginMaxDelaySeconds);
        cmd.Parameters.AddWithValue("$ratt", p.ReloginMaxAttempts);
        cmd.Parameters.AddWithValue("$ka", p.KeepAliveSeconds);
        // updated_utc is always set to the time of this save, whatever UpdatedUtc the record
        // carries.
        cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("$sim", p.IsSimulation ? 1 : 0);
        cmd.Parameters.AddWithValue("$excl", p.ExcludeFromStartAll ? 1 : 0);
        cmd.ExecuteNonQuery();
    }

    public void DeleteProfile(Guid id)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // Bot settings are keyed by profile id — drop them with it, or they sit as orphans.
        cmd.CommandText = "DELETE FROM profiles WHERE id = $id; DELETE FROM bot_settings WHERE profile_id = $id;";
        cmd.Parameters.AddWithValue("$id", id.ToString());
        cmd.ExecuteNonQuery();
    }

    // -- app settings (small key/value store used for defaults) ----------------------------------

    public string? GetSetting(string key)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT value FROM settings WHERE key = $key";
        cmd.Parameters.AddWithValue("$key", key);
        return cmd.ExecuteScalar() as string;
    }

    public void SetSetting(string key, string value)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // Insert-or-replace on the key, so SetSetting both creates and updates a value.
        cmd.CommandText = "INSERT INTO settings (key, value) VALUES ($key, $value) ON CONFLICT(key) DO UPDATE SET value = $value";
        cmd.Parameters.AddWithValue("$key", key);
        cmd.Parameters.AddWithValue("$value", value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A missing key gives null, which TryParse rejects, so the fallback is returned. Text that
    /// does not parse or lies outside the int range also falls back. For example, "42" gives 42,
    /// while "abc" gives the fallback.
    /// </summary>
    public int GetInt(string key, int fallback) =>
        int.TryParse(GetSetting(key), System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : fallback;

    /// <summary>
    /// Writes the "O" round-trip form so ReadDate can restore the exact value and its kind. A null
    /// value becomes DBNull.
    /// </summary>
    private static object Date(DateTime? value) =>
        value is { } d ? d.ToString("O", CultureInfo.InvariantCulture) : DBNull.Value;

    /// <summary>
    /// NULL columns become null. Any other value is parsed with RoundtripKind, so a UTC value
    /// written by Date comes back as UTC.
    /// </summary>
    private static DateTime? ReadDate(SqliteDataReader r, int index) =>
        r.IsDBNull(index) ? null : DateTime.Parse(r.GetString(index), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
}
