/*
 * Runs trade commands and guild-storage actions through a fixed sequence: a precondition gate,
 * then sending, then waiting for a reply or timing out, then reporting the outcome. Each result is
 * wrapped in an ActionOutcome by Done. Trade requests consult the world's trade check and its
 * per-kind request format. A request with reply formats waits in TrackAsync under ReplyRules; one
 * without them is sent once through SendOwnAsync. The classified result is written back into world
 * trade state through ApplyTradeResult. The class also holds the shared timing windows, the Entry
 * record for a pending tracked request, and a union-party transport that always refuses.
 */
using System.Globalization;
using Alrorex.GameData;
using Alrorex.Protocol;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

/// <summary>
/// İzlenen oyun aksiyonları. Her aksiyon tüm yaşam döngüsünü kapsar:
/// <para>
/// ÖNKOŞUL (kapı) → GÖNDERİM → YANIT/ZAMAN AŞIMI → SONUÇ. Sonuç olgusu şunlardan
/// biridir: onaylandı / reddedildi (sunucu) / gönderilmedi (önkoşul tutmadı veya
/// oturum kapalı) / gönderildi (yanıtsız aksiyon).
/// </para>
/// </summary>
public sealed partial class GameActions
{
    /// <summary>
    /// Sends 0x7251 carrying the NPC UID and waits up to 5 s for 0xB251. A reply whose first byte
    /// is 2 is a rejection that carries Code(r); any other reply, including one with an empty body,
    /// is accepted.
    /// </summary>
    public async Task<ActionOutcome> CloseGuildStorageAsync(uint npcUid, CancellationToken ct)
    {
        var packet = new Packet(0x7251, false, false);
        packet.WriteUInt(npcUid);
        var reply = new ReplyRule(0xB251, r => r.Remaining > 0 && r.ReadByte() == 2
            ? ReplyMatch.Rejected(1, Code(r))
            : ReplyMatch.Accepted(1, true, null, null), false);
        var res = await TrackAsync(packet, "Guild deposunu kapat", NameOf(npcUid), TimeSpan.FromSeconds(5), ct, [reply]).ConfigureAwait(false);
        // Runs after tracking whatever the result, so a rejection or a missing reply still clears
        // the local guild-storage state.
        _world.ResetGuildStorage();
        // Because this delay honours ct, a cancellation during the 2 s pause throws, and Done
        // never records the close.
        await Task.Delay(GuildStorageClosePause, ct).ConfigureAwait(false);
        return Done("Guild deposunu kapat", NameOf(npcUid), new ActionOutcome(res.Accepted,
            res.Accepted ? "Guild deposu kapatıldı (0xB251)"
            : res.Rejected ? "Guild deposu kapatma reddedildi (0xB251)"
            : NoReply(res, "0xB251 gelmedi"), res.Ms, null, null)
        {
            Trace = TraceOf(0x7251, res, null)
        });
    }

    /// <summary>
    /// Builds no packet and contacts no session; it always returns a not-sent outcome that takes 0
    /// ms.
    /// </summary>
    public Task<ActionOutcome> TakeFromGuildStorageAsync(uint npcUid, byte guildSlot, CancellationToken ct) =>
        Task.FromResult(Done("Guild deposundan al", $"guild yeri {guildSlot}", new ActionOutcome(false,
            "Desteklenmiyor — kanıt yok: OasisBot'ta guild deposundan alma isteği kurucusu yok (yalnız 0xB034 tür 0x1F yanıtı); paket tahmin edilmez.",
            0, null, null)
        {
            Trace = new ActionTraceInfo { Correlation = ActionCorrelation.None, CorrelationNote = "kaynak yok; istek kurulmadı" }
        }));

    /// <summary>
    /// A kind without its own case falls back to a label that contains the enum value's name.
    /// </summary>
    public static string TradeLabel(TradeCommandKind kind) => kind switch
    {
        TradeCommandKind.Request => "Takas isteği",
        TradeCommandKind.AcceptRequest => "Takas isteğini kabul",
        TradeCommandKind.DeclineRequest => "Takas isteğini ret",
        TradeCommandKind.Cancel => "Takas iptali",
        TradeCommandKind.AddItem => "Takasa eşya koy",
        TradeCommandKind.RemoveItem => "Takastan eşya çıkar",
        TradeCommandKind.SetGold => "Takas altını",
        TradeCommandKind.Lock => "Takas kilidi",
        TradeCommandKind.Approve => "Takas son onayı",
        _ => $"Takas ({kind})",
    };

    /// <summary>
    /// The checks run in a fixed order: cancellation, the world trade check, the target check for a
    /// Request, the format gate, then the precondition gate. Only after all of them pass is a
    /// packet built.
    /// </summary>
    public async Task<ActionOutcome> TradeAsync(TradeCommand command, bool botRunning, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var kind = command.Kind;
        var label = TradeLabel(kind);
        var check = _world.CheckTrade(command, botRunning);
        // A problem from the world check takes precedence; the target check runs only for Request,
        // and only when the world check found nothing.
        var problem = check.Problem ?? (kind == TradeCommandKind.Request ? RequestTargetProblem(command) : null);
        var format = _world.TradeFormats.For(kind);

        // The format gate comes before the precondition gate, so its message also reports the
        // precondition problem, or "tamam" when there is none.
        if (!format.Verified || format.Build is null)
        {
            var why = !format.Verified
                ? TradeEvidence.MissingEvidence(kind)
                : "Biçim doğrulandı işaretli ama motorda istek kurucusu yok (" + format.Source + "); gönderilmez.";
            return Done(label, check.Detail, new ActionOutcome(false, $"Gönderilmedi: {why} Önkoşul: {problem ?? "tamam"}.", 0, check.Before, check.Before)
            {
                Trace = new ActionTraceInfo
                {
                    Correlation = ActionCorrelation.None,
                    CorrelationNote = "istek biçimi ALROREX'da doğrulanmadı: kapı kapalı, paket kurulmadı"
                }
            });
        }

        // A null Context blocks sending even when no problem text was produced.
        if (problem is not null || check.Context is not { } ctx)
        {
            return Done(label, check.Detail, new ActionOutcome(false, "Gönderilmedi: " + (problem ?? "önkoşul değerlendirilemedi") + ".", 0, check.Before, check.Before)
            {
                Trace = new ActionTraceInfo
                {
                    Correlation = ActionCorrelation.None,
                    CorrelationNote = "Worker son denetimi: önkoşul tutmadı"
                }
            });
        }

        var packet = format.Build(ctx);
        // Local trade state learns about a request or cancel before the packet goes out, even if
        // the send then fails.
        if (kind == TradeCommandKind.Request)
            _world.BeginTradeRequest(ctx.PartnerUid, ctx.PartnerName);
        else if (kind == TradeCommandKind.Cancel)
            _world.NoteTradeCancelRequested();

        // With no reply formats, success means only that the packet was handed to the session.
        // SendOwnAsync returning false maps to NotSent; otherwise SentNoReply is recorded with
        // Accepted true and 0 ms.
        if (format.Replies.Count == 0)
        {
            if (!await SendOwnAsync(packet, ct).ConfigureAwait(false))
            {
                var notSent = _world.ApplyTradeResult(kind, ctx, TradeResultKind.NotSent, null);
                return Done(label, check.Detail, new ActionOutcome(false, "Oyun oturumu kapalı; istek gönderilmedi. " + notSent, 0, check.Before, _world.TradeStateText())
                {
                    Trace = NotSent(null)
                });
            }
            var sent = _world.ApplyTradeResult(kind, ctx, TradeResultKind.SentNoReply, null);
            return Done(label, check.Detail, new ActionOutcome(true, $"Gönderildi (0x{packet.Opcode:X4}); bu isteğe ayrı sunucu yanıtı yok. {sent}", 0, check.Before, _world.TradeStateText())
            {
                Trace = SentOnly(packet.Opcode, "takas: bu isteğin ayrı yanıtı yok")
            });
        }

        // Each reply format becomes a ReplyRule whose classifier closes over ctx, so a reply is
        // judged against this command's partner and context.
        var rules = format.Replies
            .Select(f => new ReplyRule(f.Opcode, r => f.Classify(r, ctx), false))
            .ToArray();
        var res = await TrackAsync(packet, label, check.Detail, format.Timeout, ct, rules).ConfigureAwait(false);

        // An accepted reply counts as Accepted only when its match is Certain; an accepted but
        // uncertain match becomes Unmatched, and the outcome reports failure. Any kind not listed,
        // such as a timeout, falls to NoReply.
        var result = res.Kind switch
        {
            ResolutionKind.NotSent => TradeResultKind.NotSent,
            ResolutionKind.Closed => TradeResultKind.Closed,
            ResolutionKind.Reply when res.Rejected => TradeResultKind.Rejected,
            ResolutionKind.Reply when res.Accepted && res.Reply!.Value.Certain => TradeResultKind.Accepted,
            ResolutionKind.Reply when res.Accepted => TradeResultKind.Unmatched,
            _ => TradeResultKind.NoReply,
        };
        // The error code is taken only for rejections, where Reply is known to be set.
        int? code = res.Rejected ? res.Reply!.Value.ErrorCode : null;
        var applied = _world.ApplyTradeResult(kind, ctx, result, code);
        var via = res.ResponseOpcode is { } op ? $"0x{op:X4}" : "yanıt";

        // A rejection code is shown in hex, so code 31 is written as "kod 0x1F"; the timeout text
        // prints whole seconds from format.Timeout.
        var text = result switch
        {
            TradeResultKind.Accepted => "Sunucu kabul etti (" + via + "). " + applied,
            TradeResultKind.Unmatched => $"Yanıt geldi ({via}) ama bu isteğe tekil bağlanamadı ({res.Reply!.Value.Why}): ilişkilendirilemedi. {applied}",
            TradeResultKind.Rejected => $"Sunucu reddetti ({via}{(code is { } c ? $" kod 0x{c:X}" : string.Empty)}). {applied}",
            _ => NoReply(res, $"{format.Timeout.TotalSeconds:0} sn içinde takas yanıtı gelmedi") + " " + applied,
        };

        // Success is true only for Accepted. The state before the command and the current trade
        // state text are both kept for comparison.
        return Done(label, check.Detail, new ActionOutcome(result == TradeResultKind.Accepted, text.Trim(), res.Ms, check.Before, _world.TradeStateText())
        {
            Trace = TraceOf(packet.Opcode, res, null)
        });
    }

    /// <summary>
    /// Reads the player and the entity table through the world's Read and hands them to the static
    /// overload.
    /// </summary>
    internal string? RequestTargetProblem(TradeCommand command) =>
        _world.Read<string?>((pl, entities) => RequestTargetProblem(command, pl, entities));

    /// <summary>
    /// Returns the first failing condition as text and null when the target is fit for a trade
    /// request. The order is: player data present, not teleporting, UID given, entity visible and a
    /// player, name unchanged under ordinal comparison, alive. For example, if the UID is still
    /// visible but now names a different player, the "oyuncu değişti" text is returned even when
    /// that player is alive.
    /// </summary>
    internal static string? RequestTargetProblem(TradeCommand command, PlayerData? player, IReadOnlyDictionary<uint, EntityData> entities)
    {
        if (player is null)
            return "karakter verisi yok (dünyaya giriş doğrulanmadı)";
        if (player.Teleporting)
            return "ışınlanma/yükleme sürüyor (0x34B5): görüş alanındaki oyuncular yeniden yükleniyor; liste yenilenmeli";
        if (command.TargetUid is not { } uid)
            return "hedef oyuncu kimliği yok";
        if (!entities.TryGetValue(uid, out var entity) || entity.Kind != EntityKind.Player)
            return $"oyuncu görüş alanında değil (UID {uid:X8}; görüşten çıktı); liste yenilenmeli";
        if (!string.Equals(entity.Name, command.TargetName, StringComparison.Ordinal))
            return $"oyuncu değişti: ekranda '{command.TargetName}', bu kimlikte şimdi '{entity.Name}'";
        if (!entity.State.Alive)
            return "oyuncu ölü ('" + entity.Name + "'): takas isteği gönderilmez";
        return null;
    }

    /// <summary>
    /// Parti sözleşmesinin tek kapı girişi. Bu sürümde Closed aktarıcı döner;
    /// gelecekteki açık bir sürüm yalnız bu özelliği bir UnionPartyTransport ile
    /// değiştirir — arayan eser değişmez.
    /// </summary>
    public IUnionPartyTransport UnionParty => _unionParty ??= new ClosedUnionPartyTransport(this);

    /// <summary>İstek → yanıt şemsiyesi.</summary>
    public static readonly TimeSpan LateWindow = TimeSpan.FromSeconds(5);

    /// <summary>Bekleme patlayınca aynı isteği dinlemeye devam penceresi.</summary>
    public static readonly TimeSpan TrailingWindow = TimeSpan.FromSeconds(2);

    public static readonly TimeSpan ForeignWindow = TimeSpan.FromSeconds(5);

    /// <summary>Aynı sunucu paketinin hemen ardından ikinci kez gelmesini sayan süre.</summary>
    public static readonly TimeSpan DuplicateWindow = TimeSpan.FromMilliseconds(250);

    /// <summary>Sohbet kanaldan gerçekten gönderilebilenler.</summary>
    public static readonly IReadOnlySet<byte> SendableChatTypes = new HashSet<byte> { 1, 2, 4, 5, 16 };

    /// <summary>Eşleme isteğinin sunucu cevabını bekleme süresi.</summary>
    public static readonly TimeSpan MatchingJoinTimeout = TimeSpan.FromSeconds(35);

    public static readonly TimeSpan PartyDataWait = TimeSpan.FromSeconds(5);

    public static readonly TimeSpan LeaveTimeout = TimeSpan.FromSeconds(5);

    /// <summary>Davet yanıtını bekleme süresi.</summary>
    public static readonly TimeSpan InviteReplyTimeout = TimeSpan.FromSeconds(31);

    public static readonly TimeSpan StallReplyTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// A fixed culture, so results do not depend on the thread's current culture.
    /// </summary>
    static readonly CultureInfo TeleportCulture = CultureInfo.GetCultureInfo("tr-TR");

    internal static readonly TimeSpan GuildStorageOpenPause = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The pause CloseGuildStorageAsync waits after resetting the storage state.
    /// </summary>
    internal static readonly TimeSpan GuildStorageClosePause = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Returns "?" when there is no player. Otherwise it gives gold formatted with N0 in the
    /// current culture, followed by worn items, meaning slots below WearCount, whose durability is
    /// above zero. Each item is named by its reference name or, failing that, its item ID.
    /// </summary>
    string EquipmentDurabilityText() =>
        _world.Read<string>((pl, _) => pl is null
            ? "?"
            : $"altın {pl.Gold:N0}; " + string.Join(", ", pl.Inventory.Values
                .Where(i => i.Slot < InventoryConstants.WearCount && i.Durability > 0)
                .Select(i => $"{i.Ref?.Name ?? i.ItemId.ToString()} {i.Durability}")));

    /// <summary>
    /// Bookkeeping for one pending tracked request: its rules and the open flags checked by
    /// AnyOpen, the send time, the timeout, an optional completion source, and the acknowledgement
    /// gathered so far.
    /// </summary>
    sealed class Entry
    {
        public required long Id;
        public required ushort Request;
        public required string Label;
        public required ReplyRule[] Rules;
        public required bool[] Open;
        public required EntryState State;
        public required long SentAt;
        public required TimeSpan Timeout;
        public TaskCompletionSource<Resolution>? Done;
        /// <summary>
        /// Starts at long.MaxValue, so no end time applies until one is assigned.
        /// </summary>
        public long Until = long.MaxValue;
        public readonly List<string> Notes = [];
        public ReplyMatch? Ack;
        public ushort? AckOpcode;
        public bool AmbiguousFinal;

        /// <summary>
        /// Returns true if any flag is set; an empty Open array returns false.
        /// </summary>
        public bool AnyOpen()
        {
            foreach (var o in Open) if (o) return true;
            return false;
        }
    }

    sealed record Settled(long LedgerId, ushort Opcode, byte[] Bytes, long Until, string Label);

    /// <summary>
    /// Gönderim bekleme silindiği için artık olmayabilecek istek—yanıt hattını daima temizler.
    /// </summary>
    sealed class Expiry(GameActions owner, Entry entry)
    {
        /// <summary>
        /// Wraps the owner and the entry so expiry can be scheduled as a single callable that
        /// forwards to Expire.
        /// </summary>
        public void Run() => owner.Expire(entry);
    }

    /// <summary>
    /// Kapatılmış birlik-partisi aktarıcısı. Paket kurmaz; her çağrı olguyu
    /// kaydederek kapalı sonucu döner.
    /// </summary>
    sealed class ClosedUnionPartyTransport(GameActions owner) : IUnionPartyTransport
    {
        /// <summary>
        /// Prefers the protocol's own closed reason and builds a generic one from the op text only
        /// when that reason is null.
        /// </summary>
        public string ClosedReason(UnionPartyOp op) =>
            UnionPartyProtocol.ClosedReason(op) ?? UnionPartyProtocol.OpText(op) + ": kapalı — bu sürümde istek kurucusu yok.";

        /// <summary>
        /// Never sends. It records a not-sent outcome through Done, discards Done's return value,
        /// ignores ct, and returns a completed Closed result.
        /// </summary>
        public Task<UnionSendResult> SendAsync(UnionPartyOp op, string target, CancellationToken ct)
        {
            var reason = ClosedReason(op);
            owner.Done("Birlik partisi", UnionPartyProtocol.OpText(op) + ": " + target,
                new ActionOutcome(false, "Gönderilmedi — " + reason, 0, null, null) { Trace = NotSent(null) });
            return Task.FromResult(UnionSendResult.Closed(reason));
        }
    }
}
