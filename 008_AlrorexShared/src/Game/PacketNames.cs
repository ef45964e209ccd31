/*
 * Maps an opcode and its direction to a display name from three fixed tables, or else to a type
 * guessed from the top four bits. Directed holds names that differ by direction, Both holds
 * direction-independent names, and Reference holds unconfirmed names that Describe marks with a
 * trailing " ?". The guess maps 0x6000/0x7000 to client request, 0xA000/0xB000 to server response,
 * 0x2000/0x3000 to notification, and any other band to plain "(bilinmiyor)". Sensitive is a
 * separate set of flagged opcodes. It includes 0x6118, which no table names, so Describe gives
 * that opcode its guessed family.
 */
namespace Alrorex.Shared.Game;

/// <summary>Paket sözlüğü. Ad sonunda "?" olanlar ALROREX'da doğrulanmamış genel adlardır;
/// tabloda olmayanlar için yalnız tür ("(bilinmiyor)") döner.</summary>
public static class PacketNames
{
    /// <summary>
    /// Legend is user-facing explanation text that Describe and IsKnown never read. The "?" it
    /// explains is either appended by Describe to Reference names or written directly into Directed
    /// names.
    /// </summary>
    public const string Legend =
        "Ad sonunda \"?\": genel Silkroad kaynağından bilinen ad, ALROREX'da doğrulanmadı; biçim buradan çıkarılmaz. \"(bilinmiyor)\": yalnız tür.";

    /// <summary>Önce yönlü tablo, sonra iki yönlü tablo, sonra doğrulanmamış kaynak tablosu
    /// (ad sonuna " ?" eklenir), en son opcode ailesi.</summary>
    public static string Describe(ushort opcode, bool fromServer)
    {
        // Directed is consulted first so an opcode such as 0x3080 gets its separate server-side or
        // client-side name. A direction with no Directed entry falls through to the other tables.
        if (Directed.TryGetValue((opcode, fromServer), out var directed))
            return directed;
        // Both and Reference are filled with indexer initializers, so a repeated key overwrites
        // the earlier entry instead of throwing. A key present in both tables resolves to the Both
        // name without "?" because Both is checked first.
        if (Both.TryGetValue(opcode, out var both))
            return both;
        // A Reference hit such as 0x7050 comes back as its name followed by " ?", which sets it
        // apart from confirmed names.
        if (Reference.TryGetValue(opcode, out var reference))
            return reference + " ?";
        // An opcode found in no table, for example 0x7999, is masked to 0x7000 and yields
        // "(bilinmiyor) istemci isteği".
        return GuessFamily(opcode);
    }

    /// <summary>
    /// Only Directed keys depend on direction. 0x706D is known in both directions even though its
    /// names carry "?", while a Reference-only opcode such as 0x7050 and any guessed-family opcode
    /// count as unknown.
    /// </summary>
    public static bool IsKnown(ushort opcode, bool fromServer) =>
        Directed.ContainsKey((opcode, fromServer)) || Both.ContainsKey(opcode);

    /// <summary>Opcode'un üst dört bitinden türü tahmin eder.</summary>
    private static string GuessFamily(ushort opcode) =>
        (opcode & 0xF000) switch
        {
            0x6000 or 0x7000 => "(bilinmiyor) istemci isteği",
            0xA000 or 0xB000 => "(bilinmiyor) sunucu yanıtı",
            0x2000 or 0x3000 => "(bilinmiyor) bildirim",
            _ => "(bilinmiyor)"
        };

    /// <summary>Hassas veri taşıyan opcode'lar.</summary>
    public static readonly IReadOnlySet<ushort> Sensitive = new HashSet<ushort>
    {
        0x6102, // Giriş isteği (eski)
        0x610A, // Giriş isteği
        0x6103, // Oyun sunucusu kimlik doğrulama
        0x6117, // İkincil şifre
        0x6118,
        0x2116, // İkincil şifre aşaması
        0xA102  // Giriş yanıtı (eski)
    };

    /// <summary>Yönden bağımsız adlar.</summary>
    private static readonly Dictionary<ushort, string> Both = new()
    {
        [0x2001] = "Kimlik (bağlantı türü)",
        [0x2002] = "Canlı tutma",
        [0x5000] = "Güvenlik el sıkışması",
        [0x9000] = "El sıkışma onayı",
        [0x2110] = "XIGNCODE yoklaması",
        [0x6100] = "Sürüm kontrolü",
        [0xA100] = "Sürüm kontrolü yanıtı",
        [0x6101] = "Sunucu listesi isteği",
        [0xA101] = "Sunucu listesi",
        [0x6102] = "Giriş isteği (eski)",
        [0xA102] = "Giriş yanıtı (eski)",
        [0x610A] = "Giriş isteği",
        [0xA10A] = "Giriş yanıtı",
        [0x6103] = "Oyun sunucusu kimlik doğrulama",
        [0xA103] = "Oyun sunucusu kimlik yanıtı",
        [0x2116] = "İkincil şifre aşaması",
        [0x6117] = "İkincil şifre",
        [0xA117] = "İkincil şifre yanıtı",
        [0x210E] = "Giriş sırası güncellemesi",
        [0x610F] = "Giriş sırasından çık",
        [0xA10F] = "Giriş sırası iptal yanıtı",
        [0x2322] = "Captcha",
        [0xA323] = "Captcha sonucu",
        [0x7007] = "Karakter listesi işlemi",
        [0xB007] = "Karakter listesi yanıtı",
        [0x7001] = "Karakter seç",
        [0xB001] = "Karakter seçimi yanıtı",
        [0x34A5] = "Karakter verisi başlangıcı",
        [0x3013] = "Karakter verisi",
        [0x34A6] = "Karakter verisi sonu",
        [0x3012] = "Oyuna hazır",
        [0x34B5] = "Yükleme ekranı başladı",
        [0x34B6] = "Yükleme tamamlandı",
        [0x7005] = "Çıkış isteği",
        [0xB005] = "Çıkış yanıtı",
        [0x300A] = "Çıkış tamamlandı",
        [0x3017] = "Grup görünme başlangıcı",
        [0x3019] = "Grup görünme verisi",
        [0x3018] = "Grup görünme sonu",
        [0x3015] = "Tek varlık göründü",
        [0x3016] = "Varlık kayboldu",
        [0x7021] = "Yürü",
        [0xB021] = "Hareket",
        [0xB023] = "Konum durdu",
        [0x3028] = "Kaynak konum",
        [0x30D0] = "Hız",
        [0x3057] = "HP/MP durumu",
        [0x30BF] = "Durum değişimi (ölüm/otur/yürüme)",
        [0x3056] = "EXP/SP kazanımı",
        [0x304E] = "Puan (altın/SP/hunter)",
        [0x303D] = "Karakter istatistikleri",
        [0xB0BD] = "Buff eklendi",
        [0xB072] = "Buff kalktı",
        [0x7045] = "Seç",
        [0xB045] = "Seçim yanıtı",
        [0x704B] = "Seçimi bırak / NPC kapat",
        [0xB04B] = "Seçimi bırakma yanıtı",
        [0x7046] = "NPC ile konuş",
        [0xB046] = "NPC konuşma yanıtı",
        [0x7074] = "Eylem (saldırı/beceri/toplama/iptal)",
        [0xB074] = "Eylem yanıtı",
        [0xB070] = "Beceri/eylem başladı",
        [0xB071] = "Beceri/eylem sonucu",
        [0x704C] = "Eşya kullan",
        [0xB04C] = "Eşya kullanım yanıtı",
        [0x7034] = "Envanter işlemi (taşı/at/al/sat/depo)",
        [0xB034] = "Envanter işlemi yanıtı",
        [0x703C] = "Depo verisi isteği",
        [0x703E] = "Onarım",
        [0xB03E] = "Onarım yanıtı",
        [0x704F] = "Hareket türü (otur/kalk, koş/yürü)",
        [0xB04F] = "Hareket türü yanıtı",
        [0x705A] = "Işınlan",
        [0xB05A] = "Işınlanma yanıtı",
        [0x7025] = "Sohbet gönder",
        [0xB025] = "Sohbet gönderim yanıtı",
        [0x3026] = "Sohbet iletisi",
        [0x70A2] = "Uzmanlık yükselt",
        [0xB0A2] = "Uzmanlık yanıtı",
        [0x7060] = "Parti daveti",
        [0x7062] = "Partiye davet (partideyken)",
        [0x7061] = "Partiden ayrıl",
        [0x3065] = "Parti verisi",
        [0x3864] = "Parti güncellemesi",
        [0xB067] = "Parti daveti düştü (yanıtsız, ~30 sn)",
        [0x30C8] = "Pet/binek (COS) verisi",
        [0x30C9] = "Pet/binek (COS) güncellemesi",
        [0x7116] = "Büyüyen/yetenek peti geri gönder",
        [0x70C6] = "Binek/taşıyıcı geri gönder",
        [0xB0C6] = "Binek geri gönderme yanıtı",
        [0x3052] = "Dayanıklılık",
        [0x3201] = "Ok/cephane",
        [0x3047] = "Depo verisi başlangıcı",
        [0x3049] = "Depo verisi",
        [0x3048] = "Depo verisi sonu",
    };

    /// <summary>Genel kaynaktan bilinen, ALROREX'da doğrulanmamış adlar.</summary>
    private static readonly Dictionary<ushort, string> Reference = new()
    {
        [0x7006] = "Çıkış iptali",
        [0x6323] = "Captcha yanıtı",
        [0xB060] = "Parti daveti yanıtı",
        [0xB061] = "Partiden ayrılma yanıtı",
        [0x7050] = "STR artır",
        [0xB050] = "STR artır yanıtı",
        [0x7051] = "INT artır",
        [0xB051] = "INT artır yanıtı",
        [0x70A1] = "Beceri öğren",
        [0xB0A1] = "Beceri öğrenme yanıtı",
        [0x7059] = "Dönüş noktası belirle",
        [0xB059] = "Dönüş noktası yanıtı",
        [0x3054] = "Seviye atlama efekti",
        [0x300C] = "Oyun bildirimi (benzersiz canavar vb.)",
        [0x3053] = "Ölüm sonrası seçim",
        [0x7150] = "Simya isteği",
        [0xB150] = "Simya yanıtı",
        [0x7151] = "Simya isteği (taş)",
        [0xB151] = "Simya yanıtı (taş)",
        [0x70B1] = "Tezgâh aç",
        [0xB0B1] = "Tezgâh açma yanıtı",
        [0x70B2] = "Tezgâh kapat",
        [0xB0B2] = "Tezgâh kapatma yanıtı",
        [0x70B3] = "Tezgâha gir",
        [0xB0B3] = "Tezgâha girme yanıtı",
        [0x70B4] = "Tezgâhtan satın al",
        [0xB0B4] = "Tezgâh alım yanıtı",
        [0x70B5] = "Tezgâhtan çık",
        [0xB0B5] = "Tezgâhtan çıkma yanıtı",
        [0x70BA] = "Tezgâh güncelle",
        [0xB0BA] = "Tezgâh güncelleme yanıtı",
        [0x7081] = "Oyuncu takası başlat",
        [0xB081] = "Takas başlatma yanıtı",
        [0x7082] = "Takas onayı",
        [0x7083] = "Takas kabulü",
        [0x7084] = "Takas iptali",
        [0x7069] = "Eşleştirme ilanı ver",
        [0xB069] = "Eşleştirme ilanı yanıtı",
        [0x706A] = "Eşleştirme ilanı güncelle",
        [0xB06A] = "Eşleştirme ilanı güncelleme yanıtı",
        [0x706B] = "Eşleştirme ilanı kaldır",
        [0xB06B] = "Eşleştirme ilanı kaldırma yanıtı",
        [0x706C] = "Eşleştirme listesi",
        [0xB06C] = "Eşleştirme listesi yanıtı",
        [0xB06D] = "Eşleştirme katılma sonucu",
        [0x308D] = "Eşleştirme katılım isteği yanıtı",
        [0x7063] = "Partiden at",
    };

    /// <summary>Aynı opcode'un yöne göre farklı adları.</summary>
    private static readonly Dictionary<(ushort Opcode, bool FromServer), string> Directed = new()
    {
        [(0x3080, true)] = "Davet isteği (parti/takas/guild)",
        [(0x3080, false)] = "Davet yanıtı",
        [(0x706D, false)] = "Eşleştirme ilanına katıl ?",
        [(0x706D, true)] = "Eşleştirme katılım isteği (lidere) ?",
    };
}
