/*
 * Builds guild and academy view snapshots from the shared social state, tracks guild storage
 * contents and applies guild chest moves to them, and records party-matching results as notes and
 * views. Guild storage is assembled over several packets: 0x3253 stores the gold amount and opens
 * a byte buffer, 0x3255 appends payloads to it, and 0x3254 parses the buffered bytes into
 * _guildStorage and marks storage as loaded. A 0x3254 that arrives without an open buffer is
 * ignored. The private handlers and the *Locked builders read and write shared fields without
 * locking, so callers must hold _gate. The public and test entry points take _gate themselves.
 */
using Alrorex.GameData;
using Alrorex.Protocol;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

public sealed partial class GameWorld
{
    /// <summary>
    /// Caller must hold _gate. Membership is decided in this order: a parsed guild info packet,
    /// then a recorded parse error, then a positive GuildId on the player's own entity, and
    /// otherwise no guild. The source text follows the same order.
    /// </summary>
    private GuildView GuildViewLocked()
    {
        var s = _social;
        var selfName = _player?.Name;
        var membership = s.Info != null ? GuildMembership.Own :
            s.ParseError != null ? GuildMembership.OwnSnapshotUnavailable :
            s.Self?.GuildId is > 0 ? GuildMembership.Own : GuildMembership.NoGuild;
        var source = s.Info != null ? $"0x3101 ({s.InfoUtc!.Value.ToLocalTime():HH:mm:ss})" :
            s.ParseError != null ? $"0x3101 ({s.InfoUtc?.ToLocalTime():HH:mm:ss}, ayrıştırılamadı)" :
            s.Self?.GuildId is > 0 ? $"0x30FF ({s.SelfUtc!.Value.ToLocalTime():HH:mm:ss}; üye listesi gelmedi)" :
            string.Empty;
        // A region observed later in s.Regions overrides the region carried in the member list and
        // supplies its timestamp. The self flag is an ordinal name match against the player's
        // name. When no guild info has been parsed, the member list is empty rather than null.
        var members = s.Info?.Members.Select(m =>
        {
            var region = m.Region;
            DateTime? regionUtc = null;
            if (s.Regions.TryGetValue(m.CharId, out var observed)) (region, regionUtc) = observed;
            return new GuildMemberView(m.CharId, m.Name, m.ClassCode, m.Level, m.GpDonation, m.Permission,
                m.Contribution, m.WarKills, m.WarDeaths, m.Nickname, m.ModelId, m.SiegeAuthority, region, m.Offline,
                selfName != null && string.Equals(m.Name, selfName, StringComparison.Ordinal))
            { RegionName = region == 0 ? string.Empty : _refs.ZoneName(region),
              ModelCode = _refs.Char(m.ModelId)?.Code ?? string.Empty, RegionUtc = regionUtc,
              ExtraRaw = Convert.ToHexString(m.Raw1) + " · " + Convert.ToHexString(m.Raw2) };
        }).ToList() ?? new List<GuildMemberView>();
        // Storage stays null until a full 0x3253…0x3254 sequence has completed, so "not received
        // yet" can be told apart from an empty guild storage.
        GuildStorageView? storage = null;
        if (GuildStorageLoaded)
        {
            // GuildStorageSnapshot takes _gate again while it is already held. Monitor locks are
            // reentrant, so the nested lock does not block.
            var snapshot = GuildStorageSnapshot();
            storage = new GuildStorageView(snapshot.Gold, snapshot.Capacity,
                snapshot.Items.Values.Select(GuildItemView).ToList());
        }
        // Fields from the parsed info packet take precedence over the entity fallbacks. Only
        // invites of type 5 or 6 are treated as guild invites.
        return new GuildView
        {
            Membership = membership, Source = source, GuildId = s.Info?.GuildId ?? s.Self?.GuildId ?? 0,
            Name = s.Info?.Name ?? s.Self?.GuildName ?? string.Empty,
            Level = s.Info?.Level ?? 0, GatheredSp = s.Info?.GatheredSp ?? 0,
            NoticeTitle = s.Info?.NoticeTitle ?? string.Empty, Notice = s.Info?.Notice ?? string.Empty,
            InfoUtc = s.InfoUtc, InfoCount = s.InfoCount, InfoBytes = s.InfoBytes, ParseError = s.ParseError,
            HeaderRaw = s.Info == null ? string.Empty :
                $"üye sayısından önceki bayt {s.Info.HeaderExtra:X2}, son bayt {s.Info.Trailer?.ToString("X2") ?? "yok"}",
            Members = members, EntityUtc = s.SelfUtc, UnionId = s.Self?.UnionId, Nickname = s.Self?.Nickname,
            RegionUpdates = s.RegionUpdates, UnknownUpdates = s.UnknownUpdates,
            LastUnknownUpdate = s.LastUnknownUpdate, Storage = storage,
            Invites = s.Invites.Where(i => i.Type is 5 or 6).ToList()
        };
    }

    /// <summary>
    /// Caller must hold _gate. Invites of type 9 are listed here, separately from the guild
    /// invites.
    /// </summary>
    private AcademyView AcademyViewLocked() => new()
    {
        InfoUtc = _social.AcademyUtc, InfoCount = _social.AcademyCount, InfoBytes = _social.AcademyBytes,
        InfoRawHead = _social.AcademyHead, Invites = _social.Invites.Where(i => i.Type == 9).ToList()
    };

    /// <summary>
    /// When the item has no reference data, the code and icon become empty, the name becomes the
    /// item id as a decimal string, and the level and type fields become 0.
    /// </summary>
    private static ItemView GuildItemView(ItemData i) => new(
        i.Slot, i.ItemId, i.Ref?.Code ?? string.Empty, i.Ref?.Name ?? i.ItemId.ToString(), i.Amount, i.OptLevel,
        i.Durability, i.MagicOptions.Count, string.Empty, i.Ref?.IsRare == true, i.Ref?.ReqLevel1 ?? 0,
        i.Ref?.T1 ?? 0, i.Ref?.T2 ?? 0, i.Ref?.T3 ?? 0, i.Ref?.T4 ?? 0, i.Ref?.Icon ?? string.Empty);

    /// <summary>
    /// Rewinds the packet so it can be replayed. For opcode 0x3080 it reads the type and requester
    /// id and forwards only types that IsSocialInvite accepts. Every other opcode goes to the guild
    /// handler. Raised events are discarded, and _revision is bumped in every case.
    /// </summary>
    internal void HandleSocialForTests(Packet p)
    {
        lock (_gate)
        {
            p.Seek(0);
            if (p.Opcode == 0x3080)
            {
                var type = p.ReadByte();
                var requester = p.ReadUInt();
                if (GuildEvidence.IsSocialInvite(type))
                    OnSocialInvite(type, requester, (_, _, _, _) => { });
            }
            else OnGuildFamily(p, (_, _, _, _) => { });
            _revision++;
        }
    }

    internal (GuildView Guild, AcademyView Academy) SocialViewsForTests()
    {
        lock (_gate) return (GuildViewLocked(), AcademyViewLocked());
    }
    internal void AddEntityForTests(EntityData e) { lock (_gate) _entities[e.UniqueId] = e; }
    internal (string? GuildName, string? GuildNickname) EntityGuildForTests(uint uid) { lock (_gate) return _entities.TryGetValue(uid, out var e) ? (e.GuildName, e.GuildNickname) : (null, null); }

    /// <summary>
    /// Reads the flag under _gate, so it is consistent with the storage fields written under the
    /// same lock.
    /// </summary>
    public bool GuildStorageLoaded { get { lock (_gate) return _guildStorageLoaded; } }

    /// <summary>
    /// Returns a new SortedDictionary, so callers enumerate items in slot order and the dictionary
    /// does not change when later packets add or remove slots.
    /// </summary>
    public (byte Capacity, ulong Gold, IReadOnlyDictionary<byte, ItemData> Items) GuildStorageSnapshot()
    {
        lock (_gate) return (_guildStorageCapacity, _guildStorageGold, new SortedDictionary<byte, ItemData>(_guildStorage));
    }

    internal void ResetGuildStorage()
    {
        // Disposes any partly filled chunk buffer so a half-received load cannot be completed by a
        // later 0x3254.
        lock (_gate) { _guildStorage.Clear(); _guildStorageChunks?.Dispose(); _guildStorageChunks = null; _guildStorageCapacity = 0; _guildStorageGold = 0; _guildStorageLoaded = false; }
    }

    private void OnGuildStoragePacket(Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        switch (p.Opcode)
        {
            case 0x3253: // finance amount
                // Starting a new load clears the loaded flag and discards any unfinished buffer.
                // Views therefore hide storage until this load completes.
                _guildStorageGold = p.ReadULong();
                _guildStorageChunks?.Dispose();
                _guildStorageChunks = new MemoryStream();
                _guildStorageLoaded = false;
                break;
            case 0x3255: // continuation
                // Continuation payloads are dropped when no 0x3253 has opened a buffer.
                _guildStorageChunks?.Write(p.PayloadSpan);
                break;
            case 0x3254: // logical item_collect stream
                if (_guildStorageChunks == null) break;
                var bytes = _guildStorageChunks.ToArray();
                _guildStorageChunks.Dispose();
                _guildStorageChunks = null;
                // Wraps the joined chunks as one unencrypted packet so the shared item-collection
                // parser can read it. The parser fills _guildStorage and returns the capacity.
                var collection = new Packet(0x3254, encrypted: false, massive: false, bytes, 0, bytes.Length).Lock();
                _guildStorageCapacity = AlrorexParsers.ReadItemCollection(collection, _refs, _guildStorage);
                _guildStorageLoaded = true;
                raise(WorldEventKind.Inventory,
                    $"Guild deposu verisi: kapasite {_guildStorageCapacity}, {_guildStorage.Count} eşya, altın {_guildStorageGold:N0}",
                    null, "guild");
                break;
        }
    }

    /// <summary>
    /// Requires a non-null _player, which callers check first. Types 29, 30 and 31 are moves within
    /// storage, inventory to storage, and storage to inventory.
    /// </summary>
    private void OnGuildChestOperation(byte type, Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        var inventory = _player!.Inventory;
        switch (type)
        {
            case 29:
            {
                var source = p.ReadByte();
                var target = p.ReadByte();
                var amount = p.ReadUShort();
                // When the source slot is unknown, the break skips both the change and the event.
                if (!_guildStorage.TryGetValue(source, out var item)) break;
                if (!_guildStorage.TryGetValue(target, out var occupying))
                {
                    // A partial, nonzero amount splits the stack. Moving 4 from a stack of 10 to
                    // an empty slot leaves 6 at the source and a new item of 4 at the target. An
                    // amount of 0 or the full amount moves the whole item.
                    if (item.Amount != amount && amount != 0)
                    {
                        item.Amount -= amount;
                        _guildStorage[target] = new ItemData { Slot = target, ItemId = item.ItemId, Ref = item.Ref, Amount = amount, OptLevel = item.OptLevel, Durability = item.Durability };
                    }
                    else
                    {
                        _guildStorage.Remove(source);
                        item.Slot = target;
                        _guildStorage[target] = item;
                    }
                }
                else
                {
                    // Merges only when the item ids match and the sum fits the stack limit, which
                    // counts as at least 1. For example, target 5 plus 3 with MaxStack 10 gives 8,
                    // the source drops by 3, and the source is removed at 0 or below. Otherwise
                    // the two items swap slots.
                    if (occupying.ItemId == item.ItemId && occupying.Amount + amount <= Math.Max(1, occupying.Ref?.MaxStack ?? 1))
                    {
                        occupying.Amount += amount;
                        item.Amount -= amount;
                        if (item.Amount <= 0) _guildStorage.Remove(source);
                    }
                    else { occupying.Slot = source; item.Slot = target; _guildStorage[source] = occupying; _guildStorage[target] = item; }
                }
                raise(WorldEventKind.Inventory, $"Guild deposunda taşıma {source}→{target} ({amount})", null, "guild");
                break;
            }
            case 30:
            {
                var inventorySlot = p.ReadByte();
                var storageSlot = p.ReadByte();
                // If the inventory slot is empty, storage is left unchanged, but the event is
                // still raised. An item moved in replaces whatever was in that storage slot.
                if (inventory.Remove(inventorySlot, out var item))
                {
                    item.Slot = storageSlot;
                    _guildStorage[storageSlot] = item;
                }
                raise(WorldEventKind.Inventory, $"Guild deposuna kondu: çanta yeri {inventorySlot} → guild yeri {storageSlot}", null, inventorySlot);
                break;
            }
            case 31:
            {
                var storageSlot = p.ReadByte();
                var inventorySlot = p.ReadByte();
                if (_guildStorage.Remove(storageSlot, out var item))
                {
                    // Adds to an inventory item with the same id without checking a stack limit.
                    // Otherwise the item is placed in the slot, replacing any different item
                    // there.
                    if (inventory.TryGetValue(inventorySlot, out var occupying) && occupying.ItemId == item.ItemId)
                        occupying.Amount += item.Amount;
                    else { item.Slot = inventorySlot; inventory[inventorySlot] = item; }
                }
                raise(WorldEventKind.Inventory, $"Guild deposundan alındı: guild yeri {storageSlot} → çanta yeri {inventorySlot}", null, inventorySlot);
                break;
            }
        }
    }

    internal void HandleGuildStorageForTests(Packet p)
    {
        lock (_gate)
        {
            p.Seek(0);
            if (p.Opcode is 0x3253 or 0x3254 or 0x3255)
            {
                OnGuildStoragePacket(p, (_, _, _, _) => { });
                return;
            }

            // Short-circuit order matters: the result byte is read only for 0xB034 with a player
            // present, and anything other than 1 stops processing.
            if (p.Opcode != 0xB034 || _player == null || p.ReadByte() != 1) return;
            var type = p.ReadByte();
            if (type is 29 or 30 or 31)
                OnGuildChestOperation(type, p, (_, _, _, _) => { });
        }
    }

    /// <summary>
    /// Feeds a minimal 0x3253, 0x3255, 0x3254 sequence through the main Handle dispatcher to check
    /// that it reaches the storage handler. The 0x3255 packet carries one zero byte, so the final
    /// parse reads a one-byte collection. Storage is reset before and after, so the probe leaves no
    /// storage data behind.
    /// </summary>
    internal bool GuildStorageDispatchProbe()
    {
        ResetGuildStorage();
        var first = new Packet(0x3253, encrypted: false, massive: false);
        first.WriteULong(0);
        Handle(first.Lock());
        var middle = new Packet(0x3255, encrypted: false, massive: false);
        middle.WriteByte(0);
        Handle(middle.Lock());
        Handle(new Packet(0x3254, encrypted: false, massive: false).Lock());
        var ok = GuildStorageLoaded;
        ResetGuildStorage();
        return ok;
    }

    /// <summary>
    /// The range covers 0xB069 through 0xB06D, so 0xB068 is not included.
    /// </summary>
    public static bool IsPartyExtraOpcode(ushort opcode) =>
        opcode is 0x706D or 0xB067 or (>= 0xB069 and <= 0xB06D);

    private void OnPartyExtras(Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        switch (p.Opcode)
        {
            case 0xB067: OnPartyInviteExpired(p, raise); break;
            case 0xB069: OnPartyMatchingPosted(p, false, raise); break;
            case 0xB06A: OnPartyMatchingPosted(p, true, raise); break;
            case 0xB06B: OnPartyMatchingDeleted(p, raise); break;
            case 0xB06C: OnPartyMatchingList(p, raise); break;
            case 0xB06D: OnPartyMatchingJoinResult(p, raise); break;
            case 0x706D: OnPartyMatchingJoinRequest(p, raise); break;
        }
    }

    private void OnPartyInviteExpired(Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        // Both fields are optional. The code defaults to 0, and the extra value is read only when
        // at least two bytes remain.
        var code = p.Remaining > 0 ? p.ReadByte() : (byte)0;
        var extra = p.Remaining >= 2 ? p.ReadUShort() : (ushort?)null;
        var now = DateTime.UtcNow;
        _inviteExpiredUtc = now;

        var text = $"0xB067 [{code}]" + (extra.HasValue ? $"[0x{extra.Value:X4}]" : string.Empty);

        var inv = PendingInvite;
        // Only a party invite of type 2 or 3 that is at least InviteExpiryMinAge old is cleared.
        // An expiry notice that arrives just after a fresh invite therefore leaves that invite in
        // place. The arrival time is recorded either way.
        if (inv is { Type: 2 or 3 } && now - inv.ReceivedUtc >= InviteExpiryMinAge)
        {
            PendingInvite = null;
            var name = _entities.TryGetValue(inv.PlayerUniqueId, out var e) ? e.Name : inv.PlayerUniqueId.ToString();
            raise(WorldEventKind.PartyChanged, $"Parti daveti sunucuda düştü ({text}): {name} — yanıt verilmedi", inv.PlayerUniqueId, null);
        }
        else raise(WorldEventKind.PartyChanged, text + " geldi; bekleyen eski parti daveti yok (yeni davet korunur)", null, null);
    }

    private void OnPartyMatchingPosted(Packet p, bool change, Action<WorldEventKind, string, uint?, object?> raise)
    {
        var result = p.ReadByte();
        if (result != 1)
        {
            _matchingNote = $"İlan {(change ? "güncellenmedi" : "verilmedi")}: sunucu reddetti (0x{p.Opcode:X4} [{result}]{CodeText(p)})";
            raise(WorldEventKind.PartyChanged, _matchingNote, null, null);
            return;
        }

        // The second uint is read only to advance past it.
        var id = p.ReadUInt();
        _ = p.ReadUInt();
        var min = p.ReadByte();
        var max = p.ReadByte();
        var currentMax = p.ReadByte();
        var flags = p.ReadByte();
        var title = p.ReadString();
        // An update to the same listing id keeps its original posting time. A new listing, or an
        // update for a different id, uses the current time.
        var posted = change && _matchingOwn?.Id == id ? _matchingOwn.PostedUtc : DateTime.UtcNow;
        _matchingOwn = new PartyMatchingOwnView(id, posted, min, max, currentMax, flags, title);
        _matchingNote = $"İlan {(change ? "güncellendi" : "verildi")}: #{id} '{title}' ({PartyTexts.Purpose(max)}, {currentMax}~{flags})";
        raise(WorldEventKind.PartyChanged, _matchingNote, null, null);
    }

    private void OnPartyMatchingDeleted(Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        var result = p.ReadByte();
        if (result != 1)
        {
            _matchingNote = $"İlan kaldırılamadı: sunucu reddetti (0xB06B [{result}]{CodeText(p)})";
            raise(WorldEventKind.PartyChanged, _matchingNote, null, null);
            return;
        }

        // The note includes the listing id only when an own listing was being tracked.
        _matchingNote = _matchingOwn is { } own ? $"İlan kaldırıldı: #{own.Id}" : "İlan kaldırıldı";
        _matchingOwn = null;
        raise(WorldEventKind.PartyChanged, _matchingNote, null, null);
    }

    private void OnPartyMatchingList(Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        var result = p.ReadByte();
        if (result != 1)
        {
            _matchingNote = $"İlan listesi alınamadı (0xB06C [{result}]{CodeText(p)})";
            raise(WorldEventKind.PartyChanged, _matchingNote, null, null);
            return;
        }

        // Current page comes before total page count. The entry count is a single byte, so one
        // page holds at most 255 entries.
        var current = p.ReadByte();
        var total = p.ReadByte();
        var count = p.ReadByte();
        var entries = new List<PartyMatchingEntryView>(count);
        for (int i = 0; i < count; i++)
        {
            var id = p.ReadUInt();
            var flags = p.ReadUInt();
            _ = p.ReadUInt();
            var title = p.ReadString();
            var min = p.ReadByte();
            var max = p.ReadByte();
            var currentMax = p.ReadByte();
            var level = p.ReadByte();
            var rate = p.ReadByte();
            var itemFlags = p.ReadByte();
            var leader = p.ReadString();
            entries.Add(new PartyMatchingEntryView(id, flags, title, min, max, currentMax, level, rate, itemFlags, leader));
        }

        // Each list response replaces the previous page completely rather than merging into it.
        _matchingPage = new PartyMatchingPageView(DateTime.UtcNow, total, current, entries);
        raise(WorldEventKind.PartyChanged, $"Parti eşleştirme listesi: sayfa {_matchingPage.PageText}, {entries.Count} ilan", null, null);
    }

    private void OnPartyMatchingJoinResult(Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        var result = p.ReadByte();
        if (result != 1)
            _matchingNote = $"Katılma isteği reddedildi (0xB06D [{result}]{CodeText(p)})";
        else
        {
            // A missing answer byte becomes 255, which falls through to the generic "yanıt" text.
            var answer = p.Remaining > 0 ? p.ReadByte() : (byte)255;
            _matchingNote = answer switch
            {
                1 => "Katılma: lider kabul etti",
                0 => "Katılma: lider reddetti",
                2 => "Katılma: lider yanıt vermedi",
                _ => $"Katılma: yanıt {answer}"
            };
        }

        raise(WorldEventKind.PartyChanged, _matchingNote, null, null);
    }

    private void OnPartyMatchingJoinRequest(Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        var requestId = p.ReadUInt();
        var requestType = p.ReadUInt();
        // Only the latest join request is kept. ClearMatchingRequest removes it only when the id
        // matches.
        _matchingRequest = new PartyMatchingRequestView(DateTime.UtcNow, requestId, requestType);
        Note("Davet", $"Eşleştirme katılım isteği #{requestId}");
        raise(WorldEventKind.PartyChanged, $"Parti eşleştirme katılım isteği: #{requestId} (tür {requestType})", null, _matchingRequest);
    }

    /// <summary>
    /// Consumes the bytes it reports. Two or more remaining bytes are read as a ushort in hex,
    /// exactly one as a decimal byte, and none gives an empty string. It is called after the result
    /// byte, so it shows the trailing reason code.
    /// </summary>
    private static string CodeText(Packet p) => p.Remaining >= 2
        ? $"[0x{p.ReadUShort():X4}]"
        : (p.Remaining == 1 ? $"[{p.ReadByte()}]" : string.Empty);

    private void NotePartyDeparture(uint memberId, string name, byte? reason)
    {
        // A null name falls back to the member id in decimal.
        _departures.Add(new PartyDepartureView(DateTime.UtcNow, memberId,
            name ?? memberId.ToString(), reason));
        // Keeps only the MaxDepartures most recent departures and drops the oldest first.
        if (_departures.Count > MaxDepartures) _departures.RemoveAt(0);
    }

    /// <summary>
    /// Refreshes the party observation first, then copies the party and every member into new
    /// objects, so the caller cannot change the shared party through the result.
    /// </summary>
    public PartyData? PartyCopy()
    {
        lock (_gate)
        {
            ObservePartyLocked(DateTime.UtcNow);
            if (_party == null) return null;
            var copy = new PartyData { PartyId = _party.PartyId, LeaderId = _party.LeaderId, Setting = _party.Setting };
            foreach (var m in _party.Members)
                copy.Members.Add(new PartyMemberData { MemberId = m.MemberId, Name = m.Name, RefId = m.RefId, Level = m.Level, HpMp = m.HpMp, Position = m.Position, Guild = m.Guild, Mastery1 = m.Mastery1, Mastery2 = m.Mastery2 });
            return copy;
        }
    }

    /// <summary>
    /// These properties return the stored view objects as read under the lock. They are replaced
    /// rather than edited by the handlers.
    /// </summary>
    public PartyMatchingOwnView? MatchingEntry { get { lock (_gate) return _matchingOwn; } }
    public PartyMatchingPageView? MatchingPage { get { lock (_gate) return _matchingPage; } }
    public PartyMatchingRequestView? MatchingRequest { get { lock (_gate) return _matchingRequest; } }

    public IReadOnlyList<PartyDepartureView> PartyDepartures()
    {
        // Returns a copy of the list, so callers can enumerate it while new departures are added.
        lock (_gate) return _departures.ToList();
    }

    public bool ClearInviteIf(PendingInvite expected)
    {
        lock (_gate)
        {
            // Compares by reference, so the invite is cleared only if it is the same instance the
            // caller saw. A newer invite that replaced it is kept, and the result tells the caller
            // whether anything was cleared.
            if (!ReferenceEquals(PendingInvite, expected)) return false;
            PendingInvite = null;
            _revision++;
            return true;
        }
    }

    public void ClearMatchingRequest(uint requestId)
    {
        lock (_gate)
        {
            // No change and no revision bump when no request is stored or its id differs.
            if (_matchingRequest == null || _matchingRequest.RequestId != requestId) return;
            _matchingRequest = null;
            _revision++;
        }
    }

    public void ForgetMatchingEntry(string why)
    {
        lock (_gate)
        {
            // No-op when no own listing is tracked. Otherwise the reason is recorded as the note
            // and _revision is bumped so views refresh.
            if (_matchingOwn == null) return;
            _matchingNote = "İlan kaydı silindi: " + why;
            _matchingOwn = null;
            _revision++;
        }
    }
}
