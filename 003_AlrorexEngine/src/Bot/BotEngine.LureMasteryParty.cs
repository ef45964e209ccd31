/*
 * Finishes lure attempts, raises masteries automatically and tracks the party roster, all driven
 * from one tick's View snapshot. Lure attempts move from the active trip and walk into
 * `_lureObserving`. `LureObserve` classifies each one and feeds a consecutive-failure counter that
 * `LureFail` uses to flag luring for stopping. `MasteryAsync` plans from the snapshot, sends at
 * most one upgrade request, polls world state to confirm it and halts itself for good on any
 * mismatch. `PartyAsync` first baselines the roster through `TrackPartyChanges`, then tries party
 * steps in a fixed order and stops at the first one that acts. Lure decisions go both to the
 * attack log and to the logger through `LureNote`.
 */
using System.Diagnostics;
using Alrorex.Engine.Bot.Navigation;
using Alrorex.Engine.Game;
using Alrorex.GameData;
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Bot;

public sealed partial class BotEngine
{
    /// <summary>
    /// Moves the lure phase to Stopped and discards the current trip and walk plan. The reason text
    /// depends on whether the failure streak reached `MaxFailures`.
    /// </summary>
    private void LureStop()
    {
        _lurePhase = LurePhase.Stopped;
        _lureTrip = null;
        _lureWalk = null;
        var why = _lureFailures >= _cfg.Lure.MaxFailures
            ? $"art arda {_lureFailures} başarısız çekme"
            : "çekme sürdürülemiyor";
        // A null key means `LureNote` never throttles this note, so every stop is recorded.
        LureNote(null, 0, default, null, "Lure: durduruldu", why, "tekrarlanan başarısızlıkta durma",
            "saldırı, koruma ve diğer modüller sürer; ayarlar kaydedilince ya da bot yeniden başlatılınca Lure sıfırlanır");
        _summary($"Lure durduruldu ({why}). Saldırı ve koruma sürüyor; Lure'u yeniden başlatmak için ayarları kaydedin ya da botu yeniden başlatın.");
    }

    /// <summary>
    /// Records the outcome on the trip's attempt and blocks its target for `skipMs`, then clears
    /// the trip and walk. When `failure` is true it also counts toward the failure streak.
    /// </summary>
    private void LureDrop(LureTrip trip, string why, bool failure, int skipMs = 60_000)
    {
        var attempt = trip.Attempt;
        attempt.Outcome = failure ? LureOutcome.Failed : LureOutcome.Dropped;
        attempt.OutcomeReason = why;

        // Stores an absolute tick deadline and overwrites any earlier one for the same target. For
        // example, a drop at tick 10_000 with the default gives 70_000.
        _lureSkipUntil[attempt.TargetUid] = Environment.TickCount64 + skipMs;
        // Pruning runs only above 256 entries and removes only expired deadlines, so the map can
        // stay larger while many blocks are still active.
        if (_lureSkipUntil.Count > 256)
        {
            // `ToList` copies the keys first, because removing from the dictionary while
            // enumerating it would throw.
            foreach (var uid in _lureSkipUntil.Where(kv => kv.Value < Environment.TickCount64).Select(kv => kv.Key).ToList())
                _lureSkipUntil.Remove(uid);
        }
        _lureTrip = null;
        _lureWalk = null;

        // `LureFail` runs before the note so the note shows the already incremented streak.
        if (failure) LureFail(why);
        LureNote(null, 0, attempt.TargetUid, attempt.Name, "Lure: hedef bırakıldı", why,
            failure ? "başarısız çekme" : "Lure bırakma kuralı",
            $"{skipMs / 1000} sn yeniden seçilmez{(failure ? $"; art arda başarısız {_lureFailures}/{_cfg.Lure.MaxFailures}" : string.Empty)}");
    }

    /// <summary>
    /// Increments the streak and, once it reaches `MaxFailures`, sets `_lureStopping` and logs a
    /// single note. The flag guard keeps later failures from repeating that note.
    /// </summary>
    private void LureFail(string why)
    {
        _lureFailures++;
        if (_lureFailures >= _cfg.Lure.MaxFailures && !_lureStopping)
        {
            _lureStopping = true;
            LureNote(null, 0, default, null, "Lure: durduruluyor", $"art arda {_lureFailures} başarısız çekme (son: {why})",
                "tekrarlanan başarısızlıkta durma",
                "önce merkeze dönülür; Lure bu bot çalışmasında bir daha çekme yapmaz");
        }
    }

    // Watches every pending attempt, separating "the pull started" (the target is heading for
    // the player) from "it moved, but not at the player" from "nothing changed". Only a movement
    // that started after the request counts — otherwise an unrelated older step would credit this one.
    private void LureObserve(View v, GamePosition center, long now)
    {
        // Iterates backwards so `RemoveAt(i)` does not shift entries that are still to be visited.
        for (var i = _lureObserving.Count - 1; i >= 0; i--)
        {
            var obs = _lureObserving[i];
            var attempt = obs.Attempt;
            // The target is looked up by unique id in this tick's snapshot; no match classifies it
            // as Gone.
            var e = v.Entities.FirstOrDefault(x => x.UniqueId == attempt.TargetUid);

            LureMovement? movement = null;
            var detail = string.Empty;
            GamePosition? toward;
            double after;

            if (e is null)
            {
                movement = LureMovement.Gone;
                detail = "hedef görünme listesinden çıktı (ölüm ya da görüş dışı; ayrılamaz)";
            }
            else if (!e.State.Alive || e.Hp is <= 0)
            {
                movement = LureMovement.Died;
                detail = "hedef öldü (sunucu durum/hasar paketi)";
            }
            else if (e.LastAttackedMeUtc is { } attackedAt && attackedAt >= obs.RequestUtc)
            {
                movement = LureMovement.Engaged;
                detail = $"hedef size saldırdı (sunucu eylemi 0xB070, isteğin {(attackedAt - obs.RequestUtc).TotalMilliseconds:0} ms sonrası)";
            }
            else if (e.Motion.StartedTick > obs.MotionTickBefore && e.Motion.Destination is { } dest)
            {
                var before = e.Motion.Source.DistanceTo(v.Pos);
                after = dest.DistanceTo(v.Pos);
                // Requires at least one unit of real approach. With before = 30, after = 29.5 does
                // not qualify but 28.9 does. Motion that does not approach leaves the attempt
                // pending until the window ends.
                if (after + 1 < before)
                {
                    movement = LureMovement.MovedTowardMe;
                    detail = $"sunucu hareketi size doğru: {before:0} → {after:0} birim (0xB021 varış noktası)";
                }
                else if (now - obs.RequestTick >= LureObserveWindowMs)
                {
                    movement = LureMovement.MovedAway;
                    detail = $"sunucu hareketi size yaklaşmıyor: {before:0} → {after:0} birim";
                }
            }

            // Any attempt still unclassified once the window has passed becomes NotMoved, which
            // maps to Failed.
            if (movement is null && now - obs.RequestTick >= LureObserveWindowMs)
            {
                movement = LureMovement.NotMoved;
                detail = $"{LureObserveWindowMs / 1000.0:0.#} sn içinde sunucu bu hedef için size yönelik hareket ya da saldırı bildirmedi";
            }
            // Unresolved attempts stay in the list and are checked again on the next tick.
            if (movement is not { } mv) continue;

            _lureObserving.RemoveAt(i);
            toward = e?.Motion.CurrentEstimate(now);
            // `after` is reused for the target's current distance to the center. It is infinity
            // when the target is gone and prints as "?".
            after = e is { } ? toward!.Value.DistanceTo(center) : double.PositiveInfinity;

            attempt.Movement = mv;
            attempt.MovementDetail = detail;
            // MovedAway and NotMoved both fall to Failed, while Gone counts only as Dropped.
            attempt.Outcome = mv switch
            {
                LureMovement.Engaged or LureMovement.MovedTowardMe => LureOutcome.Pulled,
                LureMovement.Died => LureOutcome.Killed,
                LureMovement.Gone => LureOutcome.Dropped,
                _ => LureOutcome.Failed,
            };
            attempt.OutcomeReason = attempt.Outcome switch
            {
                LureOutcome.Pulled => "çekildi",
                LureOutcome.Killed => "isabetle öldü",
                LureOutcome.Dropped => "sonuç belirsiz (görünmez oldu)",
                _ => "çekilemedi (tepki yok)",
            };
            // Pulled or Killed resets the streak; Dropped neither resets it nor adds to it.
            if (attempt.Outcome is LureOutcome.Pulled or LureOutcome.Killed) _lureFailures = 0;
            else if (attempt.Outcome == LureOutcome.Failed) LureFail(attempt.Name + ": " + detail);

            LureNote(null, 0, attempt.TargetUid, attempt.Name, "Lure: hedef hareketi", detail, "sunucu konumu/eylemi (0xB021/0xB070)",
                $"{attempt.OutcomeReason}; merkeze {obs.CenterDistanceBefore:0} → {(double.IsInfinity(after) ? "?" : $"{after:0}")} birim" +
                (attempt.Outcome == LureOutcome.Failed ? $"; art arda başarısız {_lureFailures}/{_cfg.Lure.MaxFailures}" : string.Empty));
        }
    }

    /// <summary>
    /// Returns null when the entity is missing or dead, leaving navigation with nothing to
    /// approach. Otherwise it returns the entity's position estimated at the current tick.
    /// </summary>
    private NavTarget? LureNavTarget(uint uid) => _s.World.Read((_, ents) =>
    {
        // A null Hp does not match `<= 0`, so an unknown Hp counts as alive.
        if (!ents.TryGetValue(uid, out var e) || !e.State.Alive || e.Hp is <= 0) return (NavTarget?)null;
        return NavTarget.Of(e.Motion.CurrentEstimate(Environment.TickCount64));
    });

    private WalkOptions LureWalkOptions(double arrive, int? timeoutSeconds)
    {
        // The Avoid lambda reads `_lureAvoidNow` each time it is called, so it sees the field's
        // current value rather than the value when the options were built.
        var o = WalkOptions.From(_cfg.Movement) with
        {
            ArriveDistance = arrive,
            Avoid = (x, y) => NearAvoid(_lureAvoidNow, x, y),
            Gate = Navigator.TestGate(_test),
            Log = m => _log(LogLevel.Info, "Lure › " + m),
        };
        // A timeout also caps `MaxHop` at 60, shortening hops on timed walks.
        if (timeoutSeconds is { } t)
        {
            o = o with
            {
                Timeout = TimeSpan.FromSeconds(t),
                MaxHop = Math.Min(o.MaxHop, 60),
            };
        }
        // The stop grace is overridden only when `LureWalkGraceMs` has a value.
        return LureWalkGraceMs is { } graceMs ? o with { StopGraceMs = graceMs } : o;
    }

    /// <summary>
    /// Keeps one walk plan across ticks. `create`, `arrive` and `timeoutSeconds` are used only when
    /// a new plan is built, so changing them mid-walk has no effect until the plan is replaced.
    /// </summary>
    private async Task<WalkStep> LureWalkStepAsync(
        Func<WalkOptions, WalkPlan> create, double arrive, int? timeoutSeconds,
        long now, CancellationToken ct)
    {
        // A plan not stepped within `LureWalkStaleMs` is discarded and rebuilt with fresh options.
        if (_lureWalk is not null && now - _lureWalkTick > LureWalkStaleMs) _lureWalk = null;
        if (_lureWalk is null) _lureWalk = create(LureWalkOptions(arrive, timeoutSeconds));
        _lureWalkTick = now;
        var step = await Navigator.StepAsync(_lureWalk, _s, ct).ConfigureAwait(false);
        // A final step clears the plan so the next call starts a new walk.
        if (step.IsFinal) _lureWalk = null;
        return step;
    }

    /// <summary>
    /// Records a decision in the attack log under `LureOrigin` and as one info log line. A non-null
    /// key with `everyMs &gt; 0` suppresses repeats of that key within `everyMs`.
    /// </summary>
    private void LureNote(string? key, int everyMs, uint? uid, string? name, string decision, string result, string rule, string note = "")
    {
        var now = Environment.TickCount64;
        if (key is not null)
        {
            if (everyMs > 0 && _decisionTicks.TryGetValue(key, out var last) && now - last < everyMs) return;
            // The timestamp is updated only when the note is actually written, so suppressed calls
            // do not extend the quiet period.
            _decisionTicks[key] = now;
        }
        _s.World.AttackLog.OnDecision(DateTime.UtcNow, uid, name ?? string.Empty, decision, result, rule, note, LureOrigin);
        _log(LogLevel.Info, $"{decision}{(uid is null ? string.Empty : $" — {name} [{uid}]")}; {result}; {rule}{(note.Length > 0 ? " (" + note + ")" : string.Empty)}");
    }

    // ---- Automatic mastery raising ------------------------------------------------------------

    private void NoteMasteryOnce(string key, string message)
    {
        // `HashSet.Add` returns false for a key already present, so each key warns only once.
        if (_masteryNoted.Add(key)) _log(LogLevel.Warning, message);
    }

    /// <summary>
    /// Returns false when no request was sent, and true once a request was sent, whether or not it
    /// was confirmed.
    /// </summary>
    private async Task<bool> MasteryAsync(View v, CancellationToken ct)
    {
        if (_masteryHalted || !_cfg.Mastery.AnyEnabled || !Ready("mastery", ActionCooldownMs)) return false;

        // The character already holding this tick's View snapshot is the whole input: class,
        // current mastery levels, the SP balance. No second state is read for planning.
        var refs = _s.World.Refs;
        var state = SkillCharacterState.ForMastery(v.P.Level, v.P.SkillPoints, v.P.Masteries) with
        {
            Race = SkillCharacterState.RaceOf(v.P.ModelRef?.Country, v.P.ModelRef?.Code),
        };
        var rows = SkillTreeRules.PlanAutoMastery(_cfg.Mastery, state, refs.MasterySp);

        // Structured reasons for the log: one note per distinct instance, never per tick.
        foreach (var row in rows.Where(r => r.Step == AutoMasteryStep.Missing))
            NoteMasteryOnce($"yok-{row.Rule.MasteryId}", $"Otomatik uzmanlık: '{row.Rule.Name}' ({row.Rule.MasteryId}) karakterde yok; atlandı.");
        foreach (var row in rows.Where(r => r.Step == AutoMasteryStep.NotAllowed))
            NoteMasteryOnce($"sinif-{row.Rule.MasteryId}", $"Otomatik uzmanlık: '{row.Rule.Name}' ({row.Rule.MasteryId}) açılamaz — {row.Text}; atlandı.");

        // This relies on the enum order: it takes the first planned row whose step lies between
        // CostUnknown and Next, in the order the plan returns.
        var next = rows.FirstOrDefault(r => r.Step is >= AutoMasteryStep.CostUnknown and <= AutoMasteryStep.Next);
        // No qualifying row, or a row without a current level, means nothing to do this tick.
        if (next?.Check?.Level is not { } level) return false;
        // The target rank is one above the current one; for example, level 5 gives 6.
        var to = (byte)(level + 1);

        if (next.Step == AutoMasteryStep.CostUnknown)
        {
            // Keyed by target level, so an unknown cost warns once per level rather than once per
            // mastery.
            NoteMasteryOnce($"bedel-{to}", $"Otomatik uzmanlık: seviye {to} için SP bedeli Media.pk2 LevelData'da yok; tahminle istek gönderilmedi.");
            return false;
        }
        // Only an upgradable row whose decision allows sending and whose next-rank SP cost is known reaches here.
        if (next.Step != AutoMasteryStep.Next || !next.Check.Decision.CanSend
            || next.Check.Cost is not { } cost) return false;
        var rule = next.Rule;

        // Marked before the call, so a rejected attempt counts toward the shared backoff.
        Mark("mastery");
        var spBefore = v.P.SkillPoints;
        var o = await _s.Actions.LevelMasteryAsync(rule.MasteryId, ct, level).ConfigureAwait(false);
        // Starts from the pre-request values, so a failed request skips polling and reports the
        // state as unchanged.
        var (levelNow, sp) = (level, spBefore);
        var watch = Stopwatch.StartNew();
        // Polls for up to 1500 ms at `PollDelayMs` intervals and exits early once the level
        // reaches `to` and SP has dropped.
        while (o.Success && watch.ElapsedMilliseconds < 1500)
        {
            (levelNow, sp) = _s.World.Read((p, _) => (
                p is null ? level : p.Masteries.FirstOrDefault(m => m.Item1 == rule.MasteryId).Item2,
                p?.SkillPoints ?? spBefore));
            if (levelNow == to && sp < spBefore) break;
            await Task.Delay(PollDelayMs, ct).ConfigureAwait(false);
        }

        // Confirmation needs the exact cost: SP 10_000 with cost 1_200 must read 8_800, and any
        // other drop halts automation.
        if (o.Success && levelNow == to && spBefore - sp == cost)
        {
            _summary($"Otomatik uzmanlık: {rule.Name} {level} → {to} (SP {spBefore:N0} → {sp:N0}, bedel {cost:N0}; Gap {_cfg.Mastery.Gap}, karakter seviyesi {v.P.Level}).");
            return true;
        }
        _masteryHalted = true;                             // no intent to retry a state that would not confirm
        _log(LogLevel.Warning, o.Success
            ? $"Otomatik uzmanlık: {rule.Name} onaylandı ama doğrulanamadı (seviye {level} → {levelNow}, SP {spBefore:N0} → {sp:N0}, beklenen bedel {cost:N0}); otomatik yükseltme durduruldu."
            : $"Otomatik uzmanlık: {rule.Name} yükseltilemedi ({o.Message}); otomatik yükseltme durduruldu (istek tekrarlanmadı).");
        // Returns true even after a failure, so the caller treats the tick as having acted.
        return true;
    }

    // ---- Party --------------------------------------------------------------------------------

    // One row per party member: own character from the snapshot, visible members from their
    // entity, everyone else from the party packet's last known position.
    private IReadOnlyList<PartyMemberState> PartyMemberStates(View v)
    {
        // A null party copy means no party, which gives an empty list.
        var party = _s.World.PartyCopy();
        if (party is null) return Array.Empty<PartyMemberState>();

        var now = Environment.TickCount64;
        var states = new List<PartyMemberState>(party.Members.Count);
        foreach (var m in party.Members)
        {
            // Names match after trimming, ignoring case.
            var self = SameName(m.Name, v.P.Name);
            var seen = self ? null : v.Entities.FirstOrDefault(e => e.Kind == EntityKind.Player && SameName(e.Name, m.Name));
            // Position comes from the player's own snapshot first, then from a visible entity's
            // current estimate, then from the party packet.
            var pos = self ? v.Pos : seen is not null ? seen.Motion.CurrentEstimate(now) : m.Position;
            // Members that are neither self nor visible are reported alive, since no state is
            // available for them.
            var dead = self ? !v.P.State.Alive : seen is not null && !seen.State.Alive;
            // `HpMp` packs HP in the high nibble and MP in the low one, each scaled by 10: 0x73
            // gives HP 70 and MP 30. Distance is 0 for self.
            states.Add(new PartyMemberState(m.MemberId, m.Name, self, m.MemberId == party.LeaderId,
                (m.HpMp >> 4) * 10, (m.HpMp & 0x0F) * 10, dead, self || seen is not null, pos,
                self ? 0 : pos.DistanceTo(v.Pos)));
        }
        return states;
    }

    /// <summary>
    /// Takes its own snapshot and returns an empty list when none is available.
    /// </summary>
    internal IReadOnlyList<PartyMemberState> PartyMemberStatesForTests()
    {
        var v = Snapshot();
        if (v is null) return Array.Empty<PartyMemberState>();
        return PartyMemberStates(v);
    }

    /// <summary>
    /// Ignores `v` and checks only that the party copy has at least one member.
    /// </summary>
    private bool InParty(View v) => _s.World.PartyCopy()?.Members is { Count: > 0 };

    /// <summary>
    /// False when there is no party, or when the leader id matches no member, since `SameName`
    /// rejects null.
    /// </summary>
    private bool IAmLeader(View v) => SameName(LeaderName(_s.World.PartyCopy()), v.P.Name);

    private static string? LeaderName(PartyData? p) =>
        p?.Members.FirstOrDefault(m => m.MemberId == p.LeaderId)?.Name;

    private static bool SameName(string? a, string? b) =>
        a is not null && b is not null && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns false for every setting, so the taxi branches in `PartyAsync` and
    /// `TrackPartyChanges` never run.
    /// </summary>
    private static bool TaxiOn(PartySettings c) => false;

    private async Task<bool> PartyAsync(View v, CancellationToken ct)
    {
        var p = _cfg.Party;
        // While a live test owns the session, party automation stays off until the test ends.
        if (_test is { Ended: false })
        {
            if (!_partyTestNoted)
            {
                _partyTestNoted = true;
                _log(LogLevel.Info, "Parti: canlı test '" + _test.Record.ScenarioId + "' açık; parti otomasyonu test bitene kadar çalışmaz.");
            }
            return false;
        }
        // One party copy serves every step of this tick.
        var party = _s.World.PartyCopy();
        var iLead = party is not null && SameName(LeaderName(party), v.P.Name);

        // Tracked before any party action: an existing party must be baselined before a later
        // join/remove/dissolve can compare.
        TrackPartyChanges(v, p, party, iLead);

        // Incoming invites are answered first, then matching requests. Either one ends the tick
        // when it acts.
        if (await AnswerInviteAsync(v, p, ct).ConfigureAwait(false)) return true;
        if (await AnswerMatchingRequestAsync(p, party, ct).ConfigureAwait(false)) return true;

        // Taxi comes before the leader rule, invites and matching.
        if (TaxiOn(p) && party is not null
            && await TaxiAsync(v, p, party, iLead, ct).ConfigureAwait(false)) return true;

        if (await LeaderRuleAsync(v, p, party, ct).ConfigureAwait(false)) return true;
        if (Invite(v, p, party, iLead, ct)) return true;
        // Matching is the last step, and its result becomes the tick's result.
        return Matching(v, p, party, iLead, ct);
    }

    // Detects party roster changes without mutating game-owned party state. Leaving or losing the
    // party forgets the matching entry; members who joined uninvited are added to the taxi list.
    private void TrackPartyChanges(View v, PartySettings p, PartyData? party, bool iLead)
    {
        if (party is null)
        {
            // The matching entry is forgotten only on the transition out of a tracked party, not
            // on every tick without one.
            if (_lastPartyId is not null) _s.World.ForgetMatchingEntry("parti dağıldı ya da partiden çıkıldı");
            _lastPartyId = null; _lastPartyNames = null;
            return;
        }
        // A case-insensitive set, consistent with `SameName` except that it does not trim.
        var currentNames = party.Members.Select(m => m.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The roster is compared only when the same party id was seen before. A new party id is
        // just baselined.
        var restored = _lastPartyId == party.PartyId && _lastPartyNames is not null;
        // `before` is null when not restored, but it is read only inside the restored branch.
        var before = restored ? _lastPartyNames! : null!;
        // The first sighting of a party only baselines the current roster; it never counts its
        // members as joins.
        if (restored && iLead && TaxiOn(p) && p.Taxi.AddJoiners)
        {
            foreach (var joined in currentNames.Where(n => !before.Contains(n) && !SameName(n, v.P.Name)))
            {
                // A member invited within the last two minutes joined on that invite.
                if (_invitedAt.TryGetValue(joined, out var invitedAt)
                    && DateTime.UtcNow - invitedAt < TimeSpan.FromMinutes(2)) continue;
                // Characters configured on the same computer and blacklisted names are never added.
                if (PartySettings.Matches(p.SameComputerCharacters, joined)) continue;
                if (p.Taxi.IsBlacklisted(joined) || Taxi.IsAutoBlacklisted(joined)) continue;
                var (added, msg) = Taxi.Add(joined, "davetimiz olmadan partiye katıldı",
                    DateTime.UtcNow, p.Taxi);
                // The summary is written only when `Taxi.Add` reports the name was added.
                if (added) _summary(msg);
            }
        }
        // The baseline is refreshed every tick, so each joiner is compared only once.
        _lastPartyId = party.PartyId;
        _lastPartyNames = currentNames;
    }

    // The running party job, or a completed task when there is none.
    internal Task PartyJobForTests => _partyJob ?? Task.CompletedTask;

    // A party job is busy while its task exists and has not finished.
    private bool PartyJobBusy => _partyJob is { IsCompleted: false };

    // Runs a party job in the background: cancellation ends it quietly, any other failure is logged.
    private void StartPartyJob(string what, Func<CancellationToken, Task> work, CancellationToken ct)
    {
        // Replaces `_partyJob` unconditionally. Passing `CancellationToken.None` to `Task.Run`
        // lets the job always start, leaving cancellation to `work`.
        _partyJob = Task.Run(async () =>
        {
            // An `OperationCanceledException` is swallowed only when `ct` was cancelled. Any other
            // exception, including an unrelated cancellation, is logged as a warning.
            try { await work(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            catch (Exception e) { _log(LogLevel.Warning, $"Parti ({what}): {e.GetType().Name}: {e.Message}"); }
        }, CancellationToken.None);
    }
}
