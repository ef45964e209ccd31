/*
 * Drives the bot's walk jobs during training and adds buff and scroll helpers. TryStartRouteToArea
 * builds a route job through TryRouteJob and stores it in _job. Each tick StepJobAsync either
 * delegates to StepRouteAsync, which walks the route point by point, or plans a NavBridge leg
 * toward a point or training area. Route progress goes to RouteMemory after every point so a later
 * job can resume, and EndJob clears _job, logs, and may stop the bot or training. Walk and note
 * texts are shared with TrainingStatus under _trainingGate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alrorex.Engine.Bot.Navigation;
using Alrorex.Engine.Bot.Routes;
using Alrorex.Engine.Game;
using Alrorex.GameData;
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Bot;

public sealed partial class BotEngine
{
    /// <summary>
    /// Resolves the route by name, checks that it belongs to the current player, picks an area, and
    /// validates the route from the current position. On success it builds a WalkJob starting at
    /// the index the check returns, and why is null. It does not set _job; the caller decides that.
    /// </summary>
    private bool TryRouteJob(WalkRequest r, View v, out WalkJob? job, out string? why, bool stopWhenDone = false)
    {
        job = null;
        var tr = _cfg.Training;
        var route = tr.RouteNamed(r.Route);
        if (route is null)
        {
            why = $"'{r.Route}' adlı rota kayıtlı değil";
            return false;
        }
        if (!TrainingSettings.OwnedBy(route.Owner, PlayerName()))
        {
            why = $"rota '{route.Name}' {route.Owner} karakteri için kaydedildi; bu karakterle yürünmez (Kasılma › Bu karaktere uyarla)";
            return false;
        }

        // A negative AreaIndex means search by name: the first area whose trimmed route name
        // matches case-insensitively. If none matches, FindIndex gives -1, area stays null and the
        // job gets AreaIndex -1.
        var ai = r.AreaIndex >= 0
            ? r.AreaIndex
            : tr.Areas.FindIndex(a => string.Equals(a.Route.Trim(), route.Name.Trim(), StringComparison.OrdinalIgnoreCase));
        var area = ai >= 0 ? UsableArea(ai, out _) : null;

        var fromIndex = 0;
        // Without Resume, fromIndex stays 0 and the check starts at the first point. With Resume,
        // a missing saved record is a hard failure.
        if (r.Resume && !RouteMemory.TryGet(route.Name, PlayerName(), out fromIndex))
        {
            why = $"rota '{route.Name}' için kaldığı yer kaydı yok (bot durdurulup yeniden başlatıldıysa Worker belleği sıfırlanmış olabilir)";
            return false;
        }
        var check = TrainingRouteCheck.Check(route, area, new RouteCheckContext
        {
            // Kaldığı yeri denetle, en baştan değil: rota konum değiştirmiş olabilir
            // ve o noktada değil o çevrede bir yerde olmak Devam et'in amacı.
            Character = PlayerName() ?? string.Empty, X = v.Pos.X, Y = v.Pos.Y, Region = (int)v.Pos.Region,
            FromIndex = fromIndex,
        });
        if (!check.Ok)
        {
            why = $"rota '{route.Name}' denetimden geçmedi: {string.Join(" ", check.Errors)}";
            return false;
        }
        why = null;
        // The start comes from the check result, not from fromIndex, so the check may move it.
        // Purpose shows it 1-based: StartIndex 4 on a 12-point route reads "5/12".
        var run = new RouteRun(route, check.StartIndex);
        job = new WalkJob
        {
            Request = r,
            Purpose = $"'{route.Name}' rotası ({run.Index + 1}/{route.Points.Count}. noktadan{(r.Resume ? ", kaldığı yerden" : string.Empty)})",
            StopWhenDone = stopWhenDone,
            AreaIndex = area is null ? -1 : ai,
            Route = run,
        };
        // Warnings never block the job; they are only logged at Info level.
        foreach (var w in check.Warnings)
        {
            _log(Alrorex.Shared.LogLevel.Info, $"Rota '{route.Name}' uyarısı: {w}");
        }
        return true;
    }

    /// <summary>
    /// Starts a route walk to the active area. Checks run in a fixed order: the setting toggle, no
    /// live test, a usable area, an assigned route, a player snapshot, then route validation. Only
    /// a fully successful path assigns _job and returns an empty why.
    /// </summary>
    internal bool TryStartRouteToArea(string trigger, bool atStart, out string why)
    {
        var tr = _cfg.Training;
        // atStart selects which setting gates the call: RouteOnStartInTown when true,
        // RouteFromTown when false.
        if (atStart ? !tr.RouteOnStartInTown : !tr.RouteFromTown)
        {
            why = atStart
                ? "'bot şehirde başlarsa rotayla alana git' kapalı"
                : "'şehir turundan sonra rotayla alana git' kapalı";
            return false;
        }

        if (_test is not null)
        {
            why = $"canlı test '{_test.Record.ScenarioId}' açık: rota yürünmez";
            return false;
        }

        var active = ActiveAreaIndex;
        var area = UsableArea(active, out var areaWhy);
        if (area is null)
        {
            why = areaWhy ?? "etkin alan yok";
            return false;
        }
        var route = tr.RouteNamed(area.Route);
        if (route is null)
        {
            why = $"alan '{area.Name}' için rota atanmadı";
            return false;
        }
        var v = Snapshot();
        if (v is null)
        {
            why = "karakter verisi yok";
            return false;
        }

        var request = new WalkRequest
        {
            Kind = WalkKind.Route, Route = route.Name, AreaIndex = active,
            Origin = "Bot motoru › " + trigger,
        };
        if (!TryRouteJob(request, v, out var job, out var jobWhy))
        {
            why = jobWhy ?? "rota başlatılamadı";
            return false;
        }
        // Rota yoldaki bir aksilikte bitiyorsa av başlatılmaz: ilke 1 — yolda kalan
        // karakter av yapmaz.
        job!.StopOnFailure = true;
        // The new job becomes the one later ticks step through StepJobAsync.
        _job = job;
        why = string.Empty;
        _summary($"Kasılma: {trigger} → '{route.Name}' rotasıyla alan '{area.Name}'a yürünüyor ({job.Route!.Index + 1}/{route.Points.Count}. noktadan).");
        return true;
    }

    /// <summary>
    /// Savunma menzili içinde, son 10 sn içinde bize saldırmış canlı bir yaratık var mı.
    /// </summary>
    private static bool UnderAttack(View v)
    {
        // Two clocks are used: the 10-second attack window is measured in UTC wall time, while the
        // monster position is estimated at the current tick count. A monster counts only if it is
        // alive, attacked within that window, and its estimated position is within
        // SelfDefenseRange.
        var now = Environment.TickCount64;
        return v.Entities.Any(e =>
            e.Kind == EntityKind.Monster && e.State.Alive &&
            e.LastAttackedMeUtc is { } at && DateTime.UtcNow - at < TimeSpan.FromSeconds(10) &&
            e.Motion.CurrentEstimate(now).DistanceTo(v.Pos) <= SelfDefenseRange);
    }

    /// <summary>Yürüyüş işini bir adım ilerletir.</summary>
    /// <returns><c>false</c> yalnızca saldırana karşılık verilecekse; aksi hâlde <c>true</c>.</returns>
    private async Task<bool> StepJobAsync(WalkJob job, View v, CancellationToken ct)
    {
        // A live test opened mid-walk ends the job as failed. It returns true because this is not
        // a retaliation case.
        if (_test is not null)
        {
            EndJob(job, false, $"canlı test '{_test.Record.ScenarioId}' açıldı: yürüyüş kesildi");
            return true;
        }
        // Yoldayken de savun.
        if (!WalkOnly && _cfg.Training.DefendWhileWalking && _cfg.Attack.Enabled && UnderAttack(v))
        {
            SetWalkText(job.Purpose + " — saldırana karşılık veriliyor");
            return false;
        }

        // Rota modunda iş bir nokta listesi; alana son yaklaşma `FinalApproach` ile
        // aynı işin içinde sürer.
        if (job.Route is { } run && !job.FinalApproach)
        {
            return await StepRouteAsync(job, run, v, ct).ConfigureAwait(false);
        }

        TrainingArea? area = null;
        // The area is re-validated every tick; if it has become unusable, the job ends as failed.
        if (job.AreaIndex >= 0)
        {
            area = UsableArea(job.AreaIndex, out var wh);
            if (area is null)
            {
                EndJob(job, false, wh ?? "alan kullanılamıyor");
                return true;
            }
            // Alanın içindeysek: çemberde merkeze yarıçapın yarısı kadar yaklaşmak,
            // çokgende ise derinde olmak yeterli.
            if (DistanceOutside(area, v.Pos) == 0.0)
            {
                // Arrival inside a circle means being within max(3, radius/2) of the centre:
                // radius 20 gives 10, radius 4 gives 3. A polygon instead requires DeepInside.
                var ok = !area.UsesPolygon
                    ? v.Pos.DistanceTo(CenterOf(area)) <= Math.Max(3.0, area.Radius * 0.5)
                    : DeepInside(area, v.Pos);
                if (ok)
                {
                    EndJob(job, true, $"alan '{area.Name}' içine varıldı");
                    return true;
                }
            }
        }

        // A leg is planned when there is none or the current one is stale, and the old leg is
        // cancelled first. An area target uses the same circle tolerance as the arrival check
        // above, so the leg and the arrival test agree. A non-area job walks to job.X, job.Y and
        // job.Region.
        if (job.Leg is null || NavBridge.Stale(job.Leg))
        {
            job.Leg?.Cancel("başka bir eylem araya girdi; yeni konumdan planlanıyor");
            var arrive = Math.Max(3, _cfg.Movement.Clamped().ArriveDistance);
            job.Leg = area is null
                ? NavBridge.To(job.X, job.Y, job.Region, null, job.Purpose, WalkOptionsFor(arrive))
                : NavBridge.To(area.X!.Value, area.Y!.Value, area.Region!.Value, area.Z, job.Purpose,
                    WalkOptionsFor(area.UsesPolygon ? arrive : Math.Max(3.0, area.Radius * 0.5)));
        }

        SetWalkText(job.Purpose);
        var step = await job.Leg.StepAsync(_s, ct).ConfigureAwait(false);
        // A non-final step keeps the job for the next tick.
        if (!step.IsFinal)
        {
            return true;
        }
        // A final step ends the job, and Arrived decides whether it counts as success.
        EndJob(job, step.Arrived,
            step.Arrived ? $"{job.Purpose}: {NavBridge.Describe(step)}" : $"{job.Purpose} tamamlanamadı: {NavBridge.Describe(step)}");
        return true;
    }

    /// <summary>
    /// Rota bekçisi: <b>aynı işin içinden</b> adım atar - böylece <c>TrainingTickAsync</c>
    /// başka bir noktaya dönüp rotayı yarıda bırakamaz.
    /// </summary>
    private async Task<bool> StepRouteAsync(WalkJob job, Routes.RouteRun run, View v, CancellationToken ct)
    {
        var route = run.Route.Name;
        // The tick is captured once, and every wait below in this call is compared against it.
        var now = Environment.TickCount64;
        // Bekleme sürüyorsa beklenir; biten beklemeler ve eylem noktaları yürünmeden geçilir.
        while (!run.Done)
        {
            if (run.WaitUntil > 0)
            {
                if (now < run.WaitUntil)
                {
                    SetWalkText($"'{route}' rotası {run.Progress}: bekleniyor ({(run.WaitUntil - now) / 1000.0:0.0} sn)");
                    return true;
                }
                run.Advance();
                SaveRouteProgress(run, "yürüyüş sürüyordu");
            }
            else
            {
                // A walkable point with no pending wait ends the loop so it gets walked below.
                if (run.Current.Kind != RoutePointKind.Action)
                {
                    break;
                }
                run.WaitUntil = now + Math.Max(0, run.Current.WaitMs);
            }
        }
        // On a finished route, the saved progress is cleared. If an area is set and the player is
        // still outside it, the job switches to FinalApproach and re-enters StepJobAsync, which
        // now takes the area branch with a freshly planned leg.
        if (run.Done)
        {
            RouteMemory.Clear(route);
            var area = job.AreaIndex >= 0 ? UsableArea(job.AreaIndex, out _) : null;
            if (area is not null && DistanceOutside(area, v.Pos) > 0)
            {
                job.FinalApproach = true;
                job.Leg = null;
                _summary($"'{route}' rotası bitti; alan '{area.Name}' içine son yaklaşma.");
                return await StepJobAsync(job, v, ct).ConfigureAwait(false);
            }
            EndJob(job, true, $"'{route}' rotası tamamlandı ({run.Route.Points.Count} nokta)");
            return true;
        }

        var point = run.Current;
        // Point legs fall back to the world region derived from X/Y when the point has no region.
        // The final walk point uses max(1, arrive) and the others max(5, arrive): with arrive 2,
        // that is 2 for the last point and 5 for the rest.
        if (run.Leg is null || NavBridge.Stale(run.Leg))
        {
            run.Leg?.Cancel("başka bir eylem araya girdi; nokta yeni konumdan planlanıyor");
            var arrive = _cfg.Movement.Clamped().ArriveDistance;
            var lastPoint = run.RemainingWalks <= 1;
            run.Leg = NavBridge.To(point.X, point.Y, point.Region ?? TrainingGeometry.WorldRegionOf(point.X, point.Y),
                point.Z, $"'{route}' rotası {run.Index + 1}/{run.Route.Points.Count}. nokta",
                WalkOptionsFor(lastPoint ? Math.Max(1, arrive) : Math.Max(5, arrive)));
        }

        SetWalkText($"'{route}' rotası {run.Progress}");
        var step = await run.Leg.StepAsync(_s, ct).ConfigureAwait(false);
        if (!step.IsFinal)
        {
            return true;
        }
        // A failed leg saves the current index so Resume restarts at this point. EndJob may then
        // stop training when StopOnFailure is set.
        if (!step.Arrived)
        {
            var reason = $"{run.Index + 1}. noktada durdu: {NavBridge.Describe(step)}";
            SaveRouteProgress(run, reason);
            EndJob(job, false, $"'{route}' rotası {reason} (Devam et ile kaldığı yerden sürer)");
            return true;
        }
        // A fresh tick is used rather than now, because the walk step awaited in between.
        if (point.WaitMs > 0)
        {
            // Noktada bekleme varsa sonraki noktaya bekleme bitince geçilir.
            run.WaitUntil = Environment.TickCount64 + point.WaitMs;
            // Clearing the leg leaves the wait to the loop at the top on later ticks, which
            // advances once the deadline passes.
            run.Leg = null;
            return true;
        }
        // Progress is persisted after every point, so a stop mid-route resumes at the next point.
        run.Advance();
        SaveRouteProgress(run, "yürüyüş sürüyordu");
        return true;
    }

    /// <summary>
    /// A finished run clears its record; otherwise it stores the index, point count, reason and
    /// player name for later Resume.
    /// </summary>
    private void SaveRouteProgress(RouteRun run, string reason)
    {
        if (run.Done)
        {
            RouteMemory.Clear(run.Route.Name);
            return;
        }
        RouteMemory.Save(run.Route.Name, run.Index, run.Route.Points.Count, reason, PlayerName());
    }

    private void EndJob(WalkJob job, bool ok, string text, bool quiet = false)
    {
        // _job is cleared only when it is still this job, so ending an older job never drops a
        // newer one.
        if (ReferenceEquals(_job, job))
        {
            _job = null;
        }
        job.Leg?.Cancel(text);
        job.Route?.Leg?.Cancel(text);
        // Only success clears the route memory; a failure keeps the saved point for Devam et.
        if (ok && job.Route is not null)
        {
            RouteMemory.Clear(job.Route.Route.Name);
        }
        SetLastWalk(text);
        SetWalkText(string.Empty);
        // Kendiliğinden biten bir iş (izlenen oyuncu çıktı gibi) günlüğe yazılmaz:
        // kullanıcı komut vermedi, şeritte "tamamlandı" görünmesi yanıltırdı.
        if (quiet)
        {
            return;
        }
        _log(ok ? Alrorex.Shared.LogLevel.Info : Alrorex.Shared.LogLevel.Warning, $"Yürüyüş {(ok ? "tamamlandı" : "bitti")}: {text}");
        _summary($"Yürüyüş: {text}");

        // İş bitince botun durması istendiyse durdurma istenir.
        if (job.StopWhenDone)
        {
            StopRequested?.Invoke($"yürüyüş {(ok ? "tamamlandı" : "tamamlanamadı")}: {text}");
            return;
        }
        // İlke 1 (yolda kalan karakter av yapmaz): yürüyüş başarısız biterse
        // kasılma durdurulur.
        if (!ok && job.StopOnFailure)
        {
            StopTraining($"{text}. Yolda kalan karakterle av yapılmaz; bot durduruldu.");
        }
    }

    /// <summary>
    /// Builds the status view. The player position is estimated at the current tick inside
    /// World.Read. The outside distance is null when there is no usable area or no player, shown as
    /// -1 when null or infinite, and otherwise rounded to one decimal.
    /// </summary>
    public TrainingStatusView TrainingStatus()
    {
        var tr = _cfg.Training;
        var ai = ActiveAreaIndex;
        var configured = ai >= 0 && ai < tr.Areas.Count ? tr.Areas[ai] : null;
        var area = UsableArea(ai, out var areaWhy);
        var here = _s.World.Read((p, _) => p is null ? (GamePosition?)null : p.Motion.CurrentEstimate(Environment.TickCount64));
        var outside = area is not null && here is { } pp ? DistanceOutside(area, pp) : (double?)null;
        DateTime? since;
        string? walk, lastWalk, note;
        // The four shared fields are copied under one lock so the view sees a consistent set.
        lock (_trainingGate)
        {
            since = _outsideSinceUtc;
            walk = _walkText;
            lastWalk = _lastWalk;
            note = _trainingNote;
        }
        return new TrainingStatusView
        {
            // Gösterim kullanılabilir alanı sayar.
            ActiveIndex = area is null ? -1 : ai,
            ActiveArea = area?.Name ?? string.Empty,
            ActiveReason = _areaReason,
            Inside = outside == 0.0,
            OutsideDistance = outside is null ? -1 : (double.IsPositiveInfinity(outside.Value) ? -1 : Math.Round(outside.Value, 1)),
            OutsideSeconds = since is { } s ? (int)(DateTime.UtcNow - s).TotalSeconds : 0,
            Walk = walk,
            LastWalk = lastWalk,
            Resumable = RouteMemory.Views(),
            Note = area is null && configured is not null
                ? $"Alan kullanılamıyor: {areaWhy}."
                : note,
        };
    }

    private void SetWalkText(string text)
    {
        lock (_trainingGate)
        {
            _walkText = text;
        }
    }

    private void SetLastWalk(string text)
    {
        lock (_trainingGate)
        {
            // Timestamps use local time formatted as HH:mm:ss.
            _lastWalk = $"{DateTime.Now:HH:mm:ss} {text}";
        }
    }

    private void SetNote(string text)
    {
        lock (_trainingGate)
        {
            _trainingNote = $"{DateTime.Now:HH:mm:ss} {text}";
        }
    }

    /// <summary>
    /// Throttles notes per key: with everyMs 30000, a repeat of the same key within 30 s is
    /// dropped. The timestamp is only updated when the note is actually written, so a key's first
    /// note always goes through.
    /// </summary>
    private void Note(string key, int everyMs, string text)
    {
        var now = Environment.TickCount64;
        if (_trainingNotes.TryGetValue(key, out var last) && now - last < everyMs)
        {
            return;
        }
        _trainingNotes[key] = now;
        SetNote(text);
        _log(Alrorex.Shared.LogLevel.Info, text);
    }
    #region Alan sınamalarına açık dikiş

    /// <summary>Bekçiyi tek tur çalıştırır.</summary>
    internal Task<bool> TrainingTickForTestsAsync(CancellationToken ct)
    {
        // Runs one pass of the area watcher, or returns false when there is no snapshot.
        var v = Snapshot();
        return v is null ? Task.FromResult(false) : TrainingTickAsync(v, ct);
    }

    internal Task<bool> StayInAreaForTestsAsync(CancellationToken ct)
    {
        var v = Snapshot();
        return v is null ? Task.FromResult(false) : StayInAreaAsync(v, ct);
    }

    internal int ActiveAreaIndexForTests => ActiveAreaIndex;

    internal bool InHuntAreaForTests(GamePosition p, GamePosition fallbackCenter, double fallbackRadius)
        => InHuntArea(p, fallbackCenter, fallbackRadius);

    internal bool InPickupAreaForTests(GamePosition p, GamePosition fallbackCenter, double fallbackRadius)
        => InPickupArea(p, fallbackCenter, fallbackRadius);

    internal bool OutsideTrainingAreaForTests(GamePosition p) => OutsideTrainingArea(p);

    internal (GamePosition Center, int Region, int RemainingMs)? TrainingAreaNowForTests()
        => TrainingAreaNow();

    internal bool HasWalkJobForTests => _job is not null;
    /// <summary>
    /// Setting the last switch time to DateTime.MinValue makes it look as old as possible.
    /// </summary>
    internal void ResetAreaSwitchClockForTests() => _lastAreaSwitchUtc = DateTime.MinValue;
    internal int? RouteIndexForTests => _job?.Route?.Index;
    #endregion

    /// <summary>
    /// Üzerindeki buff'ların katalogdaki etkilerinin kümesi.
    /// </summary>
    internal static HashSet<string> ActiveEffects(PlayerData p) =>
        p.State.Buffs
            .Where(b => b.Ref is not null)
            .SelectMany(b => ScrollCatalog.EffectsOf(b.Ref!))
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>Aktif buff'lar: beceri kimliği ve kaydı.</summary>
    internal static List<ActiveBuffRef> ActiveBuffs(PlayerData p) =>
        p.State.Buffs.Select(b => new ActiveBuffRef(b.SkillId, b.Ref)).ToList();

    /// <summary>Çantadaki (17. yuvadan itibaren) belirli eşyanın toplam adedi.</summary>
    internal static int BagAmount(PlayerData p, uint itemId) =>
        p.Inventory.Values.Where(i => i.Slot >= GameWorld.InventoryFirstSlot && i.ItemId == itemId && i.Amount > 0).Sum(i => i.Amount);

    /// <summary>
    /// Bir parşömen için kullanım kararı.
    /// </summary>
    internal static ScrollUseDecision ScrollUseDecisionFor(
        RefData refs, uint itemId, bool enabled, PlayerData p,
        IReadOnlyList<ScrollUseView> memory, DateTime nowUtc) =>
        ScrollUsePlanner.Evaluate(new ScrollUseInput
        {
            ItemId = itemId,
            Item = ScrollCatalog.Resolve(refs, refs.Item(itemId)),
            Enabled = enabled,
            BagAmount = BagAmount(p, itemId),
            ActiveBuffs = ActiveBuffs(p),
            Memory = memory,
            NowUtc = nowUtc,
        });

    /// <summary>
    /// Parşömen kullanıldıktan sonraki görünüm: çantadaki adet ve becerisinden yeni bir
    /// buff gelip gelmediği.
    /// </summary>
    private ScrollUseCheck? ObserveScroll(ScrollUseView view, IReadOnlySet<uint> tokensBefore)
    {
        // A new buff means one with the scroll's skill whose Token was not in tokensBefore, so the
        // caller must capture those tokens before using the scroll. The result is null when there
        // is no player.
        return _s.World.Read((pl, _) => pl is null
            ? (ScrollUseCheck?)null
            : new ScrollUseCheck(
                BagAmount(pl, view.ItemId),
                pl.State.Buffs.Any(b => b.SkillId == view.SkillId && !tokensBefore.Contains(b.Token))));
    }

    /// <summary>
    /// Kullanılabilecek parşömen adayları: listedeki kurallar ve çantadakilerden türe uyanlar.
    /// </summary>
    internal static List<(uint ItemId, string Name, string How)> ScrollCandidates(RefData refs, ScrollSettings c, PlayerData p)
    {
        // Enabled list rules with a non-zero item id come first, followed by type matches found
        // among the bag items.
        var list = c.Rules.Where(r => r.Enabled && r.ItemId != 0)
            .Select(r => (r.ItemId, r.Name, How: "liste"))
            .ToList();
        var inInventory = p.Inventory.Values.Where(i => i.Slot >= GameWorld.InventoryFirstSlot && i.Amount > 0).Select(i => i.ItemId);
        foreach (var (sc, type) in ScrollCatalog.TypeCandidates(refs, c, inInventory))
        {
            list.Add((sc.ItemId, sc.Name, "tür: " + ScrollCatalog.TypeLabel(type)));
        }
        return list;
    }
}
