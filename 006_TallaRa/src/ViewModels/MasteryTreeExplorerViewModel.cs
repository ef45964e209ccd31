/*
 * Tracks skill-point spending requests sent through a worker and resolves each one from later
 * world snapshots. It also builds a local sample character state for the mastery tree and maps
 * character data to a race. SendAsync records a request in a bounded history and calls the
 * caller's send delegate. Observe is then polled with snapshots: it matches worker action records
 * by CommandId and finishes pending requests as NotSent, Rejected, Uncertain or Succeeded. Every
 * history or state change bumps Version, and SpendResultText turns the latest request into display
 * text and a tone.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Alrorex.GameData;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

/// <summary>
/// Holds the character's level and SP as they were before sending, fixed at creation, plus an
/// outcome that the tracker fills in later.
/// </summary>
public sealed class SpendRequest
{
    public required Guid CommandId { get; init; }
    public required SpendKind Kind { get; init; }
    public required uint TargetId { get; init; }
    public required uint RequestId { get; init; }
    public required string Label { get; init; }
    public required string CharacterKey { get; init; }
    public required byte BeforeLevel { get; init; }
    public required uint BeforeSp { get; init; }
    /// <summary>
    /// When ExpectedCost is null, Observe can never prove success, so a request the server accepted
    /// ends Uncertain once ChangeTimeout has passed.
    /// </summary>
    public int? ExpectedCost { get; init; }
    public int? BeforeTotal { get; init; }
    public required DateTime StartedUtc { get; init; }
    /// <summary>
    /// Adds one level and clamps at the byte limit: 94 gives 95, while 255 gives 256, which is
    /// clamped back to 255.
    /// </summary>
    public byte ExpectedLevel => (byte)Math.Min(255, BeforeLevel + 1);

    // Only SendAsync and Observe change these.
    public SpendState State { get; internal set; } = SpendState.Pending;
    public string Message { get; internal set; } = "bekliyor: sunucu sonucu ve seviye/SP değişimi bekleniyor";
    public int? ErrorCode { get; internal set; }
    public DateTime? AcceptedUtc { get; internal set; }

    /// <summary>
    /// Succeeded has no arm of its own and falls through to the default. The error code is printed
    /// as at least four hex digits, so 0x1F shows as 0x001F.
    /// </summary>
    public string StateText => State switch
    {
        // Never claim the server approved an operation just because the command was queued.
        SpendState.Pending => "bekliyor",
        SpendState.NotSent => "gönderilmedi",
        SpendState.Rejected => ErrorCode is { } code ? $"reddedildi (kod 0x{code:X4})" : "reddedildi",
        SpendState.Uncertain => "belirsiz",
        _ => "başarılı",
    };
    public string Text => $"{Label}: {StateText} — {Message}";
    public string ResultShort => "sonuç: " + StateText;
}

public static class SpendResultText
{
    /// <summary>
    /// A null request means nothing was sent for this character, and the line says so explicitly.
    /// </summary>
    public static string Line(SpendRequest? r) => r is null
        ? "Sunucu sonucu: yok (bu karakterde istek gönderilmedi)"
        : "Sunucu sonucu: " + r.Text;

    public static string Short(SpendRequest? r) => r?.ResultShort ?? string.Empty;

    /// <summary>
    /// A null request and NotSent both reach the default arm and give Neutral.
    /// </summary>
    public static MasteryNodeTone Tone(SpendRequest? r) => r?.State switch
    {
        SpendState.Pending => MasteryNodeTone.Pending,
        SpendState.Rejected => MasteryNodeTone.Blocked,
        SpendState.Uncertain => MasteryNodeTone.Warn,
        SpendState.Succeeded => MasteryNodeTone.Done,
        _ => MasteryNodeTone.Neutral,
    };
}

public sealed class SpendRequestTracker
{
    /// <summary>
    /// ResponseTimeout is counted from StartedUtc while no action record exists. ChangeTimeout is
    /// counted from AcceptedUtc, after the worker has reported success.
    /// </summary>
    public static readonly TimeSpan ResponseTimeout = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan ChangeTimeout = TimeSpan.FromSeconds(10);
    private static readonly System.Globalization.CultureInfo Tr =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Capped at 40 entries by SendAsync, which is the only place that adds to it.
    /// </summary>
    private readonly List<SpendRequest> _history = [];

    /// <summary>
    /// Incremented on every add, clear and state change, so readers can compare it with a stored
    /// value to tell whether to redraw.
    /// </summary>
    public int Version { get; private set; }
    public IReadOnlyList<SpendRequest> History => _history;
    /// <summary>
    /// SendAsync adds a request only when none is pending, so at most one request is pending at a
    /// time.
    /// </summary>
    public SpendRequest? Pending => _history.LastOrDefault(r => r.State == SpendState.Pending);
    public SpendRequest? Last(SpendKind kind) => _history.LastOrDefault(r => r.Kind == kind);
    public SpendRequest? Last(SpendKind kind, uint targetId) =>
        _history.LastOrDefault(r => r.Kind == kind && r.TargetId == targetId);
    /// <summary>
    /// Looks only at the most recent request for this kind and target; an older pending one would
    /// be ignored.
    /// </summary>
    public bool IsPending(SpendKind kind, uint targetId) =>
        Last(kind, targetId) is { State: SpendState.Pending };
    // Last rejected request for the same kind and target that started from exactly this level and SP.
    public SpendRequest? RejectedBefore(SpendKind kind, uint targetId, byte beforeLevel, uint beforeSp) =>
        _history.LastOrDefault(r => r.Kind == kind && r.TargetId == targetId
            && r.State == SpendState.Rejected && r.BeforeLevel == beforeLevel && r.BeforeSp == beforeSp);
    public void Clear() { _history.Clear(); Version++; }

    // A new request is refused while any earlier one is still unresolved, so a result can never
    // be attributed to the wrong request.
    public bool CanBegin(out string reason)
    {
        var busy = Pending;
        if (busy is not null)
        {
            reason = $"Önceki istek sonuçlanmadı ({busy.Label}: bekliyor); yeni istek gönderilmez.";
            return false;
        }
        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// The request enters history and Version is bumped before the send is awaited, so Observe can
    /// already resolve it while the await is in progress. Only IO, invalid-operation and timeout
    /// exceptions become a failed result; any other exception propagates and leaves the request
    /// Pending.
    /// </summary>
    public async Task<(bool Sent, string Message)> SendAsync(SpendRequest request, Func<SpendRequest, Task<(bool, string)>> send)
    {
        if (!CanBegin(out var reason))
        {
            return (false, reason);
        }
        _history.Add(request);
        // When the 41st request is added, the oldest is dropped.
        if (_history.Count > 40) _history.RemoveAt(0);
        Version++;
        (bool Ok, string Text) send_result;
        try { send_result = await send(request); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or TimeoutException)
        { send_result = (false, ex.Message); }
        // A failed send is finished as "gönderilmedi" only while the request is still pending;
        // a result already resolved in Observe is never masked.
        if (!send_result.Ok && request.State == SpendState.Pending)
        {
            request.State = SpendState.NotSent;
            request.Message = $"Agent iletmedi: {send_result.Text} (SP harcanmadı)";
            Version++;
        }
        // Returns the send delegate's own result, even when Observe has already resolved the
        // request.
        return (send_result.Ok, send_result.Text);
    }

    /// <summary>
    /// Returns true when at least one request was finished during this call. The pending requests
    /// are copied first, and each one is checked in turn against the character key, the action
    /// record and the timeouts.
    /// </summary>
    public bool Observe(WorldSnapshot? world, string? characterKey, Func<SpendRequest, byte?> levelOf, DateTime nowUtc)
    {
        var changed = false;
        foreach (var r in _history.Where(r => r.State == SpendState.Pending).ToList())
        {
            // A null characterKey skips this check entirely.
            if (characterKey is not null && characterKey != r.CharacterKey)
            {
                Finish(r, SpendState.Uncertain, "karakter değişti; sonuç izlenemedi (oyunda kontrol edin)");
                changed = true;
                continue;
            }
            // Only the worker's action record for this command resolves a request.
            var act = world is null ? null : world.RecentActions.LastOrDefault(a => a.CommandId == r.CommandId);
            // When the snapshot holds several records with the same CommandId, the latest one
            // decides the outcome.
            if (act is not null && !act.Success)
            {
                if (act.Correlation == ActionCorrelation.NotSent)
                {
                    Finish(r, SpendState.NotSent, "Worker göndermedi: " + act.Result);
                }
                else if (act.Correlation == ActionCorrelation.Rejected)
                {
                    // The code is stored before Finish so that StateText can include it.
                    r.ErrorCode = act.ErrorCode;
                    // A named reject code is looked up only for Mastery requests.
                    var observedCode = r.Kind == SpendKind.Mastery ? MasteryRejectCodes.Text(act.ErrorCode) : null;
                    Finish(r, SpendState.Rejected, "sunucu reddetti: " + act.Result + (observedCode is null ? string.Empty : " — kod adı (OasisBot): " + observedCode));
                }
                else
                {
                    // The outcome could not be tied to this request, so it stays uncertain.
                    Finish(r, SpendState.Uncertain, act.Correlation == ActionCorrelation.NoResponse
                        ? "sunucu yanıtı gelmedi (" + act.Result + "); SP harcanmış olabilir, oyunda kontrol edin"
                        : $"sunucu yanıtı bu isteğe tekil bağlanamadı ({act.CorrelationText}: {act.Result}); SP harcanmış olabilir, oyunda kontrol edin");
                }
                changed = true;
            }
            else if (act is not null && act.Success)
            {
                // Only the net SP change and the learned level prove success; without them the
                // request ends Uncertain once ChangeTimeout has passed.
                r.AcceptedUtc ??= nowUtc;
                var level = levelOf(r);
                var sp = world?.Character?.SkillPoints;
                // The subtraction is done in long so that rising SP does not wrap around. For
                // example, 31,027 before and 30,727 after gives 300, which matches a cost of 300.
                // With 100 before and 150 after the result is -50, which matches no cost.
                var spMatches = sp is { } afterSp && r.ExpectedCost is { } cost && (long)r.BeforeSp - afterSp == cost;
                if (level == r.ExpectedLevel && spMatches)
                {
                    Finish(r, SpendState.Succeeded, string.Format(Tr,
                        "sunucu onayladı; seviye {0} → {1}, SP {2:N0} → {3:N0} (bedel {4:N0})",
                        r.BeforeLevel, level, r.BeforeSp, sp, r.ExpectedCost));
                    changed = true;
                }
                else if (nowUtc - r.AcceptedUtc.Value > ChangeTimeout)
                {
                    var costText = r.ExpectedCost is null ? "bedel bilinmediği için SP değişimi doğrulanamadı" : "beklenen seviye/SP değişimi görülmedi";
                    Finish(r, SpendState.Uncertain, string.Format(Tr,
                        "sunucu onayladı ama {0} (seviye {1} → {2}, SP {3:N0} → {4})",
                        costText, r.BeforeLevel, level?.ToString(Tr) ?? "?", r.BeforeSp, sp?.ToString("N0", Tr) ?? "?"));
                    changed = true;
                }
            }
            else if (nowUtc - r.StartedUtc > ResponseTimeout)
            {
                Finish(r, SpendState.Uncertain, $"{(int)ResponseTimeout.TotalSeconds} sn içinde Worker eylem kaydı gelmedi (yanıt yok); oyunda kontrol edin");
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>
    /// Each resolution goes through Finish so that Version always changes together with State.
    /// </summary>
    private void Finish(SpendRequest r, SpendState state, string message)
    {
        r.State = state;
        r.Message = message;
        Version++;
    }
}

/// <summary>
/// Builds a fixed, offline character used for display only: level 94 with 31,027 SP.
/// </summary>
public static class MasteryTreeSample
{
    public const string Label = "ÖRNEK (yerel, canlı değil)";
    public const string FocusChainCode = "SKILL_CH_BOW_DAMAGE_DIVIDE_A";
    public const byte Level = 94;
    public const uint SkillPoints = 31_027;
    public static SkillCharacterState Build(SkillTreeCatalog catalog, SkillRace race)
    {
        var nodes = catalog.For(race).ToList();
        // For the Chinese race only ids 259 and 277 get mastery 94. For other races the first two
        // nodes in catalog order get 94, and everything else gets 0.
        var masteries = nodes.Select((m, i) => (m.Id, Level: race == SkillRace.Chinese
            ? (m.Id is 259 or 277 ? (byte)94 : (byte)0)   // 0x103 / 0x115
            : i < 2 ? (byte)94 : (byte)0)).ToDictionary(x => x.Id, x => x.Level);

        var learned = new Dictionary<int, byte>();
        foreach (var m in nodes)
        {
            // Skill levels unlock up to 8 below the mastery level, floored at 0. For example,
            // mastery 94 gives 86.
            var unlock = Math.Max(0, masteries[m.Id] - 8);
            // A fixed ordering keeps the every-third-line skip deterministic.
            var lines = m.Chains.OrderBy(c => c.Levels[0].MasteryLevel1).ThenBy(c => c.GroupId).ToList();
            for (var i = 0; i < lines.Count; i++)
            {
                if (i % 3 == 2 || lines[i].Code == FocusChainCode) continue;   // every third line and the focus chain stay unlearned
                byte reached = 0;
                // Walks the levels in order and keeps the highest one reached before the first
                // level that needs more mastery or has an unmet prerequisite.
                foreach (var s in lines[i].Levels)
                {
                    if (s.MasteryLevel1 > unlock) break;
                    // Prerequisites are checked only against what has been learned so far. A
                    // prerequisite from a later line or node still reads as 0 and stops the walk.
                    if (s.LearnPrerequisites.Any(p => learned.GetValueOrDefault(p.Skill) < p.Level)) break;
                    reached = s.Level;
                }
                // Learned levels are keyed by GroupId, and lines that reach no level are left out.
                if (reached > 0) learned[lines[i].GroupId] = reached;
            }
        }
        return new SkillCharacterState(race, Level, SkillPoints, 0, 0, false, masteries, learned);
    }
}

public sealed record ModuleContext(CharacterRace Race)
{
    public static ModuleContext Unknown { get; } = new(CharacterRace.Unknown);

    // Explicit race from the worker (battle character / account summary).
    public static CharacterRace RaceOf(CharacterView? c) => c is null
        ? CharacterRace.Unknown
        : c.Race == "Çin" ? CharacterRace.Chinese
            : c.Race == "Avrupa" ? CharacterRace.European
            : c.ModelCode.StartsWith("CHAR_CH_", StringComparison.Ordinal) ? CharacterRace.Chinese
            : c.ModelCode.StartsWith("CHAR_EU_", StringComparison.Ordinal) ? CharacterRace.European
            : CharacterRace.Unknown;

    /// <summary>
    /// Matches the English race names exactly; a null summary or any other value gives Unknown.
    /// </summary>
    public static CharacterRace RaceOf(CharacterSummary? s) => s?.Race switch
    {
        "Chinese" => CharacterRace.Chinese,
        "European" => CharacterRace.European,
        _ => CharacterRace.Unknown,
    };

    /// <summary>
    /// Gives the Turkish display name, and "bilinmiyor" for Unknown.
    /// </summary>
    public static string RaceText(CharacterRace r) => r switch
    {
        CharacterRace.Chinese => "Çin",
        CharacterRace.European => "Avrupa",
        _ => "bilinmiyor",
    };
}

/// <summary>
/// Race is optional and defaults to null when not given.
/// </summary>
public sealed record ModuleTab(string Key, ModuleStatus Status, string Evidence, CharacterRace? Race = null);
