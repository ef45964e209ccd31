/*
 * Applies incoming storage, party, invite and pet packets to the world state, and offers locked
 * snapshots and an action log to other threads. Storage arrives as a run of bytes between a begin
 * and an end packet. Those bytes are parsed in one pass into `_storage`, and only then is
 * `StorageLoaded` set. Party packets either replace `_party` or change its members in place. Pet
 * packets keep `_pets`, `_petInventories` and `_petInventoryErrors` keyed by unique id and mark
 * the inventory rows that hold the pet. `RecordAction` and `AnnotateAction` keep a bounded list of
 * rows and bump `_revision`, so readers can poll `Revision` for changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alrorex.GameData;
using Alrorex.Protocol;
using Alrorex.Shared;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

public sealed partial class GameWorld
{
    /// <summary>
    /// Set to true only by `OnStorageEnd`. Until then `GetTownState` reports storage as null rather
    /// than an empty list.
    /// </summary>
    public bool StorageLoaded { get; private set; }

    /// <summary>Snapshot of the world for the Town tab. The position is the motion estimate at the current tick.
    /// The inventory and storage lists are copies taken under the gate, so a caller can enumerate them
    /// while the pump thread keeps changing the originals.</summary>
    public TownState? GetTownState(IReadOnlyCollection<uint> boughtOnce)
    {
        lock (_gate)
        {
            if (_player == null)
                return null;
            // `Environment.TickCount64` is in milliseconds, so the estimate is taken for this
            // moment, not for the last packet.
            var pos = _player.Motion.CurrentEstimate(Environment.TickCount64);
            // Items without a durability state are sent with no max and not worn, but with Known
            // set to true and source None.
            var inventory = _player.Inventory.Values.Select(i => DurabilityState(i, false) is not { } state
                ? new TownItem(i.Slot, i.ItemId, i.Amount, i.Durability, null, false, true, DurabilitySource.None, i.OptLevel)
                : new TownItem(i.Slot, i.ItemId, i.Amount, i.Durability, state.Max, state.Worn, state.Known, state.Source, i.OptLevel)).ToList();
            // The first 17 slots are equipment; only the rows after them count toward free space.
            int free = Math.Max(0, _player.InventoryCapacity - InventoryFirstSlot - _player.Inventory.Keys.Count(k => k >= InventoryFirstSlot));
            // Storage rows carry no durability, so those fields are null or None for every stored
            // item.
            var storage = StorageLoaded
                ? _storage.Select(kv => new TownItem(kv.Key, kv.Value.ItemId, kv.Value.Amount, null, null, false, true, DurabilitySource.None, kv.Value.OptLevel)).ToList()
                : null;
            // `boughtOnce` is copied into a new collection, so later changes to the caller's
            // collection do not reach the snapshot.
            return new TownState(pos.X, pos.Y, pos.Region, _player.Level, inventory,
                [.. boughtOnce], free, storage);
        }
    }

    /// <summary>
    /// A copy of the storage capacity, gold and items, taken under the gate.
    /// </summary>
    public (byte Capacity, ulong Gold, IReadOnlyDictionary<byte, ItemData> Items) StorageSnapshot()
    {
        // The `SortedDictionary` copy orders items by slot and is detached from `_storage`.
        lock (_gate)
            return (_storageCapacity, _storageGold, new SortedDictionary<byte, ItemData>(_storage));
    }

    /// <summary>
    /// Reads the storage gold and starts a fresh byte buffer. Any buffer left from an unfinished
    /// earlier sequence is disposed, and its bytes are dropped.
    /// </summary>
    private void OnStorageBegin(Packet p)
    {
        _storageGold = p.ReadULong();
        _storageChunks?.Dispose();
        _storageChunks = new();
    }

    private void OnStorageEnd(Action<WorldEventKind, string, uint?, object?> raise)
    {
        // An end packet with no buffer open is ignored.
        if (_storageChunks == null)
            return;
        var body = _storageChunks.ToArray();
        _storageChunks.Dispose();
        // Nulling the buffer makes a repeated end packet a no-op.
        _storageChunks = null;
        // Wraps the collected bytes in a locked `Packet` and lets `ReadItemCollection` fill
        // `_storage`. Its return value becomes the storage capacity.
        _storageCapacity = AlrorexParsers.ReadItemCollection(new Packet((ushort)0x3048, false, false, body, 0, body.Length).Lock(), _refs, _storage);
        StorageLoaded = true;
        raise(WorldEventKind.StorageLoaded, $"Depo verisi: kapasite {_storageCapacity}, {_storage.Count} eşya, altın {_storageGold:N0}", null, null);
    }

    private void OnPartyData(Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        // The leading byte is read and discarded to move the cursor forward.
        p.ReadByte();
        // A new `PartyData` replaces `_party` as a whole, so no member from the previous party
        // survives.
        var party = new PartyData { PartyId = p.ReadUInt(), LeaderId = p.ReadUInt(), Setting = p.ReadByte() };
        var n = p.ReadByte();
        for (int i = 0; i < n; i++)
            party.Members.Add(ReadPartyMember(p));
        _party = party;
        raise(WorldEventKind.PartyChanged, $"Parti verisi: {n} üye, ayar {party.Setting}", null, null);
    }

    /// <summary>
    /// The reads must follow the wire order exactly. The discarded byte, the two shorts and the
    /// later byte keep the cursor aligned for the fields after them.
    /// </summary>
    private static PartyMemberData ReadPartyMember(Packet p)
    {
        p.ReadByte();
        var m = new PartyMemberData { MemberId = p.ReadUInt(), Name = p.ReadString()!, RefId = p.ReadUInt(), Level = p.ReadByte(), HpMp = p.ReadByte(), Position = AlrorexParsers.ReadConditionalPosition(p) };
        p.ReadShort();
        p.ReadShort();
        m.Guild = p.ReadString();
        p.ReadByte();
        m.Mastery1 = p.ReadUInt();
        m.Mastery2 = p.ReadUInt();
        return m;
    }

    /// <summary>
    /// The action byte selects the update: 1 dissolves the party, 2 adds a member, 3 removes one, 6
    /// changes one field of a member, and 7 or 9 change the leader. Other values read nothing and
    /// raise no event.
    /// </summary>
    private void OnPartyUpdate(Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        byte action = p.ReadByte();
        switch (action)
        {
            case 1: _party = null; raise(WorldEventKind.PartyChanged, "Parti dağıldı", null, null); break;
            case 2:
            {
                var m = ReadPartyMember(p);
                // With no current party the member is not stored, but the join event is still
                // raised.
                _party?.Members.Add(m);
                raise(WorldEventKind.PartyChanged, "Partiye katıldı: " + m.Name, m.MemberId, null);
                break;
            }
            case 3:
                var leftId = p.ReadUInt();
                // The reason byte is optional and is read only when bytes remain.
                var reason = p.Remaining > 0 ? p.ReadByte() : (byte?)null;
                var gone = _party?.Members.FirstOrDefault(m => m.MemberId == leftId);
                if (gone != null)
                    _party!.Members.Remove(gone);
                // The departure is matched to the player by name, not by id. If the player left,
                // the whole party is cleared.
                if (_player != null && gone?.Name == _player.Name)
                    _party = null;
                NotePartyDeparture(leftId, gone?.Name, reason);
                // Reason 4 is worded as a kick. Any other reason code is appended in parentheses,
                // and the member id stands in when the name is unknown.
                raise(WorldEventKind.PartyChanged, $"Partiden {(reason == 4 ? "atıldı" : "ayrıldı")}: {gone?.Name ?? leftId.ToString()}{(reason is byte r && r != 4 ? $" (neden kodu {r})" : string.Empty)}", leftId, null);
                break;
            case 6:
            {
                var id = p.ReadUInt();
                var m = _party?.Members.FirstOrDefault(m => m.MemberId == id);
                var field = p.ReadByte();
                // The id and the field byte are read first. For an unknown member the rest of the
                // packet is left unread.
                if (m == null)
                    break;
                switch (field)
                {
                    case 1: m.Name = p.ReadString()!; m.RefId = p.ReadUInt(); break;
                    case 2: m.Level = p.ReadByte(); break;
                    case 4: m.HpMp = p.ReadByte(); break;
                    case 8: m.Mastery1 = p.ReadUInt(); m.Mastery2 = p.ReadUInt(); break;
                    // A position is followed by two shorts that are read and discarded, as in
                    // `ReadPartyMember`.
                    case 32: m.Position = AlrorexParsers.ReadConditionalPosition(p); p.ReadShort(); p.ReadShort(); break;
                    case 64: m.Guild = p.ReadString(); break;
                }
                // Raised for every field value, including values that the inner switch does not
                // handle.
                raise(WorldEventKind.PartyChanged, $"Üye güncellendi: {m.Name}", id, null);
                break;
            }
            case 7:
            case 9:
                // The new leader id is read only when a party exists.
                if (_party != null) _party.LeaderId = p.ReadUInt();
                raise(WorldEventKind.PartyChanged, "Parti lideri değişti", null, null);
                break;
        }
    }

    /// <summary>
    /// Offers the invite to the trade handler first, which returns true if it took the invite.
    /// Social invites go next. Any other type is logged, stored as `PendingInvite` with its UTC
    /// time, and announced only for party types 2 and 3 or resurrection types 4 and 8.
    /// </summary>
    private void OnInviteRequest(Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        var type = p.ReadByte();
        var inviterId = p.ReadUInt();
        if (OnTradeInvite(type, inviterId, raise))
            return;
        if (GuildEvidence.IsSocialInvite(type))
        {
            OnSocialInvite(type, inviterId, raise);
            return;
        }
        ObserveUnknownInvite(type, inviterId, p);
        // Party invites may carry a settings byte.
        byte? settings = type is 2 or 3 && p.Remaining > 0 ? p.ReadByte() : null;
        PendingInvite = new(type, inviterId, settings, DateTime.UtcNow);
        // When the inviter is not a known entity, the numeric id is shown instead of a name.
        var inviterName = _entities.TryGetValue(inviterId, out var ei) ? ei.Name : inviterId.ToString();
        if (type is 2 or 3)
        {
            Note("Davet", $"Parti daveti: {inviterName}");
            raise(WorldEventKind.PartyInvite, $"Parti daveti: {inviterName} (ayar {settings})", inviterId, PendingInvite);
        }
        else if (type is 4 or 8)
        {
            Note("Davet", $"Diriltme isteği: {inviterName}");
            raise(WorldEventKind.ResurrectionRequest, $"Diriltme isteği: {inviterName}", inviterId, PendingInvite);
        }
    }

    /// <summary>
    /// Edge-triggered: the note is written once when free space reaches zero. The flag resets when
    /// space returns, so repeated calls while full add no further notes. Here there is no clamp,
    /// and a negative count also counts as full.
    /// </summary>
    private void NoteInventoryFull()
    {
        if (_player == null) return;
        // 17 equipment slots are structural; only main container rows count as free space.
        int free = _player.InventoryCapacity - InventoryFirstSlot - _player.Inventory.Keys.Count(k => k >= InventoryFirstSlot);
        if (free <= 0 && !_inventoryFullNoted)
        {
            _inventoryFullNoted = true;
            Note("Envanter dolu", $"Envanter doldu ({_player.InventoryCapacity - InventoryFirstSlot} yer)");
        }
        else if (free > 0)
            _inventoryFullNoted = false;
    }

    /// <summary>
    /// Clearing happens under the gate so it cannot interleave with `OnInviteRequest` setting the
    /// invite.
    /// </summary>
    public void ClearInvite() { lock (_gate) PendingInvite = null; }

    private void OnCosData(Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        var uid = p.ReadUInt();
        var refId = p.ReadUInt();
        var meta = _refs.Char(refId);
        // Refs that are missing or not marked as COS end parsing here, and the pet is not
        // recorded.
        if (meta is not { IsCos: true }) return;
        var hp = p.ReadInt();
        var maxhp = p.ReadInt();
        // A max HP of 0 or 200 in the packet is replaced by the reference value. For example, a
        // packet max of 200 uses `meta.MaxHp`, while 350 is kept as sent.
        CosData pet = new() { UniqueId = uid, RefId = refId, T4 = meta.T4, Name = meta.Name, Hp = hp, MaxHp = maxhp != 0 && maxhp != 200 ? maxhp : meta.MaxHp };
        if (meta.T4 == 3)
        {
            pet.Exp = p.ReadLong();
            pet.Level = p.ReadByte();
            pet.Hgp = p.ReadUShort();
            pet.Settings = p.ReadInt();
            var name = p.ReadString()!;
            // An empty custom name keeps the reference name.
            if (name.Length > 0) pet.Name = name;
            p.ReadByte();
            pet.OwnerUid = p.ReadUInt();
        }
        else ReadCosDataTail(p, pet);
        // Freshness is checked before the overwrite, so only the first data packet for a unique id
        // writes the summon note. `PetChanged` is raised every time.
        var fresh = !_pets.ContainsKey(uid);
        _pets[uid] = pet;
        SetPetItemState(refId, 2);
        if (fresh)
            NotePetEvent(pet, "çağrıldı", $"{PetKindName(pet.T4)} {pet.Name} çağrıldı (0x30C8, HP {pet.Hp}/{pet.MaxHp})");
        // The HGP percent uses integer division. For example, a quarter of `CosData.MaxHgp` shows
        // as 25%.
        raise(WorldEventKind.PetChanged, $"Pet/binek verisi: {pet.Name} HP {pet.Hp}/{pet.MaxHp}{(pet.Hgp is { } h ? $", HGP {h * 100 / CosData.MaxHgp}%" : string.Empty)}", uid, null);
    }

    /// <summary>Sets the state byte on the inventory rows that hold the pet with the given ref id.</summary>
    private void SetPetItemState(uint petRefId, byte state)
    {
        // Matches by ref id, not unique id, so every inventory row holding that pet kind is
        // marked. The states written here are 2 when data arrives, 3 when the pet ends alive and 4
        // when it ends dead.
        if (_player == null) return;
        foreach (var it in _player.Inventory.Values.Where(i => i.PetRefId == petRefId))
            it.PetState = state;
    }

    private void OnCosUpdate(Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        var uid = p.ReadUInt();
        // Updates for a pet that was never recorded are ignored without reading further.
        if (!_pets.TryGetValue(uid, out var pet)) return;
        var type = p.ReadByte();
        switch (type)
        {
            case 1:
                _pets.Remove(uid);
                NotePetEvent(pet, "sona erdi", $"{PetKindName(pet.T4)} {pet.Name} sona erdi (0x30C9 tür 1{(pet.Dead ? ", ölü" : ": geri gönderildi ya da süresi doldu")})");
                // `Dead` must be read before this call because it picks the item state: 4 if dead,
                // 3 otherwise.
                SetPetItemState(pet.RefId, pet.Dead ? (byte)4 : (byte)3);
                raise(WorldEventKind.PetChanged, "Pet/binek sona erdi: " + pet.Name + (pet.Dead ? " (öldü)" : string.Empty), uid, "terminated");
                break;
            case 2:
                ReadCosInventoryUpdate(p, pet);
                break;
            // Types 3 and 4 apply only when `T4` is 3. For other pets they fall through unread.
            case 3 when pet.T4 == 3:
                var exp = p.ReadLong();
                var srcUid = p.ReadUInt();
                // Experience whose source uid equals the pet's own uid is not added. A null `Exp`
                // starts from zero.
                if (srcUid != uid)
                    pet.Exp = (pet.Exp ?? 0) + exp;
                break;
            case 4 when pet.T4 == 3:
                pet.Hgp = p.ReadUShort();
                raise(WorldEventKind.PetChanged, $"Pet HGP {pet.Hgp * 100 / CosData.MaxHgp}%", uid, null);
                break;
            case 5:
                pet.Name = p.ReadString()!;
                break;
        }
    }

    /// <summary>
    /// Saldırı peti dışındaki COS verisinin kalanı (0x30C8): toplama petinde (T4 4) ayarlar, ad, çanta ve sahip;
    /// kervanda (T4 2) çanta ve sahip. Diğer türlerin kalanı okunmaz. Çanta okunamazsa pet kaydı yine tutulur,
    /// hata pet ayrıntısında görünür.
    /// </summary>
    private void ReadCosDataTail(Packet p, CosData pet)
    {
        // Pets other than T4 2 and 4 leave their tail unread.
        if (pet.T4 is not (2 or 4)) return;
        try
        {
            if (pet.T4 == 4)
            {
                pet.Settings = p.ReadInt();
                var name = p.ReadString();
                if (name.Length > 0) pet.Name = name;
            }
            _petInventories[pet.UniqueId] = ReadPetInventory(p);
            // A successful read clears any earlier error for this pet.
            _petInventoryErrors.Remove(pet.UniqueId);
            // The owner uid is optional and read only when at least four bytes remain.
            if (p.Remaining >= 4) pet.OwnerUid = p.ReadUInt();
        }
        catch (Exception ex) when (ex is PacketReadException or GameParseException)
        {
            // Only these two exception types are caught. On failure the stale inventory is removed
            // and the pet record is kept.
            _petInventories.Remove(pet.UniqueId);
            _petInventoryErrors[pet.UniqueId] = "0x30C8 çantası okunamadı: " + ex.Message;
            AddWarning($"Pet/binek verisi (0x30C8) {pet.Name}: çanta okunamadı ({ex.Message}).");
        }
    }

    /// <summary>0x30C9 tür 2: petin çantası baştan gönderilir ve yeniden okunur.</summary>
    private void ReadCosInventoryUpdate(Packet p, CosData pet)
    {
        try
        {
            // The whole inventory is replaced. On success the old error is cleared, the same as in
            // `ReadCosDataTail`.
            _petInventories[pet.UniqueId] = ReadPetInventory(p);
            _petInventoryErrors.Remove(pet.UniqueId);
        }
        catch (Exception ex) when (ex is PacketReadException or GameParseException)
        {
            _petInventories.Remove(pet.UniqueId);
            _petInventoryErrors[pet.UniqueId] = "0x30C9 tür 2 çantası okunamadı: " + ex.Message;
            AddWarning($"Pet çantası güncellemesi (0x30C9 tür 2) {pet.Name}: okunamadı ({ex.Message}).");
        }
    }

    /// <summary>Returns the id the caller can name in a later annotation.</summary>
    public long RecordAction(string kind, string detail, string result, bool success, int? responseMs, string before, string after)
        => RecordAction(kind, detail, result, success, responseMs, before, after, null);

    /// <summary>
    /// The scope supplies origin, command and session. The optional trace supplies the protocol identity, error and correlation.
    /// An attack request in the trace is registered with the attack log under the same gate as the row.
    /// </summary>
    public long RecordAction(string kind, string detail, string result, bool success, int? responseMs = null,
        string? before = null, string? after = null, ActionTraceInfo? trace = null)
    {
        // The ambient scope is read before taking the gate.
        var scope = ActionScope.Current;
        lock (_gate)
        {
            // Pre-incremented under the gate, so each row gets a distinct, increasing id.
            var id = ++_actionSeq;
            var row = new ActionView(id, DateTime.UtcNow, kind, detail, result, success, responseMs, before, after)
            {
                Origin = scope?.Origin ?? "kaynak belirtilmedi", CommandId = scope?.CommandId,
                SessionNumber = scope?.SessionNumber, RequestOpcode = trace?.RequestOpcode,
                ResponseOpcode = trace?.ResponseOpcode, Correlation = trace?.Correlation ?? ActionCorrelation.Unmatched,
                ErrorCode = trace?.ErrorCode, CorrelationNote = trace?.CorrelationNote ?? string.Empty
            };
            _actions.Add(row);
            // Only the newest `MaxRecentActions` rows are kept. Once a row is dropped,
            // `AnnotateAction` can no longer find its id.
            if (_actions.Count > MaxRecentActions) _actions.RemoveAt(0);
            // The attack request is logged with the resolved skill ref and the target's label. An
            // absent skill gives null and an absent target gives an empty label.
            if (trace?.Attack is { } attack)
                _attackLog.OnRequest(row, attack, attack.SkillId is { } sid ? _refs.Skill(sid) : null,
                    attack.TargetId is { } tid ? EntityLabel(tid) : string.Empty);
            _revision++;
            return id;
        }
    }

    /// <summary>
    /// Appends a note to an existing row, capped at <see cref="MaxLateNote"/> characters; the row's other facts stay as recorded.
    /// A server action id, when given, is passed on to the attack log.
    /// </summary>
    public bool AnnotateAction(long id, string note, uint? serverActionId = null)
    {
        lock (_gate)
        {
            // The search runs from the newest row backward.
            int index = _actions.FindLastIndex(a => a.Id == id);
            if (index >= 0)
            {
                var row = _actions[index];
                // Notes are joined with " | " and then cut to `MaxLateNote`. For example, an
                // existing note "a" plus "b" becomes "a | b".
                var merged = row.LateNote.Length == 0 ? note : row.LateNote + " | " + note;
                // The row is replaced with a `with` copy, not changed in place.
                _actions[index] = row with { LateNote = merged.Length > MaxLateNote ? merged[..MaxLateNote] : merged };
            }
            // The server id is passed on even when the row is no longer in the list.
            if (serverActionId is { } serverId)
                _attackLog.OnLateStart(id, serverId);
            // The revision is bumped even when no row matched.
            _revision++;
            return index >= 0;
        }
    }
    /// <summary>
    /// Read under the gate, so a caller can compare values to tell whether anything recorded here
    /// has changed.
    /// </summary>
    public long Revision { get { lock (_gate) return _revision; } }
}
