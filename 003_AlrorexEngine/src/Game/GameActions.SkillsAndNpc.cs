/*
 * Builds game requests and turns the server's replies into ActionOutcome results. The requests
 * cover skill casts, action cancel, NPC talk, shop buy and sell, repair, berserk, stat points, pet
 * dismissal and chat. Most methods write a Packet and describe the expected reply with a
 * ReplyRule, whose parser reads the reply body field by field. That parser returns Accepted,
 * Rejected, or null for a reply that belongs to another request. The rule goes to TrackAsync with
 * a timeout, and snapshots read from _world before and after give the outcome its before/after
 * text. Every path, including refusals before sending, ends in Done with a Trace built by NotSent,
 * SentOnly or TraceOf.
 */
using System.Diagnostics;
using Alrorex.GameData;
using Alrorex.Protocol;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

public sealed partial class GameActions
{
    /// <summary>
    /// Sends an already built action packet and waits up to four seconds for either the AckRule
    /// reply or a 0xB070 reply for this character. When skillId and targetId are given, they narrow
    /// which 0xB070 counts. The character id and MP are read first. Without character data nothing
    /// is sent and the outcome fails at once.
    /// </summary>
    private async Task<ActionOutcome> ActionAsync(string kind, string detail, Packet p, uint? skillId,
        CancellationToken ct, uint? targetId = null)
    {
        var me = Me();
        if (me is null)
            return Done(kind, detail, new ActionOutcome(false, "Karakter verisi yok.", 0)
            {
                Trace = NotSent(new AttackRequestInfo(skillId, targetId, null, "karakter verisi yok"))
            });
        var meId = me.Value.Item1;
        var mpBefore = me.Value.Item4;
        var spReply = new ReplyRule(0xB070, r =>
        {
            // Status byte 1 means the action started. Any other value is a rejection whose code is
            // the next byte, or 0 when the body ends there.
            if (r.ReadByte() != 1) return ReplyMatch.Rejected(1, r.Remaining > 0 ? r.ReadByte() : 0);
            // These two bytes, and the uint after actionId, are read only to step over them.
            r.ReadByte();
            r.ReadByte();
            var castSkill = r.ReadUInt();
            // A reply for another caster returns null, so it is ignored rather than taken as this
            // request's answer.
            if (r.ReadUInt() != meId) return null;
            var actionId = r.ReadUInt();
            r.ReadUInt();
            var target = r.ReadUInt();
            if (skillId is { } sid)
            {
                // With a skill id, the cast skill must match, and so must the target if one was
                // given. For example, skillId 5 with castSkill 7 yields null and the wait goes on.
                if (castSkill != sid || (targetId is { } expected && target != expected)) return null;
                return ReplyMatch.Accepted(3, true, null, actionId);
            }
            // Without a skill id only the target is checked. With neither id, any 0xB070 for this
            // character is accepted.
            if (targetId is { } tid && target != tid) return null;
            return ReplyMatch.Accepted(2, true, null, actionId);
        });
        // Both rules are tracked at once, so a rejection can arrive through either one. The opcode
        // check below tells them apart, and the else branch reports the other one as 0xB074.
        var r = await TrackAsync(p, kind, detail, TimeSpan.FromSeconds(4), ct, AckRule(), spReply).ConfigureAwait(false);
        string msg;
        uint? serverActionId = null;
        int? errorCode = null;
        string reason = string.Empty;
        if (r.Accepted)
        {
            msg = "Sunucu eylemi başlattı (0xB070)";
            serverActionId = r.Reply!.Value.ServerActionId;
        }
        else if (r.Rejected)
        {
            if (r.ResponseOpcode == 0xB070)
            {
                // The code comes from the spReply parser. A missing code becomes 0 and is then
                // narrowed to a byte for the lookup tables.
                var code2 = (byte)(r.Reply!.Value.ErrorCode ?? 0);
                errorCode = code2;
                reason = SkillErrorReason(code2) ?? $"bilinmiyor (kod 0x{code2:X2})";
                msg = $"Sunucu reddetti (0xB070 hata 0x{code2:X2}{SkillError(code2)})";
            }
            else
            {
                reason = "eylem başlatılamadı; ayrıntı kodu yok";
                msg = "Sunucu reddetti (0xB074 hata)";
            }
        }
        else
        {
            // A timeout after a certain ack, with no ambiguous final state, is reported as
            // "accepted but not started". Every other no-reply case is worded by NoReply.
            msg = r is { Kind: ResolutionKind.TimedOut, Ack: { Certain: true } } && !r.AmbiguousFinal
                ? "Sunucu isteği kabul etti (0xB074 [1]) ama 4 sn içinde eylem başlamadı (0xB070 gelmedi)"
                : NoReply(r, "4 sn içinde 0xB070/0xB074 gelmedi");
        }

        // MP is read again after the wait. When character data is gone by then, post is null and
        // no after text is given.
        var post = Me()?.Item4;
        return Done(kind, detail,
            new ActionOutcome(r.Accepted, msg, r.Ms, $"MP {mpBefore}", post.HasValue ? $"MP {post}" : null)
            {
                Trace = TraceOf(0x7074, r, new AttackRequestInfo(skillId, targetId, serverActionId, reason)) with { ErrorCode = errorCode }
            });
    }

    /// <summary>
    /// Maps 0xB070 error codes to a reason text. Unknown codes give null, so the caller falls back
    /// to a text with the raw hex code.
    /// </summary>
    internal static string? SkillErrorReason(byte code) => code switch
    {
        5 => "beceri kullanılamaz",
        6 => "geçersiz hedef",
        12 => "başka beceri sürüyor",
        14 => "cephane yok",
        16 => "engel arkasında",
        _ => null
    };

    /// <summary>
    /// Uses the same codes as SkillErrorReason, formatted as a parenthesised suffix with a leading
    /// space. Unknown codes give an empty string, so the message reads cleanly without it.
    /// </summary>
    private static string SkillError(byte code) => code switch
    {
        5 => " (beceri kullanılamaz)",
        6 => " (geçersiz hedef)",
        12 => " (başka beceri sürüyor)",
        14 => " (cephane yok)",
        16 => " (engel arkasında)",
        _ => string.Empty
    };

    /// <summary>
    /// Sends cancel sub-command 2 and reports success as soon as the send succeeds, because no
    /// reply is awaited. A false result from SendOwnAsync means the game session is closed and
    /// nothing went out.
    /// </summary>
    public async Task<ActionOutcome> CancelActionAsync(CancellationToken ct)
    {
        var p = new Packet(0x7074);
        p.WriteByte(2);
        if (!await SendOwnAsync(p, ct).ConfigureAwait(false))
            return Done("Eylemi iptal", "0x7074 [2]",
                new ActionOutcome(false, "Oyun oturumu kapalı; iptal isteği gönderilmedi.", 0)
                {
                    Trace = NotSent()
                });

        return Done("Eylemi iptal", "0x7074 [2]",
            new ActionOutcome(true, "İptal isteği gönderildi (sunucu ayrı yanıt vermez)", 0)
            {
                Trace = SentOnly(0x7074, "iptale ayrı yanıt yok; 0xB074 [2] eylem bitti bildirimi istek kimliği taşımaz")
            });
    }

    public async Task<ActionOutcome> TalkAsync(uint npcUid, byte option, CancellationToken ct)
    {
        var p = new Packet(0x7046);
        p.WriteUInt(npcUid).WriteByte(option);
        // Reply byte 1 means the window opened. If the body ends there, the reply is accepted.
        // Otherwise the echoed option must equal the one sent, or null keeps the wait going;
        // option 2 echoed as 3, for example, is ignored.
        var talkReply = new ReplyRule(0xB046, r =>
        {
            if (r.ReadByte() != 1) return ReplyMatch.Rejected(1, Code(r));
            if (r.Remaining == 0) return ReplyMatch.Accepted(1);
            return r.ReadByte() != option ? null : ReplyMatch.Accepted(2);
        });
        var res = await TrackAsync(p, "NPC konuş", $"{NameOf(npcUid)} seçenek {option}", TimeSpan.FromSeconds(4), ct,
            talkReply).ConfigureAwait(false);
        return Done("NPC konuş", $"{NameOf(npcUid)} seçenek {option}",
            new ActionOutcome(res.Accepted, res.Accepted ? "NPC penceresi açıldı (0xB046)" : res.Rejected
                ? "NPC reddetti (0xB046)" : NoReply(res, "0xB046 gelmedi"), res.Ms)
            {
                Trace = TraceOf(0x7046, res, null)
            });
    }

    /// <summary>
    /// Shared 0xB034 matcher for buy and sell: status byte 1, then the sub-type byte must equal
    /// type. If fewer than echoBytes remain after it, the reply is accepted without an echo check.
    /// Otherwise echo must pass, or the reply is ignored.
    /// </summary>
    private static ReplyRule InventoryRule(byte type, Func<Packet, bool> echo, int echoBytes) =>
        new(0xB034, r =>
        {
            if (r.ReadByte() != 1) return ReplyMatch.Rejected(1, Code(r));
            if (r.ReadByte() != type) return null;
            if (r.Remaining < echoBytes) return ReplyMatch.Accepted(2);
            return !echo(r) ? null : ReplyMatch.Accepted(3);
        });

    public async Task<ActionOutcome> BuyAsync(uint npcUid, ShopSlot slot, ushort amount, CancellationToken ct)
    {
        // Takes gold and the summed amount of this item across all inventory stacks, both 0 when
        // there is no player. These let the outcome show the change.
        var before = _world.Read((pl, _) => (pl?.Gold ?? 0,
            pl?.Inventory.Values.Where(i => i.ItemId == slot.Item.Id).Sum(i => i.Amount) ?? 0));

        var p = new Packet(0x7034);
        // Sub-type 8, then tab, slot, amount and NPC id. The reply rule expects the same sub-type
        // and echoes the middle three fields.
        p.WriteByte(8).WriteByte(slot.TabIndex).WriteByte(slot.SlotIndex).WriteUShort(amount).WriteUInt(npcUid);
        var buyReply = InventoryRule(8,
            r => r.ReadByte() == slot.TabIndex && r.ReadByte() == slot.SlotIndex && r.ReadUShort() == amount, 4);
        var res = await TrackAsync(p, "Satın al", $"{slot.Item.Name} ×{amount} (sekme {slot.TabIndex}, yer {slot.SlotIndex})",
            TimeSpan.FromSeconds(5), ct, buyReply).ConfigureAwait(false);
        // The pause gives gold and inventory updates time to reach _world before the after
        // snapshot. A cancellation here throws out of the method instead of returning an outcome.
        await Task.Delay(300, ct).ConfigureAwait(false);
        var after = _world.Read((pl, _) => (pl?.Gold ?? 0,
            pl?.Inventory.Values.Where(i => i.ItemId == slot.Item.Id).Sum(i => i.Amount) ?? 0));
        var msg = res.Accepted ? "Sunucu alımı onayladı (0xB034 tür 8)"
            : res.Rejected ? "Sunucu reddetti (0xB034 hata " + ErrorCode(res.Packet) + ")"
            : NoReply(res, "0xB034 gelmedi");
        return Done("Satın al", $"{slot.Item.Name} ×{amount} (sekme {slot.TabIndex}, yer {slot.SlotIndex})",
            new ActionOutcome(res.Accepted, msg, res.Ms, $"altın {before.Item1:N0}, adet {before.Item2}",
                $"altın {after.Item1:N0}, adet {after.Item2}")
            {
                Trace = TraceOf(0x7034, res, null)
            });
    }

    public async Task<ActionOutcome> SellAsync(uint npcUid, byte slot, ushort amount, CancellationToken ct)
    {
        // ItemSafety may refuse to sell this slot. A non-null refusal text becomes the failure
        // message and no packet is sent.
        var refusal = ItemSafety.Refusal(_world, PickupAssetAction.Sell, slot);
        if (refusal is not null)
            return Done("Sat", $"yer {slot} ×{amount}", new ActionOutcome(false, refusal, 0) { Trace = NotSent() });
        var p = new Packet(0x7034);
        p.WriteByte(9).WriteByte(slot).WriteUShort(amount).WriteUInt(npcUid);
        // The sell echo is the slot byte plus a ushort amount, 3 bytes, so shorter replies are
        // accepted without comparison.
        var sellReply = InventoryRule(9, r => r.ReadByte() == slot && r.ReadUShort() == amount, 3);
        var res = await TrackAsync(p, "Sat", $"yer {slot} ×{amount}", TimeSpan.FromSeconds(5), ct, sellReply).ConfigureAwait(false);
        return Done("Sat", $"yer {slot} ×{amount}", new ActionOutcome(res.Accepted,
                res.Accepted ? "Sunucu satışı onayladı (0xB034 tür 9)"
                : res.Rejected ? "Sunucu reddetti (hata " + ErrorCode(res.Packet) + ")" : NoReply(res, "0xB034 gelmedi"),
            res.Ms)
        {
            Trace = TraceOf(0x7034, res, null)
        });
    }

    /// <summary>
    /// Calls Seek(1) before reading and then formats one byte as two hex digits. A null packet, or
    /// nothing left to read, gives "?".
    /// </summary>
    private static string ErrorCode(Packet? resp)
    {
        if (resp == null) return "?";
        resp.Seek(1);
        return resp.Remaining > 0 ? $"0x{resp.ReadByte():X2}" : "?";
    }

    /// <summary>
    /// Closing the NPC dialog is done by deselecting the NPC.
    /// </summary>
    public async Task<ActionOutcome> CloseNpcAsync(uint npcUid, CancellationToken ct) =>
        await DeselectAsync(npcUid, ct).ConfigureAwait(false);

    public async Task<ActionOutcome> RepairAllAsync(uint npcUid, CancellationToken ct) =>
        await RepairAsync(npcUid, null, ct).ConfigureAwait(false);

    public async Task<ActionOutcome> RepairItemAsync(uint npcUid, byte slot, CancellationToken ct) =>
        await RepairAsync(npcUid, slot, ct).ConfigureAwait(false);

    /// <summary>
    /// Mode 1 followed by a slot repairs one item, and mode 2 repairs all of them. Reply byte 1
    /// accepts. Otherwise a ushort error code is taken when at least two bytes remain, else null.
    /// Durability text is captured before the request, and again after a short pause for the
    /// outcome.
    /// </summary>
    private async Task<ActionOutcome> RepairAsync(uint npcUid, byte? slot, CancellationToken ct)
    {
        var before = EquipmentDurabilityText();
        var p = new Packet(0x703E);
        p.WriteUInt(npcUid);
        if (slot is { } s) p.WriteByte(1).WriteByte(s);
        else p.WriteByte(2);
        var repairReply = new ReplyRule(0xB03E, r => r.ReadByte() == 1
            ? ReplyMatch.Accepted(1)
            : ReplyMatch.Rejected(1, r.Remaining >= 2 ? r.ReadUShort() : null),
        ackSlot: false);
        var res = await TrackAsync(p, slot is null ? "Onar" : "Onar (tek eşya)",
                slot is null ? NameOf(npcUid) : $"{NameOf(npcUid)} yer {slot}", TimeSpan.FromSeconds(5), ct, repairReply)
            .ConfigureAwait(false);
        var msg = res.Accepted ? "Sunucu onarımı onayladı (0xB03E)"
            : res.Rejected ? "Sunucu onarımı reddetti (0xB03E hata "
                + (res.Reply!.Value.ErrorCode is { } code ? $"0x{code:X4}" : "?") + ")"
            : NoReply(res, "0xB03E gelmedi");
        await Task.Delay(250, ct).ConfigureAwait(false);
        return Done(slot is null ? "Onar" : "Onar (tek eşya)", slot is null ? NameOf(npcUid) : $"{NameOf(npcUid)} yer {slot}",
            new ActionOutcome(res.Accepted, msg, res.Ms, before, EquipmentDurabilityText()) { Trace = TraceOf(0x703E, res, null) });
    }

    /// <summary>
    /// Sends sub-command 1 and accepts only a reply whose first byte is 1. An empty reply body
    /// counts as a rejection rather than being ignored. The after snapshot is taken right away,
    /// with no pause.
    /// </summary>
    public async Task<ActionOutcome> BerserkAsync(CancellationToken ct)
    {
        var before = _world.Read((pl, _) => pl is null
            ? "?"
            : $"berserk göstergesi {pl.BerserkPoints}/5, gövde {pl.State.Body}");
        var p = new Packet(0x70A7);
        p.WriteByte(1);
        var berserkReply = new ReplyRule(0xB0A7,
            r => r.Remaining > 0 && r.ReadByte() == 1 ? ReplyMatch.Accepted(1) : ReplyMatch.Rejected(1, Code(r)));
        var res = await TrackAsync(p, "Berserk", "0x70A7 [1]", TimeSpan.FromSeconds(3), ct, berserkReply)
            .ConfigureAwait(false);
        var after = _world.Read((pl, _) => pl is null
            ? "?"
            : $"berserk göstergesi {pl.BerserkPoints}/5, gövde {pl.State.Body}");
        return Done("Berserk", "0x70A7 [1]",
            new ActionOutcome(res.Accepted, res.Accepted ? "Sunucu berserk'i başlattı (0xB0A7)"
                : res.Rejected ? "Berserk reddedildi (0xB0A7)" : NoReply(res, "0xB0A7 gelmedi"), res.Ms,
                before, after)
            {
                Trace = TraceOf(0x70A7, res, null)
            });
    }

    public async Task<ActionOutcome> IncreaseStatAsync(bool strength, CancellationToken ct)
    {
        // With no player data, statPoints reads as 0. That case is refused locally, just like
        // having no free points, so no request is sent.
        var (before, statPoints) = _world.Read<(string, ushort)>((pl, _) =>
            (pl is null ? "?" : $"STR {pl.Str}, INT {pl.Int}, boş stat {pl.StatPoints}", pl?.StatPoints ?? (ushort)0));
        if (statPoints == 0)
            return Done(strength ? "STR +1" : "INT +1", "-", new ActionOutcome(false,
                "Boş stat puanı yok (karakter verisi/seviye atlama ile bilinen)", 0, before) { Trace = NotSent() });
        var opcode = strength ? (ushort)0x7050 : (ushort)0x7051;
        var p = new Packet(opcode);
        // The request carries no body. The expected reply opcode is the request plus 0x4000:
        // 0x7050 + 0x4000 = 0xB050, and 0x7051 gives 0xB051.
        var statReply = new ReplyRule((ushort)(opcode + 0x4000),
            r => r.Remaining > 0 && r.ReadByte() == 1 ? ReplyMatch.Accepted(1) : ReplyMatch.Rejected(1, Code(r)));
        var res = await TrackAsync(p, strength ? "STR +1" : "INT +1", strength ? "0x7050" : "0x7051",
            TimeSpan.FromSeconds(3), ct, statReply).ConfigureAwait(false);
        var after = _world.Read((pl, _) => pl is null ? "?" : $"STR {pl.Str}, INT {pl.Int}, boş stat {pl.StatPoints}");
        return Done(strength ? "STR +1" : "INT +1", strength ? "0x7050" : "0x7051",
            new ActionOutcome(res.Accepted, res.Accepted ? $"Sunucu onayladı ({(strength ? "0xB050" : "0xB051")})"
                : res.Rejected ? "Sunucu reddetti" : NoReply(res, "Yanıt gelmedi"), res.Ms, before, after)
            {
                Trace = TraceOf(opcode, res, null)
            });
    }

    public async Task<ActionOutcome> UnsummonPetAsync(uint uid, CancellationToken ct)
    {
        // Only a pet currently in _world.Pets() can be dismissed. For any other uid, nothing is
        // sent.
        var pet = _world.Pets().FirstOrDefault(c => c.UniqueId == uid);
        if (pet is null)
            return Done("Pet geri gönder", uid.ToString(),
                new ActionOutcome(false, "Bu kimlikte çağrılmış pet/binek yok; istek gönderilmedi.", 0)
                {
                    Trace = NotSent()
                });
        // T4 of 3 or 4 (attack or pickup pet, see GameWorld.PetKindName) selects the dismiss
        // opcode 0x7116. Anything else uses 0x70C6.
        var isAttackOrPickPet = pet.T4 is 3 or 4;
        var p = new Packet(isAttackOrPickPet ? (ushort)0x7116 : (ushort)0x70C6);
        p.WriteUInt(uid);
        // The stopwatch starts before sending, so the five-second window and the reported time
        // include the send itself.
        var sw = Stopwatch.StartNew();
        if (!await SendOwnAsync(p, ct).ConfigureAwait(false))
            return Done("Pet geri gönder", pet.Name, new ActionOutcome(false, "Oyun oturumu kapalı; istek gönderilmedi.", 0) { Trace = NotSent() });
        // No reply packet is tracked here. Success is detected by polling the pet list every 100
        // ms until this uid is gone.
        while (sw.Elapsed < TimeSpan.FromSeconds(5))
        {
            if (_world.Pets().All(c => c.UniqueId != uid))
                return Done("Pet geri gönder", pet.Name,
                    new ActionOutcome(true, $"Geri gönderildi (0x{p.Opcode:X4}; COS listesinden düştü, {sw.ElapsedMilliseconds} ms)", (int)sw.ElapsedMilliseconds)
                    {
                        Trace = SentOnly(p.Opcode, "sonuç COS listesinden izlendi; istek kimliği taşıyan yanıt beklenmedi")
                    });
            await Task.Delay(100, ct).ConfigureAwait(false);
        }
        // If the loop ends with the pet still listed, the trace is marked as no response.
        return Done("Pet geri gönder", pet.Name,
            new ActionOutcome(false, $"0x{p.Opcode:X4} gönderildi ama 5 sn içinde pet sona ermedi (0x30C9 tür 1 gelmedi).", (int)sw.ElapsedMilliseconds)
            {
                Trace = new ActionTraceInfo { RequestOpcode = p.Opcode, Correlation = ActionCorrelation.NoResponse, CorrelationNote = "5 sn içinde pet COS listesinden düşmedi" }
            });
    }

    public async Task<ActionOutcome> SendChatAsync(byte type, string receiver, string message, CancellationToken ct)
    {
        // Only whispers (type 2) show the receiver in the detail text.
        var detail = type == 2 ? $"{ChatLog.TypeName(type)} → {receiver}" : ChatLog.TypeName(type);
        message = message?.Trim() ?? string.Empty;
        // Checks run in a fixed order: the channel must be sendable, the trimmed message
        // non-empty, the text at most 255 bytes, and a whisper must name a receiver. Failing any
        // check returns without sending.
        if (!SendableChatTypes.Contains(type))
            return Done("Sohbet", detail,
                new ActionOutcome(false, $"'{ChatLog.TypeName(type)}' kanalına gönderim desteklenmiyor (Global eşya harcar, Birlik/Duyuru gönderilemez).", 0)
                {
                    Trace = NotSent()
                });
        if (message.Length == 0)
            return Done("Sohbet", detail,
                new ActionOutcome(false, "İleti boş; gönderilmedi.", 0) { Trace = NotSent() });
        // Length is counted in bytes of the packet text encoding, so a multi-byte message shorter
        // than 255 characters can still be refused.
        if (Packet.DefaultTextEncoding.GetByteCount(message) > 255)
            return Done("Sohbet", detail,
                new ActionOutcome(false, "İleti 255 bayttan uzun; gönderilmedi.", 0) { Trace = NotSent() });
        if (type == 2 && string.IsNullOrWhiteSpace(receiver))
            return Done("Sohbet", detail,
                new ActionOutcome(false, "Fısıltı için alıcı adı gerekli; gönderilmedi.", 0) { Trace = NotSent() });

        var p = new Packet(0x7025);
        // Each send uses the next _chatIndex value, followed by two zero bytes.
        p.WriteByte(type).WriteByte(++_chatIndex).WriteByte(0).WriteByte(0);
        // The receiver name is written only for whispers, trimmed, and before the message.
        if (type == 2) p.WriteString(receiver.Trim());
        p.WriteString(message);
        var chatReply = new ReplyRule(0xB025, r =>
            r.ReadByte() == 1 ? ReplyMatch.Accepted(1) : ReplyMatch.Rejected(1, r.Remaining >= 2 ? r.ReadUShort() : null),
            ackSlot: false);
        var res = await TrackAsync(p, "Sohbet", detail, TimeSpan.FromSeconds(5), ct, chatReply)
            .ConfigureAwait(false);
        string msg;
        if (res.Accepted)
        {
            // The message is recorded in the world's chat log only after the server accepts it.
            // receiver is trimmed, or empty when null, since non-whisper calls need not supply
            // one.
            _world.RecordOutgoingChat(type, receiver?.Trim() ?? string.Empty, message);
            msg = "Sunucu iletiyi kabul etti (0xB025)";
        }
        else if (res.Rejected)
            msg = "Sunucu iletiyi reddetti (0xB025 hata "
                + (res.Reply!.Value.ErrorCode is { } code ? $"0x{code:X4}" : "?") + ")";
        else msg = NoReply(res, "0xB025 gelmedi (ileti iletilmemiş olabilir)");
        return Done("Sohbet", detail,
            new ActionOutcome(res.Accepted, msg, res.Ms) { Trace = TraceOf(0x7025, res, null) });
    }
}
