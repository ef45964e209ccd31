/*
 * Chooses and carries out ground-item pickups and holds the monster-preference helpers that
 * targeting and pickup share. PickupAsync gathers live items in the hunting area and in reach,
 * then judges each one with PickupFilter.Evaluate against a bag snapshot and logs each new
 * rejection once. It then works through the ordered wanted drops: it tries the pet first, then a
 * detour walk when an obstacle is in the way, then a character pickup, and it stops at the first
 * drop it acts on. Several pieces of state carry over between calls: _ignoreUntil holds a drop
 * back for 15 s, _pickupNoted and _pickupRouteNoted keep the logs to one line per drop, and
 * _dropWalk holds a detour walk that runs across ticks. The static pet checks return null to mean
 * the pet may be sent, or an outcome that explains the refusal. Avoid-ruled monsters found by
 * AvoidMonsters keep pickup away from nearby drops.
 */
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;
using Alrorex.Engine.Bot.Navigation;
using Alrorex.Engine.Game;
using Alrorex.GameData;

namespace Alrorex.Engine.Bot;

public sealed partial class BotEngine
{
    /// <summary>The enemy the engine currently locks onto (for the UI "Target" row).</summary>
    public uint? CurrentTarget => _target;

    /// <summary>Transfer the manual lock into a new engine.</summary>
    public void InheritTarget(uint? uid)
    {
        // A null uid leaves whatever target the engine already holds untouched.
        if (uid is not uint target) return;
        _target = target;
        // Restarts the lock's age so it is measured from the moment of inheritance.
        _targetSinceTick = Environment.TickCount64;
    }

    /// <summary>Checks every pet pickup precondition that does not depend on the drop itself;
    /// null = the pet may be sent.</summary>
    internal static PetPickupOutcome? PetPickupGate(PickPetSettings c, PickPetStatus s,
        bool senderAvailable, uint itemUid = 0u, string itemName = "", bool isGold = false)
    {
        // Local factory that stamps every refusal with the item uid, the item name and the pet
        // uid, which is null when no pet is summoned.
        PetPickupOutcome No(PetPickupResult r, string why)
            => new(r, why, itemUid, itemName, s.Pet?.UniqueId);

        // Checks run in a fixed order and the first failure wins, so a disabled setting is
        // reported before a missing or dead pet.
        if (!c.UsePickPet)
            return No(PetPickupResult.Disabled, "Pet › Toplama 'Toplama petini kullan' kapalı");
        if (s.Pet == null)
            return No(PetPickupResult.NoPickPet, "çağrılmış toplama peti yok");
        if (s.Pet.Dead)
            return No(PetPickupResult.PetDead, "toplama peti ölü (" + s.Pet.Name + ")");
        if (s.InTown && !c.UseInTown)
            return No(PetPickupResult.NotHere, "şehirde ('şehirde de kullan' kapalı)");
        // A gold drop is not refused when the pet bag is full; only non-gold drops are.
        if (s.Full && !isGold)
            return No(PetPickupResult.PetFull,
                $"pet çantası dolu ({s.Capacity} yer); dolunca: {PickPetFullText(c.WhenFull)}");
        // Sender availability is tested last, so setting and pet problems are reported ahead of
        // it.
        if (!senderAvailable)
            return No(PetPickupResult.Unsupported,
                "desteklenmiyor — kanıt yok: ALROREX'da pet ile toplama isteğinin örneği yok (23 oyun kaydında 0x70C5/0xB0C5/0x705C ve toplama peti verisi 0x30C8 tür 4 hiç görülmedi); OasisBot Cos.PickupAsync 0x70C5 [pet UID][8][eşya UID] gönderir ama aynı kaynak istemcinin pet toplamasını 0x705C [UID][8] olarak yakalar (CosActionRequestHook) — opcode çelişkili, istek kurulmadı.");
        return null;
    }

    /// <summary>Full pet pickup decision for one drop; null = the pet may be sent for it.</summary>
    internal static PetPickupOutcome? DecidePetPickup(PickPetSettings c, PickPetStatus s, EntityData drop,
        bool isGold, uint playerJid, GamePosition playerPos, (uint, long)? alreadyTargeted, long nowTick,
        bool senderAvailable, string itemName)
    {
        PetPickupOutcome No(PetPickupResult r, string why)
            => new(r, why, drop.UniqueId, itemName, s.Pet?.UniqueId);

        if (!c.UsePickPet)
            return No(PetPickupResult.Disabled, "Pet › Toplama 'Toplama petini kullan' kapalı");
        if (drop.Kind != EntityKind.Item)
            return No(PetPickupResult.NotAnItem, "yer eşyası değil");
        // Passes true for the sender here so the gate does not report Unsupported before the
        // ownership, range and re-send checks; the real flag is tested at the end.
        var gate = PetPickupGate(c, s, true, drop.UniqueId, itemName, isGold);
        if (gate is not null) return gate;

        // A drop with no owner passes; only a known owner that differs from the player is refused.
        if (drop.OwnerJid is uint owner && owner != playerJid)
            return No(PetPickupResult.NotMine, $"başka oyuncunun eşyası (sahip 0x{owner:X8})");
        // Measured from the drop's source position, not from a time estimate.
        var distance = drop.Motion.Source.DistanceTo(playerPos);
        if (distance > c.Range)
            return No(PetPickupResult.OutOfRange, $"pet menzili dışında ({distance:0} > {c.Range} birim)");
        // Refuses a drop the pet was sent to less than 10 s ago: sent at 100000 and now 104500
        // gives 4.5 s and a refusal, while at 110000 the gap equals 10000, is not below it, and
        // passes.
        if (alreadyTargeted is (uint pet, long sentAt) && nowTick - sentAt < 10_000L)
            return No(PetPickupResult.AlreadyTargeted,
                $"pet {pet} bu eşyaya {(nowTick - sentAt) / 1000d:0.0} sn önce gönderildi");
        if (!senderAvailable)
            return No(PetPickupResult.Unsupported,
                "desteklenmiyor — kanıt yok: ALROREX'da pet ile toplama isteğinin örneği yok (23 oyun kaydında 0x70C5/0xB0C5/0x705C ve toplama peti verisi 0x30C8 tür 4 hiç görülmedi); OasisBot Cos.PickupAsync 0x70C5 [pet UID][8][eşya UID] gönderir ama aynı kaynak istemcinin pet toplamasını 0x705C [UID][8] olarak yakalar (CosActionRequestHook) — opcode çelişkili, istek kurulmadı.");
        return null;
    }

    /// <summary>
    /// Drops tracked pet targets whose item is no longer visible or whose send tick is 10 s old or
    /// more, the same window DecidePetPickup uses.
    /// </summary>
    private void PrunePetPickTargets(View v, long now)
    {
        if (_petPickTargets.Count == 0) return;
        var visible = v.Entities.Where(e => e.Kind == EntityKind.Item)
            .Select(e => e.UniqueId)
            .ToHashSet();
        // The keys are copied into a list first so the dictionary is not changed while it is being
        // enumerated.
        foreach (var uid in _petPickTargets.Where(kv => !visible.Contains(kv.Key) ||
                                                            now - kv.Value.Item2 >= 10_000L)
                                          .Select(kv => kv.Key).ToList())
            _petPickTargets.Remove(uid);
    }

    /// <summary>
    /// Any value not listed falls back to the enum's name.
    /// </summary>
    internal static string PickPetFullText(PickPetFullAction a) => a switch
    {
        PickPetFullAction.Character => "karakter toplasın",
        PickPetFullAction.Stop => "pet ile toplama dursun",
        PickPetFullAction.ReturnToTown => "şehre dön",
        _ => a.ToString(),
    };

    /// <summary>Petin çantası doluyken seçilmiş davranış "Şehre dön"se yürüyeceğimiz
    /// sebep — aksi halde null.</summary>
    private string? PickPetFullReturnReason(View v)
    {
        var c = PickCfg;
        // Gives null unless pet pickup is on and its full-bag action is returning to town.
        if (!c.UsePickPet || c.WhenFull != PickPetFullAction.ReturnToTown) return null;
        var ps = PickPetState(v);
        // A missing status, a missing pet or a dead pet all give null.
        return ps?.Pet is { Dead: false } && ps.Full
            ? $"toplama peti çantası dolu ({ps.Capacity} yer)" : null;
    }

    private async Task<bool> PickupAsync(View v, CancellationToken ct)
    {
        var c = _cfg.Pickup;
        // Area() supplies the centre as Item1 and the radius as Item3; when it is null the player
        // position and FreeRadius are used instead.
        var area = Area();
        // Without an area, the search is centred on the player with a radius of FreeRadius.
        var center = area?.Item1 ?? v.Pos;
        var radius = area?.Item3 ?? FreeRadius;
        var now = Environment.TickCount64;
        var refs = _s.World.Refs;
        // An item must lie inside the area radius and also within the larger of the search range
        // and the pet range from the player, both measured at its current estimated position.
        var items = v.Entities
            .Where(e => e.Kind == EntityKind.Item && !e.State.Dead)
            .Where(e => e.Motion.CurrentEstimate(now).DistanceTo(center) <= radius
                     && e.Motion.CurrentEstimate(now).DistanceTo(v.Pos) <= Math.Max(c.SearchRange, PickCfg.Range))
            .ToList();
        if (items.Count == 0) return false;

        var bag = BagOf(v.P, refs);
        // Each item is judged once per call against the same bag snapshot, and the verdicts are
        // reused for logging and ordering.
        var judged = items.Select(e => (Item: e,
            Verdict: global::Alrorex.GameData.PickupFilter.Evaluate(c, refs.Item, bag, v.P.Jid, GroundOf(e, v.Pos)))).ToList();

        // When a tracking set grows past 5000 it is cleared outright, so drops seen before the
        // clear can be reported again.
        const int MaxTracked = 5_000;
        if (_pickupNoted.Count > MaxTracked) _pickupNoted.Clear();
        if (_pickupRouteNoted.Count > MaxTracked) _pickupRouteNoted.Clear();

        // NEW rejections are reported ONCE per drop; a drop that is wanted is not reported here.
        foreach (var an in judged.Where(
            an => !an.Verdict.Wanted && an.Verdict.Ownership != PickupOwnership.Mine
                  && _pickupNoted.Add(an.Item.UniqueId)))
        {
            // Add in the filter both tests and records the uid, so a repeat sighting is not logged
            // again; unwanted drops classed as the player's own are not logged here.
            var d = an.Verdict;
            _log(LogLevel.Info, NoteText(d));
        }

        var avoiders = AvoidMonsters(v, now);
        var byUid = judged.ToDictionary(x => x.Item.UniqueId, x => x.Item);
        // A detour walk whose target is no longer among the judged items is dropped.
        if (_dropWalk?.Target is { } walked && !byUid.ContainsKey(walked)) _dropWalk = null;
        // Keeps wanted drops whose ignore time has passed and that are not near an avoid monster,
        // and only the walk target while a walk is running; PickupFilter.Order sets the sequence.
        var wanted = global::Alrorex.GameData.PickupFilter.Order(judged
            .Select(x => x.Verdict)
            .Where(d => d.Wanted)
            .Where(d => !_ignoreUntil.TryGetValue(d.Item.UniqueId, out var until) || now >= until)
            .Where(d => !NearAvoid(avoiders, byUid[d.Item.UniqueId].Motion.CurrentEstimate(now)))
            .Where(d => _dropWalk is null || d.Item.UniqueId == _dropWalk.Target));

        // The first drop acted on returns true; continue moves on to the next candidate.
        foreach (var d in wanted)
        {
            var item = byUid[d.Item.UniqueId];
            if (d.WantsPet && PetPickupAvailable(v, out _))
            {
                var pet = await PetPickupAsync(item, ct).ConfigureAwait(false);
                if (pet.Sent)
                {
                    // After a successful pet send the drop is held back for 15 s.
                    _ignoreUntil[item.UniqueId] = now + 15_000L;
                    return true;
                }
                // A drop the pet is already heading for is skipped quietly; any other pet failure
                // is noted once and falls through to a character pickup.
                if (pet.Result == PetPickupResult.AlreadyTargeted) continue;
                NoteRoute(d, "pet toplamadı (" + pet.Reason + ")");
            }

            string? why = null;
            // A pet-only drop goes to the character only when CharacterPicksForPet allows it, and
            // that call fills why with its reason.
            if (!d.CharacterAllowed && !(d.WantsPet && CharacterPicksForPet(v, out why)))
            { NoteRoute(d, "yalnız pet ile toplanacak; " + (why ?? "pet toplayamıyor")); continue; }
            var block = d.CharacterBlock;
            if (block != null)
            {
                NoteRoute(d, block);
                continue;
            }

            // A detour walk is used only when collision detection and drop navigation are both on,
            // and either a walk is already running or an obstacle lies between the player and the
            // drop.
            if (_cfg.Movement is { CollisionDetection: true, NavigateDrops: true } &&
                (_dropWalk is not null ||
                 Navigator.BehindObstacle(_s, v.Pos, item.Motion.Source)))
            {
                var uid = item.UniqueId;
                // Layer reads the world again on every step and returns null once the item is
                // gone, dead or no longer an item, so the walk notices when its target vanishes.
                NavTarget? Layer() => _s.World.Read((_, entities) =>
                    entities.TryGetValue(uid, out var g) && g.Kind == EntityKind.Item && !g.State.Dead
                        ? Navigator.Dropped(uid, g.Motion.CurrentEstimate(Environment.TickCount64))
                        : (NavTarget?)null);
                // The ??= keeps an existing plan across ticks, so a plan keeps the avoider list
                // and Layer it was built with.
                _dropWalk ??= WalkPlan.Follow(Layer,
                    "Toplama: " + d.Name + " (engel arkası)",
                    WalkOptions.From(_cfg.Movement) with {
                        ArriveDistance = 2d,
                        Avoid = (x, y) => avoiders.Any(a =>
                            Math.Sqrt((a.Pos.X - x) * (a.Pos.X - x) + (a.Pos.Y - y) * (a.Pos.Y - y)) <= AvoidDistance),
                        Gate = Navigator.TestGate(_test),
                        Log = line => _log(LogLevel.Info, line),
                    });
                // One walk step is taken per call; a step that is not final returns true so the
                // next tick continues the walk.
                var leg = await Navigator.StepAsync(_dropWalk, _s, ct).ConfigureAwait(false);
                if (!leg.IsFinal) return true;
                _dropWalk = null;
                // A walk that ended without arriving holds the drop back for 15 s and clears the
                // plan.
                if (leg.Kind != WalkStepKind.Arrived)
                {
                    _ignoreUntil[item.UniqueId] = now + 15_000L;
                    _log(LogLevel.Info, "Toplama: " + d.Name + " engel arkasında, yürünemedi — "
                        + leg.Reason);
                    return true;
                }
            }

            // The hold is set before sending; CharacterPickupAsync removes it when the drop has
            // vanished.
            _ignoreUntil[item.UniqueId] = now + 15_000L;
            await CharacterPickupAsync(item, d.Name, ct).ConfigureAwait(false);
            return true;
        }
        return false;
    }

    private async Task CharacterPickupAsync(
        EntityData item, string name, CancellationToken ct)
    {
        var uid = item.UniqueId;
        // One read closes the candidate-to-send window. A pickup notification
        // that raced this send is no longer ambiguous with a failed attempt.
        if (!_s.World.Read((_, entities) => entities.TryGetValue(uid, out var g) &&
            g.Kind == EntityKind.Item && !g.State.Dead))
        {
            _log(LogLevel.Info, $"Toplama: {name} [{uid}] gönderimden önce yerden kayboldu; istek gönderilmedi, hedef bırakıldı.");
            _ignoreUntil.Remove(uid);
            return;
        }

        // Holds the tick of the first Despawned event for this uid. CompareExchange keeps only
        // the first one, and 0 means none has been seen.
        long vanished = 0;
        // The linked source lets a despawn cut the pickup wait short, while the caller's token
        // still cancels it as before.
        using var watch = CancellationTokenSource.CreateLinkedTokenSource(ct);
        void OnWorld(WorldEvent ev)
        {
            if (ev.Kind != WorldEventKind.Despawned || ev.UniqueId != uid) return;
            // CompareExchange writes the tick only while vanished is still 0, so a later despawn
            // does not overwrite the first.
            Interlocked.CompareExchange(ref vanished, Environment.TickCount64, 0);
            // A despawn raised after the pickup has ended finds the source disposed and does nothing.
            try { watch.Cancel(); } catch (ObjectDisposedException) { }
        }
        // The handler is attached before the request so a despawn during the send is caught, and
        // it is always detached in finally.
        _s.World.Event += OnWorld;
        try
        {
            var outcome = await _s.Actions.PickupAsync(uid, watch.Token).ConfigureAwait(false);
            // A failed pickup after the item despawned counts as gone rather than as a failure, so
            // the 15 s hold is lifted.
            if (!outcome.Success && Interlocked.Read(ref vanished) != 0)
            {
                _log(LogLevel.Info, $"Toplama: {name} [{uid}] yerden kayboldu ({outcome.Message}); hedef bırakıldı.");
                _ignoreUntil.Remove(uid);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested &&
            Interlocked.Read(ref vanished) != 0)
        {
            // Reached only when the caller did not cancel and a despawn was seen; any other
            // cancellation propagates to the caller.
            _log(LogLevel.Info,
                $"Toplama: {name} [{uid}] yerden kayboldu (başka biri aldı ya da süresi doldu); {PickupVanishGraceMs} ms içinde envantere gelmedi — bekleme kesildi, hedef bırakıldı.");
            _ignoreUntil.Remove(uid);
        }
        finally { _s.World.Event -= OnWorld; }
    }

    /// <summary>
    /// The distance is taken from the drop's source position to the given point.
    /// </summary>
    internal static global::Alrorex.GameData.PickupGroundItem GroundOf(EntityData e, GamePosition from)
        => new(e.UniqueId, e.RefId, e.OwnerJid, e.Rarity, e.Motion.Source.DistanceTo(from));

    /// <summary>
    /// Live bag snapshot for the pickup chain: capacity and the observed inventory, with item
    /// ids resolved through refs.
    /// </summary>
    internal static global::Alrorex.GameData.PickupBag BagOf(
        PlayerData p, global::Alrorex.GameData.RefData refs)
        => global::Alrorex.GameData.PickupBag.From(p.InventoryCapacity,
            p.Inventory.Values.Select(i => (i.Slot, i.ItemId, i.Amount)), refs.Item);

    internal static string NoteText(global::Alrorex.GameData.PickupVerdict d)
    {
        var need = $"Toplama: yerde {d.Name} ({d.Item.Distance:0} birim)";
        var own = d.Ownership == PickupOwnership.Mine
            ? "" : " [" + d.OwnershipText + "]";
        // The ownership note is left out when the skip reason already mentions ownership
        // ("sahiplik"), so it is not repeated.
        if (!d.Wanted) return $"{need} alınmadı — {d.Skip}.{(d.Skip.Contains("sahiplik", StringComparison.Ordinal)
            ? "" : own)}";
        // The pickup method reads as pet only, pet with character fallback, or character.
        var way = d.WantsPet ? d.CharacterAllowed ? "pet tercihli, yoksa karakter" : "pet ile"
            : "karakterle";
        // Gold shows the gold label instead of the rule's source, and the priority appears only
        // when it is above 0.
        return $"{need} — alınacak ({way}; {(d.IsGold ? "altın" : d.Rule.SourceText)}"
            + $"{(d.Priority > 0 ? $", öncelik {d.Priority}" : "")}).{own}";
    }

    private void NoteRoute(global::Alrorex.GameData.PickupVerdict d, string why)
    {
        // The route note is logged only the first time a drop gets one, and stays silent until
        // _pickupRouteNoted is cleared.
        if (_pickupRouteNoted.Add(d.Item.UniqueId))
            _log(LogLevel.Info,
                $"Toplama: yerde {d.Name} ({d.Item.Distance:0} birim) şimdilik alınmıyor — {why}.");
    }

    /// <summary>
    /// With onlyMine off, every drop passes. With it on, only drops classified as Unverified (another owner) are
    /// rejected.
    /// </summary>
    internal static bool IsMine(EntityData e, bool onlyMine, uint playerJid)
        => !onlyMine || PickupFilter.Classify(e.OwnerJid, playerJid) != PickupOwnership.Unverified;

    /// <summary>First matching monster preference rule for an enemy: its colour, the rule's
    /// index and the rule itself; null = no rule.</summary>
    private (MonsterPreference Preference, int Index, MonsterPreferenceRule Rule)? PreferenceOf(EntityData e)
    {
        // Find yields the matching rule together with its index, or nothing when no rule matches.
        if (_cfg.MonsterPreferences.Find(e.RefId, e.Rarity) is not { } hit) return null;
        return (hit.Item1.Preference, hit.Item2, hit.Item1);
    }

    /// <summary>
    /// An enemy is blocked when its rule says Ignore or Avoid, or when QuestBlocked refuses it.
    /// </summary>
    private bool BlockedByPreference(EntityData e)
        => PreferenceOf(e)?.Preference is MonsterPreference.Ignore or MonsterPreference.Avoid
           || QuestBlocked(e);

    /// <summary>
    /// Gives false when the monster has no character reference.
    /// </summary>
    private bool IsQuestMonster(EntityData e)
        => e.Kind == EntityKind.Monster && _s.World.Refs.Char(e.RefId) is { } r
           && MonsterPreferenceSettings.IsQuestMonster(r.T4, r.Code);

    /// <summary>Quest monsters are skipped unless allowed, unless they attacked us in the last
    /// ten seconds or an id rule marks them Prefer.</summary>
    private bool QuestBlocked(EntityData e)
    {
        // Quest monsters are allowed outright when the setting is on, and the rest of the method
        // applies only to quest monsters.
        if (_cfg.MonsterPreferences.AttackQuestMonsters || !IsQuestMonster(e)) return false;
        // An attack on the player within the last 10 s lifts the block so the bot can defend
        // itself.
        if (e.LastAttackedMeUtc is DateTime hit && DateTime.UtcNow - hit < TimeSpan.FromSeconds(10))
            return false;
        // Only a Prefer rule of the Monster (id) kind lifts the block; a Prefer rule of another
        // kind does not.
        if (PreferenceOf(e) is { Preference: MonsterPreference.Prefer, Rule: { Kind: MonsterRuleKind.Monster } })
            return false;
        // Reports the skip through Decide under a per-uid key, together with the reason, the rule
        // text and how the block can be lifted.
        Decide($"quest-{e.UniqueId}", 60000, e, "görev canavarı hedef seçilmedi",
            "izin kapalı: Canavar Tercihleri › Görev canavarlarına saldır", QuestRuleText(e),
            "size saldırırsa kendini savunma için hedef olur; kimlik kuralı Tercih Et ise seçilir");
        return true;
    }

    private string QuestRuleText(EntityData e)
        => $"görev canavarı (Media.pk2 tür 1/2/1/4: kimlik {e.RefId} {_s.World.Refs.Char(e.RefId)?.Code}); izin kapalı";

    /// <summary>Rule index of a Prefer monster (lower ranks first); int.MaxValue otherwise.</summary>
    private int PreferenceRank(EntityData e)
        => PreferenceOf(e) is { Preference: MonsterPreference.Prefer } p ? p.Index : int.MaxValue;

    private static string RuleText(MonsterPreferenceRule r, int index)
    {
        // Shows the index 1-based, so rule 0 is printed as #1.
        if (r.Kind != MonsterRuleKind.Monster)
            return $"kural #{index + 1}: tür {r.Name} → {MonsterPreferenceText.Label(r.Preference)}";
        return $"kural #{index + 1}: kimlik {r.MonsterId} ({r.Name}) → {MonsterPreferenceText.Label(r.Preference)}";
    }

    private string RuleTextOf(EntityData e)
    {
        // The matching rule's text comes first, then the quest block text, and "no rule" only when
        // neither applies.
        if (PreferenceOf(e) is { } p) return RuleText(p.Rule, p.Index);
        if (_cfg.MonsterPreferences.AttackQuestMonsters || !IsQuestMonster(e)) return "kural yok (normal)";
        return QuestRuleText(e);
    }

    /// <summary>
    /// The configured avoid distance, clamped to 10–100.
    /// </summary>
    private int AvoidDistance => Math.Clamp(_cfg.MonsterPreferences.AvoidDistance, 10, 100);

    /// <summary>Live monsters ruled Avoid, with their current estimated positions.</summary>
    private List<(EntityData Monster, GamePosition Pos)> AvoidMonsters(View v, long now)
    {
        // With no Avoid rules configured, an empty list is returned and no preference lookups are
        // made.
        if (!_cfg.MonsterPreferences.AnyAvoid) return new List<(EntityData Monster, GamePosition Pos)>();
        // A monster counts when it is alive and its HP is either unknown or above 0.
        return v.Entities
            .Where(e => e.Kind == EntityKind.Monster && e.State.Alive && (e.Hp is not int hp || hp > 0)
                        && PreferenceOf(e)?.Preference == MonsterPreference.Avoid)
            .Select(e => (Monster: e, Pos: e.Motion.CurrentEstimate(now)))
            .ToList();
    }

    /// <summary>
    /// exceptUid lets the caller leave one monster out of the check, and the default 0 is compared
    /// like any other uid.
    /// </summary>
    private bool NearAvoid(List<(EntityData Monster, GamePosition Pos)> avoiders, GamePosition p, uint exceptUid = 0u)
        => avoiders.Any(a => a.Monster.UniqueId != exceptUid && a.Pos.DistanceTo(p) <= AvoidDistance);
}
