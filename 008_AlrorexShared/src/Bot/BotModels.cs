using System.Text.Json.Serialization;

namespace Alrorex.Shared.Bot;

/// <summary>
/// One row in the pickup rule list. A rule matches either by
/// <see cref="CodeName"/> (string alias) or by <see cref="ItemId"/>.
/// </summary>
public sealed record PickupRule
{
    /// <summary>
    /// The type summary says a rule matches either by this id or by CodeName.
    /// </summary>
    public uint ItemId { get; set; }
    /// <summary>String ID (`_items` alias) or bracketed localized name.</summary>
    public string CodeName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int Level { get; set; }
    /// <summary>Pick the item up.</summary>
    public bool Pickup { get; set; }
    /// <summary>Let the pet pick the item up.</summary>
    public bool Pet { get; set; }
    /// <summary>Sell the item.</summary>
    public bool Sell { get; set; }
    /// <summary>Put the item into storage.</summary>
    public bool Store { get; set; }
    /// <summary>Number of copies to keep in the bag when storing. 0 = no constraint.</summary>
    public int StoreKeep { get; set; }
    /// <summary>Put the item into guild storage.</summary>
    public bool GuildStore { get; set; }
    /// <summary>Take the item out of storage.</summary>
    public bool Withdraw { get; set; }
    /// <summary>How many copies to take out when <see cref="Withdraw"/> is on.</summary>
    public int WithdrawAmount { get; set; }
    /// <summary>Discard the item from the bag.</summary>
    public bool Drop { get; set; }
    /// <summary>Optional path to an icon file shown next to the rule.</summary>
    public string Icon { get; set; } = string.Empty;
    /// <summary>Stop picking the item up once the bag holds this many copies. 0 = no limit.</summary>
    public int PickLimit { get; set; }
    /// <summary>Pickup precedence — higher wins when multiple nearby items match.</summary>
    public int Priority { get; set; }
    /// <summary>Play a sound for the item.</summary>
    public bool Sound { get; set; }
    /// <summary>True when at least one action flag is on. Computed (not stored).</summary>
    [JsonIgnore]
    public bool AnyAction => Pickup || Pet || Sell || Store || GuildStore || Withdraw || Drop || Sound;
}

/// <summary>
/// Item group ids — one row in the Pickup Rules UI per group.
/// </summary>
public enum PickupGroup
{
    /// <summary>Equipment armor.</summary>
    Armor = 0,
    /// <summary>Equipment weapon.</summary>
    Weapon = 1,
    /// <summary>
    /// Every member has an explicit value, so each group keeps a fixed number. Reordering or
    /// renumbering changes what already stored numeric group values mean. New groups should take
    /// the next free number.
    /// </summary>
    HpPotion = 2,
    MpPotion = 3,
    VigorPotion = 4,
    UniversalPill = 5,
    PurificationPill = 6,
    Elixir = 7,
    Material = 8,
    Element = 9,
    Tablet = 10,
    Stone = 11,
    /// <summary>
    /// AllowsStore returns false only for this group. IsEquipment is true only for Armor and
    /// Weapon.
    /// </summary>
    Quest = 12,
}

/// <summary>Label strings for the UI.</summary>
public static class PickupGroupNames
{
    /// <summary>
    /// Any value without its own arm, such as an undefined number cast to PickupGroup, falls back
    /// to ToString(), so (PickupGroup)13 shows as "13" rather than throwing.
    /// </summary>
    public static string Label(PickupGroup group) => group switch
    {
        PickupGroup.Armor => "Zırh (Armor)",
        PickupGroup.Weapon => "Silahlar",
        PickupGroup.HpPotion => "HP",
        PickupGroup.MpPotion => "MP",
        PickupGroup.VigorPotion => "Vigorlar",
        PickupGroup.UniversalPill => "Universal",
        PickupGroup.PurificationPill => "Purification",
        PickupGroup.Elixir => "Elixirler",
        PickupGroup.Material => "Materyaller",
        PickupGroup.Element => "Elementler",
        PickupGroup.Tablet => "Tabletler",
        PickupGroup.Stone => "Stoneler",
        PickupGroup.Quest => "Görev",
        _ => group.ToString(),
    };

    /// <summary>Armor and Weapon are equipment groups. Everything else is consumable / resource.</summary>
    public static bool IsEquipment(PickupGroup group) => group is PickupGroup.Armor or PickupGroup.Weapon;

    /// <summary>Quest items cannot be stored.</summary>
    public static bool AllowsStore(PickupGroup group) => group != PickupGroup.Quest;
}

/// <summary>
/// Group-scoped rule. Matches every item that belongs to the same
/// <see cref="PickupGroup"/>.
/// </summary>
public sealed record PickupGroupRule
{
    public PickupGroup Group { get; set; }
    /// <summary>
    /// Group rules have no Withdraw, Drop or Sound flags, so AnyAction here checks only these five.
    /// A PickupRule whose only flag is Sound still counts as having an action.
    /// </summary>
    public bool Pickup { get; set; }
    public bool Pet { get; set; }
    public bool Sell { get; set; }
    /// <summary>
    /// Works with StoreKeep below. With StoreKeep 5 and 12 copies in the bag, 7 go to storage. With
    /// StoreKeep 0, all copies do.
    /// </summary>
    public bool Store { get; set; }
    public bool GuildStore { get; set; }
    /// <summary>Leave this many items in the bag, store the rest. 0 = no
    /// constraint.</summary>
    public int StoreKeep { get; set; }
    /// <summary>Minimum equipment degree to match.</summary>
    public int MinDegree { get; set; }
    /// <summary>Maximum equipment degree to match.</summary>
    public int MaxDegree { get; set; }
    /// <summary>Minimum requirement-level filter.</summary>
    public int MinLevel { get; set; }
    /// <summary>Maximum requirement-level filter.</summary>
    public int MaxLevel { get; set; }
    /// <summary>Pickup precedence — higher wins when multiple rules match
    /// nearby items. Same field as <see cref="PickupRule.Priority"/>.</summary>
    public int Priority { get; set; }

    /// <summary>True when at least one action flag is on.</summary>
    [JsonIgnore]
    public bool AnyAction => Pickup || Pet || Sell || Store || GuildStore;
}
