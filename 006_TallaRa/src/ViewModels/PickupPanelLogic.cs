using System.Text.Json;
using Alrorex.GameData;
using Alrorex.Shared.Bot;

namespace TallaRa.ViewModels;

/// <summary>
/// Hesap panelindeki Toplama Filtresi sekmesinin saf kuralları: kopyalama ve karşılaştırma (ayar metni üzerinden),
/// satır süzgeci, eşya seçicisinden yeni kural ve başka bir kaynaktan içeri aktarma planı.
/// </summary>
public static class PickupPanelLogic
{
    public static IReadOnlyList<PickupActionFilterOption> ActionFilters { get; } =
    [
        new("Tüm eylemler", PickupActionFilter.All),
        new("Topla", PickupActionFilter.Pickup),
        new("Pet toplar", PickupActionFilter.Pet),
        new("Sat", PickupActionFilter.Sell),
        new("Depola", PickupActionFilter.Store),
        new("Guild deposu", PickupActionFilter.GuildStore),
        new("Eylemsiz", PickupActionFilter.NoAction),
    ];

    public static IReadOnlyList<PickupImportModeOption> ImportModes { get; } =
    [
        new("Değiştir (kaynakla aynı yap)", PickupImportMode.Replace),
        new("Birleştir (eksik kuralları ekle)", PickupImportMode.Merge),
    ];

    /// <summary>Ayarın kayıt biçimindeki metni; karşılaştırma ve kopya bunun üzerinden yapılır.</summary>
    public static string Json(PickupSettings pickup) => JsonSerializer.Serialize(pickup, BotSettings.Json);

    public static PickupSettings Clone(PickupSettings pickup) =>
        JsonSerializer.Deserialize<PickupSettings>(Json(pickup), BotSettings.Json) ?? new PickupSettings();

    public static bool SameContent(PickupSettings a, PickupSettings b) => Json(a) == Json(b);

    /// <summary>Eşya seçicisinin satırı (satıcı ve şehirde satılma bilgisi burada gerekmez).</summary>
    public static ItemChoice Choice(RefItem item) =>
        new(item.Id, item.Code, item.Name, item.ReqLevel1, item.Price, item.Icon, item.IsRare, string.Empty, false);

    /// <summary>Satır arama metnine (ad ya da kod), tür süzgecine ve eylem süzgecine uyuyor mu.</summary>
    public static bool Matches(PickupRule rule, RefItem? item, string? text, PickupSearchKind kind, PickupActionFilter action)
    {
        var search = text?.Trim() ?? string.Empty;
        if (search.Length > 0
            && !rule.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase)
            && !rule.CodeName.Contains(search, StringComparison.OrdinalIgnoreCase)
            && item?.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase) != true)
            return false;
        if (kind.Special != PickupSearchKind.All && !kind.Matches(item)) return false;
        return action switch
        {
            PickupActionFilter.Pickup => rule.Pickup,
            PickupActionFilter.Pet => rule.Pet,
            PickupActionFilter.Sell => rule.Sell,
            PickupActionFilter.Store => rule.Store,
            PickupActionFilter.GuildStore => rule.GuildStore,
            PickupActionFilter.NoAction => !rule.AnyAction,
            _ => true,
        };
    }

    /// <summary>Seçilen eşyalardan filtrede olmayanlar için "Topla" işaretli yeni kurallar (bot penceresindeki ekleme gibi).</summary>
    public static List<PickupRule> NewRules(PickupSettings draft, IEnumerable<ItemChoice> choices)
    {
        var known = draft.Rules.Select(r => r.ItemId).ToHashSet();
        var added = new List<PickupRule>();
        foreach (var item in choices)
        {
            if (!known.Add(item.Id)) continue;
            added.Add(new PickupRule
            {
                ItemId = item.Id,
                CodeName = item.CodeName,
                Name = item.Name,
                Level = item.ReqLevel,
                Pickup = true,
                Icon = item.Icon,
            });
        }
        return added;
    }

    /// <summary>Kuralların dışındaki seçenekler: fark satırı ve sayım için adları.</summary>
    private static readonly (string Label, Func<PickupSettings, object> Value)[] Options =
    [
        ("Toplama açık", p => p.Enabled),
        ("Altın topla", p => p.PickupGold),
        ("Yalnız benim düşürdüklerim", p => p.OnlyMine),
        ("Önce topla", p => p.PickupFirst),
        ("Çanta doluyken de topla", p => p.PickupEvenIfBagFull),
        ("Yalnız artılıları depola", p => p.StorePlusOnly),
        ("Depolama artı eşiği", p => p.StorePlusMin),
        ("Artılıları satma", p => p.KeepPlusFromSale),
        ("Satmama artı eşiği", p => p.KeepPlusMin),
        ("Mavi eşyayı koru", p => p.ProtectBlue),
        ("Yalnız nadir/mavi topla", p => p.OnlyPickRareOrBlue),
        ("Pet altın toplar", p => p.PetPicksGold),
    ];

    /// <summary>
    /// İçeri aktarma planı. Değiştir: sonuç kaynağın kuralları, Ez Filter grupları ve seçenekleridir. Birleştir:
    /// taslakta olmayan kurallar ve gruplar eklenir, var olanlar ve seçenekler değişmez. Her iki kipte de
    /// "Sat/Depola/Guild izni" bu hesapta kapalıysa kapalı kalır.
    /// </summary>
    public static PickupImportPlan PlanImport(PickupSettings draft, PickupSettings source, PickupImportMode mode, Func<uint, RefItem?>? item)
    {
        var result = Clone(mode == PickupImportMode.Replace ? source : draft);
        var lines = new List<PickupDiffLine>();
        string NameOf(PickupRule r) => item?.Invoke(r.ItemId)?.Name ?? r.Name;

        var mine = draft.Rules.GroupBy(r => r.ItemId).ToDictionary(g => g.Key, g => g.First());
        var theirs = source.Rules.GroupBy(r => r.ItemId).ToDictionary(g => g.Key, g => g.First());
        int added = 0, removed = 0, changed = 0, options = 0;
        foreach (var rule in source.Rules.Where(r => !mine.ContainsKey(r.ItemId)))
        {
            added++;
            lines.Add(new PickupDiffLine('+', NameOf(rule)));
            if (mode == PickupImportMode.Merge) result.Rules.Add(rule with { });
        }
        if (mode == PickupImportMode.Replace)
        {
            foreach (var rule in draft.Rules.Where(r => !theirs.ContainsKey(r.ItemId)))
            {
                removed++;
                lines.Add(new PickupDiffLine('-', NameOf(rule)));
            }
            foreach (var rule in draft.Rules.Where(r => theirs.TryGetValue(r.ItemId, out var other) && other != r))
            {
                changed++;
                lines.Add(new PickupDiffLine('~', NameOf(rule)));
            }
            foreach (var (label, value) in Options.Where(o => !Equals(o.Value(draft), o.Value(source))))
            {
                options++;
                lines.Add(new PickupDiffLine('*', $"{label}: {value(draft)} → {value(source)}"));
            }
        }

        foreach (var group in source.Groups)
        {
            var existing = draft.Groups.FirstOrDefault(g => g.Group == group.Group);
            if (existing == group) continue;
            if (existing is null && mode == PickupImportMode.Merge) result.Groups.Add(group with { });
            else if (existing is not null && mode == PickupImportMode.Merge) continue;
            options++;
            lines.Add(new PickupDiffLine('*', "Ez Filter › " + PickupGroupNames.Label(group.Group)));
        }
        if (mode == PickupImportMode.Replace)
            foreach (var group in draft.Groups.Where(g => source.Groups.All(s => s.Group != g.Group)))
            {
                options++;
                lines.Add(new PickupDiffLine('*', "Ez Filter › " + PickupGroupNames.Label(group.Group) + " kaldırılır"));
            }

        var kept = !draft.AllowAssetActions && result.AllowAssetActions;
        if (kept) result.AllowAssetActions = false;
        return new PickupImportPlan(result, lines, added, removed, changed, options, kept);
    }
}
