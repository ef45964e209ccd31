using Alrorex.Shared.Bot;

namespace Alrorex.GameData;

/// <summary>
/// Pickup filter rules turned into concrete town actions, using the same keep/SOX/blue
/// semantics as the server:
/// - per-rule Keep is what stays in the bag, not what leaves it ("keep 2" sells the excess),
/// - SOX/rare items are never sold, stored, moved to guild storage or dropped,
/// - with "never sell or drop blue" on, blue-bearing equipment is never sold or dropped
///   (blue IS storable and guild-storable).
/// </summary>
public static class PickupFilterPlan
{
    /// <summary>
    /// Slots below this are treated as equipped and are always protected from every action.
    /// </summary>
    public const byte FirstBagSlot      = 17;
    public const byte WeaponSlot        = 6;

    /// <summary>
    /// The default arm covers Drop and any other action value.
    /// </summary>
    public static string Verb(PickupAssetAction action) => action switch
    {
        PickupAssetAction.Sell => "satılmaz",
        PickupAssetAction.Store => "depolanmaz",
        PickupAssetAction.GuildStore => "guild deposuna aktarılmaz",
        _ => "yere atılmaz",
    };

    /// <summary>
    /// Why this item is safeguarded from the action, or null when it may proceed.
    /// SOX first (the hard server rule), then the spare weapon, then the filter
    /// thresholds. `magicOptions` carries the blue state per item slot; it is
    /// optional only for the older plan replay paths.
    /// </summary>
    public static string? Protection(
        RefData refs,
        BotSettings settings,
        TownState state,
        TownItem item,
        PickupAssetAction action,
        IReadOnlyDictionary<byte, int>? magicOptions)
    {
        var verb = Verb(action);
        // This runs before the reference lookup, so even an unknown item in an equipped slot stays
        // protected.
        if (item.Slot < FirstBagSlot) return $"kuşanılmış eşya {verb} (kapatılamaz koruma)";

        var reference = refs.Item(item.ItemId);
        // An item missing from the reference data is blocked, because it cannot be confirmed as
        // non-SOX.
        if (reference is null) return $"referans verisinde olmayan eşya {verb} (SOX olup olmadığı doğrulanamaz)";
        if (reference.IsRare) return $"SOX/nadir eşya {verb} (kapatılamaz koruma)";

        // The spare weapon is protected from every action, storage included.
        var spare = SpareWeaponSlot(refs, settings, state);
        if (spare == item.Slot) return $"kırık silah değiştirme için yedek silah {verb} (Dönüş › kırık silahı değiştir açık)";

        var pickup = settings.Pickup;
        // The plus-threshold and blue protections apply only to Sell and Drop, so storing or
        // guild-storing such items can still go ahead.
        bool isSellOrDrop = action is PickupAssetAction.Sell or PickupAssetAction.Drop;
        if (isSellOrDrop && pickup.KeepPlusFromSale && reference.IsEquip && item.OptLevel >= pickup.KeepPlusMin)
            return $"artısı +{item.OptLevel} ≥ {pickup.KeepPlusMin} olan donanım {verb} (Ayarlar › artı eşiği)";

        if (isSellOrDrop && pickup.ProtectBlue && reference.IsEquip)
        {
            // Never a kind guess: no option knowledge means the blue state is
            // unknown, so fail closed — a missed sale is recoverable, a sold blue is not.
            if (magicOptions is null || !magicOptions.TryGetValue(item.Slot, out var magic))
                return $"blue bilgisi yok: donanım {verb} (Blue koruması)";
            if (magic > 0) return $"blue'lu donanım ({magic} sihirli seçenek) {verb} (Blue koruması)";
        }

        if (action is PickupAssetAction.Store or PickupAssetAction.GuildStore
            && pickup.StorePlusOnly && reference.IsEquip && item.OptLevel < pickup.StorePlusMin)
            return $"artısı +{item.OptLevel} < {pickup.StorePlusMin}: yalnız artılı donanım depolanır (Ayarlar)";

        // Dropping needs the value-2 bit of CanDrop set; when it is clear, the item is refused for
        // Drop only.
        if (action == PickupAssetAction.Drop && (reference.CanDrop & 2) == 0)
            return $"Media.pk2: elle atılamaz (CanDrop {reference.CanDrop})";

        return null;
    }

    /// <summary>
    /// The bag weapon kept back for the broken-weapon swap, or null when the swap is off
    /// or no weapon is equipped in the primary slot. A spare needs the same 4th class byte
    /// as the primary (a weapon only fits the class it was made for); among those the one
    /// with the most durability left wins, the lowest slot on ties.
    /// </summary>
    public static byte? SpareWeaponSlot(RefData refs, BotSettings settings, TownState state)
    {
        if (!settings.Return.SwapBrokenPrimaryWeapon) return null;
        // There is no spare when slot 6 is empty, or when its item is unknown or not a weapon.
        var primary = state.Items.FirstOrDefault(i => i.Slot == WeaponSlot);
        var primaryRef = primary is null ? null : refs.Item(primary.ItemId);
        if (primaryRef is null || !primaryRef.IsWeapon) return null;
        // Unknown durability ranks as zero, so such copies lose to any copy with known durability.
        return state.Items
            .Where(i => i.Slot >= FirstBagSlot && refs.Item(i.ItemId) is { IsWeapon: true } r && r.T4 == primaryRef.T4)
            .OrderByDescending(i => i.Durability ?? 0)
            .ThenBy(i => i.Slot)
            .Select(i => (byte?)i.Slot)
            .FirstOrDefault();
    }

    /// <summary>
    /// Item ids the enabled town buy list still purchases; empty when town actions are off.
    /// </summary>
    private static HashSet<uint> Buying(BotSettings settings) =>
        !settings.Town.Enabled
            ? []
            : settings.Town.BuyList.Where(b => b.Enabled && b.ItemId != 0).Select(b => b.ItemId).ToHashSet();

    /// <summary>
    /// The action's rule set over the candidate ids: the enabled rules holding a
    /// matching bag stock first, then the stock without a rule, so overflow beyond the
    /// rules is sold/deposited too instead of accumulating forever.
    /// </summary>
    private static IEnumerable<(uint ItemId, EffectivePickupRule Rule)> Candidates(
        RefData refs, BotSettings settings, TownState state, PickupAssetAction action)
    {
        // Only bag stacks with a positive amount count as stock.
        var stock = state.Items.Where(i => i.Slot >= FirstBagSlot && i.Amount > 0)
                               .Select(i => i.ItemId).ToHashSet();
        // Distinct keeps a rule id listed several times from being planned more than once.
        var ruleIds = settings.Pickup.Rules.Where(r => r.ItemId != 0)
                              .Select(r => r.ItemId).Distinct().ToList();
        // Rule items come first, in rule order, and then rule-less stock in ascending id order, so
        // the output order is deterministic.
        foreach (var itemId in ruleIds.Where(stock.Contains)
                     .Concat(stock.Except(ruleIds).OrderBy(id => id)))
        {
            // The effective rule may come from a rule other than an item rule, such as a group
            // rule; the action's flag decides whether the item is planned.
            var effective = PickupFilter.RuleFor(settings.Pickup, itemId, refs.Item(itemId));
            bool enabled = action switch
            {
                PickupAssetAction.Sell => effective.Sell,
                PickupAssetAction.Store => effective.Store,
                PickupAssetAction.GuildStore => effective.GuildStore,
                _ => effective.Drop,
            };
            if (enabled) yield return (itemId, effective);
        }
    }

    /// <summary>
    /// All bag stacks eligible for storage, per effective rule, with the keep amounts
    /// applied (greedily, smallest stacks first).
    /// </summary>
    public static List<TownItem> Stores(RefData refs, BotSettings settings, TownState state,
        IReadOnlyDictionary<byte, int>? magicOptions = null) =>
        KeepExcess(refs, settings, state, PickupAssetAction.Store, magicOptions);

    /// <summary>
    /// Bag stacks eligible for guild deposit, after the local keep, ordered by slot.
    /// </summary>
    public static List<TownItem> GuildStores(RefData refs, BotSettings settings,
        TownState state, IReadOnlyDictionary<byte, int>? magicOptions = null) =>
        KeepExcess(refs, settings, state, PickupAssetAction.GuildStore, magicOptions)
            .OrderBy(i => i.Slot).ToList();

    /// <summary>
    /// Bag stacks eligible for sale at the current town NPC, after the local keep, ordered by slot.
    /// </summary>
    public static List<TownItem> Sells(RefData refs, BotSettings settings,
        TownState state, IReadOnlyDictionary<byte, int> magicOptions) =>
        KeepExcess(refs, settings, state, PickupAssetAction.Sell, magicOptions)
            .OrderBy(i => i.Slot).ToList();

    /// <summary>
    /// All bag stacks eligible for removal, per effective rule, with the keep amounts applied
    /// like <see cref="KeepExcess"/>: the smallest eligible stacks are removed first, whole
    /// stacks only, as long as the keep amount still stays in the bag.
    /// </summary>
    public static List<TownItem> Drops(RefData refs, BotSettings settings, TownState state, IReadOnlyDictionary<byte, int>? magicOptions)
    {
        var result = new List<TownItem>();
        // Dropping needs both the town drop switch and the asset-action permission.
        if (!(settings.Town.DropItemsInTown && settings.Pickup.AllowAssetActions)) return result;
        foreach (var (itemId, rule) in Candidates(refs, settings, state, PickupAssetAction.Drop))
        {
            // Smallest stacks first, so a keep >1 reserve decays one small stack at a time.
            var candidates = Eligible(refs, settings, state, itemId, PickupAssetAction.Drop, magicOptions)
                .OrderBy(i => i.Amount).ThenBy(i => i.Slot).ToList();
            var bagTotal = candidates.Sum(i => i.Amount);
            foreach (var item in candidates)
            {
                // Only whole stacks are removed. For example, with keep 3 and stacks of 1, 2 and 4
                // (total 7), the 1 and the 2 are dropped, leaving 4; dropping the 4 would leave 0,
                // so the loop stops there.
                if (bagTotal - item.Amount < rule.Keep) break;
                result.Add(item);
                bagTotal -= item.Amount;
            }
        }
        // Stacks are picked smallest first but returned in slot order.
        return result.OrderBy(i => i.Slot).ToList();
    }

    private static IEnumerable<TownItem> Eligible(RefData refs, BotSettings settings,
        TownState state, uint itemId, PickupAssetAction action,
        IReadOnlyDictionary<byte, int>? magicOptions) =>
        state.Items.Where(i => i.Slot >= FirstBagSlot && i.ItemId == itemId && i.Amount > 0
                               && Protection(refs, settings, state, i, action, magicOptions) is null);

    private static List<TownItem> KeepExcess(RefData refs, BotSettings settings,
        TownState state, PickupAssetAction action, IReadOnlyDictionary<byte, int>? magicOptions)
    {
        var result = new List<TownItem>();
        // With the asset-action permission off, nothing is planned for any action.
        if (!settings.Pickup.AllowAssetActions) return result;
        // Items the buy list still purchases are never sold, and are not moved at all
        // when only a group rule covers them.
        var buying = Buying(settings);
        foreach (var (itemId, rule) in Candidates(refs, settings, state, action))
        {
            // Items on the buy list are never sold; under a group rule they are not stored or
            // moved either, but an item's own rule can still store them.
            if (buying.Contains(itemId) && (action is PickupAssetAction.Sell
                                            || rule.Source == PickupRuleSource.Group))
                continue;
            var candidates = Eligible(refs, settings, state, itemId, action, magicOptions)
                        .OrderBy(i => i.Amount).ThenBy(i => i.Slot).ToList();
            // Hold back only the keep amount of non-protected copies. SOX/blue/spare-weapon
            // stacks stay in the bag AND do not count toward the keep — otherwise a bag
            // holding two protected copies plus a sellable extra would sell nothing, which
            // is exactly the "depo üstü çantada birikiyor" accumulation symptom.
            var forSale = candidates.Sum(i => i.Amount) - Math.Max(0, rule.Keep);
            foreach (var item in candidates)
            {
                if (forSale <= 0) break;
                var move = Math.Min(item.Amount, forSale);
                // A partial stack becomes a copy of the row with a reduced Amount, so the planned
                // amount can be less than the stack holds.
                result.Add(item with { Amount = move });
                forSale -= move;
            }
        }
        return result;
    }

    /// <summary>
    /// The keep floor, checked against the actual bag total for this item/action.
    /// `bagTotal` is the real bag count of the item, not just the selected rows, so an
    /// action that would leave less than the keep amount is caught before the packet leaves.
    /// </summary>
    public static string? KeepViolation(
        BotSettings settings, RefItem? item, uint itemId, PickupAssetAction action,
        int bagTotal, int amount)
    {
        var effective = PickupFilter.RuleFor(settings.Pickup, itemId, item);
        bool applies = action switch
        {
            PickupAssetAction.Sell => effective.Sell,
            PickupAssetAction.Store => effective.Store,
            PickupAssetAction.GuildStore => effective.GuildStore,
            _ => effective.Drop,
        };
        // When the action is off for the rule, or the keep is zero or below, this never blocks.
        if (!applies || effective.Keep <= 0) return null;
        // For example, with bagTotal 10, amount 8 and keep 3, after is 2, so the action is
        // refused; when amount is greater than bagTotal, the message shows 0.
        var after = bagTotal - amount;
        return after >= effective.Keep
            ? null
            : $"çantada kalsın {effective.Keep}: bu işlemden sonra çantada {Math.Max(0, after)} kalırdı "
              + $"({effective.SourceText}); gönderilmedi";
    }

    /// <summary>Turkish one-line description of a rule for the filter lists.</summary>
    public static string Summary(RefData? refs, BotSettings settings, PickupRule rule)
    {
        var referenceItem = refs?.Item(rule.ItemId);
        var parts = new List<string>();
        if (rule.Pickup || rule.Pet)
            parts.Add(rule.Pet && rule.Pickup
                ? "topla: pet, yoksa karakter"
                : rule.Pet ? "topla: pet (yoksa Pet › Toplama yedeğine göre karakter)" : "topla: karakter");
        if (rule.PickLimit > 0) parts.Add($"çantada {rule.PickLimit} olunca toplama");
        // The same StoreKeep figure is shown for sell, store, guild and drop.
        if (rule.Sell) parts.Add(rule.StoreKeep > 0 ? $"sat (çantada {rule.StoreKeep} kalsın)" : "sat");
        if (rule.Store) parts.Add(rule.StoreKeep > 0 ? $"depola (çantada {rule.StoreKeep} kalsın)" : "depola");
        if (rule.GuildStore) parts.Add(rule.StoreKeep > 0 ? $"guilde aktar (çantada {rule.StoreKeep} kalsın)" : "guilde aktar");
        if (rule.Drop) parts.Add(rule.StoreKeep > 0 ? $"yere at (çantada en az {rule.StoreKeep} kalsın; yığın bölünmez)" : "yere at");
        if (rule.Withdraw) parts.Add(rule.WithdrawAmount > 0 ? $"depodan al (hedef {rule.WithdrawAmount})" : "depodan al (hepsi)");
        if (rule.Priority > 0) parts.Add($"öncelik {rule.Priority}");
        // The SOX note replaces the blue note, because the SOX protection already covers both sell
        // and drop.
        if (referenceItem is { IsRare: true } && (rule.Sell || rule.Store || rule.GuildStore || rule.Drop))
            parts.Add("SOX: sat/depola/aktar/at UYGULANMAZ");
        else if (referenceItem is { IsEquip: true } && settings.Pickup.ProtectBlue && (rule.Sell || rule.Drop))
            parts.Add("blue'lu olanlar satılmaz/atılmaz");
        // This warns that sell/store/guild/drop rules have no effect in town while the permission
        // is off.
        if ((rule.Sell || rule.Store || rule.GuildStore || rule.Drop) && !settings.Pickup.AllowAssetActions)
            parts.Add("varlık eylemi izni kapalı: şehirde uygulanmaz");
        return parts.Count == 0 ? "eylem seçili değil" : string.Join(" · ", parts);
    }

}
