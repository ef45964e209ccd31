using System.Buffers.Binary;
using System.Text.RegularExpressions;
using Alrorex.GameData;
using Alrorex.Protocol;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

/// <summary>
/// The player's on-demand actions: party matching and the personal stall.
/// </summary>
public sealed partial class GameActions
{
    /// <summary>Match-by-ID join: sends 0x706D with the entry id and waits for
    /// 0xB06D. A failure record or a status other than 1 rejects; after an
    /// acceptance, the party data (0x3065) arriving is what proves membership.</summary>
    public async Task<ActionOutcome> PartyMatchingJoinAsync(uint entryId, CancellationToken ct)
    {
        const string Kind = "Eşleştirme ilanına katıl";
        if (entryId == 0)
            return Done(Kind, "#0", new ActionOutcome(false, "İlan numarası yok; istek gönderilmedi."){ Trace = NotSent() });

        // Already in a party: refuse locally, nothing is sent.
        if (_world.PartyCopy() != null)
            return Done(Kind, $"#{entryId}", new ActionOutcome(false, "Zaten partidesiniz; katılma isteği gönderilmedi."){ Trace = NotSent() });
        var request = new Packet(0x706D).WriteUInt(entryId);
        var rule = new ReplyRule(0xB06D, r =>
        {
            if (r.ReadByte() != 0x01) // failure — reason word
                return ReplyMatch.Rejected(1, Code(r));
            // Success record: ok, then the status byte — 1 joined, anything else a
            // refusal carrying that status.
            if (r.Remaining == 0) return ReplyMatch.Rejected(1);
            var status = r.ReadByte();
            return status == 0x01 ? ReplyMatch.Accepted(1)
                : ReplyMatch.Rejected(1, status);
        });
        var res = await TrackAsync(request, Kind, $"#{entryId}", MatchingJoinTimeout, ct, rule).ConfigureAwait(false);
        // Reason words from a failure record and status bytes from a success record both go
        // through this one mapping. Null comes from a success record that ends after its ok byte.
        var why = res.Rejected ? res.Reply!.Value.ErrorCode switch
        {
            0 => "lider reddetti",
            2 => "lider yanıt vermedi",
            null => "ret",
            var code => $"hata {code}",
        } : null;
        // Wait for the party data (0x3065) instead of trusting the ack alone.
        var joined = false;
        if (res.Accepted)
        {
            // A caller cancellation only ends the wait early. Membership is still read from the
            // world below instead of propagating the cancellation.
            try { await WaitForAsync(() => _world.PartyCopy() != null, PartyDataWait, ct).ConfigureAwait(false); } catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            joined = _world.PartyCopy() != null;
        }
        // Joined is true only when both the acceptance and the party data are present. An
        // acceptance without party data is reported as unverified, not as joined.
        return Done(Kind, $"#{entryId}", new ActionOutcome(joined,
            joined ? "Lider kabul etti (0xB06D [1][1]) ve parti verisi geldi (0x3065): partiye katılındı"
                : res.Accepted ? $"Lider kabul etti (0xB06D [1][1]) ama {PartyDataWait.TotalSeconds:0} sn içinde parti verisi gelmedi (katılım doğrulanamadı)"
                : res.Rejected ? $"Katılınamadı: {why} (0xB06D)" : NoReply(res, $"{MatchingJoinTimeout.TotalSeconds:0} sn içinde 0xB06D gelmedi"),
            res.Ms, "parti yok", joined ? "partide" : "parti yok") { Trace = TraceOf(0x706D, res) });
    }

    /// <summary>Highest level the CURRENT reference data backs (the level table's
    /// keys). Falls back to the default cap when nothing is loaded.</summary>
    private int GameMaxLevel() => GameLevelCap(_world.Refs.LevelExp?.Keys);

    /// <summary>The highest level of a level table that runs contiguously from 1;
    /// 150 when the table is missing, empty or has gaps.</summary>
    public static int GameLevelCap(IEnumerable<byte>? levels)
    {
        var list = levels?.ToList();
        // A missing or empty table falls back to the default cap of 150.
        if (list == null || list.Count <= 0) return 150;
        var max = list.Max();
        // Keys are contiguous from 1 exactly when the smallest is 1 and the count equals the
        // largest. For example, keys {1,2,3} give 3, while {1,2,4} has count 3 against a maximum
        // of 4 and falls back to 150. A byte key caps the result at 255.
        return list.Min() == 1 && list.Count == max ? max : 150;
    }

    /// <summary>Answer a pending match-by-ID join request with <c>0x308D</c>
    /// (accept 1, reject 2). Only the CURRENTLY pending request id is ever
    /// answered; any other id never leaves.</summary>
    public async Task<ActionOutcome> RespondMatchingRequestAsync(uint requestId, uint requestType, bool accept, CancellationToken ct)
    {
        var kind = accept ? "Eşleştirme isteğini kabul et" : "Eşleştirme isteğini reddet";
        var pending = _world.MatchingRequest;
        // Only the request currently pending is answered. A stale or unknown id sends nothing.
        if (pending == null || pending.RequestId != requestId)
            return Done(kind, $"#{requestId}", new ActionOutcome(false, "Bu katılım isteği artık bekleyen istek değil; yanıt gönderilmedi."){ Trace = NotSent() });
        var packet = new Packet(0x308D).WriteUInt(requestId).WriteUInt(requestType)
            .WriteByte(accept ? (byte)0x01 : (byte)0x02);
        // The request is cleared before the send. A repeat answer for the same id is refused
        // locally, and the request stays cleared even if the send below fails.
        _world.ClearMatchingRequest(requestId);
        if (!await SendOwnAsync(packet, ct).ConfigureAwait(false))
            return Done(kind, $"#{requestId}", new ActionOutcome(false, "Oyun oturumu kapalı; yanıt gönderilmedi."){ Trace = NotSent() });
        return Done(kind, $"#{requestId}", new ActionOutcome(true,
            accept ? "Kabul gönderildi (0x308D); katılan üye 0x3864 tür 2 ile görünür" : "Ret gönderildi (0x308D)")
        { Trace = SentOnly(0x308D, "ayrı yanıt yok; kabulde üye parti güncellemesiyle (0x3864 tür 2) katılır, istek kimliği taşımaz") });
    }

    // ----- personal stall -----

    /// <summary>Test-only override of the request gate (normally the single
    /// <see cref="StallEvidence.RequestVerified"/> rule), so the packet-shape
    /// tests can check the bytes.</summary>
    internal Func<StallRequestKind, bool>? StallGateOverrideForTests { get; set; }

    /// <summary>Whether the ALROREX 0x70B1/0x70BA/0x70B2 request shape has been
    /// traced against a real exchange, so the matching button/packet may fire.</summary>
    public bool StallRequestAllowed(StallRequestKind kind) =>
        StallEvidence.RequestVerified(kind) || StallGateOverrideForTests?.Invoke(kind) is true;

    /// <summary>The missing-evidence reason of the first request kind that is not
    /// allowed, or null when all of them are.</summary>
    private string? StallGateProblem(IEnumerable<StallRequestKind> kinds)
    {
        foreach (var kind in kinds)
        {
            if (!StallRequestAllowed(kind))
                return StallEvidence.MissingEvidence(kind);
        }
        return null;
    }

    private static string StallLabel(StallCommandKind kind) => kind switch
    {
        StallCommandKind.Open => "Tezgâh aç",
        StallCommandKind.Close => "Tezgâh kapat",
        StallCommandKind.Pause => "Tezgâh satışı durdur",
        StallCommandKind.SetTitle => "Tezgâh başlığı",
        StallCommandKind.AddItem => "Tezgâh eşya ekle",
        StallCommandKind.UpdateItem => "Tezgâh eşya güncelle",
        StallCommandKind.RemoveItem => "Tezgâh eşya çıkar",
        _ => "Tezgâh",
    };

    private ActionOutcome StallNotSent(string kind, string detail, string message, string? note = null) =>
        Done(kind, detail, new ActionOutcome(false, "Gönderilmedi: " + message)
        {
            Trace = new ActionTraceInfo
            {
                Correlation = ActionCorrelation.NotSent,
                CorrelationNote = note ?? "tezgâh ön koşulu ya da kapı",
            },
        });

    /// <summary>One stall command from the player. Refused while the bot runs
    /// (close and pause stay available), and only one stall request is in flight
    /// at a time.</summary>
    public async Task<ActionOutcome> StallAsync(StallCommand command, bool botRunning, CancellationToken ct)
    {
        // Checked before the busy flag is taken, so a cancelled call leaves the flag untouched.
        ct.ThrowIfCancellationRequested();
        var label = StallLabel(command.Kind);
        // Close and pause are still allowed while the bot runs, so a running stall can always be
        // stopped.
        if (botRunning && command.Kind is not StallCommandKind.Close and not StallCommandKind.Pause)
            return StallNotSent(label, "-", "bot çalışırken elle tezgâh işlemi yapılmaz (otomatik tezgâh ya da av ile çakışmasın); önce Botu Durdur. Kapat ve Satışı durdur her zaman kullanılabilir.");
        // The flag is taken before the try, so a refused caller returns without reaching the
        // finally. It never clears the flag held by the request in flight.
        if (Interlocked.CompareExchange(ref _stallBusy, 1, 0) != 0)
            return StallNotSent(label, "-", "önceki tezgâh işleminin yanıtı bekleniyor; ikinci istek gönderilmedi.");
        try
        {
            // A command without protection settings is screened with the strict settings.
            var protection = (command.Protection ?? StallProtection.Strict).ToSettings();
            switch (command.Kind)
            {
                case StallCommandKind.Open:
                    return await OpenStallAsync(command.Title,
                        command.Items ?? Array.Empty<StallCommandItem>(), protection,
                        label, keepRules: false, ct, byUser: true).ConfigureAwait(false);
                case StallCommandKind.Close:
                    return await CloseStallCoreAsync(label, byUser: true, ct).ConfigureAwait(false);
                case StallCommandKind.Pause:
                    return await PauseStallCoreAsync(label, ct).ConfigureAwait(false);
                case StallCommandKind.SetTitle:
                    return await SetStallTitleCoreAsync(label, command.Title, ct).ConfigureAwait(false);
                case StallCommandKind.AddItem:
                    // All four values must be present. Otherwise the case breaks out to the
                    // "missing values" refusal below.
                    if (command is { BagSlot: { } bag, ExpectedItemId: { } expected, Amount: { } amount, Price: { } price })
                        return await AddStallItemCoreAsync(label, new StallCommandItem(bag, expected, amount, price),
                            protection, ct).ConfigureAwait(false);
                    break;
                case StallCommandKind.UpdateItem:
                    if (command is { StallSlot: { } slot, Amount: { } a, Price: { } p })
                        return await UpdateStallItemCoreAsync(label, slot, a, p, ct).ConfigureAwait(false);
                    break;
                case StallCommandKind.RemoveItem:
                    if (command is { StallSlot: { } rs })
                        return await RemoveStallItemCoreAsync(label, rs, ct).ConfigureAwait(false);
                    break;
            }
            // Reached by add, update and remove commands with missing values, and by any kind the
            // switch does not handle.
            return StallNotSent(label, "-", "komutun gerekli değerleri eksik (çanta/tezgâh yeri, beklenen eşya, adet, birim fiyat).");
        }
        finally { Volatile.Write(ref _stallBusy, 0); }
    }

    /// <summary>The automatic stall open: the same open step as the player's
    /// command, with the listing rules kept.</summary>
    public async Task<ActionOutcome> AutoOpenStallAsync(string title,
        IReadOnlyList<StallCommandItem> items, BotSettings settings, CancellationToken ct)
    {
        // Taken outside the try for the same reason as in StallAsync: only the owner of the flag
        // resets it.
        if (Interlocked.CompareExchange(ref _stallBusy, 1, 0) != 0)
            return StallNotSent(StallLabel(StallCommandKind.Open), "otomatik", "önceki tezgâh işleminin yanıtı bekleniyor.");
        try { return await OpenStallAsync(title, items, settings, StallLabel(StallCommandKind.Open), keepRules: true, ct, byUser: false).ConfigureAwait(false); }
        finally { Volatile.Write(ref _stallBusy, 0); }
    }

    /// <summary>The automatic stall close.</summary>
    public async Task<ActionOutcome> AutoCloseStallAsync(CancellationToken ct)
    {
        // Taken outside the try, so only the owner of the flag resets it.
        if (Interlocked.CompareExchange(ref _stallBusy, 1, 0) != 0)
            return StallNotSent(StallLabel(StallCommandKind.Close), "otomatik", "önceki tezgâh işleminin yanıtı bekleniyor.");
        try { return await CloseStallCoreAsync(StallLabel(StallCommandKind.Close), byUser: false, ct).ConfigureAwait(false); }
        finally { Volatile.Write(ref _stallBusy, 0); }
    }

    // ----- request builders (a pure function of the inputs — tested byte for byte) -----

    internal static Packet StallCreateRequest(string title) =>
        new Packet(0x70B1).WriteString(title);

    internal static Packet StallDestroyRequest() =>
        new Packet(0x70B2);

    /// <summary>
    /// Update layout: type 1, stall slot, amount, price, then a zero word.
    /// </summary>
    internal static Packet StallUpdateItemRequest(byte stallSlot, ushort amount, ulong slotPrice) =>
        new Packet(0x70BA)
            .WriteByte(1).WriteByte(stallSlot)
            .WriteUShort(amount).WriteULong(slotPrice).WriteUShort(0);

    /// <summary>
    /// Add layout: type 2, stall slot, bag slot, amount, price, a zero dword and a zero word.
    /// </summary>
    internal static Packet StallAddItemRequest(byte stallSlot, byte bagSlot, ushort amount, ulong slotPrice) =>
        new Packet(0x70BA)
            .WriteByte(2).WriteByte(stallSlot).WriteByte(bagSlot)
            .WriteUShort(amount).WriteULong(slotPrice).WriteUInt(0).WriteUShort(0);

    /// <summary>
    /// Remove layout: type 3, stall slot, then a zero word.
    /// </summary>
    internal static Packet StallRemoveItemRequest(byte stallSlot) =>
        new Packet(0x70BA)
            .WriteByte(3).WriteByte(stallSlot).WriteUShort(0);

    /// <summary>0x70BA type 5: open or pause selling.</summary>
    internal static Packet StallSetOpenRequest(bool open) =>
        new Packet(0x70BA)
            .WriteByte(5).WriteBool(open).WriteUShort(0);

    /// <summary>0x70BA type 7: the stall title.</summary>
    internal static Packet StallRenameRequest(string title) =>
        new Packet(0x70BA)
            .WriteByte(7).WriteString(title);

    // ----- flow plumbing -----

    /// <summary>The EXACT reply rule for one stall request: 0xB0B1/0xB0B2 for
    /// create/destroy, otherwise 0xB0BA carrying the request's update type. An
    /// item update with an echo slot must echo that slot, so a stale or
    /// interleaved reply cannot confirm.</summary>
    private static ReplyRule StallReplyRule(StallRequestKind kind, byte? echoSlot)
    {
        if (kind is StallRequestKind.Create or StallRequestKind.Destroy)
            return new ReplyRule(kind == StallRequestKind.Create ? (ushort)0xB0B1 : (ushort)0xB0B2, r =>
            {
                if (r.ReadByte() != 0x01)
                {
                    // The error word is read only when two bytes remain; otherwise the code is
                    // null and is shown as "kod yok".
                    var code = r.Remaining >= 2 ? (int?)r.ReadUShort() : null;
                    return ReplyMatch.Rejected(1, code);
                }
                return ReplyMatch.Accepted(1);
            });
        // A kind with no update type yields 0, so only replies whose type byte is 0 would match.
        var type = StallEvidence.UpdateType(kind).GetValueOrDefault();
        return new ReplyRule(0xB0BA, r =>
        {
            var ok = r.ReadByte();
            // A bare reply carries no type byte: a failure is a rejection, a
            // success cannot be attributed to this request.
            if (r.Remaining == 0)
                return ok == 0x01 ? (ReplyMatch?)null : ReplyMatch.Rejected(1);
            // A reply carrying another update type does not settle this request. Replies to
            // interleaved stall requests cannot confirm it.
            if (r.ReadByte() != type)
                return null;
            if (ok != 0x01)
            {
                var code = r.Remaining >= 2 ? (int?)r.ReadUShort() : null;
                return ReplyMatch.Rejected(2, code);
            }
            // The echoed slot is checked only for UpdateItem. Other kinds are accepted on
            // ok plus type, even when an echo slot is passed.
            if (echoSlot is { } slot && kind == StallRequestKind.UpdateItem)
            {
                if (r.Remaining < 1 || r.ReadByte() != slot)
                    return null;
                return ReplyMatch.Accepted(3);
            }
            return ReplyMatch.Accepted(2);
        });
    }

    /// <summary>Send one typed stall request and settle it against its exact reply
    /// rule. Rejection, missing reply and recognized acceptance are distinct
    /// outcomes.</summary>
    private async Task<(bool Ok, ActionOutcome Outcome)> StallSendAsync(StallRequestKind kind,
        Packet request, string detail, CancellationToken ct, byte? echoSlot = null)
    {
        var rule = StallReplyRule(kind, echoSlot);
        var label = "Tezgâh › " + StallEvidence.Name(kind);
        var res = await TrackAsync(request, label, detail, StallReplyTimeout, ct, rule).ConfigureAwait(false);
        var message = res.Accepted
            ? $"Sunucu kabul etti (0x{rule.Opcode:X4}; {StallSourceNote})"
            : res.Rejected
                ? $"Sunucu reddetti (0x{rule.Opcode:X4}: {(res.Reply!.Value.ErrorCode is { } c ? StallEvidence.CodeText((ushort)c) : "kod yok")})"
                : NoReply(res, $"0x{rule.Opcode:X4} gelmedi");
        // Ok mirrors acceptance. A rejection and a missing reply are both not ok.
        return (res.Accepted, Done(label, detail, new ActionOutcome(res.Accepted, message, res.Ms)
        {
            Trace = TraceOf(request.Opcode, res),
        }));
    }

    /// <summary>Why one planned stall item may not be listed, or null — checked
    /// against the item currently in its bag slot.</summary>
    internal string? StallItemProblem(StallCommandItem item, BotSettings protection, bool keepRules,
        IReadOnlySet<byte> used, int alreadyPlanned = 0)
    {
        var name = _world.Refs.Item(item.ExpectedItemId)?.Name ?? "?";
        var snapshot = _world.Read((pl, _) =>
        {
            if (pl == null) return (Item: (ItemData?)null, State: (TownState?)null, Options: (Dictionary<byte, int>?)null);
            var inventory = pl.Inventory.Values.Select(i =>
                new TownItem(i.Slot, i.ItemId, i.Amount, i.Durability,
                    MaxSource: DurabilitySource.Unknown) { OptLevel = i.OptLevel }).ToList();
            var options = pl.Inventory.Values.ToDictionary(i => i.Slot, i => i.MagicOptions.Count);
            var bagItem = pl.Inventory.GetValueOrDefault(item.BagSlot);
            // The slot's item is copied inside the read, so later checks work on one consistent
            // snapshot.
            var copy = bagItem == null ? null : new ItemData
            {
                Slot = bagItem.Slot, ItemId = bagItem.ItemId, Ref = bagItem.Ref,
                Amount = bagItem.Amount, OptLevel = bagItem.OptLevel,
            };
            var state = new TownState(0, 0, 0, pl.Level, inventory, Array.Empty<uint>(), null);
            return (Item: copy, State: state, Options: options);
        });
        if (snapshot.State == null)
            return "karakter verisi yok (dünyaya giriş doğrulanmadı)";
        var live = snapshot.Item;
        if (live == null)
            return $"yer {item.BagSlot} boş (beklenen {name} [{item.ExpectedItemId}]); Envanter'i yenileyin";
        // The slot now holds a different item than the one the player chose, so nothing is listed.
        if (live.ItemId != item.ExpectedItemId)
            return $"yer {item.BagSlot}: ekranda görülen {name} [{item.ExpectedItemId}] ≠ yerdeki {live.Ref?.Name ?? "?"} [{live.ItemId}]; Envanter'i yenileyin";
        // The shared item-safety refusal first.
        string? safety = ItemSafety.Refusal(PickupAssetAction.Sell, item.BagSlot, live);
        if (safety != null) return safety;
        var legal = new TownItem(live.Slot, live.ItemId, live.Amount, null,
            MaxSource: DurabilitySource.Unknown) { OptLevel = live.OptLevel };
        // The automatic path checks the running total for the plan. For example, 10 already
        // planned plus 5 here checks 15. The manual path checks the item alone.
        string? refusal = keepRules
            ? StallPlanner.Refusal(_world.Refs, protection, snapshot.State, legal, alreadyPlanned + item.Amount, snapshot.Options)
            : StallPlanner.ManualRefusal(_world.Refs, protection, snapshot.State, legal, snapshot.Options);
        if (refusal != null) return (live.Ref?.Name ?? live.ItemId.ToString()) + ": " + refusal;
        // Amount must lie in 1..stack size. Zero, or more than the slot holds, is refused.
        if (item.Amount < 1 || item.Amount > live.Amount)
            return $"{live.Ref?.Name}: adet {item.Amount}, yerde {live.Amount} var";
        string? priceProblem = StallMath.LineProblem(item.Amount, item.UnitPrice);
        if (priceProblem != null)
            return live.Ref?.Name + ": " + priceProblem;
        // One bag slot can back only one listing per stall. The caller supplies the slots already
        // used.
        if (used.Contains(item.BagSlot))
            return $"{live.Ref?.Name}: çanta yeri {item.BagSlot} bu tezgâhta zaten kullanılıyor";
        return null;
    }

    private static string ItemText(RefData refs, StallCommandItem i) =>
        $"{refs.Item(i.ExpectedItemId)?.Name ?? i.ExpectedItemId.ToString()} ×{i.Amount} @ {StallMath.Gold(i.UnitPrice)} (yer {i.BagSlot})";

    private async Task<ActionOutcome> CloseStallCoreAsync(string label, bool byUser, CancellationToken ct)
    {
        var who = byUser ? "kullanıcı" : "otomatik";
        if (Me() == null)
            return StallNotSent(label, who, "karakter verisi yok.");
        var before = _world.StallInfo();
        // Only an open stall can be closed. Pending states are refused so a second request does
        // not overlap the first.
        if (before.State is not StallState.Open)
            return StallNotSent(label, who, before.State == StallState.Closed ? "tezgâh zaten kapalı." : $"tezgâh '{before.State}' durumunda; yanıt bekleniyor.");
        if (StallGateProblem(new[] { StallRequestKind.Destroy }) is { } blocked)
            return StallNotSent(label, who, blocked, "kapı kapalı: tezgâh istek biçimi ALROREX'da doğrulanmadı (gerçek 0x70B1/0x70BA/0x70B2 örneği yok)");

        // Marked before sending. A failure is recorded explicitly, and on acceptance this method
        // changes no stall state.
        _world.StallRequestStarting(StallRequestKind.Destroy, null, byUser);
        var (ok, r) = await StallSendAsync(StallRequestKind.Destroy,
            StallDestroyRequest(), who, ct).ConfigureAwait(false);
        if (!ok)
            _world.StallRequestFailed(StallRequestKind.Destroy, "Tezgâh kapatılamadı: " + r.Message);
        return r;
    }

    /// <summary>Pause selling only (0x70BA type 5); refused unless the stall is
    /// open and selling.</summary>
    private async Task<ActionOutcome> PauseStallCoreAsync(string label, CancellationToken ct)
    {
        var info = _world.StallInfo();
        // A stall must be open and selling.
        if (info.State != StallState.Open || !info.Selling)
            return StallNotSent(label, "-", "tezgâh satışta değil.");
        if (StallGateProblem(new[] { StallRequestKind.SetOpen }) is { } blocked)
            return StallNotSent(label, "-", blocked, "kapı kapalı: tezgâh istek biçimi ALROREX'da doğrulanmadı (gerçek 0x70B1/0x70BA/0x70B2 örneği yok)");
        // The pause is recorded before the request is sent.
        _world.StallUserPausing();
        return (await StallSendAsync(StallRequestKind.SetOpen,
            StallSetOpenRequest(false), "satışı durdur", ct).ConfigureAwait(false)).Outcome;
    }
}
