/*
 * Holds one row of item reference data as an immutable record and classifies the item through
 * computed boolean properties. Most checks read the type codes T2, T3 and T4; a few also test
 * Param values or look for substrings in Code. Tid packs the type codes into one integer, and
 * Degree groups ItemClass into tiers. Nothing is cached, so every property is re-evaluated on each
 * access.
 */
namespace Alrorex.GameData;

public sealed record RefItem(
    uint Id,
    string Code,
    string Name,
    byte Cash,
    byte Bionic,
    byte T1,
    byte T2,
    byte T3,
    byte T4,
    byte Country,
    byte Rarity,
    byte CanDrop,
    byte CanUse,
    int ReqLevelType1,
    int ReqLevel1,
    long Price,
    long SellPrice,
    int MaxStack,
    byte ReqGender,
    byte ItemClass,
    byte Quivered,
    byte TwoHanded,
    short Range,
    int Param1,
    int Param2,
    int Param3,
    int Param4,
    string Icon,
    float DurLow = 0f,
    float DurHigh = 0f,
    string Desc1 = "")
{
    /// <summary>
    /// Cash and Bionic are ORed in without a shift, while T1, T2, T3 and T4 start at bits 4, 10, 16
    /// and 24; for example, Bionic 1, T1 3, T2 1, T3 6 and T4 2 give 1|48|1024|393216|33554432 =
    /// 33948721.
    /// </summary>
    public int Tid => Cash | Bionic | T1 << 4 | T2 << 10 | T3 << 16 | T4 << 24;

    // Categories by T2
    public bool IsEquip => T2 == 1;
    public bool IsAvatar => IsEquip && T3 is 13 or 14;
    public bool IsJobEquip => T2 == 4;
    public bool IsFellowEquip => T2 == 5;
    /// <summary>
    /// Among equipment with T3 7, only the T4 values 4 and 5 are excluded.
    /// </summary>
    public bool IsJobOutfit => IsEquip && T3 == 7 && T4 is not (4 or 5);
    public bool IsStackable => T2 == 3;

    // Stackable sub-types
    public bool IsGold => IsStackable && T3 == 5 && T4 == 0;
    public bool IsTrading => IsStackable && T3 == 8;
    public bool IsSpecialtyGoodBox => IsTrading && T4 == 3;
    public bool IsQuest => IsStackable && T3 == 9;
    public bool IsAmmunition => IsStackable && T3 == 4;
    
    // Pet
    public bool IsPet => T2 == 2 && T3 == 1;
    public bool IsGrowthPet => IsPet && T4 == 1;
    public bool IsGrabPet => IsPet && T4 == 2;
    public bool IsFellowPet => IsPet && T4 == 3;
    public bool IsTransmonster => T2 == 2 && T3 == 2;
    public bool IsMagicCube => T2 == 2 && T3 == 3;

    // Potions
    public bool IsPotion => IsStackable && T3 == 1;
    public bool IsHpPotion => IsPotion && T4 == 1;
    public bool IsMpPotion => IsPotion && T4 == 2;
    public bool IsVigorPotion => IsPotion && T4 == 3;

    // Abnormal state cures
    public bool IsUniversalPill => IsStackable && T3 == 2 && T4 == 6;
    public bool IsPurificationPill => IsStackable && T3 == 2 && T4 == 1;
    public bool IsAbnormalPotion => IsStackable && T3 == 2 && T4 == 9;
    
    // Partner potions
    public bool IsCosHpPotion => IsPotion && T4 == 4 && Param2 == 0;
    public bool IsFellowHpPotion => IsPotion && T4 == 4 && Param2 != 0;
    public bool IsCosRevivalPotion => IsPotion && T4 == 6;
    public bool IsHgpPotion => IsPotion && T4 == 9 && Param1 == 10;
    
    public bool IsRepairKit => IsPotion && T4 == 10;

    // Scrolls
    public bool IsScroll => IsStackable && T3 == 3;
    /// <summary>
    /// Return and speed scrolls share T4 1 and differ only by case-insensitive substrings in Code;
    /// codes that also contain REVERSE are excluded.
    /// </summary>
    public bool IsReturnScroll => IsScroll && T4 == 1 && Code.Contains("SCROLL_RETURN", StringComparison.OrdinalIgnoreCase) && !Code.Contains("REVERSE", StringComparison.OrdinalIgnoreCase);
    public bool IsSpeedScroll => IsScroll && T4 == 1 && Code.Contains("SPEED", StringComparison.OrdinalIgnoreCase);
    public bool IsSpeedDrug => IsStackable && T3 == 13 && T4 == 1 && Code.Contains("SPEED", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Any T4 qualifies, unlike the return and speed checks.
    /// </summary>
    public bool IsResurrectionScroll => IsScroll && Code.Contains("RESURRECT", StringComparison.OrdinalIgnoreCase);

    // Equip sub-categories
    public bool IsArmor => IsEquip && T3 is >= 1 and <= 3 or >= 9 and <= 11;
    public bool IsShield => IsEquip && T3 == 4;
    public bool IsAccessory => IsEquip && T3 is 5 or 12;
    public bool IsWeapon => IsEquip && T3 == 6;
    /// <summary>
    /// Either test alone is enough: a _RARE code or a Rarity of 2 or more.
    /// </summary>
    public bool IsRare => IsEquip && (Code.Contains("_RARE", StringComparison.OrdinalIgnoreCase) || Rarity >= 2);

    // ItemClass → degree
    public int Degree => ItemClass > 0 ? (ItemClass - 1) / 3 + 1 : 0;
}
