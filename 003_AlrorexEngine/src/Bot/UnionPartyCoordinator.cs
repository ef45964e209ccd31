using Alrorex.Engine.Game;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Bot;

/// <summary>
/// Birlik partisi davranışı: gelen daveti kabul listesine göre yanıtlar, görünen ve davet listesinde
/// olan oyuncuları davet eder, birlikten ya da partiden ayrılma isteği gönderir.
/// </summary>
public sealed class UnionPartyCoordinator
{
    /// <summary>Bu süreyi geçen bekleyen davete yanıt gönderilmez.</summary>
    public static readonly TimeSpan AnswerWindow = TimeSpan.FromSeconds(25);

    /// <summary>Aynı oyuncunun daveti bu süre içinde ikinci kez yanıtlanmaz; ikinci davet sessizce düşürülür.</summary>
    public static readonly TimeSpan RepeatAnswerWindow = TimeSpan.FromSeconds(60);

    /// <summary>Tutulan son kayıt sayısı. Şişmez.</summary>
    public const int MaxRecords = 30;

    private readonly IUnionPartyTransport _transport;
    private readonly object _gate = new();
    private readonly Dictionary<string, DateTime> _lastInvite = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTime> _answered = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<UnionRequestRecord> _records = new();

    private (string Inviter, DateTime ReceivedUtc)? _incoming;
    private bool _busy;
    private long _seq;

    public UnionPartyCoordinator(IUnionPartyTransport transport)
    {
        _transport = transport;
    }

    public UnionMembershipState Membership { get; private set; } = UnionMembershipState.Unknown;

    public IReadOnlyList<UnionRequestRecord> Records
    {
        // Returns a copy so callers can enumerate without holding the lock.
        get { lock (_gate) return _records.ToList(); }
    }

    public string? PendingInviter
    {
        get { lock (_gate) return _incoming?.Inviter; }
    }

    /// <summary>Birlik durumu bilindiğinde çağrılır.</summary>
    public void OnMembershipKnown(UnionMembershipState membership)
    {
        lock (_gate) Membership = membership;
    }

    /// <summary>Gelen birlik daveti kaydedilir; yalnız son davet tutulur.</summary>
    public void OnInviteReceived(string inviter, DateTime utc)
    {
        // Trimmed so the name matches the accept list and repeat-window keys; a newer invite
        // overwrites an unanswered one without a record.
        lock (_gate) _incoming = (inviter.Trim(), utc);
    }

    /// <summary>Bağlantı koptu: bekleyen davet kaydedilip düşürülür, birlik durumu bilinmiyor olur.</summary>
    public void OnDisconnected(DateTime utc)
    {
        lock (_gate)
        {
            Membership = UnionMembershipState.Unknown;
            if (_incoming is { } inv)
                AddLocked(utc, UnionPartyOp.Refuse, inv.Inviter, UnionRequestState.ConnectionLost,
                    "Bağlantı koptu: gelen davet yanıtlanmadı.");
            _incoming = null;
        }
    }

    /// <summary>
    /// Gelen davete verilecek yanıt, ayarlardaki kabul listesinden çıkar. Saf fonksiyon, dış etki yok.
    /// </summary>
    public static UnionInviteDecision Decide(UnionPartySettings s, string inviter)
    {
        // An accept-list match wins over RefuseUnlisted, and a match with accepting off is
        // ignored, never refused.
        var hit = UnionNameRules.FirstMatch(s.AcceptList, inviter);
        if (hit is not null)
        {
            if (!s.AcceptInvites)
                return new UnionInviteDecision(UnionInviteAnswer.Ignore, hit,
                    "Kabul listesinde, ama 'davetleri kabul et' kapalı: yanıt verilmez.");
            return new UnionInviteDecision(UnionInviteAnswer.Accept, hit, $"Kabul listesinde ('{hit}').");
        }
        if (s.RefuseUnlisted)
            return new UnionInviteDecision(UnionInviteAnswer.Refuse, null,
                "Kabul listesinde değil ve 'listede olmayanları reddet' açık.");
        return new UnionInviteDecision(UnionInviteAnswer.Ignore, null,
            "Kabul listesinde değil: yanıt verilmez, davet kendiliğinden düşer.");
    }

    /// <summary>Birlik döngüsünün tek bir adımı: ya bir istek gönderir ya neyi beklediğini söyler.</summary>
    public async Task<UnionStep> TickAsync(UnionPartySettings s, UnionContext ctx, DateTime now, CancellationToken ct)
    {
        UnionPartyOp op;
        string target;
        lock (_gate)
        {
            if (_busy)
                return new UnionStep(false, null, "Süren bir birlik isteği var: ikincisi gönderilmez.", null);

            // A pending incoming invite is handled before any outgoing invite, and at most one
            // request is sent per tick.
            var plan = AnswerLocked(s, now);
            if (plan is not null)
            {
                // Expired, repeated, ignored or closed invites end here without sending; their
                // record is passed back in the step.
                if (plan.Closed is not null || plan.Op is null)
                    return new UnionStep(false, plan.Closed, plan.Waiting, plan.Record);
                op = plan.Op.Value;
                target = plan.Target;
            }
            else
            {
                var inv = NextInviteLocked(s, ctx, now);
                if (inv.Op is null)
                    return new UnionStep(false, inv.Closed, inv.Waiting, null);
                op = inv.Op.Value;
                target = inv.Target;
                _lastInvite[target] = now; // başarısız da olsa aynı oyuncuya sürekli deneme yapılmaz
            }
            // Set before the lock is released and cleared only in SendAsync, which catches every
            // transport exception, so one failed send never leaves the coordinator stuck busy.
            _busy = true;
        }
        // The send runs outside the lock so invites and disconnects can still be recorded while it
        // awaits; _busy alone keeps a second request from starting meanwhile.
        var rec = await SendAsync(op, target, now, ct).ConfigureAwait(false);
        return new UnionStep(true, null, null, rec);
    }

    /// <summary>Ayrılma: birlikteyken birlikten, aksi hâlde partiden ayrılma isteği gönderir; birlik yoksa ya da durum bilinmiyorsa gönderilmez.</summary>
    public async Task<UnionRequestRecord> LeaveAsync(DateTime now, CancellationToken ct)
    {
        UnionPartyOp op;
        lock (_gate)
        {
            // The op is chosen first so a closed-transport reason refers to the request that would
            // be sent; LeaveParty is used for any known state other than InUnion.
            op = Membership == UnionMembershipState.InUnion
                ? UnionPartyOp.Disperse : UnionPartyOp.Leave;
            if (_transport.ClosedReason(op) is { } closed)
                return AddLocked(now, op, "", UnionRequestState.NotSent, closed);
            if (Membership is UnionMembershipState.Unknown or UnionMembershipState.NoUnion)
                return AddLocked(now, op, "", UnionRequestState.NotSent,
                    Membership == UnionMembershipState.NoUnion
                        ? "Birlikte değilsiniz: istek gönderilmedi."
                        : "Birlik durumu bilinmiyor: istek gönderilmedi.");
            // Unlike TickAsync, a busy coordinator here still produces a NotSent record for the
            // caller.
            if (_busy)
                return AddLocked(now, op, "", UnionRequestState.NotSent, "Süren bir birlik isteği var: istek gönderilmedi.");
            _busy = true;
        }
        return await SendAsync(op, "", now, ct).ConfigureAwait(false);
    }

    // ---- kilit altında: plan ----

    private Plan? AnswerLocked(UnionPartySettings s, DateTime now)
    {
        if (_incoming is not { } inc)
            return null;

        // Strictly greater: an invite received at 10:00:00 is still answered at 10:00:25 and
        // dropped at 10:00:26.
        if (now - inc.ReceivedUtc > AnswerWindow)
        {
            _incoming = null;
            return new Plan(null, "", null,
                null, AddLocked(now, UnionPartyOp.Refuse, inc.Inviter, UnionRequestState.NotSent,
                    $"Davet {AnswerWindow.TotalSeconds:0} sn'den eski: yanıt gönderilmedi."));
        }

        // An answer at 10:00:00 blocks another answer to the same player until 10:01:00; names
        // compare case-insensitively.
        if (_answered.TryGetValue(inc.Inviter, out var prev) && now - prev < RepeatAnswerWindow)
        {
            _incoming = null;
            return new Plan(null, "", null,
                null, AddLocked(now, UnionPartyOp.Refuse, inc.Inviter, UnionRequestState.NotSent,
                    "Aynı oyuncunun daveti az önce yanıtlandı: tekrar yanıt gönderilmedi."));
        }

        var d = Decide(s, inc.Inviter);
        if (d.Answer == UnionInviteAnswer.Ignore)
        {
            _incoming = null;
            return new Plan(null, "", null,
                null, AddLocked(now, UnionPartyOp.Refuse, inc.Inviter, UnionRequestState.NotSent, d.Reason));
        }

        var op = d.Answer == UnionInviteAnswer.Accept ? UnionPartyOp.Accept : UnionPartyOp.Refuse;
        // A closed transport drops the invite for good; it is not kept for a later tick.
        if (_transport.ClosedReason(op) is { } closed)
        {
            _incoming = null;
            return new Plan(null, "", closed,
                null, AddLocked(now, op, inc.Inviter, UnionRequestState.NotSent, closed));
        }
        // The answer time is stored before the send, so even a failed send blocks a repeat answer
        // for the full window.
        _incoming = null;
        _answered[inc.Inviter] = now;
        return new Plan(op, inc.Inviter, null, null);
    }

    private Plan NextInviteLocked(UnionPartySettings s, UnionContext ctx, DateTime now)
    {
        // The order of these checks decides which waiting reason is reported when several apply.
        if (!s.InviteListed || s.InviteList.Count == 0)
            return new Plan(null, "", null, null);
        if (_transport.ClosedReason(UnionPartyOp.Invite) is { } closed)
            return new Plan(null, "", closed, null);
        if (!ctx.InParty)
            return new Plan(null, "", null, "Partide değilsiniz: birlik daveti için önce parti kurulmalı.");
        if (!ctx.AmPartyLeader)
            return new Plan(null, "", null, "Parti lideri değilsiniz: birlik davetini parti lideri gönderir.");
        if (ctx.Tickets <= 0)
            return new Plan(null, "", null, "Birlik Partisi Bileti yok: davet gönderilmez.");
        if (Membership == UnionMembershipState.Unknown)
            return new Plan(null, "", null, "Birlik durumu bilinmiyor (sunucu verisi yok): davet gönderilmez.");
        if (Membership == UnionMembershipState.UnionMember)
            return new Plan(null, "", null, "Birliğin lideri başka bir parti: davet gönderilmez.");

        // Out-of-range settings are clamped, e.g. 5 becomes 10 seconds and 7200 becomes 3600.
        var delay = TimeSpan.FromSeconds(Math.Clamp(s.InviteDelaySeconds, 10, 3600));
        var partyNow = new HashSet<string>(ctx.PartyMembers, StringComparer.OrdinalIgnoreCase);
        // Sorted so the same visible set always yields the same first candidate; only that one
        // name is invited this tick.
        foreach (var name in ctx.VisiblePlayers.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
        {
            if (partyNow.Contains(name) || !s.IsInviteListed(name)) continue;
            if (_lastInvite.TryGetValue(name, out var last) && now - last < delay) continue;
            return new Plan(UnionPartyOp.Invite, name, null, null);
        }
        return new Plan(null, "", null,
            "Davet edilecek oyuncu yok (listedekiler görünmüyor, partinizde ya da bekleme süresinde).");
    }

    // ---- kilit dışında: gönder + sonucu kaydet ----

    private async Task<UnionRequestRecord> SendAsync(UnionPartyOp op, string target, DateTime now, CancellationToken ct)
    {
        UnionSendResult result;
        try
        {
            result = await _transport.SendAsync(op, target, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is turned into a failure record instead of propagating, so the busy
            // flag is still reset.
            result = new UnionSendResult(UnionRequestState.TransportFailure, "İptal edildi (bot durdu).");
        }
        catch (Exception ex)
        {
            result = new UnionSendResult(UnionRequestState.TransportFailure,
                "Gönderilemedi: " + ex.GetType().Name + ": " + ex.Message);
        }

        lock (_gate)
        {
            _busy = false;
            // Bağlantı gidince birlik durumu da geçersiz olur.
            if (result.State == UnionRequestState.ConnectionLost)
                Membership = UnionMembershipState.Unknown;
            // Ayrılma isteği kabul edildiyse durum hemen güncellenir.
            if (result.State == UnionRequestState.ServerAccepted
                && op is UnionPartyOp.Disperse or UnionPartyOp.Leave)
                Membership = UnionMembershipState.NoUnion;
            // A result with message "X" and code 12 is stored as "X (kod 12)".
            return AddLocked(now, op, target, result.State,
                result.Code is { } code ? $"{result.Message} (kod {code})" : result.Message);
        }
    }

    private UnionRequestRecord AddLocked(DateTime utc, UnionPartyOp op, string target, UnionRequestState state, string message)
    {
        // Sequence numbers keep rising after trimming, so the 31st record gets 31 while record 1
        // is removed.
        var rec = new UnionRequestRecord(++_seq, utc, op, target, state, message);
        _records.Add(rec);
        if (_records.Count > MaxRecords)
            _records.RemoveAt(0);
        return rec;
    }

    /// <summary>
    /// Op is null when nothing is to be sent; Record is set when an outcome was already logged.
    /// </summary>
    private sealed record Plan(UnionPartyOp? Op, string Target, string? Closed, string? Waiting, UnionRequestRecord? Record = null);
}
