using System.Globalization;
using TallaRa.Data;

namespace TallaRa.ViewModels;

/// <summary>
/// Avatar tablosunun (karakter penceresi → Avatar Kutusu) birikmiş durumu.
/// </summary>
/// <remarks>
/// Tablo salt en son Worker görüntüsünden okunur; oyuna paket
/// gönderilmez, Agent'a komut gitmez.
///
/// Kaynak ve kapsam: 0x3013 karakter verisi ile oturum içi avatar takma/çıkarma
/// yanıtları (0xB034 türü 0x23 = avatar→çanta, 0x24 = çanta→avatar; biçim OasisBot'tan
/// alındı ve ALROREX'da CANLI DOĞRULANMADI — 25 gerçek oyun kaydında bu türler hiç
/// görülmedi). Bu güncelleme motor değişikliğiyle Worker yeniden kurulunca başlar;
/// çalışan eski Worker'da liste giriş anındaki hâlde kalır.
/// </remarks>
public sealed class AvatarTabState
{
    /// <summary>Kısa üst bildirimi.</summary>
    public const string SourceNote = "Kaynak: girişteki karakter verisi (0x3013) + oturum içi takma/çıkarma (0xB034 0x23/0x24; OasisBot biçimi, ALROREX'da canlı doğrulanmadı, yeni Worker gerekir). Tablo yalnız ilk açılışta ve Yenile ile kurulur; oyuna paket gönderilmez.";

    /// <summary>Açılış hatasında gösterilen tam metin.</summary>
    public const string SourceNoteLong = "Kaynak: girişteki karakter verisi (0x3013) ve oturum içi avatar takma/çıkarma yanıtları (0xB034 tür 0x23 avatar → çanta, 0x24 çanta → avatar; biçim OasisBot'tan, ALROREX'da canlı doğrulanmadı: 25 gerçek oyun kaydında bu türler hiç görülmedi). Bu işleme motor değişikliğiyle yeni Worker kurulunca başlar; eski Worker'da liste giriş anındaki hâldir. Tablo yalnız ilk açılışta ve Yenile ile kurulur; Yenile oyuna paket göndermez, Agent'a komut göndermez. Blue/özel değerler ve kalan süre Worker görüntüsünde taşınmadığı için gösterilmez.";

    /// <summary>
    /// The Turkish culture formats the build time and the item count shown in the status line.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Tabloda bekleyen satırlar; henüz kurulmadıysa boş.</summary>
    public IReadOnlyList<AvatarRow> Rows { get; private set; } = [];

    /// <summary>Açılış/yenile asgari bilgisi.</summary>
    public string Message { get; private set; } = "";

    /// <summary>Tablonun kurulmuş nüshası; yoksa null.</summary>
    public Table? Current { get; private set; }

    /// <summary>Tablo kuruldu mu?</summary>
    public bool Built => Current is not null;

    /// <summary>Veri damgasını içerikten türet (aynı görüntü → aynı imza).</summary>
    public static string SignatureOf(IReadOnlyList<Alrorex.Shared.Game.ItemView> avatars)
        => StorageCacheEntry.SignatureOf(0, 0UL, avatars);

    /// <summary>Tablo yokken göster; kurulmuşsa hiçbir şey yapma.</summary>
    public bool Show(InventoryTabContext ctx, DateTime nowLocal, Func<string, string> gameText)
    {
        // Show never replaces an existing table, even a stale one. Only Refresh rebuilds it, and
        // with no live data nothing is built, so the table stays unbuilt.
        if (Current is not null || !ctx.Live) return false;
        Build(ctx.Latest, nowLocal, manual: false, gameText);
        return true;
    }

    /// <summary>
    /// En son Worker kopyasından yeniden kur.
    /// </summary>
    /// <returns>Kurulduysa true; canlı veri yoksa tablo hiç dokunulmaz (false).</returns>
    public bool Refresh(InventoryTabContext ctx, DateTime nowLocal, DateTime nowUtc, Func<string, string> gameText)
    {
        // With no live data, Rows and Current keep their previous values and only Message changes,
        // so an older table stays visible.
        if (!ctx.Live)
        {
            Message = $"Yenile: canlı oyun verisi yok ({ctx.Problem}); tablo değişmedi. Oyuna paket gönderilmedi.";
            return false;
        }
        Build(ctx.Latest, nowLocal, manual: true, gameText);
        Message = $"Yenile: tablo Worker'ın {InventoryTabText.When(ctx.Latest.Utc, nowUtc)} görüntüsünden kuruldu. Oyuna paket gönderilmedi.";
        return true;
    }

    /// <summary>Tabloyu kapatır.</summary>
    public void Close()
    {
        // After Close, Current is null, so the next Show builds the table again from live data.
        Current = null;
        Rows = [];
        Message = "";
    }

    private void Build(Alrorex.Shared.Game.WorldSnapshot w, DateTime nowLocal, bool manual,
        Func<string, string> gameText)
    {
        // Rows are sorted by slot and copied into a new list, so the table keeps the order and
        // content it had when it was built.
        Rows = w.Avatars.OrderBy(i => i.Slot).Select(i => new AvatarRow(i, gameText)).ToList();
        Current = new Table(
            w.Character?.Name,
            w.Character?.Server,
            w.Utc,
            nowLocal,
            SignatureOf(w.Avatars),
            manual);
    }

    /// <summary>Avatar tablosu + durum satırı.</summary>
    public AvatarView Describe(InventoryTabContext ctx, DateTime nowUtc)
    {
        string state;
        // This starts as true so that the unbuilt and not-live cases also ask for a refresh.
        var requireLiveRefresh = true;
        if (Current is null)
        {
            state = ctx.Live
                ? "Avatar tablosu henüz kurulmadı: Yenile'ye basın."
                : $"Canlı avatar verisi yok — {ctx.Problem}.";
        }
        else
        {
            // Both server and character must be non-empty, otherwise the row shows "karakter ?".
            var who = !string.IsNullOrEmpty(Current.Server) && !string.IsNullOrEmpty(Current.Character)
                ? $"{Current.Server} / {Current.Character}"
                : "karakter ?";
            var when = Current.Manual ? "Yenile" : "ilk açılış";
            var snapshot = $"Son yenileme: {Current.BuiltLocal.ToString("HH:mm:ss", Tr)} ({when}) · " +
                           $"Worker görüntüsü {InventoryTabText.When(Current.DataUtc, nowUtc)} · {who} · " +
                           (Rows.Count == 0 ? "giyili avatar yok" : $"{Rows.Count.ToString(Tr)} avatar eşyası");
            // A null key never counts as another character. Server and character names are
            // compared ordinally, so names that differ only in case count as different.
            var otherCharacter = ctx.Key is { } key &&
                                 (!string.Equals(key.Character, Current.Character, StringComparison.Ordinal) ||
                                  !string.Equals(key.Server, Current.Server, StringComparison.Ordinal));
            // The checks run in a fixed order: no live data, then another character, then changed
            // content. Only when all three pass is a refresh no longer required.
            if (!ctx.Live)
            {
                state = snapshot + " · güncel değil: " + ctx.Problem;
            }
            else if (otherCharacter)
            {
                state = snapshot + " · başka karakterin verisi — Yenile'ye basın";
            }
            else if (SignatureOf(ctx.Latest.Avatars) != Current.Signature)
            {
                state = snapshot + " · Worker'da farklı avatar verisi var — Yenile'ye basın";
            }
            else
            {
                state = snapshot;
                requireLiveRefresh = false;
            }
        }

        // An empty connection string is shown as "bilinmiyor".
        var text = string.Join(Environment.NewLine,
            state,
            "",
            "Avatar envanteri Worker'ın bildiğidir (kendi karakter verisi). " + SourceNoteLong,
            "Yuva adı eşyanın türünden (Media.pk2 ItemData) çıkarılır; yer numarası sunucunun bildirdiğidir.",
            $"Bağlantı: {(ctx.Connection.Length > 0 ? ctx.Connection : "bilinmiyor")}.");
        return new AvatarView(state, requireLiveRefresh, text,
            "Avatar tablosunu Manager'daki en yeni Worker görüntüsünden yeniden kurar. " +
            "Oyuna paket gönderilmez, Agent'a komut gitmez.");
    }

    /// <summary>
    /// Kurulmuş tablonun nüshası; yenilenince <see cref="Table.BuiltLocal"/>
    /// artar ki aynı görünen bir yenileme de görünür hâle gelir.
    /// </summary>
    public sealed record Table(
        string? Character,
        string? Server,
        DateTime DataUtc,
        DateTime BuiltLocal,
        string Signature,
        bool Manual);
}
