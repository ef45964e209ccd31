/*
 * Builds the display state for three inventory tabs from the WorldSnapshot carried in CosInputs:
 * the pick pet (COS type 4), the caravan (type 2) and guild storage. Pet and Caravan both route
 * into Cos, which picks the first active pet of that type, formats its title, detail and status
 * texts, and turns its inventory into slot-sorted CosItemRow lists. Guild first checks membership,
 * then shows one of three things: the storage present in the snapshot, the last reading that
 * GuildStorageBook holds for the same character and guild, or an explanation. Live, Problem,
 * StalePrefix and ButtonNote give every result the same liveness prefix and refresh-button
 * wording. The class holds no state beyond a culture; earlier observations arrive through
 * ContentClock and GuildStorageBook.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Alrorex.Shared;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

/// <summary>
/// Pure formatting helpers: every method returns new text or records built only from its arguments.
/// </summary>
public static class CosInventoryLogic
{
    /// <summary>
    /// Matched against a pet's T4 value to select the pick pet; any other value given to Cos is
    /// worded as a caravan.
    /// </summary>
    public const byte PickPetT4 = 4;
    public const byte CaravanT4 = 2;
    /// <summary>
    /// Mask tested against the caller's own guild Permission in Access; 8 is the fourth bit, so
    /// 0x0C has it set and 0x04 does not.
    /// </summary>
    public const uint StoragePermissionBit = 8;
    /// <summary>
    /// Used as the refresh tooltip whenever refresh is allowed, both in Cos and in Guild.
    /// </summary>
    public const string RefreshTipLive = "Tabloyu en yeni Worker görüntüsünden hemen yeniden kurar. Oyuna paket gönderilmez, Agent'a komut gitmez, sunucudan yeni veri istenmez. Tablo bu sekme açıkken her Worker görüntüsünde (~4/sn) zaten kendiliğinden eşitlenir; Yenile bunu beklemeden yapar.";
    /// <summary>
    /// ButtonNote falls back to this when refresh is allowed but no refresh has been recorded in
    /// CosInputs.Refreshed.
    /// </summary>
    public const string SyncNote = "Tablo bu sekme açıkken her Worker görüntüsünde kendiliğinden eşitlenir.";

    public const string PetShortNote = "Yalnız sunucu verisi (0x30C8 çağırma, 0x30C9 tür 2). Pet sonradan eşya alırsa liste değişmez (motor işlemiyor). Yenile oyuna paket göndermez.";
    /// <summary>
    /// Appended to the pet tab's note in both the empty branch and the shown-pet branch of Cos.
    /// </summary>
    public const string PetNote = "Toplama peti (COS türü 4) envanteri, sunucunun pet çağrılınca gönderdiği 0x30C8 paketinden okunur; 0x30C9 tür 2 gelirse motor envanteri yeniden okur (OasisBot CosDataResponse / CosUpdateResponse biçimi). Petin sonradan topladığı, bıraktığı ya da size verdiği eşyalar (0xB034 tür 16–20, 22, 26, 27) motorda işlenmiyor: tablo arada değişen içeriği göstermez. Sunucu envanter göndermediyse ya da veri ayrıştırılamadıysa envanter 'bilinmiyor' yazılır, satır tahmin edilmez. Pet çağrılmamışsa (ya da sona erdiyse) eski pet çantası gösterilmez. ALROREX oyun kayıtlarında (25 dosya, 29.11–01.12.2026) hiç 0x30C8/0x30C9 yok: biçim ALROREX'da canlı doğrulanmadı. Kervan ve guild deposu ayrı sekmelerdedir. Yenile oyuna paket göndermez; tablo bu sekme açıkken her görüntüde kendiliğinden eşitlenir.";

    public const string CaravanShortNote = "Yalnız sunucu verisi (0x30C8 çağırma, 0x30C9 tür 2). Kervana sonradan alınan/satılan ürünler motorda işlenmiyor. Yenile oyuna paket göndermez.";
    public const string CaravanNote = "Kervan (ticaret) peti, COS türü 2'dir; binek (at, tür 1) kervan sayılmaz. Taşınan ürünler sunucunun kervan çağrılınca gönderdiği 0x30C8 paketinden okunur; 0x30C9 tür 2 gelirse motor yeniden okur (OasisBot JobTransport biçimi). Kervana sonradan alınan ya da satılan ürünler (0xB034 tür 19/20) ve çanta ile kervan arası taşımalar (tür 46–48) motorda işlenmiyor: liste çağırma anındaki içeriktir. Envanter verisi yoksa 'bilinmiyor' yazılır, tahmin edilmez. ALROREX oyun kayıtlarında (25 dosya) hiç kervan verisi yok: biçim canlı doğrulanmadı. Yenile oyuna paket göndermez.";

    public const string GuildShortNote = "Yalnız görüntüleme: bu sekmede koy/çek işlemi yok; listeyi görmek depoya eşya koyma ya da çekme yetkisi değildir. Yenile oyuna paket göndermez.";
    /// <summary>
    /// Appended to the note of every guild branch, so the long explanation is always reachable from
    /// the tooltip.
    /// </summary>
    public const string GuildNote = "Guild deposu listesi, depo açıldığında sunucunun gönderdiği veridir (0x3253 altın + 0x3255 parçalar + 0x3254 son; OasisBot InventoryGuildStorageData*). Motor depo kapanınca veriyi siler; bu sekme Manager'ın bu pencerede gördüğü son okumayı karakter ve guild kimliğiyle saklar ve 'kapalı · son okuma' diye gösterir (başka üyeler sonradan değiştirmiş olabilir). Guild üyesi olmayan karaktere, başka karaktere ya da başka guild'e ait okuma gösterilmez. Depo erişimi guild verisindeki kendi yetkinizden okunur ('depo' biti 8, SilkroadDoc anlamı; ALROREX'da depo açılarak doğrulanmadı). Sunucunun okuma saati görüntüde yok: 'son okuma', Manager'ın içeriği ilk gördüğü andır. Bu sekme istek göndermez; depoyu açma/koyma Şehir akışındadır, guild deposundan alma isteği hiç kurulmadı. ALROREX oyun kayıtlarında (25 dosya) hiç guild deposu verisi yok.";

    /// <summary>
    /// Turkish culture for all number and clock formatting; N0 groups thousands with a dot, so
    /// 12345 becomes "12.345".
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>UTC görüntü anını yerel Saat:dakika:saniye (Tr).</summary>
    public static string Clock(DateTime utc) => utc.ToLocalTime().ToString("HH:mm:ss", Tr);
    /// <summary>
    /// Integer with thousands grouping and no decimals, used for item amounts in tooltips.
    /// </summary>
    private static string N(long value) => value.ToString("N0", Tr);

    /// <summary>
    /// Live needs both the in-game session flag and a live world according to InventoryBagLogic;
    /// either one failing marks the tab as not live.
    /// </summary>
    public static bool Live(CosInputs x) => x.InGame && InventoryBagLogic.IsLive(x.World);

    /// <summary>
    /// Outside the game, the connection text is preferred unless it is empty or equals the Turkish
    /// text for InGame; inside the game, a warning starting with the no-connection phrase wins. A
    /// null World makes the comparison null, which is not true, so it falls to the generic text.
    /// </summary>
    public static string Problem(CosInputs x) =>
        !x.InGame
            ? x.Connection is { Length: > 0 } connection && connection != SessionStateText.ToTurkish(SessionState.InGame)
                ? connection
                : "oturum oyunda değil"
            : x.World?.Warnings.Any(w => w.StartsWith("Oyun bağlantısı yok", StringComparison.Ordinal)) == true
                ? "oyun bağlantısı yok"
                : "Worker'da canlı oyun verisi yok";

    /// <summary>
    /// Empty when live, so titles only grow a prefix when the data shown is not current.
    /// </summary>
    private static string StalePrefix(CosInputs x, bool live) =>
        live ? string.Empty : "CANLI DEĞİL (" + Problem(x) + ") · ";

    /// <summary>
    /// Three outcomes: refresh disabled gives the reason; refresh enabled with a recorded refresh
    /// gives the request time and the snapshot time; otherwise SyncNote is used.
    /// </summary>
    private static string ButtonNote(CosInputs x, bool canRefresh, string reason) =>
        canRefresh
            ? x.Refreshed is (var requested, var shownUtc)
                ? $"Yenilendi {requested.ToString("HH:mm:ss", Tr)} · Worker görüntüsü {Clock(shownUtc)} · oyuna paket gönderilmedi."
                : SyncNote
            : "Yenile kullanılamaz: " + reason + ".";

    /// <summary>
    /// Used when the snapshot has no character; the flags mark the tab as not live and stale, with
    /// refresh disabled and no rows.
    /// </summary>
    private static CosTabResult NoWorld(string label) =>
        new(new CosTabState(label + ": canlı veri yok — oturum dünyada değil.", string.Empty, string.Empty, string.Empty,
                "Canlı veri yok: gösterilecek tablo yok.", false, true, false,
                "Yenile kullanılamaz: canlı veri yok (oturum dünyada değil).",
                "Yenile kullanılamaz: canlı veri yok (oturum dünyada değil)."),
            Array.Empty<CosItemRow>());

    /// <summary>
    /// Chooses one of three texts from the first-seen time and the previous observation. For
    /// example, first seen 12:00:05 with a previous look at 12:00:01 is a 4 s gap, above 2 s, so
    /// the text says the content was read or changed in an unobserved interval; a previous look at
    /// 12:00:04 gives the plain wording.
    /// </summary>
    private static string SeenTip(DateTime? since, DateTime? prev) =>
        since is not { } s ? "Manager bu içeriği henüz gözlemedi."
        : prev is not { } p ? "Manager bu içeriği ilk kez " + Clock(s) + " Worker görüntüsünde gördü; pencere açılmadan önce okunmuş olabilir."
        : s - p > TimeSpan.FromSeconds(2)
            ? $"Manager bu içeriği ilk kez {Clock(s)} Worker görüntüsünde gördü; önceki gözlem {Clock(p)} — içerik bu aralıkta okundu/değişti (arada gözlem yapılmadı)."
            : $"Manager bu içeriği ilk kez {Clock(s)} Worker görüntüsünde gördü (önceki gözlem {Clock(p)}).";

    /// <summary>
    /// Drops null and empty entries before joining with new lines, so callers pass optional lines
    /// as null.
    /// </summary>
    private static string Tip(params string?[] lines) => string.Join(Environment.NewLine, lines.Where(l => !string.IsNullOrEmpty(l)));

    /// <summary>
    /// Pet rows sorted by slot; the tooltip holds the name and amount, slot and item id, the plus
    /// level only when above zero, the icon path or its absence, and the source pet identity.
    /// </summary>
    public static IReadOnlyList<CosItemRow> RowsOf(PetStatusView pet, string system) => pet.Inventory
        .OrderBy(i => i.Slot)
        .Select(i => new CosItemRow(i.Slot, i.ItemId, i.Name, i.Amount, i.OptLevel, i.Icon, Tip(
            i.Name + " ×" + N(i.Amount),
            $"{system} yeri {i.Slot} · ItemData {i.ItemId}",
            i.OptLevel > 0 ? $"+{i.OptLevel}" : null,
            i.Icon.Length > 0 ? "Simge: icon\\" + i.Icon : "Simge yolu yok",
            $"Kaynak: {pet.Kind} {pet.Name} (COS kimliği {pet.UniqueId}) — 0x30C8/0x30C9 tür 2 verisi")))
        .ToList();

    /// <summary>
    /// Guild rows use the same layout, plus item code, combined plus level and magic options,
    /// durability and the rare flag when present.
    /// </summary>
    public static IReadOnlyList<CosItemRow> RowsOf(GuildStorageView storage) => storage.Items
        .OrderBy(i => i.Slot)
        .Select(i => new CosItemRow(i.Slot, i.ItemId, i.Name, i.Amount, i.OptLevel, i.Icon, Tip(
            i.Name + " ×" + N(i.Amount),
            $"Guild deposu yeri {i.Slot} · ItemData {i.ItemId} · {(i.Code.Length > 0 ? i.Code : "kod bilinmiyor")}",
            i.OptLevel > 0 || i.MagicOptions > 0
                ? ActionTraceText.Join(i.OptLevel > 0 ? $"+{i.OptLevel}" : null, i.MagicOptions > 0 ? $"sihir seçeneği {i.MagicOptions}" : null)
                : null,
            i.DurabilityText.Length > 0 ? "Dayanıklılık: " + i.DurabilityText : null,
            i.Rare ? "SOX (nadir)" : null,
            i.Icon.Length > 0 ? "Simge: icon\\" + i.Icon : "Simge yolu yok",
            "Kaynak: guild deposu verisi (0x3253–0x3254)")))
        .ToList();

    /// <summary>Gözlenen pet paketinden imza (motor görüntüsü yenilenmesini algılamak için): COS kimliği + tam envanter.</summary>
    public static string? PrintOf(PetStatusView? pet)
    {
        // A missing pet has no print, so a null compares unequal to any print of a present pet.
        if (pet is null) return null;
        var sb = new StringBuilder();
        // The header covers id, capacity, used count and parse error, so a change in any of them
        // changes the print even when the items stay the same.
        sb.Append(pet.UniqueId).Append('|').Append(pet.InventoryCapacity).Append('|').Append(pet.InventoryUsed).Append('|').Append(pet.InventoryError);
        // Items are ordered by slot so the print depends only on content, not on list order; each
        // item adds "|slot:id:amount:opt".
        foreach (var item in pet.Inventory.OrderBy(i => i.Slot))
        {
            sb.Append('|').Append(item.Slot).Append(':').Append(item.ItemId).Append(':').Append(item.Amount).Append(':').Append(item.OptLevel);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Returns the first pet whose T4 matches, or null when none does.
    /// </summary>
    public static PetStatusView? PetOf(WorldSnapshot w, byte t4) =>
        BotWindowViewModel.PetDetailsOf(w).FirstOrDefault(p => p.T4 == t4);

    /// <summary>Toplama peti sekmesi. canlı = oyun worker'da okunuyor; envanter en yeni 0x30C8/0x30C9 paketinden.</summary>
    public static CosTabResult Pet(CosInputs x, ContentClock clock)
    {
        // Same logic as Caravan, differing only in the type passed to Cos.
        return Cos(x, PickPetT4, clock);
    }

    /// <summary>Kervan sekmesi (COS türü 2; at tür 1 sayılmaz).</summary>
    public static CosTabResult Caravan(CosInputs x, ContentClock clock)
    {
        return Cos(x, CaravanT4, clock);
    }

    private static CosTabResult Cos(CosInputs x, byte t4, ContentClock clock)
    {
        // The pick flag drives every label, note and empty text below.
        var pick = t4 == PickPetT4;
        var label = pick ? "Toplama peti" : "Kervan peti";
        var w = x.World;
        // Without a character there is nothing to show, so this check runs before liveness is even
        // computed.
        if (w?.Character is null) return NoWorld(label);
        var live = Live(x);
        var stale = StalePrefix(x, live);
        // Stays empty when live; ButtonNote only reads it when refresh is disabled.
        var reason = live ? string.Empty : "canlı bağlantı yok (" + Problem(x) + "); tablo son Worker görüntüsünü gösterir";
        var refreshTip = live
            ? RefreshTipLive
            : "Yenile kullanılamaz: " + reason + ".";
        // All matching pets are kept so that a second one can be reported in the title.
        var active = BotWindowViewModel.PetDetailsOf(w).Where(p => p.T4 == t4).ToList();
        // No pet of this type: the tab shows the last matching pet event and no rows, and never
        // falls back to an older inventory.
        if (active.Count == 0)
        {
            var title = stale + (pick ? "Toplama peti çağrılmamış: aktif toplama peti yok." : "Kervan peti yok: çağrılmış kervan (ticaret) peti yok.");
            // For the pick pet, the tip lists pick-pet items in the bag instead, because an
            // unsummoned pet has no inventory data.
            var tip = pick ? BagPickPets(w) : "Bu görüntüde COS türü 2 (kervan) yok. Binek (at, tür 1) ve diğer petler kervan sayılmaz.";
            // Events are matched by their PetKind text, and for the caravan that text differs from
            // the tab label.
            var last = w.PetEvents.LastOrDefault(e => e.PetKind == (pick ? "Toplama peti" : "Kervan"));
            var eventStatus = last is null ? "Bu oturumda " + label.ToLower(Tr) + " olayı yok."
                : "Son olay " + Clock(last.Utc) + ": " + last.Text;
            var emptyDetail = pick
                ? "Toplama peti çağrılmamış: önceki pet çantası canlı veri değildir, gösterilmez."
                : "Kervan peti yok: gösterilecek kervan envanteri yok.";
            var emptyNote = pick ? PetNote : CaravanNote;
            // Live is passed as both the live flag and the refresh-enabled flag; stale is its
            // inverse.
            return new CosTabResult(new CosTabState(title, tip, eventStatus, emptyNote, emptyDetail,
                    live, !live, live, refreshTip, ButtonNote(x, live, reason)),
                Array.Empty<CosItemRow>());
        }

        // Only the first active pet is shown; the title reports the count when there are more.
        var pet = active[0];
        // Species is an optional lookup; a null delegate or an empty name switches to the fallback
        // text with the RefId.
        var species = x.Species?.Invoke(pet.RefId);
        var kind = pick ? "toplama peti, COS türü 4" : "kervan, COS türü 2";
        var kindText = species is { Length: > 0 } ? species + " (" + kind + ")" : $"{kind}; Media.pk2 adı yüklenmedi, kimlik {pet.RefId}";
        // Dead takes precedence over not visible; both mean the inventory is the last known data.
        var state = pet.Dead ? "ÖLÜ — envanter son bilinen veri"
            : !pet.Visible ? "görünmüyor (görüş alanı dışında; pet kaydı sürüyor) — envanter son bilinen veri"
            : "etkin";
        // With two pick pets, for example, the title gains "(2 toplama peti görünüyor; ilki
        // gösteriliyor)".
        var extra = active.Count > 1 ? $" · ({active.Count} {label.ToLower(Tr)} görünüyor; ilki gösteriliyor)" : string.Empty;
        var petTitle = stale + $"Aktif {label.ToLower(Tr)}: {pet.Name} · tür: {kindText} · {state}{extra}";

        // Rows are built only when the capacity is known; without it, any items in Inventory are
        // not shown.
        IReadOnlyList<CosItemRow> rows = pet.InventoryCapacity is not null
            ? RowsOf(pet, pick ? "Pet" : "Kervan")
            : Array.Empty<CosItemRow>();

        string contents, empty;
        // Three cases: capacity known, a parse error reported, or no inventory data at all.
        // Neither unknown case guesses at rows.
        if (pet.InventoryCapacity is { } capacity)
        {
            // When the server gave no used count, the number of parsed items is used instead.
            var used = pet.InventoryUsed ?? pet.Inventory.Count;
            // Full needs a positive capacity, so a zero capacity never shows DOLU.
            var full = capacity > 0 && used >= capacity ? " · DOLU" : string.Empty;
            // The caravan percentage uses integer division: 7 of 10 gives 70, 2 of 3 gives 66, and
            // capacity 0 gives 0 without dividing. Amounts are summed as long, and kinds count
            // distinct item ids.
            contents = pick
                ? $"envanter {used}/{capacity} yer{full}"
                : $"doluluk {used}/{capacity} yer (%{(capacity > 0 ? 100 * used / capacity : 0)}){full} · taşınan ürün {pet.Inventory.Select(i => i.ItemId).Distinct().Count()} çeşit, toplam {N(pet.Inventory.Sum(i => (long)i.Amount))} adet";
            empty = pick ? "Toplama petinin envanteri boş (sunucu 0 eşya gönderdi)." : "Kervanda ürün yok (sunucu 0 eşya gönderdi).";
        }
        else if (pet.InventoryError is { } problem)
        {
            contents = "envanter bilinmiyor (ayrıştırılamadı: " + problem + ")";
            empty = "Envanter bilinmiyor: sunucu verisi ayrıştırılamadı (" + problem + "). Tahmin edilmez.";
        }
        else
        {
            contents = "envanter bilinmiyor (sunucu envanter verisi yok)";
            empty = "Envanter bilinmiyor: bu pet için sunucu envanter verisi yok (paket gelmedi ya da bu Worker göndermiyor). Tahmin edilmez.";
        }

        var detail = "HP " + pet.HpText + " · " + contents;
        // The summon time comes from the pet record; without it the line says the time is unknown.
        var summonLine = pet.SummonedUtc is { } s ? "çağırma (0x30C8) " + Clock(s) : "çağırma saati bilinmiyor (bu Worker göndermiyor)";
        var hasLine = clock.SinceUtc is { } h ? "bu içerik Manager'da ilk görüldü: " + Clock(h) : "Manager bu içeriği henüz gözlemedi";
        var status = "Son okuma: " + summonLine + " · " + hasLine;
        // The note collects summon time, the update caveat, the observation history from
        // ContentClock and the tab's long note, skipping nothing since all are non-null.
        var note = Tip(
            pet.SummonedUtc is { } t
                ? "Envanter, sunucunun " + Clock(t) + " anındaki 0x30C8 (çağırma) paketiyle geldi (Worker saati)."
                : "Çağırma saati bu görüntüde yok.",
            "0x30C9 tür 2 gelirse motor envanteri yeniden okur; bu güncellemenin saati görüntüde yoktur.",
            SeenTip(clock.SinceUtc, clock.PrevLookUtc),
            pick ? PetNote : CaravanNote);
        // The empty text only shows when there are no rows, which covers an empty inventory and
        // both unknown cases.
        var noteTip = rows.Count == 0 ? empty : string.Empty;
        // A dead pet marks the data stale even while the connection is live.
        var stalePetData = !live || pet.Dead;
        return new CosTabResult(new CosTabState(petTitle, detail, status, note, noteTip,
                live, stalePetData, live, refreshTip, ButtonNote(x, live, reason)),
            rows);
    }

    private static string BagPickPets(WorldSnapshot w)
    {
        // Bag items whose Kind is the pick-pet text, listed by slot; a pet name is shown with the
        // item name in parentheses.
        var picks = w.PetItems.Where(i => i.Kind == "Toplama peti").OrderBy(i => i.Slot).ToList();
        return picks.Count == 0
            ? "Çantada toplama peti eşyası da yok."
            : "Çantadaki toplama peti eşyası: " + string.Join(", ", picks.Select(i =>
                $"{(string.IsNullOrEmpty(i.PetName) ? i.Name : i.PetName + " (" + i.Name + ")")} — yer {i.Slot}, {i.StateText}"))
              + ". Çağrılmamış petin envanterini sunucu göndermez.";
    }

    /// <summary>Guild deposu sekmesi. Depo erişimi yalnız guild verisindeki yetkiden okunur; depo kapanınca liste engine'de siler, Manager son okumayı tutar.</summary>
    public static CosTabResult Guild(CosInputs x, GuildStorageBook book)
    {
        var w = x.World;
        var character = w?.Character;
        // The world cannot be null past this check, since the character came from it.
        if (character is null) return NoWorld("Guild");
        var live = Live(x);
        var stale = StalePrefix(x, live);
        var guild = w!.Guild;
        // No guild data at all: membership is unknown, so storage is never shown and refresh is
        // disabled.
        if (guild is null)
        {
            return new CosTabResult(new CosTabState(stale + "Guild verisi bu Worker'dan gelmiyor (eski sürüm ya da motor yaması uygulanmadı) — üyelik bilinmiyor.",
                    "Depo erişimi: bilinmiyor (guild verisi yok).", "Guild deposu gösterilmez: üyelik bilinmiyor.", GuildNote,
                    "Guild üyeliği bilinmediği için guild deposu gösterilmez.", live, true, false,
                    "Yenile kullanılamaz: guild verisi bu Worker'dan gelmiyor (üyelik bilinmiyor).",
                    ButtonNote(x, false, "guild verisi bu Worker'dan gelmiyor (üyelik bilinmiyor)")),
                Array.Empty<CosItemRow>());
        }

        if (guild.Membership == GuildMembership.NoGuild)
        {
            // A recent world load, within GuildTexts.InfoGrace of NowUtc, is read as guild data
            // still pending rather than as not being a member.
            var fresh = character.WorldLoadedUtc is { } loaded && x.NowUtc - loaded < GuildTexts.InfoGrace;
            var notMemberReason = fresh ? "guild verisi henüz gelmedi (giriş yeni); üyelik bilinmiyor" : "karakter guild üyesi değil — gösterilecek guild deposu yok";
            return new CosTabResult(new CosTabState(stale + (fresh ? "Guild verisi bekleniyor (giriş yeni)…" :
                        "Guild üyesi değil: bu oturumda guild verisi gelmedi (karakter büyük olasılıkla bir guildde değil)."),
                    fresh ? "Depo erişimi: bilinmiyor (guild verisi bekleniyor)." : "Depo erişimi: yok — guild üyeliği yok.",
                    "Guild deposu gösterilmez.", GuildNote,
                    "Guild üyesi olmayan karaktere guild deposu (başka guild'in verisi dahil) gösterilmez.",
                    live, true, false, "Yenile kullanılamaz: " + notMemberReason + ".", ButtonNote(x, false, notMemberReason)),
                Array.Empty<CosItemRow>());
        }

        // Any membership other than Own or NoGuild reaches here and gets a title with the parse
        // error and the guild id, or "bilinmiyor" when the id is 0.
        var isMember = guild.Membership == GuildMembership.Own;
        var guildName = guild.Name.Length > 0 ? guild.Name : "(adı okunamadı)";
        var title = stale + (isMember
            ? $"Guild: {guildName}{(guild.Level > 0 ? $" · Sv {guild.Level}" : string.Empty)} · kimlik {guild.GuildId} · üye: {character.Name}"
            : $"Guild üyesi ({character.Name}); guild verisi ayrıştırılamadı: {guild.ParseError} · guild kimliği {(guild.GuildId != 0 ? guild.GuildId.ToString(Tr) : "bilinmiyor")}");

        IReadOnlyList<CosItemRow> rows = Array.Empty<CosItemRow>();
        string? seenNote = null;
        string contentInfo;
        string noteTip;
        string emptyTip;
        // A stored reading only counts for the same character name, compared ordinally.
        var observed = book.Record;
        var forCharacter = observed is not null && string.Equals(observed.Character, character.Name, StringComparison.Ordinal);
        // Storage is in the snapshot, so the storage window is open now.
        if (guild.Storage is { } storage)
        {
            var print = GuildStorageBook.PrintOf(storage);
            // The same content fingerprint recorded under another guild id means this list may
            // belong to a reading from another guild, so it is hidden.
            if (forCharacter && observed!.Print == print && observed.GuildId != guild.GuildId)
            {
                // Bu motor görüntüsünde sunucu bu guild ile depo verisi göndermedi: bellekteki okuma eski karakter/guild'e ait olabilir, gösterme.
                contentInfo = $"Görüntüdeki guild deposu listesi başka guild'e (kimlik {observed.GuildId}) ait okumadır: gösterilmez.";
                noteTip = Tip(contentInfo, GuildNote);
                emptyTip = contentInfo;
            }
            else
            {
                // When the print matches, the book's rows and first-seen time are reused;
                // otherwise rows come from the snapshot and the time shows as unknown.
                var fresh = forCharacter && observed!.Print == print ? observed : null;
                rows = fresh?.Rows ?? RowsOf(storage);
                // A non-null seenNote marks that data exists, which later keeps Access from
                // denying.
                seenNote = "ancak sunucu depo verisini gönderdi (bu görüntüde depo açık)";
                contentInfo = $"Depo: açık (bu görüntüde sunucu verisi) · {storage.Items.Count}/{storage.Capacity} eşya · altın {storage.Gold.ToString("N0", Tr)} · " +
                              $"son okuma (Manager'ın gördüğü): {(fresh is not null ? Clock(fresh.FirstSeenUtc) : "bilinmiyor")}";
                noteTip = Tip(
                    "Sunucunun okuma saati görüntüde yok; bu saat, Manager'ın bu içeriği ilk gördüğü Worker görüntüsünün saatidir.",
                    SeenTip(fresh?.FirstSeenUtc, fresh?.PrevLookUtc),
                    "Motor bu listeyi depo kapanınca siler (ResetGuildStorage); kapandıktan sonra sekme bu okumayı 'kapalı · son okuma' diye gösterir.",
                    GuildNote);
                emptyTip = "Guild deposu boş (sunucu 0 eşya gönderdi).";
            }
        }
        else if (forCharacter && observed!.GuildId == guild.GuildId && guild.GuildId != 0)
        {
            // Depo engine tarafından kapatıldı (ResetGuildStorage) ama bu karakter ve guild için son okuma bellekte.
            rows = observed.Rows;
            // seenNote carries the time of the stored reading into the access text.
            seenNote = "ancak Manager bu guild'in depo verisini " + Clock(observed.FirstSeenUtc) + " anında gördü (sunucu o an veriyi gönderdi)";
            contentInfo = $"Depo kapalı — son okuma {Clock(observed.FirstSeenUtc)} (Manager'ın gördüğü; motor kapanınca listeyi siler) · son görülme {Clock(observed.LastSeenUtc)} · {observed.Rows.Count}/{observed.Capacity} eşya · altın {observed.Gold.ToString("N0", Tr)} · sonradan başka üyelerce değiştirilmiş olabilir";
            noteTip = Tip(
                "Depo şu an kapalı: motor depo kapanınca listeyi siler (GameActions.CloseGuildStorageAsync → ResetGuildStorage), görüntüde liste yok. Gösterilen liste, bu pencerede görülen son okumadır; canlı değildir.",
                SeenTip(observed.FirstSeenUtc, observed.PrevLookUtc),
                $"Okuma bu karakter ({observed.Character}) ve guild ({observed.GuildName}, kimlik {observed.GuildId}) için.",
                GuildNote);
            emptyTip = "Son okumada guild deposu boştu (sunucu 0 eşya gönderdi).";
        }
        else
        {
            // The wording depends on whether the observer ran without interruption.
            var info = x.ObserverContinuous
                ? "Guild deposu bu pencere açıkken okunmadı."
                : "Guild deposu verisi bu pencerede görülmedi (bu sekme kapalıyken gelmiş olabilir).";
            contentInfo = info + " Motor listeyi yalnız depo açıkken tutar (kapanınca siler); açma/koyma Şehir akışındadır, bu sekme istek göndermez.";
            // A stored reading for this character that did not match the guild is mentioned but
            // not shown.
            noteTip = Tip(
                contentInfo,
                observed is not null && forCharacter ? $"Bu karakterin başka guild'e (kimlik {observed.GuildId}) ait eski okuması gösterilmez." : null,
                GuildNote);
            emptyTip = info;
        }

        // True when the tab shows either open storage or a stored reading.
        var hasData = seenNote is not null;
        var (access, denied) = Access(guild, seenNote);
        // Refresh needs both liveness and storage access.
        var canRefresh = live && !denied;
        // && binds before ||, so the tab is stale when not live, or when it shows a stored reading
        // while storage is closed.
        var stalePetData = !live || guild.Storage is null && hasData;
        var reason = !live ? "canlı bağlantı yok (" + Problem(x) + "); tablo son Worker görüntüsünü gösterir"
            : denied ? "depo erişimi yok — guild yetkinizde 'depo' biti (" + StoragePermissionBit + ") kapalı ve bu guild'in depo verisi hiç görülmedi; gösterilecek liste yok"
            : string.Empty;
        // When access is the only blocker, the refresh tooltip also states the access text.
        var refreshTip = canRefresh
            ? RefreshTipLive
            : "Yenile kullanılamaz: " + reason
              + (denied && live ? $". Depo erişimi: {access}." : ".");
        // The empty text from the chosen branch only shows when there are no rows.
        var contents = rows.Count == 0 ? emptyTip : string.Empty;

        return new CosTabResult(new CosTabState(title, "Depo erişimi: " + access, contentInfo, noteTip, contents,
                live, stalePetData, canRefresh, refreshTip, ButtonNote(x, canRefresh, reason)),
            rows);
    }

    /// <summary>Guild verisindeki kendi yetkinizden depo erişimi; ikinci değer, depo yetkisi kapalı ve depo verisi görülmemişse true olur.</summary>
    public static (string Text, bool Denied) Access(GuildView g, string? dataNote)
    {
        // Unreadable guild data never denies access; it only reports it as unknown.
        if (g.Membership == GuildMembership.OwnSnapshotUnavailable)
            return ("bilinmiyor — guild verisi ayrıştırılamadı (yetkiniz okunamadı)", false);
        // Access is read from the member marked IsSelf; without one, access is unknown and not
        // denied.
        var me = g.Members.FirstOrDefault(m => m.IsSelf);
        if (me is null)
            return ("bilinmiyor — üye listesi bu oturumda gelmedi (yetkiniz okunamadı)", false);
        // All bits set counts as full rights before the single bit is tested.
        if (me.Permission == uint.MaxValue)
            return ("var — " + me.ClassText.ToLower(Tr) + ", bütün yetkiler (0xFFFFFFFF)", false);
        // For example, Permission 0x0000000C has bit 8 set, so access is granted.
        if ((me.Permission & StoragePermissionBit) != 0)
            return ($"var — guild verisinde 'depo' yetkisi açık (0x{me.Permission:X8}; SilkroadDoc biti {StoragePermissionBit}, ALROREX'da doğrulanmadı)", false);
        var text = $"yok görünüyor — guild verisindeki yetkiniz 0x{me.Permission:X8} ({me.PermissionText}): 'depo' biti ({StoragePermissionBit}) kapalı; " +
                   "bit anlamı SilkroadDoc'tan, ALROREX'da depo açılarak doğrulanmadı";
        // Denied only when no storage data was seen; if data was seen, the same text gets the data
        // note and the list stays usable.
        return dataNote is null ? (text, true) : (text + " · " + dataNote, false);
    }
}
