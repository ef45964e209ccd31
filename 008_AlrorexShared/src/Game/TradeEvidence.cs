/*
 * Holds a fixed, read-only evidence ledger for trade packets: one TradeRequestEvidence row per
 * outgoing trade operation in Requests, one TradeProtocolRow per known message in Protocol, and
 * text constants that explain why trade requests stay closed. RequestVerified is the per-operation
 * gate value, and MissingEvidence builds the matching explanation; both reach their row through
 * For, so every TradeCommandKind passed to them needs a row in Requests. Every request row
 * currently sets AlrorexVerified and ProductionBuilder to false, so RequestVerified returns false
 * for all nine listed kinds. Nothing here changes at run time: opening a gate means editing a
 * row's flags by hand.
 */
using System.Collections.Generic;
using System.Linq;
using Alrorex.Shared.Bot;

namespace Alrorex.Shared.Game;

/// <summary>
/// Takas paketlerinin bilgi ve kanıt defteri. İstek düğmelerinin kapıları RequestVerified değerine bakar.
/// ALROREX kayıtlarında takas örneği yok: takas opcode'u hiç yok, 0x3080'in 7 örneği parti davetidir. Bu yüzden
/// doğrulanmamış takas isteği biçimleri yalnız sahte sunucu testinde aday biçim olarak kullanılır.
/// </summary>
public static class TradeEvidence
{
    /// <summary>0x3080 davetinde takas isteği sayılan tür (kaynakta bulunamadı; varsayım).</summary>
    public const byte InviteType = 1;

    /// <summary>ALROREX kayıt taramasının özeti.</summary>
    public const string LogScan =
        "ALROREX oyun kayıtları (reports\\oyun-kayitlari, 25 dosya, 29.11–01.12.2026, salt okuma): " +
        "takas opcode'u (0x308x/0x708x/0xB08x) hiç yok; 0x3080'in 7 örneği parti daveti (tür 2/3); " +
        "0xB034'ün 33 başarı yanıtında tür yalnız 0, 2, 3, 6, 8, 15 (takas türü 4/5/13 yok); " +
        "phBot köprü kayıtları (phbot-paket) boş.";

    /// <summary>İstek düğmelerinin engel açıklamalarında tekrarlanan toplu özet.</summary>
    public const string GateSummary =
        "Bu sürümde oyuna hiçbir takas isteği gönderilmez: istek biçimleri ALROREX'da doğrulanmadı " +
        "(OasisBot'ta takas isteği kurucusu yok, ALROREX kayıtlarında takas örneği yok). Gelen istekler ve takas " +
        "penceresi sunucu verisiyle (salt okuma, OasisBot biçimi) gösterilir.";

    /// <summary>ALROREX kayıt tarayıcısında eşleşme yok.</summary>
    private const string NoSample = "ALROREX kayıtlarında örnek yok";

    /// <summary>Açmak için gereken kanıt (MissingEvidence bunu sona ekler).</summary>
    public const string Needed =
        "Açmak için gereken kanıt: kullanıcının kendi iki hesabı arasında yapılan bir takasın gerçek paket kaydı (istek + yanıt); " +
        "ardından TradeEvidence.RequestVerified ve motor kurucusu bilerek değiştirilir.";

    /// <summary>Verilen istek işleminin kanıt kaydı.</summary>
    public static TradeRequestEvidence For(TradeCommandKind kind) =>
        Requests.First(r => r.Kind == kind);

    /// <summary>İstek biçimi ALROREX'da doğrulandı mı (istek düğmesi kapısı)?</summary>
    public static bool RequestVerified(TradeCommandKind kind) => For(kind).AlrorexVerified;

    /// <summary>Engel açıklaması: eksik kanıt, kaynak, aday biçim ve gereken kanıt.</summary>
    public static string MissingEvidence(TradeCommandKind kind)
    {
        // The lookup goes through For, which uses LINQ First. A kind with no row in Requests
        // therefore throws InvalidOperationException instead of returning a message. If two rows
        // share a kind, the first one in list order wins, both here and in RequestVerified, so
        // rows must stay unique per kind for the gate and its explanation to agree.
        var evidence = For(kind);
        // Setting ProductionBuilder true on a row switches this sentence to quote that row's
        // OasisBotSource, with a full stop appended. While the flag is false, the fixed no-builder
        // sentence is used and the row's OasisBotSource text never appears in the message. All
        // nine rows are false today, so every message currently carries the no-builder sentence.
        string source = evidence.ProductionBuilder
            ? "Kaynak: OasisBot " + evidence.OasisBotSource + "."
            : "Motorda istek kurucusu yok (OasisBot kaynağı yok).";
        // The candidate sentence carries its own leading space. An empty Candidate then adds
        // nothing, and the interpolation below still leaves exactly one space before Needed. Of
        // the nine rows, Request, Cancel, Lock and Approve have a non-empty Candidate, so only
        // their messages gain an "Aday biçim" sentence. AcceptRequest, DeclineRequest, AddItem,
        // RemoveItem and SetGold pass string.Empty and skip it.
        string candidate = evidence.Candidate.Length > 0
            ? " Aday biçim: " + evidence.Candidate + " (yalnız sahte sunucu testinde)."
            : string.Empty;
        // Needed is always the last sentence, as its summary promises. The em dash separates the
        // operation name from the row's Missing text. For DeclineRequest this gives "Takas
        // isteğini reddet: istek biçimi ALROREX'da doğrulanmadı — Takas reddinin biçimi… Motorda
        // istek kurucusu yok (…). Açmak için gereken kanıt: …".
        return $"{evidence.Operation}: istek biçimi ALROREX'da doğrulanmadı — {evidence.Missing} {source}{candidate} {Needed}";
    }

    /// <summary>
    /// İstek işlemlerinin kanıt kaydı: bilinen biçim, OasisBot kaynağı, aday biçim (SilkroadDoc/vSRO),
    /// ALROREX doğrulaması, üretim kurucusu ve eksik kanıt.
    /// </summary>
    public static IReadOnlyList<TradeRequestEvidence> Requests { get; } =
    [
        new(TradeCommandKind.Request,       "Takas isteği gönder",
            "C→S ? → S→C 0xB081 [1][UID] (OasisBot yanıtı)",
            "yok (yalnız yanıt işleyicisi ExchangeStartResponse)",
            "SilkroadDoc AGENT_EXCHANGE_START: C→S 0x7081 [hedef UID u32]", AlrorexVerified: false,
            ProductionBuilder: false,
            "İstek kurucusu OasisBot'ta yok (aday yalnız SilkroadDoc/vSRO belgesi); ALROREX kayıtlarında örnek yok."),
        new(TradeCommandKind.AcceptRequest, "Takas isteğini kabul et",
            "C→S 0x3080 [1][1] → S→C 0x3085 [UID] ya da 0xB081 [1][UID]",
            "Objects\\AcceptanceRequest.cs Accept() (türsüz; parti/diriltme kabulüyle aynı bayt)", string.Empty,
            AlrorexVerified: false, ProductionBuilder: false,
            "0x3080 [1][1] tür taşımaz (aynı anda bekleyen parti/diriltme daveti varsa hangisine uygulanacağı belirsiz); " +
            "takas isteği türü (0x3080 tür 1) OasisBot'ta tanımlı değil; ALROREX kayıtlarında örnek yok."),
        new(TradeCommandKind.DeclineRequest, "Takas isteğini reddet",
            "C→S 0x3080 (takas reddi baytları bilinmiyor)",
            "yok (AcceptanceRequest.Refuse yalnız parti [2][11276] ve diriltme [1][2] yazar)", string.Empty,
            AlrorexVerified: false, ProductionBuilder: false,
            "Takas reddinin biçimi hiçbir kaynakta yok; ALROREX kayıtlarında örnek yok. " +
            "Ret gönderilmez; istek sunucuda kendiliğinden düşer (süresi bilinmiyor)."),
        new(TradeCommandKind.Cancel,        "Takası iptal et",
            "C→S ? → iki tarafa S→C 0x3088 (OasisBot)",
            "yok (yalnız iptal bildirimi ExchangeCanceledResponse)",
            "SilkroadDoc AGENT_EXCHANGE_CANCEL: C→S 0x7084 (boş) → 0xB084 [sonuç][2: hata u16]", AlrorexVerified: false,
            ProductionBuilder: false,
            "İstek kurucusu OasisBot'ta yok (aday yalnız SilkroadDoc/vSRO belgesi); ALROREX kayıtlarında örnek yok."),
        new(TradeCommandKind.AddItem, "Takasa eşya koy",
            "C→S 0x7034 tür 4 (içerik bilinmiyor) → S→C 0xB034 [1][4]…",
            "yalnız tür adı: Objects\\Inventory\\InventoryOperation.cs SP_ADD_EXCHANGE = 4", string.Empty,
            AlrorexVerified: false, ProductionBuilder: false,
            "Eşya koyma isteğinin baytları (çanta yeri? adet?) hiçbir kaynakta yok; ALROREX kayıtlarında örnek yok " +
            "(kayıtlarda 0xB034 türü 4 yok)."),
        new(TradeCommandKind.RemoveItem, "Takastan eşya çıkar",
            "C→S 0x7034 tür 5 (içerik bilinmiyor) → S→C 0xB034 [1][5]…",
            "yalnız tür adı: InventoryOperation.SP_DEL_EXCHANGE = 5", string.Empty,
            AlrorexVerified: false, ProductionBuilder: false,
            "Eşya çıkarma isteğinin baytları hiçbir kaynakta yok; ALROREX kayıtlarında örnek yok " +
            "(kayıtlarda 0xB034 türü 5 yok)."),
        new(TradeCommandKind.SetGold, "Altın teklif et",
            "C→S 0x7034 tür 13 (içerik bilinmiyor) → S→C 0xB034 [1][13]…",
            "yalnız tür adı: InventoryOperation.SP_UPDATE_EXCHANGE_GOLD = 13", string.Empty,
            AlrorexVerified: false, ProductionBuilder: false,
            "Altın teklifi isteğinin baytları hiçbir kaynakta yok; ALROREX kayıtlarında örnek yok " +
            "(kayıtlarda 0xB034 türü 13 yok)."),
        new(TradeCommandKind.Lock,          "Kilitle (ilk onay)",
            "C→S ? → karşı tarafa bildirim ?",
            "yok",
            "SilkroadDoc AGENT_EXCHANGE_CONFIRM: C→S 0x7082 (boş) → 0xB082 [sonuç][2: hata u16]; karşı tarafa 0x3086 (boş)", AlrorexVerified: false,
            ProductionBuilder: false,
            "İstek kurucusu OasisBot'ta yok (aday yalnız SilkroadDoc/vSRO belgesi); ALROREX kayıtlarında örnek yok."),
        new(TradeCommandKind.Approve,       "Son onay",
            "C→S ? → iki taraf onaylayınca S→C 0x3087 (OasisBot)",
            "yok (yalnız tamamlanma bildirimi ExchangeApprovedResponse)",
            "SilkroadDoc AGENT_EXCHANGE_APPROVE: C→S 0x7083 (boş) → 0xB083 [sonuç][2: hata u16]", AlrorexVerified: false,
            ProductionBuilder: false,
            "İstek kurucusu OasisBot'ta yok (aday yalnız SilkroadDoc/vSRO belgesi); ALROREX kayıtlarında örnek yok."),
    ];

    /// <summary>Takas penceresinin sunucu protokolü kaydı.</summary>
    public static IReadOnlyList<TradeProtocolRow> Protocol { get; } =
    [
        new("0x3080 tür 1", "S→C", "[tür=1][isteyen UID u32]",
            "Paket düzeni OasisBot AcceptanceRequest.FromPacket; 'tür 1 = takas' kaynakta bulunamadı (OasisBot " +
            "InviteRequestType'ta 1 yok; SilkroadDoc'ta 0x3080 sayfası yok) — G13 sözleşmesi varsayımı",
            "yok (7 örnek, hepsi tür 2/3)",
            "gelen takas isteği olarak listelenir (bildirim); yanıt gönderilmez; " +
            "bekleyen parti/diriltme davetinin yerine geçmez"),
        new("0xB081", "S→C", "[sonuç][1: UID u32]",
            "OasisBot ExchangeStartResponse", "yok",
            "ayrıştırılır: takas penceresi açıldı / isteğimiz reddedildi (ret kodu anlamı yok)"),
        new("0x3085", "S→C", "[karşı UID u32]",
            "OasisBot ExchangeStartedResponse", "yok",
            "ayrıştırılır: takas penceresi açıldı"),
        new("0x308C", "S→C", "[sahip UID u32][adet] × { [çanta yeri (yalnız sahibi bizsek)][takas yeri][eşya (InventoryItem, yer 0xFF)] }",
            "OasisBot ExchangeUpdateItemsResponse + ExchangeInstance.UpdateItems + ExchangeItem.FromPacket + InventoryItem.FromPacket(0xFF). " +
            "(SilkroadDoc UPDATE_ITEMS çanta yerini her eşyada gösterir: çelişki, OasisBot uygulanır)",
            "yok",
            "ayrıştırılır; paket tam tüketilmezse liste 'okunamadı' (liste gösterilmez, kilit/onay verilmez); " +
            "içerik değişince sürüm artar, iki tarafın kilit/onayı düşer"),
        new("0x3087", "S→C", "(içerik okunmaz)",
            "OasisBot ExchangeApprovedResponse ('Exchange completed')", "yok",
            "yalnız açık pencerede: iki tarafın son onayı sunucuca doğrulandı → Tamamlandı (açık pencere yoksa yok sayılır)"),
        new("0x3088", "S→C", "(içerik okunmaz)",
            "OasisBot ExchangeCanceledResponse", "yok",
            "takas iptal edildi (iptal eden pakette yok)"),
        new("0xB034 [1][4|5|13]", "S→C", "tür baytı; içerik bilinmiyor",
            "OasisBot InventoryOperation SP_ADD_EXCHANGE / SP_DEL_EXCHANGE / SP_UPDATE_EXCHANGE_GOLD " +
            "(işleyici yok)",
            "yok (kayıtlarda tür 0, 2, 3, 6, 8, 15)",
            "tanınır, içeriği okunmaz; kendi teklifimiz değişti sayılır (sürüm artar, kilit/onay düşer)"),
        new("0x3086 / 0x3089 / 0xB082–0xB084", "S→C",
            "SilkroadDoc: (boş) / [tür][1: yer+eşya | 2: altın u64] / [sonuç][2: hata u16]",
            "Yalnız SilkroadDoc (vSRO); OasisBot'ta yok (0x3089 için yalnız ExchangeUpdateType enum'u)", "yok",
            "ÜRETİMDE OKUNMAZ (hiçbir bayt okunmadan geçilir): karşı tarafın kilidi/altını 'bilinmiyor'. " +
            "Sahte sunucu testinde aday biçim olarak verilir"),
        new("0x3080 [1][1]", "C→S", "[1][1]",
            "OasisBot AcceptanceRequest.Accept (türsüz)", "yok (takas için)",
            "kurucu var ama GÖNDERİLMEZ (ALROREX'da doğrulanmadı); parti/diriltme yolu değişmedi"),
        new("0x7081 / 0x7082 / 0x7083 / 0x7084",
            "C→S", "SilkroadDoc: [hedef UID] / (boş) / (boş) / (boş)",
            "Yalnız SilkroadDoc (vSRO); OasisBot'ta yok", "yok",
            "üretimde kurucu YOK (gönderilemez); yalnız sahte sunucu testinde kapı test içinde açılır"),
        new("0x7034 tür 4 / 5 / 13", "C→S", "bilinmiyor",
            "Yalnız OasisBot InventoryOperation tür adları", "yok",
            "kurucu YOK (gönderilemez)"),
    ];
}
