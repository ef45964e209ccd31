using System.Globalization;
using Alrorex.Protocol;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

public sealed partial class GameActions
{
    public async Task<ActionOutcome> ToggleSitAsync(CancellationToken ct)
    {
        var me = Me();
        if (me is null) return Done("Otur/kalk", "-", new ActionOutcome(false, "Karakter verisi yok.", 0) { Trace = NotSent() });
        var (uid, _, _, _, _) = me.Value;
        // Motion 4 counts as sitting. It is read before sending so the reply rule knows which way
        // the toggle must go.
        var sitting = _world.Read(static (pl, _) => pl is not null && pl.State.Motion == 4);
        // Taken before the send, so any attack at or after the request marks a stand-up as not
        // tied to this request.
        var sentUtc = DateTime.UtcNow;
        var packet = new Packet(0x704F).WriteByte(0x04);
        // The reply is the character's own state update (0x30BF). A sitting character also stands up when attacked,
        // so a stand-up after an attack since the request cannot be tied to this request with certainty.
        var rule = new ReplyRule(0x30BF, p =>
        {
            // Reads move the cursor, so uid must come before the outcome byte. Returning null
            // leaves the packet unmatched, so other 0x30BF updates are ignored.
            if (p.ReadUInt() != uid || p.ReadByte() != 1) return null;   // 0x30BF: own uid first, outcome second
            var motion = p.ReadByte();
            if (!sitting) return motion == 0x04 ? ReplyMatch.Accepted(3, true) : null;   // standing: motion must now be 4
            if (motion == 0x04) return null;                                             // sitting: motion must leave 4
            return AttackedSince(sentUtc)
                ? ReplyMatch.Accepted(3, false, "istekten sonra saldırı da alındı (saldırı alınca da kalkılır)")
                : ReplyMatch.Accepted(3, true);
        });
        var res = await TrackAsync(packet, "Otur/kalk", sitting ? "0x704F [4] (kalk)" : "0x704F [4] (otur)", TimeSpan.FromSeconds(3), ct, rule).ConfigureAwait(false);
        // Read after the wait, only for the message. It is 0 when there is no player data.
        var state = _world.Read(static (pl, _) => pl is null ? (byte)0 : pl.State.Motion);
        var verdict = res.Accepted
            ? (res.Reply!.Value.Certain
                ? $"Sunucu durum güncelledi (0x30BF, hareket={state})"
                : $"Durum güncellendi (0x30BF, hareket={state}) ama {res.Reply!.Value.Why}: ilişkilendirilemedi")
            : NoReply(res, "0x30BF gelmedi");
        return Done("Otur/kalk", "0x704F [4]",
            new ActionOutcome(res.Accepted, verdict, res.Ms) { Trace = TraceOf(0x704F, res) });
    }

    /// <summary>Whether any entity in view attacked the character at or after <paramref name="utc"/>.</summary>
    private bool AttackedSince(DateTime utc) =>
        _world.Read((_, ents) => ents.Values.Any(e => e.LastAttackedMeUtc >= utc));

    /// <summary>Runs <paramref name="work"/> while holding the action lock, so actions against the server do not overlap.</summary>
    public async Task<T> ExclusiveAsync<T>(Func<Task<T>> work, CancellationToken ct)
    {
        // The wait comes before the try, so Release runs only once the lock is held. A cancelled
        // wait throws without releasing.
        await _actionLock.WaitAsync(ct).ConfigureAwait(false);
        try { return await work().ConfigureAwait(false); }
        finally { _actionLock.Release(); }
    }

    /// <summary>Kick a party member (leader only). The member is checked by id and, if given, by the expected name before sending.
    /// The kick counts as certain only when the server's leave broadcast (0x3864 type 3) for that member carries reason 4.</summary>
    public async Task<ActionOutcome> KickPartyMemberAsync(uint memberId, string expectedName, CancellationToken ct)
    {
        // This copy is taken before sending and gives the Before member count.
        var party = _world.PartyCopy();
        var me = _world.Read(static (pl, _) => pl?.Name);
        if (party is null)
            return Done("Partiden at", $"üye {memberId}",
                new ActionOutcome(false, "Partide değilsiniz; istek gönderilmedi.", 0) { Trace = NotSent() });
        var member = party.Members.FirstOrDefault(m => m.MemberId == memberId);
        if (member is null)
            return Done("Partiden at", $"üye {memberId}",
                new ActionOutcome(false, "Bu üye partide değil (ayrılmış olabilir); istek gönderilmedi.", 0) { Trace = NotSent() });
        var detail = $"{member.Name} [{memberId}]";
        // An empty expectedName skips this check. Only the expected name is trimmed, and case is
        // ignored.
        if (!string.IsNullOrEmpty(expectedName) &&
            !string.Equals(member.Name, expectedName.Trim(), StringComparison.OrdinalIgnoreCase))
            return Done("Partiden at", detail,
                new ActionOutcome(false, $"Üye değişti (beklenen '{expectedName}', partide '{member.Name}'); istek gönderilmedi.", 0)
                { Trace = NotSent() });
        var leader = party.Members.FirstOrDefault(m => m.MemberId == party.LeaderId);
        // Leadership is decided by name: the leader entry's name must equal the own name. If
        // either is unknown, nothing is sent.
        if (me is null || leader is null ||
            !string.Equals(leader.Name, me, StringComparison.OrdinalIgnoreCase))
            return Done("Partiden at", detail,
                new ActionOutcome(false, $"Parti lideri siz değilsiniz (lider: {leader?.Name ?? "bilinmiyor"}); yalnız lider atabilir, istek gönderilmedi.", 0)
                { Trace = NotSent() });
        // Checked after the leader check, so a leader cannot kick themselves.
        if (string.Equals(member.Name, me, StringComparison.OrdinalIgnoreCase))
            return Done("Partiden at", detail,
                new ActionOutcome(false, "Kendinizi atamazsınız ('Partiden ayrıl' kullanın); istek gönderilmedi.", 0) { Trace = NotSent() });

        var packet = new Packet(0x7063).WriteUInt(memberId);
        // The acknowledgement is the server's party broadcast 0x3864 type=3 [3][UInt member][Byte reason], 4 = kicked.
        var rule = new ReplyRule(0x3864, r =>
        {
            // Type comes first, then member id. Any other type or member returns null, so other
            // party broadcasts do not end the wait.
            if (r.ReadByte() != 3 || r.ReadUInt() != memberId) return null;   // only the leave broadcast of that member
            // A broadcast without a reason byte still shows the member left. It is accepted, but
            // as uncertain.
            if (r.Remaining == 0) return ReplyMatch.Accepted(3, false, "üye partiden çıktı ama neden kodu gelmedi");
            var reason = r.ReadByte();
            return reason == 4 ? ReplyMatch.Accepted(3, true)
                : ReplyMatch.Accepted(3, false, $"üye partiden çıktı ama neden kodu {reason} (atılma = 4 değil)");
        });
        var res = await TrackAsync(packet, "Partiden at", detail, TimeSpan.FromSeconds(5), ct, rule).ConfigureAwait(false);
        // Only a certain acceptance counts as success in the outcome below. An uncertain one is
        // reported with its reason.
        var reasonLine = res.Accepted && res.Reply!.Value.Certain
            ? "Sunucu atılmayı bildirdi (0x3864 tür 3, neden 4)"
            : res.Accepted ? "Üye partiden çıktı ama atılma doğrulanamadı: " + res.Reply!.Value.Why
            : NoReply(res, "5 sn içinde üyenin ayrıldığı bildirilmedi (0x3864 tür 3 gelmedi)");
        var partyAfter = _world.PartyCopy();
        return Done("Partiden at", detail,
            new ActionOutcome(res.Accepted && res.Reply!.Value.Certain, reasonLine, res.Ms,
                Before: $"partide {party.Members.Count} üye", After: partyAfter is null ? "parti yok" : $"partide {partyAfter.Members.Count} üye")
            { Trace = TraceOf(0x7063, res) });
    }

    /// <summary>
    /// Both sides are trimmed and case is ignored. A null on either side never matches, so an
    /// unknown name never counts as the same.
    /// </summary>
    private static bool SamePartyName(string? a, string? b) =>
        a is not null && b is not null && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
    /// <summary>Leave the party (0x7061) and verify the result within <see cref="LeaveTimeout"/>: success only when the party data
    /// is gone afterwards. Replies on 0x3864 count as type 1 (result) or as type 3 (leave broadcast) for the own member id.</summary>
    public async Task<ActionOutcome> LeavePartyCheckedAsync(CancellationToken ct)
    {
        var party = _world.PartyCopy();
        var me = _world.Read(static (pl, _) => pl?.Name);
        if (party is null)
            return Done("Partiden ayrıl", "-", new ActionOutcome(false, "Partide değilsiniz; istek gönderilmedi.", 0) { Trace = NotSent() });

        // Null when the own name is not among the members. Then only type 1 replies can match.
        var myId = party.Members.FirstOrDefault(m => SamePartyName(m.Name, me))?.MemberId;
        var detail = $"parti #{party.PartyId} ({party.Members.Count} üye)";
        var rule = new ReplyRule(0x3864, r =>
        {
            // Type 1 (result) is accepted with a lower weight; type 3 only for the own member id.
            var typ = r.ReadByte();
            if (typ == 1) return ReplyMatch.Accepted(2, true);
            if (typ != 3 || myId is null || r.ReadUInt() != myId) return null;
            return ReplyMatch.Accepted(3, true);
        });
        var res = await TrackAsync(new Packet(0x7061), "Partiden ayrıl", detail,
            LeaveTimeout, ct, rule).ConfigureAwait(false);
        var gone = _world.PartyCopy();
        // Success rests on the party data being gone, not on the reply. A reply with the party
        // still present fails, and a cleared party without a matched reply still succeeds. NotSent
        // is excluded so a party cleared while nothing was sent is not counted.
        var certain = gone is null && res.Kind != ResolutionKind.NotSent;
        var verdict = certain && res.Accepted
            ? "Sunucu partiden çıkışı bildirdi (0x3864); parti verisi silindi"
            : certain ? "Parti verisi silindi (sunucu 0x3864) ama yanıt bu isteğe tekil bağlanamadı"
            : res.Accepted
                ? "0x3864 geldi ama parti verisi hâlâ duruyor (çıkış doğrulanamadı)"
                : NoReply(res, $"{LeaveTimeout.TotalSeconds:0} sn içinde sunucu çıkışı bildirmedi (0x3864 gelmedi); hâlâ partidesiniz");
        return Done("Partiden ayrıl", detail,
            new ActionOutcome(certain, verdict, res.Ms,
                Before: $"partide {party.Members.Count} üye", After: gone is null ? "parti yok" : $"partide {gone.Members.Count} üye")
            { Trace = TraceOf(0x7061, res) });
    }
    /// <summary>Invite a visible player: 0x7060 with the party type when not in a party, 0x7062 otherwise. The reply is the opcode + 0x4000
    /// with 1 = accepted; an accepted invite counts as confirmed only once the target shows up in the party data.</summary>
    public async Task<ActionOutcome> InvitePartyCheckedAsync(uint playerUid, byte partyType, CancellationToken ct)
    {
        // The name comes only from a visible entity, and only while own player data exists.
        var target = _world.Read((pl, ents) => pl is not null && ents.TryGetValue(playerUid, out var e) ? e.Name : null);
        var detail = $"{target ?? playerUid.ToString(CultureInfo.InvariantCulture)} [{playerUid}] (tür {partyType}: {PartyTexts.TypeName(partyType)})";
        if (target is null)
            return Done("Parti daveti", detail,
                new ActionOutcome(false, "Oyuncu görüş alanında değil (oyuncu varlığı yok); davet gönderilmedi.", 0) { Trace = NotSent() });
        var party = _world.PartyCopy();
        var me = _world.Read(static (pl, _) => pl?.Name);
        if (party is not null)
        {
            if (party.Members.Any(m => string.Equals(m.Name, target, StringComparison.OrdinalIgnoreCase)))
                return Done("Parti daveti", detail,
                    new ActionOutcome(false, $"{target} zaten partide; davet gönderilmedi.", 0) { Trace = NotSent() });
            var leader = party.Members.FirstOrDefault(m => m.MemberId == party.LeaderId);
            // A non-leader may invite only when setting bit 4 is set, as the message states.
            if (!SamePartyName(leader?.Name, me) && (party.Setting & 4) == 0)
                return Done("Parti daveti", detail,
                    new ActionOutcome(false, $"Lider siz değilsiniz (lider: {leader?.Name ?? "bilinmiyor"}) ve parti türü üyelerin davetine izin vermiyor; davet gönderilmedi.", 0) { Trace = NotSent() });
            // Capacity comes from the party setting. At or above the limit, nothing is sent.
            if (party.Members.Count >= PartySettings.MaxMembers(party.Setting))
                return Done("Parti daveti", detail,
                    new ActionOutcome(false, $"Parti dolu ({party.Members.Count}/{PartySettings.MaxMembers(party.Setting)}); davet gönderilmedi.", 0) { Trace = NotSent() });
        }
        var inParty = party is not null;
        ushort opcode = inParty ? (ushort)0x7062 : (ushort)0x7060;
        // Reply opcode = request + 0x4000. For example, 0x7060 → 0xB060 and 0x7062 → 0xB062.
        var reply = (ushort)(opcode + 0x4000);
        var packet = new Packet(opcode).WriteUInt(playerUid);
        // The party type is sent only when a new party is formed. In a party, the note below
        // records the existing setting instead.
        if (!inParty) packet.WriteByte(partyType);
        var rule = new ReplyRule(reply, r =>
            r.ReadByte() == 0x01 ? ReplyMatch.Accepted(1, true) : ReplyMatch.Rejected(1, Code(r)));
        // The outgoing invite is recorded in the world and its final state is noted on every path.
        var note = _world.NoteOutgoingInvite(playerUid, target!, inParty ? party!.Setting : partyType);
        Resolution res;
        try
        {
            res = await TrackAsync(packet, "Parti daveti", detail, InviteReplyTimeout, ct, rule).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation still closes the note as TimedOut before rethrowing, so the recorded
            // invite is never left open.
            _world.NoteOutgoingInviteResult(note, PartyOutgoingInviteState.TimedOut, null);
            throw;
        }
        var confirmed = false;
        if (res.Accepted)
        {
            // Accepted by the server: wait up to PartyDataWait for the target to appear in the party data.
            try { await WaitForAsync(() => _world.PartyCopy() is { } p && p.Members.Any(
                    m => SamePartyName(m.Name, target)), PartyDataWait, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { /* fall through to the final check below */ }
            // This check runs even after caller cancellation, so the recorded state matches the
            // party data at that moment.
            confirmed = _world.PartyCopy() is { } pp && pp.Members.Any(m => SamePartyName(m.Name, target));
        }
        // AcceptedNoData means the server said yes but the target never appeared in the party
        // data.
        _world.NoteOutgoingInviteResult(note,
            confirmed ? PartyOutgoingInviteState.Joined
            : res.Accepted ? PartyOutgoingInviteState.AcceptedNoData
            : res.Rejected ? PartyOutgoingInviteState.Refused
            : PartyOutgoingInviteState.TimedOut,
            res.Rejected ? res.Reply!.Value.ErrorCode : null);
        var verdict = confirmed ? $"Davet kabul edildi (0x{reply:X4} [1]); {target} parti verisinde"
            : res.Accepted ? $"Sunucu kabul etti (0x{reply:X4} [1]) ama {target} {PartyDataWait.TotalSeconds:0} sn içinde parti verisinde görünmedi"
            : res.Rejected ? $"Davet reddedildi/başarısız (0x{reply:X4}{PartyTexts.InviteCode(res.Reply!.Value.ErrorCode)})"
            : NoReply(res, $"{InviteReplyTimeout.TotalSeconds:0} sn içinde yanıt yok (karşı taraf yanıtlamadı)");
        var partyAfter = _world.PartyCopy();
        return Done("Parti daveti", detail,
            new ActionOutcome(confirmed, verdict, res.Ms, Before: party is null ? "parti yok" : $"partide {party.Members.Count} üye",
                After: partyAfter is null ? "parti yok" : $"partide {partyAfter.Members.Count} üye")
            { Trace = TraceOf(opcode, res) });
    }
    /// <summary>Answer an invitation shown to the user. With an inviter given, only the still pending party invitation
    /// of that inviter is answered; without one the general invitation answer is used.</summary>
    public Task<ActionOutcome> RespondInviteFromManagerAsync(bool accept, uint? inviter, CancellationToken ct)
    {
        // If the pending invitation is no longer the party invitation of this inviter, nothing is sent.
        if (inviter is not { } id) return RespondInviteAsync(accept, ct);
        // Read once; this same instance is passed on, so ClearInviteIf compares against exactly
        // what was checked.
        var pending = _world.PendingInvite;
        // Types 2 and 3 are party invitations. Any other type, or another inviter, means the
        // invitation on screen is stale.
        if (pending is not { Type: 2 or 3 } || pending.PlayerUniqueId != id)
            return Task.FromResult(Done("Davet yanıtı", NameOf(id),
                new ActionOutcome(false, "Ekranda görülen parti daveti artık bekleyen davet değil (yanıtlandı, düştü ya da başka bir davet/istek geldi); yanıt gönderilmedi.", 0)
                { Trace = NotSent() }));
        return RespondPartyInviteAsync(pending, accept, ct);
    }

    /// <summary>Answer a pending party invitation (0x3080). Decline = [2][0x2C0C], sent without a known server reply;
    /// accept = [1][1], confirmed when party data (0x3065) arrives. Nothing is sent unless the invitation is still the pending one.</summary>
    public async Task<ActionOutcome> RespondPartyInviteAsync(PendingInvite expected, bool accept, CancellationToken ct)
    {
        var who = NameOf(expected.PlayerUniqueId);
        if (expected.Type is not (2 or 3))   // only party invitations
            return Done("Davet yanıtı", who,
                new ActionOutcome(false, $"Parti daveti değil (tür {expected.Type}); yanıt gönderilmedi.", 0) { Trace = NotSent() });
        // The pending invitation is cleared before anything is sent. When it no longer matches,
        // nothing is sent, so the same invitation is not answered twice.
        if (!_world.ClearInviteIf(expected))
            return Done("Davet yanıtı", who,
                new ActionOutcome(false, "Bu davet artık bekleyen davet değil (yanıtlandı, düştü ya da yenisi geldi); yanıt gönderilmedi.", 0) { Trace = NotSent() });
        var packet = new Packet(0x3080);
        if (!accept)
        {
            // 11276 is 0x2C0C.
            packet.WriteByte(2).WriteUShort(11276);   // 0x2C0C: decline code
            // False means the game session is closed, and the result reports nothing sent.
            if (!await SendOwnAsync(packet, ct).ConfigureAwait(false))
                return Done("Davet yanıtı", $"{who}: ret", new ActionOutcome(false, "Oyun oturumu kapalı; yanıt gönderilmedi.", 0) { Trace = NotSent() });
            // No separate server reply to a decline is known, so the decline is reported as sent only.
            return Done("Davet yanıtı", $"{who}: ret", new ActionOutcome(true, "Ret gönderildi (0x3080 [2][0x2C0C]); sunucunun rete ayrı yanıtı bilinmiyor", 0)
            { Trace = SentOnly(0x3080, "rete ayrı yanıt yok (OasisBot ve eski kayıtlarda örnek yok)") });
        }
        packet.WriteByte(1).WriteByte(1);
        // Acceptance is confirmed by the arrival of party data (0x3065).
        var rule = new ReplyRule(0x3065, _ => ReplyMatch.Accepted(1, true));
        var res = await TrackAsync(packet, "Davet yanıtı", $"{who}: kabul", PartyDataWait, ct, rule).ConfigureAwait(false);
        return Done("Davet yanıtı", $"{who}: kabul",
            new ActionOutcome(res.Accepted,
                res.Accepted ? "Partiye katılındı (0x3065 parti verisi geldi)" : NoReply(res, $"Kabul gönderildi; {PartyDataWait.TotalSeconds:0} sn içinde parti verisi gelmedi"), res.Ms)
            { Trace = TraceOf(0x3080, res) });
    }

    /// <summary>Party matching: dispatches the command to list, join, post, delete or answer a join request.</summary>
    public Task<ActionOutcome> PartyMatchingAsync(PartyMatchingCommand command, CancellationToken ct) => command.Op switch
    {
        PartyMatchingOp.List => PartyMatchingListAsync(command.Page, ct),
        PartyMatchingOp.Join => PartyMatchingJoinAsync(command.EntryId, ct),
        PartyMatchingOp.Post => PartyMatchingPostAsync(command, ct),
        PartyMatchingOp.Delete => PartyMatchingDeleteAsync(ct),
        PartyMatchingOp.AcceptRequest => RespondMatchingRequestAsync(command.RequestId, command.RequestType, true, ct),
        PartyMatchingOp.RejectRequest => RespondMatchingRequestAsync(command.RequestId, command.RequestType, false, ct),
        _ => Task.FromResult(Done("Parti eşleştirme", command.Op.ToString(), new ActionOutcome(false, $"Bilinmeyen işlem {command.Op}.", 0) { Trace = NotSent() })),
    };

    /// <summary>Request a page of the party matching board (0x706C). The reply 0xB06C must start with 1 and carry the requested page.</summary>
    public async Task<ActionOutcome> PartyMatchingListAsync(byte page, CancellationToken ct)
    {
        var packet = new Packet(0x706C).WriteByte(page);
        var rule = new ReplyRule(0xB06C, r =>
        {
            if (r.ReadByte() != 0x01) return ReplyMatch.Rejected(1, Code(r));
            // The second byte is the page ([1][sayfa][toplam][adet], as OnPartyMatchingList reads it).
            // A different page is still accepted, but as uncertain and with weight 1.
            return r.ReadByte() == page ? ReplyMatch.Accepted(3, true)
                : ReplyMatch.Accepted(1, false, "yanıttaki sayfa istenen sayfa değil");
        });
        // Pages are zero-based on the wire and shown one-based: page 0 is shown as "sayfa 1".
        var res = await TrackAsync(packet, "Eşleştirme listesi", $"sayfa {page + 1}", TimeSpan.FromSeconds(5), ct, rule).ConfigureAwait(false);
        // Read after the wait for the message. When null, the text shows "?" and 0 entries.
        var sayfa = _world.MatchingPage;
        return Done("Eşleştirme listesi", $"sayfa {page + 1}",
            new ActionOutcome(res.Accepted, res.Accepted
                ? $"Liste alındı: sayfa {sayfa?.PageText ?? "?"}, {sayfa?.Entries.Count ?? 0} ilan (0xB06C)"
                : res.Rejected ? $"Sunucu reddetti (0xB06C hata {res.Reply!.Value.ErrorCode?.ToString() ?? "?"})"
                : NoReply(res, "5 sn içinde 0xB06C gelmedi"), res.Ms) { Trace = TraceOf(0x706C, res) });
    }
    /// <summary>Remove the own party matching entry registered in this session (0x706B with the entry id, reply 0xB06B).</summary>
    public async Task<ActionOutcome> PartyMatchingDeleteAsync(CancellationToken ct)
    {
        // Only an entry registered in this session is known. When there is none, nothing is sent.
        var own = _world.MatchingEntry;
        if (own is null)
            return Done("Eşleştirme ilanı kaldır", "-", new ActionOutcome(false, "Kayıtlı ilan yok (bu oturumda verilmedi ya da kaldırıldı); istek gönderilmedi.", 0) { Trace = NotSent() });
        var packet = new Packet(0x706B).WriteUInt(own.Id);
        var rule = new ReplyRule(0xB06B, r =>
            r.ReadByte() == 0x01 ? ReplyMatch.Accepted(1, true) : ReplyMatch.Rejected(1, Code(r)));
        var res = await TrackAsync(packet, "Eşleştirme ilanı kaldır", $"#{own.Id}", TimeSpan.FromSeconds(5), ct, rule).ConfigureAwait(false);
        return Done("Eşleştirme ilanı kaldır", $"#{own.Id}",
            new ActionOutcome(res.Accepted, res.Accepted ? "Sunucu ilanı kaldırdı (0xB06B [1])"
                : res.Rejected ? $"Sunucu reddetti (0xB06B hata {res.Reply!.Value.ErrorCode?.ToString() ?? "?"})" : NoReply(res, "5 sn içinde 0xB06B gelmedi"), res.Ms)
            { Trace = TraceOf(0x706B, res) });
    }
}
