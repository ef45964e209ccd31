/*
 * Holds the stall protocol evidence and the gate that keeps every stall request unsent.
 * RequestVerified returns false for every kind, so AnyClosed is true and CommandBlock returns text
 * for each command that needs at least one request. Name, Opcode, UpdateType and Packet combine
 * into the reason text that MissingEvidence builds, and CommandBlock and the panel reuse it. The
 * evidence table is built once, when the type initializes, from fixed server-side rows plus one
 * closed request row per kind. CodeText turns close codes into readable panel text and falls back
 * to the hex value.
 */
using Alrorex.Shared.Bot;

namespace Alrorex.Shared.Game;

/// <summary>
/// Paket evidence for the stall feature: every protocol fact carries
/// its source, and every request the ALROREX server never confirmed stays closed.
/// </summary>
public static class StallEvidence
{
    // ---- evidence sources ---------------------------------------------------
    public const string SilkroadDoc = "SilkroadDoc wiki AGENT_STALL_* (vSRO)";
    /// <summary>
    /// These source strings are joined verbatim into MissingEvidence and into the row sources, so
    /// editing one changes every reason shown for a request.
    /// </summary>
    public const string OasisBotNote = "OasisBot 89de03c5: tezgâh istek/yanıt işleyicisi yok (yalnız SpawnedPlayerStall.cs, ChatType.Stall = 9)";
    public const string Logs = "ALROREX oyun kayıtları (25 dosya, 29.11–01.12.2026)";

    public const string ShortReasonText = "tezgâh istek biçimi ALROREX'da doğrulanmadı (gerçek 0x70B1/0x70BA/0x70B2 örneği yok)";
    /// <summary>
    /// Banner shown while the gate is closed; it lists the same request kinds that Name covers.
    /// </summary>
    public const string GateClosedBanner = "Kapı kapalı: tezgâh istekleri (kur, eşya ekle/güncelle/çıkar, satışa aç, başlık, kapat) ALROREX'da doğrulanmadı — oyuna hiçbir tezgâh paketi gönderilmez. Satış listesi ve otomatik tezgâh ayarları kaydedilir; ayrıntı: Kanıt sekmesi.";
    public const string NotificationKind = "Tezgâh";

    /// <summary>
    /// Every stall request is DRAFT until a ALROREX client + server log capture
    /// proves its layout and reply. Closed.
    /// </summary>
    public static bool RequestVerified(StallRequestKind kind) => false;

    /// <summary>
    /// Create and Destroy have their own opcodes, and every other kind shares 0x70BA. For shared
    /// kinds, the UpdateType byte tells the requests apart, which matches the first body byte in
    /// RequestLayout.
    /// </summary>
    public static ushort Opcode(StallRequestKind kind) =>
        (ushort)(kind switch
        {
            StallRequestKind.Create => 0x70B1,
            StallRequestKind.Destroy => 0x70B2,
            _ => 0x70BA,
        });

    /// <summary>The common request update type; null where no single type applies.</summary>
    public static byte? UpdateType(StallRequestKind kind) => kind switch
    {
        StallRequestKind.UpdateItem => 1,
        StallRequestKind.AddItem => 2,
        StallRequestKind.RemoveItem => 3,
        StallRequestKind.SetOpen => 5,
        StallRequestKind.Rename => 7,
        _ => null,
    };

    /// <summary>
    /// The default branch supplies the title-change label, so Rename and any enum value not listed
    /// here all get that text.
    /// </summary>
    public static string Name(StallRequestKind kind) => kind switch
    {
        StallRequestKind.Create => "Tezgâhı kur",
        StallRequestKind.Destroy => "Tezgâhı kapat",
        StallRequestKind.UpdateItem => "Eşya fiyat/adet güncelle",
        StallRequestKind.AddItem => "Eşya ekle",
        StallRequestKind.RemoveItem => "Eşya çıkar",
        StallRequestKind.SetOpen => "Satışa aç / durdur",
        _ => "Başlığı değiştir",
    };

    /// <summary>
    /// Kinds with an update type print the shared opcode plus the type, so SetOpen gives "0x70BA
    /// tür 5". Create and Destroy print their own opcode as four hex digits, so Destroy gives
    /// "0x70B2".
    /// </summary>
    public static string Packet(StallRequestKind kind) => UpdateType(kind) is { } updateType
        ? $"0x70BA tür {updateType}"
        : $"0x{Opcode(kind):X4}";

    /// <summary>Why this request stays closed, for every place that shows it.</summary>
    public static string MissingEvidence(StallRequestKind kind) =>
        Name(kind) + " isteği (" + Packet(kind) + ") ALROREX'da doğrulanmadı: biçim yalnız " +
        SilkroadDoc + " sayfasında; " + OasisBotNote + "; " + Logs + " içinde bu isteğin " +
        "ve yanıtının örneği yok. Tahmini paket gönderilmez. Gereken kanıt: gerçek istemcinin " +
        "bu isteği ve sunucu yanıtı (phBot köprüsü AlrorexPaketKopru ile yakalama).";

    /// <summary>True while at least one stall request stays closed (always here).</summary>
    public static bool AnyClosed => Kinds.Any(k => !RequestVerified(k));

    /// <summary>
    /// Enum.GetValues sorts by the underlying value, and that order is used for the request rows.
    /// This initializer is placed above Rows on purpose: static initializers run in text order, so
    /// BuildRows would see a null Kinds if Rows came first.
    /// </summary>
    public static IReadOnlyList<StallRequestKind> Kinds { get; } = Enum.GetValues<StallRequestKind>();

    // ---- command state machine -----------------------------------------------

    /// <summary>
    /// Which requests a panel command needs, in the order the evidence chain
    /// would have to prove them.
    /// </summary>
    public static IReadOnlyList<StallRequestKind> RequestsFor(StallCommandKind kind) => kind switch
    {
        StallCommandKind.Open => [StallRequestKind.Create, StallRequestKind.AddItem, StallRequestKind.SetOpen],
        StallCommandKind.Close => [StallRequestKind.Destroy],
        StallCommandKind.Pause => [StallRequestKind.SetOpen],
        StallCommandKind.SetTitle => [StallRequestKind.Rename],
        StallCommandKind.AddItem => [StallRequestKind.SetOpen, StallRequestKind.AddItem],
        StallCommandKind.UpdateItem => [StallRequestKind.SetOpen, StallRequestKind.UpdateItem],
        StallCommandKind.RemoveItem => [StallRequestKind.SetOpen, StallRequestKind.RemoveItem],
        _ => Array.Empty<StallRequestKind>(),
    };

    /// <summary>
    /// All is true on an empty list. A command that falls to the empty default in RequestsFor
    /// therefore counts as verified, and CommandBlock returns null for it.
    /// </summary>
    public static bool CommandVerified(StallCommandKind kind) => RequestsFor(kind).All(RequestVerified);

    /// <summary>
    /// The panel state-machine block: the first closed request the command needs,
    /// as readable text; null while every request is proven.
    /// </summary>
    public static string? CommandBlock(StallCommandKind kind)
    {
        // The requests are checked in the order RequestsFor gives them. For Open this is Create,
        // then AddItem, then SetOpen, so the block names Create first, with packet "0x70B1".
        var closed = RequestsFor(kind).FirstOrDefault(k => !RequestVerified(k));
        // FirstOrDefault returns the enum's zero value when nothing is closed, and that value
        // cannot be told apart from a real closed request. This check is what decides whether
        // closed may be used at all.
        if (!RequestsFor(kind).Any(k => !RequestVerified(k))) return null;
        return "Kapalı — " + MissingEvidence(closed);
    }

    // ---- packet table ---------------------------------------------------------

    public static IReadOnlyList<StallEvidenceRow> Rows { get; } = BuildRows();

    /// <summary>
    /// The fixed rows describe server messages and spawn data, each tagged Verified, SourceOnly or
    /// None. They pass false for both trailing flags. Request rows pass true and then
    /// RequestVerified's result, which is always false.
    /// </summary>
    private static IReadOnlyList<StallEvidenceRow> BuildRows()
    {
        // The sample counts and codes in these evidence strings are display text only; nothing in
        // this class parses them.
        var rows = new List<StallEvidenceRow>
        {
            new("Başka oyuncu tezgâhı açtı (başlık + süs)", "S→C", "0x30B8 [uid u32][başlık u16+UTF-8][süs u32]", SilkroadDoc + " ENTITY_CREATE",
                "233/233 örnek biçime uydu; uid her örnekte görünen oyuncu; süs 3847 = ITEM_MALL_BOOTH_MOB_MANGYANG (×25), 0 (×208)",
                StallEvidenceLevel.Verified, false, false),
            new("Tezgâh kapandı (kod)", "S→C", "0x30B9 [uid u32][kod u16]", SilkroadDoc + " ENTITY_DESTROY + StallErrorCode",
                "238/238 örnek; her biri tezgâhı bilinen oyuncu için; 0x3C17 CLOSED_BY_HOST ×169, 0x3C15 HOST_LEFT ×69; hiçbiri görüş dışına çıkışla (0x3016) birlikte değil",
                StallEvidenceLevel.Verified, false, false),
            new("Tezgâh başlığı değişti", "S→C", "0x30BB [uid u32][başlık u16+UTF-8]", SilkroadDoc + " ENTITY_NAME",
                "1/1 örnek (02:53:03, görünen oyuncu)", StallEvidenceLevel.Verified, false, false),
            new("Görünmede açık tezgâh", "görünme", "0x3015/0x3019 oyuncu: etkileşim 3 → [başlık][süs u32]", "OasisBot SpawnedPlayer.cs + SpawnedPlayerStall.cs",
                "G07: 86 oyuncu, 13 tezgâh başlığı uyarısız; G13-E: 238 kapanışın 238'inde başlık görünmeden ya da 0x30B8'den biliniyordu",
                StallEvidenceLevel.Verified, false, false),
            new("Kendi tezgâhımız kuruldu", "S→C", "0xB0B1 [sonuç][kod u16 (sonuç 2)]", SilkroadDoc + " CREATE",
                "örnek yok (C>S 0x70Bx ve yanıtı kayıtlarda hiç geçmiyor)",
                StallEvidenceLevel.SourceOnly, false, false),
            new("Kendi tezgâhımız kapandı", "S→C", "0xB0B2 [sonuç][kod u16 (sonuç 2)]", SilkroadDoc + " DESTROY",
                "örnek yok (C>S 0x70Bx ve yanıtı kayıtlarda hiç geçmiyor)",
                StallEvidenceLevel.SourceOnly, false, false),
            new("Tezgâh güncellemesi (eşya listesi, satışa açık, başlık)", "S→C", "0xB0BA [sonuç][tür]… (eşya listesi 0xFF ile biter)", SilkroadDoc + " UPDATE",
                "örnek yok (C>S 0x70Bx ve yanıtı kayıtlarda hiç geçmiyor)",
                StallEvidenceLevel.SourceOnly, false, false),
            new("Müşteri girdi/çıktı, SATIŞ bildirimi", "S→C", "0x30B7 [eylem] 1/2: [uid]; 3: [yer][alıcı adı][eşya listesi]", SilkroadDoc + " ENTITY_ACTION",
                "örnek yok (karakter tezgâh açmadı)", StallEvidenceLevel.SourceOnly, false, false),
            new("Satılan eşyanın çanta/altın değişimi", "S→C", "0xB034 türü? / 0x304E", "OasisBot InventoryOperation'da tezgâh türü yok",
                "örnek yok; altın değişimi satış bildirimine 'satış geliri' olarak bağlanır", StallEvidenceLevel.None, false, false),
            new("Tezgâh sohbeti", "S→C", "0x3026 tür 9", "OasisBot ChatType.Stall = 9",
                "kayıtlarda tür 9 sohbet yok (0 örnek)", StallEvidenceLevel.SourceOnly, false, false),
        };

        // Client→server request rows, one per kind, always closed.
        foreach (var kind in Kinds)
        {
            // Each request row takes its layout and reply opcode from RequestLayout. Its level is
            // always SourceOnly, because the logs contain no sample of the request.
            rows.Add(new StallEvidenceRow(
                Name(kind), "C→S", RequestLayout(kind),
                SilkroadDoc + "; OasisBot'ta istek kurucusu yok",
                "örnek yok (C>S 0x70Bx ve yanıtı kayıtlarda hiç geçmiyor)",
                StallEvidenceLevel.SourceOnly,
                true,
                RequestVerified(kind)));
        }
        // The table is ten fixed rows followed by one row per enum value, in Kinds order.
        return rows;
    }

    /// <summary>
    /// Each layout is written as request opcode, bracketed body fields, an arrow, then the reply
    /// opcode. The leading number inside 0x70BA bodies must match UpdateType, for example 3 for
    /// RemoveItem. The default branch covers Rename.
    /// </summary>
    private static string RequestLayout(StallRequestKind kind) => kind switch
    {
        StallRequestKind.Create => "0x70B1 [başlık u16+metin] → 0xB0B1",
        StallRequestKind.Destroy => "0x70B2 (gövde yok) → 0xB0B2",
        StallRequestKind.UpdateItem => "0x70BA [1][yer][adet u16][fiyat u64][u16] → 0xB0BA",
        StallRequestKind.AddItem => "0x70BA [2][yer][çanta yeri][adet u16][fiyat u64][ağ grubu u32][u16] → 0xB0BA",
        StallRequestKind.RemoveItem => "0x70BA [3][yer][u16] → 0xB0BA",
        StallRequestKind.SetOpen => "0x70BA [5][açık bool][u16] → 0xB0BA",
        _ => "0x70BA [7][başlık u16+metin] → 0xB0BA (+0x30BB)",
    };

    /// <summary>CLOSE error codes (SilkroadDoc StallErrorCode), readable in the panel.</summary>
    public static string CodeText(ushort code) => code switch
    {
        0x3C17 => "sahibi kapattı (0x3C17 CLOSED_BY_HOST)",
        0x3C15 => "sahibi ayrıldı (0x3C15 HOST_LEFT)",
        0x3C08 => "geçersiz fiyat (0x3C08; SilkroadDoc: 1–1.000.000.000)",
        0x3C0C => "satılacak eşya yok (0x3C0C)",
        0x3C0E => "tezgâh kapalı (0x3C0E)",
        0x3C16 => "bu durumda tezgâh açılamaz (0x3C16)",
        0x3C18 => "müşteri sınırı dolu (0x3C18)",
        0x3C2B => "tezgâh kuruluyor/düzenleniyor (0x3C2B)",
        0x3C34 => "binek/taşıttayken açılamaz (0x3C34)",
        0x3C38 => "başlıkta geçersiz karakter (0x3C38)",
        0x3C39 => "katil durumundayken açılamaz (0x3C39)",
        0x3C3B => "meslek kıyafetiyle açılamaz (0x3C3B)",
        0x3C41 => "tezgâh ağına kayıt başarısız (0x3C41)",
        _ => $"kod 0x{code:X4}",
    };
}
