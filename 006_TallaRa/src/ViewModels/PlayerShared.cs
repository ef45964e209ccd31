/*
 * Builds read-only Turkish display text for player screens: mastery upgrade previews, avatar slot
 * items and storage items. MasteryPreview turns a mastery, the character level, SP and an optional
 * level-to-cost table into rows. It hands the decision to SkillCharacterState and SkillTreeRules,
 * then formats the result. Rows applies Row to each mastery, and Summary adds one overall
 * sentence. AvatarRow and StorageRow compute every string once in their constructors from an
 * ItemView, and their properties only return those strings. InventoryTabContext recomputes
 * liveness and its warning text from the snapshot each time they are read.
 */
using TallaRa.Data;
using TallaRa.Services;
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;
using Alrorex.GameData;

namespace TallaRa.ViewModels;

/// <summary>Mizan uygunluk önizlemesi: hedef (Gap uygulanmış) seviye, sonraki seviyenin oyun bedeli, gerekçe.
/// Karar mantığı (<see cref="SkillTreeRules"/>) ve Media.pk2 bedel tablosu (OasisBot RefLevel.Exp_M).</summary>
public static class MasteryPreview
{
    /// <summary>
    /// Turkish culture for N0 formatting, so group separators are dots (1200 prints as 1.200); it
    /// is shared by the Row and AutoRows cost texts.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Bir sonraki seviyenin SP bedeli; tablo yoksa/eksikse null (BİLİNMİYOR).</summary>
    public static int? NextCost(byte level, IReadOnlyDictionary<byte, int>? costs) =>
        level >= 255 || costs == null || !costs.TryGetValue((byte)(level + 1), out var c) || c <= 0 ? null : c;

    /// <summary>
    /// Derives the target level as character level minus the gap, clamped at 0: level 80 with gap 5
    /// gives 75 and the text "75 (karakter 80 − Gap 5)". The next-level decision comes from
    /// SkillTreeRules.CheckMastery.
    /// </summary>
    public static MasteryInfoRow Row(MasteryView m, byte characterLevel, uint skillPoints, int gap,
        IReadOnlyDictionary<byte, int>? costs)
    {
        // A negative gap is treated as 0, so the target never exceeds the character level.
        gap = Math.Max(0, gap);
        // Clamped so a low character level with a large gap gives 0, not a negative target: level
        // 3 with gap 5 gives 0.
        int target = Math.Max(0, characterLevel - gap);
        string targetText = gap == 0 ? $"{target} (karakter seviyesi)" : $"{target} (karakter {characterLevel} − Gap {gap})";
        // 255 is the byte maximum; no next level exists, so the method returns before m.Level + 1
        // is formed or the rules are checked.
        if (m.Level >= 255)
            return new MasteryInfoRow(m, targetText, "—", "en üst seviye");

        int next = m.Level + 1;
        // The state holds only this one mastery, so the check sees the character level and SP
        // against this mastery alone.
        var state = SkillCharacterState.ForMastery(characterLevel, skillPoints, new[] { (m.Id, m.Level) });
        var check = SkillTreeRules.CheckMastery(m.Id, state, costs, m.Name);
        int? cost = check.Cost;
        // An unknown cost gets one of two texts: the table is loaded but has no entry for this
        // level, or no table was loaded at all.
        string costText = cost is { } known
            ? string.Format(Tr, "{0}: {1:N0} SP", next, known)
            : costs != null ? $"{next}: bedel bilinmiyor (LevelData'da yok)" : $"{next}: bedel bilinmiyor (Media.pk2 yüklenmedi)";
        // For NotEnoughSp the shortfall is cost minus SP, so a cost of 1200 with SP 500 shows "eksik
        // 700". Other states reuse the decision text or the cost.
        string why = check.State switch
        {
            MasteryLevelState.AtCharacterLevel => $"karakter seviyesinde ({characterLevel}): yükseltilemez",
            MasteryLevelState.TotalLimit or MasteryLevelState.ClassLimit => "yükseltilemez: " + check.Decision.PrereqText,
            MasteryLevelState.CostUnknown => "bedel bilinmiyor: uygunluk hesaplanamaz",
            MasteryLevelState.NotEnoughSp => string.Format(Tr, "SP yetersiz: {0:N0} / {1:N0} (eksik {2:N0})",
                skillPoints, cost, (uint)cost.GetValueOrDefault() - skillPoints),
            _ => string.Format(Tr, "SP yeterli: {0:N0} ≥ {1:N0}", skillPoints, cost),
        };
        // Adds a note when the mastery is below the character level but at or above the target.
        // With character 80, gap 5 and mastery 77, the note is appended after the state text.
        if (m.Level < characterLevel && m.Level >= target)
            why += $" · hedefte (Gap {gap}): otomatik yükseltmez";
        return new MasteryInfoRow(m, targetText, costText, why);
    }

    /// <summary>Salt okunur otomatik-uzmanlık planı; Bot'taki aynı kaynak, yazma yok.</summary>
    public static IReadOnlyList<MasteryRuleRow> AutoRows(MasterySettings settings, CharacterView? c,
        IReadOnlyList<MasteryView> masteries, IReadOnlyDictionary<byte, int>? costs)
    {
        // With no character the state is null and the plan is made without character data; a null
        // masteries list becomes empty.
        var state = c == null
            ? null
            : SkillCharacterState.ForMastery(c.Level, c.SkillPoints, (masteries ?? Array.Empty<MasteryView>()).Select(m => (m.Id, m.Level)));
        // Same target formula as Row, but formatted with the invariant culture; it is "—" when
        // there is no character.
        string target = c == null ? "—" : Math.Max(0, c.Level - Math.Max(0, settings.Gap)).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Each rule in the plan becomes one row that carries the rule, the current level, the next
        // level with its cost, the plan text and the target.
        return SkillTreeRules.PlanAutoMastery(settings, state, costs).Select(r =>
        {
            var check = r.Check;
            // Rules with no check or no level get dashes for level and cost; only the plan text
            // and the target are kept.
            if (check?.Level == null) return new MasteryRuleRow(r.Rule, "—", "—", r.Text, target);
            byte level = check.Level.GetValueOrDefault();
            // The cost column shows the next level with its SP, e.g. level 40 costing 1200 prints
            // "41 (1.200 SP)". Otherwise it prints "41 (bedel bilinmiyor)".
            return new MasteryRuleRow(r.Rule,
                level.ToString(System.Globalization.CultureInfo.InvariantCulture),
                check.Cost is { } cost ? string.Format(Tr, "{0} ({1:N0} SP)", level + 1, cost) : $"{level + 1} (bedel bilinmiyor)",
                r.Text, target);
        }).ToList();
    }

    /// <summary>Her uzmanlık için hedef/bedel/uygunluk tek satırda; karakter verisi yoksa boş.</summary>
    public static IReadOnlyList<MasteryInfoRow> Rows(IReadOnlyList<MasteryView> masteries, CharacterView? c,
        int gap, IReadOnlyDictionary<byte, int>? costs) =>
        c == null ? new List<MasteryInfoRow>() : [.. masteries.Select(m => Row(m, c.Level, c.SkillPoints, gap, costs))];

    /// <summary>Bot'un gerçekte kullandığı özet + SP toplamı + eksik/bilinmeyenin açık söylenmesi.</summary>
    public static string Summary(IReadOnlyList<MasteryView> masteries, CharacterView? c, int gap,
        IReadOnlyDictionary<byte, int>? costs)
    {
        // Without a character there is no level, SP or target to report, so only a notice is
        // returned.
        if (c == null) return "Canlı uzmanlık verisi yok: seviye, hedef ve bedel gösterilemez.";
        // An empty list is reported on its own line instead of a sum of 0.
        if (masteries.Count == 0) return "Karakter verisinde uzmanlık listesi yok.";

        // The SP total is the sum of all mastery levels; the gap is clamped at 0 as in Row. The
        // cost sentence depends on whether a table was passed.
        string text = string.Format(Tr,
            "Karakter Lv{0} · SP {1:N0} · uzmanlık seviyeleri toplamı {2} · Gap {3} (Otomatik uzmanlık ayarı).",
            c.Level, c.SkillPoints, masteries.Sum(m => m.Level), Math.Max(0, gap))
            + (costs == null
                ? " Media.pk2 referans verisi yüklenmedi: bedeller bilinmiyor."
                : " Sonraki seviye bedeli Media.pk2 LevelData'dan (OasisBot RefLevel.Exp_M); bulunmayan bedel 'bilinmiyor' yazılır, 0 sayılmaz.")
            + " Toplam uzmanlık sınırı (ırk/sunucu) doğrulanmadı: 'SP yeterli' görünen yükseltmeyi sunucu yine reddedebilir. 'Bilinen beceri' beceri öğrenmeyle değişir; uzmanlık yükseltmesi sayılmaz.";
        // The returned sentence always ends with the caveats about the total mastery limit and the
        // known-skills count.
        return text;
    }
}

/// <summary>Yükseltme yuvalarında (avatar/aksesuar) takılı bir eşyanın salt okunur görünüm verisi: yuvanın adı/türü,
/// parlatma, bilinen özellikler ve teknik not (boş → "—", uydurma değer yok).</summary>
public sealed class AvatarRow
{
    /// <summary>Görünüm özeti boşken (eşyanın bildirdiği özelliği yok); uydurma değer taşınmaz.</summary>
    public const string NoFeatures = "—";

    /// <summary>
    /// Every display string is computed here once; the item counts as known only when its code is
    /// non-empty. The slot kind is looked up only for known items. The lookup wraps the item's id,
    /// plus level, name, code, icon, type fields, required level and rarity in an EquippedItemView.
    /// </summary>
    public AvatarRow(ItemView item, Func<string, string?>? gameText = null)
    {
        Item = item;
        Known = item.Code.Length > 0;
        var kind = Known ? PlayerEquipmentMap.KindOf(new EquippedItemView(item.ItemId, item.OptLevel, true, 0, true,
            item.Name, item.Code, item.Icon, item.T1, item.T2, item.T3, item.T4, 0, item.ReqLevel, item.Rare)) : null;
        // The kind's integer value indexes PlayerEquipmentMap.Slots. An unrecognised known item
        // shows "tür dışı", and an item with no code shows "bilinmiyor".
        SlotName = kind is { } k ? PlayerEquipmentMap.Slots[(int)k].Caption : Known ? "tür dışı" : "bilinmiyor";
        SlotTitle = kind is { } t ? PlayerEquipmentMap.Slots[(int)t].Title : Known
            ? $"avatar türü değil / bilinmiyor (tip {item.T1}/{item.T2}/{item.T3}/{item.T4})" : "bilinmiyor (kimlik referansta yok)";

        // The type text is taken from the first source that has it: the game-text function, then
        // ItemUiText.Fallback, then the raw key. The result is passed through ItemUiText.Clean,
        // and it is empty when TypeKey gives no key.
        var key = TypeKey(item);
        TypeText = key == null ? string.Empty
            : ItemUiText.Clean(gameText?.Invoke(key) ?? ItemUiText.Fallback.GetValueOrDefault(key) ?? key);
        PlusText = item.OptLevel > 0 ? $"+{item.OptLevel}" : string.Empty;

        // Only attributes the item actually reports are listed; if there are none, FeaturesText is
        // NoFeatures.
        var features = new List<string>();
        if (item.OptLevel > 0) features.Add($"+{item.OptLevel}");
        if (item.MagicOptions > 0) features.Add($"sihir seçeneği {item.MagicOptions} adet (değerleri görüntüde yok)");
        if (item.Rare) features.Add("SOX/nadir");
        if (item.ReqLevel > 0) features.Add($"seviye şartı {item.ReqLevel}");
        FeaturesText = features.Count == 0 ? NoFeatures : string.Join(" · ", features);

        // The technical note starts with the name, the server slot number with the slot title, and
        // the id, code and type quartet. It is joined with newlines.
        var tech = new List<string> { item.Name, $"Avatar yeri {item.Slot} (sunucunun bildirdiği yer numarası) · yuva: {SlotTitle}", $"ItemData {item.ItemId} · {(Known ? item.Code : "kod bilinmiyor")} · tip {item.T1}/{item.T2}/{item.T3}/{item.T4}" };
        if (TypeText.Length > 0) tech.Add("Tür (oyun metni, Media.pk2): " + TypeText);
        tech.Add("Bilinen özellikler: " + FeaturesText);
        tech.Add("Blue/özel değerler ve kalan süre Worker görüntüsünde taşınmıyor: gösterilmez, uydurulmaz.");
        if (item.Icon.Length > 0) tech.Add("Simge: icon\\" + item.Icon);
        TechText = string.Join(Environment.NewLine, tech);
    }

    public ItemView Item { get; }
    public bool Known { get; }
    public byte Slot => Item.Slot;
    public string Icon => Item.Icon;
    public string Name => Item.Name;
    /// <summary>Yuvanın kısa adı; tanınmadıysa "tür dışı"/"bilinmiyor".</summary>
    public string SlotName { get; }
    public string SlotTitle { get; }
    public string TypeText { get; }
    public string PlusText { get; }
    public string FeaturesText { get; }
    public string TechText { get; }

    /// <summary>
    /// Yields a text key only for items with T1 3 and T2 1. T3 13 is looked up in ItemUiText.Avatar
    /// by T4, and T3 14 picks one of two keys by whether the code contains "AMALRUN".
    /// </summary>
    private static string? TypeKey(ItemView i)
    {
        if (i.T1 != 3 || i.T2 != 1) return null;
        return i.T3 switch
        {
            13 => ItemUiText.Avatar.GetValueOrDefault(i.T4),
            14 => i.Code.Contains("AMALRUN", StringComparison.Ordinal) ? "PARAM_AMALRUN" : "PARAM_NASRUN",
            _ => null,
        };
    }
}

/// <summary>Depodaki bir eşyanın salt okunur görünüm verisi: resim, miktar ve teknik not (depo yeri, kimlik, tür,
/// özellikler).</summary>
public sealed class StorageRow
{
    public ItemView Item { get; }
    public byte Slot => Item.Slot;
    public string Icon => Item.Icon;
    public string Name => Item.Name;
    public int Amount => Item.Amount;
    public string AmountText { get; }
    public string TechText { get; }

    /// <summary>
    /// As with AvatarRow, all text is built here once; the amount is formatted with Turkish
    /// grouping and reused in the first note line.
    /// </summary>
    public StorageRow(ItemView item)
    {
        Item = item;
        AmountText = Amount.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
        var tech = new List<string>
        {
            $"{item.Name} ×{AmountText}",
            $"Depo yeri {item.Slot} · ItemData {item.ItemId} · {(item.Code.Length > 0 ? item.Code : "kod bilinmiyor")}",
            $"Tür: {(item.Kind.Length > 0 ? item.Kind : "?")} (tip {item.T1}/{item.T2}/{item.T3}/{item.T4})",
        };
        // The plus level and magic option count share one line. A part that is absent is passed as
        // null to ActionTraceText.Join, and the line is added only when at least one part exists.
        if (item.OptLevel > 0 || item.MagicOptions > 0)
            tech.Add(ActionTraceText.Join(
                item.OptLevel > 0 ? $"+{item.OptLevel}" : null,
                item.MagicOptions > 0 ? $"sihir seçeneği {item.MagicOptions}" : null));
        if (item.Rare) tech.Add("SOX (nadir)");
        if (item.ReqLevel > 0) tech.Add($"Seviye şartı: {item.ReqLevel}");
        if (item.Icon.Length > 0) tech.Add("Simge: icon\\" + item.Icon);
        TechText = string.Join(Environment.NewLine, tech);
    }
}

/// <summary>Envanter sekmesinin tek veri kararı: gösterilecek depo önbellek anahtarı, bu anahtarın canlı bir anlık
/// görüntüyle doğrulanıp doğrulanmadığı (<see cref="Live"/>, <see cref="LiveStorage"/>) ve sekmede hangi uyarının
/// çıkacağı (<see cref="Problem"/>). Canlılık envanter sekmesiyle aynı kaynaktan gelir: <see cref="InventoryBagLogic.IsLive"/>.</summary>
public readonly record struct InventoryTabContext(StorageCacheKey? Key, WorldSnapshot? Latest, bool InGame, string? Session, string? Connection)
{
    /// <summary>Görünür anahtar yalnızca oyunda, canlı ve aynı karakter/sunucuyla doğrulanan anlık görüntüdeyse doğrudur.</summary>
    public bool Live => InGame && InventoryBagLogic.IsLive(Latest) && Key is { } key && Latest!.Character is { } c
        && string.Equals(c.Name, key.Character, StringComparison.Ordinal) && string.Equals(c.Server, key.Server, StringComparison.Ordinal);

    /// <summary>Görünür anahtar canlıyken depo verisi de yüklenmişse doğrudur.</summary>
    public bool LiveStorage => Live && Latest!.StorageLoaded;

    /// <summary>Sekme boş durumda verinin neden gösterilmediğini söyler.</summary>
    public string Problem => InGame
        ? (Latest?.Warnings.Any(w => w.StartsWith("Oyun bağlantısı yok", StringComparison.Ordinal)) == true
            ? "Oyun bağlantısı yok"
            : (Latest?.Character != null
                ? "Worker görüntüsündeki karakter bu pencerenin karakteri değil"
                : "Worker'da canlı oyun verisi yok"))
        : (Connection is { Length: > 0 } conn && conn != SessionStateText.ToTurkish(SessionState.InGame)
            ? conn
            : "Oturum oyunda değil");
}
