using Alrorex.Engine.Bot.Navigation;
using Alrorex.Engine.Game;
using Alrorex.GameData;
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Bot;

/// <summary>
/// Koruma (iksir, hap, oturma), dönüş kuralı ve şehir turu, buff, berserk, Devil's Spirit, saldırı ve takip
/// modülleri.
/// </summary>
public sealed partial class BotEngine
{
    // ---- Koruma ---------------------------------------------------------------------------------

    private async Task<bool> ProtectAsync(View v, CancellationToken ct)
    {
        var c = _cfg.Potions;
        if (!c.AnyEnabled) return false;
        // Percentages read 0 while maxima are unknown; without this gate every HP/MP threshold
        // would fire.
        if (v.MaxKnown)
        {
            if (c.AutoHp && v.HpPct < c.AutoHpPercent && await PotionAsync(v, "HP iksiri", c.AutoHpDelayMs,
                    r => r.IsHpPotion, c.UseHpGrain, c.PreferHpGrain, $"HP %{v.HpPct:0} < %{c.AutoHpPercent}", ct).ConfigureAwait(false)) return true;
            if (c.AutoMp && v.MpPct < c.AutoMpPercent && await PotionAsync(v, "MP iksiri", c.AutoMpDelayMs,
                    r => r.IsMpPotion, c.UseMpGrain, c.PreferMpGrain, $"MP %{v.MpPct:0} < %{c.AutoMpPercent}", ct).ConfigureAwait(false)) return true;
            if (c.VigorHp && v.HpPct < c.VigorHpPercent && await PotionAsync(v, "Vigor iksiri", c.VigorHpDelayMs,
                    r => r.IsVigorPotion, false, false, $"HP %{v.HpPct:0} < %{c.VigorHpPercent}", ct).ConfigureAwait(false)) return true;
            if (c.VigorMp && v.MpPct < c.VigorMpPercent && await PotionAsync(v, "Vigor iksiri", c.VigorMpDelayMs,
                    r => r.IsVigorPotion, false, false, $"MP %{v.MpPct:0} < %{c.VigorMpPercent}", ct).ConfigureAwait(false)) return true;
        }
        if (c.UniversalPill && (v.P.BadEffects & BadEffectNames.UniversalPill) != 0 && await PotionAsync(v, "Universal pill",
                c.UniversalPillDelayMs, r => r.IsUniversalPill, false, false, BadEffectNames.Describe(v.P.BadEffects), ct).ConfigureAwait(false)) return true;
        if (c.PurificationPill && (v.P.BadEffects & BadEffectNames.PurificationPill) != 0 && await PotionAsync(v, "Purification pill",
                c.PurificationPillDelayMs, r => r.IsPurificationPill, false, false, BadEffectNames.Describe(v.P.BadEffects), ct).ConfigureAwait(false)) return true;
        if (v.MaxKnown && (c.SitHp || c.SitMp) && await SitAsync(v, c, ct).ConfigureAwait(false)) return true;
        if (c.PetCureBadStatus && await CurePetsAsync(v, ct).ConfigureAwait(false)) return true;
        if ((c.PetHp || c.TransportHp) && await PetHpPotionAsync(v, ct).ConfigureAwait(false)) return true;
        return c.AutoHgp && await FeedHgpAsync(v, c.AutoHgpPercent, "Otomatik HGP", ct).ConfigureAwait(false);
    }

    /// <summary>Eşik altında çantadaki uygun iksiri kullanır; grain (kodunda GRAIN geçen iksir) yalnız izinliyse ve
    /// tercih ediliyorsa önce.</summary>
    private async Task<bool> PotionAsync(View v, string kind, int delayMs, Func<RefItem, bool> fits, bool useGrain, bool preferGrain,
        string why, CancellationToken ct)
    {
        // Delay keys follow the kind text, so both Vigor rules share one cooldown while each
        // passes its own delay.
        if (!Ready("pot-" + kind, delayMs)) return false;
        var potion = PotionFor(v.P, fits, useGrain, preferGrain);
        if (potion is null)
        {
            // The missing-potion warning is written at most once a minute per kind.
            if (Ready("no-" + kind, 60_000)) { Mark("no-" + kind); _log(LogLevel.Warning, $"Koruma: {why} ama çantada {kind} yok."); }
            return false;
        }
        // Marked before use and true is returned even on failure, so a rejected use still spends
        // the delay and the turn.
        Mark("pot-" + kind);
        var o = await _s.Actions.UseItemAsync(potion.Slot, ct, kind).ConfigureAwait(false);
        _log(o.Success ? LogLevel.Info : LogLevel.Warning, $"Koruma: {kind} ({why}) — {o.Message}");
        return true;
    }

    /// <summary>
    /// Only bag slots with amount &gt; 0; grain is excluded unless allowed, then sorted first when
    /// preferGrain is on and last when off, lowest slot after.
    /// </summary>
    internal static ItemData? PotionFor(PlayerData p, Func<RefItem, bool> fits, bool useGrain, bool preferGrain)
        => p.Inventory.Values
            .Where(i => i.Slot >= GameWorld.InventoryFirstSlot && i.Amount > 0 && i.Ref is { } r && fits(r) && (useGrain || !IsGrain(r)))
            .OrderBy(i => IsGrain(i.Ref!) == preferGrain ? 0 : 1).ThenBy(i => i.Slot).FirstOrDefault();

    private static bool IsGrain(RefItem r) => r.Code.Contains("GRAIN", StringComparison.OrdinalIgnoreCase);

    /// <summary>HP/MP eşiğin altındayken saldırı yoksa oturur; dolunca ya da saldırı gelince kalkar. Otururken tur
    /// harcanır.</summary>
    private async Task<bool> SitAsync(View v, PotionSettings c, CancellationToken ct)
    {
        bool sitting = v.P.State.Motion == 4, attacked = UnderAttack(v);
        bool low = c.SitHp && v.HpPct < c.SitHpPercent || c.SitMp && v.MpPct < c.SitMpPercent;
        bool rested = (!c.SitHp || v.HpPct >= 100) && (!c.SitMp || v.MpPct >= 100);
        // Standing up happens on attack, or when every enabled stat reaches 100%; sitting down
        // happens only when low and not under attack.
        if (sitting ? attacked || rested : low && !attacked)
        {
            // While throttled, a sitting character still uses up the turn.
            if (!Ready("sit", 2000)) return sitting;
            Mark("sit");
            var o = await _s.Actions.ToggleSitAsync(ct).ConfigureAwait(false);
            _log(LogLevel.Info, $"Koruma: {(sitting ? "kalkılıyor" : "oturuluyor")} (HP %{v.HpPct:0}, MP %{v.MpPct:0}) — {o.Message}");
            return true;
        }
        return sitting;
    }

    // ---- Dönüş kuralı ve şehir turu ---------------------------------------------------------------

    /// <summary>Koruma › Dönüş kurallarından ilki tutarsa dönüş parşömeniyle şehre döner, şehir turunu başlatır ve
    /// alana rotayla döner; sebep sürüyorsa bot durur.</summary>
    private async Task<bool> ReturnRuleAsync(View v, CancellationToken ct)
    {
        // The 30 s gap starts only once a reason is found; until then the rules and the weapon
        // swap are checked every tick.
        if (_trace || WalkOnly || !Ready("return", 30_000)) return false;
        if (_cfg.Return.SwapBrokenPrimaryWeapon && await SwapWeaponAsync(v, ct).ConfigureAwait(false)) return true;
        if (ReturnReason(v) is not { } reason) return false;
        Mark("return");
        if (_test is { State: LiveTestState.Running } test) test.BeginDrain("Koruma › Dönüş: " + reason, CaptureTest());
        _summary($"Şehre dönülüyor: {reason}.");
        var o = await ReturnToTownAsync(ct).ConfigureAwait(false);
        if (!o.Success)
        {
            _log(LogLevel.Warning, $"Şehre dönülemedi ({reason}): {o.Message}");
            return true;
        }
        _target = _autoAttack = null;
        _areaWalk = _wander = null;
        _dropWalk = null;
        _summary(o.Message);
        if (_cfg.Town is { Enabled: true, RunAfterReturn: true }) await RunTownAsync("dönüşten sonra", ct).ConfigureAwait(false);
        // A fresh view after the town run; if the same kind of reason still holds, training stops
        // instead of looping back.
        if (Snapshot() is { } after && ReturnReason(after) is { } still)
        {
            StopTraining($"Şehre dönüldü ({reason}); {(_cfg.Town.Enabled ? "şehir turundan sonra da" : "şehir turu kapalı,")} sürüyor: {still}. Bot durduruldu.");
            return true;
        }
        // The turn is used up even when no route to the area starts.
        if (!TryStartRouteToArea("şehir turundan sonra", atStart: false, out var why))
            _log(LogLevel.Info, "Kasılma: alana rotayla dönülmüyor — " + why + ".");
        return true;
    }

    /// <summary>Şehre dönme sebebi (ayar sırasıyla ilk tutan); yoksa null.</summary>
    private string? ReturnReason(View v)
    {
        var r = _cfg.Return;
        int Count(Func<RefItem, bool> kind) => v.P.Inventory.Values.Where(i => i.Slot >= GameWorld.InventoryFirstSlot && i.Ref is { } x && kind(x)).Sum(i => i.Amount);
        // Limits are inclusive: HpPotionsMin 10 with 10 potions triggers a return.
        if (r.HpPotionsLow && Count(x => x.IsHpPotion) is var hp && hp <= r.HpPotionsMin) return $"HP iksiri {hp} (sınır {r.HpPotionsMin})";
        if (r.MpPotionsLow && Count(x => x.IsMpPotion) is var mp && mp <= r.MpPotionsMin) return $"MP iksiri {mp} (sınır {r.MpPotionsMin})";
        if (r.VigorOut && Count(x => x.IsVigorPotion) == 0) return "vigor iksiri bitti";
        if (r.UniversalPillsOut && Count(x => x.IsUniversalPill) == 0) return "universal pill bitti";
        if (r.SpeedDrugOut && Count(x => x.IsSpeedDrug) == 0) return "hız iksiri bitti";
        // Applies only when slot 6 holds an item whose code contains BOW; ammunition in slot 7 and
        // in the bag is counted.
        if (r.ArrowsOut && v.P.Inventory.GetValueOrDefault((byte)6)?.Ref?.Code.Contains("BOW", StringComparison.Ordinal) == true
            && v.P.Inventory.Values.Where(i => (i.Slot == 7 || i.Slot >= GameWorld.InventoryFirstSlot) && i.Ref is { IsAmmunition: true }).Sum(i => i.Amount) == 0)
            return "ok/cıvata bitti";
        // Free bag slots are capacity minus InventoryFirstSlot minus occupied bag slots; zero or
        // less means full.
        if (r.InventoryFull && v.P.InventoryCapacity - GameWorld.InventoryFirstSlot - v.P.Inventory.Keys.Count(k => k >= GameWorld.InventoryFirstSlot) <= 0) return "çanta dolu";
        if (r.GuildPartyTicket && Count(x => x.Code.Contains("UNION_PARTY_TICKET", StringComparison.Ordinal)) == 0) return "birlik parti bileti bitti";
        if (r.WeaponDurability || r.ShieldDurability || r.ArmorDurability)
            foreach (var (slot, name, now, max) in _s.World.WornEquipment(false))
            {
                var item = v.P.Inventory.GetValueOrDefault(slot)?.Ref;
                // Armor is watched only for items flagged as armor; weapons and shields follow
                // their own settings.
                bool watched = item is { IsWeapon: true } ? r.WeaponDurability : item is { IsShield: true } ? r.ShieldDurability : r.ArmorDurability && item is { IsArmor: true };
                // Triggers at or below 10% without division, e.g. max 80 returns at 8; a zero max
                // is skipped.
                if (watched && max > 0 && now * 10 <= max) return $"{name} dayanıklılığı {now}/{max}";
            }
        if (StyriaDue()) return "Styria saati (" + r.StyriaTimeUtc + " UTC)";
        return PetDeathReturnReason(v) ?? PickPetFullReturnReason(v);
    }

    /// <summary>Kırılan birincil silahın yerine çantadaki aynı türden sağlam silahı takar.</summary>
    private async Task<bool> SwapWeaponAsync(View v, CancellationToken ct)
    {
        if (v.P.Inventory.GetValueOrDefault((byte)6) is not { Ref: { IsWeapon: true } worn, Durability: 0 } || !Ready("weapon-swap", 10_000)) return false;
        // The spare must match the broken weapon's T4; unknown (null) durability still counts as
        // usable.
        var spare = v.P.Inventory.Values.FirstOrDefault(i => i.Slot >= GameWorld.InventoryFirstSlot && i.Ref is { IsWeapon: true } r && r.T4 == worn.T4 && i.Durability is not 0);
        if (spare is null) return false;
        Mark("weapon-swap");
        var o = await _s.Actions.MoveItemAsync(spare.Slot, 6, 0, ct).ConfigureAwait(false);
        _summary($"Kırılan silah ({worn.Name}) yerine çantadaki {spare.Ref!.Name} takıldı — {o.Message}");
        return true;
    }

    /// <summary>Bot şehirde başlarsa: şehir turu açıksa tur, sonra rotayla alana.</summary>
    private async Task<bool> StartInTownAsync(View v, CancellationToken ct)
    {
        if (_trace || WalkOnly || v.Pos.IsDungeon || !TownRunner.InTown(v.Pos)) return false;
        if (_cfg.Town.Enabled) await RunTownAsync("bot şehirde başladı", ct).ConfigureAwait(false);
        if (!TryStartRouteToArea("bot şehirde başladı", atStart: true, out var why))
            _log(LogLevel.Info, "Kasılma: alana rotayla gidilmiyor — " + why + ".");
        // Returns true whether or not the route started, so the first tick in town ends here.
        return true;
    }

    /// <summary>Şehir turu (TownRunner); sürerken koşullar 'şehir turu' kipini görür.</summary>
    internal async Task<ActionOutcome> RunTownAsync(string trigger, CancellationToken ct)
    {
        // Conditions see town-loop mode for the whole run; the scope is disposed on every exit.
        using var phase = EnterTownPhase();
        _summary("Şehir turu başlıyor (" + trigger + ").");
        var runner = new TownRunner(_s, _cfg, _log, _summary, TownOnce, ReturnToTownAsync, script: TownScriptHost());
        var o = await runner.RunAsync(ct).ConfigureAwait(false);
        if (runner.BagFullWhileBuying && _cfg.Town.StopIfBagFullWhileBuying)
            StopTraining("Şehir turu: alım sırasında çanta doldu ('alım sırasında çanta dolarsa botu durdur' seçili). Bot durduruldu.");
        return o;
    }

    // ---- Buff, berserk, Devil's Spirit ---------------------------------------------------------

    /// <summary>Saldırı › Buff listesindeki, üzerinde olmayan ilk beceri (aynı aile de sayılır) atılır.</summary>
    private async Task<bool> BuffsAsync(View v, CancellationToken ct)
    {
        var a = _cfg.Attack;
        // && binds tighter: with attack disabled, buffs still run in trace mode.
        if (a.BuffSkills.Count == 0 || !a.Enabled && !_trace) return false;
        foreach (var configured in a.BuffSkills)
        {
            var skill = v.P.Skills.FirstOrDefault(s => s.Id == configured.SkillId);
            if (skill is not { Enabled: true, Ref: { IsPassive: false } r } || BuffActive(v.P, r)) continue;
            // The reuse wait is never shorter than ActionCooldownMs, even for skills with a
            // shorter reuse.
            if (v.P.Mp < r.ConsumeMp || !Ready($"skill-{skill.Id}", Math.Max(r.ReuseMs, ActionCooldownMs))) continue;
            Mark($"skill-{skill.Id}");
            var o = await _s.Actions.CastSkillAsync(skill.Id, r.TargetRequired ? v.P.UniqueId : null, ct).ConfigureAwait(false);
            _log(o.Success ? LogLevel.Info : LogLevel.Warning, $"Buff: {r.Name} üzerinde değil, atıldı — {o.Message}");
            return true;
        }
        return false;
    }

    /// <summary>
    /// GroupId 0 is not treated as a family, so only the same skill id matches then.
    /// </summary>
    internal static bool BuffActive(PlayerData p, RefSkill skill)
        => p.State.Buffs.Any(b => b.SkillId == skill.Id || skill.GroupId != 0 && b.Ref?.GroupId == skill.GroupId);

    /// <summary>Son 10 sn içinde size saldırmış canlı canavar sayısı.</summary>
    private static int Attackers(View v) => v.Entities.Count(e => e.Kind == EntityKind.Monster && e.State.Alive
        && e.LastAttackedMeUtc is { } at && DateTime.UtcNow - at < TimeSpan.FromSeconds(10));

    /// <summary>Olay canavarı: referans kodunda EVENT geçen.</summary>
    private bool IsEventMonster(EntityData e) => _s.World.Refs.Char(e.RefId)?.Code.Contains("EVENT", StringComparison.Ordinal) == true;

    private EntityData? TargetEntity(View v) => _target is { } t ? v.Entities.FirstOrDefault(e => e.UniqueId == t) : null;

    /// <summary>Berserk göstergesi doluyken (5) ayarın koşulu tutarsa berserk açılır.</summary>
    private async Task<bool> BerserkAsync(View v, CancellationToken ct)
    {
        var c = _cfg.Berserk;
        if (!c.AnyEnabled || v.P.BerserkPoints < 5 || !Ready("berserk", 5000)) return false;
        int attackers = Attackers(v);
        var target = TargetEntity(v);
        // Checked in order: full gauge, attacker count (AttackingAmount clamped to 1..50), then
        // target type; the first match is the logged reason.
        var why = c.Full && (c.FullEvenIfNotAttacked || attackers > 0 || AttackedWithin(TimeSpan.FromSeconds(10))) ? "berserk göstergesi dolu"
            : c.Attacking && attackers >= Math.Clamp(c.AttackingAmount, 1, 50) ? $"{attackers} canavar saldırıyor (≥ {c.AttackingAmount})"
            : target is not null && c.MatchesTarget(target.Rarity, IsEventMonster(target))
                ? $"hedef türü: {target.Name} ({DevilSpiritRules.RarityText(target.Rarity, IsEventMonster(target))})"
            : null;
        if (why is null) return false;
        Mark("berserk");
        var o = await _s.Actions.BerserkAsync(ct).ConfigureAwait(false);
        _log(o.Success ? LogLevel.Info : LogLevel.Warning, $"Berserk: {why} — {o.Message}");
        return true;
    }

    /// <summary>Devil's Spirit adımı: karar <see cref="DevilSpiritRules.Decide"/>; sonuç oturum belleğine yazılır.</summary>
    private async Task<bool> DevilSpiritAsync(View v, CancellationToken ct)
    {
        var cfg = _cfg.DevilSpirit;
        if (cfg is not { AnyEnabled: true }) return false;
        var target = TargetEntity(v);
        var availability = DevilSpiritCatalog.Availability(v.P.Avatars.Values.Select(a => a.Ref).OfType<RefItem>(),
            v.P.Skills.Where(s => s.Ref is not null).Select(s => (s.Ref!, s.Enabled)));
        var input = new DevilSpiritInputs(availability, v.P.State.Buffs.Select(b => (b.SkillId, b.Token, b.Ref)).ToList(), v.P.Mp,
            Attackers(v), target?.Rarity ?? 0, target is not null && IsEventMonster(target), target?.Name ?? "-");
        var memory = DevilSpiritMemory.For(_s);
        var now = Environment.TickCount64;
        var d = DevilSpiritRules.Decide(cfg, input, memory, now);
        switch (d.Step)
        {
            case DevilSpiritStep.NoSpirit:
                DevilSpiritNote(d.Key, 600_000, target, "Devil's Spirit kullanılamıyor", d.Reason);
                return false;
            case DevilSpiritStep.NotReady:
                DevilSpiritNote(d.Key, 60_000, target, "Devil's Spirit bekliyor", d.Reason);
                return false;
            case DevilSpiritStep.Cast:
                var skill = d.Skill!;
                var state = memory.Get(skill.Id);
                memory.Attempts++;
                ActionOutcome o;
                using (ActionScope.Push(DevilSpiritOrigin))
                    o = await _s.Actions.CastSkillAsync(skill.Id, null, ct).ConfigureAwait(false);
                if (o.Success)
                {
                    memory.Confirmed++;
                    (state.ConfirmedTick, state.Failures, state.LastResult) = (Environment.TickCount64, 0, string.Empty);
                    DevilSpiritNote("cast", 0, target, $"Devil's Spirit kullanıldı: {skill.Name}", d.Reason);
                }
                else
                {
                    OnDevilSpiritFailure(state, o.Message);
                    DevilSpiritNote($"fail-{skill.Id}", 0, target, $"Devil's Spirit kullanılamadı: {skill.Name}", o.Message);
                }
                // A cast attempt uses up the turn whether or not it succeeded.
                return true;
            default:
                return false;
        }
    }

    // ---- Saldırı -------------------------------------------------------------------------------

    /// <summary>Saldırı: Lure, kilitli hedef ya da yeni hedef (önce saldıranlar), el yakma, beceri ya da normal
    /// saldırı. Canlı hedef varken tur saldırıya ayrılır.</summary>
    private async Task<bool> HuntAsync(View v, CancellationToken ct)
    {
        if (!_cfg.Attack.Enabled || _test is { HuntAllowed: false }) return false;
        if (await LureAsync(v, ct).ConfigureAwait(false)) return true;
        var now = Environment.TickCount64;
        // A locked target is kept while attackable, even outside the area or when a closer monster
        // appears.
        var target = TargetEntity(v) is { } locked && Attackable(locked) ? locked : ChooseTarget(v, now);
        if (target is null)
        {
            _target = _autoAttack = null;
            return false;
        }
        using var origin = ActionScope.Push(HuntOrigin);
        // A failed lock still ends the turn; the monster is ignored for 15 s if selection failed.
        if (target.UniqueId != _target && !await LockAsync(target, v, now, ct).ConfigureAwait(false)) return true;
        if (await ImbueAsync(target, ct).ConfigureAwait(false)) return true;
        return await StrikeAsync(v, target, now, ct).ConfigureAwait(false);
    }

    private static bool Attackable(EntityData e) => e.Kind == EntityKind.Monster && e.State.Alive && e.Hp is not <= 0;

    private static bool AttackedMe(EntityData e) => e.LastAttackedMeUtc is { } at && DateTime.UtcNow - at < TimeSpan.FromSeconds(10);

    /// <summary>Hedef seçimi: size saldıranlar (savunma menzilinde) her kuraldan önce; sonra alandaki (alan yoksa
    /// çevredeki) yoksayılmayan, Uzaklaş bölgesinde olmayan canavarlar; Tercih Et sırası, sonra uzaklık.</summary>
    private EntityData? ChooseTarget(View v, long now)
    {
        var area = Area();
        var avoiders = AvoidMonsters(v, now);
        // Defenders skip the area, avoid-zone and preference filters and sort ahead of everything
        // else.
        return v.Entities
            .Where(e => Attackable(e) && !(_ignoreUntil.TryGetValue(e.UniqueId, out var until) && now < until))
            .Select(e => (E: e, Pos: e.Motion.CurrentEstimate(now), Defend: AttackedMe(e)))
            .Where(x => x.Defend ? x.Pos.DistanceTo(v.Pos) <= SelfDefenseRange
                : (area is { } a ? InHuntArea(x.Pos, a.Position, a.Radius) : x.Pos.DistanceTo(v.Pos) <= FreeRadius)
                  && !NearAvoid(avoiders, x.Pos, x.E.UniqueId) && !BlockedByPreference(x.E))
            .OrderByDescending(x => x.Defend).ThenBy(x => PreferenceRank(x.E)).ThenBy(x => x.Pos.DistanceTo(v.Pos))
            .Select(x => x.E).FirstOrDefault();
    }

    internal uint? TargetForTests() => Snapshot() is { } v ? ChooseTarget(v, Environment.TickCount64)?.UniqueId : null;

    /// <summary>Yeni hedefe kilitlenir: canlı test bütçesi, karar satırı, seçim (0x7045).</summary>
    private async Task<bool> LockAsync(EntityData target, View v, long now, CancellationToken ct)
    {
        if (_test is { } test && !test.TryStartTarget(target.UniqueId, CaptureTest()))
        {
            test.BeginDrain($"canlı test '{test.Record.ScenarioId}': hedef sınırı doldu ({test.Record.Targets.Count}/{test.Record.MaxTargets})", CaptureTest());
            return false;
        }
        var why = AttackedMe(target) ? "size saldırdı (kendini savunma)"
            : PreferenceRank(target) != int.MaxValue ? "tercih edilen canavar" : "alandaki en yakın canavar";
        Decide("target", 0, target, "hedef seçildi", why, RuleTextOf(target),
            $"{target.Motion.CurrentEstimate(now).DistanceTo(v.Pos):0} birim");
        var selected = await _s.Actions.SelectAsync(target.UniqueId, ct).ConfigureAwait(false);
        if (!selected.Success)
        {
            _ignoreUntil[target.UniqueId] = now + 15_000L;
            _log(LogLevel.Info, $"Saldırı: {target.Name} [{target.UniqueId}] seçilemedi — {selected.Message}");
            return false;
        }
        (_target, _targetSinceTick, _autoAttack) = (target.UniqueId, now, null);
        return true;
    }

    /// <summary>Hazır ilk saldırı becerisi (sırayla ya da en uzun süredir kullanılmayan); yoksa normal saldırı.</summary>
    private async Task<bool> StrikeAsync(View v, EntityData target, long now, CancellationToken ct)
    {
        var a = _cfg.Attack;
        // Skills with a reuse below 300 ms are still held for 300 ms.
        var ready = a.AttackSkills.Select(r => v.P.Skills.FirstOrDefault(s => s.Id == r.SkillId))
            .Where(s => s is { Enabled: true, Ref: { IsPassive: false } r } && v.P.Mp >= r.ConsumeMp
                && Ready($"skill-{s.Id}", Math.Max(r.ReuseMs, 300))
                && !(_skillBlockedUntil.TryGetValue(s.Id, out var blocked) && blocked > now))
            .Select(s => s!).ToList();
        // Never-used skills read 0 and therefore come first in least-recently-used order.
        var skill = a.UseSkillsInOrder ? ready.FirstOrDefault() : ready.OrderBy(s => _lastUse.GetValueOrDefault($"skill-{s.Id}")).FirstOrDefault();
        ActionOutcome o;
        if (skill is not null)
        {
            Mark($"skill-{skill.Id}");
            // A skill cast clears the marker so a normal attack is sent again afterwards.
            _autoAttack = null;
            _lastAttackedUtc = DateTime.UtcNow;
            o = await _s.Actions.CastSkillAsync(skill.Id, target.UniqueId, ct).ConfigureAwait(false);
        }
        else if (a.UseNormalAttack && _autoAttack != target.UniqueId && Ready("normal-attack", NormalAttackCooldownMs))
        {
            Mark("normal-attack");
            _lastAttackedUtc = DateTime.UtcNow;
            o = await _s.Actions.AttackAsync(target.UniqueId, ct).ConfigureAwait(false);
            if (o.Success) _autoAttack = target.UniqueId;
        }
        else return true;
        if (!o.Success)
        {
            // Geçersiz hedef (kod 6) ya da yanıtsız istek hedefi bırakır; diğer retler yalnız beceriyi kısa bekletir.
            if (o.Trace?.ErrorCode == 6 || o.Trace?.Correlation == ActionCorrelation.NoResponse)
            {
                _ignoreUntil[target.UniqueId] = now + 15_000L;
                _target = _autoAttack = null;
            }
            else if (skill is not null) _skillBlockedUntil[skill.Id] = now + (o.Trace?.ErrorCode == 12 ? 800 : 2000);
            _log(LogLevel.Info, $"Saldırı: {target.Name} [{target.UniqueId}] — {o.Message}");
        }
        return true;
    }

    // ---- Takip ---------------------------------------------------------------------------------

    /// <summary>Takip kipinde adı verilen oyuncuya mesafe içinde kalacak kadar yürür; oyuncu kayıp süresini aşarsa
    /// takip biter.</summary>
    private async Task<bool> FollowAsync(View v, CancellationToken ct)
    {
        if (!_trace) return false;
        var t = _cfg.Trace;
        var now = Environment.TickCount64;
        var leader = v.Entities.FirstOrDefault(e => e.Kind == EntityKind.Player && SameName(e.Name, t.Name));
        if (leader is null)
        {
            _traceWalk = null;
            // The lost clock starts at the first missing tick and is reset only when the leader is
            // seen again.
            _traceLostSince ??= now;
            if (now - _traceLostSince.Value >= t.LostSeconds * 1000L) StopRequested?.Invoke($"Takip: '{t.Name}' {t.LostSeconds} sn görünmedi; takip bitti.");
            else if (Ready("trace-lost", 10_000)) { Mark("trace-lost"); _log(LogLevel.Info, $"Takip: '{t.Name}' görünmüyor; bekleniyor."); }
            return false;
        }
        (_traceLostSince, _traceStarted) = (null, true);
        // Within distance and not already walking there is nothing to do; a walk in progress
        // continues until it ends.
        if (_traceWalk is null && leader.Motion.CurrentEstimate(now).DistanceTo(v.Pos) <= t.Distance) return false;
        var uid = leader.UniqueId;
        // The follow target is looked up by uid at each step and becomes null when the leader
        // leaves the world.
        _traceWalk ??= WalkPlan.Follow(() => _s.World.Read((_, entities) => entities.TryGetValue(uid, out var e)
                ? NavTarget.Of(e.Motion.CurrentEstimate(Environment.TickCount64)) : (NavTarget?)null),
            "Takip: " + t.Name, WalkOptions.From(_cfg.Movement) with
            {
                ArriveDistance = t.Distance, Gate = Navigator.TestGate(_test), Log = m => _log(LogLevel.Info, "Takip › " + m),
            });
        var step = await Navigator.StepAsync(_traceWalk, _s, ct).ConfigureAwait(false);
        // A finished walk is dropped so the next tick checks the distance again.
        if (step.IsFinal) _traceWalk = null;
        return true;
    }
}
