/*
 * Holds the bot window's section table and answers which sections, tabs and features a given
 * character may see, and why a section is hidden. The constructor copies the sections, indexes
 * them by key and rejects blank, repeated or permanently removed entries before any query runs;
 * features are indexed separately. A section needs a view, a status at or above MenuThreshold and
 * a matching race. Tabs check only status and race, while features also require their host section
 * to be visible. HiddenReason reports the first failing section check as text, HiddenAutomations
 * uses it to list automation settings still switched on in hidden places, and Default builds the
 * shipped table once.
 */
using Alrorex.Shared.Bot;

namespace TallaRa.ViewModels;

/// <summary>
/// Bot penceresinin bölüm tablosu: her bölüm ve alt sekme durumu ve kanıtıyla birlikte tutulur.
/// Menüde yalnız durumu en az otomatik testli olanlar görünür.
/// </summary>
public sealed class ModuleRegistry
{
    /// <summary>Menüde görünmek için gereken en düşük durum.</summary>
    public const ModuleStatus MenuThreshold = ModuleStatus.Tested;

    /// <summary>Saldırı › El yakma özelliğinin anahtarı: bölüm görünürlüğünden ayrı tutulur,
    /// <see cref="IsFeatureVisible"/> ile sorulur.</summary>
    public const string FeatureImbue = "attack.imbue";

    /// <summary>
    /// Short aliases keep the default table compact; the entries below use only these three
    /// statuses.
    /// </summary>
    private const ModuleStatus U = ModuleStatus.Unavailable;
    private const ModuleStatus T = ModuleStatus.Tested;
    private const ModuleStatus V = ModuleStatus.Verified;

    /// <summary>
    /// Validation runs before Features is built, so a bad section throws before any feature is
    /// indexed. The registry is unusable unless construction finishes.
    /// </summary>
    public ModuleRegistry(IEnumerable<ModuleEntry> sections, IEnumerable<ModuleFeature>? features = null)
    {
        // ToList takes a copy, so later changes to the caller's sequence do not reach the
        // registry. The list order is the order Menu and HiddenAutomations follow.
        Sections = sections.ToList();
        // The comparer is ordinal, so keys are case-sensitive: "Attack" and "attack" would count
        // as two different sections.
        _byKey = new Dictionary<string, ModuleEntry>(StringComparer.Ordinal);
        // Each section is checked in table order, and the first failure stops construction with an
        // ArgumentException naming that section.
        foreach (var section in Sections)
        {
            // IsNullOrWhiteSpace also rejects keys or titles made only of spaces, not just null or
            // empty ones.
            if (string.IsNullOrWhiteSpace(section.Key) || string.IsNullOrWhiteSpace(section.Title))
                throw new ArgumentException("Bölüm anahtarı ve başlığı boş olamaz.");
            // TryAdd returns false for a key already indexed, which turns a duplicate section into
            // an exception instead of a silent overwrite.
            if (!_byKey.TryAdd(section.Key, section))
                throw new ArgumentException($"Bölüm anahtarı iki kez: {section.Key}");
            // Tab keys only need to be unique within one section. The same tab key, such as
            // "Seçenekler", can appear in several sections.
            if (section.Tabs.Select(t => t.Key).Distinct(StringComparer.Ordinal).Count() != section.Tabs.Count)
                throw new ArgumentException($"{section.Key}: alt sekme anahtarı iki kez.");
            // Kaldırılmış bölüm veya sekmeler geri eklenemez. Karşılaştırma
            // hem anahtarla hem başlıkla yapılır.
            if (RemovedForever.Any(r => r.Key == section.Key || r.Title == section.Title))
                throw new ArgumentException($"{section.Title}: kaldırılan bölüm geri eklenemez.");
            // A tab's Key is checked against the removed titles, not their keys. RemovedForever is
            // declared above Default, so it is already filled when the static Default runs this
            // constructor. If Default were placed before it, RemovedForever would still be null at
            // this point.
            if (section.Tabs.FirstOrDefault(t => RemovedForever.Any(r => r.Title == t.Key)) is { } tabBack)
                throw new ArgumentException($"{section.Title} › {tabBack.Key}: kaldırılan sekme geri eklenemez.");
        }

        // A null features argument gives an empty list, so IsFeatureVisible then returns false for
        // every key.
        Features = features?.ToList() ?? [];
        // ToDictionary throws on a duplicate feature key. Features are not checked against the
        // section table, so a feature naming an unknown section is accepted here and is simply
        // never visible.
        _features = Features.ToDictionary(f => f.Key, StringComparer.Ordinal);
    }

    /// <summary>Bölümler, ana penceredeki sırayla.</summary>
    public IReadOnlyList<ModuleEntry> Sections { get; }

    /// <summary>Bölüm içi ayrı görünürlüğü olan özellikler.</summary>
    public IReadOnlyList<ModuleFeature> Features { get; }

    /// <summary>
    /// Index from section key to entry. It is filled once in the constructor and read by Section
    /// and the visibility queries.
    /// </summary>
    private readonly Dictionary<string, ModuleEntry> _byKey;
    /// <summary>
    /// Index from feature key to feature, used only by IsFeatureVisible.
    /// </summary>
    private readonly Dictionary<string, ModuleFeature> _features;

    /// <summary>Anahtara göre bölüm.</summary>
    public ModuleEntry? Section(string key) => _byKey.GetValueOrDefault(key);

    /// <summary>Durum menü için yeterli mi: en az otomatik testli.</summary>
    public static bool Passes(ModuleStatus status) => status >= MenuThreshold;

    /// <summary>Irk kısıtı: kısıt yoksa her ırkta görünür.</summary>
    public static bool RaceAllows(CharacterRace? required, ModuleContext context) => required is null || context.Race == required;

    /// <summary>Bölüm bot menüsünde görünür mü: içerik var, durum yeterli, ırk uygun.</summary>
    public bool IsSectionVisible(ModuleEntry entry, ModuleContext context) =>
        entry.HasView && Passes(entry.Status) && RaceAllows(entry.Race, context);

    /// <summary>
    /// An unknown key makes the pattern match fail, so the result is false rather than an
    /// exception. IsFeatureVisible relies on this for features whose section key is not in the
    /// table.
    /// </summary>
    public bool IsSectionVisible(string key, ModuleContext context) =>
        Section(key) is { } entry && IsSectionVisible(entry, context);

    /// <summary>Bölüm içi sekme görünür mü; null = sekme tanımlı değil.</summary>
    public bool? IsTabVisible(string section, string tab, ModuleContext context)
    {
        // The null-conditional gives null both when the section key is unknown and when the
        // section has no tab with that key. Tab keys are compared with ordinal equality.
        var entry = Section(section)?.Tabs.FirstOrDefault(t => t.Key == tab);
        // Only the tab's own status and race are checked. Whether its section is visible is a
        // separate question, and callers must ask it themselves.
        return entry is null ? null : Passes(entry.Status) && RaceAllows(entry.Race, context);
    }

    /// <summary>Özellik görünür mü: durum + ırk + barındığı bölümün görünürlüğü.</summary>
    public bool IsFeatureVisible(string key, ModuleContext context) =>
        _features.TryGetValue(key, out var f) && Passes(f.Status) && RaceAllows(f.Race, context)
        && IsSectionVisible(f.Section, context);

    /// <summary>Bu profil ve ırk için görünür bölümler, ana penceredeki sırayla.</summary>
    public IReadOnlyList<ModuleEntry> Menu(ModuleContext context) =>
        Sections.Where(s => IsSectionVisible(s, context)).ToList();

    /// <summary>
    /// The discard arm covers Verified and any other value, so a status added later would be shown
    /// as verified text unless it gets its own arm.
    /// </summary>
    public static string StatusText(ModuleStatus status) => status switch
    {
        ModuleStatus.Unavailable => "kullanılamaz",
        ModuleStatus.Implemented => "kodlandı, otomatik testi eksik",
        ModuleStatus.Tested => "otomatik testli",
        _ => "kurulu uygulamada doğrulandı",
    };

    /// <summary>
    /// Bölümün menüden neden düştüğü: null = görünür.
    /// </summary>
    public string? HiddenReason(ModuleEntry entry, ModuleContext context)
    {
        // The checks run in the same order as IsSectionVisible, and the first failing one is
        // reported. A section with no view and an insufficient status reports only the missing
        // view, as with "helper".
        if (!entry.HasView)
            return "bot penceresinde içeriği yok";
        // The message quotes the section's Evidence so the user sees why its status is too low.
        // For example, an Implemented section yields the "coded, missing automatic test" text next
        // to the "automatically tested" threshold.
        if (!Passes(entry.Status))
            return $"durum: {StatusText(entry.Status)} (menü için en az: {StatusText(MenuThreshold)}) — {entry.Evidence}";
        // Race is non-null here, because RaceAllows passes every entry without a race restriction,
        // so the null-forgiving Value cannot see null.
        if (!RaceAllows(entry.Race, context))
            return $"yalnız {ModuleContext.RaceText(entry.Race!.Value)} karakterde çalışır (bu karakter: {ModuleContext.RaceText(context.Race)})";
        return null;
    }

    /// <summary>
    /// Gizli bölüm veya sekmede açık olan otomasyon ayarları; tüketici uyarı olarak sunar.
    /// </summary>
    public IReadOnlyList<HiddenAutomationNotice> HiddenAutomations(BotSettings settings, ModuleContext context)
    {
        // The list stays empty when nothing is hidden or no hidden automation is switched on.
        // Consumers present each entry as a warning.
        var notices = new List<HiddenAutomationNotice>();
        // Sections are scanned in table order, so notices come out in the same order as the main
        // window.
        foreach (var entry in Sections)
        {
            // Sections without automations are skipped before HiddenReason is computed, because
            // they cannot produce a notice.
            if (entry.Automations.Count == 0) continue;
            // The section reason is computed once and shared by every automation in that section.
            var whole = HiddenReason(entry, context);
            foreach (var auto in entry.Automations)
            {
                // A hidden section takes priority over any tab. A tab reason is used only when the
                // automation names a tab and IsTabVisible returns false; an unknown tab gives
                // null, so it produces no reason.
                var reason = whole
                    ?? (auto.Tab is { } tab && IsTabVisible(entry.Key, tab, context) == false
                        ? $"alt sekme '{tab}' gizli" : null);
                // A notice needs both a hiding reason and the setting switched on. For example, if
                // the stall section fails its status check and Stall.AutoEnabled is true, one
                // notice is added with the status text as its reason.
                if (reason is not null && auto.IsOn(settings))
                    notices.Add(new HiddenAutomationNotice(entry.Key, entry.Title, auto, reason));
            }
        }
        // The result lists every matching automation from every section, so one section can
        // contribute several notices.
        return notices;
    }

    /// <summary>Varsayılan bölüm tablosu, ana penceredeki sırayla.</summary>
    private static IEnumerable<ModuleEntry> DefaultSections() =>
    [
        new("connection", "Silkroad Bağlantısı", "\uE774", V,
            "Clientless giriş canlı ✅ (İŞLEV-ENVANTERİ §1, §3 O01–O10); kurulu arayüzde her sürümde görüldü.")
        {
            // Tabs are looked up by their Key with ordinal equality. IsTabVisible and automation
            // Tab names must use these exact strings, and the constructor rejects a repeated key
            // within one section.
            Tabs =
            [
                new("Bağlan", V, "§1 giriş ✅, §8 B01–B26; G14-G son kapanış satırı kurulu."),
                new("Ayarlar", V, "Canlı tutma 0x2002 (§1: 30 dk dünyada ✅); bağlantı modu yalnız doğrudan clientless."),
                new("Giriş Süreleri", V, "§1: ağ 1,94–4,90 sn, sıra 0,7–3,2 sn canlı ölçüldü."),
                new("Wine", U, "phBot'un Linux/macOS (Wine) ayarı; uygulama Windows'ta doğrudan çalışır, karşılığı yok (gri sekme, §18.3)."),
                new("Credentials", U, "phBot kayıtlı girişlerinin karşılığı ana penceredeki hesap profilleri; sekme işlevsiz (gri, §18.3)."),
            ],
        },

        new("protection", "Koruma", "\uEA18", V,
            "Pot canlı ✅ (§4, P17); Canavar Tercihleri canlı (§18.9 PRT-MON-02/03); dönüş parşömeni canlı (O08).")
        {
            Owner = "G16-D",
            Tabs =
            [
                new("Pot", V, "§4 canlı pot kullanımı; P17 seçim mantığı birim testli."),
                new("Dönüş", V, "O08 Şehre Dön ✅; LT02 parşömenle dönüş ✅; FK-08…15 birim testli."),
                new("Berserk", T, "KOR-02 Unit_Berserk_*; canlıda dolu gösterge görülmedi."),
                new("Canavar Tercihleri", V, "§18.9 PRT-MON-02/03 canlı; MonsterPreferenceTests; G16-D sağ tık + arama penceresi + görev canavarı izni (G16dMonsterPreferenceTests)."),
                new("Scrollar", T, "PRT-SCR-01…04, ScrollCompatTests/ScrollViewTests; G16-D dokuz basit tür + 'yalnız avlanırken' (G16dScrollTypeTests); canlı tüketim yok."),
                new("Stat Puanları", T, "PRT-STA-02/03, Unit_Auto_stat_*; G16-D STR/INT +1 ve hazır dağılımlar (G16dStatPointTests); dağıtım canlı yapılmadı (geri dönüşsüz)."),
                new("Diğerleri", T, "KOR-05 Unit_Misc_*."),
                new("Devil's Spirit", T,
                    "G16-D: G16dDevilSpiritTests 14 (1'i gerçek Media.pk2), sahte sunucu; istek mevcut hedefsiz beceri yolu (yeni biçim yok). Varsayılan kapalı; karakterde DS (avatar + sunucunun bildirdiği beceri) yoksa istek gitmez. Canlı denenmedi (karakterde DS yok)."),
            ],
        },

        new("town", "Şehir", "\uE719", V,
            "Şehir turu, onarım ve alım canlı ✅ (§5; §18.8 TOWN-BUY-01, LIVE-SCROLL).")
        {
            Tabs =
            [
                new("Satın Al", V, "TOWN-BUY-01 canlı tek alım (0 → 1, −5.000 altın)."),
                new("Şehir Turu", V, "§5 canlı şehir turu ve onarım; TownRunG10CTests."),
                new("Seçenekler", T, "TWN-OPT-03/04/05 birim testli; kısmi satış canlı doğrulanmadı."),
            ],
        },

        new("training", "Kasılma Alanı", "\uE707", V,
            "K03b alan yürüyüşü canlı ✅ (§14); TRN-AREA/COND/ROUTE, NAV-01/02 testli (§18.10).")
        {
            Tabs =
            [
                new("Kasılma", V, "K03b canlı; TrainingAreaTests, RouteTests."),
                new("Koşullar", T, "TRN-COND-01 TrainingAreaTests, RouteIntegrationTests."),
                new("Çarpışma", T, "NAV-02 CollisionTabRenderTests, NavigationTests (varsayılan kapalı)."),
                new("Seçenekler", T, "Reverse Return (G08 canlı koşuda 1/1); TrainingOptionsTab birim/çizim testleri."),
                new("Komut", T, "SCRIPT-01 ScriptCommandTests; SCR-01…04 birim testli."),
            ],
        },

        new("attack", "Saldırı", "\uE945", V,
            "Saldırı canlı ✅ (§4); Saldırı Kaydı kurulu ekranda (§18.6 ATK-LOG-01).")
        {
            Tabs =
            [
                new("Saldırı", V, "§4 canlı saldırı; ATK-LST/SEL kurulu ekran (§18.5)."),
                new("Buff", T, "Beceri listeleri kurulu ekranda; buff kullanımı canlı görülmedi (V08 ⏸)."),
                new("Parti", T, "PBF-01 Unit_Party_buff_*."),
                new("Parti Ayarları", T, "PBF-02/03 birim testli."),
                new("Canlandır", T, "RES-01…03 birim testli (diriltmeyi kabul et dahil)."),
                new("Şifa", T, "HEAL-01…04 birim testli."),
                new("Lure", T, "LURE-01 LureTests (14), LureTabTests (3)."),
                new("Saldırı Kaydı", V, "ATK-LOG-01 kurulu ekran; AttackLogTests."),
            ],
        },

        new("party", "Parti", "\uE716", T,
            "PARTY-01/02 PartyTests/PartyUiTests; davet ayrıştırma canlı (V10), üyelik canlı görülmedi.")
        {
            Owner = "G16-E",
            Tabs =
            [
                new("Parti", T, "PartyUiTests; üye tablosu canlıda görülmedi."),
                new("Seçenekler", T, "FK-07, PTY-REF-01 birim testli."),
                new("Arama", T, "PARTY-01 eşleştirme (OasisBot TR dalı) PartyTests; istek biçimleri ALROREX'da görülmedi."),
                new("Unutulmuş Dünya", U, "Gri sekme; kod yok (§10)."),
            ],
        },

        new("pickup", "Toplama Filtresi", "\uE71C", V,
            "T22 Depola canlı ✅ (§14); PICK-FLT-01, PICK-SAFE-01 testli (§18.10).")
        {
            Tabs =
            [
                new("Toplama Filtresi", V, "T22 canlı; PickupFilterTests, PickupEngineTests."),
                new("Ez Filter", T, "PICK-FLT-01 Ez Filter grupları; PickupUiTests."),
                new("Ayarlar", T, "PCK-OPT-01…03 birim testli."),
                new("Altın Aktarımı", U, "Gri sekme: istek biçimi kaynakta yok; phBot köprüsüyle yakalanmadan eklenmez."),
                new("Kırdırma", U, "Gri sekme: simya parçalama kodu yok (§17.4)."),
            ],
        },

        new("stats", "İstatistikler", "\uE9D2", T,
            "G-İST: depo ücreti ve EXP canlı doğru, öldürme düzeltmesi birim testli (§14).")
        {
            Tabs =
            [
                new("İstatistikler", T, "SessionLedger StatsTracker; G-İST 🟡."),
                new("DPS", U, "Gri sekme: hasar alanlarının ALROREX biçimi doğrulanmadı."),
                new("PvP Kills", U, "Gri sekme: öldüren oyuncu okunmuyor."),
            ],
        },

        new("autoconfig", "Otomatik Yapılandırma", "\uE713", T,
            "AUTO-02 AutoConfigTests/AutoConfigUiTests; AC-01 kısmi (Çin 'Type').")
        {
            Owner = "G16-B",
            Tabs =
            [
                new("Otomatik Yapılandırma", T, "AUTO-02; fark göster / işaretli uygula / geri al."),
                new("Profiller", T, "AC-03 yerel profil dosyaları; CFG-RST-01."),
            ],
        },

        new("helper", "Yardımcı", "\uE897", U,
            "Kod yok: phBot 33.7.8'e özgü, kılavuzda ve anahtarlarda karşılığı yok (§15.2).")
        {
            HasView = false,
        },

        new("notify", "Bildirimler", "\uEA8F", V,
            "G-BİL: parti daveti bildirimi canlı (05:24:30, §14); diğer türler birim testli.")
        {
            Owner = "G16-C",
            Tabs =
            [
                new("Bildirimler", V, "G-BİL davet canlı; NotificationCenter; G16-C olay süzgeci."),
                new("Seçenekler", T, "G16-C olay başına aç/kapa (algılanmayan olaylar gizli), yanıp sönme/ses, günlük süzgeçleri (NotificationOptionsTests, NotificationsSectionUiTests, LogFilterTests)."),
            ],
        },

        new("pet", "Pet", "\uED56", T,
            "PET-01…10 PetTests/PetPatchTests/PetSectionRenderTests; pet canlı çağrılmadı (V11 ⏸).")
        {
            Tabs =
            [
                new("Saldırı Peti", T, "PET-01…05."),
                new("Binek / Kervan", T, "PET-10."),
                new("Toplama", T, "PET-PICK-01 (otomatik çağırma, envanter); pet ile toplama isteği açık (PET-PICK-02)."),
                new("Aktif Petler", T, "PET-09 0x30C8/0x30C9 görünümü."),
                new("Fellow", U, "Gri sekme: fellow becerileri/SP Recall paketi ve ALROREX'da fellow pet doğrulanmadı."),
            ],
        },

        new("guildparty", "Birlik Partisi", "\uE902", T,
            "G18: profil listeleri ve tercihleri ayrı kaydedilir. Birlik üyeliği doğrulanana kadar bilinmiyor; oyun istekleri kapalı (UnionPartyTests).")
        {
            Owner = "G16-F",
            Tabs =
            [
                new("Birlik Partisi", T, "Davet ve kabul listeleri, üyelik durumu ve ön koşullar."),
                new("Profil Tercihleri", T, "Davet kuralları ve parti türü yalnızca profil ayarını değiştirir."),
                new("Kanıt", T, "UnionPartyTests/GuildSectionTests kanıt tablosu (Media.pk2 metinleri, bilet kodları)."),
            ],
            Automations =
            [
                new ModuleAutomation("Birlik Partisi otomasyonu",
                    "birlik daveti/kabul/ret istekleri taşıyıcıda kapalı; bot yalnız nedeni günlüğe bir kez yazar, oyuna paket gitmez",
                    s => s.UnionParty.AnyEnabled,
                    s =>
                    {
                        // The three union-party flags are cleared together, so switching this
                        // automation off disables accepting, inviting and refusing in one step.
                        s.UnionParty.AcceptInvites = false;
                        s.UnionParty.InviteListed = false;
                        s.UnionParty.RefuseUnlisted = false;
                    }),
            ],
        },

        new("quest", "Görev", "\uE8FD", U,
            "Kod yok: görev tablosu (questdata) yüklenmiyor (§15.2).")
        {
            HasView = false,
        },

        new("players", "Oyuncular", "\uE77B", V,
            "PLY-LIST-01, PLY-EQ-01, PLY-SEL-01 kurulu arayüzde gerçek veriyle (§18.8); G14-D elle yenileme kurulu.")
        {
            Tabs = [new("Yakındaki Oyuncular", V, "Kurulu: 171–197 oyuncu, Yenile saati güncellendi (TEST-RAPORU G14).")],
        },

        new("guild", "Guild", "\uE7EF", V,
            "GUILD-01 gerçek veriyle (salt okuma) kurulu Guild ekranında 25 üye (§18.10); guild istekleri kapalı (GUILD-03).")
        {
            Tabs =
            [
                new("Guild", V, "GUILD-01 kurulu ekran; GuildSectionTests."),
                new("Guild Deposu", T, "0x3253–0x3254 görünümü (istek göndermez); GuildSectionTests."),
                new("Kanıt", T, "GuildEvidence tablosu; GuildSectionTests."),
            ],
        },

        new("academy", "Akademi", "\uE7BE", U,
            "Yalnız arayüz + gözlem: akademi bilgi paketinin (0x3C81) biçimi yok, üyeler okunmaz; kabul/davet/mezuniyet istekleri kapalı (GUILD-03, §18.10).")
        {
            Tabs =
            [
                new("Akademi", U, "Yalnız 'paket geldi' ve gelen davet listesi (yanıt yok); ayarların biri dışında hepsi kapalı."),
                new("Eşleştirme", U, "Gri sekme: 0x747A–0x747E için kaynak ve ALROREX örneği yok."),
                new("Kanıt", T, "GuildSectionTests kanıt tablosu."),
            ],
        },

        new("inventory", "Envanter", "\uE7B8", V,
            "INV-TABS-01 kurulu arayüzde gerçek veriyle (§18.11); Çanta/Depo/Avatar gerçek veri.")
        {
            Tabs =
            [
                new("Çanta", V, "INV-BAG-01…04, INV-EQP-01/02 kurulu ekran."),
                new("Depo", V, "INV-STO-02 kurulu ekran (önbellek, istek göndermez)."),
                new("Avatar", V, "INV-AVT-02 kurulu ekran."),
                new("Pet", T, "INV-COS-01 görünüm; COS envanter biçimi canlı doğrulanmadı."),
                new("Kervan", T, "INV-COS-01 görünüm (kervan peti yok); biçim canlı doğrulanmadı."),
                new("Guild", T, "INV-COS-01 guild deposu görünümü (yetki biti)."),
                new("Takas", T, "G19: üç sütunlu teklif ekranı, manuel oyuncu yenileme, profil ayarı ve onay sıfırlama otomatik testli. Doğrulanmamış oyun gönderimleri üretim kapısında kapalı; ekranda nedeni açıkça gösterilir."),
            ],
        },

        new("stall", "Tezgâh", "\uE7BF", U,
            "Bütün tezgâh istekleri üretim kapısında kapalı (STALL-01; kurulu ekranda 'Kapı kapalı' şeridi); yalnız başka oyuncuların yayınları doğrulandı.")
        {
            Tabs =
            [
                new("Satış Listesi", U, "Liste yerel; aç/kapat/başlık kapalı."),
                new("Tezgâh", U, "Kendi tezgâhımız açılamadığı için hep 'kapalı'."),
                new("Satış Geçmişi", U, "Tezgâh açılamadığı için satış oluşmaz."),
                new("Otomatik", U, "Otomatik tezgâh tezgâh açamaz; açıksa bot av/toplama yapmaz."),
                new("Kanıt", T, "StallEngineTests kanıt tablosu."),
            ],
            Automations =
            [
                new ModuleAutomation("Otomatik tezgâh",
                    "bot çalışırken av, toplama ve yürüyüş yapılmaz (tezgâh kipi); tezgâh istekleri kapıda kapalı olduğundan tezgâh da açılmaz, oyuna paket gitmez",
                    s => s.Stall.AutoEnabled,
                    s => s.Stall.AutoEnabled = false),
            ],
        },

        new("caravan", "Kervan", "\uE806", U,
            "Kod yok: ticaret döngüsü yok (§15.2); kervan envanteri Envanter › Kervan'da görünür.")
        {
            HasView = false,
        },

        new("alchemy", "Simya", "\uE9D9", U, "Kod yok (§15.2).")
        {
            HasView = false,
        },

        new("mastery", "Uzmanlık", "\uE734", V,
            "MST-TREE-01/02 kurulu arayüzde gerçek veriyle (§18.8); MST-AUT-01 testli; beceri öğrenme kapalı (MST-CMD-02).")
        {
            Owner = "G16-A",
            Tabs =
            [
                new("Uzmanlık", V,
                    "MST-TREE-01/02, MST-DEC-01 kurulu ekran (SP harcanmadı); G16-A sağ tık menüleri + otomatik şerit (MasteryTreeMenuTests, MasteryAutomationVmTests, sahte sunucu); beceri öğrenme isteği kapalı (0x70A1 doğrulanmadı)."),
            ],
        },

        new("chat", "Sohbet", "\uE8BD", V,
            "CHT-TAB-01 kurulu arayüzde gerçek iletiler (§18.10); gönderim canlı denenmedi.")
        {
            Tabs =
            [
                new("Tümü", V, "Okuma canlı."),
                new("Genel", V, "Okuma canlı."),
                new("Global", V, "Okuma canlı."),
                new("Guild", V, "Okuma canlı."),
                new("Union", V, "Okuma canlı."),
                new("Party", V, "Okuma canlı."),
                new("GM Notice", V, "Okuma canlı."),
                new("Özel Mesaj", T, "CHT-PM-01 PrivateMessagesTests; kurulu sekme boş (fısıltı gelmedi)."),
                new("Notlar", U, "Gri sekme: not (mektup) paket kaynağı yok."),
                new("Engelle", T, "CHT-BLK-01 birim testli."),
            ],
        },

        new("map", "Harita", "\uE826", V,
            "Harita ve tıkla-yürü canlı ✅ (§9); MAP-FPS-01 kurulu ölçüm (§18.10).")
        {
            Tabs = [new("Harita", V, "§9 canlı; MapViewTests.")],
        },

        new("sound", "Ses", "\uE767", T, "SES-01 Unit_Sound_*; yerel çalma, canlı bekliyor (§17.3).")
        {
            Tabs = [new("Ses", T, "SES-01.")],
        },

        new("keys", "Kısayol Tuşları", "\uE765", T,
            "KEY-01 Unit_Hotkey_*, LocalToolsTests; kurulu sürümde tetikleme denenmedi (§17.3).")
        {
            Tabs = [new("Kısayol Tuşları", T, "KEY-01.")],
        },

        new("conditions", "Koşullar", "\uE8FB", T,
            "COND-01…03 GeneralConditionTests (§18.10).")
        {
            Tabs =
            [
                new("Koşullar", T, "COND-01/02."),
                new("Oluşturucu", T, "COND-02 builder."),
            ],
        },

        new("plugins", "Eklentiler", "\uEA86", U,
            "Gerekçeli kapsam dışı (PLG-01): phBot Python eklenti API'si bu motorda yok.")
        {
            HasView = false,
        },
    ];

    /// <summary>Varsayılan bölüm içi özellikler.</summary>
    private static IEnumerable<ModuleFeature> DefaultFeatures() =>
    [
        new ModuleFeature(FeatureImbue, "attack", "Saldırı › El yakma", T,
            "IMBUE-01 ImbueTests/ImbueUiTests; Media.pk2'de 184/184 el yakması Çin becerisi (Avrupa karakterde satır işlevsiz).",
            CharacterRace.Chinese),
    ];

    /// <summary>Kalıcı olarak kaldırılmış bölüm ve sekmeler (anahtar, başlık); tabloya geri eklenemez.</summary>
    public static IReadOnlyList<(string Key, string Title)> RemovedForever { get; } =
    [
        ("taxi", "Taxi"),
        ("taxisettings", "Taxi Ayarları"),
        ("auction", "Auction House"),
        ("crafting", "Üretim"),
        ("packets", "Paket Aracı"),
    ];

    /// <summary>Varsayılan tablo.</summary>
    public static ModuleRegistry Default { get; } = new(DefaultSections(), DefaultFeatures());
}
