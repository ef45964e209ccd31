/*
 * Builds the fixed catalog that the notifications page reads: which notification kinds exist,
 * which can actually be detected, and which user-log filters can be offered. Each entry records
 * the evidence for how it is detected, or the reason it cannot be. Events are built once by Build
 * when the type is initialized, and the lookup members all read that list. LogFilters is a
 * separate fixed array that FindFilter searches. Because static initializers run in source order,
 * EngineWatcherAttached must stay above Events, and Events must stay above AllKinds.
 */
using System.Linq;

namespace Alrorex.Shared.Bot;

/// <summary>
/// Bildirim/logdan çıkarma olayları ve günlük süzgeçlerinin listesi — Bildirimler sayfasının tek kaynağı.
/// Bir olay/süzgeç kodlu değilse (veri yolu yoksa) <see cref="NotificationEventInfo.Detected"/> /
/// <see cref="LogFilterInfo.Available"/> false olur ve yanında nedeni verilir.
/// </summary>
public static class NotificationCatalog
{
    /// <summary>
    /// These strings are the Kind keys that Find and IsDetected match ordinally, with exact case
    /// and diacritics. Changing a value changes the key that callers must pass. Each constant is
    /// used by exactly one entry in Build, so every kind is unique.
    /// </summary>
    public const string Death = "Ölüm";
    public const string LevelUp = "Seviye";
    public const string Whisper = "Fısıltı";
    public const string Gm = "GM";
    public const string Notice = "Duyuru";
    public const string Invite = "Davet";
    public const string Unique = "Unique";
    public const string RareDrop = "Nadir eşya";
    public const string InventoryFull = "Envanter dolu";
    public const string PetDied = "Pet";
    public const string Condition = "Koşul";
    public const string Return = "Dönüş";
    public const string PlayerAttack = "Oyuncu saldırısı";
    public const string Stall = "Tezgâh";
    public const string ItemDrop = "Eşya düşmesi";
    public const string CharacterSelect = "Karakter seçimi";
    public const string Disconnect = "Bağlantı kesildi";
    public const string Joined = "Oyuna giriş";
    public const string Alchemy = "Simya";
    public const string GmSpawn = "GM görünmesi";
    public const string QuestDone = "Görev tamamlandı";
    public const string PvpKill = "PvP öldürme";
    public const string PvpDeath = "PvP ölümü";

    /// <summary>
    /// Passed as the unavailable reason for the three entries that depend on the watcher (ItemDrop,
    /// PvpKill, PvpDeath), and only when EngineWatcherAttached is false.
    /// </summary>
    private const string NotificationWatcherDetachedReason =
        "Worker'da bildirim gözcüsü bağlı değil (Engine NotificationWatcher kodlandı ve test edildi; Worker\\WorkerGameHost.Attach kancası ana ajanın — G16-C teslimi 'ANA AJANA ÖNERİ'). Bağlanana kadar olay üretilmez.";

    /// <summary>
    /// Evaluated on every read. Build reads it only once, so the Stall entry keeps whatever value
    /// it had when the type was initialized, even if the stall evidence changes later.
    /// </summary>
    public static bool OwnStallPossible => Alrorex.Shared.Game.StallEvidence.CommandVerified(StallCommandKind.Open);

    /// <summary>
    /// Builds the 23 entries in display order. For each entry the last positional argument is the
    /// reason text: it is null whenever the detected flag is true, and set only when the flag is
    /// false. Entries that can never be detected pass "—" as their evidence. ManagerSide marks
    /// entries whose events come from Manager summaries of Worker output rather than from game
    /// packets.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyList<NotificationEventInfo> Build()
    {
        // The flag is read into a local once, so the detected flag and the reason of all three
        // watcher-dependent entries agree with each other. For example, when it is true all three
        // get Detected = true and a null reason.
        bool attached = EngineWatcherAttached;
        return new[]
        {
            new NotificationEventInfo(ItemDrop, "Eşya düşmesi (öldürdüğünüz canavardan)",
                "Drop",
                attached,
                "0x3015 eşya görünmesinin düşüren UID'si (30.11.2026 canlı kayıtta = ölen canavar) + 0xB070/0xB071 öldüren vuruş bayrağı 0x80 (30.11.2026 canlı doğrulandı) bizim eylemimizden. Eşyanın sahipliği (toplama hakkı) ALROREX'da doğrulanmadı; yalnız 'kim öldürdü' bilinir.",
                attached ? null : NotificationWatcherDetachedReason),
            new NotificationEventInfo(RareDrop, "Nadir eşya (yerde)",
                "Nadir",
                true,
                "0x3015/0x3019 eşya görünmesi; Media.pk2 ItemData nadirlik (SOX) bilgisi. Sahibi kim olursa olsun yerde görülen nadir eşya."),
            new NotificationEventInfo(CharacterSelect, CharacterSelect,
                "Karakter Seçin",
                true,
                "Worker giriş özeti: 'Karakter seçiliyor: …', 'Karakter seçildi: …', 'Karakter seçimi bekleniyor' (29.11–01.12.2026 gerçek günlüklerde 30+ kez). Manager üretir.",
                ManagerSide: true),
            new NotificationEventInfo(Death, "Karakter ölümü",
                "Karakter Ölümü",
                true,
                "0x30BF yaşam = 2 (kendi karakter); 30.11.2026 02:12:03 canlı ölüm günlükte."),
            new NotificationEventInfo(LevelUp, "Seviye atlama",
                LevelUp,
                true,
                "0x3056 deneyim + Media.pk2 LevelData eşikleri."),
            new NotificationEventInfo(Disconnect, "Bağlantı kesilince",
                "Bağlantı Kesilince",
                true,
                "Worker özeti 'Bağlantı kesildi — …' / 'Bağlantı koptu: …' (uyarı/hata düzeyi; kullanıcının çıkışı bilgi düzeyindedir ve sayılmaz). 01.12.2026 18:54:38 gerçek kopma günlükte. Manager üretir.",
                ManagerSide: true),
            new NotificationEventInfo(Joined, Joined,
                "Oyuna giriş yaptı",
                true,
                "Worker özeti 'Oyuna girildi: …' (dünyaya giriş doğrulandı; gerçek günlüklerde 30+ kez). Manager üretir.",
                ManagerSide: true),
            new NotificationEventInfo(Alchemy, "Simya bitince",
                "Simya bitince",
                false,
                "—",
                "Simya motoru yok: 0xB150/0xB151 yalnız paket adı tablosunda, yanıtı ayrıştırılmıyor; Simya bölümü uygulanmadı."),
            new NotificationEventInfo(Whisper, "Özel mesaj (fısıltı)",
                "Özel mesajlarda",
                true,
                "0x3026 tür 2 (ALROREX biçimi 30.11.2026 canlı doğrulandı). Sohbet › Engelle listesindeki oyuncunun fısıltısı bildirim üretmez."),
            new NotificationEventInfo(GmSpawn, "GM görününce",
                "GM belirince",
                false,
                "—",
                "Oyuncu görünme verisinde GM bayrağı yok (Parsers.ReadPlayerSpawn; OasisBot SpawnedPlayer'da da yok — GM bayrağı yalnız kendi karakter verisinde, 0x3013). Dolaylı işaretler (gövde durumu 3/4, adı '[GM]') ALROREX'da hiç görülmedi/doğrulanmadı. GM sohbet iletisi ayrı türdür ('GM iletisi')."),
            new NotificationEventInfo(QuestDone, "Görev tamamlanınca",
                QuestDone,
                false,
                "—",
                "Görev motoru yok: karakter verisindeki görev listesi atlanıyor, görev tamamlama paketi ayrıştırılmıyor; Görev bölümü uygulanmadı."),
            new NotificationEventInfo(Stall, "Tezgâh ürünü satılınca",
                "Tezgah ürünü satıldı",
                OwnStallPossible,
                "0x30B7 tür 3 satış bildirimi (SilkroadDoc; ALROREX'da örnek yok) — yalnız kendi tezgâhımız açıkken.",
                OwnStallPossible ? null : "Kendi tezgâhımız açılamıyor: tezgâh istekleri ALROREX'da doğrulanmadı, kapı kapalı (G13-E StallEvidence); bu yüzden satış olmaz."),
            new NotificationEventInfo(PvpKill, "PvP: oyuncu öldürdüğümde",
                "PvP kills",
                attached,
                "Oyuncuya bizim öldüren vuruşumuz (0xB070/0xB071 bayrak 0x80) + 0x30BF ölüm. Biçim canavar öldürmelerinde canlı doğrulandı; PvP canlı görülmedi.",
                attached ? null : NotificationWatcherDetachedReason),
            new NotificationEventInfo(PvpDeath, "PvP: bir oyuncu beni öldürünce",
                "—",
                attached,
                "Ölümümüz (0x30BF) ve öldüren vuruşu (0x80) yapan görünür bir oyuncu. Biçim canavar öldürmelerinde canlı doğrulandı; PvP canlı görülmedi.",
                attached ? null : NotificationWatcherDetachedReason),
            new NotificationEventInfo(Gm, "GM iletisi",
                "—",
                true,
                "0x3026 tür 3 (GM sohbeti)."),
            new NotificationEventInfo(Notice, Notice,
                "—",
                true,
                "0x3026 tür 7 (sunucu duyurusu)."),
            new NotificationEventInfo(Invite, "Davet / istek",
                "—",
                true,
                "Parti/diriltme daveti (0x3080), eşleştirme katılım isteği, takas ve guild/birlik davetleri; parti daveti 30.11.2026 05:24:30 canlı doğrulandı."),
            new NotificationEventInfo(Unique, "Unique görününce",
                "—",
                true,
                "0x3015/0x3019 canavar nadirliği 3/8/19/24 (OasisBot)."),
            new NotificationEventInfo(InventoryFull, "Envanter doldu",
                "—",
                true,
                "0xB034 sonrası boş çanta yeri 0."),
            new NotificationEventInfo(PetDied, "Pet öldü",
                "—",
                true,
                "0x30BF yaşam = 2 (kendi pet/COS)."),
            new NotificationEventInfo(Condition, "Koşul bildirimi",
                "—",
                true,
                "Genel Koşullar › 'Bildir' eylemi ve kasılma alanı değişimi."),
            new NotificationEventInfo(Return, "Şehre dönüş",
                "—",
                true,
                "Bot dönüş kuralı tetiklendi (şehre dönülüyor)."),
            new NotificationEventInfo(PlayerAttack, PlayerAttack,
                "—",
                true,
                "0xB070: bana atılan saldırı becerisi bir oyuncudan (Media.pk2 SkillData saldırı parametresi; buff/iyileştirme sayılmaz)."),
        };
    }

    /// <summary>
    /// This must be declared before Events. Static field initializers run in textual order, so if
    /// Events were moved above this line, Build would run first and read the default value false.
    /// ItemDrop, PvpKill and PvpDeath would then be marked undetected.
    /// </summary>
    public static readonly bool EngineWatcherAttached = true;

    /// <summary>
    /// Computed once during type initialization. Later changes to the inputs Build reads are not
    /// reflected here.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<NotificationEventInfo> Events { get; } = Build();

    /// <summary>
    /// Filters on every access and returns a new list each time, keeping the catalog order. Entries
    /// such as Alchemy, GmSpawn and QuestDone are left out because their flag is false.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<NotificationEventInfo> DetectedEvents =>
        Events.Where(e => e.Detected).ToList();

    public static System.Collections.Generic.IReadOnlyList<string> AllKinds { get; } =
        Events.Select(e => e.Kind).ToList();

    /// <summary>
    /// Ordinal, case-sensitive match with no culture rules, so "ölüm" does not find "Ölüm". Returns
    /// null when no entry matches; since kinds are unique, there is never more than one match.
    /// </summary>
    public static NotificationEventInfo Find(string kind) =>
        Events.FirstOrDefault(e => string.Equals(e.Kind, kind, System.StringComparison.Ordinal));

    /// <summary>
    /// Unknown kinds and undetected kinds both return false. For example, "xyz" makes Find return
    /// null, and null == true is false. "Simya" finds the Alchemy entry, whose flag is false.
    /// </summary>
    public static bool IsDetected(string kind) => Find(kind)?.Detected == true;

    /// <summary>
    /// Each filter carries an availability flag. When it is false, the last argument explains why.
    /// ExpSp and Gold are unavailable because the engine writes no matching user-log lines, so
    /// there is nothing to hide. For the other four, the text lists the log lines the filter hides
    /// and, where relevant, the lines that stay visible.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<LogFilterInfo> LogFilters { get; } = new[]
    {
        new LogFilterInfo(LogFilterCategory.ExpSp,
            "EXP/SP kayıtlarını gizle",
            "EXP/SP kayıtlarını gizle",
            false,
            "—",
            "Motor EXP/SP satırı yazmıyor: 0x3056 (EXP) ve 0x304E tür 2 (SP) yalnız İstatistikler sayaçlarına gider; kullanıcı günlüğünde ve Ayrıntılı log'da EXP/SP satırı yok (gizlenecek satır olmadığı için kutu gösterilmez)."),
        new LogFilterInfo(LogFilterCategory.Gold,
            "Altın kayıtlarını gizle",
            "Altın kayıtlarını gizler",
            false,
            "—",
            "Kullanıcı günlüğünde altın satırı yok: 0x304E altın değişimi yalnız İstatistikler'e (nedenine göre) gider; şehir turu satış/onarım altını yalnız Ayrıntılı log'da (süzgeç Ayrıntılı log'u değiştirmez). Tezgâh satışı satırı kendi tezgâhımız açılamadığı için (kapı kapalı) oluşmaz."),
        new LogFilterInfo(LogFilterCategory.Walk,
            "Yürüme komutlarını gizle",
            "Yürüme komutlarını gizle",
            true,
            "'Yürüyüş başladı/durduruldu: …', 'Yürüyüş: …' sonucu, 'Yürüyüş isteği çalışan bota iletildi', kasılma rotası satırları ('… rotasıyla … yürünüyor/gidiliyor', '… rotası bitti'), elle 'Eylem yürü: …' sonucu."),
        new LogFilterInfo(LogFilterCategory.SkillUp,
            "Uzmanlık/beceri yükseltme kayıtlarını gizle",
            "Mastery/Skill seviye yükseltme bilgisini gizle",
            true,
            "'Uzmanlık … seviye N' (0xB0A2), 'Beceri öğrenildi/yükseltildi: …' (0xB0A1), 'Otomatik uzmanlık: …', elle 'Eylem uzmanlık yükselt/beceri öğren: …'."),
        new LogFilterInfo(LogFilterCategory.ReturnReason,
            "Dönüş nedenlerini gizle",
            "Hide return reason",
            true,
            "'Dönüş kuralı tetiklendi: <neden>', 'Dönüş: <neden> → dönüş noktasında dirilme…', '<neden> → dönüş parşömeniyle şehre dönülüyor…'. Dönüşün kendisi (parşömen, ışınlanma, şehir turu) görünür kalır."),
        new LogFilterInfo(LogFilterCategory.Technical,
            "Diğer teknik kayıtları gizle",
            "—",
            true,
            "Bağlantı/giriş adımları (sunucuya bağlanıyor, bağlandı, giriş/ikincil şifre gönderiliyor-kabul edildi, gateway kabulü, kimlik doğrulandı, karakter listesi/seçimi/verisi, sunucu kapasitesi), 'Işınlanma/yükleme başladı', 'Bot döngüsü başladı: <modüller>' ve Manager'ın süre ölçümleri. Sonuç satırları (oyuna girildi, çıkış, sıra, hata) görünür kalır."),
    };

    /// <summary>
    /// Returns the first filter with that category. Each category appears once in LogFilters, and a
    /// category that is not listed yields default.
    /// </summary>
    public static LogFilterInfo FindFilter(LogFilterCategory category) =>
        LogFilters.FirstOrDefault(f => f.Category == category);
}
