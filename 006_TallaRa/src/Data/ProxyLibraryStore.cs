/*
 * Keeps a SQLite library of named proxy endpoints and a table that maps each account profile to at
 * most one entry. Assigning or editing an entry also copies its values into that profile's own
 * proxy columns. Reads open a new connection for each call. Each write path except SaveTestResult
 * opens one connection and one transaction, reads current rows inside it, validates through Build,
 * and commits only after every insert, profile update and link has run. An early return disposes
 * the transaction without committing. InSync decides whether a profile still carries an entry, and
 * Update, Delete, LinkOf and EffectiveAssignments all split profiles on it. Key builds the
 * endpoint identity used for deduplication, with passwords reduced to SHA-256 fingerprints.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Alrorex.Shared;

namespace TallaRa.Data;

/// <summary>
/// Kayıtlı proxy kütüphanesi — hesaplara toplu dağıtım, toplu test ve "Geçmiş" sekmesinin
/// verisi.
/// </summary>
/// <remarks>
/// <para>
/// <b>Şema</b> <see cref="EnsureSchema"/>'da yaşar. İlk çağrıda, kütüphaneden önce oluşmuş
/// kurulumlardaki profil proxy'leri bir kez kütüphaneye alınır.
/// </para>
/// <para>
/// <b>Sahiplik:</b> bir hesabın canlı proxy'si <c>profiles.proxy_*</c> kolonlarıdır; eşleme
/// tablosu <c>proxy_assignments</c> bunun üstüne bağlanmadır. Atanmamış hesap ya doğrudan
/// bağlanır ya da elle girilmiş bir proxy taşır.
/// </para>
/// <para>
/// <b>Şifre kolonu</b> <see cref="SecretProtector"/> ile korunmuş blob olarak saklanır.
/// </para>
/// </remarks>
public sealed class ProxyLibraryStore
{
    /// <summary>Proxy adı için üst sınır (arayüzde aynı sayı gösterilir).</summary>
    public const int MaxNameLength = 64;

    /// <summary>
    /// Key in proxy_library_meta whose presence, with any value, means the one-time profile import
    /// has already run. Renaming this string would make existing databases run the import again.
    /// </summary>
    internal const string ImportMarker = "profiles_imported_v1";

    /// <summary>
    /// Names are unique ignoring case (COLLATE NOCASE), so an insert of "home" fails while "Home"
    /// exists. Because profile_id is the primary key of proxy_assignments, a profile has at most
    /// one entry. The final DELETE prunes assignments whose profile or entry is gone, runs each
    /// time this script runs, and needs the profiles table to exist already.
    /// </summary>
    private const string Schema = """
CREATE TABLE IF NOT EXISTS proxy_library (
    id TEXT PRIMARY KEY, name TEXT NOT NULL UNIQUE COLLATE NOCASE, kind TEXT NOT NULL, host TEXT NOT NULL, port INTEGER NOT NULL,
    username TEXT, password_protected BLOB, created_utc TEXT NOT NULL, updated_utc TEXT NOT NULL,
    last_test_utc TEXT, last_test_ok INTEGER, last_test_ms INTEGER, last_test_kind TEXT, last_test_text TEXT);
CREATE TABLE IF NOT EXISTS proxy_assignments (profile_id TEXT PRIMARY KEY, proxy_id TEXT NOT NULL, assigned_utc TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS ix_proxy_assignments_proxy ON proxy_assignments (proxy_id);
CREATE TABLE IF NOT EXISTS proxy_library_meta (key TEXT PRIMARY KEY, value TEXT NOT NULL);
DELETE FROM proxy_assignments WHERE profile_id NOT IN (SELECT id FROM profiles) OR proxy_id NOT IN (SELECT id FROM proxy_library);
""";

    /// <summary>
    /// ReadEntries reads these columns by position, 0 to 13. Reordering this list means changing
    /// every ordinal there.
    /// </summary>
    private const string EntryColumns =
        "id, name, kind, host, port, username, password_protected, created_utc, updated_utc, last_test_utc, last_test_ok, last_test_ms, last_test_kind, last_test_text";

    /// <summary>
    /// Used only to reload profiles through GetProfiles after a commit, and as the source of the
    /// connection string.
    /// </summary>
    private readonly ManagerDatabase _db;
    /// <summary>
    /// Cached once. Open builds a new SqliteConnection from it on every call.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>
    /// ConnectionString is passed to SqliteConnection as the full connection string.
    /// </summary>
    public ProxyLibraryStore(ManagerDatabase db)
    {
        _db = db;
        _connectionString = db.ConnectionString;
    }

    /// <summary>Kütüphanenin bağlı olduğu veritabanı.</summary>
    public ManagerDatabase Database => _db;

    // ------------------------------------------------------------------ şema

    /// <summary>
    /// Şemayı kurar + şemadan önce oluşmuş kurulumlardaki profil proxy'lerini kütüphaneye alır.
    /// </summary>
    /// <remarks>
    /// İçe alım tek seferliktir (metadaki <see cref="ImportMarker"/>); işaret yazıldıktan sonra
    /// profil proxy'leri bir daha içeri alınmaz. Yetim atamaları silen DELETE her çağrıda çalışır.
    /// </remarks>
    public static void EnsureSchema(SqliteConnection connection)
    {
        // The whole multi-statement script runs as one command, outside any transaction. The
        // tables therefore stay created even if the import below fails.
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = Schema;
            cmd.ExecuteNonQuery();
        }

        // Only the listed exception types are swallowed; any other type propagates to the caller.
        // The marker and the inserts share one uncommitted transaction, so a failure leaves no
        // partial import behind.
        try
        {
            ImportProfileProxiesOnce(connection);
        }
        catch (Exception ex) when (ex is SqliteException or CryptographicException
            or InvalidOperationException or FormatException or ArgumentException)
        {
            // Şema kurulu kalır; içe alım işaret yazılmadığı için bir sonraki açılışta yeniden denenir.
        }
    }

    /// <summary>Kütüphaneden önce profillere yazılmış proxy'leri kütüphaneye alır — her veri kurulumunda bir kez.</summary>
    /// <remarks>
    /// Aynı uç noktayı (protokol, host, port, kullanıcı, parola) taşıyan profiller tek bir
    /// kütüphane girdisine bağlanır; zaten ataması olan profillere dokunulmaz.
    /// </remarks>
    private static void ImportProfileProxiesOnce(SqliteConnection c)
    {
        // The marker check, every insert and link, and the marker write share this transaction.
        // This is how the import stays all-or-nothing.
        using var tx = c.BeginTransaction();
        // Any non-null value counts as already imported, whatever text it holds.
        if (ReadMeta(c, tx, ImportMarker) is not null)
        {
            // İçe alım daha önce yapılmış.
            return;
        }

        // Profiles that already have an assignment keep it untouched. Ids are stored as text, so
        // the set ignores case.
        var assigned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = Command(c, tx, "SELECT profile_id FROM proxy_assignments"))
        using (var rd = cmd.ExecuteReader())
        {
            while (rd.Read()) assigned.Add(rd.GetString(0));
        }

        // Existing entries are indexed by endpoint key so a profile proxy that matches one links
        // to it instead of creating a duplicate. TryAdd keeps the first entry in name order when
        // two entries share a key.
        var entries = ReadEntries(c, tx, null);
        var byEndpoint = new Dictionary<string, Guid>(StringComparer.Ordinal);
        foreach (var e in entries)
            byEndpoint.TryAdd(Key(e.Protocol, e.Host, e.Port, e.Username, Fingerprint(e.PasswordProtected)), e.Id);
        // Starts from existing names and grows as entries are created, so generated names never
        // collide with each other or with the NOCASE unique column.
        var names = new HashSet<string>(entries.Select(e => e.Name), StringComparer.OrdinalIgnoreCase);

        // Boş kullanıcı adı null sayılır; kullanıcısız kayıtta şifre taşınmaz.
        var profileProxies = new List<(string Id, string Kind, string Host, int Port, string? User, byte[]? Pw)>();
        // The ordering decides naming. The first profile seen at an address gets the bare default
        // name, and a later, different endpoint at the same address (say another username) gets
        // the " (2)" suffix.
        using (var cmd = Command(c, tx,
            "SELECT id, proxy_kind, proxy_host, proxy_port, proxy_user, proxy_password_protected FROM profiles ORDER BY group_name, name"))
        using (var rd = cmd.ExecuteReader())
        {
            while (rd.Read())
            {
                // All rows are buffered into a list first, so the reader is closed before the loop
                // below issues inserts and updates on the same connection.
                profileProxies.Add((
                    rd.GetString(0), rd.GetString(1), rd.GetString(2), rd.GetInt32(3),
                    rd.IsDBNull(4) ? null : rd.GetString(4),
                    rd.IsDBNull(5) ? null : (byte[])rd[5]));
            }
        }

        // One timestamp is shared by every entry and link created in this import.
        var now = Now();
        foreach (var (id, kind, host, port, user, pw) in profileProxies)
        {
            if (assigned.Contains(id)) continue;
            // Kind strings that do not parse as ProxyKind are skipped silently, with no error.
            if (!Enum.TryParse<ProxyKind>(kind, out var profileKind)) continue;
            // Profile kinds for which FromProfileKind gives no library protocol are skipped.
            if (ProxyCapabilities.FromProfileKind(profileKind) is not { } protocol) continue;
            // Boş host ya da geçersiz port taşıyan kayıt atlanır.
            if (string.IsNullOrWhiteSpace(host) || port is < 1 or > 65535) continue;
            // This normalisation matches InSync: an empty user becomes null, and a password
            // without a user is dropped. Each created entry is therefore in sync with the profile
            // it came from.
            var username = string.IsNullOrEmpty(user) ? null : user;
            byte[]? password = username is not null && pw is { Length: > 0 } ? pw : null;

            // Fingerprint decrypts the blob, so two profiles holding the same password under
            // different blobs produce the same key and share one entry.
            var ep = Key(protocol, host, port, username, Fingerprint(password));
            if (!byEndpoint.TryGetValue(ep, out var linkId))
            {
                // A new entry stores the profile's protected blob unchanged. Recording it in
                // byEndpoint makes later profiles with the same endpoint link here.
                linkId = Guid.NewGuid();
                var name = UniqueName(names, DefaultName(host, port));
                names.Add(name);
                Insert(c, tx, new ProxyLibraryEntry
                {
                    Id = linkId, Name = name, Protocol = protocol, Host = host, Port = port,
                    Username = username, PasswordProtected = password, CreatedUtc = now, UpdatedUtc = now,
                });
                byEndpoint[ep] = linkId;
            }

            // Upsert into proxy_assignments. The profile's own proxy columns are not rewritten,
            // because they already hold these values.
            SetLink(c, tx, id, linkId, now);
        }

        // Reached only when every row was handled. Writing the marker in the same transaction as
        // the inserts ties their fate together.
        WriteMeta(c, tx, ImportMarker, now);
        tx.Commit();
    }

    // ------------------------------------------------------------------ okuma

    public IReadOnlyList<ProxyLibraryEntry> List()
    {
        // Ordered by name ignoring case. Rows whose id or protocol text fails to parse are left
        // out.
        using var conn = Open();
        return ReadEntries(conn, null, null);
    }

    public ProxyLibraryEntry? Get(Guid id)
    {
        using var conn = Open();
        // Same query filtered by primary key, so at most one row comes back; null when none.
        return ReadEntries(conn, null, id).FirstOrDefault();
    }

    // ------------------------------------------------------------------ eşleme

    /// <summary>Atamalar: profil id → proxy id. Yalnız hem profili hem proxy'si var olan satırlar döner.</summary>
    public IReadOnlyDictionary<Guid, Guid> Links()
    {
        // The joins drop assignment rows whose profile or entry no longer exists, even before the
        // schema DELETE has pruned them.
        using var conn = Open();
        using var cmd = Command(conn, null,
            """
            SELECT a.profile_id, a.proxy_id FROM proxy_assignments a
            JOIN profiles p ON p.id = a.profile_id JOIN proxy_library l ON l.id = a.proxy_id
            """);
        using var rd = cmd.ExecuteReader();
        var map = new Dictionary<Guid, Guid>();
        while (rd.Read())
        {
            // Rows whose stored ids are not valid GUID text are skipped instead of throwing.
            if (Guid.TryParse(rd.GetString(0), out var p) && Guid.TryParse(rd.GetString(1), out var a))
                map[p] = a;
        }

        return map;
    }

    /// <summary>Hesabın atanmış proxy kaydı — yoksa null.</summary>
    public Guid? AssignmentOf(Guid profileId) =>
        Links().TryGetValue(profileId, out var id) ? id : null;

    /// <summary>
    /// Etkin atama haritası: proxy id → o girdiyi hâlâ birebir taşıyan (<see cref="InSync"/>)
    /// hesaplar. Girdiden ayrılmış hesaplar sayılmaz.
    /// </summary>
    /// <param name="profiles">Verilmezse profiller veritabanından okunur.</param>
    /// <param name="entries">Verilmezse kütüphane veritabanından okunur.</param>
    public IReadOnlyDictionary<Guid, IReadOnlyList<Guid>> EffectiveAssignments(
        IReadOnlyList<ProfileRecord>? profiles = null, IReadOnlyList<ProxyLibraryEntry>? entries = null)
    {
        // Either argument can be passed to avoid a database read. ToDictionary throws
        // ArgumentException if a caller passes two items with the same Id.
        profiles ??= _db.GetProfiles();
        entries ??= List();
        var byProfile = profiles.ToDictionary(p => p.Id);
        var byEntry = entries.ToDictionary(e => e.Id);

        var effective = new Dictionary<Guid, List<Guid>>();
        // Entries that have no in-sync profile get no key at all, not an empty list. Profiles
        // linked to an entry but edited away from it are not counted.
        foreach (var (profileId, entryId) in Links())
        {
            if (byProfile.TryGetValue(profileId, out var profile)
                && byEntry.TryGetValue(entryId, out var entry)
                && InSync(profile, entry))
                (effective.TryGetValue(entryId, out var ids) ? ids : effective[entryId] = []).Add(profileId);
        }

        // Copies into a dictionary typed with read-only list values; the underlying lists are not
        // exposed as mutable lists.
        return effective.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<Guid>)kv.Value);
    }

    /// <summary>İçe aktarılacak proxy'lerden kütüphanede zaten var olanlar.</summary>
    /// <returns>Her giriş için ya eşleşen kayıt ya null.</returns>
    public IReadOnlyList<ProxyLibraryEntry?> FindExisting(IReadOnlyList<ProxySettings> proxies)
    {
        // Stored entries are keyed by decrypting their blob. An entry whose blob cannot be
        // decrypted gets a "b:" key and never matches an incoming row, which is keyed by plaintext
        // as "p:".
        var index = new Dictionary<string, ProxyLibraryEntry>(StringComparer.Ordinal);
        foreach (var e in List()) index.TryAdd(KeyOf(e), e);

        // The result is positional: item i answers proxies[i]. Rows whose kind maps to no protocol
        // get null.
        return proxies.Select(p =>
            ProxyCapabilities.FromProfileKind(p.Kind) is { } protocol && index.TryGetValue(KeyOf(protocol, p), out var hit)
                ? hit
                : null).ToList();
    }

    /// <summary>Bir hesabın proxy durumu — profil diyaloğunun otomatik/elle ayrımı.</summary>
    public ProxyLink LinkOf(ProfileRecord profile)
    {
        // An assignment is checked first. If the profile no longer carries the entry, the result
        // is Diverged and still names that entry, so the dialog can show what it drifted from.
        if (AssignmentOf(profile.Id) is { } id && Get(id) is { } entry)
            return new ProxyLink(InSync(profile, entry) ? ProxyLinkKind.Linked : ProxyLinkKind.Diverged, entry);
        // Only reached with no usable assignment. A profile with kind None is Direct even if some
        // entry could match.
        if (profile.ProxyKind == ProxyKind.None) return new ProxyLink(ProxyLinkKind.Direct, null);

        // Hesaba atanmamış ama kütüphanede birebir eşi olan proxy: hangi kayıt olduğu yine de söylenir.
        return new ProxyLink(ProxyLinkKind.Custom, List().FirstOrDefault(e => InSync(profile, e)));
    }

    // ------------------------------------------------------------------ yazma

    public ProxySaveResult Add(ProxyDraft draft)
    {
        // Validation fails before any connection is opened. The errors go back with a null entry
        // and nothing is written.
        var (entry, errors) = Build(draft, null);
        if (entry is null) return new ProxySaveResult(null, errors, []);

        using var conn = Open();
        using var tx = conn.BeginTransaction();
        // Names are read inside the transaction, so the uniqueness check and the insert see the
        // same state.
        var taken = ReadNames(conn, tx, null);
        string name;
        if (entry.Name.Length == 0)
        {
            // Ad girilmediyse okunur adresten tekil bir ad üretilir.
            name = UniqueName(taken, DefaultName(entry.Host, entry.Port));
        }
        else
        {
            // Açık girilen adda sessiz yeniden adlandırma yoktur.
            if (taken.Contains(entry.Name))
                return ProxySaveResult.Fail($"Bu adla bir proxy zaten var: '{entry.Name}'.");
            name = entry.Name;
        }

        var now = Now();
        // A new entry never inherits a test result; created and updated times are both set to now.
        entry = entry with { Name = name, CreatedUtc = now, UpdatedUtc = now, LastTest = null };
        Insert(conn, tx, entry);
        tx.Commit();
        return new ProxySaveResult(entry, [], []);
    }

    /// <summary>
    /// Kaydı güncelle; girdiyi hâlâ birebir taşıyan hesapları yeni değerlerle yeniden yaz ve
    /// güncellenen hesapları döndür. Girdiden ayrılmış hesaplara dokunulmaz, adları
    /// <c>SkippedDiverged</c>'de döner.
    /// </summary>
    public ProxySaveResult Update(Guid id, ProxyDraft draft)
    {
        // Unlike Add, the entry must already exist. Its current row, read in the same transaction,
        // is the baseline for deciding which profiles follow the edit.
        ProxyLibraryEntry existing;
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        var found = ReadEntries(conn, tx, id).SingleOrDefault();
        if (found is null) return ProxySaveResult.Fail("Proxy kaydı bulunamadı (silinmiş olabilir).");
        existing = found;

        // Passing the existing entry lets blank username and password fields keep the stored
        // values; see Build.
        var (built, errors) = Build(draft, existing);
        if (built is null) return new ProxySaveResult(null, errors, []);
        var entry = built;

        // Profiles are split against the OLD values. A profile linked at port 8080 that still uses
        // 8080 follows the edit; one hand-changed to 9090 is left alone and reported in
        // SkippedDiverged.
        var linked = ReadLinkedProfiles(conn, tx, id);
        var active = linked.Where(p => InSync(p, existing)).ToList();
        var skipped = linked.Where(p => !InSync(p, existing)).ToList();

        // Girişte desteklenmeyen protokol etkin hesaplara itilmez.
        if (active.Count > 0 && !ProxyCapabilities.CanLogin(entry.Protocol))
            return ProxySaveResult.Fail(
                $"Bu proxy {active.Count} hesaba atanmış; giriş motorunun desteklemediği " +
                $"{ProxyCapabilities.Display(entry.Protocol)} türüne çevrilemez.");

        // This entry's own row is excluded, so keeping its current name does not count as a clash
        // with itself.
        var taken = ReadNames(conn, tx, id);
        // A blank name keeps the stored name. The check against other entries ignores case.
        var newName = entry.Name.Length == 0 ? existing.Name : entry.Name;
        if (taken.Contains(newName)) return ProxySaveResult.Fail($"Bu adla başka bir proxy var: '{newName}'.");

        // Host is compared ignoring case, username exactly, and password by plaintext through
        // SamePassword. An edit that only renames therefore keeps the last test result.
        var endpointChanged = existing.Protocol != entry.Protocol
            || !string.Equals(existing.Host, entry.Host, StringComparison.OrdinalIgnoreCase)
            || existing.Port != entry.Port
            || !string.Equals(existing.Username, entry.Username, StringComparison.Ordinal)
            || !SamePassword(existing.PasswordProtected, entry.PasswordProtected);

        entry = entry with
        {
            Name = newName,
            CreatedUtc = existing.CreatedUtc,
            UpdatedUtc = Now(),
            LastTest = endpointChanged ? null : existing.LastTest, // eski endpoint'e ait test anlamsız kalır
        };
        // Rewrites every column, including the test columns, so a LastTest cleared above clears
        // them in the row too.
        UpdateRow(conn, tx, entry);

        // Active profiles that already match the new values (for example after a rename only) are
        // not rewritten and are not listed as pushed.
        var pushed = new List<Guid>();
        foreach (var p in active)
        {
            if (InSync(p, entry)) continue;
            // Throws InvalidOperationException if the profile row is gone. The exception leaves
            // Update without a commit, so the entry change is not saved either.
            UpdateProfileProxy(conn, tx, p.Id, entry);
            pushed.Add(p.Id);
        }

        tx.Commit();
        // Profiles are reloaded after commit, so the result shows stored values. Ids whose profile
        // has since vanished are simply absent.
        return new ProxySaveResult(entry, [], Fresh(pushed))
        {
            SkippedDiverged = skipped.Select(p => p.Name).ToList(),
        };
    }

    /// <summary>
    /// Kaydı sil. Girdiyi hâlâ taşıyan hesap varsa silinmez; hesaplar kendiliğinden doğrudan
    /// bağlantıya geçirilmez. Girdiden ayrılmış hesapların atamaları kayıtla birlikte silinir.
    /// </summary>
    public ProxyDeleteResult Delete(Guid id)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        var entry = ReadEntries(conn, tx, id).SingleOrDefault();
        if (entry is null) return new ProxyDeleteResult(false, [], "Proxy kaydı bulunamadı (zaten silinmiş olabilir).");

        // Linked profiles are read inside the transaction, so the in-use check and the delete see
        // the same rows.
        var affected = ReadLinkedProfiles(conn, tx, id);
        var active = affected.Where(p => InSync(p, entry)).ToList();
        if (active.Count > 0)
        {
            // Names are sorted for the message; Preview lists the first three and counts the rest.
            var names = active.Select(p => p.Name).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
            return new ProxyDeleteResult(false, names,
                $"'{entry.Name}' silinmedi: {names.Count} hesaba atanmış ({Preview(names)}). " +
                "Önce bu hesaplara başka bir proxy ya da açıkça doğrudan bağlantı atayın; " +
                "hesaplar kendiliğinden doğrudan bağlantıya geçirilmez.");
        }

        // Kalan atamalar yalnız girdiden ayrılmış hesaplara aittir; kayıtla birlikte silinir.
        using (var cmd = Command(conn, tx,
            "DELETE FROM proxy_assignments WHERE proxy_id = $id; DELETE FROM proxy_library WHERE id = $id;"))
        {
            // One parameter serves both statements. The assignments go first, then the entry row.
            cmd.Parameters.AddWithValue("$id", id.ToString());
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
        return new ProxyDeleteResult(true, [], $"'{entry.Name}' silindi.");
    }

    /// <summary>Son test sonucunu kayda yazar.</summary>
    public void SaveTestResult(Guid id, ProxyTestRecord record)
    {
        // A single UPDATE with no transaction. An unknown id matches zero rows and raises no
        // error.
        using var conn = Open();
        using var cmd = Command(conn, null,
            """
            UPDATE proxy_library SET last_test_utc = $utc, last_test_ok = $ok, last_test_ms = $ms, last_test_kind = $kind, last_test_text = $text
            WHERE id = $id
            """);
        cmd.Parameters.AddWithValue("$id", id.ToString());
        // Stored as an ISO 8601 round-trip UTC string, which ReadEntries parses back with
        // RoundtripKind.
        cmd.Parameters.AddWithValue("$utc", record.Utc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("$ok", record.Ok ? 1 : 0);
        // A missing duration is stored as NULL, and ReadEntries reads it back as null.
        cmd.Parameters.AddWithValue("$ms", record.TotalMs ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$kind", record.ErrorKind);
        cmd.Parameters.AddWithValue("$text", record.Summary);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Girdiyi hesabın proxy kolonlarına yaz ve eşlemeyi kur.
    /// </summary>
    public ProxyAssignResult Assign(Guid profileId, Guid proxyId)
    {
        // Checks run in order: the entry exists, its protocol can be used for login and maps to a
        // profile kind, and the profile exists. Only then are the columns written and the link
        // upserted.
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        if (ReadEntries(conn, tx, proxyId).SingleOrDefault() is not { } entry)
            return ProxyAssignResult.Fail("Proxy kaydı bulunamadı (silinmiş olabilir).");
        if (!ProxyCapabilities.CanLogin(entry.Protocol) || ProxyCapabilities.ToProfileKind(entry.Protocol) is null)
            return ProxyAssignResult.Fail(ProxyCapabilities.LoginBlockReason(entry.Protocol));
        if (ReadProfileProxy(conn, tx, profileId) is null)
            return ProxyAssignResult.Fail("Hesap profili bulunamadı (silinmiş olabilir).");

        UpdateProfileProxy(conn, tx, profileId, entry);
        SetLink(conn, tx, profileId.ToString(), proxyId, Now());
        tx.Commit();
        // The profile is reloaded after commit, so it comes back null if it was deleted in
        // between.
        return new ProxyAssignResult(Fresh(profileId), null, entry);
    }

    /// <summary>
    /// Hesabı doğrudan bağlantıya düşür ve atamasını sil.
    /// </summary>
    public ProxyAssignResult AssignDirect(Guid profileId)
    {
        // The entry itself is kept. Only this profile's columns are cleared to the same values as
        // ApplyDirect, and its assignment row is removed.
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        if (ReadProfileProxy(conn, tx, profileId) is null)
            return ProxyAssignResult.Fail("Hesap profili bulunamadı (silinmiş olabilir).");

        using (var cmd = Command(conn, tx,
            """
            UPDATE profiles SET proxy_kind = $kind, proxy_host = '', proxy_port = 0, proxy_user = NULL,
                proxy_password_protected = NULL, updated_utc = $now WHERE id = $id
            """))
        {
            cmd.Parameters.AddWithValue("$kind", ProxyKind.None.ToString());
            cmd.Parameters.AddWithValue("$now", Now());
            cmd.Parameters.AddWithValue("$id", profileId.ToString());
            cmd.ExecuteNonQuery();
        }

        using (var cmd = Command(conn, tx, "DELETE FROM proxy_assignments WHERE profile_id = $id"))
        {
            cmd.Parameters.AddWithValue("$id", profileId.ToString());
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
        return new ProxyAssignResult(Fresh(profileId), null, null);
    }

    /// <summary>
    /// Hesapta *açıkça* yazılı proxy'yi kütüphaneye al ve o girdiyle eşle.
    /// Eşleşen girdi varsa onunla (yinelenmez), yoksa hesabın tam değerleriyle yeni bir
    /// girdi kurulur.
    /// </summary>
    public ProxyAssignResult LinkProfileProxy(Guid profileId)
    {
        // The profile's own columns are never rewritten here; only the assignment row changes,
        // since the profile already matches the chosen or created entry.
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        var profile = ReadProfileProxy(conn, tx, profileId);
        if (profile is null) return ProxyAssignResult.Fail("Hesap profili bulunamadı (silinmiş olabilir).");
        if (profile.Kind == ProxyKind.None) return ProxyAssignResult.Fail("Hesap doğrudan bağlanıyor; kütüphaneye eklenecek proxy yok.");
        if (ProxyCapabilities.FromProfileKind(profile.Kind) is not { } protocol)
            return ProxyAssignResult.Fail("Profildeki proxy türü tanınmadı.");
        if (string.IsNullOrWhiteSpace(profile.Host) || profile.Port is < 1 or > 65535)
            return ProxyAssignResult.Fail(
                "Profildeki proxy adresi geçersiz (adres boş ya da port 1–65535 dışında).");

        // Reuses the first entry in name order that the profile carries exactly. Host comparison
        // in InSync ignores case, so "Proxy.Example" matches an entry stored as "proxy.example".
        var entry = ReadEntries(conn, tx, null).FirstOrDefault(e => InSync(profile, e));
        if (entry is null)
        {
            var now = Now();
            // A password is kept only together with a username, the same rule InSync applies, so
            // the new entry matches the profile it came from.
            var user = string.IsNullOrEmpty(profile.User) ? null : profile.User;
            entry = new ProxyLibraryEntry
            {
                Name = UniqueName(ReadNames(conn, tx, null), DefaultName(profile.Host, profile.Port)),
                Protocol = protocol,
                Host = profile.Host,
                Port = profile.Port,
                Username = user,
                PasswordProtected = user is not null && profile.Password is { Length: > 0 }
                    ? (byte[])profile.Password.Clone()
                    : null,
                CreatedUtc = now,
                UpdatedUtc = now,
            };
            // The new entry's name is derived from the profile's address and made unique against
            // names read in this transaction.
            Insert(conn, tx, entry);
        }

        SetLink(conn, tx, profileId.ToString(), entry.Id, Now());
        tx.Commit();
        return new ProxyAssignResult(Fresh(profileId), null, entry);
    }

    /// <summary>
    /// İçe al + ata. Kütüphaneyi okuma, yeni girdileri yazma ve atamalar tek bağlantı + tek
    /// transaction'da yapılır; aynı uç noktadaki mevcut girdi yeniden kullanılır.
    /// </summary>
    public IReadOnlyList<ProxyImportOutcome> ImportAndAssign(IReadOnlyList<ProxyImportItem> items)
    {
        // Everything happens in one transaction, so either all new entries, profile updates and
        // links are saved or none are.
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        var library = ReadEntries(conn, tx, null);

        var byEndpoint = new Dictionary<string, ProxyLibraryEntry>(StringComparer.Ordinal);
        foreach (var e in library) byEndpoint.TryAdd(KeyOf(e), e);
        // Names grow as entries are created below, so two new rows at the same address in one
        // batch get distinct names.
        var names = ReadNames(conn, tx, null);

        // Parallel to items: outcomes[i] and created[i] describe items[i], and assignments records
        // which indexes need a reloaded profile after commit.
        var outcomes = new ProxyImportOutcome[items.Count];
        var created = new bool[items.Count];
        var assignments = new List<(int Index, Guid ProfileId)>();
        var now = Now();

        for (var i = 0; i < items.Count; i++)
        {
            var proxy = items[i].Proxy;
            // Rows with no library protocol, or one the login engine cannot use, are rejected.
            // Kinds with a protocol report its block reason; the rest are treated as
            // direct-connection rows.
            if (ProxyCapabilities.FromProfileKind(proxy.Kind) is not { } protocol
                || !ProxyCapabilities.CanLogin(protocol))
            {
                outcomes[i] = new ProxyImportOutcome(items[i], null, false, null,
                    ProxyCapabilities.FromProfileKind(proxy.Kind) is { } rejected
                        ? ProxyCapabilities.LoginBlockReason(rejected)
                        : "Doğrudan bağlantı satırı içe aktarılmaz.");
                continue;
            }

            // The port goes through Build as invariant text, so the same validation applies. -1
            // becomes "-1" and fails the sign-free parse, while 0 parses and fails the range
            // check.
            var (entry, errors) = Build(new ProxyDraft
            {
                Protocol = protocol,
                Host = proxy.Host,
                Port = proxy.Port.ToString(CultureInfo.InvariantCulture),
                Username = proxy.Username,
                Password = proxy.Password,
                NoCredentials = !proxy.HasCredentials,
            }, null);
            if (entry is null)
            {
                // Doğrulama hataları satırın sonucuna yazılır.
                outcomes[i] = new ProxyImportOutcome(items[i], null, false, null, string.Join(" ", errors));
                continue;
            }

            // Keyed by plaintext. When an existing or earlier-created entry matches, the freshly
            // built entry is discarded and the stored one is linked, with created left false.
            var key = KeyOf(protocol, proxy);
            if (!byEndpoint.TryGetValue(key, out var linked))
            {
                // Yeni girdi okunur adresten tekil bir ad alır; üretilen ad aynı içe alımdaki
                // sonraki satırlar için de dolu sayılır.
                linked = entry with
                {
                    Name = UniqueName(names, DefaultName(entry.Host, entry.Port)),
                    CreatedUtc = now,
                    UpdatedUtc = now,
                };
                names.Add(linked.Name);
                Insert(conn, tx, linked);
                byEndpoint[key] = linked;
                created[i] = true;
            }

            outcomes[i] = new ProxyImportOutcome(items[i], linked, created[i], null, null);
            if (items[i].ProfileId is { } pid)
            {
                // A missing profile fails only that row's assignment. The entry created for the
                // row is still kept.
                if (ReadProfileProxy(conn, tx, pid) is null)
                {
                    outcomes[i] = outcomes[i] with
                    {
                        Assignment = ProxyAssignResult.Fail("Hesap profili bulunamadı (silinmiş olabilir)."),
                    };
                }
                else
                {
                    // The profile's columns are overwritten with the entry's values before the
                    // link is upserted, so the profile is in sync with its entry.
                    UpdateProfileProxy(conn, tx, pid, linked);
                    SetLink(conn, tx, pid.ToString(), linked.Id, now);
                    assignments.Add((i, pid));
                }
            }
        }

        tx.Commit();

        // Profiles are reloaded once, after commit, for all assigned ids. A profile that
        // disappears meanwhile turns that row's assignment into a failure.
        var fresh = Fresh(assignments.Select(a => a.ProfileId).ToHashSet())
            .ToDictionary(p => p.Id);
        foreach (var (i, pid) in assignments)
        {
            outcomes[i] = outcomes[i] with
            {
                Assignment = fresh.TryGetValue(pid, out var fp)
                    ? new ProxyAssignResult(fp, null, outcomes[i].Entry)
                    : ProxyAssignResult.Fail("Hesap profili bulunamadı (silinmiş olabilir)."),
            };
        }

        return outcomes;
    }

    // ------------------------------------------------------------------ saf yardımcılar (testlenir)

    /// <summary>Bir hesabın proxy kolonlarını bir girdiden yap.</summary>
    public static ProfileRecord ApplyTo(ProfileRecord profile, ProxyLibraryEntry entry) =>
        ProxyCapabilities.ToProfileKind(entry.Protocol) is { } kind && ProxyCapabilities.CanLogin(entry.Protocol)
            ? profile with
            {
                ProxyKind = kind,
                ProxyHost = entry.Host,
                ProxyPort = entry.Port,
                ProxyUser = entry.HasCredentials ? entry.Username : null,
                ProxyPasswordProtected = entry.HasCredentials && entry.HasPassword
                    ? (byte[])entry.PasswordProtected!.Clone()
                    : null,
            }
            : throw new InvalidOperationException(ProxyCapabilities.LoginBlockReason(entry.Protocol));

    /// <summary>Profili doğrudan bağlantıya düşür (atamanın geri alınan tarafı).</summary>
    public static ProfileRecord ApplyDirect(ProfileRecord profile) =>
        profile with
        {
            ProxyKind = ProxyKind.None,
            ProxyHost = string.Empty,
            ProxyPort = 0,
            ProxyUser = null,
            ProxyPasswordProtected = null,
        };

    /// <summary>Profil şu anda bu girdiyi birebir taşıyor mu — tür/host/port/kullanıcı/parola.</summary>
    public static bool InSync(ProfileRecord profile, ProxyLibraryEntry entry)
    {
        // The entry's protocol must map to a profile kind, and that kind must equal the profile's.
        // Host ignores case; port must be equal.
        if (ProxyCapabilities.ToProfileKind(entry.Protocol) is not { } kind || profile.ProxyKind != kind) return false;
        if (!string.Equals(profile.ProxyHost, entry.Host, StringComparison.OrdinalIgnoreCase)
            || profile.ProxyPort != entry.Port) return false;

        // The entry's username only counts when HasCredentials is true. An entry with user "u" but
        // no credentials compares as null, so a profile without a user matches it.
        var user = entry.HasCredentials ? entry.Username : null;
        // Boş kullanıcı adı null sayılır.
        if (!string.Equals(string.IsNullOrEmpty(profile.ProxyUser) ? null : profile.ProxyUser, user, StringComparison.Ordinal)) return false;
        // Kullanıcı adı yoksa şifre karşılaştırılmaz.
        return SamePassword(user is null ? null : profile.ProxyPasswordProtected, user is null ? null : entry.PasswordProtected);
    }

    /// <summary>
    /// İki şifre alanı aynı mı — <i>düz metne göre</i>. Aynı sır ayrı ayrı korunduğunda blob'lar
    /// farklı olabileceği için, byte'lar farklıysa ikisi de çözülüp karşılaştırılır.
    /// </summary>
    internal static bool SamePassword(byte[]? a, byte[]? b)
    {
        // A null or zero-length blob counts as empty. Two empty sides are equal; one empty side is
        // not.
        var aEmpty = a is not { Length: > 0 };
        var bEmpty = b is not { Length: > 0 };
        if (aEmpty || bEmpty) return aEmpty && bEmpty;
        if (a.AsSpan().SequenceEqual(b)) return true; // byte'lar aynıysa çözmeden çık
        // Both blobs are decrypted and their UTF-8 bytes compared with FixedTimeEquals. If either
        // blob fails to decrypt, the passwords count as different.
        return SecretProtector.TryUnprotect(a, out var pa) && SecretProtector.TryUnprotect(b, out var pb)
            && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(pa), Encoding.UTF8.GetBytes(pb));
    }

    /// <summary>Formdan girdi üretir + giriş doğrulaması (bkz. <see cref="ProxyDraft.NoCredentials"/>).</summary>
    internal static (ProxyLibraryEntry? Entry, List<string> Errors) Build(ProxyDraft draft, ProxyLibraryEntry? existing)
    {
        // Collects every validation error instead of stopping at the first one, so the form can
        // show them together.
        var errors = new List<string>();
        // A null name becomes empty after trimming. An empty name is not an error; Add and Update
        // fill it in.
        var name = (draft.Name ?? string.Empty).Trim();
        // The limit counts UTF-16 characters of the trimmed name.
        if (name.Length > MaxNameLength) errors.Add($"Proxy adı en çok {MaxNameLength} karakter olabilir.");
        if (name.Any(char.IsControl)) errors.Add("Proxy adı denetim karakteri içeremez.");

        // Rejects casts of numbers that are not defined members of ProxyProtocol.
        if (!Enum.IsDefined(draft.Protocol)) errors.Add("Proxy türü geçersiz.");

        // "[::1]" becomes "::1" and then parses as an IP address; "bad host" fails the whitespace
        // check. Other text must look like a DNS host name to Uri.CheckHostName.
        var host = NormalizeHost(draft.Host);
        if (host.Length == 0) errors.Add("Hostname / IP boş.");
        else if (host.Any(ch => char.IsWhiteSpace(ch) || char.IsControl(ch))) errors.Add("Hostname / IP boşluk içeremez.");
        else if (!System.Net.IPAddress.TryParse(host, out _) && Uri.CheckHostName(host) == UriHostNameType.Unknown)
            errors.Add($"Geçersiz hostname / IP: '{host}'.");

        // Yalnız düz onluk rakam kabul edilir (işaret ve boşluk yok).
        if (!int.TryParse((draft.Port ?? string.Empty).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var port)
            || port is < 1 or > 65535)
            errors.Add("Port 1–65535 aralığında bir sayı olmalı.");

        string? username;
        string? password;
        byte[]? protectedPassword;
        // Explicitly no credentials: any typed username or password is dropped, and none of the
        // checks below run.
        if (draft.NoCredentials)
        {
            username = null;
            password = null;
            protectedPassword = null;
        }
        else
        {
            // The username is trimmed but the password is kept exactly as typed; only an empty
            // password counts as absent.
            var typedName = string.IsNullOrWhiteSpace(draft.Username) ? null : draft.Username.Trim();
            password = string.IsNullOrEmpty(draft.Password) ? null : draft.Password;
            // Boş bırakılan kullanıcı adı mevcut kaydınkini korur.
            username = typedName ?? existing?.Username;
            // Şifre boş bırakıldıysa ve kullanıcı adı değişmediyse kayıtlı şifre korunur;
            // kullanıcı adı değiştiyse şifre yeniden istenir.
            var nameChanged = typedName is not null && !string.Equals(typedName, existing?.Username, StringComparison.Ordinal);
            // The stored blob survives only if no new password was typed, the username did not
            // change, and the existing entry has credentials and a password. Keeping "alice" with
            // the password left blank keeps it; changing to "bob" drops it.
            protectedPassword = password is null && !nameChanged && existing is { HasCredentials: true, HasPassword: true }
                ? existing.PasswordProtected
                : null;

            // With no username, a typed password is an error; a stored password cannot survive
            // here, since that needs a username.
            if (username is null)
            {
                if (password is not null) errors.Add("Şifre girildi ama kullanıcı adı yok.");
            }
            else
            {
                // Limits are UTF-8 bytes, not characters: 128 two-byte characters are 256 bytes
                // and are rejected.
                if (Encoding.UTF8.GetByteCount(username) > 255) errors.Add("Kullanıcı adı en çok 255 bayt olabilir (RFC 1929).");
                if (username.Any(ch => ch is '\0' or '\n' or '\r')) errors.Add("Kullanıcı adı satır sonu ya da NUL içeremez.");
                if (draft.Protocol == ProxyProtocol.HttpConnect && username.Contains(':'))
                    errors.Add("HTTP CONNECT kullanıcı adında ':' olamaz (Basic kimlik biçimi).");

                // Either a newly typed password or a kept stored blob satisfies the password
                // requirement.
                var passwordProvided = password is not null || protectedPassword is { Length: > 0 };
                // SOCKS4 is the only protocol that accepts a username without a password; every
                // other protocol requires one.
                if (draft.Protocol == ProxyProtocol.Socks4)
                {
                    // SOCKS4 yalnız kullanıcı kimliği gönderir; girilen şifre hata olarak bildirilir.
                    if (passwordProvided) errors.Add("SOCKS4 şifre kullanmaz (yalnız kullanıcı kimliği gönderilir); şifreyi boş bırakın.");
                }
                else if (!passwordProvided)
                {
                    // Blames the username change only when the old entry actually had a password
                    // that was dropped because of it.
                    errors.Add(nameChanged && existing?.HasPassword == true
                        ? "Kullanıcı adı değişti: yeni şifreyi de girin."
                        : "Kullanıcı adı için şifre gerekli.");
                }
            }

            // Checked whenever a password was typed, even if an earlier check already failed.
            if (password is not null && Encoding.UTF8.GetByteCount(password) > 255)
                errors.Add("Şifre en çok 255 bayt olabilir (RFC 1929).");
        }

        // No partial entry is returned: any error means a null entry.
        if (errors.Count > 0) return (null, errors);

        // A newly typed password is encrypted here. Otherwise the kept stored blob is used, or
        // null when there is no username.
        var blob = username is null
            ? null
            : password is not null ? SecretProtector.Protect(password) : protectedPassword;

        // Starting from the existing entry carries over Id, timestamps and LastTest; Add and
        // Update overwrite the ones they need.
        var baseEntry = existing ?? new ProxyLibraryEntry();
        return (baseEntry with
        {
            Name = name,
            Protocol = draft.Protocol,
            Host = host,
            Port = port,
            Username = username,
            PasswordProtected = blob,
        }, errors);
    }

    /// <summary>Köşeli parantezli IPv6 girişini sarmasız hâle getirir; kayıt her zaman sarmasız saklanır.</summary>
    internal static string NormalizeHost(string? host)
    {
        // Requires more than two characters, so "[]" is returned unchanged rather than becoming
        // empty.
        var value = (host ?? string.Empty).Trim();
        return value.Length > 2 && value[0] == '[' && value[^1] == ']' ? value[1..^1] : value;
    }

    /// <summary>Elle ad verilmeyen kayıt için varsayılan ad: okunur adres.</summary>
    internal static string DefaultName(string host, int port)
    {
        // The host is trimmed before formatting, so stray spaces do not change the generated name.
        return ProxyLibraryEntry.FormatAddress(host.Trim(), port);
    }

    /// <summary>
    /// Case sensitivity follows the set's comparer; every caller here passes an OrdinalIgnoreCase
    /// set. With "a:1" and "a:1 (2)" taken, this returns "a:1 (3)".
    /// </summary>
    internal static string UniqueName(ICollection<string> taken, string baseName)
    {
        // The truncated base is the one checked and suffixed, so every generated variant starts
        // with the same 58 characters.
        if (baseName.Length > 58) baseName = baseName[..58]; // sonek ile en çok 64
        if (!taken.Contains(baseName)) return baseName;

        var n = 2;
        while (taken.Contains($"{baseName} ({n.ToString(CultureInfo.InvariantCulture)})")) n++;
        return $"{baseName} ({n.ToString(CultureInfo.InvariantCulture)})";
    }

    // ------------------------------------------------------------------ iç yardımcılar

    private static string Preview(IReadOnlyList<string> names) =>
        names.Count > 3 ? $"{string.Join(", ", names.Take(3))} ve {names.Count - 3} hesap daha" : string.Join(", ", names);

    /// <summary>Kütüphane girdisi anahtarı: protokol + host + port + kullanıcı + parola parmak izi.</summary>
    private static string KeyOf(ProxyLibraryEntry e) =>
        Key(e.Protocol, e.Host, e.Port, e.HasCredentials ? e.Username : null,
            Fingerprint(e.HasCredentials ? e.PasswordProtected : null));

    /// <summary>İçe alınan satırın anahtarı — parolası düz metin.</summary>
    private static string KeyOf(ProxyProtocol kind, ProxySettings p)
    {
        // The username is trimmed and the password counted only when a username exists, matching
        // how Build stores entries.
        var u = string.IsNullOrWhiteSpace(p.Username) ? null : p.Username.Trim();
        return Key(kind, NormalizeHost(p.Host), p.Port, u, PlainFingerprint(u is null ? null : p.Password));
    }

    private static string Key(ProxyProtocol protocol, string host, int port, string? user, string passwordFingerprint)
    {
        // The fields are joined with the U+001F unit separator so adjacent fields cannot run
        // together. The host is lowercased, while the username keeps its case.
        return string.Join('\u001f',
            protocol.ToString(),
            host.Trim().ToLowerInvariant(),
            port.ToString(CultureInfo.InvariantCulture),
            user ?? string.Empty,
            passwordFingerprint);
    }

    /// <summary>
    /// Empty gives "-". A blob that decrypts is fingerprinted by its plaintext ("p:"); otherwise
    /// the raw bytes are hashed under a "b:" prefix.
    /// </summary>
    private static string Fingerprint(byte[]? blob)
    {
        if (blob is not { Length: > 0 }) return "-";
        // Çözülebilen parola düz metnine göre izlenir; böylece aynı parolanın farklı blob'ları eşleşir.
        return SecretProtector.TryUnprotect(blob, out var plain)
            ? PlainFingerprint(plain)
            : "b:" + Convert.ToHexString(SHA256.HashData(blob));
    }

    /// <summary>
    /// Uses the same "p:" form as a decrypted blob, so a plaintext import row and a stored entry
    /// with the same password produce equal keys.
    /// </summary>
    private static string PlainFingerprint(string? plain) =>
        plain is { Length: > 0 } ? "p:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(plain))) : "-";

    private SqliteConnection Open()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON; PRAGMA busy_timeout=30000;";
        cmd.ExecuteNonQuery();
        return conn;
    }

    /// <summary>
    /// Reloads every profile through _db and picks one; null if it no longer exists.
    /// </summary>
    private ProfileRecord? Fresh(Guid profileId) =>
        _db.GetProfiles().FirstOrDefault(p => p.Id == profileId);

    /// <summary>
    /// An empty id set returns immediately without reading profiles.
    /// </summary>
    private IReadOnlyList<ProfileRecord> Fresh(IReadOnlyCollection<Guid> ids)
    {
        if (ids.Count == 0) return [];
        var set = ids.ToHashSet();
        return _db.GetProfiles().Where(p => set.Contains(p.Id)).ToList();
    }

    /// <summary>Kayda bağlı hesaplar; girdiyi hâlâ taşıyanlar ve girdiden ayrılmış olanlar ayrı döner.</summary>
    private (List<ProfileRecord> Active, List<ProfileRecord> Diverged) LinkedProfiles(
        Guid proxyId, ProxyLibraryEntry entry, IReadOnlyList<ProfileRecord> profiles)
    {
        // Links opens its own connection, so this reads committed assignments, not ones pending in
        // a caller's transaction.
        var linked = Links().Where(kv => kv.Value == proxyId).Select(kv => kv.Key).ToHashSet();
        var active = new List<ProfileRecord>();
        var diverged = new List<ProfileRecord>();
        foreach (var p in profiles.Where(p => linked.Contains(p.Id)))
            (InSync(p, entry) ? active : diverged).Add(p);
        return (active, diverged);
    }

    /// <summary>
    /// Ties the command to the transaction when one is given. The caller disposes the command.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection c, SqliteTransaction? tx, string sql)
    {
        var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        return cmd;
    }

    /// <summary>
    /// The inner join returns only profiles that still exist, ordered by name ignoring case.
    /// </summary>
    private static List<ProfileProxyState> ReadLinkedProfiles(
        SqliteConnection c, SqliteTransaction tx, Guid proxyId)
    {
        using var cmd = Command(c, tx,
            """
            SELECT p.id, p.name, p.proxy_kind, p.proxy_host, p.proxy_port, p.proxy_user, p.proxy_password_protected
            FROM profiles p INNER JOIN proxy_assignments a ON a.profile_id = p.id
            WHERE a.proxy_id = $id ORDER BY p.name COLLATE NOCASE
            """);
        cmd.Parameters.AddWithValue("$id", proxyId.ToString());
        using var rd = cmd.ExecuteReader();
        var list = new List<ProfileProxyState>();
        while (rd.Read()) list.Add(ReadProfileProxy(rd));
        return list;
    }

    /// <summary>
    /// Used both to read a profile's proxy columns and as an existence check inside a transaction:
    /// null means no row.
    /// </summary>
    private static ProfileProxyState? ReadProfileProxy(SqliteConnection c, SqliteTransaction tx, Guid profileId)
    {
        using var cmd = Command(c, tx,
            """
            SELECT id, name, proxy_kind, proxy_host, proxy_port, proxy_user, proxy_password_protected
            FROM profiles WHERE id = $id
            """);
        cmd.Parameters.AddWithValue("$id", profileId.ToString());
        using var rd = cmd.ExecuteReader();
        return rd.Read() ? ReadProfileProxy(rd) : null;
    }

    /// <summary>
    /// Unlike ReadEntries, which skips bad rows, this throws on an unparseable id (FormatException)
    /// or kind (ArgumentException).
    /// </summary>
    private static ProfileProxyState ReadProfileProxy(SqliteDataReader rd) =>
        new(Guid.Parse(rd.GetString(0)), rd.GetString(1), Enum.Parse<ProxyKind>(rd.GetString(2)),
            rd.GetString(3), rd.GetInt32(4), rd.IsDBNull(5) ? null : rd.GetString(5),
            rd.IsDBNull(6) ? null : (byte[])rd[6]);

    /// <summary>
    /// Same rules as the public InSync, applied to the raw columns read inside a transaction.
    /// </summary>
    private static bool InSync(ProfileProxyState profile, ProxyLibraryEntry entry)
    {
        if (ProxyCapabilities.ToProfileKind(entry.Protocol) is not { } kind || profile.Kind != kind) return false;
        if (!string.Equals(profile.Host, entry.Host, StringComparison.OrdinalIgnoreCase)
            || profile.Port != entry.Port) return false;
        var user = entry.HasCredentials ? entry.Username : null;
        if (!string.Equals(string.IsNullOrEmpty(profile.User) ? null : profile.User, user, StringComparison.Ordinal)) return false;
        return SamePassword(user is null ? null : profile.Password, user is null ? null : entry.PasswordProtected);
    }

    /// <summary>
    /// Throws before writing when the protocol cannot be used for login, so a profile never
    /// receives an unusable kind.
    /// </summary>
    private static void UpdateProfileProxy(SqliteConnection c, SqliteTransaction tx, Guid profileId, ProxyLibraryEntry entry)
    {
        if (ProxyCapabilities.ToProfileKind(entry.Protocol) is not { } kind || !ProxyCapabilities.CanLogin(entry.Protocol))
            throw new InvalidOperationException(ProxyCapabilities.LoginBlockReason(entry.Protocol));

        using var cmd = Command(c, tx,
            """
            UPDATE profiles SET proxy_kind = $kind, proxy_host = $host, proxy_port = $port, proxy_user = $user,
                proxy_password_protected = $password, updated_utc = $now WHERE id = $id
            """);
        cmd.Parameters.AddWithValue("$kind", kind.ToString());
        cmd.Parameters.AddWithValue("$host", entry.Host);
        cmd.Parameters.AddWithValue("$port", entry.Port);
        // The username and password are written only when the entry has credentials; otherwise
        // both columns become NULL.
        cmd.Parameters.AddWithValue("$user", entry.HasCredentials ? entry.Username ?? (object)DBNull.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("$password",
            entry.HasCredentials && entry.HasPassword ? entry.PasswordProtected! : DBNull.Value);
        cmd.Parameters.AddWithValue("$now", Now());
        cmd.Parameters.AddWithValue("$id", profileId.ToString());
        // A row count other than one means the profile vanished mid-transaction. The exception
        // leaves the caller's transaction uncommitted.
        if (cmd.ExecuteNonQuery() != 1)
            throw new InvalidOperationException("Proxy güncellenecek hesap profili işlem sırasında silindi.");
    }

    /// <summary>
    /// With an id, the query filters by primary key; without one, it returns all entries ordered by
    /// name ignoring case.
    /// </summary>
    private static List<ProxyLibraryEntry> ReadEntries(SqliteConnection c, SqliteTransaction? tx, Guid? id)
    {
        using var cmd = Command(c, tx,
            "SELECT " + EntryColumns + " FROM proxy_library" + (id is null ? "" : " WHERE id = $id") + " ORDER BY name COLLATE NOCASE");
        if (id is not null) cmd.Parameters.AddWithValue("$id", id.Value.ToString());
        using var rd = cmd.ExecuteReader();

        var list = new List<ProxyLibraryEntry>();
        while (rd.Read())
        {
            // A row with an unparseable id or protocol is skipped instead of failing the whole
            // list.
            if (!Guid.TryParse(rd.GetString(0), out var eid) || !Enum.TryParse<ProxyProtocol>(rd.GetString(2), out var kind)) continue;

            ProxyTestRecord? last = null;
            // A test result exists only when its timestamp parses. A NULL ok flag reads as false,
            // and NULL text fields as empty strings.
            if (!rd.IsDBNull(9) && DateTime.TryParse(rd.GetString(9), CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var tutc))
            {
                last = new ProxyTestRecord(
                    tutc,
                    !rd.IsDBNull(10) && rd.GetInt32(10) != 0,
                    rd.IsDBNull(11) ? null : rd.GetInt64(11),
                    rd.IsDBNull(12) ? string.Empty : rd.GetString(12),
                    rd.IsDBNull(13) ? string.Empty : rd.GetString(13));
            }

            list.Add(new ProxyLibraryEntry
            {
                Id = eid,
                Name = rd.GetString(1),
                Protocol = kind,
                Host = rd.GetString(3),
                Port = rd.GetInt32(4),
                Username = rd.IsDBNull(5) ? null : rd.GetString(5),
                PasswordProtected = rd.IsDBNull(6) ? null : (byte[])rd[6],
                CreatedUtc = rd.GetString(7),
                UpdatedUtc = rd.GetString(8),
                LastTest = last,
            });
        }

        return list;
    }

    /// <summary>
    /// Case-insensitive, like the NOCASE unique column. The excluded id is compared as text,
    /// ignoring case.
    /// </summary>
    private static HashSet<string> ReadNames(SqliteConnection c, SqliteTransaction tx, Guid? except)
    {
        using var cmd = Command(c, tx, "SELECT id, name FROM proxy_library");
        using var rd = cmd.ExecuteReader();
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (rd.Read())
        {
            if (except is { } x && string.Equals(rd.GetString(0), x.ToString(), StringComparison.OrdinalIgnoreCase)) continue;
            set.Add(rd.GetString(1));
        }

        return set;
    }

    /// <summary>
    /// The test columns are left NULL, so a new row has no test result.
    /// </summary>
    private static void Insert(SqliteConnection c, SqliteTransaction tx, ProxyLibraryEntry e)
    {
        using var cmd = Command(c, tx,
            """
            INSERT INTO proxy_library (id, name, kind, host, port, username, password_protected, created_utc, updated_utc)
            VALUES ($id, $name, $kind, $host, $port, $user, $pw, $created, $updated)
            """);
        Bind(cmd, e);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The test columns always come from e.LastTest, so a null LastTest clears a stored result.
    /// </summary>
    private static void UpdateRow(SqliteConnection c, SqliteTransaction tx, ProxyLibraryEntry e)
    {
        using var cmd = Command(c, tx,
            """
            UPDATE proxy_library SET name = $name, kind = $kind, host = $host, port = $port, username = $user, password_protected = $pw,
                updated_utc = $updated, last_test_utc = $tutc, last_test_ok = $tok, last_test_ms = $tms, last_test_kind = $tkind, last_test_text = $ttext
            WHERE id = $id
            """);
        Bind(cmd, e);
        var t = e.LastTest;
        cmd.Parameters.AddWithValue("$tutc", t is null ? DBNull.Value : t.Utc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("$tok", t is null ? DBNull.Value : t.Ok ? 1 : 0);
        cmd.Parameters.AddWithValue("$tms", (object?)t?.TotalMs ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$tkind", (object?)t?.ErrorKind ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ttext", (object?)t?.Summary ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A missing created or updated time falls back to the current time.
    /// </summary>
    private static void Bind(SqliteCommand cmd, ProxyLibraryEntry e)
    {
        cmd.Parameters.AddWithValue("$id", e.Id.ToString());
        cmd.Parameters.AddWithValue("$name", e.Name);
        cmd.Parameters.AddWithValue("$kind", e.Protocol.ToString());
        cmd.Parameters.AddWithValue("$host", e.Host);
        cmd.Parameters.AddWithValue("$port", e.Port);
        cmd.Parameters.AddWithValue("$user", (object?)e.Username ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$pw", (object?)e.PasswordProtected ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$created", e.CreatedUtc ?? Now());
        cmd.Parameters.AddWithValue("$updated", e.UpdatedUtc ?? Now());
    }

    /// <summary>
    /// Upsert on profile_id: assigning a profile that already has an entry replaces its proxy_id
    /// and assigned time.
    /// </summary>
    private static void SetLink(SqliteConnection c, SqliteTransaction tx, string profileId, Guid proxyId, string now)
    {
        using var cmd = Command(c, tx,
            """
            INSERT INTO proxy_assignments (profile_id, proxy_id, assigned_utc) VALUES ($profile, $proxy, $now)
            ON CONFLICT(profile_id) DO UPDATE SET proxy_id = $proxy, assigned_utc = $now
            """);
        cmd.Parameters.AddWithValue("$profile", profileId);
        cmd.Parameters.AddWithValue("$proxy", proxyId.ToString());
        cmd.Parameters.AddWithValue("$now", now);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// ExecuteScalar gives null when no row exists, and the cast gives null for any non-string
    /// value.
    /// </summary>
    private static string? ReadMeta(SqliteConnection c, SqliteTransaction tx, string key)
    {
        using var cmd = Command(c, tx, "SELECT value FROM proxy_library_meta WHERE key = $key");
        cmd.Parameters.AddWithValue("$key", key);
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>
    /// Upsert, so writing the same key again replaces its value.
    /// </summary>
    private static void WriteMeta(SqliteConnection c, SqliteTransaction tx, string key, string value)
    {
        using var cmd = Command(c, tx,
            "INSERT INTO proxy_library_meta (key, value) VALUES ($key, $value) ON CONFLICT(key) DO UPDATE SET value = $value");
        cmd.Parameters.AddWithValue("$key", key);
        cmd.Parameters.AddWithValue("$value", value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Round-trip "O" format in UTC, the same format SaveTestResult uses for test times.
    /// </summary>
    private static string Now() => DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Holds a profile's raw proxy columns as read inside a transaction, unlike ProfileRecord,
    /// which is loaded through _db.
    /// </summary>
    private sealed record ProfileProxyState(
        Guid Id, string Name, ProxyKind Kind, string Host, int Port, string? User, byte[]? Password);
}
