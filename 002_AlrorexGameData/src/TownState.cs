using System.Collections.Generic;
using System.Globalization;
using Alrorex.Shared.Game;

namespace Alrorex.GameData;

/// <summary>
/// One occupied bag slot, by inventory index and item id.
/// </summary>
public sealed record TownItem(
    byte Slot,
    uint ItemId,
    int Amount,
    uint? Durability = null,
    uint? DurabilityMax = null,
    bool Worn = false,
    bool DurabilityKnown = true,
    DurabilitySource MaxSource = DurabilitySource.None,
    byte OptLevel = 0)
{
    /// <summary>
    /// <c>"cur/max"</c> when both sides are known; only the current value when the
    /// maximum is missing; <c>""</c> when no durability is known.
    /// </summary>
    public string DurabilityText =>
        Durability is uint current
            ? DurabilityKnown
                ? DurabilityMax is uint max
                    ? $"{current}/{max}{SourceSuffix(MaxSource)}"
                    : current.ToString(CultureInfo.InvariantCulture)
                : $"{current} (azami bilinmiyor)"
            : string.Empty;

    /// <summary>
    /// Tags the maximum in DurabilityText with where it came from, and is used only when the
    /// current value, DurabilityKnown and the maximum are all present. Each non-empty suffix starts
    /// with a space so it stays apart from the number. For example, 120 of 150 from Estimate
    /// reads "120/150 hesap". None, the default, and any other value add nothing, giving plain
    /// "120/150".
    /// </summary>
    private static string SourceSuffix(DurabilitySource source) => source switch
    {
        DurabilitySource.RepairRaised => " onarım",
        DurabilitySource.RepairUnchanged => " onarım, değişmedi",
        DurabilitySource.Estimate => " hesap",
        DurabilitySource.Session => " oturum, alt sınır",
        _ => string.Empty
    };
}

/// <summary>
/// Everything the Town HUD section shows: avatar position and region plus bag,
/// storage and gold.
/// </summary>
public sealed record TownState(
    float X,
    float Y,
    ushort Region,
    byte Level,
    IReadOnlyList<TownItem> Items,
    IReadOnlyCollection<uint> BoughtOnce,
    int? FreeBagSlots = null,
    IReadOnlyList<TownItem>? Storage = null,
    ulong? Gold = null,
    IReadOnlyDictionary<uint, int>? OnceProgress = null,
    int? StorageCapacity = null,
    string? GuildName = null,
    IReadOnlyDictionary<byte, int>? MagicOptions = null);

/// <summary>
/// A withdrawal from storage.
/// </summary>
/// <param name="ItemId">The withdrawn item.</param>
/// <param name="StorageSlot">The storage slot it left, when known.</param>
/// <param name="Amount">The amount withdrawn.</param>
/// <param name="Have">The owned amount before the withdrawal.</param>
/// <param name="Target">The target amount.</param>
public sealed record TownWithdraw(uint ItemId, byte? StorageSlot, int Amount, int Have, int Target);
