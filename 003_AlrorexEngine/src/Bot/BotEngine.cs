/*
 * Runs the lure routine and weapon imbue casting, and keeps throttled decision logs for both and
 * for Devil's Spirit. LureAsync finds a center, records the monsters to avoid, observes the scene,
 * then dispatches on _lurePhase to the approach, return or start handlers. The helpers below block
 * the lure on low HP/MP or party conditions, count engaged monsters, and pick the skill to use.
 * ImbueAsync takes a player snapshot, asks ImbueRules.Decide what to do, casts, and feeds the
 * outcome back through ImbueRules.OnResult into the shared _imbue state.
 */
using System.Diagnostics;
using Alrorex.Engine.Game;
using Alrorex.GameData;
using Alrorex.Protocol;
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Bot;

public sealed partial class BotEngine
{
    internal int? LureWalkGraceMs { get; set; }
    /// <summary>
    /// Copies the list under the lock, so callers can enumerate it without holding the lock.
    /// </summary>
    internal IReadOnlyList<LureAttempt> LureAttempts { get { lock (_lureAttempts) return _lureAttempts.ToList(); } }
    internal string LureState => _lurePhase.ToString();
    internal int LureFailureCount => _lureFailures;
    /// <summary>
    /// Each failure raises the count and pushes RetryAfterTick later by BackoffMs of the new count,
    /// measured on the monotonic millisecond tick.
    /// </summary>
    private static void OnDevilSpiritFailure(DevilSpiritMemory.SkillState state, string result)
    {
        state.Failures++;
        state.RetryAfterTick = Environment.TickCount64 + DevilSpiritMemory.BackoffMs(state.Failures);
        state.LastResult = result;
    }

    private async Task<bool> LureAsync(View v, CancellationToken ct)
    {
        var rule = _cfg.Lure;
        // Returns false when the lure is disabled or stopped, or when there is no center.
        // Otherwise it returns whatever the phase handler returns.
        if (!rule.Enabled || _lurePhase == LurePhase.Stopped) return false;
        var center = LureCenter();
        if (center is not { } routeCenter)
        {
            // This note is logged at most once per 60000 ms. Its reason text depends on whether
            // the center mode is Custom.
            LureNote("lure-no-center", 60000, null, null,
                "Lure bekletildi: merkez yok", rule.CenterMode == LureCenterMode.Custom
                ? "özel merkez konumu alınmamış" : "etkin kasılma alanı yok ya da merkezi alınmamış", "Lure merkezi", "");
            return false;
        }
        // Stays pushed until the method returns, so actions issued by the phase handlers are
        // attributed to LureOrigin.
        using var origin = ActionScope.Push(LureOrigin);
        var now = Environment.TickCount64;
        var avoiders = AvoidMonsters(v, now);
        _lureAvoidNow = avoiders;
        LureObserve(v, routeCenter, now);
        switch (_lurePhase)
        {
            case LurePhase.Approach:
                return await LureApproachAsync(v, routeCenter, avoiders, now, ct).ConfigureAwait(false);
            case LurePhase.Return:
                return await LureReturnAsync(v, routeCenter, avoiders, now, ct).ConfigureAwait(false);
            case LurePhase.Hold:
                // Hold returns false until _lureHoldUntil passes. After that the phase becomes
                // Idle and control falls through to LureStartAsync in the same call. Idle and any
                // other unlisted phase also reach LureStartAsync.
                if (now < _lureHoldUntil) return false;
                _lurePhase = LurePhase.Idle;
                break;
        }
        return await LureStartAsync(v, routeCenter, avoiders, now, ct).ConfigureAwait(false);
    }

    private GamePosition? LureCenter()
    {
        var rule = _cfg.Lure;
        // Custom mode gives null unless a custom center is set. Other modes take the first element
        // of Area(), or null when that pattern does not match.
        if (rule.CenterMode == LureCenterMode.Custom)
            return rule.HasCustomCenter
                ? CenterOf(rule.Region!.Value, rule.X!.Value, rule.Y!.Value, rule.Z)
                : null;
        return Area() is (var center, _, _) ? center : null;
    }

    /// <summary>
    /// With bit 0x8000 clear, x and y are world coordinates. With it set, they are scaled by 10 and
    /// z goes in third position. For example, region 0x8001 with x=5, y=3 gives new(0x8001, 50, 0,
    /// 30).
    /// </summary>
    internal static GamePosition CenterOf(int region, float x, float y, float? z)
        => (region & 0x8000) == 0
        ? GamePosition.FromWorld(x, y, z ?? 0)
        : new((ushort)region, x * 10f, z ?? 0, y * 10f);

    /// <summary>
    /// The party check runs only when LureDanger found nothing.
    /// </summary>
    private string? LureBlock(View v, GamePosition center, long now) => LureDanger(v) ?? LurePartyBlock(v, center, now);

    private string? LureDanger(View v)
    {
        var rule = _cfg.Lure;
        // Percentages are meaningless until the maximums are known, so the lure is blocked. Only
        // values strictly below a threshold block, and an MP threshold of 0 or less turns the MP
        // check off.
        if (!v.MaxKnown) return "HP/MP yüzdesi bilinmiyor (azami HP/MP 0x303D henüz gelmedi)";
        if (v.HpPct < rule.DangerHpPercent) return $"HP %{v.HpPct:0} < %{rule.DangerHpPercent} (tehlike eşiği)";
        if (rule.DangerMpPercent > 0 && v.MpPct < rule.DangerMpPercent)
            return $"MP %{v.MpPct:0} < %{rule.DangerMpPercent} (tehlike eşiği)";
        return null;
    }

    private List<LureMember> LurePartyMembers(View v) => [.. PartyMemberStates(v).Select(m =>
        new LureMember(m.Name, m.IsMe, m.Dead, m.Visible, m.Position.Region == 0 ? null : m.Position))];

    private string? LurePartyBlock(View v, GamePosition center, long now)
    {
        var rule = _cfg.Lure;
        // Returns before building the member list when none of the three party rules is on.
        if (!rule.PartyOnly && !rule.StopIfDeadMembers && !rule.StopIfMembersAway) return null;
        var members = LurePartyMembers(v);
        // An empty list passes once PartyOnly is satisfied or off, so a solo player is not blocked
        // by the dead or away rules.
        if (rule.PartyOnly && members.Count < rule.MinPartyMembers)
            return members.Count == 0 ? "partide değil ('yalnız partideyken çek' açık)"
                : $"partide {members.Count} oyuncu (< {rule.MinPartyMembers})";
        if (members.Count == 0) return null;
        // The player itself is left out of the dead and near counts.
        var others = members.Where(m => !m.IsMe).ToList();
        if (rule.StopIfDeadMembers)
        {
            var dead = others.Count(m => m.Dead);
            // For example, with MaxDeadMembers 1, two dead members block the lure and one does
            // not.
            if (dead > rule.MaxDeadMembers)
                return $"{dead} parti üyesi ölü (> {rule.MaxDeadMembers}; görüş alanındaki üyeler)";
        }
        if (rule.StopIfMembersAway)
        {
            // Distance is measured to the lure center, not to the player.
            var near = others.Count(m => m.Position is { } p && p.DistanceTo(center) <= rule.MembersNearRadius);
            if (near < rule.MinMembersNear) return $"merkezin {rule.MembersNearRadius} birim yakınında {near} parti üyesi var (< {rule.MinMembersNear})";
        }
        return null;
    }

    private int LureEngagedCount(View v, GamePosition center, long now)
    {
        var rule = _cfg.Lure;
        var count = 0;
        foreach (var e in v.Entities)
        {
            // A null Hp still passes; only a known Hp of 0 or less is skipped.
            if (e.Kind != EntityKind.Monster || !e.State.Alive || e.Hp is <= 0) continue;
            if (PreferenceOf(e) is (MonsterPreference.Ignore, _, _)) continue;
            var p = e.Motion.CurrentEstimate(now); var d = p.DistanceTo(center);
            // Because && binds tighter than ||, a monster counts when it is inside CenterRadius,
            // or when it attacked the player within the last 10 s and is within Radius plus
            // LureLeashMargin.
            if (d <= rule.CenterRadius || AttackedMeRecently(e) && d <= rule.Radius + LureLeashMargin) count++;
        }
        return count;
    }

    private static bool AttackedMeRecently(EntityData e)
        => e.LastAttackedMeUtc is { } u && DateTime.UtcNow - u < TimeSpan.FromMilliseconds(10000);

    private bool SegmentNearAvoid(List<(EntityData E, GamePosition P)> avoiders, double ax, double ay, double bx, double by)
        => avoiders.Any(t => SegmentDistance(t.P.X, t.P.Y, ax, ay, bx, by) <= AvoidDistance);

    internal static double SegmentDistance(double px, double py, double ax, double ay, double bx, double by)
    {
        // The point is projected onto the segment and the projection is clamped to [0,1]; a
        // zero-length segment uses A. For example, p=(5,5), a=(0,0), b=(10,0) gives t=0.5, closest
        // point (5,0), distance 5.
        double vx = bx - ax, vy = by - ay, len = vx * vx + vy * vy;
        double t = len <= 1e-9 ? 0 : Math.Clamp(((px - ax) * vx + (py - ay) * vy) / len, 0d, 1d);
        double cx = ax + t * vx, cy = ay + t * vy;
        return Math.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy));
    }

    private static bool IsLureSkill(RefSkill r) => !r.IsPassive && (r.IsAttack || LureSettings.IsTaunt(r.Group, r.Code));

    private SkillData? LureFirstKnownSkill(View v)
        => _cfg.Lure.Skills.Select(r => v.P.Skills.FirstOrDefault(s => s.Id == r.SkillId))
            .FirstOrDefault(s => s?.Ref is { } r && IsLureSkill(r));

    private SkillData? LurePickSkill(View v, long now, out bool normal, out string why)
    {
        var rule = _cfg.Lure;
        int known = 0; string? reading = null;
        // The first usable skill in configured order wins. reading keeps only the first reason a
        // known skill was skipped.
        foreach (var configured in rule.Skills)
        {
            var skill = v.P.Skills.FirstOrDefault(x => x.Id == configured.SkillId);
            if (skill?.Ref is not { } r || !IsLureSkill(r)) continue;
            known++;
            if (v.P.Mp < r.ConsumeMp) { reading ??= $"{r.Name}: MP {v.P.Mp} < {r.ConsumeMp}"; continue; }
            // Reuse times under 300 ms are raised to 300.
            if (!Ready($"skill-{skill.Id}", Math.Max(r.ReuseMs, 300))) { reading ??= $"{r.Name}: bekleme süresi"; continue; }
            if (_skillBlockedUntil.TryGetValue(skill.Id, out var blocked) && blocked > now)
            { reading ??= $"{r.Name}: sunucu reddinden sonra kısa bekleme"; continue; }
            normal = false; why = "";
            return skill;
        }
        // normal is true only when normal attack is enabled and its cooldown is ready. When no
        // configured skill is known and normal attack is off, why becomes LureNoSkillText.
        normal = rule.UseNormalAttack && Ready("normal-attack", NormalAttackCooldownMs);
        why = known == 0 && !rule.UseNormalAttack ? LureNoSkillText
            : reading ?? (rule.UseNormalAttack ? "normal saldırı bekleme süresi" : "beceri hazır değil");
        return null;
    }
    /// <summary>
    /// Targeted skills use Range/10 clamped to 20..40, so Range 350 gives 35 and Range 100 gives
    /// 20. Untargeted skills give 10, and null gives 20.
    /// </summary>
    internal static double LureReach(RefSkill? s) => s is null ? 20 : s.TargetRequired ? Math.Clamp(s.Range / 10d, 20d, 40d) : 10;
    internal (int Attempts, int Successes) ImbueCounts => (_imbue.Attempts, _imbue.Successes);

    private void DevilSpiritNote(string key, int everyMs, EntityData? target, string decision, string result)
    {
        var now = Environment.TickCount64;
        // An everyMs of 0 always logs. Once the map holds more than 128 keys, entries older than
        // 15 minutes are pruned; ImbueNote does the same with a 10-minute cutoff.
        if (everyMs > 0 && _dsNotes.TryGetValue(key, out var last) && now - last < everyMs) return;
        _dsNotes[key] = now;
        if (_dsNotes.Count > 128)
            foreach (var k in _dsNotes.Where(kv => now - kv.Value > 900_000).Select(kv => kv.Key).ToList()) _dsNotes.Remove(k);
        _s.World.AttackLog.OnDecision(DateTime.UtcNow, target?.UniqueId, target?.Name ?? string.Empty,
            decision, result, "Koruma › Devil's Spirit", string.Empty, origin: DevilSpiritOrigin);
        _log(LogLevel.Info, "Devil's Spirit: " + decision + " — " + result);
    }

    private async Task<bool> ImbueAsync(EntityData target, CancellationToken ct)
    {
        var cfg = _cfg.Attack.Imbue;
        if (cfg is null) return false;
        var refs = _s.World.Refs;
        // The snapshot is built inside World.Read. A null player yields null, and the method
        // returns false.
        var inputs = _s.World.Read<ImbueInputs?>((pl, _) => pl is null ? null : new ImbueInputs(
            pl.Skills.Select(s => (s.Id, s.Enabled)).ToList(), pl.State.Buffs.Select(b => b.SkillId).ToList(),
            pl.Mp, pl.MaxMp, // Slot 6 is the weapon slot.
            pl.Inventory.TryGetValue(6, out var w) && w.Ref is { IsWeapon: true } rw ? rw.T4 : null));
        if (inputs is null) return false;
        var d = ImbueRules.Decide(refs, cfg, inputs, _imbue, Environment.TickCount64);
        switch (d.Step)
        {
            case ImbueStep.Skip:
                if (d.Key is not ("cooldown" or "backoff")) // routine pacing of a skip isn't a decision worth logging
                    ImbueNote(d.Key, 30_000, target, "el yakma atlandı; saldırı sürüyor", d.Reason);
                return false;
            case ImbueStep.Cast:
                // Attempts is counted before the cast, so failures and exceptions are included.
                var skill = d.Skill!; _imbue.Attempts++;
                ActionOutcome r;
                // Any non-cancellation exception is recorded as a failure and then rethrown. A
                // cancellation is not recorded.
                try { using var _ = ActionScope.Push(ImbueOrigin); r = await _s.Actions.CastSkillAsync(skill.Id, ct: ct).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException) { ImbueRules.OnResult(_imbue, skill, false, null, Environment.TickCount64); throw; }
                // OnResult reports whether the repeated failures have now suspended imbuing. If
                // so, a warning is also logged.
                var suspended = ImbueRules.OnResult(_imbue, skill, r.Success, r.Trace?.ErrorCode, Environment.TickCount64);
                if (!r.Success)
                {
                    ImbueNote($"fail-{skill.Id}", 10_000, target, $"el yakma kullanılamadı: {skill.Name} sv{skill.Level}", r.Message);
                    if (suspended)
                    {
                        ImbueNote("suspend", 0, target, $"el yakmaya {ImbueSuspendSeconds} sn ara verildi",
                            $"art arda {ImbueRules.MaxFailures} başarısızlık (son: {r.Message}); saldırı sürüyor");
                        _log(LogLevel.Warning, $"El yakma: {skill.Name} sv{skill.Level} art arda {ImbueRules.MaxFailures} kez kullanılamadı; {ImbueSuspendSeconds} sn ara (son yanıt: {r.Message}).");
                    }
                }
                else if (d.Reason.StartsWith("kayıtlı", StringComparison.Ordinal))
                    ImbueNote($"level-{skill.Id}", 120_000, target,
                        $"el yakma: {skill.Name} sv{skill.Level} kullanıldı", d.Reason);
                // Returns true after any cast that completed, whether it succeeded or failed.
                return true;
            default:
                return false;
        }
    }

    private void ImbueNote(string key, int everyMs, EntityData? target, string decision, string result)
    {
        var now = Environment.TickCount64;
        if (everyMs > 0 && _imbueNotes.TryGetValue(key, out var last) && now - last < everyMs) return;
        _imbueNotes[key] = now;
        if (_imbueNotes.Count > 128)
            foreach (var k in _imbueNotes.Where(kv => now - kv.Value > 600_000).Select(kv => kv.Key).ToList()) _imbueNotes.Remove(k);
        _s.World.AttackLog.OnDecision(DateTime.UtcNow, target?.UniqueId, target?.Name ?? string.Empty,
            decision, result, "Saldırı › El yakma", string.Empty, origin: ImbueOrigin);
        _log(LogLevel.Info, "El yakma: " + decision + " — " + result);
    }
}
