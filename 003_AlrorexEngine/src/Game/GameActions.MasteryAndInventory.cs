using System.Diagnostics.CodeAnalysis;
using Alrorex.GameData;
using Alrorex.Protocol;

namespace Alrorex.Engine.Game;

/// <summary>
/// The confirmed action set. Every action checks the loaded character state first, builds its
/// request packet and reports exactly what happened: whether the packet was sent and what the
/// server answered. Where an honest send isn't possible it says so instead of inventing one.
/// </summary>
public sealed partial class GameActions
{
    // ── Level mastery ──
    // The packet: u32 masteryId, u8 1. The reply 0xB0A2: u8 success (1 = OK; else u16 error),
    // optionally followed by u32 masteryId.
    /// <summary>
    /// "Level a mastery": the mastery must exist on the loaded character, the level the menu showed
    /// (<paramref name="expectedLevel"/>, optional so older callers keep working) must equal the live
    /// one, and the local SP guard (<see cref="SkillTreeRules.CheckMastery"/>) must allow it; only then
    /// is the mastery packet sent. A second request while the first still waits is refused.
    /// </summary>
    public async Task<ActionOutcome> LevelMasteryAsync(uint masteryId, CancellationToken ct,
        byte? expectedLevel = null)
    {
        string name = _world.Refs.MasteryName(masteryId);
        // FirstOrDefault yields a zero id when nothing matches, so a zero id counts as absent. A
        // masteryId of 0 is therefore always reported as missing and never sent.
        byte? seviye = _world.Read((pl, _) =>
            pl?.Masteries.FirstOrDefault(mastery => mastery.Item1 == masteryId) is { } found && found.Item1 != 0
                ? found.Item2
                : (byte?)null);
        if (seviye is null)
            return Done("Uzmanlık", name, new ActionOutcome(false, $"Karakterde {masteryId} kimlikli uzmanlık yok; istek gönderilmedi.", 0) { Trace = NotSent() });
        // The level comparison runs only when the caller passes expectedLevel. With null, any live
        // level passes on to the SP guard.
        if (expectedLevel is { } shown && shown != seviye)
            return Done("Uzmanlık", name, new ActionOutcome(false, $"Ekrandaki seviye ({shown}) canlı seviyeyle ({seviye}) aynı değil: önceki istek uygulanmış ya da ekran eski olabilir; gönderilmedi (SP harcanmadı).", 0) { Trace = NotSent() });
        SkillCharacterState? state = _world.SkillState();
        SpendDecision? decision = state is null ? null
            : SkillTreeRules.CheckMastery(masteryId, state, _world.Refs.MasterySp, name).Decision;
        // With no loaded skill state there is no decision, and that blocks the send just like a
        // refusal from CheckMastery.
        if (decision is null || !decision.CanSend)
            return Done("Uzmanlık", name, new ActionOutcome(false, "Gönderilmedi (SP harcanmadı): " + (decision?.BlockReason ?? "karakter verisi yok") + " — Manager ağacıyla aynı karar (SkillTreeRules.CheckMastery).", 0) { Trace = NotSent() });

        // A second mastery request while the first waits for its reply is refused.
        if (Interlocked.CompareExchange(ref _masteryInFlight, 1, 0) != 0)
            return Done("Uzmanlık", name, new ActionOutcome(false, "Önceki uzmanlık isteğinin yanıtı bekleniyor: ikinci istek gönderilmedi (SP harcanmadı).", 0) { Trace = NotSent() });
        // The in-flight flag is taken only after every local check has passed, so a refused
        // request never holds it. The finally clears it after a reply, timeout, cancellation or
        // exception alike.
        try
        {
            // This delegate runs twice, once before the send and once after. A mastery missing
            // from the list reads as level 0 here instead of failing.
            return await SendLevelMasteryAsync(masteryId, name,
                () => _world.Read((pl, _) => pl is null ? "?" : $"SP {pl.SkillPoints:N0}; seviye {pl.Masteries.FirstOrDefault(mastery => mastery.Item1 == masteryId).Item2}"),
                ct).ConfigureAwait(false);
        }
        finally { Volatile.Write(ref _masteryInFlight, 0); }
    }

    private async Task<ActionOutcome> SendLevelMasteryAsync(uint masteryId, string name, Func<string> stateText, CancellationToken ct)
    {
        // The before text is captured ahead of the send, so it still shows the SP and level the
        // request started from.
        string before = stateText();
        // u32 masteryId + u8 1.
        var p = new Packet(0x70A2)
            .WriteUInt(masteryId).WriteByte(1);
        // Acceptance is the success byte; a trailing masteryId must match the request.
        var reply = new ReplyRule(0xB0A2, r =>
        {
            // Any first byte other than 1 is a rejection. The error code is read only when at
            // least two bytes remain, otherwise it is null.
            if (r.ReadByte() != 1)
                return ReplyMatch.Rejected(1, r.Remaining >= 2 ? r.ReadUShort() : null);
            // Fewer than four bytes after a success byte means the reply carries no masteryId to
            // compare.
            if (r.Remaining < 4)
                return ReplyMatch.Accepted(1); // OK-only variant
            // A masteryId that differs from the request gives null, meaning this reply is not the
            // answer to this request.
            return r.ReadUInt() == masteryId ? ReplyMatch.Accepted(3) : null;
        });
        var res = await TrackAsync(p, "Uzmanlık", name, TimeSpan.FromSeconds(5), ct, reply).ConfigureAwait(false);
        // A rejection without a readable code is shown as "?".
        string message = res.Accepted ? "Sunucu uzmanlık yükseltmesini onayladı (0xB0A2)"
            : res.Rejected ? "Sunucu reddetti (0xB0A2 hata " + (res.Reply!.Value.ErrorCode is { } code ? $"0x{code:X4}" : "?") + "; SP yetersiz veya seviye sınırı olabilir)"
            : NoReply(res, "0xB0A2 gelmedi");
        // Show the state once the client's own SP echoes have landed.
        await Task.Delay(200, ct).ConfigureAwait(false);
        // The after text is read only after the 200 ms delay. Cancelling during that delay throws
        // instead of returning an outcome.
        return Done("Uzmanlık", name, new ActionOutcome(res.Accepted, message, res.Ms, before, stateText()) { Trace = TraceOf(0x70A2, res) });
    }

    /// <summary>
    /// "Learn a skill": no verified request builder exists for this build, so nothing is sent; the
    /// outcome reports the skill, the character's points and the prerequisite check.
    /// </summary>
    public Task<ActionOutcome> LearnSkillAsync(uint skillId, CancellationToken ct)
    {
        // Nothing else here observes the token, so cancellation is honoured only at entry.
        ct.ThrowIfCancellationRequested();
        RefSkill? skill = _world.Refs.Skill(skillId);
        string name = skill is null ? $"beceri {skillId}" : $"{skill.Name} sv{skill.Level} [{skillId}]";
        SkillCharacterState? state = _world.SkillState();
        // Chain level falls back to 0 for an unknown skill, missing state, or a group with nothing
        // learned yet.
        byte chainLevel = skill is null || state is null ? (byte)0 : state.LearnedByGroup.GetValueOrDefault(skill.GroupId);
        string pointsBefore = state is null ? "?" : $"SP {state.SkillPoints:N0}; zincir seviyesi {chainLevel}";

        SkillLearnCheck? check = null;
        // This default message survives only when there is no state. Otherwise CheckLearnRequest
        // replaces both values.
        string? stateProblem = "karakter verisi yok.";
        if (state is not null)
        {
            (check, stateProblem) = SkillTreeRules.CheckLearnRequest(skillId, state, _world.Refs);
        }
        // A check result wins, then the state problem, then "bilinmiyor".
        string prereq = check is not null ? check.Decision.PrereqLine : stateProblem ?? "bilinmiyor";

        OperationSupport support = OperationSupport.SkillLearn;
        // Both branches report failure, and the before and after texts are identical because
        // nothing is sent.
        return Task.FromResult(Done("Beceri öğren", name, new ActionOutcome(false,
            support.Supported
                ? "Gönderilmedi: doğrulanmış istek kurucusu bu sürümde yok. Önkoşul: " + prereq
                : "Gönderilmedi: " + support.Reason + " Önkoşul: " + prereq,
            0, pointsBefore, pointsBefore) { Trace = NotSent() }));
    }

    // ── NPC storage ──
    // Deposit: u8 2, u8 inventory slot, u8 free storage slot, u32 NPC uid; answered on 0xB034.
    /// <summary>
    /// Deposit one of the player's own items at the storage NPC: byte 2 from an inventory slot to the
    /// first free storage slot. Items refused by <see cref="ItemSafety"/> are not sent.
    /// </summary>
    public async Task<ActionOutcome> StoreItemAsync(uint npcUid, byte inventorySlot, CancellationToken ct)
    {
        ItemData? item = _world.Read((pl, _) => pl?.Inventory.GetValueOrDefault(inventorySlot));
        if (item is null)
            return Done("Depola", $"yer {inventorySlot}", new ActionOutcome(false, "Çantada bu yerde eşya yok.", 0) { Trace = NotSent() });
        string? itemProblem = ItemSafety.Refusal(PickupAssetAction.Store, inventorySlot, item);
        if (itemProblem is not null)
            return Done("Depola", $"yer {inventorySlot}", new ActionOutcome(false, itemProblem, 0) { Trace = NotSent() });
        (byte storageSize, _, IReadOnlyDictionary<byte, ItemData> stored) = _world.StorageSnapshot();
        // Takes the lowest empty storage index, with 255 meaning none. A byte size tops out at
        // 255, so indices run 0..254 and 255 can never be a real slot. Example: size 150 with
        // slots 0–2 filled gives free = 3.
        byte free = Enumerable.Range(0, storageSize).Select(static i => (byte)i).FirstOrDefault(i => !stored.ContainsKey(i), (byte)255);
        // A zero capacity already yields 255 through the empty range. Both conditions mean there
        // is nowhere to deposit.
        if (storageSize == 0 || free == 255)
            return Done("Depola", $"{item.Ref?.Name} ×{item.Amount}", new ActionOutcome(false, $"Depoda boş yer yok (kapasite {storageSize}).", 0) { Trace = NotSent() });

        var p = new Packet(0x7034)
            .WriteByte(2).WriteByte(inventorySlot).WriteByte(free).WriteUInt(npcUid);
        // The reply must echo the inventory slot and then the storage slot, read in that order.
        // The first mismatch stops the second read.
        var reply = InventoryRule(2, r => r.ReadByte() == inventorySlot && r.ReadByte() == free, 2);
        var res = await TrackAsync(p, "Depola", $"{item.Ref?.Name} ×{item.Amount} (çanta {inventorySlot} → depo {free})", TimeSpan.FromSeconds(5), ct, reply).ConfigureAwait(false);
        // This is a local view of the bag after the wait, independent of the server's answer. With
        // no loaded player, the slot reads as empty.
        bool gone = _world.Read((pl, _) => pl is null || !pl.Inventory.ContainsKey(inventorySlot));
        return Done("Depola", $"{item.Ref?.Name} ×{item.Amount} (çanta {inventorySlot} → depo {free})",
            new ActionOutcome(res.Accepted, res.Accepted ? "Sunucu depolamayı onayladı (0xB034 tür 2)" : res.Rejected ? "Sunucu reddetti (0xB034 hata " + ErrorCode(res.Packet) + ")" : NoReply(res, "0xB034 gelmedi"), res.Ms, $"çanta yeri {inventorySlot} dolu", gone ? $"çanta yeri {inventorySlot} boş" : $"çanta yeri {inventorySlot} hâlâ dolu") { Trace = TraceOf(0x7034, res) });
    }

    // Move within the bag: u8 0, u8 from, u8 to, u16 amount; answered on 0xB034.
    /// <summary>
    /// Move an amount of an item from one bag slot to another and report both slots afterwards.
    /// </summary>
    public async Task<ActionOutcome> MoveItemAsync(byte src, byte dst, ushort amount, CancellationToken ct)
    {
        ItemData? item = _world.Read((pl, _) => pl?.Inventory.GetValueOrDefault(src));
        if (item is null)
            return Done("Taşı", $"yer {src}", new ActionOutcome(false, "Çantada bu yerde eşya yok.", 0) { Trace = NotSent() });
        // Amount and name are copied before the send so the report shows the pre-move values.
        int amountBefore = item.Amount;
        string? name = item.Ref?.Name;
        var p = new Packet(0x7034)
            .WriteByte(0).WriteByte(src).WriteByte(dst).WriteUShort(amount);
        // Only an echo of the same source, destination and exact amount matches. A reply with a
        // different amount is not this request's answer.
        var reply = InventoryRule(0, r => r.ReadByte() == src && r.ReadByte() == dst && r.ReadUShort() == amount, 4);
        var res = await TrackAsync(p, "Taşı", $"{name} ×{amount} (yer {src} → {dst})", TimeSpan.FromSeconds(5), ct, reply).ConfigureAwait(false);
        // An empty slot reads as 0. A full move therefore shows the source at 0 and the
        // destination with the combined stack.
        var (srcAmt, dstAmt) = _world.Read((pl, _) => (pl?.Inventory.GetValueOrDefault(src)?.Amount ?? 0, pl?.Inventory.GetValueOrDefault(dst)?.Amount ?? 0));
        return Done("Taşı", $"{name} ×{amount} (yer {src} → {dst})",
            new ActionOutcome(res.Accepted, res.Accepted ? "Sunucu taşımayı onayladı (0xB034 tür 0)" : res.Rejected ? "Sunucu reddetti (0xB034 hata " + ErrorCode(res.Packet) + ")" : NoReply(res, "0xB034 gelmedi"), res.Ms,
                $"yer {src}: {amountBefore}", $"yer {src}: {srcAmt}, yer {dst}: {dstAmt}") { Trace = TraceOf(0x7034, res) });
    }

    /// <summary>Withdraw one of the open storage's items: byte 3 from a storage slot
    /// to a bag slot.</summary>
    public async Task<ActionOutcome> TakeFromStorageAsync(uint npcUid, byte storageSlot, byte inventorySlot, CancellationToken ct)
    {
        // Item3 is the stored-items map of the open storage. The slot must be occupied before
        // anything is sent.
        if (!_world.StorageSnapshot().Item3.TryGetValue(storageSlot, out ItemData? item))
            return Done("Depodan al", $"depo yeri {storageSlot}", new ActionOutcome(false, "Depoda bu yerde eşya yok.", 0) { Trace = NotSent() });
        int amountBefore = item.Amount;
        var p = new Packet(0x7034) // u8 3, u8 storage slot, u8 bag slot, u32 NPC uid
            .WriteByte(3).WriteByte(storageSlot).WriteByte(inventorySlot).WriteUInt(npcUid);
        var reply = InventoryRule(3, r => r.ReadByte() == storageSlot && r.ReadByte() == inventorySlot, 2);
        var res = await TrackAsync(p, "Depodan al", $"{item.Ref?.Name} ×{amountBefore} (depo {storageSlot} → çanta {inventorySlot})", TimeSpan.FromSeconds(5), ct, reply).ConfigureAwait(false);
        // Reports whatever now sits in the target bag slot, 0 if it is still empty.
        int tookAmt = _world.Read((pl, _) => pl?.Inventory.GetValueOrDefault(inventorySlot)?.Amount ?? 0);
        return Done("Depodan al", $"{item.Ref?.Name} ×{amountBefore} (depo {storageSlot} → çanta {inventorySlot})",
            new ActionOutcome(res.Accepted, res.Accepted ? "Sunucu depodan almayı onayladı (0xB034 tür 3)" : res.Rejected ? "Sunucu reddetti (0xB034 hata " + ErrorCode(res.Packet) + ")" : NoReply(res, "0xB034 gelmedi"), res.Ms,
                $"depo yeri {storageSlot}: {amountBefore}", $"çanta yeri {inventorySlot}: {tookAmt}") { Trace = TraceOf(0x7034, res) });
    }

    // ── Throwing an item on the floor: u8 7 + u8 slot; the 0xB034 echo carries 1, 7 and the slot.
    public async Task<ActionOutcome> DropItemAsync(byte inventorySlot, CancellationToken ct)
    {
        ItemData? item = _world.Read((pl, _) => pl?.Inventory.GetValueOrDefault(inventorySlot));
        if (item is null)
            return Done("Yere at", $"yer {inventorySlot}", new ActionOutcome(false, "Çantada bu yerde eşya yok.", 0) { Trace = NotSent() });
        // Same equipment/upgrade guard as deposit (ItemSafety).
        if (ItemSafety.Refusal(PickupAssetAction.Drop, inventorySlot, item) is { } dropRefusal)
            return Done("Yere at", $"yer {inventorySlot}", new ActionOutcome(false, dropRefusal, 0) { Trace = NotSent() });
        // Only the mask value 2 of CanDrop is tested. A clear bit stops the send before any packet
        // is built.
        if ((item.Ref.CanDrop & 2) == 0) // bit 2: droppable from the bag
            return Done("Yere at", item.Ref.Name ?? "", new ActionOutcome(false, $"Media.pk2: bu eşya elle atılamaz (CanDrop {item.Ref.CanDrop}).", 0) { Trace = NotSent() });
        int amountBefore = item.Amount;
        var p = new Packet(0x7034).WriteByte(7).WriteByte(inventorySlot);
        // The first byte must be 1, followed by 7 and the same slot. A success for a different
        // slot or subtype gives null.
        var reply = new ReplyRule(0xB034, r =>
            r.ReadByte() != 1 ? ReplyMatch.Rejected(1, Code(r))
                : r.ReadByte() is 7 && r.ReadByte() == inventorySlot ? ReplyMatch.Accepted(3) : null);
        var res = await TrackAsync(p, "Yere at", $"{item.Ref.Name} ×{amountBefore} (yer {inventorySlot})", TimeSpan.FromSeconds(5), ct, reply).ConfigureAwait(false);
        // The slot counts as emptied if it is empty or holds a different ItemId. An unrelated item
        // landing there still reads as gone.
        bool gone = _world.Read((pl, _) => pl?.Inventory.GetValueOrDefault(inventorySlot) is not ItemData i || i.ItemId != item.ItemId);
        return Done("Yere at", $"{item.Ref.Name} ×{amountBefore} (yer {inventorySlot})",
            new ActionOutcome(res.Accepted, res.Accepted ? "Sunucu atmayı onayladı (0xB034 tür 7)" : res.Rejected ? "Sunucu reddetti (0xB034 hata " + ErrorCode(res.Packet) + ")" : NoReply(res, "0xB034 gelmedi"), res.Ms,
                $"yer {inventorySlot}: {amountBefore}", gone ? $"yer {inventorySlot} boş" : $"yer {inventorySlot} hâlâ dolu") { Trace = TraceOf(0x7034, res) });
    }

    // ── Party invite / answer / leave ──────────────────────────────────────────

    /// <summary>
    /// Answer the pending invite with 0x3080. Declining, and accepting anything other than a party
    /// invite (types 2 and 3), is sent without waiting for a reply; accepting a party invite waits up
    /// to 5 s for the party data (0x3065).
    /// </summary>
    public async Task<ActionOutcome> RespondInviteAsync(bool accept, CancellationToken ct)
    {
        PendingInvite? inv = _world.PendingInvite;
        if (inv is null)
            return Done("Davet yanıtı", "-", new ActionOutcome(false, "Bekleyen davet yok.", 0) { Trace = NotSent() });
        var p = new Packet(0x3080);
        // Three payloads: accept is 1,1. Declining a type 2/3 invite is 2 plus a u16. Declining
        // any other type is 1,2.
        if (accept)
            p.WriteByte(1).WriteByte(1);
        else if (inv.Type is 2 or 3)
            p.WriteByte(2).WriteUShort(0x2C0C);
        else
            p.WriteByte(1).WriteByte(2);
        // The invite is cleared before sending, so even a failed send discards it and a second
        // answer finds none pending.
        _world.ClearInvite();
        string who = NameOf(inv.PlayerUniqueId);
        // Only accepting a type 2 or 3 invite waits for a reply. Every other case is
        // fire-and-forget.
        if (!accept || inv.Type is not (2 or 3))
        {
            if (!await SendOwnAsync(p, ct).ConfigureAwait(false))
                return Done("Davet yanıtı", who, new ActionOutcome(false, "Oyun oturumu kapalı; yanıt gönderilmedi.", 0) { Trace = NotSent() });
            return !accept
                ? Done("Davet yanıtı", who + ": ret", new ActionOutcome(true, "Ret gönderildi (0x3080)", 0) { Trace = SentOnly(0x3080, "rete ayrı yanıt yok") } )
                : Done("Davet yanıtı", who + ": diriltme kabul", new ActionOutcome(true, "Kabul gönderildi (0x3080); dirilme 0x30BF ile izlenir", 0) { Trace = SentOnly(0x3080, "dirilme 0x30BF ile izlenir; istek kimliği taşıyan yanıt yok") } );
        }
        // Any 0x3065 within the window counts as joining. Its contents are not inspected.
        var reply = new ReplyRule(0x3065, _ => ReplyMatch.Accepted(1));
        var res = await TrackAsync(p, "Davet yanıtı", who + ": kabul", TimeSpan.FromSeconds(5), ct, reply).ConfigureAwait(false);
        return Done("Davet yanıtı", who + ": kabul", new ActionOutcome(res.Accepted,
            res.Accepted ? "Partiye katılındı (0x3065 parti verisi geldi)" : NoReply(res, "Kabul gönderildi; 5 sn içinde parti verisi gelmedi"), res.Ms) { Trace = TraceOf(0x3080, res) });
    }

    /// <summary>
    /// Invite a player to the party: without a party, 0x7060 + u32 id + u8 setting creates one;
    /// otherwise 0x7062 + u32 id adds the player to the existing one. The reply is the request
    /// opcode + 0x4000, u8 1 meaning success.
    /// </summary>
    public async Task<ActionOutcome> InvitePartyAsync(uint playerUid, byte partyType, CancellationToken ct)
    {
        // Party presence alone picks the opcode; the partyType argument is ignored when a party
        // exists.
        bool hasParty = _world.PartySnapshot() is not null;
        ushort opcode = hasParty ? (ushort)0x7062 : (ushort)0x7060;
        var p = new Packet(opcode).WriteUInt(playerUid);
        if (!hasParty)
            p.WriteByte(partyType); // setting byte exists only on the create packet
        // The reply opcode is derived: 0x7060 + 0x4000 = 0xB060, and 0x7062 + 0x4000 = 0xB062.
        var reply = new ReplyRule((ushort)(opcode + 0x4000), r =>
            r.ReadByte() == 1 ? ReplyMatch.Accepted(1) : ReplyMatch.Rejected(1, Code(r)));
        // The 30 s window covers the invited player deciding, not just server latency.
        var res = await TrackAsync(p, "Parti daveti", $"{NameOf(playerUid)} (tür {partyType}: {GameWorld.PartySettingText(partyType)})",
            TimeSpan.FromSeconds(30), ct, reply).ConfigureAwait(false);
        return Done("Parti daveti", $"{NameOf(playerUid)} (tür {partyType}: {GameWorld.PartySettingText(partyType)})",
            new ActionOutcome(res.Accepted, res.Accepted ? "Davet kabul edildi"
                : res.Rejected ? "Davet reddedildi/başarısız" : NoReply(res, "30 sn içinde yanıt yok (karşı taraf yanıtlamadı)"), res.Ms) { Trace = TraceOf(opcode, res) });
    }

    /// <summary>Leave the party with 0x7061. No acknowledgement comes back: the result is followed
    /// through the 0x3864 party update.</summary>
    public async Task<ActionOutcome> LeavePartyAsync(CancellationToken ct)
    {
        // Success here means only that the packet left. Nothing waits for a reply.
        if (!await SendOwnAsync(new Packet(0x7061), ct).ConfigureAwait(false))
            return Done("Partiden ayrıl", "0x7061", new ActionOutcome(false, "Oyun oturumu kapalı; istek gönderilmedi.", 0) { Trace = NotSent() });
        return Done("Partiden ayrıl", "0x7061", new ActionOutcome(true,
            "Ayrılma isteği gönderildi; sonuç 0x3864 ile izlenir", 0) { Trace = SentOnly(0x7061, "sonuç 0x3864 parti güncellemesiyle izlenir; istek kimliği taşımaz") } );
    }

    // ── Teleport through an NPC: u32 npc + u8 2 + u32 destination. 0x34B5 starts the loading
    //    screen; 0xB05A with a result other than 1 is the rejection. ─────────────
    /// <summary>
    /// Teleport through an NPC to a destination, waiting up to 10 s for the loading screen to start.
    /// </summary>
    public async Task<ActionOutcome> TeleportAsync(uint npcUid, uint destinationId, CancellationToken ct)
    {
        var p = new Packet(0x705A).WriteUInt(npcUid).WriteByte(2).WriteUInt(destinationId);
        // Any 0x34B5 counts as acceptance. Its payload is not read.
        var reply = new ReplyRule(0x34B5, _ => ReplyMatch.Accepted(1));
        // A 0xB05A carrying 1 yields null, so it neither accepts nor rejects. Only the loading
        // screen can accept.
        var reject = new ReplyRule(0xB05A,
            r => r.ReadByte() == 1 ? null : ReplyMatch.Rejected(1, Code(r)));
        // Both rules are passed, so either the loading screen or a non-1 0xB05A settles the
        // request within 10 s.
        var res = await TrackAsync(p, "Işınlan", $"{NameOf(npcUid)} → hedef {destinationId}", TimeSpan.FromSeconds(10), ct, reply, reject).ConfigureAwait(false);
        return Done("Işınlan", $"{NameOf(npcUid)} → hedef {destinationId}", new ActionOutcome(res.Accepted,
            res.Accepted ? "Yükleme ekranı başladı (0x34B5)" : res.Rejected ? "Işınlanma reddedildi (0xB05A)" : NoReply(res, "10 sn içinde ışınlanma başlamadı"), res.Ms) { Trace = TraceOf(0x705A, res) });
    }
}
