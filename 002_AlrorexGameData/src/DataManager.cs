/*
 * Positional records hold game reference data: masteries, shop goods placed by tab and slot,
 * package item entries, resolved shop slots, and NPC positions within a region.
 */
using System.Text.Json;
using Alrorex.Shared;

namespace Alrorex.GameData;

public sealed record RefMastery(
    uint Id,
    int Sub,
    string Name,
    string SubName,
    string TabName,
    byte Tab,
    byte Window,
    int GroupCount,
    string Icon,
    string Description);

public sealed record RefShopGood(
    string TabCode,
    string PackageCode,
    byte Slot);

public sealed record RefPackageItem(
    string PackageCode,
    string ItemCode,
    byte OptLevel,
    long Variance,
    int Data);

/// <summary>
/// Pairs a tab and slot position with the item and the package entry that belong at that spot.
/// </summary>
public sealed record ShopSlot(
    byte TabIndex,
    string TabCode,
    byte SlotIndex,
    RefItem Item,
    RefPackageItem Package);

public sealed record NpcSpot(
    uint Id,
    string Code,
    string Name,
    ushort Region,
    float X,
    float Y);
