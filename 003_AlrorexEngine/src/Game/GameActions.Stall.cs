/*
 * Handles stall edits: renaming, adding, updating and removing items on a 10-slot stall. Each
 * method first checks the latest _world.StallInfo() snapshot and returns StallNotSent, without
 * sending, when a check fails. Add, update and remove go through StallEditAsync tagged with their
 * request kind, and that wraps a StallSendAsync call. Rename calls StallSendAsync directly and
 * brackets it itself with StallRequestStarting, plus StallRequestFailed when nothing was sent.
 */
using Alrorex.GameData;
using Alrorex.Protocol;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

public sealed partial class GameActions
{
    /// <summary>
    /// A null title is treated as empty and trimmed. The title rules are checked before stall
    /// state, so a bad title is reported even when the stall is closed.
    /// </summary>
    private async Task<ActionOutcome> SetStallTitleCoreAsync(string label, string title, CancellationToken ct)
    {
        var trimmed = (title ?? string.Empty).Trim();
        var problem = global::Alrorex.Shared.Game.StallMath.TitleProblem(trimmed);
        if (problem is not null) return StallNotSent(label, $"'{trimmed}'", $"{problem}.");
        // Renaming needs an open stall; in any other state the message points the user to the
        // stall-title setting instead.
        if (_world.StallInfo().State is not Alrorex.Shared.Game.StallState.Open)
            return StallNotSent(label, $"'{trimmed}'", "tezgâh kurulu değil; başlık bir sonraki açılışta kullanılır (Tezgâh başlığı ayarı).");
        // A non-null blocker from the gate check for the Rename kind stops the send, and the extra
        // argument adds a note about why the gate is closed.
        var blocker = StallGateProblem(new[] { global::Alrorex.Shared.Game.StallRequestKind.Rename });
        if (blocker is not null)
            return StallNotSent(label, $"'{trimmed}'", blocker,
                "kapı kapalı: tezgâh istek biçimi ALROREX'da doğrulanmadı (gerçek 0x70B1/0x70BA/0x70B2 örneği yok)");
        _world.StallRequestStarting(global::Alrorex.Shared.Game.StallRequestKind.Rename, trimmed, byUser: true);
        var (sent, outcome) = await StallSendAsync(
            global::Alrorex.Shared.Game.StallRequestKind.Rename, StallRenameRequest(trimmed), $"'{trimmed}'", ct).ConfigureAwait(false);
        if (!sent) _world.StallRequestFailed(global::Alrorex.Shared.Game.StallRequestKind.Rename, $"Başlık değiştirilemedi: {outcome.Message}");
        return outcome;
    }

    /// <summary>
    /// Adding requires an open stall with fewer than 10 items. The item then passes
    /// StallItemProblem, and it takes the lowest free stall slot.
    /// </summary>
    private Task<ActionOutcome> AddStallItemCoreAsync(string label, global::Alrorex.Shared.Bot.StallCommandItem item,
        global::Alrorex.Shared.Bot.BotSettings? protection, CancellationToken ct)
    {
        var detail = ItemText(_world.Refs, item);
        var info = _world.StallInfo();
        if (info.State is not Alrorex.Shared.Game.StallState.Open)
            return Task.FromResult(StallNotSent(label, detail, "tezgâh kurulu değil (önce 'Tezgâhı aç')."));
        if (info.Items.Count >= 10)
            return Task.FromResult(StallNotSent(label, detail, "tezgâh dolu (10 yer)."));
        // These are the bag slots already on the stall. With keepRules: false they go to the final
        // check as taken, so the same bag slot cannot be listed twice.
        var occupied = info.Items.Select(i => i.SourceSlot).ToHashSet();
        var problem = StallItemProblem(item, protection, keepRules: false, occupied);
        if (problem is not null) return Task.FromResult(StallNotSent(label, detail, $"{problem}.", "Worker son denetimi"));
        // This First cannot run out: with at most 9 items, at least one of the 10 slot numbers is
        // unused. For example, items in slots 0, 1 and 3 give slot 2.
        var stallSlot = Enumerable.Range(0, 10).Select(i => (byte)i)
            .First(s => info.Items.All(e => e.Slot != s));
        // The price sent for the slot is the line total from amount and unit price, not the unit
        // price.
        var price = global::Alrorex.Shared.Game.StallMath.Total(item.Amount, item.UnitPrice)!.Value;
        return StallEditAsync(label, detail, global::Alrorex.Shared.Game.StallRequestKind.AddItem, ct,
            () => StallSendAsync(global::Alrorex.Shared.Game.StallRequestKind.AddItem,
                StallAddItemRequest(stallSlot, item.BagSlot, (ushort)item.Amount, price),
                $"{detail} → tezgâh yeri {stallSlot}, yer fiyatı {(global::Alrorex.Shared.Game.StallMath.Gold(price))}", ct));
    }

    /// <summary>
    /// Before updating, this checks that the stall entry still points at the same item in the bag
    /// and that the new amount fits what the bag slot holds.
    /// </summary>
    private Task<ActionOutcome> UpdateStallItemCoreAsync(string label, byte stallSlot, int amount,
        ulong unitPrice, CancellationToken ct)
    {
        var detail = $"tezgâh yeri {stallSlot} ×{amount} @ {(global::Alrorex.Shared.Game.StallMath.Gold(unitPrice))}";
        var snap = _world.StallInfo();
        var entry = snap.Items.FirstOrDefault(i => i.Slot == stallSlot);
        if (entry is null) return Task.FromResult(StallNotSent(label, detail, $"tezgâh yeri {stallSlot} boş (sunucu listesi)."));
        var live = _world.Read((pl, _) => pl?.Inventory.GetValueOrDefault(entry.SourceSlot));
        // If the bag slot is empty or the character is missing, live is null and the ItemId
        // comparison fails, so this also ensures live is non-null below.
        if (live?.ItemId != entry.Item.ItemId)
            return Task.FromResult(StallNotSent(label, detail, $"tezgâhtaki eşyanın çanta yeri {entry.SourceSlot} artık aynı eşyayı göstermiyor; Envanter'i yenileyin."));
        // The amount must be between 1 and the bag amount; for example, 60 against 50 in the bag
        // is refused.
        if (amount < 1 || amount > live.Amount) return Task.FromResult(StallNotSent(label, detail, $"adet {amount}: çanta yerinde {live.Amount} var."));
        var problem = global::Alrorex.Shared.Game.StallMath.LineProblem(amount, unitPrice);
        if (problem is not null) return Task.FromResult(StallNotSent(label, detail, $"{problem}."));
        var price = global::Alrorex.Shared.Game.StallMath.Total(amount, unitPrice)!.Value;
        return StallEditAsync(label, detail, global::Alrorex.Shared.Game.StallRequestKind.UpdateItem, ct,
            () => StallSendAsync(global::Alrorex.Shared.Game.StallRequestKind.UpdateItem,
                StallUpdateItemRequest(stallSlot, (ushort)amount, price), detail, ct, stallSlot));
    }

    /// <summary>
    /// Removing only checks that the server-side stall list has an entry in that slot.
    /// </summary>
    private Task<ActionOutcome> RemoveStallItemCoreAsync(string label, byte stallSlot, CancellationToken ct)
    {
        var detail = $"tezgâh yeri {stallSlot}";
        if (_world.StallInfo().Items.All(i => i.Slot != stallSlot))
            return Task.FromResult(StallNotSent(label, detail, $"tezgâh yeri {stallSlot} boş (sunucu listesi)."));
        return StallEditAsync(label, detail, global::Alrorex.Shared.Game.StallRequestKind.RemoveItem, ct,
            () => StallSendAsync(global::Alrorex.Shared.Game.StallRequestKind.RemoveItem,
                StallRemoveItemRequest(stallSlot), detail, ct));
    }
}
