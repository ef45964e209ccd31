namespace Alrorex.GameData;

/// <summary>
/// The own-bag occupancy the pickup rules read: slots from
/// <see cref="FirstBagSlot"/> on are the bag, <see cref="Free"/> is the number of
/// free bag slots, <see cref="Counts"/> the carried amount per item id and
/// <see cref="OpenStacks"/> the item ids carried with spare stack room.
/// </summary>
public sealed record PickupBag(int Capacity, int Free, IReadOnlyDictionary<uint, int> Counts,
    IReadOnlySet<uint> OpenStacks)
{
    /// <summary>The first bag slot.</summary>
    public const int FirstBagSlot = 17;

    /// <summary>An empty bag of unknown capacity.</summary>
    public static PickupBag Unknown { get; } = new(0, 0, new Dictionary<uint, int>(), new HashSet<uint>());

    /// <summary>
    /// <paramref name="items"/> = the own inventory's non-empty slots
    /// (slot, refId, amount).
    /// <paramref name="refOf"/> resolves item reference lines by item id.
    /// </summary>
    public static PickupBag From(
        int capacity,
        IEnumerable<(byte Slot, uint RefId, int Amount)> items,
        Func<uint, RefItem?> refOf)
    {
        var counts = new Dictionary<uint, int>();
        var open = new HashSet<uint>();
        int used = 0;
        foreach ((byte slot, uint itemId, int amount) in items)
        {
            // Slots below FirstBagSlot are outside the bag, so they add to neither counts nor used
            // slots.
            if (slot < FirstBagSlot)
                continue;
            used++;
            // Stacks of the same item id are summed, and a negative amount counts as zero.
            counts[itemId] = (counts.TryGetValue(itemId, out var c) ? c : 0) + Math.Max(0, amount);
            RefItem? refItem = refOf(itemId);
            // A MaxStack below 1 is treated as 1, so a stack of one item then never counts as
            // open.
            if (refItem is { IsStackable: true } && amount < Math.Max(1, refItem.MaxStack))
                open.Add(itemId);
        }
        // Free is capacity minus the slots before the bag minus the used bag slots, floored at 0;
        // for example, capacity 45 with 10 used gives 18.
        return new PickupBag(capacity, Math.Max(0, capacity - FirstBagSlot - used), counts, open);
    }

    /// <summary>Own carried count of one item id (0 ⇒ not carried).</summary>
    public int CountOf(uint itemId) => Counts.TryGetValue(itemId, out var count) ? count : 0;

    /// <summary>False on the Unknown bag — Free/OpenStacks are then meaningless.</summary>
    public bool CapacityKnown => Capacity > FirstBagSlot;
}
