/*
 * Handles party-matching joins and the bot's pets: feeding, reviving and summoning the attack pet,
 * curing pets and giving them HP potions, summoning the pickup pet, and sending it to collect
 * drops. Each pet action first checks Ready on a string key and calls Mark just before acting, so
 * repeated ticks wait between tries. Methods returning true report that they spent the tick on an
 * action. Pet pickup keeps per-drop targets in _petPickTargets and uses _petPickSender, which
 * tests can replace.
 */
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;
using Alrorex.Engine.Game;
using Alrorex.GameData;
using System.Globalization;

namespace Alrorex.Engine.Bot;

public sealed partial class BotEngine
{
    /// <summary>
    /// Reads up to ten matching pages. It looks for an exact leader-name match first, then a title
    /// substring, and joins the first match that CanTryJoin accepts.
    /// </summary>
    private async Task JoinWantedAsync(PartyMatchingSettings m, byte level, CancellationToken ct)
    {
        // The tr-TR CompareInfo applies Turkish casing rules (dotted and dotless I) when case is
        // ignored.
        var tr = CultureInfo.GetCultureInfo("tr-TR").CompareInfo;
        var candidates = new List<PartyMatchingEntryView>();
        for (byte page = 0; page < 10; page++)
        {
            if (!(await _s.Actions.PartyMatchingListAsync(page, ct).ConfigureAwait(false)).Success)
                break;
            // The list call's result carries no entries; they are read from World.MatchingPage.
            // The page check stops if that page is stale or from another request.
            var list = _s.World.MatchingPage;
            if (list is null || list.Page != page)
                break;
            candidates.AddRange(list.Entries);
            // PageCount 0 means no further pages. With PageCount 3, pages 0, 1 and 2 are read and
            // the loop stops after page 2, since 2 >= 3 - 1.
            if (list.PageCount == 0 || page >= list.PageCount - 1)
                break;
        }

        var now = DateTime.UtcNow;
        var target = m.JoinByName && m.JoinName.Trim().Length > 0
            ? candidates.FirstOrDefault(e =>
                tr.Compare(e.Leader.Trim(), m.JoinName.Trim(), CompareOptions.IgnoreCase) == 0 && CanTryJoin(e, level, now))
            : null;
        // The title search runs only when the name search found nothing, or when name joining is
        // off or JoinName is blank.
        target ??= m.JoinByTitle && m.JoinTitle.Trim().Length > 0
            ? candidates.FirstOrDefault(e =>
                tr.IndexOf(e.Title, m.JoinTitle.Trim(), CompareOptions.IgnoreCase) >= 0 && CanTryJoin(e, level, now))
            : null;
        if (target is null)
        {
            _log(LogLevel.Info,
                $"Parti › Arama: {candidates.Count} ilan tarandı; aranan ad/başlıkla uygun (dolu olmayan, seviyeye uygun, deneme sınırı dolmamış) ilan yok.");
            return;
        }

        // The attempt is noted before the request is sent, so a join that fails still counts for
        // CanTryJoin on later passes.
        NoteJoinAttempt(target.Id, now);
        var o = await _s.Actions.PartyMatchingJoinAsync(target.Id, ct).ConfigureAwait(false);
        _summary($"Parti › Arama: #{target.Id} '{target.Title}' ({target.Leader}) ilanına katılma — {o.Message}");
    }


    /// <summary>
    /// NoPickPet is used when the pet settings have no Pick section.
    /// </summary>
    private PickPetSettings PickCfg => _cfg.Pet.Pick ?? NoPickPet;

    /// <summary>
    /// The pickup-pet summon runs only if the attack-pet step took no action this tick.
    /// </summary>
    private async Task<bool> PetAsync(View v, CancellationToken ct)
    {
        if (_cfg.Pet.UseAttackPet && await AttackPetAsync(v, ct).ConfigureAwait(false))
            return true;
        return PickCfg.AutoSummon && await PickPetSummonAsync(v, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// If a live T4 3 pet exists, the only option is feeding it HGP. Otherwise a dead growth pet in
    /// the inventory is revived, or, if none is dead, a growth pet is summoned.
    /// </summary>
    private async Task<bool> AttackPetAsync(View v, CancellationToken ct)
    {
        var cfg = _cfg.Pet;
        var attack = _s.World.Pets().FirstOrDefault(p => p.T4 == 3 && !p.Dead);
        if (attack != null)
        {
            // The check uses floating point against CosData.MaxHgp: h at a quarter of MaxHgp gives
            // 25, which is fed only when FeedHgpPercent is above 25.
            if (cfg.FeedHgp && attack.Hgp is { } h && 100.0 * h / CosData.MaxHgp < cfg.FeedHgpPercent && Ready($"hgp-{attack.UniqueId}", HgpFeedIntervalMs))
            {
                var hgpPotion = v.P.Inventory.Values.FirstOrDefault(i => i.Ref is { IsHgpPotion: true });
                if (hgpPotion is not null)
                {
                    Mark($"hgp-{attack.UniqueId}");
                    await UseForAsync(hgpPotion, attack.UniqueId, $"Pet HGP ({attack.Name}, %{100 * h / CosData.MaxHgp})", ct).ConfigureAwait(false);
                    return true;
                }
            }
            // Returning false here while the pet is alive lets PetAsync go on to the pickup-pet
            // summon.
            return false;
        }

        // Slots below GameWorld.InventoryFirstSlot are ignored.
        var petStock = v.P.Inventory.Values.Where(i => i.Slot >= GameWorld.InventoryFirstSlot && i.Ref is { IsGrowthPet: true }).ToList();
        var dead = petStock.FirstOrDefault(i => i.PetState == 4);
        if (dead != null)
        {
            // A ReviveMaxTimes of 0 means revivals are unlimited.
            if (!cfg.AutoRevive || (cfg.ReviveMaxTimes > 0 && _petRevives >= cfg.ReviveMaxTimes))
                return false;
            if (cfg.ReviveOnlyIfPotions && !v.P.Inventory.Values.Any(i => i.Ref is { IsCosHpPotion: true }))
                return false;
            var revive = v.P.Inventory.Values.FirstOrDefault(i => i.Ref is { IsCosRevivalPotion: true });
            if (revive is not null && Ready("pet-revive", 10000))
            {
                Mark("pet-revive");
                var outcome = await _s.Actions
                    .UseItemAsync(revive.Slot, ct, $"Pet canlandır ({dead.PetName ?? dead.Ref.Name})", dead.Slot)
                    .ConfigureAwait(false);
                if (outcome.Success)
                {
                    _petRevives++;
                    // The local state is set to 3 after a successful revive, so the next pass does
                    // not find the same slot in state 4 again before the world data updates.
                    _s.World.SetPetItemStateBySlot(dead.Slot, 3);
                    _summary($"Saldırı peti canlandırıldı ({_petRevives}{(cfg.ReviveMaxTimes > 0 ? $"/{cfg.ReviveMaxTimes}" : string.Empty)}).");
                }
                // Returns true even when the item use failed; the 10-second "pet-revive" key
                // spaces out retries.
                return true;
            }
            return false;
        }
        if (!cfg.AutoSummon)
            return false;

        var inTown = TownRunner.InTown(v.Pos) && !v.Pos.IsDungeon;
        if (cfg.SummonOnlyInTown && !inTown)
            return false;

        if (cfg.SummonOnlyInTrainingArea)
        {
            var area = Area();
            if (area is null || v.Pos.DistanceTo(area.Value.Position) > area.Value.Radius)
                return false;
        }

        // Items in state 2 or 4 are skipped; 4 is the state the revive path treats as dead.
        var stock = petStock
            .FirstOrDefault(i => i.PetState is not (2 or 4));
        if (stock is null || !Ready("pet-summon", 15000))
            return false;

        Mark("pet-summon");
        await _s.Actions.SummonPetAsync(stock.Slot, ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Returns a reason for going back when a growth pet in the inventory is in state 4. When
    /// ReturnOnlyIfNoReviveItems is on, it does so only if no revival potion is held.
    /// </summary>
    private string? PetDeathReturnReason(View v)
    {
        var cfg = _cfg.Pet;
        if (!cfg.UseAttackPet || !cfg.ReturnWhenDies)
            return null;

        var hasGrowthPet = v.P.Inventory.Values.Any(i => i.Ref is { IsGrowthPet: true } && i.PetState == 4);
        if (!hasGrowthPet)
            return null;

        var hasRevivePotion = v.P.Inventory.Values.Any(i => i.Ref is { IsCosRevivalPotion: true });
        if (cfg.ReturnOnlyIfNoReviveItems && hasRevivePotion)
            return null;

        return hasRevivePotion ? "saldırı peti öldü" : "saldırı peti öldü, canlandırma eşyası yok";
    }

    /// <summary>
    /// Handles at most one pet per call, using the first cure potion in the inventory. It returns
    /// false as soon as a pet needs curing and no cure item exists, so later pets are not checked
    /// in that pass.
    /// </summary>
    private async Task<bool> CurePetsAsync(View v, CancellationToken ct)
    {
        foreach (var pet in _s.World.Pets())
        {
            // Pets whose type has no mask are skipped, as are pets with no bad-effect bit inside
            // their mask.
            if (PetCureMask(pet) is not { } mask || (pet.BadEffects & mask) == 0)
                continue;
            if (!Ready($"cure-{pet.UniqueId}", 3000))
                continue;
            var cure = v.P.Inventory.Values.FirstOrDefault(i => i.Slot >= GameWorld.InventoryFirstSlot && IsCosCurePotion(i.Ref));
            if (cure is null)
                return false;
            Mark($"cure-{pet.UniqueId}");
            await UseForAsync(cure, pet.UniqueId,
                $"Pet kötü durum ({pet.Name}: {BadEffectNames.Describe(pet.BadEffects)})", ct).ConfigureAwait(false);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Matches only the exact four-part type code on RefItem.
    /// </summary>
    internal static bool IsCosCurePotion(RefItem? r)
        => r is { T1: 3, T2: 3, T3: 2, T4: 7 };

    /// <summary>Canlı bir petin tipine göre temizlenebilecek kötü-durum bitleri.
    /// Ölü pet temizlenemez.</summary>
    internal static uint? PetCureMask(CosData pet) => pet.Dead
        ? null
        : pet.T4 switch
        {
            1 or 2 or 3 => 0x013EAFFFu,
            9 => 0x3Fu,
            _ => null,
        };

    /// <summary>
    /// For each pet that PetHpPotionRule flags, uses the matching potion in the lowest slot. Each
    /// pet has its own one-second key, so one pet's cooldown does not block another.
    /// </summary>
    private async Task<bool> PetHpPotionAsync(View v, CancellationToken ct)
    {
        foreach (var pet in _s.World.Pets())
        {
            if (PetHpPotionRule(_cfg.Potions, pet) is not var (cls, kind))
                continue;
            var pot = v.P.Inventory.Values.Where(i => i.Slot >= GameWorld.InventoryFirstSlot && i.Ref is { } r && cls(r))
                .OrderBy(i => i.Slot).FirstOrDefault();
            if (pot is null || !Ready($"cos-{pet.UniqueId}", 1000))
                continue;
            Mark($"cos-{pet.UniqueId}");
            // The label's percentage uses integer division and so rounds down.
            await UseForAsync(pot, pet.UniqueId, $"{kind} HP ({pet.Name}, %{100 * pet.Hp / pet.MaxHp})", ct).ConfigureAwait(false);
            return true;
        }
        return false;
    }

    /// <summary>Petin tipine göre HP ilacı kuralı.</summary>
    internal static (Func<RefItem, bool> Class, string Kind)? PetHpPotionRule(PotionSettings c, CosData pet)
    {
        // Rejecting MaxHp <= 0 also keeps the percentage division below from dividing by zero.
        if (pet.Dead || pet.Hp <= 0 || pet.MaxHp <= 0 || (pet.BadEffects & BadEffectNames.Zombie) != 0)
            return null;
        var (enabled, percent, kind) = pet.T4 switch
        {
            1 => (c.TransportHp, c.TransportHpPercent, "Binek"),
            2 => (c.TransportHp, c.TransportHpPercent, "Kervan"),
            3 => (c.PetHp, c.PetHpPercent, "Saldırı peti"),
            9 => (c.PetHp, c.PetHpPercent, "Fellow"),
            _ => (false, 0, string.Empty),
        };
        // Example: Hp 300 of MaxHp 1000 is 30%; with a threshold of 50 the rule is returned, but
        // at 50% or more it is not.
        if (!enabled || 100.0 * pet.Hp / pet.MaxHp >= percent)
            return null;
        // Fellow'un kendi HP ilaçları var; diğer petler COS HP ilacı kullanır.
        return pet.T4 == 9
            ? (r => r.IsFellowHpPotion, kind)
            : (r => r.IsCosHpPotion, kind);
    }

    /// <summary>
    /// Uses the same "hgp-" key as AttackPetAsync, so both feeding paths share one cooldown per
    /// pet, with a threshold passed in by the caller.
    /// </summary>
    private async Task<bool> FeedHgpAsync(View v, int percent, string kind, CancellationToken ct)
    {
        var attack = _s.World.Pets().FirstOrDefault(p => p.T4 == 3 && !p.Dead);
        if (attack?.Hgp is not { } h || 100.0 * h / CosData.MaxHgp >= percent || !Ready($"hgp-{attack.UniqueId}", HgpFeedIntervalMs))
            return false;
        var pot = v.P.Inventory.Values.FirstOrDefault(i => i.Ref is { IsHgpPotion: true });
        if (pot is null)
            return false;
        Mark($"hgp-{attack.UniqueId}");
        await UseForAsync(pot, attack.UniqueId, $"{kind} ({attack.Name}, %{100 * h / CosData.MaxHgp})", ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Does nothing while a live T4 4 pet is present. The wait between summon attempts,
    /// _pickPetSummonWaitMs, adapts to how the last attempt went.
    /// </summary>
    private async Task<bool> PickPetSummonAsync(View v, CancellationToken ct)
    {
        if (_s.World.Pets().Any(p => p.T4 == 4 && !p.Dead))
            return false;

        var blocked = PickPetSummonBlocked(v);
        if (blocked is not null)
        {
            // Bekleme senaryosu: her turda değil, dakikada bir not.
            if (Ready("pickpet-summon-note", 60000))
            {
                Mark("pickpet-summon-note");
                _log(LogLevel.Info, "Toplama peti çağrılmadı — " + blocked + ".");
            }
            return false;
        }

        var stock = v.P.Inventory.Values
            .Where(i => i.Slot >= GameWorld.InventoryFirstSlot && i.Ref is { IsGrabPet: true }
                        && i.PetState is not (2 or 4))
            .OrderBy(i => i.Slot)
            .FirstOrDefault();
        if (stock is null || !Ready("pickpet-summon", _pickPetSummonWaitMs))
            return false;

        Mark("pickpet-summon");
        var outcome = await _s.Actions.SummonPetAsync(stock.Slot, ct).ConfigureAwait(false);
        // Başarı: tazele, bekleme düşük. Ret: aralığı ikiye katla üst sınıra kadar.
        _pickPetSummonWaitMs = outcome.Success ? 15000 : Math.Min(PickPetSummonMaxWaitMs, _pickPetSummonWaitMs * 2);
        var petName = string.IsNullOrEmpty(stock.PetName) ? stock.Ref.Name : stock.PetName;
        _log(outcome.Success ? LogLevel.Info : LogLevel.Warning,
            $"Toplama peti çağır ({petName}, yer {stock.Slot}): {outcome.Message}{(outcome.Success ? string.Empty : $" — sonraki deneme {_pickPetSummonWaitMs / 1000} sn sonra")}");
        return true;
    }

    /// <summary>Toplama petinin o an çağrılamamasının sebebi; çağrılabilirse null.</summary>
    private string? PickPetSummonBlocked(View v)
    {
        var setup = PickCfg;
        var inTown = TownRunner.InTown(v.Pos) && !v.Pos.IsDungeon;
        if (inTown && !v.Pos.IsDungeon && !setup.UseInTown)
            return "şehirdeyken çağrılmaz ('şehirde de kullan' kapalı)";
        if (setup.SummonOnlyInTrainingArea)
        {
            var area = Area();
            if (area is null || v.Pos.DistanceTo(area.Value.Position) > area.Value.Radius)
                return "kasılma alanı dışında ('yalnız kasılma alanında çağır' açık)";
        }
        return null;
    }

    /// <summary>
    /// Replacing the sender also controls availability, since PetPickupGate is told whether a
    /// sender is set.
    /// </summary>
    internal void UsePetPickupSenderForTests(Func<uint, uint, CancellationToken, Task<ActionOutcome>> sender)
        => _petPickSender = sender;

    /// <summary>Pet şu an toplamaya hazır mı?</summary>
    private bool PetPickupAvailable(View v, out string reason)
    {
        // A null gate means pickup is possible; otherwise the gate supplies the reason.
        var state = PickPetState(v);
        var gate = PetPickupGate(PickCfg, state, _petPickSender is not null, 0, "", false);
        reason = gate?.Reason ?? "pet ile toplama hazır";
        return gate is null;
    }

    private bool PetPickupAvailable(View v) => PetPickupAvailable(v, out _);

    /// <summary>
    /// Returns true only when the pet cannot pick up, CharacterFallback is on, and the pet is not
    /// simply live and full with a WhenFull setting other than Character.
    /// </summary>
    private bool CharacterPicksForPet(View v, out string reason)
    {
        var setup = PickCfg;
        if (PetPickupAvailable(v, out var why))
        {
            reason = "pet toplayabilir";
            return false;
        }
        if (!setup.CharacterFallback)
        {
            reason = $"pet toplayamıyor ({why}); 'pet yokken karakterle topla' kapalı";
            return false;
        }
        var state = PickPetState(v);
        if (state is { Pet: { Dead: false }, Full: true } && setup.WhenFull != PickPetFullAction.Character)
        {
            reason = $"pet çantası dolu; 'dolunca' davranışı {PickPetFullText(setup.WhenFull)}";
            return false;
        }
        reason = $"pet toplayamıyor ({why}); karakter topluyor";
        return true;
    }

    /// <summary>Yerdeki eşya için toplama petine topla komutu gönderir.</summary>
    internal async Task<PetPickupOutcome> PetPickupAsync(EntityData drop, CancellationToken ct)
    {
        // Without a snapshot it reports NoPickPet. Stale targets are pruned before DecidePetPickup
        // sees the previous target for this drop. Any non-null decision is returned as it is.
        var v = Snapshot();
        var name = _s.World.Refs.Item(drop.RefId)?.Name ?? drop.Name;
        if (v is null)
            return new(PetPickupResult.NoPickPet, "karakter verisi yok", drop.UniqueId, name, null);
        var now = Environment.TickCount64;
        PrunePetPickTargets(v, now);
        var state = PickPetState(v);
        var setup = PickCfg;
        var decision = DecidePetPickup(setup, state, drop,
            _s.World.Refs.Item(drop.RefId)?.IsGold == true, v.P.Jid, v.Pos,
            _petPickTargets.TryGetValue(drop.UniqueId, out var previous) ? previous : null, now,
            _petPickSender is not null, name);
        if (decision is not null)
            return decision;

        // The code relies on a null decision meaning a pick pet and a sender both exist.
        var pet = state.Pet!;
        // The target is recorded before sending, so a later call for the same drop sees this
        // attempt even if the send fails.
        _petPickTargets[drop.UniqueId] = (pet.UniqueId, now);
        var outcome = await _petPickSender!(pet.UniqueId, drop.UniqueId, ct).ConfigureAwait(false);
        return outcome.Success
            ? new(PetPickupResult.Sent, outcome.Message, drop.UniqueId, name, pet.UniqueId)
            : new(PetPickupResult.Failed, outcome.Message, drop.UniqueId, name, pet.UniqueId);
    }

    private PickPetStatus PickPetState(View v)
    {
        // OrderBy(Dead) puts a live pick pet ahead of a dead one.
        var pet = _s.World.Pets()
            .Where(p => p.T4 == 4)
            .OrderBy(p => p.Dead)
            .FirstOrDefault();
        var inTown = TownRunner.InTown(v.Pos) && !v.Pos.IsDungeon;
        var capacity = pet is null
            ? (null, null)
            : _s.World.PetInventorySpace(pet.UniqueId);
        // Full is true only when Free is exactly 0; with no pet, Free is null and Full is false.
        return new(pet, inTown, capacity.Free == 0, capacity.Free, capacity.Capacity);
    }
}
