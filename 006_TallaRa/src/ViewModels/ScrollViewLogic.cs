using System.Collections.ObjectModel;
using System.Globalization;
using Alrorex.GameData;
using Alrorex.Shared;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

/// <summary>
/// Everything pure in the Scrolls page, kept off the view model.
/// </summary>
public static class ScrollViewLogic
{
    public const string CategoryAll = "Tümü";

    public const string CategoryInBag = "Çantadakiler";

    public const string StateRefsLoading = "referans verisi yükleniyor";

    public const string StateUnmapped = "eşleme yok — kullanılmaz";

    public const string StateDisabled = "kapalı";

    public const string StateNoLiveData = "canlı veri yok";

    public const string StateNotInBag = "çantada yok";

    public const string StateWillUse = "kullanılacak";

    public const string NoLiveData = "Canlı veri yok";

    private const int BuffParam = 1667396966;

    /// <summary>
    /// Amounts are formatted with Turkish grouping, so 1234 with "N0" reads "1.234".
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    public static readonly IReadOnlyList<ActiveBuffRef> NoBuffs = [];

    /// <summary>
    /// The world is what makes "bag" and "active buffs" mean something; it is live only
    /// while it carries a character.
    /// </summary>
    public static bool IsLive(WorldSnapshot? world) => world?.Character != null;

    /// <summary>
    /// Held amount per item, summed across all bag slots.
    /// </summary>
    public static Dictionary<uint, int> BagAmounts(IEnumerable<ItemView> inventory)
    {
        var amounts = new Dictionary<uint, int>();
        foreach (var item in inventory)
        {
            // Non-positive amounts are skipped, so any id in the result has a positive sum. For
            // example, slots holding 5 and 3 of one id give 8.
            if (item.Amount <= 0)
                continue;
            amounts[item.ItemId] = amounts.GetValueOrDefault(item.ItemId) + item.Amount;
        }
        return amounts;
    }

    public static string BagText(int amount, bool known)
    {
        if (!known)
            return "çanta bilinmiyor";
        // Known + zero means the character really is not carrying one — a different fact
        // from the engine not knowing, and the view should say so.
        return amount > 0 ? $"çantada ×{amount.ToString("N0", Tr)}" : StateNotInBag;
    }

    /// <summary>
    /// The manual table: one row per mapped item, in catalog order, each carrying what is
    /// carried of it right now.
    /// </summary>
    public static List<(ScrollItem Item, int Amount)> CatalogEntries(
        IReadOnlyList<ScrollItem> catalog, string category, IReadOnlyDictionary<uint, int>? bag)
    {
        var rows = new List<(ScrollItem, int)>();
        foreach (var item in catalog)
        {
            // An unknown bag counts as 0 everywhere, so the in-bag category is empty until the bag
            // is known.
            var carried = bag?.GetValueOrDefault(item.ItemId) ?? 0;
            // The two fixed category names are matched before catalog categories, so a catalog
            // category with the same text can never be selected.
            var include = category switch
            {
                CategoryAll => true,
                CategoryInBag => carried > 0,
                _ => item.Category == category,
            };
            if (include) rows.Add((item, carried));
        }
        return rows;
    }

    /// <summary>
    /// The manual table as owned rows. Stores new instances — callers that can update in
    /// place instead should use <see cref="SyncCatalog"/>.
    /// </summary>
    public static List<ScrollCatalogRow> CatalogRows(
        IReadOnlyList<ScrollItem> catalog, string category, IReadOnlyDictionary<uint, int>? bag)
        => CatalogEntries(catalog, category, bag)
            .Select(e => new ScrollCatalogRow(e.Item, e.Amount, bag is not null))
            .ToList();

    /// <summary>
    /// Brings the collection to exactly the wanted list, reusing rows when the item ids and
    /// their order are unchanged. Returns true when the set or the order changed.
    /// </summary>
    public static bool SyncCatalog(
        ObservableCollection<ScrollCatalogRow> rows, IReadOnlyList<ScrollItem> catalog, string category,
        IReadOnlyDictionary<uint, int>? bag)
    {
        var entries = CatalogEntries(catalog, category, bag);
        var hasBag = bag is not null;
        // Rows are reused only when the id sequence matches in count and order; then only the
        // amounts are pushed. Any other difference rebuilds the whole collection.
        if (rows.Count == entries.Count && rows.Select(r => r.ItemId).SequenceEqual(entries.Select(e => e.Item.ItemId)))
        {
            for (var i = 0; i < rows.Count; i++)
                rows[i].SetBag(entries[i].Amount, hasBag);
            return false;
        }

        rows.Clear();
        foreach (var (item, amount) in entries)
            rows.Add(new ScrollCatalogRow(item, amount, hasBag));
        return true;
    }

    public static ScrollUseDecision Evaluate(
        uint itemId, ScrollItem? item, bool refsLoaded, bool enabled, int? bagAmount,
        IReadOnlyList<ActiveBuffRef> activeBuffs,
        IReadOnlyList<ScrollUseView> memory, DateTime nowUtc) =>
        ScrollUsePlanner.Evaluate(new ScrollUseInput
        {
            ItemId = itemId,
            Item = item,
            RefsLoaded = refsLoaded,
            Enabled = enabled,
            BagAmount = bagAmount,
            ActiveBuffs = activeBuffs,
            Memory = memory,
            NowUtc = nowUtc,
        });

    /// <summary>
    /// Per-row rule state: the short text of the planner's decision.
    /// </summary>
    public static string RuleState(
        ScrollItem? item, bool refsLoaded, bool enabled, int? bagAmount, IReadOnlyList<ActiveBuffRef> activeBuffs,
        IReadOnlyList<ScrollUseView>? memory = null, DateTime? nowUtc = null)
        => Evaluate(item?.ItemId ?? 0, item, refsLoaded, enabled, bagAmount, activeBuffs,
            memory ?? Array.Empty<ScrollUseView>(), nowUtc ?? DateTime.UtcNow).Short;

    /// <summary>
    /// The last use-memory the engine streamed, or null when there is no world.
    /// </summary>
    public static IReadOnlyList<ScrollUseView>? EngineMemory(WorldSnapshot? world)
        => world?.ScrollUses;

    /// <summary>
    /// Refreshes each rule row's live state from the bag, the active buffs and the engine's
    /// use memory.
    /// </summary>
    public static void ApplyRuleStates(
        IEnumerable<ScrollRuleRow> rows, IReadOnlyDictionary<uint, int>? bag,
        IReadOnlyList<ActiveBuffRef> activeBuffs, IReadOnlyList<ScrollUseView>? memory = null, DateTime? nowUtc = null)
    {
        foreach (var row in rows)
        {
            // A null bag yields null, meaning the amount is unknown, while a known bag yields 0
            // for an absent item, so the planner can tell the two apart.
            row.UpdateLive(bag?.GetValueOrDefault(row.Rule.ItemId), activeBuffs,
                memory ?? Array.Empty<ScrollUseView>(), nowUtc ?? DateTime.UtcNow);
        }
    }

    public static string SupportText(ScrollItem item)
    {
        var support = item.Support;
        // An item with no support info counts as supported and gets no suffix.
        if (support is null || support.Supported)
            return string.Empty;
        return " · desteklenmiyor: " + support.Family;
    }

    public static List<ActiveBuffRef> ActiveBuffs(IEnumerable<BuffView> buffs, RefData refs)
        => buffs.Select(b => new ActiveBuffRef(b.SkillId, refs.Skill(b.SkillId))).ToList();

    /// <summary>
    /// The item type shapes of a boosting consumable: [3,3,13,n] and [3,3,3,10].
    /// </summary>
    public static bool IsBoosterType(byte t1, byte t2, byte t3, byte t4)
        => t1 == 3 && t2 == 3 && (t3 == 13 || (t3 == 3 && t4 == 10));

    /// <summary>
    /// Owned potions/foods in the bag the engine will not serve — mapping absence shows as
    /// absence (<see cref="ScrollCatalog.Resolve"/>), and the page says why each one is out.
    /// </summary>
    public static List<UnmappedBagRow> UnmappedBagRows(IEnumerable<ItemView> inventory, RefData refs)
    {
        var rows = new List<UnmappedBagRow>();
        // Rows follow slot order and are not merged, so one id in two slots gives two rows.
        foreach (var item in inventory.OrderBy(i => i.Slot))
        {
            if (!IsBoosterType(item.T1, item.T2, item.T3, item.T4))
                continue;
            var reference = refs.Item(item.ItemId);
            // Anything the catalog can resolve is served by the engine and is not listed here.
            if (ScrollCatalog.Resolve(refs, reference) != null)
                continue;
            rows.Add(new UnmappedBagRow(item.Slot, item.ItemId, item.Name, item.Icon, item.Amount,
                $"{item.T1}/{item.T2}/{item.T3}/{item.T4}", UnmappedReason(refs, reference, item.T3, item.T4)));
        }
        return rows;
    }

    public static string UnmappedReason(RefData refs, RefItem? item, byte t3, byte t4)
    {
        // The first matching shape wins; any t3 = 13 with an unlisted t4 falls through to the last
        // reason.
        if (t3 == 3 && t4 == 10) return "fener / artış parşömeni: etki eşlemesi yok";
        if (t3 == 13 && t4 == 21) return "EXP/SP güçlendirici: etki eşlemesi yok";
        if (t3 == 13 && (t4 == 4 || t4 == 14)) return "premium/paket: etki eşlemesi yok";
        if (t3 == 13 && t4 == 1) return "buff becerisine bağlanamadı " + Desc1Detail(refs, item);
        return "etkinlik/diğer ürün: eşleme yok";
    }

    private static string Desc1Detail(RefData refs, RefItem? item)
    {
        // A missing or empty Desc1 skips the skill lookup.
        var skill = item is { Desc1.Length: > 0 } ? refs.SkillByCode(item.Desc1) : null;
        if (skill is null) return "(Desc1)";
        // The checks run in order and the first failing one is reported. If all pass, the only
        // reason left is the missing effect code.
        if (Array.IndexOf(skill.Params, BuffParam) < 0) return "(Desc1 becerisi tüketilebilir buff değil)";
        if (skill.BuffDurationMs is not > 0) return "(Desc1 becerisinin süresi okunamadı)";
        return "(Desc1 becerisinde etki kodu yok)";
    }

    public static bool SyncList<T>(ObservableCollection<T> rows, IReadOnlyList<T> fresh)
    {
        // Equality of T decides this, so fresh instances of a type without value equality never
        // match and always trigger a rebuild.
        if (rows.SequenceEqual(fresh))
            return false;
        rows.Clear();
        foreach (var row in fresh)
            rows.Add(row);
        return true;
    }

    public static string BagStatus(
        IReadOnlyList<ScrollItem>? catalog, IReadOnlyDictionary<uint, int>? bag,
        IReadOnlyCollection<UnmappedBagRow> unmapped, IReadOnlyList<ActiveBuffRow> buffs)
    {
        // Missing live data is checked first, so it outranks a catalog that is still loading.
        if (bag is null)
            return NoLiveData;
        if (catalog is null)
            return "Referans verisi (Media.pk2) yükleniyor; çantadaki ürünler henüz eşlenmedi";

        var mapped = 0;
        var total = 0;
        foreach (var item in catalog)
        {
            var amount = bag.GetValueOrDefault(item.ItemId);
            // mapped counts kinds and total sums amounts. For example, 3 and 10 of two items give
            // 2 kinds and ×13.
            if (amount <= 0) continue;
            mapped++;
            total += amount;
        }

        var potionBag = mapped == 0
            ? "Çantada eşlenmiş güçlendirme ürünü yok"
            : $"Çantada eşlenmiş güçlendirme ürünü: {mapped} çeşit, toplam ×{total.ToString("N0", Tr)}";
        // At most four buffs are named; with 6 buffs the text lists four and then "; +2".
        var buffSummary = buffs.Count == 0
            ? "etkin buff yok"
            : $"etkin buff {buffs.Count} ({string.Join("; ", buffs.Take(4).Select(b => b.Name + ": " + b.EffectText))}{(buffs.Count > 4 ? $"; +{buffs.Count - 4}" : string.Empty)})";
        return $"{potionBag} · eşlenmemiş {unmapped.Count} · {buffSummary}";
    }
}
