/*
 * Decides for each ground item whether the character or its pet should pick it up. RuleFor
 * resolves an item's own rule, or else a matching group rule whose range fits. Evaluate combines
 * that rule with the gold settings, rarity, pick limit, ownership and free bag space to produce a
 * PickupVerdict. Order then sorts verdicts by priority, distance and unique id. Nothing is kept
 * between calls: settings, bag contents and the reference lookup are all passed in.
 */
using Alrorex.Shared.Bot;

namespace Alrorex.GameData;

/// <summary>
/// Yerdeki eşyalar için toplama kararı. Saf mantık — hiçbir ağ tipine bağlı değil.
/// </summary>
public static class PickupFilter
{
    /// <summary>Eşyanın kuralı: önce eşyanın kendi (Item) kuralı; yoksa eşyanın grubuna ait, bir eylemi seçili
    /// Grup kuralı (derece/seviye aralığı tutuyorsa); yoksa hiçbir şey.</summary>
    public static EffectivePickupRule RuleFor(PickupSettings settings, uint itemId, RefItem? item)
    {
        // The group is resolved first so that every result carries the item's group, including
        // item-rule and Nothing results.
        var group = PickupGroups.Of(item);
        // An id of 0 never looks for an item rule, so it goes straight to group rules.
        if (itemId != 0)
        {
            // If several rules share this id, the first one in the list wins.
            var rule = settings.Rules.FirstOrDefault(r => r.ItemId == itemId);
            if (rule is not null)
                return new EffectivePickupRule(
                    PickupRuleSource.Item,
                    rule.Pickup, rule.Pet, rule.Sell, rule.Store, rule.GuildStore, rule.Withdraw, rule.Drop,
                    Math.Max(0, rule.StoreKeep), Math.Max(0, rule.PickLimit), Math.Clamp(rule.Priority, 0, 9),
                    rule.Sound, group, null);
        }

        // Store and guild-store flags from a group rule apply only when the group allows storing.
        // Item rules keep their flags as set.
        bool allowsStore = group.HasValue && PickupGroupNames.AllowsStore(group.Value);
        // A group rule only counts if at least one action is selected. The first matching rule is
        // used.
        var groupRule = group is { } g
            ? settings.Groups.FirstOrDefault(x => x.Group == g && x.AnyAction)
            : null;
        if (groupRule is null)
            return EffectivePickupRule.Nothing(group);
        // A group rule whose degree or level range excludes the item yields Nothing, with the
        // reason text attached.
        if (OutOfRange(groupRule, item) is { } reason)
            return EffectivePickupRule.Nothing(group, reason);
        // Group rules never withdraw, drop or play a sound, and they have no pick limit. Priority
        // is clamped to 0..9, so 12 becomes 9, and a negative StoreKeep becomes 0.
        return new EffectivePickupRule(
            PickupRuleSource.Group,
            groupRule.Pickup, groupRule.Pet, groupRule.Sell,
            allowsStore && groupRule.Store, allowsStore && groupRule.GuildStore, false, false,
            Math.Max(0, groupRule.StoreKeep), 0, Math.Clamp(groupRule.Priority, 0, 9), false, group, null);
    }

    /// <summary>Grup kuralının derece (Min/MaxDegree) ve gerekli seviye (Min/MaxLevel) aralığı eşyaya uyuyor mu;
    /// sınırı olan bir kural, değeri bilinmeyen eşyayı dışarıda tutar.
    /// null = aralık tuttu (ya da sınır yok); değilse nedeni.</summary>
    public static string? OutOfRange(PickupGroupRule rule, RefItem? item)
    {
        // The level comes from ReqLevel1 only when ReqLevelType1 is not -1. A missing item counts
        // as degree 0 and level 0.
        int degree = item?.Degree ?? 0, level = item is { ReqLevelType1: not -1 } ? item.ReqLevel1 : 0;
        // A bound of 0 means no limit. A rule with any bound rejects an item whose value is 0.
        if ((rule.MinDegree > 0 || rule.MaxDegree > 0) && degree == 0) return "derecesi yok";
        // Example: with MinDegree 3, MaxDegree 0 and an item of degree 5, both degree checks pass.
        if (rule.MinDegree > 0 && degree < rule.MinDegree) return $"derece {degree} < {rule.MinDegree}";
        if (rule.MaxDegree > 0 && degree > rule.MaxDegree) return $"derece {degree} > {rule.MaxDegree}";
        if ((rule.MinLevel > 0 || rule.MaxLevel > 0) && level == 0) return "gerekli seviyesi yok";
        if (rule.MinLevel > 0 && level < rule.MinLevel) return $"seviye {level} < {rule.MinLevel}";
        if (rule.MaxLevel > 0 && level > rule.MaxLevel) return $"seviye {level} > {rule.MaxLevel}";
        return null;
    }

    /// <summary>Sahiplik sınıfı. <c>NoOwner</c> = sahip bildirilmedi.
    /// <c>Mine</c> = karakter kimliği biliniyor ve eşyanın sahibi o. Aksi hâlde eşyanın bir sahibi var ama
    /// karakter kimliği henüz bilinmiyor ya da sahip başka biri.</summary>
    public static PickupOwnership Classify(uint? ownerJid, uint playerJid)
        => ownerJid is null ? PickupOwnership.NoOwner
            : playerJid != 0 && ownerJid == playerJid ? PickupOwnership.Mine
            : PickupOwnership.Unverified;

    /// <summary>Sahiplik sınıfının okunabilir açıklaması.</summary>
    public static string OwnershipText(uint? ownerJid, uint playerJid) => Classify(ownerJid, playerJid) switch
    {
        PickupOwnership.NoOwner => "sahipsiz (sunucu sahip bildirmedi)",
        PickupOwnership.Mine => $"kendi düşüşümüz (sahip = karakter Jid'i 0x{playerJid:X8})",
        _ => playerJid == 0
            ? $"sahiplik doğrulanamadı (sahip 0x{ownerJid:X8}; karakter Jid'i henüz bilinmiyor)"
            : $"sahiplik doğrulanamadı (sahip 0x{ownerJid:X8}, karakter Jid'i 0x{playerJid:X8}; kendi düşüşümüzün sahip kimliği canlıda görülmedi)"
    };

    public static PickupVerdict Evaluate(PickupSettings settings, Func<uint, RefItem?> refOf, PickupBag bag, uint playerJid, PickupGroundItem item)
    {
        // refOf may return null. That case becomes a skip below, after the rule and ownership are
        // still computed for reporting.
        var r = refOf(item.RefId);
        var ownership = Classify(item.OwnerJid, playerJid);
        var rule = RuleFor(settings, item.RefId, r);
        // Skip captures the item, its reference and its rule, so every early exit reports the same
        // context with the rule's priority.
        PickupVerdict Skip(string why) => new(item, r, rule, why, false, false, null, ownership, OwnershipText(item.OwnerJid, playerJid), rule.Priority, r?.IsGold ?? false);

        if (r is null) return Skip($"referans verisinde yok (ItemData {item.RefId})");

        bool wantsPet, characterAllowed;
        string? characterBlock;

        // Gold ignores item and group rules. Only PickupGold and PetPicksGold decide, and the
        // full-bag check below never applies to it.
        if (r.IsGold)
        {
            if (!settings.PickupGold) return Skip("altın toplama kapalı");
            characterAllowed = true; wantsPet = settings.PetPicksGold;
        }
        else
        {
            // The skip message depends on where the rule came from. With no rule, an Excluded text
            // is shown if one exists.
            if (!rule.Wanted)
                return Skip(rule.Source switch
                {
                    PickupRuleSource.Item => "satırında Topla ya da Pet seçili değil",
                    PickupRuleSource.Group => $"{rule.SourceText}: Topla ya da pet pick seçili değil",
                    _ => rule.Excluded is not null ? rule.SourceText : "Toplama Filtresi'nde kuralı yok",
                });
            // Skips white equipment: items that are not rare and have a rarity below 1.
            if (settings.OnlyPickRareOrBlue && r.IsEquip && !r.IsRare && item.Rarity < 1)
                return Skip($"'Sadece SOX ya da Blue topla' açık; bu donanım beyaz (nadirlik {item.Rarity})");
            // Example: with a limit of 5 and 5 of this RefId already in the bag, the item is
            // skipped.
            if (rule.PickLimit > 0 && bag.CountOf(item.RefId) >= rule.PickLimit)
                return Skip($"toplama sınırı: çantada {bag.CountOf(item.RefId)} (sınır {rule.PickLimit})");
            wantsPet = rule.Pet;
            characterAllowed = rule.Pickup;
        }

        // Only Unverified items are rejected here. Items with no owner still pass.
        if (settings.OnlyMine && ownership == PickupOwnership.Unverified) return Skip(OwnershipText(item.OwnerJid, playerJid) + "; 'Yalnız sahipliği doğrulanmış eşya' açık");

        // Çanta doluysa karakter yalnız dolmamış bir yığına eklenebilecek eşyayı alabilir; pet yine toplayabilir.
        characterBlock = null;
        // A full bag does not skip the item. It only sets CharacterBlock, so the pet may still
        // take it. An unknown capacity never blocks.
        if (!settings.PickupEvenIfBagFull && bag.CapacityKnown && bag.Free == 0 && !r.IsGold)
        {
            bool stackFits = r.IsStackable && bag.OpenStacks.Contains(item.RefId);
            if (!stackFits) characterBlock = "çantada boş yer ve bu eşyanın dolmamış yığını yok ('Çanta dolu olsa bile topla' kapalı)";
        }
        // In the final verdict, gold always gets priority 0.
        return new(item, r, rule, null, wantsPet, characterAllowed, characterBlock, ownership, OwnershipText(item.OwnerJid, playerJid), r.IsGold ? 0 : rule.Priority, r.IsGold);
    }

    /// <summary>Kararları toplama sırasına dizer: önce yüksek öncelik, sonra yakın mesafe, sonra benzersiz kimlik.</summary>
    public static IEnumerable<PickupVerdict> Order(IEnumerable<PickupVerdict> verdicts)
        => verdicts.OrderByDescending(v => v.Priority)
            .ThenBy(v => v.Item.Distance)
            .ThenBy(v => v.Item.UniqueId);
}
