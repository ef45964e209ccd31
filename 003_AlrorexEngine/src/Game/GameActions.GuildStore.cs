/*
 * Moves one bag item into guild storage through an NPC, sending nothing unless every local check
 * passes first. The checks run in order: the bag slot holds an item, ItemSafety raises no refusal,
 * guild storage data is loaded, and a free storage slot exists. Each failed check returns a
 * not-sent outcome. Otherwise request 0x7034 goes out and TrackAsync waits up to 5 seconds for a
 * matching reply. The bag slot is then re-read for the after-state text.
 */
using Alrorex.GameData;
using Alrorex.Protocol;
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

public sealed partial class GameActions
{
    public async Task<ActionOutcome> StoreToGuildAsync(uint npcUid, byte inventorySlot, CancellationToken ct)
    {
        var item = _world.Read((pl, _) => pl is null ? null : pl.Inventory.GetValueOrDefault(inventorySlot));
        if (item is null) return Done("Guild deposuna koy", $"yer {inventorySlot}", new ActionOutcome(false, "Çantada bu yerde eşya yok.", 0) { Trace = NotSent() });
        if (ItemSafety.Refusal(PickupAssetAction.GuildStore, inventorySlot, item) is { } guard)
            return Done("Guild deposuna koy", $"yer {inventorySlot}", new ActionOutcome(false, guard, 0) { Trace = NotSent() });
        if (!_world.GuildStorageLoaded) return Done("Guild deposuna koy", $"{item.Ref?.Name} ×{item.Amount}", new ActionOutcome(false, "Guild deposu verisi yok (depo açılmadı); istek gönderilmedi.", 0) { Trace = NotSent() });
        var (claimedMax, _, stored) = _world.GuildStorageSnapshot();
        // Picks the lowest index in 0..claimedMax-1 that has no stored entry, with 0xFF as the
        // default when none is free. For example, claimedMax 3 with keys {0,1} gives 2, and keys
        // {0,1,2} give 0xFF.
        var free = Enumerable.Range(0, claimedMax).Select(i => (byte)i).FirstOrDefault(i => !stored.ContainsKey(i), (byte)0xFF);
        // With claimedMax 0 the range is empty and free is also 0xFF, so both cases return the
        // same no-space outcome.
        if (claimedMax == 0 || free == 0xFF) return Done("Guild deposuna koy", $"{item.Ref?.Name} ×{item.Amount}", new ActionOutcome(false, $"Guild deposunda boş yer yok (kapasite {claimedMax}).", 0) { Trace = NotSent() });
        var packet = new Packet((ushort)0x7034).WriteByte(0x1E).WriteByte(inventorySlot).WriteByte(free).WriteUInt(npcUid);
        // The reply only counts for this request if its first two bytes echo the bag slot and the
        // chosen storage slot, in that order.
        var ack = InventoryRule(0x1E, r => r.ReadByte() == inventorySlot && r.ReadByte() == free, 2);
        var detail = $"{item.Ref?.Name} ×{item.Amount} (çanta {inventorySlot} → guild {free})";
        var res = await TrackAsync(packet, "Guild deposuna koy", detail, TimeSpan.FromSeconds(5), ct, ack).ConfigureAwait(false);
        // This is read after TrackAsync whatever the result, so the after-text shows the bag as it
        // is, while acceptance comes only from the reply.
        var stillInBag = _world.Read((pl, _) => pl is not null && pl.Inventory.ContainsKey(inventorySlot));
        return Done("Guild deposuna koy", detail, new ActionOutcome(res.Accepted, res.Accepted ? "Sunucu guild deposuna koymayı onayladı (0xB034 tür 0x1E)" : res.Rejected ? $"Sunucu reddetti (0xB034 hata {ErrorCode(res.Packet)})" : NoReply(res, "0xB034 gelmedi"), res.Ms,
            $"çanta yeri {inventorySlot} dolu", stillInBag ? $"çanta yeri {inventorySlot} hâlâ dolu" : $"çanta yeri {inventorySlot} boş")
        { Trace = TraceOf(0x7034, res) });
    }
}
