/*
 * Holds the pickup configuration and checks it before use. Validate does not throw on bad values;
 * it appends one Turkish message per problem to the caller's list, so the caller decides whether a
 * non-empty list blocks saving. First it checks each item rule and each group row for value ranges
 * and conflicting disposal actions. Then it checks the whole configuration for duplicate group
 * rows and for asset-changing actions chosen while AllowAssetActions is off.
 */
using System.Text.Json.Serialization;

namespace Alrorex.Shared.Bot;

public sealed record PickupSettings
{
    public bool Enabled { get; set; }
    public bool PickupGold { get; set; } = true;
    public bool OnlyMine { get; set; } = true;
    public List<PickupRule> Rules { get; set; } = new();
    public List<PickupGroupRule> Groups { get; set; } = new();
    public bool AllowAssetActions { get; set; }
    public bool PickupFirst { get; set; } = true;
    public bool PickupEvenIfBagFull { get; set; }
    public bool StorePlusOnly { get; set; }
    public int StorePlusMin { get; set; }
    public bool KeepPlusFromSale { get; set; }
    public int KeepPlusMin { get; set; }
    public bool ProtectBlue { get; set; } = true;
    public bool OnlyPickRareOrBlue { get; set; }
    public bool PetPicksGold { get; set; } = true;
    /// <summary>Karakterin yerdeki eşyaya gideceği en uzak mesafe (birim).</summary>
    public int SearchRange { get; set; } = 50;
    /// <summary>
    /// This property is not serialized and always returns true, so this protection cannot be turned
    /// off by loaded settings.
    /// </summary>
    [JsonIgnore]
    public bool ProtectSoxAndEquipped => true;

    /// <summary>
    /// The list must not be null. It is never cleared here, so messages from earlier checks stay in
    /// it.
    /// </summary>
    public void Validate(List<string> e)
    {
        // Each threshold is checked only while its toggle is on, so StorePlusMin 25 passes if
        // StorePlusOnly is false.
        if (StorePlusOnly && (StorePlusMin < 0 || StorePlusMin > 20)) e.Add("Toplama › Ayarlar: depolama için artı eşiği 0–20 olmalı.");
        if (KeepPlusFromSale && (KeepPlusMin < 0 || KeepPlusMin > 20)) e.Add("Toplama › Ayarlar: satmama için artı eşiği 0–20 olmalı.");
        foreach (var rule in Rules)
        {
            if (rule.ItemId == 0) e.Add($"Toplama: '{rule.Name}' doğrulanmış eşya kimliği içermiyor.");
            // Each flag counts as 0 or 1 and a sum above 1 is a conflict; for example, Sell and
            // Drop both set gives 2 and an error.
            if ((rule.Sell ? 1 : 0) + (rule.Store ? 1 : 0) + (rule.GuildStore ? 1 : 0) + (rule.Drop ? 1 : 0) > 1)
                e.Add($"Toplama: '{rule.Name}' için Sat/Depola/Guilde aktar/Yere at aynı anda seçilemez.");
            // This withdraw check covers Store, Sell and Drop; GuildStore is not part of it.
            if (rule.Withdraw && (rule.Store || rule.Sell || rule.Drop))
                e.Add($"Toplama: '{rule.Name}' hem depodan alınıp hem depolanamaz/satılamaz/atılamaz (döngü olur).");
            if (rule.WithdrawAmount is < 0 or > 100000) e.Add($"Toplama: '{rule.Name}' için depodan alınacak miktar 0–100000 olmalı.");
            if (rule.StoreKeep is < 0 or > 1000000) e.Add($"Toplama: '{rule.Name}' için 'çantada kalsın' 0–1000000 olmalı.");
            if (rule.PickLimit is < 0 or > 1000000) e.Add($"Toplama: '{rule.Name}' için toplama sınırı 0–1000000 olmalı.");
            if (rule.Priority is < 0 or > 9) e.Add($"Toplama: '{rule.Name}' için öncelik 0–9 olmalı.");
        }
        foreach (var group in Groups)
        {
            var where = $"Toplama › Ez Filter › {PickupGroupNames.Label(group.Group)}";
            if (!Enum.IsDefined(typeof(PickupGroup), group.Group)) e.Add($"{where}: bilinmeyen grup.");
            // Group rows have no Drop option, so only three actions are counted here.
            if ((group.Sell ? 1 : 0) + (group.Store ? 1 : 0) + (group.GuildStore ? 1 : 0) > 1)
                e.Add($"{where}: Sat/Depola/Guild deposu aynı anda seçilemez.");
            if (!PickupGroupNames.AllowsStore(group.Group) && (group.Store || group.GuildStore))
                e.Add($"{where}: görev eşyası depolanamaz (phBot Ez Filter'da da yok).");
            // A bound of 0 means that side is open, so ordering is compared only when both bounds
            // are positive: Min 5 with Max 0 passes, but Min 8 with Max 5 fails.
            if (group.MinDegree is < 0 or > 20 || group.MaxDegree is < 0 or > 20 ||
                (group.MinDegree > 0 && group.MaxDegree > 0 && group.MinDegree > group.MaxDegree))
                e.Add($"{where}: derece aralığı 0–20 ve en az ≤ en çok olmalı.");
            if (group.MinLevel is < 0 or > 140 || group.MaxLevel is < 0 or > 140 ||
                (group.MinLevel > 0 && group.MaxLevel > 0 && group.MinLevel > group.MaxLevel))
                e.Add($"{where}: seviye aralığı 0–140 ve en az ≤ en çok olmalı.");
            if (group.StoreKeep is < 0 or > 1000000) e.Add($"{where}: 'çantada kalsın' 0–1000000 olmalı.");
            if (group.Priority is < 0 or > 9) e.Add($"{where}: öncelik 0–9 olmalı.");
        }
        // Duplicate groups produce a single message, however many rows repeat.
        if (Groups.GroupBy(g => g.Group).Any(x => x.Count() > 1))
            e.Add("Toplama › Ez Filter: aynı grup için birden çok satır var.");
        // Withdraw is not counted as an asset action in this check.
        if (!AllowAssetActions &&
            (Rules.Any(r => r.Sell || r.Store || r.GuildStore || r.Drop) ||
            Groups.Any(g => g.Sell || g.Store || g.GuildStore)))
            e.Add("Toplama: satış/depolama/guild aktarımı/yere atma seçili ama 'hesap varlığını değiştiren eylemlere izin ver' kapalı.");
    }
}
