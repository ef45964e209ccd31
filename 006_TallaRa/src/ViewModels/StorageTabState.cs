using System.Globalization;
using TallaRa.Data;
using TallaRa.Services;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

/// <summary>
/// The Storage sub-tab's table. Rows come from two sources, always stamped with where
/// they're from (a promise — we don't silently show the cache as if it were live — and a
/// capability — only a table that isn't Live may be upgraded).
/// </summary>
public sealed class StorageTabState
{
    public const string NeedsAccess = "depoya erişim gerekiyor (bu oturumda depocu açılmadı)";

    /// <summary>
    /// tr-TR formatting with "N0" groups with dots, so a gold value of 1234567 shows as
    /// "1.234.567".
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    public IReadOnlyList<StorageRow> Rows { get; private set; } = Array.Empty<StorageRow>();

    public string Message { get; private set; } = string.Empty;

    /// <summary>The built table, or null before the first build ("İlk veri yok").</summary>
    public Table? Current { get; private set; }

    public bool Built => Current is not null;

    /// <summary>
    /// The silent refresh used when the Storage sub-tab is opened: build the first table,
    /// or upgrade a non-Live one once live storage data exists. Never overwrites a live table
    /// with a cached re-read, and never touches the typed Message (only a manual Yenile speaks then).
    /// </summary>
    public bool ShowOrUpgrade(InventoryTabContext ctx, StorageCacheEntry? entry, DateTime nowLocal)
    {
        if (Current is null)
        {
            Build(ctx, entry, nowLocal, manual: false);
            return true;
        }
        // Only a Cache or None table is upgraded here. A Live table is never swapped for newer
        // snapshot data silently; that takes Yenile, and Describe reports it as stale meanwhile.
        if (Current.Source != StorageTableSource.Live && ctx.LiveStorage)
        {
            Build(ctx, entry, nowLocal, manual: false);
            return true;
        }
        return false;
    }

    /// <summary>
    /// The manual action of the Yenile button: rebuild the table from the newest Worker
    /// image, or from the cache when there's no Worker. Sends no packet, no Agent command,
    /// walks nowhere — and says so.
    /// </summary>
    public void Refresh(InventoryTabContext ctx, StorageCacheEntry? entry, DateTime nowLocal, DateTime nowUtc)
    {
        // The table is rebuilt first so that the message below describes the same ctx state the
        // new table came from.
        Build(ctx, entry, nowLocal, manual: true);
        const string guarantee = "Oyuna paket gönderilmedi, depocuya yürünmedi.";
        if (ctx.LiveStorage)
            Message = $"Yenile: tablo Worker'ın {InventoryTabText.When(ctx.Latest.Utc, nowUtc)} " +
                      $"görüntüsündeki bu oturumun depo verisinden kuruldu. {guarantee}";
        else if (ctx.Key is null)
            Message = $"Yenile: karakter bilinmiyor; gösterilecek depo verisi yok. {guarantee}";
        else if (ctx.Live)
            Message = $"Yenile: {NeedsAccess}. {guarantee} " +
                      (entry is null ? "Önbellekte bu karakter için kayıt yok." : "Tabloda önbellekteki son veri.");
        else
            Message = $"Yenile: canlı oyun verisi yok ({ctx.Problem}). {guarantee} " +
                      (entry is null ? "Önbellekte bu karakter için kayıt yok." : "Tabloda önbellekteki son veri.");
    }

    public void Say(string message) => Message = message;

    /// <summary>The live world went away: the table, its rows and the typed message go.</summary>
    public void Close()
    {
        // With Current null, the next ShowOrUpgrade builds a fresh first table.
        Current = null;
        Rows = Array.Empty<StorageRow>();
        Message = string.Empty;
    }

    private void Build(InventoryTabContext ctx, StorageCacheEntry? entry, DateTime nowLocal, bool manual)
    {
        if (ctx.LiveStorage)
        {
            var snapshot = ctx.Latest;
            // Live rows are ordered by slot. Cache rows keep the order Views() returns.
            Rows = snapshot.Storage.OrderBy(i => i.Slot).Select(i => new StorageRow(i)).ToList();
            // The signature uses the same SignatureOf inputs that IsCurrent recomputes. A change
            // in capacity, gold, or any slot or quantity makes the table stale.
            Current = new Table(StorageTableSource.Live, ctx.Key, snapshot.Utc, nowLocal,
                StorageCacheEntry.SignatureOf(snapshot.StorageCapacity, snapshot.StorageGold, snapshot.Storage),
                ctx.Session, manual, snapshot.StorageCapacity, snapshot.StorageGold);
        }
        else if (entry is not null)
        {
            Rows = entry.Views().Select(i => new StorageRow(i)).ToList();
            Current = new Table(StorageTableSource.Cache, ctx.Key, entry.LastLiveUtc, nowLocal,
                entry.Signature, entry.Session, manual, entry.Capacity, entry.Gold);
        }
        else
        {
            Rows = Array.Empty<StorageRow>();
            // An empty table still records the key and build time, so Describe can say "boş" and
            // compare characters.
            Current = new Table(StorageTableSource.None, ctx.Key, null, nowLocal, string.Empty, null, manual, 0, 0);
        }
        // A manual build keeps the old Message because Refresh overwrites it right after. Silent
        // builds clear it, which also drops any text set through Say.
        if (!manual) Message = string.Empty;
    }

    /// <summary>
    /// True while the table already is the newest read for this character: a Live
    /// table from THIS session whose numbers match (count + capacity + gold + every slot and
    /// qty).
    /// </summary>
    public bool IsCurrent(InventoryTabContext ctx)
    {
        // A Live table is current only for the same character key and only while its signature
        // equals one recomputed from the newest snapshot. A missing session on either side counts
        // as a match, so only two known, different sessions make it stale.
        if (Current is { Source: StorageTableSource.Live } t && ctx.LiveStorage
            && t.Key == ctx.Key && (t.Session is null || ctx.Session is null || t.Session == ctx.Session))
            return t.Signature == StorageCacheEntry.SignatureOf(ctx.Latest.StorageCapacity, ctx.Latest.StorageGold, ctx.Latest.Storage);
        return false;
    }

    /// <summary>
    /// The sub-tab's always-visible status block: what source the current data is from (live,
    /// or the cached re-read), when it's from, how old/fresh it is, whether the table is
    /// current. <paramref name="saveError"/>
    /// makes a failed SAVE visible: the read is into this session's memory, the blob must say why
    /// it isn't on disk, and nothing may claim it was.
    /// </summary>
    public StorageView Describe(InventoryTabContext ctx, StorageCacheEntry? entry, string? problem,
        string? saveError, string? cacheFile, DateTime nowUtc)
    {
        // notLive is cleared only in the live-storage branch. Cache, no-data and unknown-character
        // states all count as not live.
        bool notLive = true;
        string status;
        string detail;
        // With no character key, nothing is shown even if live storage exists, because storage
        // data is kept per character.
        if (ctx.Key is { } key)
        {
            if (ctx.LiveStorage)
            {
                var snapshot = ctx.Latest;
                notLive = false;
                status = $"Canlı · bu oturumda Worker'dan · {key.Display} · {snapshot.Storage.Count.ToString(Tr)} eşya, " +
                         $"kapasite {snapshot.StorageCapacity.ToString(Tr)}, depo altını {snapshot.StorageGold.ToString("N0", Tr)}";
                // Live data with no cache entry means the read exists only in this session's
                // memory, so the text says it was not written to the cache.
                detail = entry is null
                    ? "Son başarılı okuma: okunma zamanı bilinmiyor; bu oturumda (önbelleğe yazılamadı)"
                    : $"Son başarılı okuma: {InventoryTabText.Read(entry, nowUtc)} · son değişiklik {InventoryTabText.When(entry.ChangedUtc, nowUtc)}";
            }
            else if (entry is not null)
            {
                string why = ctx.Live ? NeedsAccess : $"canlı oyun verisi yok ({ctx.Problem})";
                status = $"Önbellek · {key.Display} · {entry.Items.Count.ToString(Tr)} eşya · " +
                         $"Worker'ın son bildirdiği {InventoryTabText.When(entry.LastLiveUtc, nowUtc)} " +
                         $"({InventoryTabText.Age(entry.LastLiveUtc, nowUtc)} önce) · {why}";
                detail = $"Son başarılı okuma: {InventoryTabText.Read(entry, nowUtc)} · son değişiklik {InventoryTabText.When(entry.ChangedUtc, nowUtc)} · " +
                         $"kapasite {entry.Capacity.ToString(Tr)}, depo altını {entry.Gold.ToString("N0", Tr)}";
            }
            else
            {
                status = ctx.Live
                    ? $"Depo verisi yok · {key.Display}: {NeedsAccess}."
                    : $"Depo verisi yok · {key.Display}: canlı oyun verisi yok ({ctx.Problem}) ve önbellekte bu karakter için kayıt yok.";
                detail = "Depocu açıldığında (şehir turu ya da elle) gelen veri burada bu karakter için saklanır. " +
                         "Depo sekmesi oyuna paket göndermez, depocuya yürümez.";
            }
        }
        else
        {
            status = "Depo: karakter bilinmiyor — oturum dünyada değil ve profilde karakter adı yok.";
            detail = "Depo verisi karakter bazında (profil + sunucu + karakter) saklanır; karakter bilinmeden gösterilmez.";
        }
        // These are appended in every branch, so a cache or save failure stays visible even while
        // live data is shown.
        if (problem is not null) detail += " · Önbellek: " + problem;
        if (saveError is not null) detail += " · " + saveError;

        bool current = IsCurrent(ctx);
        string tableLine;
        if (Current is not { } built)
        {
            tableLine = "Tablo henüz kurulmadı.";
        }
        else
        {
            string stamp = built.Manual ? "Yenile " + built.BuiltLocal.ToString("HH:mm:ss", Tr) : "ilk açılış";
            // Only the None branch builds a table with a null DataUtc, so None must stay the last
            // case, where DataUtc is not read.
            string source = built.Source == StorageTableSource.Cache
                ? $"önbellek, {InventoryTabText.When(built.DataUtc!.Value, nowUtc)} verisi ({stamp})"
                : built.Source == StorageTableSource.Live
                    ? $"Worker görüntüsü {InventoryTabText.When(built.DataUtc!.Value, nowUtc)} ({stamp})"
                    : $"boş — gösterilecek veri yoktu ({stamp})";
            // A table of a different character is flagged before anything else. The check applies
            // only when both keys are known.
            string fresh = built.Key is { } bk && ctx.Key is { } ck && bk != ck ? "başka karakterin verisi — Yenile'ye basın"
                : current ? "güncel"
                : ctx.LiveStorage && built.Source != StorageTableSource.Live ? "Worker'da bu oturumun depo verisi var — Yenile'ye basın"
                : ctx.LiveStorage ? $"Worker'da daha yeni depo verisi var ({InventoryTabText.When(ctx.Latest.Utc, nowUtc)}) — Yenile'ye basın"
                : built.Source == StorageTableSource.Live ? "bu oturumun canlı verisi değil artık — güncel değil"
                : built.Source == StorageTableSource.Cache ? "bu oturumun Worker verisi değil (önbellek)"
                : "veri yok";
            tableLine = "Tablo: " + source + " · " + fresh;
        }

        string help = string.Join(Environment.NewLine,
            status,
            string.Empty,
            "Depo verisi KARAKTER BAZINDA saklanır (profil + sunucu + karakter); başka karakterin verisi gösterilmez.",
            "Canlı: bu oturumda depocu açıldı, veri Worker'ın anlık görüntüsünden. Önbellek: son bilinen veri (eski bir oturumdan).",
            "Okuma zamanı yalnız Manager okumayı gördüyse yazılır; görmediyse 'bilinmiyor' denir (uydurulmaz).",
            "Bu sekme oyuna paket göndermez ve depocuya yürümez. Tablo ilk açılışta ve Yenile ile kurulur.",
            $"Bağlantı: {(ctx.Connection.Length > 0 ? ctx.Connection : "bilinmiyor")}.",
            cacheFile is null ? "Önbellek dosyası: —" : "Önbellek dosyası: " + cacheFile);

        return new StorageView(status, detail, tableLine, notLive, current, help,
            "Depo tablosunu Manager'daki en yeni Worker görüntüsünden yeniden kurar (bağlıyken görüntü ~4/sn akar). " +
            "Oyuna paket gönderilmez, Agent'a komut gitmez, depocuya yürünmez. " +
            "Bu oturumda depocu açılmadıysa önbellekteki son veri gösterilir.");
    }

    /// <summary>One built table. Source says where the rows come from; Signature/Session say what
    /// the Live one was built from (count + capacity + gold + every slot and qty, plus the
    /// character session) so IsCurrent can tell a repeat read apart from newer data.</summary>
    public sealed record Table(StorageTableSource Source, StorageCacheKey? Key, DateTime? DataUtc,
        DateTime BuiltLocal, string Signature, string? Session, bool Manual, int Capacity, ulong Gold);
}
