/*
 * Applies world-server inventory, durability and ammunition packets to the player's in-memory item
 * maps, and raises a world event for each change. OnInventoryOperation reads a success byte and an
 * operation byte, then edits _player.Inventory and _storage in place; guild-chest codes and all
 * remaining codes go to sibling handlers. Durability values feed the shared _durability tracker,
 * keyed by DurabilityKeyOf, which records observed maxima and judges wear for the public queries.
 * A repair check is a pair of calls: BeginRepairCheck stores a snapshot in _repairCheck, and
 * CompleteRepairCheckAsync waits for updates, learns maxima and opens a late window that
 * OnDurability honours. Public members take the _gate lock around the state they touch.
 */
using Alrorex.GameData;
using Alrorex.Protocol;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

/// <summary>Thread-safe in-process model of session state decoded from the world server.</summary>
public sealed partial class GameWorld
{
    /// <summary>
    /// Each case reads its own fields in the order the packet carries them, so every read must stay
    /// in sequence or later fields are misread.
    /// </summary>
    private void OnInventoryOperation(Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        // Without a player there is no inventory to edit, so the packet is dropped unread.
        if (_player is null) return;
        var result = p.ReadByte();
        if (result != 1) return;   // failures change nothing
        var operation = p.ReadByte();
        var items = _player.Inventory;
        switch (operation)
        {
            case 0:   // a move inside the bag: split, plain move, stacking or swap
            {
                var from = p.ReadByte();
                var to = p.ReadByte();
                var amount = p.ReadUShort();
                if (!items.TryGetValue(from, out var source)) return;   // unknown source: nothing to model
                if (!items.TryGetValue(to, out var destination))
                {
                    // A split happens only for a nonzero amount that differs from the source
                    // stack. For example, moving 5 from a stack of 20 into an empty slot leaves 15
                    // in the source and creates a new 5-stack that copies the id, ref, refine
                    // level and durability. An amount of 0, or one equal to the whole stack, moves
                    // the item.
                    if (source.Amount != amount && amount != 0)
                    {
                        source.Amount -= amount;                      // a split — a second stack
                        items[to] = new ItemData { Slot = to, ItemId = source.ItemId, Ref = source.Ref, Amount = amount, OptLevel = source.OptLevel, Durability = source.Durability };
                    }
                    else
                    {
                        // The same object is re-keyed under the new slot and its Slot field is
                        // updated to match, so the key and the field stay in agreement.
                        items.Remove(from); source.Slot = to; items[to] = source;
                    }
                }
                else if (destination.ItemId == source.ItemId && destination.Amount + amount <= Math.Max(1, destination.Ref?.MaxStack ?? 1))
                {
                    // Stacking requires the same id and a total within MaxStack, with a missing or
                    // non-positive MaxStack counted as 1. For example, 40 onto 50 with MaxStack
                    // 100 gives 90, and the source loses 40.
                    destination.Amount += amount;                     // stacking
                    source.Amount -= amount;
                    // A source that is emptied by the stack is removed, so no zero-count entry is
                    // left behind.
                    if (source.Amount <= 0) items.Remove(from);
                }
                else
                {
                    (destination.Slot, source.Slot) = (from, to); items[from] = destination; items[to] = source;   // swap
                }
                // Every path that gets here raises one event aimed at the destination slot. That
                // includes the swap, where each item takes the other's slot number and dictionary
                // key.
                raise(WorldEventKind.Inventory, $"Taşıma {from}→{to} ({amount})", null, to);
                break;
            }
            case 2:   // a storage deposit
            {
                var from = p.ReadByte();
                var to = p.ReadByte();
                // The bag object itself moves into _storage under the storage slot. If the bag
                // slot was empty, only the stats and the event below still happen.
                if (items.Remove(from, out var source)) { source.Slot = to; _storage[to] = source; }
                // Records a Storage reason with the current UTC time, whether or not an item was
                // moved.
                _stats.OnReason(GoldReason.Storage, DateTime.UtcNow);
                raise(WorldEventKind.Inventory, $"Depoya kondu: çanta yeri {from} → depo yeri {to}", null, from);
                break;
            }
            case 3:   // a storage withdrawal
            {
                var from = p.ReadByte();
                var to = p.ReadByte();
                if (_storage.Remove(from, out var source))
                {
                    // When the named bag slot already holds the same id, the stored count is added
                    // to it and the storage object is discarded. No MaxStack limit is applied on
                    // this path.
                    if (items.TryGetValue(to, out var destination) && destination.ItemId == source.ItemId)
                        destination.Amount += source.Amount;                  // stacks onto the bag item the server names
                    else { source.Slot = to; items[to] = source; }
                }
                raise(WorldEventKind.Inventory, $"Depodan alındı: depo yeri {from} → çanta yeri {to}", null, to);
                break;
            }
            case 6:   // an item picked off the ground; slot 254 means gold rather than an inventory cell
            {
                var to = p.ReadByte();
                // The gold path reads a uint amount instead of an item record and leaves the bag
                // untouched.
                if (to == 254)
                {
                    var amount = p.ReadUInt();
                    _stats.OnGoldPicked(amount, DateTime.UtcNow);
                    raise(WorldEventKind.Inventory, $"Yerden altın alındı: {amount:N0}", null, (byte)254);
                    break;
                }
                var picked = AlrorexParsers.ReadItem(p, _refs, to);
                // When the slot already holds the same id, its count is overwritten with
                // picked.Amount rather than added to. Its other fields are kept.
                if (items.TryGetValue(to, out var existing) && existing.ItemId == picked.ItemId) existing.Amount = picked.Amount;
                else items[to] = picked;
                _stats.OnItemPicked(picked.Ref?.IsRare ?? false);
                NoteInventoryFull();
                raise(WorldEventKind.Inventory, $"Yerden alındı: {picked.Ref?.Name} ×{picked.Amount} → yer {to}", null, to);
                break;
            }
            case 7:   // an item dropped on the ground
            {
                var from = p.ReadByte();
                items.Remove(from);
                raise(WorldEventKind.Inventory, $"Yere atıldı: yer {from}", null, from);
                break;
            }
            case 8:   // bought from an NPC
            {
                var tab = p.ReadByte();
                var tabSlot = p.ReadByte();
                var amount = p.ReadUShort();
                var cells = p.ReadByte();
                var placed = p.ReadBytes(cells);
                // The shop is found through the player's selected target: the NPC code is null
                // when there is no target or the target id is not in _entities.
                var npc = _player.SelectedTarget is { } tid && _entities.TryGetValue(tid, out var tgt) ? tgt.Code : null;
                // Matches the shop row by both tab index and slot index. A missing NPC or shop
                // gives null, which leads to the warning below.
                var slot = npc is null ? null : _refs.ShopsByNpc.GetValueOrDefault(npc)?.FirstOrDefault(s => s.TabIndex == tab && s.SlotIndex == tabSlot);
                if (slot is not null)
                {
                    // For a stackable item with positive package data, each cell gets that data as
                    // its count, whatever the bought amount. For example, data 50 with an amount
                    // of 2 gives 50 per cell. Math.Max below keeps every count at least 1.
                    var qty = slot.Item.IsStackable && slot.Package.Data > 0 ? slot.Package.Data : amount;   // for stackables the package data is the stack size
                    // Each cell listed in placed gets its own new ItemData. Durability is set from
                    // package data only for equipment.
                    foreach (var dest in placed)
                        items[dest] = new ItemData
                        {
                            Slot = dest,
                            ItemId = slot.Item.Id,
                            Ref = slot.Item,
                            Amount = Math.Max(1, qty),
                            OptLevel = slot.Package.OptLevel,
                            Durability = slot.Item.IsEquip ? (uint?)slot.Package.Data : null,
                        };
                }
                else AddWarning($"Alım yanıtı (sekme {tab}, yer {tabSlot}) NPC mağaza verisiyle eşleştirilemedi; envanter yeni 0x3013/0xB034 ile güncellenene kadar eksik olabilir.");
                // The stats reason and the event are recorded even when the shop row could not be
                // matched.
                _stats.OnReason(GoldReason.Shop, DateTime.UtcNow);
                NoteInventoryFull();
                // The event payload is a tuple of the tab, slot, amount and placed cells, not a
                // single slot.
                raise(WorldEventKind.Inventory, $"NPC'den alındı: sekme {tab} yer {tabSlot} ×{amount} → yerler {string.Join(",", placed)}", null, (tab, tabSlot, amount, placed));
                break;
            }
            case 9:   // sold to an NPC
            {
                var slot = p.ReadByte();
                var count = p.ReadUShort();
                // These two fields are read and discarded only to keep the reader aligned.
                _ = p.ReadUInt(); _ = p.ReadByte();
                if (items.TryGetValue(slot, out var sold))
                {
                    // Selling the whole stack or more removes the entry; otherwise only the count
                    // drops.
                    if (count >= sold.Amount) items.Remove(slot);
                    else sold.Amount -= count;
                }
                _stats.OnReason(GoldReason.Sales, DateTime.UtcNow);
                raise(WorldEventKind.Inventory, $"NPC'ye satıldı: yer {slot} ×{count}", null, slot);
                break;
            }
            case 14:  // an item added by the server
            {
                var slot = p.ReadByte();
                // One byte between the slot and the item record is skipped.
                _ = p.ReadByte();
                var added = AlrorexParsers.ReadItem(p, _refs, slot);
                items[slot] = added;
                raise(WorldEventKind.Inventory, $"Sunucu ekledi: {added.Ref?.Name} → yer {slot}", null, slot);
                break;
            }
            case 15:  // an item deleted by the server
            {
                var slot = p.ReadByte();
                items.Remove(slot);
                raise(WorldEventKind.Inventory, $"Sunucu sildi: yer {slot}", null, slot);
                break;
            }
            case 28:  // an item placed by someone else; slot 254 is gold and is not modelled
            {
                // A leading uint is discarded before the slot.
                _ = p.ReadUInt();
                var slot = p.ReadByte();
                // The gold amount is still consumed, and the case ends without an event or any
                // change to the inventory.
                if (slot == 254) { _ = p.ReadUInt(); break; }
                var taken = AlrorexParsers.ReadItem(p, _refs, slot);
                items[slot] = taken;
                raise(WorldEventKind.Inventory, $"Başkası tarafından alınan eşya: {taken.Ref?.Name} → yer {slot}", null, slot);
                break;
            }
            // guild-chest operations
            case 29:
            case 30:
            case 31:
                // The packet is handed over positioned just after the operation byte, along with
                // the operation code.
                OnGuildChestOperation(operation, p, raise);
                break;
            default:
                // Every other operation code, including 1, 4 and 5, goes to the extra handler.
                OnExtraInventoryOperation(operation, p, raise);
                break;
        }
    }

    /// <summary>
    /// Stores the new durability value and raises an inventory event. Then, for weapons, shields
    /// and armour only, it either credits a late repair or updates the observed maximum.
    /// </summary>
    private void OnDurability(Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        if (_player is null) return;
        var itemSlot = p.ReadByte();
        var after = p.ReadUInt();
        if (!_player.Inventory.TryGetValue(itemSlot, out var item)) return;
        var before = item.Durability;
        item.Durability = after;
        raise(WorldEventKind.Inventory, $"Dayanıklılık: {item.Ref?.Name} (yer {itemSlot}) {before} → {after}", null, itemSlot);
        if (!HasDurability(item)) return;
        var key = DurabilityKeyOf(item);
        var check = _repairCheck;
        // Only an accepted check whose late window, measured in TickCount64 milliseconds, has not
        // yet passed can credit a repair here.
        if (check is not null && check.Accepted && Environment.TickCount64 <= check.LateUntilTick)
        {
            var expected = check.Items.FirstOrDefault(i => i.Key == key);      // a late update after an accepted repair: the grace window exists for exactly this
            // The value must rise above the snapshot's Before value. RaisedKeys.Add fails for a
            // key that was already credited, so each key is learned at most once per check.
            if (expected is not null && after > expected.Before && check.RaisedKeys.Add(key))
            {
                _durability.Learn(key, after, DurabilitySource.RepairRaised, item.Ref?.Name);
                raise(WorldEventKind.Stats, $"Onarım sonrası geç dayanıklılık güncellemesi: {item.Ref?.Name} (yer {itemSlot}) {expected.Before} → {after}; gözlenen azami {after} (onarım).", null, itemSlot);
                return;   // the late repair answer settles it
            }
        }
        // Observe returns a pair when the recorded maximum was lower than the seen value: Item1 is
        // the recorded maximum and Item2 is the value seen.
        if (_durability.Observe(key, after) is { } wrong)
            raise(WorldEventKind.Stats, $"Dayanıklılık azamisi düzeltildi: {item.Ref?.Name} kayıtlı {wrong.Item1} < görülen {wrong.Item2} (yer {itemSlot}).", null, itemSlot);
    }

    /// <summary>
    /// Sets the count of the ammunition item in slot 7. It does nothing when that slot is empty or
    /// holds a non-ammunition item, and a count of 0 removes the item.
    /// </summary>
    private void OnAmmo(Packet p)
    {
        const byte ammoSlot = 7;
        if (_player is null) return;
        var amount = p.ReadUShort();
        if (!_player.Inventory.TryGetValue(ammoSlot, out var quiver)) return;
        if (quiver.Ref is not { IsAmmunition: true }) return;
        if (amount == 0) _player.Inventory.Remove(ammoSlot);
        else quiver.Amount = amount;
    }

    /// <summary>Weapons, shields and armour — the items whose durability is tracked.</summary>
    private static bool HasDurability(ItemData item) => item.Ref is { IsWeapon: true } or { IsShield: true } or { IsArmor: true };

    /// <summary>
    /// Passes every tracked item loaded with a durability value to the tracker, so a stored maximum
    /// below a current value is corrected and reported.
    /// </summary>
    private void ObserveLoadedDurability(PlayerData player, Action<WorldEventKind, string, uint?, object?> raise)
    {
        foreach (var item in player.Inventory.Values.Where(i => i.Durability is not null && HasDurability(i)))
        {
            if (_durability.Observe(DurabilityKeyOf(item), item.Durability!.Value) is { } wrong)
                raise(WorldEventKind.Stats, $"Dayanıklılık azamisi düzeltildi: {item.Ref?.Name} kayıtlı {wrong.Item1} < görülen {wrong.Item2} (yer {item.Slot}).", null, item.Slot);
        }
    }

    /// <summary>
    /// Performs the load steps under _gate, with a raise callback that ignores every event, then
    /// bumps _revision.
    /// </summary>
    internal void LoadPlayerForTests(PlayerData player)
    {
        lock (_gate)
        {
            _player = player;
            WorldLoadedUtc = DateTime.UtcNow;
            ObserveLoadedDurability(player, (_, _, _, _) => { });
            _revision++;
        }
    }

    /// <summary>An item's own-data signature — id, variance, refine level and magic options.</summary>
    public static DurabilityKey DurabilityKeyOf(ItemData item) =>
        DurabilityKey.Of(item.ItemId, item.Variance, item.OptLevel, item.MagicOptions);

    /// <summary>
    /// The estimate comes from the item's ref, variance and magic options together with the
    /// durability option ids, and may be null.
    /// </summary>
    private uint? EstimateOf(ItemData item) =>
        Durability.EstimateMax(item.Ref, item.Variance, item.MagicOptions, _refs.DurabilityOptionIds);

    /// <summary>Attach the store that remembers durability maxima from earlier sessions.</summary>
    public void AttachDurabilityMemory(IDurabilityMemory memory)
    {
        // Attaching is done under the lock and counted as a state change through _revision.
        lock (_gate) { _durability.Attach(memory); _revision++; }
    }

    private DurabilityInfo? DurabilityState(ItemData item, bool includeBag = false)
    {
        // Slots at or above InventoryFirstSlot are bag slots, so bag items get no state by
        // default.
        if (!includeBag && item.Slot >= InventoryFirstSlot) return null;   // only worn slots unless the bag is asked for
        // An item with no durability value, or one that is not a weapon, shield or armour, yields
        // null.
        if (item.Durability is not { } now || !HasDurability(item)) return null;
        // The tracker weighs the current value against its recorded maximum and the computed
        // estimate.
        return _durability.Assess(DurabilityKeyOf(item), now, EstimateOf(item));
    }

    /// <summary>Current/maximum durability for one supported worn item; the recorded maximum
    /// takes precedence over the estimate.</summary>
    public DurabilityInfo? DurabilityOf(byte slot)
    {
        // Returns null when there is no player or the slot is empty.
        lock (_gate) return _player?.Inventory.TryGetValue(slot, out var item) == true
            ? DurabilityState(item)
            : null;
    }

    /// <summary>Every supported worn equipment row that is worn down or whose maximum is not
    /// known — the preparation picker's warning source.</summary>
    public IReadOnlyList<(byte Slot, string Name, uint Now, uint Max)> WornEquipment(bool weaponOnly)
    {
        lock (_gate)
        {
            if (_player is null) return [];
            var result = new List<(byte, string, uint, uint)>();
            // Only slots below WearCount are scanned.
            foreach (var item in _player.Inventory.Values.Where(i => i.Slot < InventoryConstants.WearCount))
            {
                // With weaponOnly set, only weapons and shields are kept.
                if (weaponOnly && item.Ref is not { IsWeapon: true } and not { IsShield: true }) continue;
                if (DurabilityState(item) is not { } durability) continue;
                // An item is listed when it is worn down or its maximum is unknown; Max falls back
                // to Now.
                if (durability.Worn || !durability.Known)
                    result.Add((item.Slot, item.Ref?.Name ?? item.ItemId.ToString(),
                        durability.Now, durability.Max ?? durability.Now));
            }
            return result;
        }
    }

    /// <summary>Snapshot before the repair question is sent — late answers may still arrive
    /// inside <see cref="RepairLateWindow"/>.</summary>
    public RepairCheck BeginRepairCheck()
    {
        lock (_gate)
        {
            // Every tracked item with a durability value, worn or in the bag, is included. Because
            // DurabilityState is called without includeBag, bag items never get the
            // worn-or-unknown flag.
            var check = new RepairCheck(_player is null ? [] : _player.Inventory.Values
                .Where(i => i.Durability is not null && HasDurability(i))
                .Select(i =>
                {
                    var key = DurabilityKeyOf(i);
                    var current = DurabilityState(i);
                    // DroppedThisSession is true when the highest value seen exceeds the current
                    // one. For example, seen 80 and now 72 gives true.
                    var floor = _durability.Seen(key);
                    var wornNow = i.Slot < InventoryConstants.WearCount;
                    return new RepairCheckItem(i.Slot, key, i.Ref?.Name ?? i.ItemId.ToString(),
                        i.Durability!.Value, EstimateOf(i),
                        wornNow,                                                  // equipped
                        current is not null && (current.Worn || !current.Known),  // worn down or maximum unknown
                        floor > i.Durability.Value);                              // dropped below the maximum seen
                })
                .ToList());
            // Replaces any earlier check; OnDurability reads this field for its late window.
            _repairCheck = check;
            return check;
        }
    }

    /// <summary>Settle, compare, and evaluate <see cref="BeginRepairCheck"/> once the question's
    /// fate is known. A declined question keeps the pre-prompt state: any delivery then is
    /// genuine new wear and must be judged normally.</summary>
    public async Task<RepairReport> CompleteRepairCheckAsync(RepairCheck check, bool accepted,
        TimeSpan settle, CancellationToken ct)
    {
        if (!accepted)
        {
            // a declined question closes the grace window
            lock (_gate) if (ReferenceEquals(_repairCheck, check)) _repairCheck = null;
            // A declined check learns nothing and returns an empty report.
            return new RepairReport([]);
        }
        // wait up to the settle time for the durability updates to arrive
        var deadline = Environment.TickCount64 + (long)settle.TotalMilliseconds;
        // Polls every 100 ms while any snapshot item still shows its Before value, until the
        // deadline. Cancellation surfaces from Task.Delay.
        while (Environment.TickCount64 < deadline && Read((player, _) => check.Items.Count(i => FindItem(player, i)?.Durability == i.Before)) > 0)
            await Task.Delay(100, ct).ConfigureAwait(false);
        // Events are collected under the lock and raised only after it is released.
        List<WorldEvent> events = [];
        RepairReport report;
        lock (_gate)
        {
            var lines = new List<RepairLine>();
            foreach (var entry in check.Items)
            {
                // FindItem follows an item that moved to another slot but kept the same key.
                var current = FindItem(_player, entry);
                if (current?.Durability is not { } after)   // moved or dropped mid-check
                {
                    lines.Add(new RepairLine(entry.Slot, entry.Name, entry.Before, entry.Before, entry.Estimate, null,
                        "eşya artık envanterde değil; öğrenilmedi"));
                    continue;
                }
                // Any rise is taken as the repaired maximum, and the key is marked as raised so a
                // later late update is not credited twice.
                if (after > entry.Before)
                {
                    // the repaired value is the observed maximum
                    _durability.Learn(entry.Key, after, DurabilitySource.RepairRaised, entry.Name);
                    check.RaisedKeys.Add(entry.Key);
                    lines.Add(new RepairLine(entry.Slot, entry.Name, entry.Before, after, entry.Estimate, DurabilitySource.RepairRaised,
                        $"gözlenen azami {after} (onarım)"));
                    continue;
                }
                // dropped while the question's answer was in flight
                if (after < entry.Before)
                {
                    // A value that fell during the wait teaches nothing.
                    lines.Add(new RepairLine(entry.Slot, entry.Name, entry.Before, after, entry.Estimate, null,
                        "onarım sırasında düştü; öğrenilmedi"));
                    continue;
                }
                // an unchanged item in the bag tells nothing about its maximum
                if (!entry.Equipped)
                {
                    lines.Add(new RepairLine(entry.Slot, entry.Name, entry.Before, after, entry.Estimate, null,
                        "çantada, değişmedi (onarım kapsamı belli değil); öğrenilmedi"));
                    continue;
                }
                // zero that did not rise is not a maximum
                if (after == 0)
                {
                    lines.Add(new RepairLine(entry.Slot, entry.Name, entry.Before, after, entry.Estimate, null,
                        "dayanıklılık 0 ve yükselmedi; öğrenilmedi"));
                    continue;
                }
                // it had dropped this session, so an unchanged value is not the maximum
                if (entry.DroppedThisSession)
                {
                    lines.Add(new RepairLine(entry.Slot, entry.Name, entry.Before, after, entry.Estimate, null,
                        "oturumda düşmüştü ama yükselmedi; azami doğrulanmadı"));
                    continue;
                }
                // An unchanged, equipped, nonzero value is learned when it fits the estimate, or
                // when the tracker reports it unchanged again. The message tells these two cases
                // apart.
                if (Durability.ConsistentWithEstimate(after, entry.Estimate) || _durability.UnchangedAgain(entry.Key, after))
                {
                    _durability.Learn(entry.Key, after, DurabilitySource.RepairUnchanged, entry.Name);
                    lines.Add(new RepairLine(entry.Slot, entry.Name, entry.Before, after, entry.Estimate, DurabilitySource.RepairUnchanged,
                        entry.Estimate is not { } est || Durability.ConsistentWithEstimate(after, est)
                            ? $"değişmedi; azami {after} (onarımda zaten tam)"
                            : $"iki başarılı onarımda da değişmedi; azami {after} (hesap yüksek)"));
                }
                else lines.Add(new RepairLine(entry.Slot, entry.Name, entry.Before, after, entry.Estimate, null,
                    "yükselmedi ve hesapla tutarsız; azami doğrulanmadı (bir sonraki başarılı onarımda da değişmezse öğrenilir)"));
            }
            // Marks the check accepted and opens the late window counted from now, not from the
            // start of the check.
            check.Accepted = true;
            check.LateUntilTick = Environment.TickCount64 + (long)RepairLateWindow.TotalMilliseconds;
            _revision++;
            report = new RepairReport(lines);
            // Only lines with a Learned source produce events.
            foreach (var line in lines.Where(l => l.Learned is not null))   // only the lines where a maximum was learned
                events.Add(new WorldEvent(WorldEventKind.Stats, "Dayanıklılık azamisi öğrenildi: " + line.Text, null, line.Slot));
        }
        // The handler is copied into a local before the null check and the calls.
        var handler = Event;
        if (handler is not null)
            foreach (var worldEvent in events) handler(worldEvent);
        return report;
    }

    /// <summary>
    /// Looks in the snapshot's slot first and requires the key to match. Failing that, it returns
    /// the first item anywhere with a durability value and the same key.
    /// </summary>
    private static ItemData? FindItem(PlayerData? player, RepairCheckItem entry)
    {
        if (player is null) return null;
        if (player.Inventory.TryGetValue(entry.Slot, out var item) && DurabilityKeyOf(item) == entry.Key) return item;
        return player.Inventory.Values.FirstOrDefault(i => i.Durability is not null && DurabilityKeyOf(i) == entry.Key);
    }
}
