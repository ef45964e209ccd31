/*
 * Keeps a fixed catalogue of script commands and parses raw script lines against it. Each command
 * is a ScriptCommandInfo that holds its syntax, meaning, support level, route scope and the
 * allowed argument count. The All list is built first, and the Exact and Loose dictionaries are
 * derived from it when the class is initialized. Find checks Exact and then Loose. ParseLine trims
 * each line, skips blank and comment lines, splits the line on commas, resolves the first field
 * through Find, checks the argument count and returns a ScriptLine. That ScriptLine carries the
 * catalogue spelling of the name and any note about a case mismatch.
 */
using System.Globalization;

namespace Alrorex.GameData;

/// <summary>Kayıtlı oyun scriptindeki bir komutun belgesi ve destek durumu.</summary>
public sealed record ScriptCommandInfo(
    string Name,
    string Syntax,
    string Meaning,
    ScriptSupport Support,
    string Implementation,
    string Evidence,
    string Source,
    ScriptScope Scope = ScriptScope.Any,
    int MinArgs = 0,
    int MaxArgs = 0)
{
    /// <summary>
    /// Delegates to ScriptCommands.SupportText, so every record reports its support level with the
    /// same wording as the shared switch.
    /// </summary>
    public string SupportText => ScriptCommands.SupportText(Support);
    /// <summary>
    /// Only ScriptScope.TownOnly gets the town-route wording; Any and every other value read as
    /// "every route". ParseLine itself never checks Scope, so any scope rule is applied by the code
    /// that consumes the parsed line.
    /// </summary>
    public string ScopeText => Scope == ScriptScope.TownOnly ? "yalnız şehir rotası" : "her rota";
    /// <summary>
    /// Joins name, support text, implementation, evidence and source into one display line; no
    /// field is checked for null or emptiness before formatting.
    /// </summary>
    public string Summary => $"{Name}: {SupportText} — {Implementation} (kanıt: {Evidence}; kaynak: {Source})";
}

/// <summary>Okunan tek bir script satırı.</summary>
public sealed record ScriptLine(int Line, string Name, IReadOnlyList<string> Args, string Raw, ScriptCommandInfo Info, string? CaseNote = null)
{
    /// <summary>
    /// Any index at or past Args.Count returns an empty string, so callers can read optional
    /// trailing arguments without a count check. For example, Arg(0) on a bare "mount" line gives
    /// "". ParseLine drops trailing empty fields, so an omitted argument and an empty trailing one
    /// look the same here.
    /// </summary>
    public string Arg(int index) => index < Args.Count ? Args[index] : string.Empty;
}

/// <summary>
/// Script komutlarının kataloğu. Kaynak: guide.phbot.org/phbot/script-commands.
/// Katalogda ve ayrıştırmada yazım harfi aynen korunur; arama önce tam adla, sonra
/// büyük/küçük harfe duyarsız yapılır ve fark satıra notla bildirilir (<see cref="Find"/>).
/// </summary>
public static class ScriptCommands
{
    private const string Guide = "guide.phbot.org/phbot/script-commands";

    /// <summary>
    /// Maps the three named support levels to display text. Every other value, such as
    /// ScriptSupport.OutOfScope, falls to the default arm and reads as out of scope.
    /// </summary>
    public static string SupportText(ScriptSupport support) => support switch
    {
        ScriptSupport.Supported => "destekli",
        ScriptSupport.Partial => "kısmen",
        ScriptSupport.NoEvidence => "desteklenmiyor — kanıt yok",
        _ => "kapsam dışı",
    };

    /// <summary>
    /// Komutu ada göre bulur. Önce tam ad kıyaslanır; geçmiyorsa yalnız harf durumu farklı
    /// eşleme aranır (bu durumda caseNote doldurulur — çağıran satıra not düşer).
    /// </summary>
    public static ScriptCommandInfo? Find(string name, out string? caseNote)
    {
        // The out value must be set on every path. It stays null for an exact match and for an
        // unknown name, so a non-null note always means a case-insensitive match.
        caseNote = null;
        // Ordinal lookup, so only the catalogue's exact spelling hits here and produces no note.
        if (Exact.TryGetValue(name, out var exact)) return exact;
        // Falls back to OrdinalIgnoreCase. For example, "doblacksmith" finds DoBlacksmith, and the
        // note quotes both spellings so the caller can attach it to the parsed line.
        if (Loose.TryGetValue(name, out var loose))
        {
            caseNote = $"'{name}' kılavuzdaki yazımla ('{loose.Name}') aynı değil; phBot komutları büyük/küçük harf duyarlıdır, uyum için kabul edildi.";
            return loose;
        }
        // Neither dictionary knows the name. ParseLine turns this null into a FormatException,
        // while other callers must handle the null themselves.
        return null;
    }

    /// <summary>
    /// Convenience overload for callers that only need the entry; the case note is discarded, so a
    /// loose match is not distinguishable from an exact one.
    /// </summary>
    public static ScriptCommandInfo? Find(string name) => Find(name, out _);

    /// <summary>
    /// Script dosyasındaki bir satırı kataloğa göre ayrıştırır. Boş ya da "//" ile başlayan
    /// satır null döner. Bilinmeyen ad ya da izin verilen sayı aralığı dışında argüman
    /// FormatException fırlatır; sondaki boş argümanlar sayılmaz.
    /// </summary>
    public static ScriptLine? ParseLine(string raw, int lineNumber, string source = "komut")
    {
        // Trimming removes indentation and any trailing carriage return, so lines read with
        // Windows line endings parse the same as others. The trimmed text, not the original, is
        // what ends up in ScriptLine.Raw.
        var trimmed = raw.Trim();
        // A line counts as a comment only if "//" is its first non-blank text. A "//" later on the
        // line is not stripped and becomes part of the last comma field.
        if (trimmed.Length == 0 || trimmed.StartsWith("//", StringComparison.Ordinal)) return null;

        // Plain comma split with no quoting or escaping, so an argument can never contain a comma.
        // For example, "walk,100,200,0" yields four fields: the name and three arguments.
        var fields = trimmed.Split(',');
        // Split always returns at least one element, so fields[0] exists even for a line without
        // commas. The name is trimmed, so "walk , 1,2,3" still resolves to walk.
        var info = Find(fields[0].Trim(), out var note)
            ?? throw new FormatException($"{source}: {lineNumber}. satır tanınmadı: '{trimmed}' (phBot komut listesinde yok)");
        // Each argument is trimmed but otherwise kept as text. No numeric conversion happens here,
        // so "walk,a,b,c" passes the parser.
        var args = fields.Skip(1).Select(f => f.Trim()).ToList();
        while (args.Count > 0 && args[^1].Length == 0) args.RemoveAt(args.Count - 1);
        // The upper bound is Math.Max(MinArgs, MaxArgs), so an entry whose MaxArgs is below
        // MinArgs behaves as an exact count. With the defaults of 0 and 0, no argument is
        // accepted. For walk (3 to 5), "walk,1,2" fails on 2 < 3 and a six-argument line fails on
        // 6 > 5.
        if (args.Count < info.MinArgs || args.Count > Math.Max(info.MinArgs, info.MaxArgs))
            throw new FormatException($"{source}: {lineNumber}. satır ({trimmed}): '{info.Name}' {ArgText(info)} parametre alır, {args.Count} verildi.");
        // The stored name is info.Name, the catalogue spelling, not the text that was typed.
        // Downstream code can therefore compare names ordinally even after a loose match, while
        // the CaseNote records the mismatch.
        return new ScriptLine(lineNumber, info.Name, args, trimmed, info, note);
    }

    /// <summary>
    /// Builds the count text for the FormatException message. Equal bounds print one number, for
    /// example "2" for teleport. Otherwise it prints a range with the same Math.Max upper bound as
    /// ParseLine, for example "3–5" for walk.
    /// </summary>
    private static string ArgText(ScriptCommandInfo info) => info.MinArgs == info.MaxArgs
        ? info.MinArgs.ToString(CultureInfo.InvariantCulture)
        : $"{info.MinArgs}–{Math.Max(info.MinArgs, info.MaxArgs)}";

    /// <summary>
    /// Single source for both lookups and GuideNames; the list order is kept in GuideNames.
    /// ParseLine reads only Name, MinArgs and MaxArgs from these entries; Syntax, Meaning, Support,
    /// Implementation, Evidence, Source and Scope are carried through for display and for the
    /// callers that act on the line. Entries that omit the count arguments accept no arguments at
    /// all.
    /// </summary>
    public static IReadOnlyList<ScriptCommandInfo> All { get; } =
    [
        // Yürüme ve genel komutlar.
        new("walk", "walk,x,y,z · walk,bölge,x,y,z (mağara) · walk,bölgeX,bölgeY,ofsetX,ofsetY,z (kullanıcı dosyaları)",
            "Karakteri koordinata yürütür.", ScriptSupport.Supported,
            "Şehir turu: TownRunner.WalkAsync (0x7021, 140 birimlik ara noktalar, takılma seçenekleri). Mağara biçimi ayrıştırılır ama şehir turunda yürünmez.",
            "canlı (Donwhang rotası 21 adım, v0.3.0) + yerel test (TownRouteTests)",
            "guide.phbot.org/phbot/script-commands; OasisBot MoveScriptCommand",
            ScriptScope.Any, MinArgs: 3, MaxArgs: 5),
        new("teleport", "teleport,kaynak,hedef", "Oyun içi ışınlayıcıyı kullanır (NPC/şehir/iç kod adı).", ScriptSupport.Supported,
            "TownRunner.TeleportAsync: kaynak kapı Media.pk2 teleportdata'dan (60 birim içinde), 0x705A [kapı][2][hedef] → 0x34B5 + yeni karakter verisi.",
            "yerel test (Bağdat kapı eşlemesi); canlı görülmedi (Lv116 Bağdat erişimi yok)",
            "guide.phbot.org/phbot/script-commands; OasisBot TeleportScriptCommand",
            ScriptScope.Any, MinArgs: 2, MaxArgs: 2),
        new("wait", "wait,ms", "Verilen milisaniye bekler.", ScriptSupport.Supported,
            "Task.Delay (iptal edilebilir); 0–600000 ms.",
            "yerel test (ScriptCommandTests)", "guide.phbot.org/phbot/script-commands",
            ScriptScope.Any, MinArgs: 1, MaxArgs: 1),
        new("cast", "cast,beceri adı", "Beceri kullanır: önce tam ad, yoksa adında bu metni içeren beceri.", ScriptSupport.Supported,
            "Öğrenilmiş etkin becerilerde ad eşlemesi (tam ad, sonra içerir); hedefsiz 0x7074 [1][4][beceri][0] (GameActions.CastSkillAsync).",
            "beceri isteği canlı (saldırı motoru); komut olarak yerel test",
            "guide.phbot.org/phbot/script-commands; OasisBot SkillCastScriptCommand", ScriptScope.Any, MinArgs: 1, MaxArgs: 1),

        // Şehir NPC komutları — yalnız şehir scriptlerinde.
        new("DoBlacksmith", "DoBlacksmith", "Demirci NPC'sinde onarım/alım/satış.", ScriptSupport.Supported,
            "TownRunner.NpcAsync: onarım (0x703E) → satış → alım (0x7034 [8]); yalnız iş varsa uğranır.",
            "canlı onarım (v0.4.0) + yerel test", "guide.phbot.org/phbot/script-commands; OasisBot ShoppingManager.RepairItems/Run",
            ScriptScope.TownOnly, MinArgs: 0, MaxArgs: 0),
        new("DoHerbalist", "DoHerbalist", "Şifacı NPC'sinde alım/satış.", ScriptSupport.Supported,
            "TownRunner.NpcAsync (alım listesi + Toplama Filtresi 'Sat').", "canlı alım (v0.3.0) + yerel test",
            "guide.phbot.org/phbot/script-commands; OasisBot ShoppingManager.Run", ScriptScope.TownOnly, MinArgs: 0, MaxArgs: 0),
        new("DoStable", "DoStable", "Ahır NPC'sinde alım/satış.", ScriptSupport.Supported,
            "TownRunner.NpcAsync (alım listesindeki Ahır rafı eşyaları).", "yerel test; canlı görülmedi",
            "guide.phbot.org/phbot/script-commands; OasisBot ShoppingManager.Run", ScriptScope.TownOnly, MinArgs: 0, MaxArgs: 0),
        new("DoStorage", "DoStorage", "Depo NPC'sinde depolama (ve phBot'ta depodan alma).", ScriptSupport.Supported,
            "Depola (0x7034 [2], 'çantada kalsın' adedi bölünerek) + depodan al (0x7034 [3], Toplama Filtresi 'Depoya Al'); tek ziyarette.",
            "canlı elle depola/geri al (30.11) + yerel test; turda canlı görülmedi",
            "guide.phbot.org/phbot/script-commands; OasisBot ShoppingManager.StoreItems", ScriptScope.TownOnly, MinArgs: 0, MaxArgs: 0),
        new("DoGuildStorage", "DoGuildStorage", "Guild deposu NPC'sinde depolama.", ScriptSupport.Partial,
            "Yalnız depoya koyma (Toplama Filtresi 'Guilde aktar'): 0x7046 [npc][0x0D] → 0x7250 → 0x7252 → veri 0x3253/0x3255/0x3254 → 0x7034 [0x1E] → kapat 0x7251. Guild deposundan alma: kanıt yok. Varsayılan kapalı; guild üyeliği verisi G11-B.",
            "yerel test (sahte sunucu); ALROREX'da canlı görülmedi, eski kayıtlarda guild deposu paketi yok",
            "guide.phbot.org/phbot/script-commands; OasisBot ShoppingManager.OpenGuildStorage/StoreItem/CloseGuildStorage",
            ScriptScope.TownOnly, MinArgs: 0, MaxArgs: 0),
        new("DoGroceryTrader", "DoGroceryTrader", "Mücevherci/bakkal NPC'sinde alım/satış.", ScriptSupport.Supported,
            "TownRunner.NpcAsync (dönüş parşömeni, hız ilacı…).", "canlı alım (G07, dönüş parşömeni) + yerel test",
            "guide.phbot.org/phbot/script-commands; OasisBot ShoppingManager.Run", ScriptScope.TownOnly, MinArgs: 0, MaxArgs: 0),
        new("DoProtectorTrader", "DoProtectorTrader", "Zırhçı (Protector Trader) NPC'sinde alım/satış.", ScriptSupport.Supported,
            "TownRunner.NpcAsync; NPC kod soneki _ARMOR (Media.pk2). Gömülü rotalarda bu adım yok.",
            "yerel test; canlı görülmedi", "guide.phbot.org/phbot/script-commands",
            ScriptScope.TownOnly, MinArgs: 0, MaxArgs: 0),
        new("DoJupiter", "DoJupiter", "Jupiter Tapınağı'ndaki birleşik (Demirci + Şifacı) NPC.", ScriptSupport.Supported,
            "Rota noktasına en yakın rafı olan NPC; alım + onarım tek ziyarette.",
            "yerel test; canlı görülmedi (Jupiter erişimi yok)", "guide.phbot.org/phbot/script-commands", ScriptScope.TownOnly, MinArgs: 0, MaxArgs: 0),
        new("DoStorageTake", "DoStorageTake", "Depodan eşya alır; başka hiçbir şey yapmaz.", ScriptSupport.Supported,
            "Depocuda yalnız 'Depoya Al' kuralları (0x7034 [3]); depolama yapılmaz.",
            "yerel test", "guide.phbot.org/phbot/script-commands", ScriptScope.TownOnly, MinArgs: 0, MaxArgs: 0),
        new("DoGuildStorageTake", "DoGuildStorageTake", "Guild deposundan eşya alır; başka hiçbir şey yapmaz.", ScriptSupport.NoEvidence,
            "Desteklenmiyor — kanıt yok: OasisBot'ta guild deposundan alma isteği kurucusu yok (yalnız 0xB034 tür 0x1F yanıt ayrıştırıcısı); eski kayıtlarda örnek yok.",
            "yok", "guide.phbot.org/phbot/script-commands; OasisBot InventoryOperationResponse (yalnız yanıt)", ScriptScope.TownOnly, MinArgs: 0, MaxArgs: 0),
        new("DoStorageStore", "DoStorageStore", "Depoya eşya koyar; başka hiçbir şey yapmaz.", ScriptSupport.Supported,
            "Depocuda yalnız 'Depola' kuralları (0x7034 [2]); depodan alma yapılmaz.",
            "yerel test", "guide.phbot.org/phbot/script-commands", ScriptScope.TownOnly, MinArgs: 0, MaxArgs: 0),
        new("DoGuildStorageStore", "DoGuildStorageStore", "Guild deposuna eşya koyar; başka hiçbir şey yapmaz.", ScriptSupport.Partial,
            "DoGuildStorage ile aynı yol (yalnız depoya koyma); kaynak OasisBot, ALROREX'da canlı görülmedi.",
            "yerel test (sahte sunucu)", "guide.phbot.org/phbot/script-commands; OasisBot ShoppingManager.StoreItem (0x1E)",
            ScriptScope.TownOnly, MinArgs: 0, MaxArgs: 0),
        new("DoConsignment", "DoConsignment", "Consignment NPC'sine Tezgâh sekmesindeki eşyaları ekler.", ScriptSupport.OutOfScope,
            "Kapsam dışı: bu botta tezgâh/consignment sistemi yok (Tezgâh bölümü kapalı).", "yok",
            "guide.phbot.org/phbot/script-commands", ScriptScope.TownOnly, MinArgs: 0, MaxArgs: 0),

        // Tezgâh.
        new("DoStall", "DoStall", "Satılacak eşya varsa tezgâh açar.", ScriptSupport.OutOfScope,
            "Kapsam dışı: tezgâh motoru yok (Tezgâh bölümü kapalı).", "yok",
            "guide.phbot.org/phbot/script-commands", ScriptScope.TownOnly, MinArgs: 0, MaxArgs: 0),
        // Yürüme (alan) scripti — şehir rotasının sonu.
        new("DoScript", "DoScript", "Yürüme (alan) scriptini çalıştırır; yalnız şehir scriptlerinde.",
            ScriptSupport.Supported,
            "Şehir rotasının sonu: tur burada biter; bot ardından Reverse Return ile kasılma alanına döner (yürüme scripti yok). Işınlanma ya da NPC adımı yerine kullanılmaz.",
            "canlı (tur sonu, v0.3.0) + yerel test",
            "guide.phbot.org/phbot/script-commands", ScriptScope.TownOnly, MinArgs: 0, MaxArgs: 0),

        // Pet/binek.
        new("mount", "mount · mount,fellow · mount,transport",
            "Fellow pete ya da kervana biner.", ScriptSupport.OutOfScope,
            "Kapsam dışı (Pet/binek bölümü, G10-A): bu motorda binme eylemi yok. Kaynak var (OasisBot Cos.Mount 0x70CB) ama burada paket kurulmadı.",
            "yok", "guide.phbot.org/phbot/script-commands; OasisBot Cos.Mount",
            ScriptScope.Any, MinArgs: 0, MaxArgs: 1),
        new("killhorse", "killhorse", "Atı/kervanı yok eder (ticaret kervanında yük yere düşer).",
            ScriptSupport.Partial,
            "Yalnız at (COS tür 1): GameActions.UnsummonPetAsync (0x70C6). Kervan (tür 2) yükü kaybolabileceği ve bu botta ticaret olmadığı için reddedilir.",
            "kod (kaynak OasisBot Cos.Terminate); canlı görülmedi", "guide.phbot.org/phbot/script-commands; OasisBot Cos.Terminate",
            ScriptScope.Any, MinArgs: 0, MaxArgs: 0),
        new("terminate", "terminate · terminate,horse · terminate,transport",
            "Belirtilen pet türünü (argümansız: tüm petleri) sonlandırır.", ScriptSupport.Partial,
            "Argümansız: kervan dışındaki çağrılmış petler; 'horse': atlar (GameActions.UnsummonPetAsync, 0x7116 / 0x70C6). 'transport' reddedilir (ticaret yok, yük kaybı).",
            "kod (kaynak OasisBot Growth/Ability/Cos.Terminate); canlı görülmedi",
            "guide.phbot.org/phbot/script-commands; OasisBot Cos.Terminate", ScriptScope.Any, MinArgs: 0, MaxArgs: 1),
        new("dismount", "dismount", "Fellow/kervandan iner (at yine sonlanır).", ScriptSupport.OutOfScope,
            "Kapsam dışı (Pet/binek bölümü, G10-A): inme eylemi yok. Kaynak var (OasisBot Cos.Dismount 0x70CB) ama burada paket kurulmadı.",
            "yok", "guide.phbot.org/phbot/script-commands; OasisBot DismountScriptCommand", ScriptScope.Any, MinArgs: 0, MaxArgs: 0),

        // Görevler.
        new("quest", "quest,npc,görev adı[,safe|danger]", "Tekrarlanabilir görevi alır ya da ödülünü teslim eder.",
            ScriptSupport.OutOfScope, "Kapsam dışı: görev sistemi (Görev bölümü) bu botta yok.", "yok",
            "guide.phbot.org/phbot/script-commands", ScriptScope.Any, MinArgs: 2, MaxArgs: 3),

        // Eşya.
        new("use", "use,returnscroll", "Eşya kullanır; kılavuza göre yalnız dönüş parşömeni destekli.", ScriptSupport.Supported,
            "use,returnscroll: BotEngine.ReturnToTownAsync (0x704C + ışınlanma beklenir). Başka ad phBot'ta da desteklenmez.",
            "canlı (dönüş parşömeni ≈30 sn)", "guide.phbot.org/phbot/script-commands",
            ScriptScope.Any, MinArgs: 1, MaxArgs: 1),

        // Ticaret.
        new("begintargettrading", "begintargettrading", "iSRO/SilkroadR Hunter/Thief hedef ticaretini başlatır.",
            ScriptSupport.OutOfScope, "Kapsam dışı: ticaret sistemi yok; iSRO/SilkroadR'ye özgü.", "yok",
            "guide.phbot.org/phbot/script-commands", ScriptScope.Any, MinArgs: 0, MaxArgs: 0),
        new("settletargettrading", "settletargettrading", "Hedef ticaretini sonuçlandırır.", ScriptSupport.OutOfScope,
            "Kapsam dışı: ticaret sistemi yok.", "yok", "guide.phbot.org/phbot/script-commands", ScriptScope.Any, MinArgs: 0, MaxArgs: 0),
        new("styria", "styria", "Zamanı gelince Styria'ya kaydolur (iSRO/SilkroadR saatleri).",
            ScriptSupport.NoEvidence,
            "Desteklenmiyor — kanıt yok: kayıt isteğinin ALROREX biçimi için kaynak yok.", "yok",
            "guide.phbot.org/phbot/script-commands", ScriptScope.Any, MinArgs: 0, MaxArgs: 0),

        // Eski ticaret (vSRO).
        new("oldtrade", "oldtrade,spawn[,eşya] · oldtrade,buy,yıldız|adet[,eşya] · oldtrade,sell", "Eski (vSRO) iş ticareti: kervan çağır/mal al/sat.",
            ScriptSupport.OutOfScope, "Kapsam dışı: ticaret sistemi yok.", "yok",
            "guide.phbot.org/phbot/script-commands", ScriptScope.Any, MinArgs: 1, MaxArgs: 3),

        // Bot kesintisi ve profil.
        new("stop", "stop", "Botu durdurur.", ScriptSupport.Supported,
            "Tur bu satırda biter ve bot durdurma isteği verilir (bot motorunun bağladığı durdurma; elle turda bot zaten çalışmıyor).",
            "yerel test", "guide.phbot.org/phbot/script-commands", ScriptScope.Any, MinArgs: 0, MaxArgs: 0),
        new("disconnect", "disconnect", "Sunucu bağlantısını keser.", ScriptSupport.Supported,
            "Tur bu satırda biter ve bot motorunun 'bağlantıyı kes' isteği verilir (Koruma › Dönüş ile aynı yol); bağlantı yoksa satır reddedilir.",
            "yerel test", "guide.phbot.org/phbot/script-commands", ScriptScope.Any, MinArgs: 0, MaxArgs: 0),
        new("recall", "recall", "Toplama petini geri çağırır (lure scriptleri).", ScriptSupport.NoEvidence,
            "Desteklenmiyor — kanıt yok: toplama petini 'geri çağırma' isteği için kaynak yok (pet bölümü G10-A).", "yok",
            "guide.phbot.org/phbot/script-commands", ScriptScope.Any, MinArgs: 0, MaxArgs: 0),
        new("profile", "profile · profile,ad", "Adı verilen ayar profilini (yüklü değilse) yükler; boş/Default: varsayılan.",
            ScriptSupport.Partial,
            "Ayarlara gömülü adlı profil G11-C ProfileSwitch ile (koşul kuralları korunur; açık canlı testte reddedilir); tur bu satırda biter. Worker bağlantısı (BotRuntime → ScriptHost.SwitchProfile) yamayla gelir; bağlantı yokken satır uyarıyla atlanır. Boş ad/Default: kaynak yok.",
            "yerel test (yürütücü); profil uygulama G11-C testlerinde", "guide.phbot.org/phbot/script-commands; G11-C Conditions.cs ProfileSwitch",
            ScriptScope.Any, MinArgs: 0, MaxArgs: 1),

        // Kullanıcı dosyalarındaki eski ücretsiz rota adları (_r soneki) — kılavuzda yok;
        // normal adımlarla aynı davranır.
        new("DoHerbalistFree", "DoHerbalistFree", "Eski '_r' şehir rotalarında ücretsiz Şifacı (kılavuzda yok).", ScriptSupport.Partial,
            "Şifacı (DoHerbalist) gibi yürütülür; ücretsiz/token eşya ayrımı yapılmaz.",
            "kod", "kullanıcının phBot Town\\*_r.txt dosyaları", ScriptScope.TownOnly, MinArgs: 0, MaxArgs: 0),
        new("DoGroceryTraderFree", "DoGroceryTraderFree", "Eski '_r' şehir rotalarında ücretsiz Mücevherci (kılavuzda yok).", ScriptSupport.Partial,
            "Mücevherci (DoGroceryTrader) gibi yürütülür; ücretsiz/token eşya ayrımı yapılmaz.",
            "kod", "kullanıcının phBot Town\\*_r.txt dosyaları", ScriptScope.TownOnly, MinArgs: 0, MaxArgs: 0),
    ];

    /// <summary>
    /// Static initializers run in textual order, so All must stay declared above this line. If it
    /// moved below, ToDictionary would receive a null source and class initialization would fail.
    /// ToDictionary also throws on duplicate keys, so every Name must be unique.
    /// </summary>
    private static readonly Dictionary<string, ScriptCommandInfo> Exact = All.ToDictionary(c => c.Name, StringComparer.Ordinal);
    /// <summary>
    /// Because the comparer ignores case, two catalogue names that differ only in letter case would
    /// collide here and break class initialization. New commands must therefore be unique
    /// case-insensitively, not just ordinally.
    /// </summary>
    private static readonly Dictionary<string, ScriptCommandInfo> Loose = All.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);

    /// <summary>Kılavuzda geçen komutlar; eski ücretsiz/token rota adları bu sayıya dahil değil.</summary>
    public static IReadOnlyList<string> GuideNames { get; } = All.Where(c => !c.Name.EndsWith("Free", StringComparison.Ordinal)).Select(c => c.Name).ToList();
}
