/*
 * Adds party-support behaviour to the bot engine. It handles union-party automation, resurrecting
 * other players, healing self and party, casting party buffs and walking back to the area centre
 * after buffing. Each routine reads a View snapshot and issues at most one action. It returns true
 * when it acted, so the caller can end that tick. Cooldowns use string keys: Ready gates on a key
 * with a minimum gap, and Mark records it when the action fires. Union work is handed to a
 * coordinator that is created once and reused. Resurrect attempts are counted per name in
 * _resurrectTries.
 */
using Alrorex.Engine.Bot.Script;
using Alrorex.Engine.Game;
using Alrorex.GameData;
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Bot;

public sealed partial class BotEngine
{
    public static readonly TimeSpan JoinEntryWindow = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan JoinWindow = TimeSpan.FromMinutes(30);

    internal static readonly TimeSpan ScrollObserveWindow = TimeSpan.FromSeconds(3);

    /// <summary>
    /// May be null, and is passed to each script host unchanged as its SwitchProfile callback.
    /// </summary>
    public Func<string, ActionOutcome>? SwitchProfileForScripts { get; set; }

    /// <summary>
    /// Builds a new host on every call and wires script callbacks to engine members; StopBot does
    /// nothing when no StopRequested handler is attached.
    /// </summary>
    internal ScriptHost TownScriptHost() => new()
    {
        StopBot = r => StopRequested?.Invoke(r),
        Disconnect = RequestDisconnect,
        ReturnScroll = ReturnToTownAsync,
        SwitchProfile = SwitchProfileForScripts,
    };

    private sealed record View(
        PlayerData P, GamePosition Pos, double HpPct, double MpPct, bool MaxKnown,
        List<EntityData> Entities, PartyData? Party);

    /// <summary>
    /// Undoes one _townPhase increment when disposed. The constructor leaves the counter unchanged.
    /// </summary>
    private sealed class TownPhaseScope : IDisposable
    {
        private readonly BotEngine _engine;
        private int _closed;

        public TownPhaseScope(BotEngine engine)
        {
            _engine = engine;
        }

        public void Dispose()
        {
            // The Exchange makes repeated or concurrent Dispose calls decrement the counter just
            // once.
            if (Interlocked.Exchange(ref _closed, 1) == 0)
                Interlocked.Decrement(ref _engine._townPhase);
        }
    }

    private static readonly PickPetSettings NoPickPet = new();

    /// <summary>
    /// Created on first access and then reused, so coordinator state persists across ticks.
    /// </summary>
    internal UnionPartyCoordinator UnionCoordinator
        => _union ??= new UnionPartyCoordinator(_s.Actions.UnionParty);

    /// <summary>
    /// Returns true only when the coordinator reports that it sent a request this tick.
    /// </summary>
    private async Task<bool> UnionPartyAsync(View v, CancellationToken ct)
    {
        if (!_cfg.UnionParty.AnyEnabled) return false;

        // While a live test is running, union automation is skipped. The notice is logged only
        // once because _unionTestNoted is never reset here.
        if (_test is { Ended: false })
        {
            if (!_unionTestNoted)
            {
                _unionTestNoted = true;
                _log(LogLevel.Info, "Birlik Partisi: canlı test '" + _test.Record.ScenarioId
                                    + "' açık; birlik otomasyonu test bitene kadar çalışmaz.");
            }
            return false;
        }

        var step = await UnionCoordinator.TickAsync(
            _cfg.UnionParty, UnionContextOf(v), DateTime.UtcNow, ct).ConfigureAwait(false);

        // The close reason is logged once per engine, since _unionClosedNoted is set and not
        // cleared in this code.
        if (step.Closed is { } closedReason && !_unionClosedNoted)
        {
            _unionClosedNoted = true;
            _log(LogLevel.Info, "Birlik Partisi: " + closedReason);
        }

        // Summarises any returned record whose state has left Pending. The target is omitted from
        // the text when it is empty.
        if (step.Record is { State: not UnionRequestState.Pending } closed)
            _summary($"Birlik Partisi › {UnionPartyProtocol.OpText(closed.Op)}"
                     + $"{(closed.Target.Length > 0 ? " " + closed.Target : string.Empty)}: {closed.Message}");

        return step.Sent;
    }

    /// <summary>
    /// A null snapshot returns false without ticking the coordinator.
    /// </summary>
    internal async Task<bool> UnionPartyTickForTestsAsync(CancellationToken ct)
    {
        var v = Snapshot();
        return v is not null && await UnionPartyAsync(v, ct).ConfigureAwait(false);
    }

    private static UnionContext UnionContextOf(View v)
    {
        var party = v.Party;
        // When no member's id matches LeaderId, the leader is null, so AmPartyLeader comes out
        // false.
        var leader = party?.Members.FirstOrDefault(m => m.MemberId == party.LeaderId)?.Name;
        // Counts tickets only in slots at or after InventoryFirstSlot; items with a null Ref are
        // ignored.
        var tickets = v.P.Inventory.Values
            .Where(i => i.Slot >= GameWorld.InventoryFirstSlot
                        && (i.Ref?.Code.Contains("UNION_PARTY_TICKET", StringComparison.Ordinal) ?? false))
            .Sum(i => i.Amount);
        var near = v.Entities
            .Where(e => e.Kind == EntityKind.Player && e.Name.Length > 0)
            .Select(e => e.Name)
            .ToList();
        return new UnionContext(
            InParty: party is not null,
            AmPartyLeader: party is not null && string.Equals(leader, v.P.Name, StringComparison.OrdinalIgnoreCase),
            Tickets: tickets,
            VisiblePlayers: near,
            PartyMembers: party?.Members.Select(m => m.Name).ToList() ?? new List<string>());
    }

    /// <summary>
    /// True when the last recorded hit on the player is younger than t.
    /// </summary>
    private bool AttackedWithin(TimeSpan t) => DateTime.UtcNow - _lastAttackedUtc < t;

    /// <summary>
    /// Picks the nearest dead, wanted player in range and casts the first usable resurrection skill
    /// on them.
    /// </summary>
    async Task<bool> ResurrectOthersAsync(View v, CancellationToken ct)
    {
        var r = _cfg.Resurrect;
        if (!r.ResurrectsOthers || !Ready("resurrect", 700)) return false;
        var now = Environment.TickCount64;
        // Seeing a player alive again clears their try count, so a later death starts again from
        // the first try.
        foreach (var e in v.Entities.Where(e => e.Kind == EntityKind.Player && e.State.Alive))
            _resurrectTries.Remove(e.Name); // nefes aldı → sayacı sıfırla

        var party = _s.World.PartyCopy()?.Members.Select(m => m.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase) ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Excludes self and unnamed players. Distance uses each entity's estimated position now. A
        // player is retried only after DelayMs and, when LimitTries is on, while tries <
        // LimitCount. For example, with LimitCount 3 and 3 tries recorded, that player is skipped
        // until seen alive.
        var target = v.Entities.Where(e =>
            e.Kind == EntityKind.Player && !e.State.Alive && e.UniqueId != v.P.UniqueId
            && e.Name.Length > 0 && r.Wants(e.Name, party.Contains(e.Name)))
            .Select(e => (e, distance: e.Motion.CurrentEstimate(now).DistanceTo(v.Pos)))
            .Where(x => x.distance <= r.Radius)
            .Where(x => !_resurrectTries.TryGetValue(x.e.Name, out var t)
                        || (now - t.Item1 >= r.DelayMs && (!r.LimitTries || t.Item2 < r.LimitCount)))
            .OrderBy(x => x.distance).FirstOrDefault();
        if (target.e is null) return false;

        // Configured order is priority order. The Ready check runs lazily, so only skills up to
        // the first match are evaluated.
        var skill = r.Skills.Select(x => v.P.Skills.FirstOrDefault(s => s.Id == x.SkillId))
            .FirstOrDefault(s => s?.Ref is { IsResurrection: true } && v.P.Mp >= s.Ref.ConsumeMp
                                 && Ready($"skill-{s.Id}", Math.Max(s.Ref.ReuseMs, ActionCooldownMs)));
        if (skill?.Ref is null) return false;

        Mark("resurrect");
        Mark($"skill-{skill.Id}");
        // The first attempt stores 1; each later one adds 1 to the stored count.
        var tries = _resurrectTries.TryGetValue(target.e.Name, out var s2) ? s2.Item2 + 1 : 1;
        _resurrectTries[target.e.Name] = (now, tries);
        _summary($"Canlandır: {target.e.Name} ({tries}. deneme, {target.distance:0} birim) — {skill.Ref.Name}");
        await _s.Actions.CastSkillAsync(skill.Id, target.e.UniqueId, ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Checks in fixed priority: self HP, then the party's average HP, then average MP, then each
    /// member. The first cast wins.
    /// </summary>
    Task<bool> HealAsync(View v, CancellationToken ct)
    {
        var c = _cfg.Healing;
        if (!c.AnyEnabled || !Ready("heal", 800)) return Task.FromResult(false);
        // The list keeps the configured order, so each FirstOrDefault below picks the
        // highest-priority usable skill. Cooldown is never shorter than ActionCooldownMs.
        var skills = c.Skills.Select(x => v.P.Skills.FirstOrDefault(s => s.Id == x.SkillId))
            .Where(s => s?.Ref is { HealsHp: true } or { HealsMp: true } && v.P.Mp >= s.Ref.ConsumeMp
                        && Ready($"skill-{s.Id}", Math.Max(s.Ref.ReuseMs, ActionCooldownMs)))
            .Select(s => s!).ToList();
        if (skills.Count == 0) return Task.FromResult(false);

        // Needs a known max and a non-negative percentage, so an unknown HP value never triggers a
        // self-heal.
        if (c.Self && c.SelfHp > 0 && v.MaxKnown && v.HpPct >= 0 && v.HpPct < c.SelfHp)
        {
            var s = skills.FirstOrDefault(s => s.Ref!.TargetAlly);
            if (s is not null) return CastHealAsync(s, s.Ref!.TargetRequired ? v.P.UniqueId : null,
                               $"kendi HP %{v.HpPct:0} < %{c.SelfHp}", ct);
        }

        // With no party, the list is empty and both party branches are skipped.
        var members = _s.World.PartyCopy()?.Members ?? new List<PartyMemberData>();
        if (c.AllParty && members.Count > 1)
        {
            // HpMp holds HP in the bits above the low four and MP in the low four, each in tenths.
            // For example, 0x73 gives HP 70 and MP 30. Members with HP 0 are treated as unknown
            // and left out of the averages.
            var known = members.Select(m => ((m.HpMp >> 4) * 10, (m.HpMp & 0xF) * 10))
                .Where(x => x.Item1 > 0).ToList();
            if (known.Count > 0)
            {
                var avgHp = known.Average(x => x.Item1);
                var avgMp = known.Average(x => x.Item2);
                if (c.AllPartyHp > 0 && avgHp < c.AllPartyHp)
                {
                    var s = skills.FirstOrDefault(s => s.Ref!.TargetParty);
                    if (s is not null) return CastHealAsync(s, null,
                                       $"parti ortalama HP %{avgHp:0} < %{c.AllPartyHp}", ct);
                }
                // Reached only when the HP branch did not cast, either because the average was
                // fine or no party-target skill was available.
                if (c.AllPartyMp > 0 && avgMp < c.AllPartyMp)
                {
                    var s = skills.FirstOrDefault(s => s.Ref!.TargetParty);
                    if (s is not null) return CastHealAsync(s, null,
                                       $"parti ortalama MP %{avgMp:0} < %{c.AllPartyMp}", ct);
                }
            }
        }

        // Excludes self by name and visits members lowest HP first. For each member, HP is tested
        // before MP.
        if (c.Party) foreach (var m in members.Where(m => !string.Equals(m.Name, v.P.Name, StringComparison.OrdinalIgnoreCase))
                                                .OrderBy(m => m.HpMp >> 4))
        {
            var hp = (m.HpMp >> 4) * 10; var mp = (m.HpMp & 0xF) * 10;
            if (hp == 0) continue;
            var entity = v.Entities.FirstOrDefault(e => e.Kind == EntityKind.Player
                         && string.Equals(e.Name, m.Name, StringComparison.OrdinalIgnoreCase));
            // Members who are not visible are skipped, because a targeted heal needs their entity
            // id.
            if (entity is null) continue;
            if (c.PartyHp > 0 && hp < c.PartyHp)
            {
                var s = skills.FirstOrDefault(s => s.Ref!.TargetAlly);
                if (s is not null) return CastHealAsync(s, entity.UniqueId, $"{m.Name} HP %{hp} < %{c.PartyHp}", ct);
            }
            if (c.PartyMp > 0 && mp < c.PartyMp)
            {
                var s = skills.FirstOrDefault(s => s.Ref!.TargetAlly);
                if (s is not null) return CastHealAsync(s, entity.UniqueId, $"{m.Name} MP %{mp} < %{c.PartyMp}", ct);
            }
        }
        return Task.FromResult(false);
    }

    /// <summary>
    /// Casts the first rule whose skill is usable and has an eligible target, nearest first. When
    /// no rule fires, a pending walk-back runs instead.
    /// </summary>
    async Task<bool> PartyBuffAsync(View v, CancellationToken ct)
    {
        var c = _cfg.PartyBuffs;
        if (!c.AnyEnabled || !Ready("party-buff", 600)) return false;
        var now = Environment.TickCount64;

        if (c.NearbyNames.Count > 0)
        {
            var nearby = v.Entities.Any(e => e.Kind == EntityKind.Player
                && c.NearbyNames.Contains(e.Name, StringComparer.OrdinalIgnoreCase));
            // In WhileAnyPresent mode, buffing needs one of the named players to be visible. In
            // the other mode, any of them being visible blocks buffing. When blocked, only the
            // walk-back can run.
            if (c.NearbyMode == PartyBuffNearbyMode.WhileAnyPresent ? !nearby : nearby)
                return await WalkBackAfterBuffAsync(v, ct).ConfigureAwait(false);
        }

        foreach (var rule in c.Rules)
        {
            var skill = v.P.Skills.FirstOrDefault(s => s.Id == rule.Skill.SkillId);
            var r = skill?.Ref;
            if (r is null || !r.IsPartyBuff || v.P.Mp < r.ConsumeMp) continue;
            if (!Ready($"skill-{skill!.Id}", Math.Max(r.ReuseMs, ActionCooldownMs))) continue;

            var target = v.Entities
                .Where(e => IsEligibleBuffTarget(e, v, c, r, rule, now))
                .OrderBy(e => e.Motion.CurrentEstimate(now).DistanceTo(v.Pos))
                .FirstOrDefault();
            if (target is null) continue;

            Mark("party-buff");
            Mark($"skill-{skill!.Id}");
            // Records a per-skill, per-target key alongside the global and per-skill keys.
            Mark($"pbuff-{skill.Id}-{target.UniqueId}");
            // Arms a single walk-back for a later call when the WalkBack option is on.
            _walkBackPending = c.WalkBack;
            _log(LogLevel.Info, "Parti buff: " + r.Name + " → " + target.Name);
            await _s.Actions.CastSkillAsync(skill.Id, target.UniqueId, ct).ConfigureAwait(false);
            return true;
        }
        return await WalkBackAfterBuffAsync(v, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs only when a walk-back is pending, an area exists and the player is standing still.
    /// </summary>
    async Task<bool> WalkBackAfterBuffAsync(View v, CancellationToken ct)
    {
        if (!_walkBackPending || Area() is not { } area
            || v.P.Motion.IsMovingAt(Environment.TickCount64)) return false;

        // The flag is cleared before the distance check, so each buff allows at most one walk-back
        // attempt.
        _walkBackPending = false;
        var center = area.Item1;
        var distance = v.Pos.DistanceTo(center);
        if (distance < 5) return false;

        // Moves at most 100 units toward the centre. For example, at a distance of 250, step is
        // 0.4 and the move covers 100 units.
        var step = Math.Min(100, distance) / distance;
        var moved = await _s.Actions.MoveToAsync(
            (float)(v.Pos.X + (center.X - v.Pos.X) * step),
            (float)(v.Pos.Y + (center.Y - v.Pos.Y) * step),
            ct, null, false).ConfigureAwait(false);
        _log(moved.Success ? LogLevel.Info : LogLevel.Warning,
             moved.Success ? "Parti buff: kasılma alanı merkezine geri yürünüyor."
                           : "Parti buff: merkeze yürünemedi: " + moved.Message);
        // Returns true even when the move failed, since an attempt was still made this tick.
        return true;
    }

    /// <summary>
    /// Marks the heal and skill keys before casting. A null target casts without a target id, as
    /// the party-wide heals do.
    /// </summary>
    async Task<bool> CastHealAsync(SkillData skill, uint? target, string reason, CancellationToken ct)
    {
        Mark("heal");
        Mark($"skill-{skill.Id}");
        _log(LogLevel.Info, "Şifa: " + (skill.Ref?.Name ?? skill.Id.ToString()) + " — " + reason);
        await _s.Actions.CastSkillAsync(skill.Id, target, ct).ConfigureAwait(false);
        return true;
    }
}
