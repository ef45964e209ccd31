/*
 * Sends three kinds of game request and reports each result as an ActionOutcome: opening a sale
 * stall, opening storage through an NPC, and posting or updating a party-matching entry. Each
 * action first checks local world state and returns a not-sent outcome without using the network
 * when a rule fails. The stall flow runs in a fixed order. It validates the items, checks the gate
 * for every request kind it will send, creates the stall (new stalls only), sends one add request
 * per item, then sends the set-open request. It rereads the stall snapshot before each add and
 * after all adds. Storage and matching each send a tracked request and wait for a matching reply
 * within a timeout.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using Alrorex.Protocol;
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

public sealed partial class GameActions
{
    /// <summary>Tezgâh kurar: açıklama (yeni tezgâhta), satılacak eşyaların tezgâh yerlerine
    /// eklenmesi, ardından satışa açılış. Her eşya eklenmeden önce denetlenir; uymayanlar
    /// satışa konmaz ve sonuç metninde listelenir.</summary>
    public async Task<ActionOutcome> OpenStallAsync(string title, IReadOnlyList<StallCommandItem> items,
        BotSettings protection, string label = "Tezgâh kur", bool keepRules = false,
        CancellationToken ct = default, bool byUser = false)
    {
        // A null title becomes empty before trimming, and the trimmed text is what gets checked,
        // sent and shown.
        var text = (title ?? string.Empty).Trim();
        var detail = $"'{text}', {items.Count} eşya";

        var me = Me();
        if (me is null)
            return StallNotSent(label, detail, "karakter verisi yok (dünyaya giriş doğrulanmadı).");
        if (!me.Value.Alive)
            return StallNotSent(label, detail, "karakter ölü.");

        var before = _world.StallInfo();
        // Opening or Closing means an earlier stall request is still waiting for its reply, so
        // nothing new is sent until that state changes.
        if (before.State is StallState.Closing or StallState.Opening)
            return StallNotSent(label, detail, $"tezgâh şu an '{before.State}' durumunda; yanıt bekleniyor.");
        if (before.State == StallState.Open && before.Selling)
            return StallNotSent(label, detail, "tezgâh zaten açık ve satışta.");

        // An open stall that is not selling only needs to be set to selling. The title check and
        // create request apply only to a new stall.
        var reopen = before.State == StallState.Open;
        if (!reopen)
        {
            var problem = StallMath.TitleProblem(text);
            if (problem is not null)
                return StallNotSent(label, detail, $"{problem}.");
        }
        // Boş liste + boş tezgâh reddedilir.
        if (items.Count == 0 && before.Items.Count == 0)
            return StallNotSent(label, detail, "satış listesi boş: kullanıcının seçmediği eşya satılmaz, varsayılan liste yok.");
        // Starts from the bag slots already on the stall and grows with each accepted item. It
        // goes to StallItemProblem along with the amount already accepted for the same item id, so
        // the check can account for earlier entries in this call.
        var seen = before.Items.Select(i => i.SourceSlot).ToHashSet();
        var toAdd = new List<StallCommandItem>();
        var notAdded = new List<string>();
        var addedPerItem = new Dictionary<uint, int>();
        foreach (var item in items)
            if (toAdd.Count + before.Items.Count >= 10)
            {
                // The 10-slot limit counts items already on the stall. With 7 on the stall and 3
                // accepted, every later entry is reported as full without being checked.
                notAdded.Add($"{ItemText(_world.Refs, item)}: tezgâh dolu (10 yer)");
            }
            else
            {
                var problem = StallItemProblem(item, protection, keepRules, seen,
                    addedPerItem.GetValueOrDefault(item.ExpectedItemId));
                if (problem is not null)
                {
                    notAdded.Add(problem);
                    continue;
                }
                toAdd.Add(item);
                seen.Add(item.BagSlot);
                // Amounts are summed per expected item id. Two entries of the same id with amounts
                // 20 and 30 leave 50, which is passed to the check for a third entry.
                addedPerItem[item.ExpectedItemId] = addedPerItem.GetValueOrDefault(item.ExpectedItemId) + item.Amount;
            }
        var notAddedText = notAdded.Count == 0 ? string.Empty : " Satışa konmayanlar: " + string.Join("; ", notAdded) + ".";
        // Rejects only when nothing new passed and the stall is also empty. A stall that already
        // holds items goes on to the set-open step with nothing to add.
        if (toAdd.Count == 0 && before.Items.Count == 0)
            return StallNotSent(label, detail, "satışa konabilecek eşya yok." + notAddedText,
                note: "Worker son denetimi: hiçbir eşya geçmedi");
        // The list names exactly the requests this run will send. StallGateProblem sees them all
        // before anything goes out, so a closed gate stops the action before the create request.
        var gateKinds = new List<StallRequestKind>();
        if (!reopen)
            gateKinds.Add(StallRequestKind.Create);
        if (toAdd.Count > 0)
            gateKinds.Add(StallRequestKind.AddItem);
        gateKinds.Add(StallRequestKind.SetOpen);
        var gateProblem = StallGateProblem(gateKinds);
        if (gateProblem is not null)
            return StallNotSent(label, detail, gateProblem + notAddedText,
                note: "kapı kapalı: tezgâh istek biçimi ALROREX'da doğrulanmadı (gerçek 0x70B1/0x70BA/0x70B2 örneği yok)");

        if (!reopen)
        {
            // The world is told about the create request before it is sent, and is given the
            // failure message if the server does not accept it.
            _world.StallRequestStarting(StallRequestKind.Create, text, byUser);
            var (created, createOutcome) = await StallSendAsync(StallRequestKind.Create,
                StallCreateRequest(text), $"'{text}'", ct).ConfigureAwait(false);
            if (!created)
            {
                _world.StallRequestFailed(StallRequestKind.Create,
                    "Tezgâh kurulamadı: " + createOutcome.Message);
                return Done(label, detail, new ActionOutcome(false,
                    "Tezgâh kurulamadı: " + createOutcome.Message + notAddedText,
                    createOutcome.ResponseMs)
                {
                    Trace = createOutcome.Trace is { } createTrace ? createTrace with { LedgerId = 0 } : null
                });
            }
        }

        var planned = 0;
        var addFailures = new List<string>();
        foreach (var item in toAdd)
        {
            var current = _world.StallInfo();
            // Picks the lowest slot index from 0 to 9 that no current stall item uses. With items
            // in slots 0, 1 and 3 it picks 2. byte.MaxValue marks that all ten are taken.
            var slot = Enumerable.Range(0, 10).Select(i => (byte)i)
                .FirstOrDefault(s => current.Items.All(e => e.Slot != s), byte.MaxValue);
            if (slot == byte.MaxValue)
            {
                addFailures.Add($"{ItemText(_world.Refs, item)}: tezgâh dolu");
                continue;
            }
            // Rechecks each item against a fresh snapshot's source slots. The per-item total is
            // left out, so this check uses the method's default for that argument.
            var problem = StallItemProblem(item, protection, keepRules,
                current.Items.Select(i => i.SourceSlot).ToHashSet());
            if (problem is not null)
            {
                addFailures.Add(problem);
                continue;
            }
            // The price sent is the slot total from StallMath.Total for the amount and unit price,
            // not the unit price itself. The ! throws if Total returns null. The amount is cast to
            // ushort in the request.
            var price = StallMath.Total(item.Amount, item.UnitPrice)!.Value;
            var (added, add) = await StallSendAsync(StallRequestKind.AddItem,
                StallAddItemRequest(slot, item.BagSlot, (ushort)item.Amount, price),
                $"{ItemText(_world.Refs, item)} → tezgâh yeri {slot}, yer fiyatı {StallMath.Gold(price)}", ct).ConfigureAwait(false);
            // planned counts only the adds that StallSendAsync reports as accepted. Rejected adds
            // are kept with their message for the final text.
            if (added)
                planned++;
            else
                addFailures.Add($"{ItemText(_world.Refs, item)}: {add.Message}");
        }

        // The count covers every item now on the stall, including ones from before this call. When
        // it is zero the stall stays created but is not set to selling.
        var snapshotAfterAdds = _world.StallInfo();
        // The stall was already created at this point. With no items it is not set to selling,
        // and the message tells the user to close it.
        if (snapshotAfterAdds.Items.Count == 0)
        {
            return Done(label, detail, new ActionOutcome(false,
                "Tezgâh kuruldu ama hiçbir eşya eklenemedi (" + string.Join("; ", addFailures)
                + "); satışa açılmadı. Kapatmak için 'Tezgâhı kapat'." + notAddedText, 0)
            { Trace = new ActionTraceInfo { Correlation = ActionCorrelation.Unmatched, CorrelationNote = "alt istekler ayrı kayıtlarda" } });
        }
        // Set-open is sent once. The action's success is this request's result, even when some
        // adds failed, and those failures are added to the message.
        var (opened, open) = await StallSendAsync(StallRequestKind.SetOpen, StallSetOpenRequest(true),
            $"satışa aç ({snapshotAfterAdds.Items.Count} yer)", ct).ConfigureAwait(false);
        var failureText = addFailures.Count == 0 ? string.Empty : " Eklenemeyenler: " + string.Join("; ", addFailures) + ".";
        return Done(label, detail, new ActionOutcome(opened, opened
            ? $"Tezgâh satışa açıldı (açılış onayı 0xB0BA tür 5; {StallSourceNote}): {snapshotAfterAdds.Items.Count} yer, bu istekte {planned} eşya eklendi.{failureText}{notAddedText}"
            : $"Satışa açılamadı: {open.Message}.{failureText}{notAddedText}", open.ResponseMs)
        {
            Trace = open.Trace is { } openTrace ? openTrace with { LedgerId = 0 } : null
        });
    }

    /// <summary>Depoyu açar: depo verisi henüz yoksa önce ister, sonra NPC ile konuşur.</summary>
    public async Task<ActionOutcome> OpenStorageAsync(uint npcUid, CancellationToken ct = default)
    {
        // The stopwatch covers both the optional data request and the NPC talk, so the reported
        // time is the whole action.
        var sw = Stopwatch.StartNew();
        // Storage data is requested only when the world has none yet. A 0x3048 reply within 6
        // seconds counts as accepted, and without it the talk step is skipped.
        if (!_world.StorageLoaded)
        {
            var req = new Packet(0x7038, encrypted: false)
                .WriteUInt(npcUid).WriteByte(0);
            var r = await TrackAsync(req, "Depo aç", NameOf(npcUid), TimeSpan.FromSeconds(6), ct,
                new ReplyRule(0x3048, p => ReplyMatch.Accepted(1))).ConfigureAwait(false);
            if (!r.Accepted)
                return Done("Depo aç", NameOf(npcUid), new ActionOutcome(false,
                    NoReply(r, "Depo verisi (0x3048) gelmedi"), (int)sw.ElapsedMilliseconds) { Trace = TraceOf(0x7038, r) });
        }
        var talk = await TalkAsync(npcUid, 3, ct).ConfigureAwait(false);
        // Capacity and item count are read after the talk, so the success text shows whatever the
        // world holds at that point.
        var (capacity, gold, items) = _world.StorageSnapshot();
        return Done("Depo aç", NameOf(npcUid), new ActionOutcome(talk.Success,
            talk.Success ? $"Depo açıldı: kapasite {capacity}, {items.Count} eşya"
                         : $"Depo penceresi açılamadı ({talk.Message})", (int)sw.ElapsedMilliseconds)
        {
            Trace = talk.Trace is { } talkTrace ? talkTrace with { LedgerId = 0 } : null
        });
    }

    /// <summary>Parti eşleştirme ilanı verir ya da günceller; sunucu onayı gelmeden başarı denmez.</summary>
    public async Task<ActionOutcome> PartyMatchingPostAsync(PartyMatchingCommand c, CancellationToken ct = default)
    {
        var own = _world.MatchingEntry;
        // An existing own entry turns the action into an update, which changes the label, the
        // request opcode and the id sent.
        bool change = own is not null;
        var label = change ? "Eşleştirme ilanı güncelle" : "Eşleştirme ilanı ver";
        var title = (c.Title ?? string.Empty).Trim();
        var detail = $"'{title}' ({PartyTexts.Purpose((byte)c.Purpose)}, {c.MinLevel}~{c.MaxLevel}, tür {c.PartyType})";
        // Local bounds are checked first: a trimmed title of 1 to 60 characters, a minimum level
        // of at least 1 and no higher than the maximum, and a defined purpose. PostProblem then
        // checks against the game's maximum level.
        if (title.Length > 60 || title.Length == 0
            || c.MinLevel < 1 || c.MinLevel > c.MaxLevel
            || !Enum.IsDefined(c.Purpose))
            return Done(label, detail, new ActionOutcome(false,
                $"İlan değerleri geçersiz (başlık 1–{60} karakter, seviye aralığı); istek gönderilmedi.", 0) { Trace = NotSent() });
        var capProblem = PartyMatchingSettings.PostProblem(title, c.MinLevel, c.MaxLevel, GameMaxLevel());
        if (capProblem is not null)
            return Done(label, detail, new ActionOutcome(false, capProblem + " İstek gönderilmedi.", 0) { Trace = NotSent() });
        // Partideyken yalnız lider ilan verir/günceller; lider değilsen istek gönderilmez.
        var party = _world.PartyCopy();
        var meName = _world.Read((pl, _) => pl?.Name);
        // The leader is the member whose id is the party's leader id, and names are compared
        // ignoring case. Anyone not in a party may post.
        if (party is not null
            && !string.Equals(party.Members.FirstOrDefault(m => m.MemberId == party.LeaderId)?.Name, meName, StringComparison.OrdinalIgnoreCase))
            return Done(label, detail, new ActionOutcome(false,
                "Partidesiniz ama lider değilsiniz; ilanı yalnız lider verir. İstek gönderilmedi.", 0) { Trace = NotSent() });
        // İlan kimliği yalnız güncellemede gider; yeni ilanda 0.
        ushort req = change ? (ushort)0x706A : (ushort)0x7069;
        var p = new Packet(req, encrypted: false);
        // Payload order: the entry id (the own id on update, 0 for a new post), a zero uint, party
        // type, purpose, minimum level, maximum level, then the title.
        p.WriteUInt(own?.Id ?? 0).WriteUInt(0).WriteByte(c.PartyType)
        .WriteByte((byte)c.Purpose).WriteByte(c.MinLevel).WriteByte(c.MaxLevel)
        .WriteString(title);
        var r = await TrackAsync(p, label, detail, TimeSpan.FromSeconds(5), ct,
            new ReplyRule((ushort)(req + 0x4000), m =>
            {
                // Replies shorter than 4 bytes return null, so they do not count as a match. The
                // id is recorded as the server action id only for a new post and only when it is
                // non-zero.
                if (m.Remaining < 4) return null;
                var id = m.ReadUInt();
                return ReplyMatch.Accepted(1, serverActionId: own is null && id != 0 ? id : null);
            })).ConfigureAwait(false);
        // The entry is read again after the reply so the outcome can show both the before and
        // after ids.
        var after = _world.MatchingEntry;
        return Done(label, detail, new ActionOutcome(r.Accepted,
            r.Accepted ? $"Sunucu ilanı {(change ? "güncelledi" : "aldı")} (0x{req + 0x4000:X4} [1]; ilan #{after?.Id})"
            : r.Rejected ? $"Sunucu reddetti (0x{req + 0x4000:X4} hata {r.Reply!.Value.ErrorCode?.ToString() ?? "?"})"
                         : NoReply(r, $"5 sn içinde 0x{req + 0x4000:X4} gelmedi"), r.Ms,
            Before: own is null ? "ilan yok" : $"ilan #{own.Id}",
            After: after is null ? "ilan yok" : $"ilan #{after.Id}") { Trace = TraceOf(req, r) });
    }
}
