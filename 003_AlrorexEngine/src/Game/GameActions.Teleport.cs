/*
 * Runs a teleport or set-home-town command through an NPC. It takes a snapshot of the situation,
 * checks the command against TeleportRules, and stops if the request format is not sendable or any
 * prerequisite fails. It then selects the NPC, sends the built request and classifies replies with
 * the format's rules. For formats that expect arrival, it waits for the world to reload and checks
 * the new position against the destination. Each exit returns an outcome carrying the before-state
 * text, and after the request is sent it also carries a freshly read after-state.
 */
using System.Diagnostics;
using Alrorex.GameData;
using Alrorex.Protocol;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

public sealed partial class GameActions
{
    /// <summary>
    /// Every kind other than Teleport gets the home-town label.
    /// </summary>
    public static string TeleportLabel(TeleportCommandKind kind) => kind switch
    {
        TeleportCommandKind.Teleport => "Teleport",
        _ => "Ana Şehir Ayarla"
    };

    /// <summary>
    /// The format gate is checked before the prerequisites, so a closed gate is reported even when
    /// the command is otherwise valid. Its message still lists any prerequisite problems, or says
    /// they passed.
    /// </summary>
    public async Task<ActionOutcome> ExecuteTeleportAsync(TeleportCommand command, bool botRunning, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var kind = command.Kind;
        var label = TeleportLabel(kind);
        var detail = TeleportDetail(command);
        var format = TeleportFormats.For(kind);
        var catalog = TeleportCatalog.For(_world.Refs);
        // One snapshot feeds both the rule check and the before-text, so the two describe the same
        // moment.
        var before = TeleportSituationOf(command);
        var beforeText = TeleportStateText(before);
        var verdict = TeleportRules.Check(catalog, TeleportFormats.Gate, before, kind,
            command.DestinationId, command.ExpectedFee);
        // Gate-scope findings are left out: the format gate below reports them. Command problems
        // go to the front of the list.
        var problems = new List<string>(
            verdict.Items.Where(i => i.Scope != TeleportReasonScope.Gate).Select(i => i.Text));
        problems.InsertRange(0, CommandProblems(command, before, botRunning));
        if (!format.Sendable)
        {
            // An unverified format reports missing evidence. A format marked verified but still
            // not sendable is reported as lacking a request builder.
            var reason = !format.Verified
                ? TeleportEvidence.MissingEvidence(kind)
                : $"Biçim doğrulandı işaretli ama motorda istek kurucusu yok ({format.Source}); gönderilmez.";
            return Done(label, detail, new ActionOutcome(false,
                $"Gönderilmedi: {reason} Önkoşul: {(problems.Count == 0 ? "tamam" : string.Join("; ", problems))}.", 0, beforeText, beforeText)
            { Trace = new() { CorrelationNote = "teleport istek biçimi ALROREX'da doğrulanmadı: kapı kapalı, paket kurulmadı" } });
        }
        // Even with no listed problems, a missing teleporter from the verdict sends nothing and is
        // reported as not assessable.
        if (problems.Count > 0 || verdict.Teleporter is null || command.NpcUid is null)
            return Done(label, detail, new ActionOutcome(false,
                $"Gönderilmedi: {(problems.Count == 0 ? "önkoşul değerlendirilemedi" : string.Join("; ", problems))}.", 0, beforeText, beforeText)
            { Trace = new() { CorrelationNote = "Worker son denetimi: önkoşul tutmadı" } });
        var npcUid = command.NpcUid.Value;

        // Without a name in the command, the name is looked up from the NPC uid.
        var npcName = command.NpcName ?? NameOf(npcUid);
        var ctx = new TeleportRequestContext(command, npcUid, before.NpcRefId, npcName,
            verdict.Teleporter.Point, verdict.Destination!);
        // 2) NPC'yi seç
        var select = await SelectAsync(npcUid, ct).ConfigureAwait(false);
        if (!select.Success)
            return Done(label, detail, new ActionOutcome(false,
                $"Gönderilmedi: NPC seçilemedi ({select.Message}); teleport isteği gönderilmedi.", select.ResponseMs, beforeText, beforeText)
            { Trace = new() { CorrelationNote = "NPC seçimi (0x7045) kabul edilmedi" } });
        var request = format.Build(ctx);
        // The load timestamp is captured before sending, so WaitWorldReloadAsync can recognise a
        // reload by a changed value.
        var loadedBefore = _world.WorldLoadedUtc;
        // Each reply format becomes a ReplyRule that classifies incoming packets against this
        // request's context.
        var replies = format.Replies
            .Select(f => new ReplyRule(f.Opcode, r => f.Classify(r, ctx), false))
            .ToArray();
        var res = await TrackAsync(request, label, detail, format.Timeout, ct, replies)
            .ConfigureAwait(false);
        // Messages show the reply opcode in hex when one was matched, otherwise a generic word.
        var reply = res.ResponseOpcode is { } responseOpcode ? $"0x{responseOpcode:X4}" : "yanıt";
        if (!res.Accepted)
        {
            // The NPC is released with CancellationToken.None, so cancelling ct does not skip the
            // release after a failed request.
            var npcRelease = await CloseNpcAsync(npcUid, CancellationToken.None).ConfigureAwait(false);
            var why = res.Rejected
                ? $"Sunucu reddetti ({reply}{(res.Reply!.Value.ErrorCode is { } ec ? $" kod 0x{ec:X}" : string.Empty)}); ışınlanma yok."
                : NoReply(res, $"{format.Timeout.TotalSeconds:0} sn içinde {(format.ExpectsArrival ? "yükleme (0x34B5)" : "yanıt")} gelmedi; başarı yazılmadı.");
            return Done(label, detail, new ActionOutcome(false, $"{why} NPC bırakıldı: {npcRelease.Message}.", res.Ms,
                beforeText, TeleportStateText(TeleportSituationOf(command))) { Trace = TraceOf(request.Opcode, res) });
        }
        // Formats without arrival, such as setting the home town, succeed only if the reply is
        // marked Certain. An accepted but uncertain reply is reported as not correlated and
        // returns false.
        if (!format.ExpectsArrival)
        {
            await CloseNpcAsync(npcUid, CancellationToken.None).ConfigureAwait(false);
            var confirmed = res.Reply!.Value.Certain;
            return Done(label, detail, new ActionOutcome(confirmed, confirmed
                    ? $"Sunucu onayladı ({reply}): dönüş noktası {verdict.Teleporter.Point.Name} ({verdict.Teleporter.Point.Code})."
                    : $"Yanıt geldi ({reply}) ama bu isteğe tekil bağlanamadı ({res.Reply.Value.Why}): ilişkilendirilemedi.", res.Ms,
                beforeText, TeleportStateText(TeleportSituationOf(command))) { Trace = TraceOf(request.Opcode, res) });
        }
        // The region comes from a 0x34B5 reply when that is what matched; it is null otherwise.
        var loadingRegion = LoadingRegion(res.Packet);
        var confirmedRegion = await WaitWorldReloadAsync(loadedBefore, TeleportArrivalTimeout, ct).ConfigureAwait(false);
        var destination = ctx.Destination;
        // A start of loading without new character data in time is not counted as success.
        if (!confirmedRegion)
            return Done(label, detail, new ActionOutcome(false,
                $"Yükleme başladı ({reply}{(loadingRegion is { } r ? $" bölge {r}" : string.Empty)}) ama {TeleportArrivalTimeout.TotalSeconds:0} sn içinde yeni karakter verisi gelmedi: başarı yazılmadı.",
                res.Ms, beforeText, TeleportStateText(TeleportSituationOf(command))) { Trace = TraceOf(request.Opcode, res) });
        // 3) Varış doğrulaması: bölge paketi + o an okunan karakter verisi
        var player = _world.Read((pl, _) => pl is null ? null : ((ushort, float, float)?)(pl.Motion.Source.Region, pl.Motion.Source.X, pl.Motion.Source.Y));
        var afterText = TeleportStateText(TeleportSituationOf(command));
        // A null tuple means no character was readable after the reload.
        if (player is not (var playerRegion, var playerX, var playerY))
            return Done(label, detail, new ActionOutcome(false,
                $"Yeni karakter verisi geldi ama karakter okunamadı: başarı yazılmadı.", res.Ms, beforeText, afterText) { Trace = TraceOf(request.Opcode, res) });
        // ArrivalProblem compares the destination with both the loading region and the read
        // position. A mismatch also marks the trace as Unmatched.
        var drift = TeleportRules.ArrivalProblem(destination.Point, loadingRegion, playerRegion, playerX, playerY);
        if (drift is not null)
            return Done(label, detail, new ActionOutcome(false, $"Işınlanma doğrulanamadı: {drift}.", res.Ms, beforeText, afterText) { Trace = TraceOf(request.Opcode, res) with { Correlation = ActionCorrelation.Unmatched, CorrelationNote = $"varış hedefle tutmadı: {drift}" } });
        // The straight-line distance is used only in the success text. For example, a player at
        // (110,104) with the target at (100,100) gives sqrt(116), shown as 11.
        var distance = Math.Sqrt(Math.Pow(playerX - destination.Point.X, 2) + Math.Pow(playerY - destination.Point.Y, 2));
        return Done(label, detail, new ActionOutcome(true,
            $"Işınlandı: {destination.Point.Name} — sunucu {reply} bölge {loadingRegion} + yeni karakter verisi (bölge {playerRegion}, X:{playerX:0.0} Y:{playerY:0.0}; hedef noktasına {distance:0} birim ≤ {destination.Point.Radius}).",
            res.Ms, beforeText, afterText) { Trace = TraceOf(request.Opcode, res) });
    }

    /// <summary>
    /// Yields each blocking problem with the command. An NPC id mismatch is only reported when the
    /// NPC is currently in view.
    /// </summary>
    private static IEnumerable<string> CommandProblems(TeleportCommand c, TeleportSituation s, bool botRunning)
    {
        if (botRunning) yield return "bot çalışırken elle teleport yapılmaz (av/şehir turuyla çakışmasın); önce Botu Durdur";
        if (c.NpcUid is null || c.NpcRefId is null) yield return "komutta NPC kimliği yok";
        else if (s.NpcPresent && c.NpcRefId != s.NpcRefId)
            yield return $"NPC kimliği farklı (ekranda {c.NpcRefId}, oyunda {s.NpcRefId})";
        if (c.Kind == TeleportCommandKind.Teleport && c.DestinationId is null) yield return "komutta hedef yok";
    }

    /// <summary>
    /// Player and NPC positions are estimated at the same tick inside one _world.Read, so the two
    /// are consistent with each other.
    /// </summary>
    internal TeleportSituation TeleportSituationOf(TeleportCommand c)
        => _world.Read((pl, ents) =>
        {
            // With no character, a zeroed situation is returned with every flag false.
            if (pl is null)
                return new TeleportSituation(false, false, false, 0, 0, 0, 0, 0, false, 0, 0, string.Empty, 0, 0, 0);
            // Positions are the motion estimates now; an NPC out of view leaves the NPC fields empty.
            var now = Environment.TickCount64;
            var pos = pl.Motion.CurrentEstimate(now);
            // The NPC is looked up by uid among the current entities.
            var npc = c.NpcUid is { } uid ? ents.GetValueOrDefault(uid) : null;
            var npcPos = npc?.Motion.CurrentEstimate(now);
            return new TeleportSituation(true, pl.State.Alive, pl.Teleporting, pl.Level, pl.Gold, pos.Region, pos.X, pos.Y,
                npc is not null, npc?.UniqueId ?? 0, npc?.RefId ?? 0, npc?.Kind.ToString() ?? string.Empty,
                npcPos?.Region ?? 0, npcPos?.X ?? 0, npcPos?.Y ?? 0);
        });

    /// <summary>
    /// For Teleport kinds the detail adds destination and fee, with "?" for any missing value;
    /// other kinds say only the return point.
    /// </summary>
    private string TeleportDetail(TeleportCommand c)
    {
        var npc = string.IsNullOrEmpty(c.NpcName)
            ? (c.NpcUid is { } u ? NameOf(u) : "NPC yok")
            : $"{c.NpcName} [{c.NpcUid}]";
        return c.Kind != TeleportCommandKind.Teleport
            ? $"{npc}: dönüş noktası"
            : $"{npc} → {c.DestinationName ?? "?"} ({c.DestinationId?.ToString() ?? "?"}), ücret {c.ExpectedFee?.ToString("N0", TeleportCulture) ?? "?"}";
    }

    /// <summary>
    /// Formats the zone name, position, gold and level for before- and after-texts.
    /// </summary>
    private string TeleportStateText(TeleportSituation s)
        => s.CharacterKnown
            ? $"{_world.Refs.ZoneName(s.Region)} X:{s.X:0.0} Y:{s.Y:0.0} (bölge {s.Region}), altın {s.Gold.ToString("N0", TeleportCulture)}, Lv {s.Level}"
            : "karakter verisi yok";

    /// <summary>
    /// Returns null unless the packet is 0x34B5 with at least two bytes. Seek(0) makes the read
    /// start at the payload's beginning, wherever the read position was.
    /// </summary>
    private static ushort? LoadingRegion(Packet? p)
    {
        if (p is null || p.Opcode != 0x34B5) return null;
        p.Seek(0);
        return p.Remaining >= 2 ? p.ReadUShort() : null;
    }

    /// <summary>
    /// Polls every 50 ms until the load timestamp differs from loadedBefore and a player id is
    /// known. The final check after the timeout drops the player-id condition. Cancelling ct ends
    /// the wait by throwing from Task.Delay.
    /// </summary>
    private async Task<bool> WaitWorldReloadAsync(DateTime? loadedBefore, TimeSpan timeout, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed < timeout)
        {
            if (_world.WorldLoadedUtc is { } loaded && loaded != loadedBefore && _world.PlayerUniqueId is not null) return true;
            await Task.Delay(50, ct).ConfigureAwait(false);
        }
        return _world.WorldLoadedUtc is { } final && final != loadedBefore;
    }
}
