/*
 * Keeps a fixed catalog of social-system capabilities for the guild, academy and union-party
 * sections. Each entry pairs a feature with its packet layout, the sources behind it, an evidence
 * status and an optional note. Callers pick a section with For, passing one of the three section
 * keys, and get the matching entries in catalog order. StatusText turns each entry's status into
 * the Turkish label shown beside it. IsSocialInvite works on its own, classifying the type byte of
 * an incoming 0x3080 invite against the invite types the catalog documents, and the static
 * initializer builds the catalog once.
 */
namespace Alrorex.Shared.Game;

/// <summary>
/// Evidence statuses for the 'Social systems' section. The section text only speaks
/// ALROREX, so every packet exists here - including the ones whose format is known from
/// the outside sources but left blank in the ALROREX analysis. Statuses are in Turkish,
/// matching the rest of the section ('Bilinmeyen paket' etc.).
/// </summary>
public static class GuildEvidence
{
    /// <summary>
    /// Section keys that For compares by exact, case-sensitive string equality, so a key with other
    /// casing or spacing yields an empty list; every entry in All carries one of these three
    /// values.
    /// </summary>
    public const string Guild = "guild";
    /// <summary>
    /// No academy entry is Supported: the seven academy rows are SourceOnly or NoEvidence, so the
    /// academy section only ever shows source-backed or closed features.
    /// </summary>
    public const string Academy = "academy";
    /// <summary>
    /// The union-party key is 'guildparty', which starts with 'guild', but For compares whole
    /// strings, so guild entries and union-party entries never mix.
    /// </summary>
    public const string UnionParty = "guildparty";

    /// <summary>
    /// Shared note for an incoming invite that gets no reply because its accept/reject format has
    /// no log evidence; in the catalog it is the note on the guild-refuse entry, and being public
    /// it can be reused outside this class.
    /// </summary>
    public const string InviteNotAnswered =
        "gönderilmedi: kabul/ret biçimi ALROREX'da doğrulanmadı (kanıt yok)";

    private const string Logs = "ALROREX kaydı (29.11–01.12, 23 dosya)";

    /// <summary>
    /// 'and' binds tighter than 'or', so the pattern reads (5 to 6) or (9 to 9) or 9 and accepts
    /// exactly 5, 6 and 9: for example 6 returns true while 7 returns false. Types 2 and 3, which
    /// the union-party notes identify as party invites, also return false, as does any union-party
    /// invite type, since none is known yet.
    /// </summary>
    public static bool IsSocialInvite(byte type) =>
        type is >= 5 and <= 6 or >= 9 and <= 9 or 9; // tür 5 guild, 6 union, 9 akademi

    /// <summary>
    /// Maps each status to its Turkish display label; NotImplemented reads as handled in another
    /// flow rather than as missing. A value outside the six named cases falls through to ToString,
    /// which yields the member name, or the number for an undefined value.
    /// </summary>
    public static string StatusText(EvidenceStatus s) => s switch
    {
        EvidenceStatus.Supported => "destekli (kayıtla doğrulandı)",
        EvidenceStatus.SourceOnly => "destekli (kaynak; örnek yok)",
        EvidenceStatus.NotImplemented => "başka akışta (G10-C)",
        EvidenceStatus.NoEvidence => "kanıt yok — kapalı",
        EvidenceStatus.ServerUnsupported => "sunucu desteklemiyor",
        EvidenceStatus.ClientData => "istemci verisi (Media.pk2)",
        _ => s.ToString(),
    };

    /// <summary>
    /// Filters All by exact section key and copies the hits into a new list on each call, keeping
    /// catalog order; For("guild") returns the 15 guild entries, and an unknown key returns an
    /// empty list rather than throwing.
    /// </summary>
    public static IReadOnlyList<SocialEvidence> For(string section) =>
        All.Where(e => e.Section == section).ToList();

    /// <summary>
    /// Built once from a collection expression and grouped by section: 15 guild, 7 academy and 11
    /// union-party entries, whose order For preserves. Each entry passes section, feature, packet
    /// layout, evidence source and status, plus a trailing note when there is one. The status
    /// follows the StatusText labels: Supported when confirmed by the logs or existing engine code,
    /// SourceOnly when an outside source describes the packet but no sample exists, NoEvidence when
    /// neither does, and ClientData for facts read from Media.pk2.
    /// </summary>
    public static IReadOnlyList<SocialEvidence> All { get; } =
    [
        // ----------------------------------------------------------------- Guild
        new SocialEvidence(
            Guild, "Üyelik, guild adı/seviyesi, üyeler (ad, seviye, rol, yetki, GP, model)",
            "S→C 0x34B3 + 0x3101 + 0x34B4",
            "SilkroadDoc AGENT_GUILD_INFO_DATA + ALROREX kaydı (29.11–01.12, 23 dosya): 39 girişte 39/39 uçtan uca tam ayrıştı",
            EvidenceStatus.Supported,
            "ALROREX farkı: üye sayısından önce 1 bayt; üye kaydında kale yetkisinden sonra 15 bayt (bölge 2, ham 8, çevrimdışı 1, ham 4). Kendi kaydı ad/seviye 94/model 1928/bölge ile doğrulandı."),
        new SocialEvidence(
            Guild, "Üyenin çevrimiçi/çevrimdışı durumu (verinin geldiği an)",
            "S→C 0x3101 Member.IsOffline",
            "SilkroadDoc alan adı + ALROREX kaydı (29.11–01.12, 23 dosya): kendi kaydı 25 girişte 1, ışınlanmadan sonraki 14 gönderimde 0",
            EvidenceStatus.Supported,
            "Başka üyenin çevrimiçi örneği yok (kayıtlarda hep çevrimdışı). Oturum içi giriş/çıkış güncellemesi çözülmedi."),
        new SocialEvidence(
            Guild, "Üye konumu (bölge) güncellemesi",
            "S→C 0x38F5 [6][karakter kimliği][0x80][bölge u16]",
            "ALROREX kaydı (29.11–01.12, 23 dosya): 54 örnek; bölge, kendi hareket paketlerindeki (0xB021) bölgeyle birebir",
            EvidenceStatus.Supported,
            "Başka tür/bayrak örneği yok: sayılır, ham hali gösterilir, uygulanmaz."),
        new SocialEvidence(
            Guild, "Guild adı, lakap, birlik (union) kimliği — kendi ve çevredeki oyuncular",
            "S→C 0x30FF",
            "OasisBot GuildEntityUpdateResponse + SilkroadDoc AGENT_GUILD_ENTITY_UPDATE + ALROREX kaydı (29.11–01.12, 23 dosya): 56.004 örnek tam ayrıştı",
            EvidenceStatus.Supported,
            "Son iki bayt (OasisBot: dost, kale yetkisi) ALROREX'da bu sırayla tutmuyor (sondan ikinci 0/1/2/4/16/32, son hep 1): kullanılmaz."),
        new SocialEvidence(
            Guild, "Guild duyurusu (başlık + metin)",
            "S→C 0x3101 MasterCommentTitle/MasterComment",
            "SilkroadDoc konumu; ALROREX kaydı (29.11–01.12, 23 dosya): 39/39 boş",
            EvidenceStatus.SourceOnly,
            "Dolu duyuru örneği yok. Konum tutmazsa guild verisi 'ayrıştırılamadı' olur (sessiz yanlış okuma yok)."),
        new SocialEvidence(
            Guild, "Guild daveti geldi (bildirim + liste)",
            "S→C 0x3080 tür 5 [tür][davet eden UID]",
            "OasisBot InviteRequestType.GuildInvite + AcceptanceRequest.FromPacket",
            EvidenceStatus.SourceOnly,
            "ALROREX kaydında tür 5 davet yok."),
        new SocialEvidence(
            Guild, "Guild davetini kabul et", "C→S 0x3080 [1][1]",
            "OasisBot AcceptanceRequest.Accept türden bağımsız yazar ama yalnız parti/diriltmede kullanır; ALROREX'da tür 5 örneği yok",
            EvidenceStatus.NoEvidence,
            "Kabul guild üyeliğini değiştirir; doğrulanmadan otomatik yapılmaz."),
        new SocialEvidence(Guild, "Guild davetini reddet", "C→S 0x3080 (?)",
            "OasisBot Refuse yalnız parti/diriltme biçimi yazar", EvidenceStatus.NoEvidence, InviteNotAnswered),
        new SocialEvidence(
            Guild, "Oyuncuyu guilde davet et (seviye > N)", "C→S 0x70F3 (SilkroadDoc adı AGENT_GUILD_INVITE)",
            "OasisBot/RSBot'ta yok; ALROREX örneği yok", EvidenceStatus.NoEvidence),
        new SocialEvidence(
            Guild, "Üye çıkar / guildden ayrıl / terfi / yetki / lider devri / duyuru yaz",
            "C→S 0x70F4 / 0x70F2 / 0x70FA / 0x7104 / 0x7103 / 0x70F9 (SilkroadDoc adları)",
            "OasisBot/RSBot'ta yok; ALROREX örneği yok", EvidenceStatus.NoEvidence),
        new SocialEvidence(
            Guild, "Guild birliği (union) daveti geldi", "S→C 0x3080 tür 6",
            "OasisBot InviteRequestType.UnionInvite", EvidenceStatus.SourceOnly,
            "Guild birliği daveti; Birlik Partisi daveti değildir."),
        new SocialEvidence(
            Guild, "Guild birliğindeki diğer guildler",
            "S→C 0x3102 (SilkroadDoc adı AGENT_GUILD_UNION_INFO)",
            "Yapı kaynağı yok; kayıtlarda örnek yok (karakterin guildi birlikte değil: 0x30FF birlik kimliği 0)",
            EvidenceStatus.NoEvidence),
        new SocialEvidence(
            Guild, "Guild deposu içeriği (altın, eşyalar)",
            "S→C 0x3253 [altın u64] + 0x3255 parçalar + 0x3254",
            "OasisBot InventoryGuildStorageData* (normal depo ile aynı çözücü; normal depo 0x3047–0x3048 canlı doğrulandı)",
            EvidenceStatus.SourceOnly, "Ayrıştırma G10-C (GameWorld.GuildStorage.cs); Guild bölümü yalnız gösterir. ALROREX'da guild deposu listesi örneği yok."),
        new SocialEvidence(
            Guild, "Guild deposunu aç / listele / koy / al",
            "C→S 0x7046 [NPC][0x0D] → 0x7250 → 0x7252; 0x7034 [0x1E]", "OasisBot ShoppingManager.OpenGuildStorage / StoreItem",
            EvidenceStatus.NotImplemented, "Depo NPC işlemi G10-C'nin şehir/NPC akışındadır; Guild bölümü istek göndermez."),
        new SocialEvidence(
            Guild, "Koy/al sonrası guild deposu listesinin güncellenmesi",
            "S→C 0xB034 tür 0x1D/0x1E/0x1F (SP_GUILD_CHEST_*)", "OasisBot InventoryOperationResponse",
            EvidenceStatus.SourceOnly, "G10-C (GameWorld.GuildStorage.cs); ALROREX örneği yok."),

        // ------------------------------------------------------------- Akademi
        new SocialEvidence(
            Academy, "Akademi bilgisi (üyeler, rol, seviye, onur)", "S→C 0x3C81 (SilkroadDoc adı AGENT_ACADEMY_INFO)",
            "Yapı kaynağı yok (OasisBot/RSBot yok, SilkroadDoc sayfası yok); ALROREX kaydı (29.11–01.12, 23 dosya): her girişte geldi (39 örnek)",
            EvidenceStatus.NoEvidence,
            "Ayrıştırılmaz (tahmin yok): yalnız geliş zamanı ve boyutu gösterilir."),
        new SocialEvidence(
            Academy, "Akademi güncellemesi", "S→C 0x3C80 (SilkroadDoc: yalnız onur puanı durumu, alan boyları belirsiz)",
            "Kayıtlarda örnek yok", EvidenceStatus.NoEvidence),
        new SocialEvidence(
            Academy, "Akademi daveti geldi (bildirim + liste)", "S→C 0x3080 tür 9",
            "OasisBot InviteRequestType.Accademy", EvidenceStatus.SourceOnly,
            "ALROREX kaydında tür 9 davet yok."),
        new SocialEvidence(
            Academy, "Akademi davetini kabul / reddet (liste, parola)", "C→S 0x3080",
            "Tür 9 için kaynak ve ALROREX örneği yok", EvidenceStatus.NoEvidence,
            "Parola kuralı fısıltı okumaya (0x3026 tür 2, destekli) dayanır ama kabul işlemi kapalı olduğundan uygulanmaz."),
        new SocialEvidence(
            Academy, "Oyuncuyu akademiye davet et", "C→S (bilinmiyor)", "Kaynak yok", EvidenceStatus.NoEvidence),
        new SocialEvidence(
            Academy, "Mezun ol (otomatik; seviye koşulu)", "C→S 0x7475 (SilkroadDoc adı AGENT_ACADEMY_GRADE)",
            "OasisBot/RSBot yok; ALROREX örneği yok; seviye eşikleri (phBot: çırak 40, asistan 60) ALROREX'da doğrulanmadı",
            EvidenceStatus.NoEvidence),
        new SocialEvidence(
            Academy, "Akademi ilanları / eşleştirme (listele, kur, katıl)",
            "C→S 0x747A–0x747E (SilkroadDoc adları)", "OasisBot/RSBot yok; ALROREX örneği yok",
            EvidenceStatus.NoEvidence),

        // ----------------------------------------------------------- Birlik Partisi
        new SocialEvidence(
            UnionParty, "Birlik Partisi nedir: parti liderleri biletle partilerini birleştirir (guild birliği değil)", "— (istemci verisi)",
            "ALROREX Media.pk2 textuisystem_5500/5600: 33 UIIT_STT_UNION_PARTY_* metni; phBot rehberi union-party: mevcut partiye en çok 3 parti daha",
            EvidenceStatus.ClientData,
            "phBot'un başlıksız üç listesi 'Union Party #1/#2/#3' = birlikteki 1., 2., 3. partinin oyuncuları. Paket biçimi bu metinlerden çıkarılamaz."),
        new SocialEvidence(
            UnionParty, "Oyun kuralları: lider ister, hedef parti lideri, bilet, Eşya/EXP paylaşımı, aynı meslek, parti sayısı sınırı", "— (istemci metni)",
            "Media.pk2 UIIT_STT_UNION_PARTY_MASTER_ONLY / NOT_PARTY_LEADER / NO_TICKET / ERORR / DIFFERENCE_JOB / COUNT_OVER",
            EvidenceStatus.ClientData,
            "Ön koşul satırı bu kuralları canlı veriyle (parti, lider, parti türü, bilet, meslek) karşılaştırır; sunucunun döndürdüğü kodlar bilinmiyor."),
        new SocialEvidence(
            UnionParty, "Birlik partisi bileti (çantadaki adet, satıcı, fiyat)", "Envanter (0x3013, 0xB034) + Media.pk2 ItemData",
            "ALROREX Media.pk2: 40760 ITEM_ETC_UNION_PARTY_TICKET_GUILD 'Union Party Ticket (GP)', 40761 ITEM_ETC_UNION_PARTY_TICKET_GOLD; aksesuarcı TAB2 100.000 altın (refshopgoods, refpricepolicyofitem)",
            EvidenceStatus.Supported,
            "Bilet açıklaması: yalnız parti lideri kullanabilir."),
        new SocialEvidence(
            UnionParty, "Bilet bitince şehre dön", "Koruma › Dönüş 'Birlik Parti Ticketi'",
            "Mevcut motor kuralı (kod adında UNION_PARTY_TICKET)", EvidenceStatus.Supported),
        new SocialEvidence(
            UnionParty, "Birlik partisi #1–#3 üyeleri, lider ve üye durumu", "S→C (bilinmiyor)",
            "OasisBot/RSBot yok; SilkroadDoc paket listesinde yok (yalnız AGENT_PARTY_* ve AGENT_GUILD_UNION_*); 26 ALROREX kaydında örnek yok",
            EvidenceStatus.NoEvidence,
            "Girişte adı kaynakta olmayan paketler var (0x3C55, 0x3E70/0x3E71, 0x3535, 0x3555, 0x3601, 0x3612, 0x385E, 0xB602); birlikle ilgileri kanıtlanmadı."),
        new SocialEvidence(
            UnionParty, "Birlik partisi daveti geldi", "S→C (bilinmiyor; 0x3080 olabilir, tür kodu bilinmiyor)",
            "Kaynak yok (0x3080 tür 6 guild birliği davetidir); 26 kayıtta 0x3080 yalnız tür 2/3 (parti, 7 örnek)",
            EvidenceStatus.NoEvidence, "Tanınmayan 0x3080 türleri (ana ajan yaması uygulanınca) yalnız listelenir, yanıtlanmaz."),
        new SocialEvidence(
            UnionParty, "Gelen birlik davetini kabul / reddet (Kabul listesi)", "C→S (bilinmiyor)",
            "Kaynak yok; ALROREX örneği yok", EvidenceStatus.NoEvidence),
        new SocialEvidence(
            UnionParty, "Parti liderini birlik partisine davet et (Davet et listesi)", "C→S (bilinmiyor)",
            "Kaynak yok; ALROREX örneği yok", EvidenceStatus.NoEvidence),
        new SocialEvidence(
            UnionParty, "Davet sonucu ve ret nedeni", "S→C (bilinmiyor)",
            "Neden metinleri Media.pk2'de var (UIIT_STT_UNION_PARTY_*); paket ve kodlar bilinmiyor",
            EvidenceStatus.NoEvidence),
        new SocialEvidence(
            UnionParty, "Birlik türü / seçenekleri (dağıtım)", "C→S (bilinmiyor)",
            "Media.pk2 UIIT_STT_UNION_PARTY_SETUP / INVALID_UNION_PARTY metinleri var; paket yok", EvidenceStatus.NoEvidence),
        new SocialEvidence(
            UnionParty, "Birliği dağıt (lider) / birlikten ayrıl", "C→S (bilinmiyor)",
            "Media.pk2 UIIT_STT_UNION_PARTY_DISPERSE / QUIT onay metinleri var; paket yok", EvidenceStatus.NoEvidence),
    ];
}
