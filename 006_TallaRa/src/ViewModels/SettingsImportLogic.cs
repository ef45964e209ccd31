/*
 * Copies chosen parts of bot settings from another saved profile into the current settings, for
 * two scopes: the pickup filter and the town loop. Each part is declared once in Parts with a key,
 * a scope and the field names it covers, and PartJson, FieldValues and Copy each switch on those
 * same keys, so a new part must be added to all of them. Diff previews a single part by copying it
 * into a JSON round-tripped copy of the current settings and comparing the two. Apply does the
 * same for a set of keys and returns an undo record with before and after JSON, which
 * ChangedSinceImport and Undo read later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrorex.GameData;
using Alrorex.Shared.Bot;

namespace TallaRa.ViewModels;

/// <summary>
/// Ayarları dosyadan alma mantığı — saf statik işlemler (GUI'den ayrı, sınanabilir).
/// </summary>
public static class SettingsImportLogic
{
    /// <summary>
    /// First throws InvalidOperationException when no part has this key; Apply only calls this
    /// after filtering its keys against Parts.
    /// </summary>
    public static SettingsImportPart Part(string key) => Parts.First(p => p.Key == key);

    /// <summary>
    /// The result follows declaration order in Parts, so DiffScope and ScopeFingerprint list parts
    /// in that order.
    /// </summary>
    public static IReadOnlyList<SettingsImportPart> PartsOf(SettingsImportScope scope) =>
        Parts.Where(p => p.Scope == scope).ToList();

    /// <summary>
    /// Every scope other than Town gets the pickup title.
    /// </summary>
    public static string ScopeTitle(SettingsImportScope scope) =>
        scope == SettingsImportScope.Town ? "Şehir Döngüsü" : "Toplama Filtresi";

    /// <summary>
    /// Three entries (rules, groups and buy list) are list parts, and the rest cover scalar fields.
    /// The flag set on the enable, sell and guild entries goes with descriptions saying they change
    /// account assets and must be ticked separately. The trailing arrays name the same field keys
    /// that FieldValues emits, and "enabled" appears in both scopes.
    /// </summary>
    public static readonly IReadOnlyList<SettingsImportPart> Parts =
    [
        new(PickupRules, SettingsImportScope.Pickup, "Eşya kuralları (Toplama Filtresi tablosu)", false, true,
            "Topla/Pet/Sat/Depola/Depoya Al/Yere at/Ses sütunları, çantada kalsın, toplama sınırı ve öncelik eşya kimliğiyle aktarılır.",
            ["rules"]),
        new(PickupGroups, SettingsImportScope.Pickup, "Ez Filter grupları", false, true,
            "Tür grubu kuralları (derece/seviye aralığı dahil).", ["groups"]),
        new(PickupOptions, SettingsImportScope.Pickup, "Toplama seçenekleri", false, false,
            "Altın topla, sahiplik, önce topla, çanta doluyken topla, artı eşikleri, Blue koruması, yalnız SOX/Blue, altını pet toplasın.",
            ["pickupGold", "onlyMine", "pickupFirst", "pickupEvenIfBagFull", "storePlusOnly", "storePlusMin", "keepPlusFromSale", "keepPlusMin", "protectBlue", "onlyPickRareOrBlue", "petPicksGold"]),
        new(PickupEnable, SettingsImportScope.Pickup, "Toplamayı etkinleştir ve hesap varlığı izni", true, false,
            "Toplama modülünü ve Sat/Depola/Guilde aktar/Yere at iznini açar ya da kapatır (hesap varlığını değiştirir): ayrıca işaretleyin.",
            ["enabled", "allowAssetActions"]),
        new(TownBuy, SettingsImportScope.Town, "Satın alma listesi", false, true,
            "Eşya, miktar kuralı, hedef, seviyeden itibaren, 'Bir kez' ve satır açık/kapalı aktarılır. 'Bir kez' alım kayıtları profile özgüdür, aktarılmaz.",
            ["buyList"]),
        new(TownRepair, SettingsImportScope.Town, "Onarım kuralı", false, false,
            "Silah/kalkan düşünce, herhangi bir donanım düşünce ya da onarım yok.", ["repair"]),
        new(TownRoute, SettingsImportScope.Town, "Tur seçenekleri", false, false,
            "Dönüşte çalıştır, çanta dolunca dur, yürüme gecikmesi, takılınca geri git / dön, sürdürülemezse dön, rastgele sapma.",
            ["runAfterReturn", "stopIfBagFullWhileBuying", "useWalkDelay", "walkDelayMs", "backIfStuck", "backIfStuckSeconds", "returnIfStuck", "returnIfStuckSeconds", "returnWhenCantContinue", "randomizeWalk", "randomizeWalkRange"]),
        new(TownSell, SettingsImportScope.Town, "Fazla iksir/ok satışı ve şehirde yere atma", true, false,
            "Hesap varlığını değiştirir: ayrıca işaretleyin.", ["sellExcessPotions", "sellExcessAmmo", "dropItemsInTown"]),
        new(TownGuild, SettingsImportScope.Town, "Guild deposu", true, false,
            "Guild deposunu kullan, yakında üye varsa girme, giriş yeniden deneme.",
            ["useGuildStorage", "guildStorageSkipIfMemberNearby", "guildStorageEnterRetry"]),
        new(TownEnable, SettingsImportScope.Town, "Şehir turunu etkinleştir", true, false,
            "Şehir turunu (alım/onarım; hesap varlığını değiştirir) açar ya da kapatır.", ["enabled"]),
    ];

    /// <summary>
    /// Reusing the settings serializer options makes clones and JSON comparisons here serialize
    /// exactly as saved settings do.
    /// </summary>
    private static readonly JsonSerializerOptions Json = BotSettings.Json;

    /// <summary>
    /// Display titles for the field keys that FieldValues emits; Diff falls back to the raw key
    /// when a title is missing, and the ordinal comparer makes lookups case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, string> FieldTitles =
        new(StringComparer.Ordinal)
    {
        ["pickupGold"] = "Altın topla", ["onlyMine"] = "Yalnız sahipliği doğrulanmış",
        ["pickupFirst"] = "Önce eşyaları topla", ["pickupEvenIfBagFull"] = "Çanta dolu olsa bile topla",
        ["storePlusOnly"] = "Yalnız artılı eşyayı depola", ["storePlusMin"] = "Depolama artı eşiği",
        ["keepPlusFromSale"] = "Artılı eşyayı satma", ["keepPlusMin"] = "Satmama artı eşiği",
        ["protectBlue"] = "Blue'lu donanımı koru", ["onlyPickRareOrBlue"] = "Yalnız SOX/Blue topla",
        ["petPicksGold"] = "Altını pet toplasın",
        ["enabled"] = "Etkin", ["allowAssetActions"] = "Satış/depo/guild aktarımı/yere atma izni",
        ["repair"] = "Onarım",
        ["runAfterReturn"] = "Dönüşte turu hemen çalıştır", ["stopIfBagFullWhileBuying"] = "Alırken çanta dolarsa botu durdur",
        ["useWalkDelay"] = "Yürüme gecikmesi", ["walkDelayMs"] = "Yürüme gecikmesi (ms)",
        ["backIfStuck"] = "Takılınca geri git", ["backIfStuckSeconds"] = "Geri gitme süresi (sn)",
        ["returnIfStuck"] = "Takılırsa dön", ["returnIfStuckSeconds"] = "Dönüş süresi (sn)",
        ["returnWhenCantContinue"] = "Sürdürülemezse dön", ["randomizeWalk"] = "Yürüyüşü rastgele kaydır",
        ["randomizeWalkRange"] = "Rastgele sapma (birim)",
        ["sellExcessPotions"] = "Fazla iksir/pill sat", ["sellExcessAmmo"] = "Fazla ok/cıvata sat",
        ["dropItemsInTown"] = "Eşyaları şehirde yere at",
        ["useGuildStorage"] = "Guild deposunu kullan", ["guildStorageSkipIfMemberNearby"] = "Yakında guild üyesi varsa girme",
        ["guildStorageEnterRetry"] = "Guild deposu yeniden deneme",
    };

    /// <summary>
    /// Part keys that Parts, PartJson, FieldValues, Copy and Diff all match on as plain strings.
    /// </summary>
    public const string PickupRules = "pickup.rules", PickupGroups = "pickup.groups",
        PickupOptions = "pickup.options", PickupEnable = "pickup.enable", TownBuy = "town.buy",
        TownRepair = "town.repair", TownRoute = "town.route", TownSell = "town.sell",
        TownGuild = "town.guild", TownEnable = "town.enable";

    /// <summary>
    /// Deep copy by serializing and deserializing, so list entries imported into one settings
    /// object are new instances and are not shared with the source.
    /// </summary>
    static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, Json), Json)!;

    /// <summary>
    /// Rules are counted in full, but groups only count when AnyAction is true. For example, 12
    /// rules and 3 groups with one inactive give "12 eşya kuralı · 2 Ez Filter grubu".
    /// </summary>
    public static string PickupSummary(BotSettings s) =>
        $"{(s.Pickup.Enabled ? "açık" : "kapalı")} · {s.Pickup.Rules.Count} eşya kuralı · {s.Pickup.Groups.Count(g => g.AnyAction)} Ez Filter grubu" +
        (s.Pickup.AllowAssetActions ? " · satış/depo izni açık" : string.Empty);

    public static string TownSummary(BotSettings s) =>
        $"{(s.Town.Enabled ? "açık" : "kapalı")} · {s.Town.BuyList.Count} alım satırı · onarım: {RepairText(s.Town.Repair)}";

    /// <summary>
    /// Every RepairMode value other than the two named ones reads as "yapma".
    /// </summary>
    public static string RepairText(RepairMode m) => m switch
    {
        RepairMode.WeaponsOrShield => "silah/kalkan düşünce",
        RepairMode.All => "donanım düşünce",
        _ => "yapma",
    };

    /// <summary>
    /// A source that failed to load has null Settings, so its error text is shown in place of a
    /// summary.
    /// </summary>
    public static string SourceSummary(SettingsImportSource s, SettingsImportScope scope) =>
        s.Settings is { } st ? (scope == SettingsImportScope.Town ? TownSummary(st) : PickupSummary(st))
        : "kayıt okunamadı (" + s.Error + ")";

    /// <summary>
    /// Serves as a comparable snapshot of one part: equal strings mean the part is unchanged. List
    /// parts serialize the list itself, and all other keys go through FieldValues, which throws for
    /// an unknown key.
    /// </summary>
    public static string PartJson(BotSettings s, string key) => key switch
    {
        PickupRules => JsonSerializer.Serialize(s.Pickup.Rules, Json),
        PickupGroups => JsonSerializer.Serialize(s.Pickup.Groups, Json),
        TownBuy => JsonSerializer.Serialize(s.Town.BuyList, Json),
        _ => JsonSerializer.Serialize(FieldValues(s, key), Json)
    };

    /// <summary>
    /// Returns the part's fields as name/value pairs in a fixed order. Diff relies on that order
    /// being identical for two settings objects so it can compare them index by index.
    /// </summary>
    static IReadOnlyList<KeyValuePair<string, object?>> FieldValues(BotSettings s, string key)
    {
        var p = s.Pickup;
        var t = s.Town;
        return key switch
        {
            PickupOptions =>
            [
                new("pickupGold", p.PickupGold), new("onlyMine", p.OnlyMine), new("pickupFirst", p.PickupFirst),
                new("pickupEvenIfBagFull", p.PickupEvenIfBagFull), new("storePlusOnly", p.StorePlusOnly),
                new("storePlusMin", p.StorePlusMin), new("keepPlusFromSale", p.KeepPlusFromSale),
                new("keepPlusMin", p.KeepPlusMin), new("protectBlue", p.ProtectBlue),
                new("onlyPickRareOrBlue", p.OnlyPickRareOrBlue), new("petPicksGold", p.PetPicksGold),
            ],
            PickupEnable => [new("enabled", p.Enabled), new("allowAssetActions", p.AllowAssetActions)],
            TownRepair => [new("repair", t.Repair)],
            TownRoute =>
            [
                new("runAfterReturn", t.RunAfterReturn), new("stopIfBagFullWhileBuying", t.StopIfBagFullWhileBuying),
                new("useWalkDelay", t.UseWalkDelay), new("walkDelayMs", t.WalkDelayMs),
                new("backIfStuck", t.BackIfStuck), new("backIfStuckSeconds", t.BackIfStuckSeconds),
                new("returnIfStuck", t.ReturnIfStuck), new("returnIfStuckSeconds", t.ReturnIfStuckSeconds),
                new("returnWhenCantContinue", t.ReturnWhenCantContinue), new("randomizeWalk", t.RandomizeWalk),
                new("randomizeWalkRange", t.RandomizeWalkRange),
            ],
            TownSell =>
            [
                new("sellExcessPotions", t.SellExcessPotions), new("sellExcessAmmo", t.SellExcessAmmo),
                new("dropItemsInTown", t.DropItemsInTown),
            ],
            TownGuild =>
            [
                new("useGuildStorage", t.UseGuildStorage),
                new("guildStorageSkipIfMemberNearby", t.GuildStorageSkipIfMemberNearby),
                new("guildStorageEnterRetry", t.GuildStorageEnterRetry),
            ],
            TownEnable => [new("enabled", t.Enabled)],
            _ => throw new ArgumentOutOfRangeException(nameof(key), key, "bilinmeyen bölüm"),
        };
    }

    /// <summary>
    /// The RepairMode arm must stay before the IFormattable arm, because enums are IFormattable and
    /// would otherwise print their member name. Bool is not IFormattable and gets its own wording.
    /// Numbers use the invariant culture, so 0.5 shows as "0.5" rather than the Turkish "0,5".
    /// </summary>
    static string ValueText(object? v) => v switch
    {
        bool b => b ? "açık" : "kapalı",
        RepairMode m => RepairText(m),
        IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => v?.ToString() ?? string.Empty,
    };

    /// <summary>
    /// Writes one part from `from` into `to`. The merge flag only affects the three list parts, and
    /// callers pass false for every other part.
    /// </summary>
    public static void Copy(BotSettings from, BotSettings to, string key, bool merge)
    {
        switch (key)
        {
            case PickupRules:
                // Merge keeps every existing rule and appends cloned source rules whose ItemId is
                // not already present, so existing entries win. For current ids [1,2] and source
                // ids [2,3], the result is current 1, current 2, then source 3. Replace clones the
                // whole source list, order included.
                to.Pickup.Rules = merge
                    ? [.. to.Pickup.Rules, .. Clone(from.Pickup.Rules).Where(r => to.Pickup.Rules.All(x => x.ItemId != r.ItemId))]
                    : Clone(from.Pickup.Rules);
                return;
            case PickupGroups:
                // Same merge rule as the rules list, with entries matched by Group instead of
                // ItemId.
                to.Pickup.Groups = merge
                    ? [.. to.Pickup.Groups, .. Clone(from.Pickup.Groups).Where(g => to.Pickup.Groups.All(x => x.Group != g.Group))]
                    : Clone(from.Pickup.Groups);
                return;
            // Scalar parts copy field by field, and merge has no effect here.
            case PickupOptions:
                to.Pickup.PickupGold = from.Pickup.PickupGold; to.Pickup.OnlyMine = from.Pickup.OnlyMine;
                to.Pickup.PickupFirst = from.Pickup.PickupFirst; to.Pickup.PickupEvenIfBagFull = from.Pickup.PickupEvenIfBagFull;
                to.Pickup.StorePlusOnly = from.Pickup.StorePlusOnly; to.Pickup.StorePlusMin = from.Pickup.StorePlusMin;
                to.Pickup.KeepPlusFromSale = from.Pickup.KeepPlusFromSale; to.Pickup.KeepPlusMin = from.Pickup.KeepPlusMin;
                to.Pickup.ProtectBlue = from.Pickup.ProtectBlue; to.Pickup.OnlyPickRareOrBlue = from.Pickup.OnlyPickRareOrBlue;
                to.Pickup.PetPicksGold = from.Pickup.PetPicksGold;
                return;
            // Importing this part can turn on asset actions (sell, store, guild transfer, drop) in
            // the target profile.
            case PickupEnable:
                to.Pickup.Enabled = from.Pickup.Enabled; to.Pickup.AllowAssetActions = from.Pickup.AllowAssetActions;
                return;
            // Buy lines are matched by ItemId, with the same keep-existing merge rule as the
            // pickup rules.
            case TownBuy:
                to.Town.BuyList = merge
                    ? [.. to.Town.BuyList, .. Clone(from.Town.BuyList).Where(b => to.Town.BuyList.All(x => x.ItemId != b.ItemId))]
                    : Clone(from.Town.BuyList);
                return;
            case TownRepair: to.Town.Repair = from.Town.Repair; return;
            case TownRoute:
                to.Town.RunAfterReturn = from.Town.RunAfterReturn; to.Town.StopIfBagFullWhileBuying = from.Town.StopIfBagFullWhileBuying;
                to.Town.UseWalkDelay = from.Town.UseWalkDelay; to.Town.WalkDelayMs = from.Town.WalkDelayMs;
                to.Town.BackIfStuck = from.Town.BackIfStuck; to.Town.BackIfStuckSeconds = from.Town.BackIfStuckSeconds;
                to.Town.ReturnIfStuck = from.Town.ReturnIfStuck; to.Town.ReturnIfStuckSeconds = from.Town.ReturnIfStuckSeconds;
                to.Town.ReturnWhenCantContinue = from.Town.ReturnWhenCantContinue; to.Town.RandomizeWalk = from.Town.RandomizeWalk;
                to.Town.RandomizeWalkRange = from.Town.RandomizeWalkRange;
                return;
            case TownSell:
                to.Town.SellExcessPotions = from.Town.SellExcessPotions; to.Town.SellExcessAmmo = from.Town.SellExcessAmmo;
                to.Town.DropItemsInTown = from.Town.DropItemsInTown;
                return;
            case TownGuild:
                to.Town.UseGuildStorage = from.Town.UseGuildStorage;
                to.Town.GuildStorageSkipIfMemberNearby = from.Town.GuildStorageSkipIfMemberNearby;
                to.Town.GuildStorageEnterRetry = from.Town.GuildStorageEnterRetry;
                return;
            case TownEnable: to.Town.Enabled = from.Town.Enabled; return;
            // Keys outside the declared parts throw rather than being ignored.
            default: throw new ArgumentOutOfRangeException(nameof(key), key, "bilinmeyen bölüm");
        }
    }

    /// <summary>
    /// Builds the readable action list shown in diff lines, with several short statements per line.
    /// Numeric settings only appear when above zero. For example, Pickup and Sell with PickLimit 5
    /// give "Topla, Sat, sınır 5", and a rule with nothing set gives "eylem yok".
    /// </summary>
    static string RuleFlags(PickupRule r)
    {
        var f = new List<string>();
        if (r.Pickup) f.Add("Topla"); if (r.Pet) f.Add("Pet"); if (r.Sell) f.Add("Sat");
        if (r.Store) f.Add("Depola"); if (r.GuildStore) f.Add("Guilde aktar");
        if (r.StoreKeep > 0) f.Add($"çantada kalsın {r.StoreKeep}");
        // A withdraw amount of zero or less shows the action without a target.
        if (r.Withdraw) f.Add(r.WithdrawAmount > 0 ? $"Depoya Al (hedef {r.WithdrawAmount})" : "Depoya Al");
        if (r.Drop) f.Add("Yere at"); if (r.Sound) f.Add("Ses");
        if (r.PickLimit > 0) f.Add($"sınır {r.PickLimit}"); if (r.Priority > 0) f.Add($"öncelik {r.Priority}");
        return f.Count == 0 ? "eylem yok" : string.Join(", ", f);
    }

    static string GroupFlags(PickupGroupRule g)
    {
        // A bound of zero or less counts as open and prints an ellipsis. For example, MinLevel 0
        // and MaxLevel 60 give "seviye …–60". The range is only added when at least one bound is
        // above zero.
        string Range(int a, int b) => (a > 0 ? a.ToString(System.Globalization.CultureInfo.InvariantCulture) : "…") + "–" + (b > 0 ? b.ToString(System.Globalization.CultureInfo.InvariantCulture) : "…");
        var f = new List<string>();
        if (g.Pickup) f.Add("Topla"); if (g.Pet) f.Add("Pet"); if (g.Sell) f.Add("Sat");
        if (g.Store) f.Add("Depola"); if (g.GuildStore) f.Add("Guilde aktar");
        if (g.StoreKeep > 0) f.Add($"çantada kalsın {g.StoreKeep}");
        if (g.MinDegree > 0 || g.MaxDegree > 0) f.Add("derece " + Range(g.MinDegree, g.MaxDegree));
        if (g.MinLevel > 0 || g.MaxLevel > 0) f.Add("seviye " + Range(g.MinLevel, g.MaxLevel));
        if (g.Priority > 0) f.Add($"öncelik {g.Priority}");
        return f.Count == 0 ? "eylem yok" : string.Join(", ", f);
    }

    /// <summary>
    /// Example: PerVisit mode, TargetAmount 50, FromLevel 30, Once and enabled give "her turda ×50,
    /// Lv30+, bir kez".
    /// </summary>
    static string BuyFlags(BuyItem b) =>
        $"{(b.Mode == BuyMode.PerVisit ? "her turda" : "stoka tamamla")} ×{b.TargetAmount}"
        + (b.FromLevel > 0 ? $", Lv{b.FromLevel}+" : string.Empty) + (b.Once ? ", bir kez" : string.Empty)
        + (b.Enabled ? string.Empty : ", satır kapalı");

    /// <summary>
    /// Prefers a non-empty name from the reference data, then the name saved in the settings, and
    /// finally "eşya" followed by the numeric id.
    /// </summary>
    static string ItemName(uint id, string saved, RefData? refs) =>
        refs?.Item(id)?.Name is { Length: > 0 } n ? n : saved.Length > 0 ? saved : $"eşya {id}";

    /// <summary>
    /// Compares two lists by key and returns counts plus "+", "~", "−" and "=" lines. When keys
    /// repeat, only the first entry per key is used for lookups. Entries are compared as serialized
    /// JSON, so any field difference counts as a change.
    /// </summary>
    static (int Added, int Removed, int Changed, int Same, List<string> Lines) ListDiff<T, TKey>(
        IReadOnlyList<T> current, IReadOnlyList<T> source,
        Func<T, TKey> key, Func<T, string> name, Func<T, string> flags, bool merge) where TKey : notnull
    {
        var cur = current.GroupBy(key).ToDictionary(g => g.Key, g => g.First());
        var src = source.GroupBy(key).ToDictionary(g => g.Key, g => g.First());
        var lines = new List<string>();
        int added = 0, removed = 0, changed = 0, same = 0;
        // A source entry with a new key counts as added. In replace mode, a key present on both
        // sides with different JSON counts as changed. Under merge, existing entries are never
        // changed because Copy keeps them as they are.
        foreach (var e in source)
        {
            if (!cur.TryGetValue(key(e), out var c)) { added++; lines.Add("+ " + name(e) + ": " + flags(e)); }
            else if (!merge && (JsonSerializer.Serialize(c, Json) != JsonSerializer.Serialize(e, Json)))
            { changed++; lines.Add($"~ {name(e)}: {flags(c)} → {flags(e)}"); }
        }
        // A current entry whose key is also in the source counts as same under merge, or when its
        // JSON matches. A key that is missing from the source counts as same under merge, since it
        // is kept, and as removed under replace.
        foreach (var e in current)
        {
            if (src.ContainsKey(key(e)))
            { if (merge || JsonSerializer.Serialize(e, Json) == JsonSerializer.Serialize(src[key(e)], Json)) same++; }
            else if (merge) same++;
            else { removed++; lines.Add("− " + name(e) + ": " + flags(e)); }
        }
        if (same > 0) lines.Add(merge ? $"= {same} mevcut satır olduğu gibi korunur" : $"= {same} satır iki karakterde aynı");
        // In replace mode the result takes the source order, so a pure reordering still counts as
        // one change. For current [A,B] and source [B,A] with identical contents, same is 2, and
        // this adds the order line and sets changed to 1.
        if (!merge && added == 0 && removed == 0 && changed == 0 && !current.Select(key).SequenceEqual(source.Select(key)))
        { changed++; lines.Add("~ satır sırası değişir (öncelik sırası kaynaktaki gibi olur)"); }
        return (added, removed, changed, same, lines);
    }

    public static SettingsImportDiff Diff(BotSettings current, BotSettings source, SettingsImportPart part, bool merge, RefData? refs)
    {
        // Works on a JSON round-trip copy so the preview never mutates the current settings.
        var after = BotSettings.FromJson(current.ToJson());
        // Merge is passed only for list parts, matching what Apply does.
        Copy(source, after, part.Key, merge && part.IsList);
        // Unchanged compares the part's JSON after the copy with its current JSON. When it is
        // true, list parts drop their lines, for example a merge whose source keys all already
        // exist.
        bool unchanged = PartJson(after, part.Key) == PartJson(current, part.Key);
        switch (part.Key)
        {
            case PickupRules:
            {
                // Rules are keyed and named by ItemId, with reference data used for names when it
                // is available.
                var d = ListDiff(current.Pickup.Rules, source.Pickup.Rules, r => r.ItemId, r => ItemName(r.ItemId, r.Name, refs), RuleFlags, merge);
                return new(part, unchanged, d.Added, d.Removed, d.Changed, d.Same, unchanged ? new List<string>() : d.Lines,
                    $"{current.Pickup.Rules.Count} kural", $"{source.Pickup.Rules.Count} kural");
            }
            case PickupGroups:
            {
                // Groups are keyed by their group value and labelled through PickupGroupNames.
                var d = ListDiff(current.Pickup.Groups, source.Pickup.Groups, g => g.Group, g => PickupGroupNames.Label(g.Group), GroupFlags, merge);
                return new(part, unchanged, d.Added, d.Removed, d.Changed, d.Same, unchanged ? new List<string>() : d.Lines,
                    $"{current.Pickup.Groups.Count} grup", $"{source.Pickup.Groups.Count} grup");
            }
            case TownBuy:
            {
                var d = ListDiff(current.Town.BuyList, source.Town.BuyList, b => b.ItemId, b => ItemName(b.ItemId, b.Name, refs), BuyFlags, merge);
                return new(part, unchanged, d.Added, d.Removed, d.Changed, d.Same, unchanged ? new List<string>() : d.Lines,
                    $"{current.Town.BuyList.Count} satır", $"{source.Town.BuyList.Count} satır");
            }
            // Scalar parts compare each field's serialized value between the current and resulting
            // settings. Every difference becomes a "~" line, and all other fields count as same.
            default:
            {
                var a = FieldValues(current, part.Key);
                var b = FieldValues(after, part.Key);
                var lines = new List<string>();
                for (int i = 0; i < a.Count; i++)
                    if (JsonSerializer.Serialize(a[i].Value, Json) != JsonSerializer.Serialize(b[i].Value, Json))
                        lines.Add($"~ {FieldTitles.GetValueOrDefault(a[i].Key, a[i].Key)}: {ValueText(a[i].Value)} → {ValueText(b[i].Value)}");
                // The two summaries show the first three fields with their values and add an
                // ellipsis when the part has more.
                return new(part, unchanged, 0, 0, lines.Count, a.Count - lines.Count, lines,
                    string.Join(", ", a.Take(3).Select(v => FieldTitles.GetValueOrDefault(v.Key, v.Key) + " " + ValueText(v.Value))) + (a.Count > 3 ? "…" : string.Empty),
                    string.Join(", ", b.Take(3).Select(v => FieldTitles.GetValueOrDefault(v.Key, v.Key) + " " + ValueText(v.Value))) + (b.Count > 3 ? "…" : string.Empty));
            }
        }
    }

    /// <summary>
    /// Produces one diff per part of the scope, in declaration order.
    /// </summary>
    public static IReadOnlyList<SettingsImportDiff> DiffScope(BotSettings current, BotSettings source, SettingsImportScope scope, bool merge, RefData? refs) =>
        PartsOf(scope).Select(p => Diff(current, source, p, merge, refs)).ToList();

    /// <summary>
    /// Joins every part snapshot of the scope with "|", so two settings objects give equal
    /// fingerprints only when no part in that scope differs.
    /// </summary>
    public static string ScopeFingerprint(BotSettings s, SettingsImportScope scope) =>
        string.Join("|", PartsOf(scope).Select(p => PartJson(s, p.Key)));

    public static (BotSettings Result, SettingsImportUndo Undo) Apply(
        BotSettings current, BotSettings source, SettingsImportScope scope,
        IEnumerable<string> keys, bool merge, string description, DateTime utc)
    {
        // Duplicate keys and keys from other scopes or unknown keys are silently dropped, so Copy
        // never sees a foreign key.
        var selected = keys.Distinct(StringComparer.Ordinal)
            .Where(k => Parts.Any(p => p.Key == k && p.Scope == scope)).ToList();
        // The copy is modified while current is left as it is; both are serialized into the undo
        // record.
        var result = BotSettings.FromJson(current.ToJson());
        foreach (var key in selected)
            Copy(source, result, key, merge && Part(key).IsList);
        // The undo record keeps only the keys actually applied, together with the before and after
        // snapshots and the caller-supplied time.
        return (result, new SettingsImportUndo(description, scope, selected, current.ToJson(), result.ToJson(), utc));
    }

    public static bool ChangedSinceImport(BotSettings current, SettingsImportUndo undo)
    {
        // An after snapshot that cannot be read counts as changed.
        if (!BotSettings.TryFromJson(undo.AfterJson, out var after, out _)) return true;
        // Only the imported parts are compared, so edits to other parts since the import do not
        // count.
        return undo.PartKeys.Any(k => PartJson(current, k) != PartJson(after, k));
    }

    public static BotSettings Undo(BotSettings current, SettingsImportUndo undo)
    {
        // Restores only the imported parts from the before snapshot, on a copy of the current
        // settings, so edits to other parts survive.
        var before = BotSettings.FromJson(undo.BeforeJson);
        var next = BotSettings.FromJson(current.ToJson());
        // Replace mode, so restored lists come back exactly as they were, including their order.
        foreach (var key in undo.PartKeys) Copy(before, next, key, false);
        return next;
    }

    /// <summary>
    /// Pickup runs the pickup section's own validation. Town runs full validation and keeps only
    /// messages whose text starts with one of the town-related prefixes, so town messages with any
    /// other prefix are not reported.
    /// </summary>
    public static IReadOnlyList<string> ScopeProblems(BotSettings s, SettingsImportScope scope)
    {
        var errors = new List<string>();
        if (scope == SettingsImportScope.Pickup) s.Pickup.Validate(errors);
        else errors.AddRange(s.Validate().Where(e => e.StartsWith("Şehir", StringComparison.Ordinal)
            || e.StartsWith("Satın al", StringComparison.Ordinal) || e.StartsWith("Takılı", StringComparison.Ordinal)
            || e.StartsWith("Yürüyüş", StringComparison.Ordinal) || e.StartsWith("Guild", StringComparison.Ordinal)));
        return errors;
    }
}
