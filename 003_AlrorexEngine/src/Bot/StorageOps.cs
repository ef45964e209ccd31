using System.Linq;
using Alrorex.Engine.Game;
using Alrorex.GameData;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Bot;

/// <summary>
/// Bank-storage operations. The server supports storing into and taking from the
/// storage of the currently open warehouse NPC. Each operation selects and opens the
/// nearest warehouse NPC, moves the item, re-verifies by counting, and closes the
/// storage window.
/// </summary>
public static class StorageOps
{
    /// <summary>Interaction reach for a town service.</summary>
    public const double NpcRange = 40.0;

    /// <summary>Deposits <c>amount</c> of the item in bag slot <paramref name="bagSlot"/> into the
    /// nearest warehouse's storage, then closes the storage window. A partial amount is
    /// split into a free bag slot first. Re-verifies by delta.</summary>
    public static async Task<ActionOutcome> DepositAsync(GameSession s, byte bagSlot, int amount,
        CancellationToken ct, Func<CancellationToken, Task<ActionOutcome>>? walk = null)
    {
        var item = s.World.Read((p, _) => p?.Inventory.GetValueOrDefault(bagSlot));
        // Slots below 17 are not part of the bag and are refused like empty ones.
        if (item is null || bagSlot < GameWorld.InventoryFirstSlot)
            return Fail(s, "Depola", $"yer {bagSlot}", "Çantada bu yerde eşya yok.");
        // Rare items are refused before any walking or opening.
        if (item.Ref?.IsRare == true)
            return Fail(s, "Depola", item.Ref.Name, "SOX/nadir eşya depolanmaz (kapatılamaz koruma).");
        // A request of 0 becomes 1, and a request above the stack becomes the whole stack. For
        // example, 80 from a stack of 50 gives 50.
        amount = Math.Clamp(amount, 1, item.Amount);
        var name = item.Ref?.Name ?? item.ItemId.ToString();

        var (npc, blocked) = await OpenAsync(s, ct, walk).ConfigureAwait(false);
        if (npc is null)
            return Fail(s, "Depola", $"{name} ×{amount}", blocked);

        // The finally always closes the window, even on an early Fail, a thrown error or
        // cancellation. It passes CancellationToken.None so a cancelled ct cannot skip the close.
        try
        {
            // Counts are taken after the window opens and before any split, so both deltas cover
            // the whole operation.
            int bagBefore = BagCount(s, item.ItemId), storedBefore = StoredCount(s, item.ItemId);

            // Partial-stack deposit: split to a FREE bag slot first, then store exactly that stack.
            var source = bagSlot;
            // A whole-stack deposit stores the original slot directly and needs no free slot.
            if (amount < item.Amount)
            {
                var free = FreeBagSlot(s);
                if (free is null) return Fail(s, "Depola", $"{name} ×{amount}", "Çantada boş yer yok; yığın bölünemedi.");

                var split = await s.Actions.MoveItemAsync(bagSlot, free.Value, (ushort)amount, ct).ConfigureAwait(false);
                if (!split.Success) return Fail(s, "Depola", $"{name} ×{amount}", "Yığın bölünemedi: " + split.Message);
                source = free.Value;
            }

            var stored = await s.Actions.StoreItemAsync(npc.UniqueId, source, ct).ConfigureAwait(false);
            await Task.Delay(200, ct).ConfigureAwait(false);

            int bagAfter = BagCount(s, item.ItemId), storedAfter = StoredCount(s, item.ItemId);
            // Success needs both sides to move by exactly the amount. For example, depositing 20
            // from a bag total of 50 must give 50→30 in the bag and +20 in storage. The split does
            // not change the bag total, so only the store shows up here.
            bool moved = stored.Success && bagBefore - bagAfter == amount && storedAfter - storedBefore == amount;
            return Result(s, "Depola", $"{name} ×{amount}", moved,
                moved ? $"Depoya konuldu: çantada {bagBefore}→{bagAfter}, depoda {storedBefore}→{storedAfter} (yığının tamamı değil, {amount} adet)."
                      : $"Doğrulanamadı: {stored.Message}; çantada {bagBefore}→{bagAfter}, depoda {storedBefore}→{storedAfter}.",
                $"çantada {bagBefore}, depoda {storedBefore}", $"çantada {bagAfter}, depoda {storedAfter}");
        }
        finally { await s.Actions.CloseNpcAsync(npc.UniqueId, CancellationToken.None).ConfigureAwait(false); }
    }

    /// <summary>Takes the whole stack from the given storage slot of the nearest warehouse,
    /// placing it in the first free bag slot and folding it into a compatible existing bag
    /// stack if there is one. Closes the storage window afterwards.</summary>
    public static async Task<ActionOutcome> WithdrawAsync(GameSession s, byte storageSlot,
        CancellationToken ct, Func<CancellationToken, Task<ActionOutcome>>? walk = null)
    {
        var (npc, blocked) = await OpenAsync(s, ct, walk).ConfigureAwait(false);
        if (npc is null)
            return Fail(s, "Depodan al", $"depo yeri {storageSlot}", blocked);

        try
        {
            var stored = s.World.StorageSnapshot().Items.TryGetValue(storageSlot, out var si) ? si : null;
            if (stored is null) return Fail(s, "Depodan al", $"depo yeri {storageSlot}", "Depoda bu yerde eşya yok.");

            var name = stored.Ref?.Name ?? stored.ItemId.ToString();
            var amount = stored.Amount;
            var itemId = stored.ItemId;
            // The floor of 1 covers a missing Ref and a reported max stack of 0.
            var maxStack = Math.Max(1, stored.Ref?.MaxStack ?? 1);
            var free = FreeBagSlot(s);
            if (free is null) return Fail(s, "Depodan al", $"{name} ×{amount}", "Çantada boş yer yok.");

            int bagBefore = BagCount(s, itemId), storedBefore = StoredCount(s, itemId);
            var taken = await s.Actions.TakeFromStorageAsync(npc.UniqueId, storageSlot, free.Value, ct).ConfigureAwait(false);
            await Task.Delay(200, ct).ConfigureAwait(false);

            // Fold the taken stack back into a compatible existing bag stack, if any
            // (max-stack headroom permitting).
            string mergeNote = string.Empty;
            if (taken.Success)
            {
                // A candidate must be in the bag region, must not be the landing slot, must have
                // the same item id, and must still fit after the fold. With a max stack of 100 and
                // 30 taken, a stack of 70 qualifies and 71 does not. The lowest slot wins.
                var merge = s.World.Read((p, _) => p is null ? (byte?)null
                    : p.Inventory.Values
                        .Where(i => i.Slot >= GameWorld.InventoryFirstSlot && i.Slot != free.Value
                            && i.ItemId == itemId && i.Amount + amount <= maxStack)
                        .OrderBy(i => i.Slot).Select(i => (byte?)i.Slot).FirstOrDefault());
                if (merge is not null)
                {
                    var mergeBack = await s.Actions.MoveItemAsync(free.Value, merge.Value, (ushort)amount, ct).ConfigureAwait(false);
                    mergeNote = mergeBack.Success ? $"; yer {merge.Value} yığınına birleştirildi" : "; birleştirilemedi (" + mergeBack.Message + ")";
                }
            }

            int bagAfter = BagCount(s, itemId), storedAfter = StoredCount(s, itemId);
            // Merging moves items only between bag slots, so BagCount is the same whether or not
            // the fold worked. A failed merge changes the note, never the verdict.
            bool moved = taken.Success && bagAfter - bagBefore == amount && storedBefore - storedAfter == amount;
            return Result(s, "Depodan al", $"{name} ×{amount}", moved,
                moved ? $"Çantaya alındı: çantada {bagBefore}→{bagAfter}, depoda {storedBefore}→{storedAfter}{mergeNote}."
                      : $"Doğrulanamadı: {taken.Message}; çantada {bagBefore}→{bagAfter}, depoda {storedBefore}→{storedAfter}{mergeNote}.",
                $"çantada {bagBefore}, depoda {storedBefore}", $"çantada {bagAfter}, depoda {storedAfter}");
        }
        finally { await s.Actions.CloseNpcAsync(npc.UniqueId, CancellationToken.None).ConfigureAwait(false); }
    }

    /// <summary>Nearest <c>..._WAREHOUSE</c>-named NPC to the player (suffix comparison).</summary>
    private static (EntityData? Npc, double Distance) NearestWarehouse(GameSession s)
        => s.World.Read<(EntityData? Npc, double Distance)>((player, ents) =>
        {
            if (player is null) return (null, double.MaxValue);
            // The player position is estimated at the current tick, while NPCs are measured from
            // Motion.Source.
            var pos = player.Motion.CurrentEstimate(Environment.TickCount64);
            var npc = ents.Values
                .Where(e => e.Kind == EntityKind.Npc && TownScripts.MatchesSuffix(e.Code, "_WAREHOUSE"))
                .OrderBy(e => e.Motion.Source.DistanceTo(pos))
                .FirstOrDefault();
            // With no NPC the distance is MaxValue, so any range check fails.
            return (npc, npc is null ? double.MaxValue : npc.Motion.Source.DistanceTo(pos));
        });

    /// <summary>Nearest warehouse NPC in reach, approaching it first if needed (select,
    /// then open — nothing runs for an unreachable target), then opens its storage window.</summary>
    private static async Task<(EntityData? Npc, string Blocked)> OpenAsync(GameSession s,
        CancellationToken ct, Func<CancellationToken, Task<ActionOutcome>>? walk)
    {
        var (npc, distance) = NearestWarehouse(s);
        // The walk runs only when a walker is given and no warehouse is in range. The nearest NPC
        // is then picked again from the new position.
        if ((npc is null || distance > NpcRange) && walk is not null)
        {
            var walked = await walk(ct).ConfigureAwait(false);
            if (!walked.Success)
                return (null, npc is null
                    ? "Yakında depocu görünmüyor ve depocuya yürünemedi: " + walked.Message
                    : $"Depocu {npc.Name} {distance:0} birim uzakta ve önüne yürünemedi: {walked.Message}");
            (npc, distance) = NearestWarehouse(s);
        }

        // Without a walker, a missing or distant NPC ends here.
        if (npc is null) return (null, "Yakında depocu (…_WAREHOUSE) görünmüyor; depo işlemi yapılmadı.");
        if (distance > NpcRange)
            return (null, $"Depocu {npc.Name} {distance:0} birim uzakta (en çok {NpcRange:0}); ulaşılamayan hedef, işlem yapılmadı.");

        var sel = await s.Actions.SelectAsync(npc.UniqueId, ct).ConfigureAwait(false);
        if (!sel.Success) sel = await s.Actions.SelectAsync(npc.UniqueId, ct).ConfigureAwait(false); // one retry
        if (!sel.Success) return (null, "Depocu " + npc.Name + " seçilemedi: " + sel.Message);

        var open = await s.Actions.OpenStorageAsync(npc.UniqueId, ct).ConfigureAwait(false);
        if (!open.Success)
        {
            // Close whatever half-open dialog exists before reporting, so no later
            // action sees a dangling modal.
            await s.Actions.CloseNpcAsync(npc.UniqueId, CancellationToken.None).ConfigureAwait(false);
            return (null, "Depo açılamadı: " + open.Message);
        }
        // Blocked is meaningful only when Npc is null, and callers check Npc first.
        return (npc, null!);
    }

    /// <summary>First free slot in the bag region (17..capacity) of the current player
    /// mirror — re-read at each call site, never cached.</summary>
    private static byte? FreeBagSlot(GameSession s)
        => s.World.Read(static (p, _) =>
        {
            if (p is null) return (byte?)null;
            // The scan starts at 17, the first bag slot. It returns null when the bag is full or
            // there is no player.
            for (byte slot = GameWorld.InventoryFirstSlot; slot < p.InventoryCapacity; slot++)
                if (!p.Inventory.ContainsKey(slot)) return slot;
            return (byte?)null;
        });

    private static int BagCount(GameSession s, uint itemId)
        => s.World.Read((p, _) => p is null ? 0
            : p.Inventory.Values.Where(i => i.Slot >= GameWorld.InventoryFirstSlot && i.ItemId == itemId).Sum(i => i.Amount));

    private static int StoredCount(GameSession s, uint itemId)
        => s.World.StorageSnapshot().Items.Values.Where(i => i.ItemId == itemId).Sum(i => i.Amount);

    private static ActionOutcome Fail(GameSession s, string kind, string detail, string message)
        => Result(s, kind, detail, false, message,
            (string?)null, (string?)null);

    private static ActionOutcome Result(GameSession s, string kind, string detail,
        bool ok, string message, string? before, string? after)
    {
        // Every outcome, success or failure, is written to the world's action log. Fail leaves
        // before and after as null.
        s.World.RecordAction(kind, detail, message, ok, before: before, after: after);
        return new ActionOutcome(ok, message, 0, before, after);
    }
}
