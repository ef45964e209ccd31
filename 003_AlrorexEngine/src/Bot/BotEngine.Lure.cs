using Alrorex.Engine.Bot.Navigation;
using Alrorex.Engine.Bot.Routes;
using Alrorex.Engine.Game;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Bot;

/// <summary>Lure aşamaları: hedef seçimi, hedefe yaklaşıp çekme, merkeze dönüş.</summary>
public sealed partial class BotEngine
{
    /// <summary>Yeni çekiş: güvenlik kuralları ve merkezdeki canavar sayısı izin verirse kurala uyan, atlanmayan ve
    /// öncelikte ilk canavar seçilir.</summary>
    private async Task<bool> LureStartAsync(View v, GamePosition center, List<(EntityData Monster, GamePosition Pos)> avoiders, long now, CancellationToken ct)
    {
        var rule = _cfg.Lure;
        bool away = rule.ReturnToCenter && v.Pos.DistanceTo(center) > rule.CenterRadius;
        // LureBlockNote always returns true; it sits in the condition only to log, and is not
        // reached while stopping.
        if (_lureStopping || LureBlock(v, center, now) is { } blocked && LureBlockNote(blocked))
        {
            // Near the centre the block ends the turn here; only when away from it does the lure
            // walk back first.
            if (!away)
            {
                if (_lureStopping) LureStop();
                return false;
            }
            _lurePhase = LurePhase.Return;
            return await LureReturnAsync(v, center, avoiders, now, ct).ConfigureAwait(false);
        }
        var engaged = LureEngagedCount(v, center, now);
        // No new pull while the centre already holds MaxAtCenter engaged monsters; the note
        // repeats at most every 30 s.
        if (engaged >= rule.MaxAtCenter)
        {
            LureNote("lure-full", 30_000, null, null, "Lure bekletildi", $"merkezde {engaged} canavar (en çok {rule.MaxAtCenter})", "Lure › Merkezde en çok");
            return false;
        }
        // Candidates exclude monsters that hit us recently, are skipped, or are still being
        // observed after a pull; those are left to the hunt.
        var pick = v.Entities
            .Where(e => e.Kind == EntityKind.Monster && e.State.Alive && e.Hp is not <= 0 && !AttackedMeRecently(e)
                && !(_lureSkipUntil.TryGetValue(e.UniqueId, out var until) && now < until)
                && _lureObserving.All(o => o.Attempt.TargetUid != e.UniqueId))
            .Select(e => (E: e, Rule: rule.Find(e.RefId, e.Rarity), Pos: e.Motion.CurrentEstimate(now)))
            .Where(x => x.Rule is not null && x.Pos.DistanceTo(center) is var d && d > rule.CenterRadius && d <= rule.Radius
                && !NearAvoid(avoiders, x.Pos, x.E.UniqueId) && !BlockedByPreference(x.E))
            .OrderBy(x => rule.Priority switch
            {
                LurePriority.ClosestToCharacter => x.Pos.DistanceTo(v.Pos),
                LurePriority.FarthestFromCenter => -x.Pos.DistanceTo(center),
                LurePriority.ListOrder => x.Rule!.Value.Index,
                _ => x.Pos.DistanceTo(center),
            }).ThenBy(x => x.Rule!.Value.Index)
            .FirstOrDefault();
        if (pick.E is not { } target)
        {
            // With no target, walk back only if this trip already pulled something; otherwise wait
            // where we are.
            if (away && _lurePulls > 0) _lurePhase = LurePhase.Return;
            return false;
        }
        var attempt = new LureAttempt
        {
            TargetUid = target.UniqueId, RefId = target.RefId, Name = target.Name, SelectedUtc = DateTime.UtcNow,
            CenterDistanceAtSelect = pick.Pos.DistanceTo(center), MyDistanceAtSelect = pick.Pos.DistanceTo(v.Pos),
            Why = $"kural #{pick.Rule!.Value.Index + 1} ({pick.Rule.Value.Rule.Name}), öncelik {rule.Priority}",
        };
        lock (_lureAttempts)
        {
            _lureAttempts.Add(attempt);
            if (_lureAttempts.Count > 100) _lureAttempts.RemoveAt(0);
        }
        // Reach is computed once from the first known pull skill and kept for the whole trip.
        _lureTrip = new LureTrip { Attempt = attempt, Reach = LureReach(LureFirstKnownSkill(v)?.Ref) };
        _lureWalk = null;
        _lurePhase = LurePhase.Approach;
        LureNote(null, 0, target.UniqueId, target.Name, "Lure: hedef seçildi", attempt.Why, "Lure › Canavarlar",
            $"merkeze {attempt.CenterDistanceAtSelect:0}, size {attempt.MyDistanceAtSelect:0} birim");
        return await LureApproachAsync(v, center, avoiders, now, ct).ConfigureAwait(false);
    }

    private bool LureBlockNote(string why)
    {
        LureNote("lure-block", 30_000, null, null, "Lure bekletildi", why, "Lure güvenlik kuralı");
        return true;
    }

    /// <summary>Hedefe çekme menziline kadar yürür, sonra çekme becerisini (ya da normal saldırıyı) gönderir.</summary>
    private async Task<bool> LureApproachAsync(View v, GamePosition center, List<(EntityData Monster, GamePosition Pos)> avoiders, long now, CancellationToken ct)
    {
        var rule = _cfg.Lure;
        if (_lureTrip is not { } trip)
        {
            _lurePhase = LurePhase.Idle;
            return false;
        }
        var next = rule.ReturnToCenter ? LurePhase.Return : LurePhase.Idle;
        var target = v.Entities.FirstOrDefault(e => e.UniqueId == trip.Attempt.TargetUid);
        if (target is null || !target.State.Alive || target.Hp is <= 0)
        {
            LureDrop(trip, "hedef görünmüyor ya da öldü", failure: false);
            _lurePhase = next;
            return false;
        }
        if (LureBlock(v, center, now) is { } blocked)
        {
            LureDrop(trip, blocked, failure: false);
            _lurePhase = next;
            return false;
        }
        // Counted from selection, not from walk start. Unlike the other drops this returns true,
        // using up the turn.
        if (DateTime.UtcNow - trip.Attempt.SelectedUtc > TimeSpan.FromSeconds(rule.UnreachableSeconds))
        {
            LureDrop(trip, $"{rule.UnreachableSeconds} sn içinde çekme menziline varılamadı", failure: true);
            _lurePhase = next;
            return true;
        }
        var targetPos = target.Motion.CurrentEstimate(now);
        if (targetPos.DistanceTo(v.Pos) > trip.Reach)
        {
            var uid = target.UniqueId;
            // The uid is captured, not the entity, so each walk step resolves the monster's live
            // position.
            var step = await LureWalkStepAsync(o => WalkPlan.Follow(() => LureNavTarget(uid), "Lure: " + target.Name, o),
                trip.Reach, rule.UnreachableSeconds, now, ct).ConfigureAwait(false);
            if (step.IsFinal && !step.Arrived)
            {
                LureDrop(trip, "hedefe yürünemedi: " + NavBridge.Describe(step), failure: true);
                _lurePhase = next;
            }
            return true;
        }
        var skill = LurePickSkill(v, now, out var normal, out var why);
        if (skill is null && !normal)
        {
            // 0 means no wait yet; the first failed skill pick stamps the start.
            if (trip.WaitSkillSince == 0) trip.WaitSkillSince = now;
            if (now - trip.WaitSkillSince > LureSkillWaitMs)
            {
                LureDrop(trip, "çekme becerisi hazır değil: " + why, failure: false, skipMs: 15_000);
                _lurePhase = next;
            }
            return true;
        }
        var attempt = trip.Attempt;
        // Kept with the observation so a later motion start of the target can be compared against
        // this value.
        var motionBefore = target.Motion.StartedTick;
        ActionOutcome o;
        using (ActionScope.Push(LureOrigin))
        {
            if (skill is not null)
            {
                // Marked before sending, so a rejected pull still waits out the cooldown.
                Mark($"skill-{skill.Id}");
                o = await _s.Actions.CastSkillAsync(skill.Id, target.UniqueId, ct).ConfigureAwait(false);
            }
            else
            {
                Mark("normal-attack");
                o = await _s.Actions.AttackAsync(target.UniqueId, ct).ConfigureAwait(false);
            }
        }
        attempt.Requests++;
        attempt.SkillId = skill?.Id;
        attempt.Request = skill?.Ref?.Name ?? "normal saldırı";
        attempt.Correlation = o.Trace?.Correlation;
        attempt.ServerStarted = o.Success;
        attempt.ServerResult = o.Message;
        attempt.ErrorCode = o.Trace?.ErrorCode;
        if (!o.Success)
        {
            if (skill is not null) _skillBlockedUntil[skill.Id] = now + 2000;
            LureDrop(trip, "çekme isteği başlamadı: " + o.Message, failure: true);
            _lurePhase = next;
            return true;
        }
        _lastAttackedUtc = DateTime.UtcNow;
        _lureObserving.Add(new LureObservation
        {
            Attempt = attempt, RequestTick = now, RequestUtc = DateTime.UtcNow, MotionTickBefore = motionBefore,
            CenterDistanceBefore = targetPos.DistanceTo(center),
        });
        // The trip ends here; the observation keeps following the result.
        _lureTrip = null;
        _lureWalk = null;
        _lurePulls++;
        LureNote(null, 0, attempt.TargetUid, attempt.Name, "Lure: çekme isteği gönderildi", o.Message, "Lure › Çekme becerileri",
            $"{attempt.Request}; bu turda {_lurePulls}/{rule.PullsPerTrip}");
        // With PullsPerTrip 3, pulls 1 and 2 go back to Idle to pick another target, and the third
        // moves on to Return or Idle.
        _lurePhase = _lurePulls < rule.PullsPerTrip ? LurePhase.Idle : next;
        return true;
    }

    /// <summary>Merkeze döner; varınca merkezde bekler. Durdurma bekleniyorsa varışta Lure durur.</summary>
    private async Task<bool> LureReturnAsync(View v, GamePosition center, List<(EntityData Monster, GamePosition Pos)> avoiders, long now, CancellationToken ct)
    {
        var rule = _cfg.Lure;
        if (v.Pos.DistanceTo(center) <= rule.CenterRadius)
        {
            _lureWalk = null;
            // Pulls count per trip and reset only on reaching the centre.
            _lurePulls = 0;
            if (_lureStopping)
            {
                LureStop();
                return false;
            }
            _lurePhase = LurePhase.Hold;
            _lureHoldUntil = now + rule.CenterWaitMs;
            return false;
        }
        // Arrival is asked for at 80% of the centre radius so the check above is met with margin,
        // e.g. radius 10 stops at 8.
        var step = await LureWalkStepAsync(o => WalkPlan.To(center, "Lure: merkeze dönüş", o), rule.CenterRadius * 0.8, null, now, ct)
            .ConfigureAwait(false);
        if (step.IsFinal && !step.Arrived)
            LureNote("lure-return", 15_000, null, null, "Lure: merkeze dönülemedi", NavBridge.Describe(step), "Lure › Merkeze dön", "yeniden denenir");
        return true;
    }
}
