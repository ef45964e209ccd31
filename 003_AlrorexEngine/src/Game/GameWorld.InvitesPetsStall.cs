/*
 * Builds the party, pet, skill and stall views that the API layer reads from GameWorld, and
 * applies stall packets to the shared _stall state. Party views are built under _gate:
 * PartyExtrasLocked first ages out stale matching and outgoing-invite entries, then
 * ObservePartyLocked compares the current party against a remembered baseline to stamp join times
 * and leader changes, so detection happens whenever a reader asks. Outgoing invites are recorded
 * by NoteOutgoingInvite, resolved through the id it returns, and expired on read. Stall packets
 * are routed by opcode through OnStallPacket, and each handler that acts on our own stall calls
 * StallTouch before changing its state.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using Alrorex.GameData;
using Alrorex.Protocol;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

/// <summary>
/// The in-memory snapshot of the logged-in character's world, built by parsing the server's packets.
/// Thread-safe: the network loop writes while the API layer reads.
/// </summary>
public sealed partial class GameWorld
{
    // All reads happen under the same lock as writes — matches the rest of GameWorld, whose writers run on the
    // network thread while the web controller reads from a request thread.
    /// <summary>Caller holds <c>_gate</c>.</summary>
    private PartyExtrasView? PartyExtrasLocked()
    {
        var now = DateTime.UtcNow;
        // A matching request older than MatchingRequestLifetime is dropped here, on read, rather
        // than by a timer.
        if (_matchingRequest != null && now - _matchingRequest.Utc > MatchingRequestLifetime)
            _matchingRequest = null;                // the server's answer window
        // Runs before the view is built so that join times and any leader change reflect the party
        // as it is now.
        ObservePartyLocked(now);
        var outgoing = OutgoingInvitesLocked(now);
        // The inviter's name comes from the visible entity table; if the inviter is out of sight,
        // the numeric id is shown instead.
        var invite = PendingInvite is { } pending
            ? new PartyInviteView(pending.ReceivedUtc, pending.Type, pending.PlayerUniqueId,
                _entities.TryGetValue(pending.PlayerUniqueId, out var source) ? source.Name : pending.PlayerUniqueId.ToString(), pending.PartySetting)
            : null;
        // Returns null only when there is no party data of any kind, so callers can treat null as
        // "nothing to show".
        if (invite == null && !_inviteExpiredUtc.HasValue && _matchingOwn == null && _matchingPage == null
            && _matchingRequest == null && _matchingNote == null && _departures.Count == 0 && _party == null && outgoing.Count == 0)
            return null;
        return new PartyExtrasView
        {
            Invite = invite,
            InviteExpiredUtc = _inviteExpiredUtc,
            MatchingEntry = _matchingOwn,
            MatchingPage = _matchingPage,
            MatchingRequest = _matchingRequest,
            MatchingNote = _matchingNote,
            Departures = _departures.ToList(),
            PartyType = _party?.Setting,
            Members = _party == null ? [] : _party.Members.Select(m =>
            {
                var zone = m.Position.Region != 0 ? _refs.ZoneName(m.Position.Region) : string.Empty;
                // Kept separate from the zone name so a frontend can tell "no position" apart from
                // a real region.
                var known = m.Position.Region != 0;   // zero means the server gave no position — not town 0
                // Null for members present when the baseline was taken; only later joiners carry a
                // time.
                var joinedUtc = _observedMembers.TryGetValue(m.MemberId, out var observed) ? observed.At : null;
                return new PartyMemberInfoView(m.MemberId, zone, known, joinedUtc);
            }).ToList(),
            LeaderChange = _party == null ? null : _leaderChange,
            OutgoingInvites = outgoing
        };
    }

    /// <summary>Tracks the wire-nameless party members and leadership changes a frontend can show.</summary>
    private void ObservePartyLocked(DateTime now)
    {
        // Name lookup order: current member list, then the remembered observed names, then the id
        // as invariant-culture text.
        string NameOf(uint id) => _party!.Members.FirstOrDefault(m => m.MemberId == id)?.Name
            ?? (_observedMembers.TryGetValue(id, out var observed) ? observed.Name : id.ToString(System.Globalization.CultureInfo.InvariantCulture));

        // Leaving the party resets all tracking, so the next party starts a fresh baseline with no
        // leader change.
        if (_party == null)
        {
            _observedPartyId = null;
            _observedMembers.Clear();
            _leaderChange = null;
            return;
        }

        // A new party id takes a baseline: every current member is recorded with no join time, and
        // no leader change is reported for the switch itself.
        if (_observedPartyId != _party.PartyId)
        {
            _observedPartyId = _party.PartyId;
            _observedLeaderId = _party.LeaderId;
            _observedMembers.Clear();
            foreach (var member in _party.Members)
                _observedMembers[member.MemberId] = (member.Name, null);
            _leaderChange = null;
            return;
        }

        // Only members first seen after the baseline get a join time. The "joinedUtc" value shown
        // per member is that time, or null for original members.
        foreach (var member in _party.Members)
            if (!_observedMembers.ContainsKey(member.MemberId))
                _observedMembers[member.MemberId] = (member.Name, now);

        // Every current member was just added above, so the observed map holds more entries than
        // the party only when stale ids remain. For example, 5 observed against 4 members means
        // one departed id gets removed.
        if (_observedMembers.Count > _party.Members.Count)
            foreach (var id in _observedMembers.Keys.Where(id => _party.Members.All(m => m.MemberId != id)).ToList())
                _observedMembers.Remove(id);

        // A change is remembered as a single record and stays until the next change or until the
        // party ends.
        if (_party.LeaderId != _observedLeaderId)
        {
            _leaderChange = new PartyLeaderChangeView(now, _observedLeaderId, NameOf(_observedLeaderId),
                _party.LeaderId, NameOf(_party.LeaderId));
            _observedLeaderId = _party.LeaderId;
        }
    }

    /// <summary>
    /// Returns a monotonically increasing id that the caller later passes to
    /// NoteOutgoingInviteResult.
    /// </summary>
    internal long NoteOutgoingInvite(uint playerUniqueId, string player, byte partyType)
    {
        lock (_gate)
        {
            var invite = new OutgoingInvite { Id = ++_outgoingSeq, PlayerUniqueId = playerUniqueId, Player = player,
                PartyType = partyType, SentUtc = DateTime.UtcNow };
            _outgoingInvites.Add(invite);
            // The list is capped at MaxOutgoingInvites; the oldest entry is evicted first, pending
            // or not.
            if (_outgoingInvites.Count > MaxOutgoingInvites)
                _outgoingInvites.RemoveAt(0);
            _revision++;
            return invite.Id;
        }
    }

    internal void NoteOutgoingInviteResult(long id, PartyOutgoingInviteState state, int? errorCode)
    {
        lock (_gate)
        {
            var invite = _outgoingInvites.FirstOrDefault(i => i.Id == id);
            // Only a pending invite takes a result, so a reply that arrives after the invite
            // expired or was evicted is ignored.
            if (invite == null || invite.State != PartyOutgoingInviteState.Pending)
                return;
            invite.State = state;
            invite.ErrorCode = errorCode;
            invite.DoneUtc = DateTime.UtcNow;
            _revision++;
        }
    }

    /// <summary>Caller holds <c>_gate</c>.</summary>
    private List<PartyOutgoingInviteView> OutgoingInvitesLocked(DateTime now)
    {
        // Finished invites stay visible for OutgoingInviteShown after DoneUtc. Removal runs before
        // expiry, so an invite expired in this pass is still returned at least once.
        _outgoingInvites.RemoveAll(i => i.DoneUtc is { } done && now - done > OutgoingInviteShown);
        // A pending invite older than OutgoingInviteLifetime becomes Expired with DoneUtc set to
        // now, which then starts its display window.
        foreach (var invite in _outgoingInvites.Where(i => i.State == PartyOutgoingInviteState.Pending && now - i.SentUtc > OutgoingInviteLifetime))
        {
            invite.State = PartyOutgoingInviteState.Expired;
            invite.DoneUtc = now;
        }
        return _outgoingInvites.Select(i => new PartyOutgoingInviteView(i.PlayerUniqueId, i.Player, i.PartyType,
            i.SentUtc, i.State, i.DoneUtc, i.ErrorCode)).ToList();
    }

    public IReadOnlyList<PartyOutgoingInviteView> OutgoingInvites()
    {
        lock (_gate)
            return OutgoingInvitesLocked(DateTime.UtcNow);
    }

    /// <summary>
    /// Calling this also updates the tracked baseline, because leader changes are only detected
    /// when something observes the party.
    /// </summary>
    public PartyLeaderChangeView? LeaderChange()
    {
        lock (_gate)
        {
            ObservePartyLocked(DateTime.UtcNow);
            return _leaderChange;
        }
    }

    internal PartyExtrasView? PartyExtrasForTests() { lock (_gate) return PartyExtrasLocked(); }
    internal void NotePartyDepartureForTests(uint memberId, string name, byte? reason) { lock (_gate) NotePartyDeparture(memberId, name, reason); }

    /// <summary>Free and total pet bag slots; both unknown while the bag has not been read.</summary>
    public (int? Free, int? Capacity) PetInventorySpace(uint petUid)
    {
        lock (_gate)
            return _petInventories.TryGetValue(petUid, out var inventory) ? (inventory.Free, inventory.Capacity) : (null, null);
    }
    /// <summary>
    /// A capacity of zero ends the read: no item count follows. Items are keyed by slot, so a
    /// repeated slot keeps the last item read.
    /// </summary>
    PetInventoryData ReadPetInventory(Packet p)
    {
        var inventory = new PetInventoryData { Capacity = p.ReadByte() };
        if (inventory.Capacity == 0)
            return inventory;
        var count = p.ReadByte();
        for (var i = 0; i < count; i++)
        {
            var item = AlrorexParsers.ReadItem(p, _refs, 254);
            inventory.Items[item.Slot] = item;
        }
        return inventory;
    }

    internal void NotePetEvent(CosData pet, string kind, string text)
    {
        // A "çağrıldı" event records the summon time; a "sona erdi" event drops the pet's
        // inventory, inventory error and summon time.
        if (kind == "çağrıldı") _petSummonedUtc[pet.UniqueId] = DateTime.UtcNow;
        if (kind == "sona erdi") { _petInventories.Remove(pet.UniqueId); _petInventoryErrors.Remove(pet.UniqueId); _petSummonedUtc.Remove(pet.UniqueId); }
        _petEvents.Add(new PetEventView(DateTime.UtcNow, pet.UniqueId, pet.Name, PetKindName(pet.T4), kind, text));
        // Events are capped at MaxPetEvents, dropping the oldest first.
        if (_petEvents.Count > MaxPetEvents) _petEvents.RemoveAt(0);
    }

    internal void NotePetDespawn(uint uid)
    {
        // Only logged when the pet is known and still listed as a visible entity.
        if (_pets.TryGetValue(uid, out var pet) && _entities.ContainsKey(uid))
            NotePetEvent(pet, "görünmüyor", PetKindName(pet.T4) + " " + pet.Name + " görüş alanından çıktı (0x3016); pet kaydı sürüyor");
    }
    internal static string PetKindName(byte t4) => t4 switch { 1 => "Binek", 2 => "Kervan", 3 => "Saldırı peti", 4 => "Toplama peti", 9 => "Fellow", _ => "COS" };
    // One row per owned pet.
    internal IReadOnlyList<PetStatusView> BuildPetDetails()
    {
        if (_pets.Count == 0) return [];
        var details = new List<PetStatusView>(_pets.Count);
        // Sorted by PetOrder kind rank, then by UniqueId, so the row order stays stable between
        // calls.
        foreach (var pet in _pets.Values.OrderBy(c => PetOrder(c.T4)).ThenBy(c => c.UniqueId))
        {
            // A pet whose bag has not been read gets null capacity and count and an empty item
            // list.
            _petInventories.TryGetValue(pet.UniqueId, out var inventory);
            _petInventoryErrors.TryGetValue(pet.UniqueId, out var inventoryError);
            var items = inventory?.Items.Values.Select(i => new PetInventoryItemView(i.Slot, i.ItemId, i.Ref?.Name ?? i.ItemId.ToString(),
                i.Amount, i.Ref?.Icon ?? string.Empty, i.OptLevel)).ToList() ?? [];
            // Hgp is scaled to a percentage with integer division. For example, Hgp 5000 gives 50,
            // rounded down.
            details.Add(new PetStatusView(pet.UniqueId, pet.RefId, pet.T4, PetKindName(pet.T4), pet.Name, pet.Level,
                pet.Hp, pet.MaxHp, pet.Hgp.HasValue ? pet.Hgp.Value * 100 / CosData.MaxHgp : null, pet.Dead,
                _entities.ContainsKey(pet.UniqueId), BadEffectNames.Describe(pet.BadEffects), pet.OwnerUid,
                inventory?.Capacity, inventory?.Items.Count, inventoryError, items, pet.Exp,
                _petSummonedUtc.TryGetValue(pet.UniqueId, out var summoned) ? summoned : null));
        }
        return details;
    }

    /// <summary>Recent pet events, oldest first.</summary>
    internal IReadOnlyList<PetEventView> PetEventsSnapshot() => [.. _petEvents];

    /// <summary>
    /// Ranks kind 3 first, then 4, 1, 2 and 9; any other kind sorts last.
    /// </summary>
    static int PetOrder(byte t4) => t4 switch { 3 => 0, 4 => 1, 1 => 2, 2 => 3, 9 => 4, _ => 5 };
    /// <summary>
    /// A missing player or a Jid of zero both give null.
    /// </summary>
    internal static uint? PickupPlayerJid(PlayerData? player) => player is { Jid: > 0 } p ? p.Jid : null;

    /// <summary>
    /// Keeps the input order and returns at most PickupGroundMax item entities; other entity kinds
    /// are skipped.
    /// </summary>
    internal static IReadOnlyList<GroundItemView> PickupGroundOf(IEnumerable<(EntityData E, GamePosition P)> sorted) =>
        sorted.Where(x => x.E.Kind == EntityKind.Item).Take(PickupGroundMax)
            .Select(x => new GroundItemView(x.E.UniqueId, x.E.RefId, x.P.X, x.P.Y, x.E.OwnerJid, x.E.Rarity)).ToList();

    public SkillCharacterState? SkillState()
    {
        lock (_gate)
        {
            if (_player is not { } player)
                return null;
            // When a mastery id appears more than once, the first level listed wins.
            return new SkillCharacterState(SkillCharacterState.RaceOf(player.ModelRef?.Country, player.ModelRef?.Code),
                player.Level, player.SkillPoints, player.Str, player.Int, player.StatsKnown,
                player.Masteries.GroupBy(m => m.Item1).ToDictionary(g => g.Key, g => g.First().Item2),
                SkillCharacterState.GroupLevels(player.Skills.Select(s => s.Id), _refs));
        }
    }

    /// <summary>
    /// Returns false for any opcode it does not handle.
    /// </summary>
    private bool OnStallPacket(Packet p, Action<WorldEventKind, string, uint?, object?> raise)
    {
        switch (p.Opcode)
        {
            case 0x30B8: OnStallEntityCreate(p); return true;
            case 0x30B9: OnStallEntityDestroy(p); return true;
            case 0x30BB: OnStallEntityName(p); return true;
            case 0xB0B1: OnStallCreateReply(p); return true;
            case 0xB0B2: OnStallDestroyReply(p); return true;
            case 0xB0BA: OnStallUpdateReply(p, raise); return true;
            case 0x30B7: OnStallEntityAction(p, raise); return true;
            default: return false;
        }
    }

    private bool OnStallOperation(byte type, Packet p, Action<WorldEventKind, string, uint?, object?> raise) => false;

    /// <summary>
    /// False while no player is loaded.
    /// </summary>
    private bool IsMe(uint uid) => _player is { } player && player.UniqueId == uid;

    /// <summary>
    /// Marks the stall active, increments Version and stamps StateUtc; LastPacket carries a
    /// local-time clock string.
    /// </summary>
    private void StallTouch(string packet)
    {
        _stall.Active = true;
        _stall.Version++;
        _stall.StateUtc = DateTime.UtcNow;
        _stall.LastPacket = $"{packet} {DateTime.Now:HH:mm:ss}";
    }

    private void StallClosed(string reason, ushort? code)
    {
        _stall.State = StallState.Closed;
        _stall.Selling = false;
        // Whether the close counts as user-initiated comes from the pending request flag, which is
        // then cleared so it cannot carry over to a later close.
        _stall.ClosedByUser = _stall.CloseRequestedByUser;
        _stall.CloseRequestedByUser = false;
        _stall.ClosedUtc = DateTime.UtcNow;
        _stall.CloseReason = _stall.ClosedByUser ? "kullanıcı kapattı (" + reason + ")" : reason;
        _stall.Items.Clear();
        _stall.Visitors.Clear();
        _stall.PauseRequestedByUser = false;
        _stall.PausedByUser = false;
        _stall.LastEvent = "Tezgâh kapandı: " + _stall.CloseReason;
    }

    private void OnStallEntityCreate(Packet p)
    {
        var uid = p.ReadUInt();
        var title = p.ReadString();
        p.ReadUInt();
        // Packets about our own id update _stall; for other players only the title on their entity
        // record changes, and unknown or non-player ids are ignored.
        if (IsMe(uid))
        {
            StallTouch("0x30B8 kendi kimliğimiz (biçim ALROREX kayıtlarıyla doğrulandı; kendi tezgâhımız için gönderildiği doğrulanmadı)");
            _stall.Title = title;
            _stall.PendingTitle = null;
            // OpenedUtc is set only on the transition to Open, so a repeated broadcast of the same
            // stall keeps the original open time.
            if (_stall.State != StallState.Open)
            {
                _stall.State = StallState.Open;
                _stall.OpenedUtc = DateTime.UtcNow;
                _stall.ClosedByUser = false;
            }
            _stall.LastEvent = "Sunucu tezgâhımızı yayımladı: '" + title + "' (0x30B8)";
            return;
        }
        if (_entities.TryGetValue(uid, out var entity) && entity.Kind == EntityKind.Player)
            entity.StallTitle = title;
    }

    private void OnStallEntityDestroy(Packet p)
    {
        var uid = p.ReadUInt();
        var code = p.ReadUShort();
        if (IsMe(uid))
        {
            StallTouch("0x30B9 kendi kimliğimiz (biçim ALROREX kayıtlarıyla doğrulandı; kendi tezgâhımız için gönderildiği doğrulanmadı)");
            StallClosed(StallEvidence.CodeText(code), code);
            return;
        }
        if (_entities.TryGetValue(uid, out var entity) && entity.Kind == EntityKind.Player)
            entity.StallTitle = null;
    }

    private void OnStallEntityName(Packet p)
    {
        var uid = p.ReadUInt();
        var title = p.ReadString();
        if (IsMe(uid))
        {
            StallTouch("0x30BB kendi kimliğimiz (biçim ALROREX kayıtlarıyla doğrulandı; kendi tezgâhımız için gönderildiği doğrulanmadı)");
            _stall.Title = title;
            _stall.PendingTitle = null;
            _stall.LastEvent = "Tezgâh başlığı: '" + title + "' (0x30BB)";
            return;
        }
        if (_entities.TryGetValue(uid, out var entity) && entity.Kind == EntityKind.Player)
            entity.StallTitle = title;
    }

    private void OnStallCreateReply(Packet p)
    {
        if (_player == null)
            return;
        var result = p.ReadByte();
        // A code is read only on failure and only if two bytes remain. For example, result 2 with
        // one byte left gives null, shown as "kod yok".
        ushort? code = result == 1 || p.Remaining < 2 ? null : p.ReadUShort();
        StallTouch("0xB0B1 (SilkroadDoc biçimi, ALROREX'da doğrulanmadı)");
        // Success resets items, visitors and sold-out time and takes the pending title if one was
        // set, else keeps the current title.
        if (result == 1)
        {
            _stall.State = StallState.Open;
            _stall.Selling = false;
            _stall.Title = _stall.PendingTitle ?? _stall.Title;
            _stall.PendingTitle = null;
            _stall.Items.Clear();
            _stall.Visitors.Clear();
            _stall.OpenedUtc = DateTime.UtcNow;
            _stall.ClosedByUser = false;
            _stall.SoldOutUtc = null;
            _stall.LastEvent = "Tezgâh kuruldu (0xB0B1): '" + _stall.Title + "' — düzenleme kipinde, satışa açık değil";
            return;
        }
        // On failure the pending title is dropped, so a later retry must set it again.
        _stall.State = StallState.Failed;
        _stall.PendingTitle = null;
        _stall.LastEvent = $"Tezgâh kurulamadı (0xB0B1 sonuç {result}): {(code is { } c ? StallEvidence.CodeText(c) : "kod yok")}";
    }

    private void OnStallDestroyReply(Packet p)
    {
        if (_player == null)
            return;
        var result = p.ReadByte();
        ushort? code = result == 1 || p.Remaining < 2 ? null : p.ReadUShort();
        StallTouch("0xB0B2 (SilkroadDoc biçimi, ALROREX'da doğrulanmadı)");
        if (result == 1)
        {
            StallClosed("sunucu kapatmayı onayladı (0xB0B2)", null);
            return;
        }
        // A refused close clears the user-request flag and returns a Closing stall to Open; other
        // states are left unchanged.
        _stall.CloseRequestedByUser = false;
        if (_stall.State == StallState.Closing)
            _stall.State = StallState.Open;
        _stall.LastEvent = $"Tezgâh kapatılamadı (0xB0B2 sonuç {result}): {(code is { } c ? StallEvidence.CodeText(c) : "kod yok")}";
    }
}
