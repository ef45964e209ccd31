/*
 * Picks one party action for the bot on each call: answering a pending invite, answering a
 * matching join request, enforcing the taxi ledger, leaving a party whose leader is not listed,
 * inviting a nearby player, or managing the bot's own matching post and joining others. Each
 * method returns true when it sent a response or started a background job, and false when it did
 * nothing on this pass. Throttling is shared through Ready and Mark keys. Slower work goes through
 * StartPartyJob, and PartyJobBusy keeps a second job from starting. Join attempts are kept in a
 * locked list that caps tries per entry and in total within time windows.
 */
using Alrorex.Engine.Game;
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Bot;

public sealed partial class BotEngine
{
    private async Task<bool> AnswerInviteAsync(View v, PartySettings c, CancellationToken ct)
    {
        var invite = _s.World.PendingInvite;
        // Only invites of Type 2 or 3 are handled here; any other invite is left for other code
        // and the method reports no action.
        if (invite is null || invite.Type != 2 && invite.Type != 3) return false;
        // The pair of inviter id and receive time identifies one invite, so a later invite from
        // the same player has a new timestamp and gets its own answer.
        var key = (invite.PlayerUniqueId, invite.ReceivedUtc);
        // Bir daveti bir kez yanıtla.
        if (_answeredInvite is (var uid, var at) && uid == key.PlayerUniqueId && at == key.ReceivedUtc) return false;
        // Süresi dolmuş davet sunucuda düşmüş sayılır; yanıt gönderilmez, yalnız kayıt temizlenir.
        if (DateTime.UtcNow - invite.ReceivedUtc > PartySettings.InviteLifetime)
        {
            // ClearInviteIf is given the invite that was read, and the log line is written only
            // when it reports that it cleared something.
            if (_s.World.ClearInviteIf(invite))
                _log(LogLevel.Info, "Parti daveti 30 sn içinde yanıtlanmadı: sunucuda düşmüş sayıldı (eski kayıt: 0xB067), yanıt gönderilmedi.");
            return false;
        }
        // If the inviter is not in view, the decimal id in invariant culture stands in for the
        // name, so every list and blacklist check below matches against that string.
        var name = v.Entities.FirstOrDefault(e => e.UniqueId == invite.PlayerUniqueId)?.Name
                   ?? invite.PlayerUniqueId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // A taxi blacklist hit overrides the accept list, so a blacklisted player is never
        // accepted even when listed.
        bool taxiMatch = TaxiOn(c) && (c.Taxi.IsBlacklisted(name) || Taxi.IsAutoBlacklisted(name));
        bool accept = c.ShouldAccept(name) && !taxiMatch;
        // The reason is used only when the invite ends up unanswered. Rules checked later in the
        // method overwrite it.
        string? reason = accept ? null
            : c.Accept == AcceptPolicy.None ? "kabul kapalı ('Diğer oyuncuların parti isteklerini kabul et' işaretli değil)" : "kabul listesinde değil";
        // Yalnız alanda kabul: biz alanın dışındaysak davet kabul edilmez, yanıtsız bırakılır.
        if (accept && c.AcceptsOnlyInTrainingArea && Area() is (var center, var range, _)
            && v.Pos.DistanceTo(center) > range)
        {
            accept = false;
            reason = "kasılma alanı dışındasınız ('yalnız alanda kabul')";
        }
        // Lider kuralı kabulden önce denetlenir; kabul edilse hemen ayrılınırdı.
        if (accept && c.LeaderRuleBlocksAccept(name))
        {
            accept = false;
            reason = "lider kuralı açık ve davet eden Parti Lideri Listesi'nde değil (kabul edilseydi hemen ayrılınırdı)";
        }
        // Kabul, davet görüldükten sonra ayarlanan gecikme (en çok 25 sn) kadar bekletilir.
        var elapsed = DateTime.UtcNow - (_inviteSeenUtc ?? invite.ReceivedUtc);
        // The wait is measured from _inviteSeenUtc when it is set, and otherwise from ReceivedUtc.
        // For example, AcceptDelaySeconds of 40 is clamped to 25, and a negative value is clamped
        // to 0. Returning false without storing the key lets a later pass accept once the delay
        // has passed.
        if (accept && elapsed < TimeSpan.FromSeconds(Math.Clamp(c.AcceptDelaySeconds, 0, 25))) return false;
        if (accept)
        {
            // The key is stored before the await, so the invite is answered only once even if the
            // response fails. A failure is only logged as a warning.
            _answeredInvite = key;
            var outcome = await _s.Actions.RespondPartyInviteAsync(invite, true, ct).ConfigureAwait(false);
            _log(outcome.Success ? LogLevel.Info : LogLevel.Warning, $"Parti daveti ({name}) kabul — {outcome.Message}");
            return true;
        }
        // Listede olmayan ya da Taxi kara listesindeki oyuncunun daveti reddedilir.
        if (c.RefusesUnlisted && (taxiMatch || !c.IsListed(name) || c.RefuseUnlisted is null))
        {
            _answeredInvite = key;
            var outcome = await _s.Actions.RespondPartyInviteAsync(invite, false, ct).ConfigureAwait(false);
            _log(LogLevel.Info, $"Parti daveti ({name}) reddedildi (listede değil) — {outcome.Message}");
            return true;
        }
        // _notedInvite makes the unanswered note appear once per invite rather than on every pass
        // while the invite waits to expire.
        if (_notedInvite is not (var noteUid, var noteAt) || noteUid != key.PlayerUniqueId || noteAt != key.ReceivedUtc)
        {
            _notedInvite = key;
            _log(LogLevel.Info, $"Parti daveti ({name}) yanıtsız bırakıldı: {reason}. Sunucu yanıtlanmayan daveti ~30 sn sonra düşürür.");
        }
        return false;
    }

    private async Task<bool> AnswerMatchingRequestAsync(PartySettings c, PartyData? party, CancellationToken ct)
    {
        // The request is not cleared here, so the 1 s "pm-request" throttle is what spaces out
        // repeated answers while the world still reports it.
        if (!PartyMatchingGate.ProductionAvailable || !c.Matching.AutoAcceptRequests
            || _s.World.MatchingRequest is not { } request || !Ready("pm-request", 1000))
        {
            return false;
        }
        Mark("pm-request");
        // Parti doluysa katılım isteği reddedilir.
        bool full = party is not null && party.Members.Count >= PartySettings.MaxMembers(party.Setting);
        var outcome = await _s.Actions.RespondMatchingRequestAsync(
            request.RequestId, request.RequestType, !full, ct).ConfigureAwait(false);
        _summary(full
            ? $"Parti › Arama: katılım isteği #{request.RequestId} reddedildi (parti dolu) — {outcome.Message}"
            : $"Parti › Arama: katılım isteği #{request.RequestId} kabul edildi — {outcome.Message}");
        return true;
    }

    /// <summary>
    /// Walks the members in list order and acts on at most one per call, returning true at the
    /// first kick or warning. Blacklisted members can only be kicked. Members in the ledger whose
    /// paid time is up are first warned and later kicked once DelayMinutes have passed since the
    /// warning.
    /// </summary>
    private async Task<bool> TaxiAsync(View v, PartySettings c, PartyData party, bool iLead, CancellationToken ct)
    {
        var taxi = c.Taxi;
        var now = DateTime.UtcNow;
        foreach (var m in party.Members)
        {
            if (SameName(m.Name, v.P.Name)) continue;
            if (taxi.IsBlacklisted(m.Name) || Taxi.IsAutoBlacklisted(m.Name))
            {
                // A blacklisted member who cannot be kicked right now is skipped rather than
                // warned. Each name has its own 30 s kick throttle.
                if (!iLead || !taxi.KickWhenTimeUp || !Ready("taxi-kick-" + m.Name, 30000)) continue;
                Mark("taxi-kick-" + m.Name);
                await KickForTaxiAsync(m, "kara listede", taxi, ct).ConfigureAwait(false);
                return true;
            }
            var row = Taxi.Find(m.Name);
            // Members with no ledger row, or with paid time left, are never warned or kicked by
            // this path.
            if (row is null || row.RemainingSeconds(now) > 0) continue;
            if (row.WarnedUtc is null)
            {
                if (PartyJobBusy || !Ready("taxi-warn-" + m.Name, 60000)) continue;
                Mark("taxi-warn-" + m.Name);
                // The warning time is written to the ledger before any message is sent, so the
                // kick delay starts now whether or not whispers are enabled or succeed.
                Taxi.MarkWarned(m.Name, now, taxi.SendMessages ? "fısıltı" : "ileti kapalı; yalnız defter");
                _summary($"Taxi: {m.Name} {(row.PaidUntilUtc is null ? "ödemedi" : "süresi doldu")}; "
                         + (taxi.KickWhenTimeUp ? $"{taxi.DelayMinutes} dk içinde ödeme yazılmazsa partiden atılacak." : "atma kapalı (yalnız uyarı)."));
                if (taxi.SendMessages)
                {
                    // The name and texts are copied into locals before the job starts.
                    // KickWhenTimeUp is still read from the settings object when the job runs.
                    var name = m.Name; var exchange = taxi.ExchangeText; var kick = taxi.KickText;
                    StartPartyJob("Taxi uyarısı", async t =>
                    {
                        // The exchange text always goes first. The kick text follows only when
                        // kicking is on, and the log joins both results.
                        var first = await _s.Actions.SendChatAsync(2, name, exchange, t).ConfigureAwait(false);
                        var second = taxi.KickWhenTimeUp ? await _s.Actions.SendChatAsync(2, name, kick, t).ConfigureAwait(false) : null;
                        _log(first.Success ? LogLevel.Info : LogLevel.Warning,
                            $"Taxi uyarısı → {name}: {first.Message}{(second is null ? string.Empty : "; " + second.Message)}");
                    }, ct);
                }
                return true;
            }
            // WarnedUtc is non-null here because the unwarned case returned or continued above.
            // For example, with DelayMinutes 5, a member warned at time t becomes kickable from t
            // + 5 minutes.
            if (taxi.KickWhenTimeUp && iLead && now - row.WarnedUtc.Value >= TimeSpan.FromMinutes(taxi.DelayMinutes)
                && Ready("taxi-kick-" + m.Name, 30000))
            {
                Mark("taxi-kick-" + m.Name);
                await KickForTaxiAsync(m, row.PaidUntilUtc is null ? "ödemedi" : "süresi doldu", taxi, ct).ConfigureAwait(false);
                return true;
            }
        }
        return false;
    }

    private async Task KickForTaxiAsync(PartyMemberData m, string why, TaxiSettings t, CancellationToken ct)
    {
        // A failed kick changes no ledger state. The caller has already marked the per-name
        // throttle, so the next try comes after 30 s.
        var outcome = await _s.Actions.KickPartyMemberAsync(m.MemberId, m.Name, ct).ConfigureAwait(false);
        if (!outcome.Success) { _log(LogLevel.Warning, $"Taxi: {m.Name} atılamadı ({why}): {outcome.Message}"); return; }
        // Atılma yalnız defterde kayıtlı ya da otomatik kara listedeki oyuncu için sayılır.
        (int kicks, var blacklisted) = Taxi.Contains(m.Name) || Taxi.IsAutoBlacklisted(m.Name)
            ? Taxi.MarkKicked(m.Name, DateTime.UtcNow, t.BlacklistAfterKicks ? t.BlacklistKicks : null)
            : (0, false);
        // The count is shown only when MarkKicked ran and returned more than zero. The blacklist
        // note depends on MarkKicked's result; BlacklistKicks is passed as the threshold only when
        // BlacklistAfterKicks is on.
        _summary($"Taxi: {m.Name} partiden atıldı ({why}{(kicks > 0 ? $"; {kicks}. kez" : string.Empty)})" + (blacklisted ? " ve kara listeye alındı." : "."));
    }

    /// <summary>
    /// Parti lideri Lider Listesi'nde değilse (ve seçilen kipe göre konumu
    /// uyuyorsa) partiden ayrılır. Aynı partide en çok 3 deneme yapılır.
    /// </summary>
    private Task<bool> LeaderRuleAsync(View v, PartySettings c, PartyData? party, CancellationToken ct)
    {
        // The shared 10 s "party-leave" throttle also spaces out the three attempts allowed per
        // party.
        if (!c.LeaderRuleActive || party is null || PartyJobBusy || !Ready("party-leave", 10000)) return Task.FromResult(false);
        var leader = party.Members.FirstOrDefault(m => m.MemberId == party.LeaderId);
        // Nothing is done when the leader cannot be found, when we lead, or when the leader's name
        // matches the leader list.
        if (leader is null || SameName(leader.Name, v.P.Name) || PartySettings.Matches(c.LeaderList, leader.Name)) return Task.FromResult(false);
        var leaderEntity = v.Entities.FirstOrDefault(e => e.Kind == EntityKind.Player && SameName(e.Name, leader.Name));
        string clause;
        switch (c.LeaderMode)
        {
            case PartyLeaderMode.TrainingArea:
                // In this mode the bot leaves only when the leader is in view and the leader's
                // estimated position at the current tick is within range of the area center.
                if (Area() is not (var la, var range, _) || leaderEntity is null || leaderEntity.Motion.CurrentEstimate(Environment.TickCount64).DistanceTo(la) > range) return Task.FromResult(false);
                clause = " ve kasılma alanında";
                break;
            case PartyLeaderMode.OutsideTrainingArea:
                {
                    // Lider görünmüyorsa parti verisindeki konum kullanılır.
                    GamePosition? leaderPos = leaderEntity is not null
                        ? leaderEntity.Motion.CurrentEstimate(Environment.TickCount64)
                        : leader.Position.Region != 0 ? leader.Position : null;
                    // A party-data position with Region 0 counts as no position. The rule also
                    // needs an active training area.
                    if (leaderPos is not { } lp || ActiveArea() is null || !OutsideTrainingArea(lp)) return Task.FromResult(false);
                    clause = $" ve kasılma alanının dışında ({(leaderEntity is not null ? "görünüyor" : "parti verisindeki konum")}: {lp})";
                    break;
                }
            default:
                // Any other mode leaves without a position check.
                clause = string.Empty;
                break;
        }
        // Sunucu çıkışı bildirmezse aynı partide en çok 3 kez denenir; yeni partide sayaç sıfırlanır.
        if (_leaveParty != party.PartyId)
        {
            _leaveParty = party.PartyId;
            _leaveAttempts = 0;
            _leaveLimitNoted = false;
        }
        // Once three attempts have been made for this PartyId, the method keeps returning false
        // and writes the summary only once.
        if (_leaveAttempts >= 3)
        {
            if (!_leaveLimitNoted)
            {
                _leaveLimitNoted = true;
                _summary($"Parti: '{leader.Name}' partisinden 3 kez ayrılma denendi, sunucu çıkışı bildirmedi; bu partide yeniden denenmeyecek.");
            }
            return Task.FromResult(false);
        }
        // The attempt is counted and the throttle marked before the job runs, so the job's result
        // never lowers the count.
        _leaveAttempts++;
        Mark("party-leave");
        _summary($"Parti: lider '{leader.Name}' lider listesinde değil{clause}; partiden ayrılınıyor "
                 + $"(deneme {_leaveAttempts}/3).");
        StartPartyJob("partiden ayrıl", async t =>
        {
            var outcome = await _s.Actions.LeavePartyCheckedAsync(t).ConfigureAwait(false);
            _log(outcome.Success ? LogLevel.Info : LogLevel.Warning, "Parti: ayrılma — " + outcome.Message);
        }, ct);
        // The work runs synchronously up to the job start, so the task is already completed when
        // it is returned.
        return Task.FromResult(true);
    }

    private bool Invite(View v, PartySettings c, PartyData? party, bool iLead, CancellationToken ct)
    {
        // Because && binds tighter than ||, inviting is off only when the policy is None and
        // same-computer invites are also off.
        if (c.Invite == InvitePolicy.None && !c.InviteSameComputerAccounts
            || PartyJobBusy || !Ready("party-invite", 3000)) return false;
        // Dolu partiye davet edilmez; lider değilsek parti herkese açık olmalı.
        if (party is not null && (party.Members.Count >= PartySettings.MaxMembers(party.Setting)
                                  || !iLead && (party.Setting & 4) == 0))
        {
            return false;
        }
        // The area check applies only when Area() returns a value. Without an area, invites are
        // not limited by position.
        if (c.InviteOnlyInTrainingArea && Area() is (var center, var range, _) && v.Pos.DistanceTo(center) > range) return false;
        // İlk uygun aday: yakındaki, partide olmayan, davet listesine uyan,
        // Taxi kara listesinde olmayan ve yakın zamanda davet edilmemiş oyuncu.
        var candidate = v.Entities
            .Where(e => e.Kind == EntityKind.Player && v.Pos.DistanceTo(e.Motion.Source) < 100 && e.Name.Length > 0)
            .Where(e => party is null || party.Members.All(m => !SameName(m.Name, e.Name)))
            .Where(e => c.ShouldInvite(e.Name))
            .Where(e => !TaxiOn(c) || !(c.Taxi.IsBlacklisted(e.Name) || Taxi.IsAutoBlacklisted(e.Name)))
            .Where(e => !_invitedAt.TryGetValue(e.Name, out var at) || DateTime.UtcNow - at > TimeSpan.FromSeconds(c.InviteDelaySeconds))
            .FirstOrDefault();
        if (candidate is null) return false;
        // The throttle and the per-name time are set before the job starts, so a failed invite
        // still makes that name wait InviteDelaySeconds. Candidate distance uses Motion.Source,
        // not the motion estimate, and must be below 100.
        Mark("party-invite");
        _invitedAt[candidate.Name] = DateTime.UtcNow;
        // The party type, name and id are copied so the job does not read settings or the entity
        // later.
        var (type, name, uid) = (c.PartyType, candidate.Name, candidate.UniqueId);
        StartPartyJob("davet", async t =>
        {
            var outcome = await _s.Actions.InvitePartyCheckedAsync(
                uid, type, t).ConfigureAwait(false);
            _log(LogLevel.Info, "Parti daveti: " + name + " — " + outcome.Message);
        }, ct);
        return true;
    }

    private bool Matching(
        View v,
        PartySettings c,
        PartyData? party,
        bool iLead,
        CancellationToken ct)
    {
        // Steps run in order and stop at the first action: delete or update our own post, then
        // form a new post, then try joining another post.
        if (!PartyMatchingGate.ProductionAvailable || PartyJobBusy) return false;
        var settings = c.Matching;
        // İlan, otomatik kurma açıksa ya da Taxi ilanı istendiyse verilir.
        bool wantPost = settings.AutoForm
                        || (TaxiOn(c) && c.Taxi.Advertise);
        var own = _s.World.MatchingEntry;
        // The title is trimmed before Differs compares it with the current post, so surrounding
        // spaces alone never cause an update.
        var post = PartyMatchingCommand.PostFrom(c) with { Title = settings.Title.Trim() };
        bool full = party is not null && party.Members.Count >= PartySettings.MaxMembers(party.Setting);
        bool iMayManage = party is null || iLead;
        // When a post exists but we are a member and not the leader, neither the form branch
        // (which needs no post) nor the join branch (which needs no party) can run, so nothing
        // happens.
        if (own is not null && iMayManage)
        {
            // Kendi ilanımız: istenmiyorsa, parti dolduysa ya da yenileme süresi
            // geçtiyse kaldırılır; ayarlardan farklıysa güncellenir.
            bool stale = DateTime.UtcNow - own.PostedUtc >= TimeSpan.FromMinutes(settings.RefreshMinutes);
            // A stale post is deleted, and a later pass forms a new one once the world reports no
            // post. For example, with RefreshMinutes 10, a post made ten minutes ago is removed.
            if ((!wantPost || full || stale) && Ready("pm-delete", 30000))
            {
                Mark("pm-delete");
                // When several conditions hold, the reason shown follows this order: not wanted,
                // then full, then stale.
                var why = !wantPost ? "ilan kapatıldı" : full ? "parti doldu" : $"{settings.RefreshMinutes} dk doldu, yenilenecek";
                StartPartyJob("ilan kaldır", async t =>
                {
                    var outcome = await _s.Actions.PartyMatchingDeleteAsync(t).ConfigureAwait(false);
                    _log(LogLevel.Info, "Parti › Arama: ilan kaldırma (" + why + ") — " + outcome.Message);
                }, ct);
                return true;
            }
            if (wantPost && !full && Differs(own, post) && Ready("pm-change", 30000))
            {
                Mark("pm-change");
                StartPartyJob("ilan güncelle", async t =>
                {
                    var outcome = await _s.Actions.PartyMatchingPostAsync(post, t).ConfigureAwait(false);
                    _log(LogLevel.Info, "Parti › Arama: ilan güncelleme — " + outcome.Message);
                }, ct);
                return true;
            }
            // While our own post exists, joining is never tried.
            return false;
        }
        // İlan vermek için parti olmamalı ya da lider olunmalı.
        if (own is null && wantPost && iMayManage && !full && Ready("pm-form", 30000))
        {
            Mark("pm-form");
            StartPartyJob("ilan ver", async t =>
            {
                var outcome = await _s.Actions.PartyMatchingPostAsync(post, t).ConfigureAwait(false);
                _summary("Parti › Arama: ilan '" + post.Title + "' — " + outcome.Message);
            }, ct);
            return true;
        }
        if (party is null && settings.WantsJoin && Ready("pm-join", 60000))
        {
            // The 60 s throttle is marked before the budget check, so a full budget still uses up
            // the throttle.
            Mark("pm-join");
            if (JoinBudgetExhausted(DateTime.UtcNow) is { } freed)
            {
                // Sınıra her ulaşıldığında yalnız bir kez bildirilir.
                if (_joinLimitNotedUntil != freed)
                {
                    _joinLimitNotedUntil = freed;
                    _summary($"Parti › Arama: otomatik katılma sınırı (5 deneme / {JoinWindow.TotalMinutes:0} dk) doldu; {freed.ToLocalTime():HH:mm}'den sonra yeniden denenecek.");
                }
                return false;
            }
            byte level = v.P.Level;
            // The level is captured now, so the job works with the level at the time it started.
            StartPartyJob("ilana katıl", t => JoinWantedAsync(settings, level, t), ct);
            return true;
        }
        return false;
    }

    /// <summary>Katılma denemeleri sınırı. Süresi geçmiş kayıtlar silinir;
    /// sınır doluysa yeniden denenebilecek anı, değilse null döndürür.</summary>
    private DateTime? JoinBudgetExhausted(DateTime now)
    {
        lock (_joinAttempts)
        {
            // Pruning happens only here. For example, with five attempts in the window and the
            // oldest at time t, the result is t + JoinWindow; with four, it is null.
            _joinAttempts.RemoveAll(a => now - a.At > JoinWindow);
            return _joinAttempts.Count < 5 ? null : _joinAttempts.Min(a => a.At) + JoinWindow;
        }
    }

    /// <summary>Aynı ilana JoinEntryWindow içinde en çok 2, tüm ilanlara
    /// JoinWindow içinde en çok 5 katılma denemesi yapılabilir.</summary>
    private bool JoinAllowed(uint entry, DateTime now)
    {
        lock (_joinAttempts)
        {
            // The window is applied by filtering rather than pruning. For example, two attempts on
            // entry 7 within JoinEntryWindow block entry 7 even when the total count is under
            // five.
            return _joinAttempts.Count(a => a.Entry == entry && now - a.At <= JoinEntryWindow) < 2
                   && _joinAttempts.Count(a => now - a.At <= JoinWindow) < 5;
        }
    }

    private void NoteJoinAttempt(uint entry, DateTime now)
    {
        // The attempt is added without any window check; the limits are applied only in
        // JoinAllowed and JoinBudgetExhausted.
        lock (_joinAttempts) _joinAttempts.Add((entry, now));
    }

    /// <summary>Test sondası — pencere sayacının içeriği.</summary>
    internal IReadOnlyList<uint> JoinAttemptsForTests()
    {
        // Returns a copy of the entry ids in insertion order, taken under the same lock.
        lock (_joinAttempts) return _joinAttempts.Select(a => a.Entry).ToList();
    }

    /// <summary>Test sondası — kayıtlı denemelerin zamanını geriye al.</summary>
    internal void AgeJoinAttemptsForTests(TimeSpan by)
    {
        // Moving every time back by JoinWindow or more makes the next JoinBudgetExhausted call
        // drop all entries.
        lock (_joinAttempts)
            for (int i = 0; i < _joinAttempts.Count; i++)
                _joinAttempts[i] = (_joinAttempts[i].Entry, _joinAttempts[i].At - by);
    }

    /// <summary>
    /// Five fields are compared, with Purpose compared as its int value. Any difference triggers a
    /// new post.
    /// </summary>
    private static bool Differs(PartyMatchingOwnView own, PartyMatchingCommand post)
        => own.Title != post.Title || own.Purpose != (int)post.Purpose || own.MinLevel != post.MinLevel
           || own.MaxLevel != post.MaxLevel || own.PartyType != post.PartyType;
}
