/*
 * Runs an automatic player stall, taking one step per engine tick. StallTickAsync reads the
 * world's stall snapshot and adds new sales to a per-run tally. It then waits, closes an empty or
 * non-selling stall, refuses a reopen, or plans and opens a new stall. StallStatus stores the
 * phase and text that the test accessors read, and PlanStall feeds inventory, sold counts and busy
 * slots to StallPlanner. Retry timing is shared through _stallRetryAtTick and the Ready/Mark
 * cooldown keys. AcceptResurrectionAsync answers a pending resurrection invite, and can be limited
 * to party members.
 */
using Alrorex.Engine.Game;
using Alrorex.GameData;
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Bot;

/// <summary>
/// Otomatik tezgâh işletme: her turda tezgâhın durumuna göre tek bir adım atılır
/// (bekle, sat, kapat, yeniden aç); sonucu sonraki turlarda okunur.
/// </summary>
public sealed partial class BotEngine
{
    internal AutoStallPhase StallPhaseForTests => _stallPhase;

    internal string StallStatusForTests => _stallStatus;

    internal IReadOnlyDictionary<uint, int> StallSoldForTests => _stallSold;

    internal int StallReopensForTests => _stallReopens;

    /// <summary>
    /// Clears the reopen deadline and both stall cooldown keys, so the next StallTickForTestsAsync
    /// call acts at once instead of waiting out the timers.
    /// </summary>
    internal void ExpireStallWaitForTests()
    {
        _stallRetryAtTick = 0L;
        _lastUse.Remove("stall-close");
        _lastUse.Remove("stall-fix");
    }

    /// <summary>
    /// Returns false when Snapshot yields null; otherwise it runs one real stall tick on that view.
    /// </summary>
    internal Task<bool> StallTickForTestsAsync(CancellationToken ct)
    {
        var v = Snapshot();
        if (v is null) return Task.FromResult(false);
        return StallTickAsync(v, ct);
    }

    private async Task<bool> StallTickAsync(View v, CancellationToken ct)
    {
        var cfg = _cfg.Stall;
        var info = _s.World.StallInfo();
        // Sales are counted before the state switch, so they are recorded on every tick, including
        // ticks that return early.
        TrackStallSales(info);
        // This is the same monotonic millisecond clock that _stallRetryAtTick is stored in, so
        // changes to the wall clock do not shift the reopen wait.
        var now = Environment.TickCount64; // ms

        switch (info.State)
        {
            // While a request is in flight nothing is sent, and the tick only reports the waiting
            // phase.
            case StallState.Opening:
            case StallState.Closing:
                return StallStatus(AutoStallPhase.Waiting, "Tezgâh " + (info.State == StallState.Opening ? "açılıyor" : "kapanıyor") + ": sunucu yanıtı bekleniyor.");
            case StallState.Open:
                if (info.Selling)
                {
                    // Once the stall is seen selling, a later closure becomes a reopen, which is
                    // delayed and counted against ReopenMaxTimes.
                    _stallWasOpen = true;
                    if (info.Items.Count > 0)
                    {
                        return StallStatus(AutoStallPhase.Selling,
                            $"Tezgâh satışta: '{info.Title}', {info.Items.Count} yer; bu çalışmada {_stallSold.Values.Sum()} adet satıldı.");
                    }
                    // Close attempts on an empty stall are spaced by the 10 000 ms 'stall-close'
                    // cooldown. The stamp is set before the await, so a failed close also waits
                    // out the full gap.
                    if (!Ready("stall-close", 10_000)) return StallStatus(AutoStallPhase.Selling, "Tezgâhta ürün kalmadı; kapatma bekleniyor.");
                    Mark("stall-close");
                    var closed = await _s.Actions.AutoCloseStallAsync(ct).ConfigureAwait(false);
                    return StallStatus(AutoStallPhase.Selling, closed.Success
                        ? "Tezgâhta ürün kalmadı; tezgâh kapatıldı."
                        : "Tezgâhta ürün kalmadı; kapatılamadı: " + closed.Message);
                }
                // If the stall is open but not selling, a user pause is left alone when
                // RespectManualClose is set. Otherwise the stall is treated as broken and closed,
                // so a later tick can reopen it.
                if (info.PausedByUser && cfg.RespectManualClose)
                {
                    return StallStatus(AutoStallPhase.ManualClosed, "Satış elle durduruldu; kayıtlı kural ('elle kapatılırsa yeniden açma') gereği otomatik tezgâh dokunmuyor.");
                }
                // The delay is ReopenDelaySeconds with a floor of 5 s. A setting of 2 gives 5 000
                // ms, and a setting of 30 gives 30 000 ms.
                if (!Ready("stall-fix", Math.Max(5, cfg.ReopenDelaySeconds) * 1000)) return StallStatus(AutoStallPhase.Failed, "Tezgâh kurulu ama satışa kapalı (açılış yarım kaldı ya da satış durduruldu); kapatılıp yeniden açılacak.");
                Mark("stall-fix");
                var fixClose = await _s.Actions.AutoCloseStallAsync(ct).ConfigureAwait(false);
                return StallStatus(AutoStallPhase.Failed, fixClose.Success
                    ? "Satışa kapalı tezgâh kapatıldı; yeniden açılacak."
                    : "Satışa kapalı tezgâh kapatılamadı: " + fixClose.Message);
            default:
                // Each distinct closure timestamp is handled once. It arms the reopen delay only
                // if this run had the stall open, so the first open after startup is not delayed.
                if (info.ClosedUtc is { } closedAt && closedAt != _stallClosedSeenUtc)
                {
                    _stallClosedSeenUtc = closedAt;
                    if (_stallWasOpen) _stallRetryAtTick = now + Math.Max(5, cfg.ReopenDelaySeconds) * 1000L;
                }
                if (info.ClosedByUser && cfg.RespectManualClose)
                {
                    return StallStatus(AutoStallPhase.ManualClosed, "Tezgâh elle kapatıldı; kayıtlı kural ('elle kapatılırsa yeniden açma') gereği yeniden açılmıyor.");
                }
                if (_stallWasOpen && !cfg.ReopenWhenClosed)
                {
                    return StallStatus(AutoStallPhase.NoReopen, "Tezgâh kapandı; 'kapanınca yeniden aç' kapalı olduğu için açılmıyor.");
                }
                // A ReopenMaxTimes of 0 or less means no limit. With a limit of 3, opening is
                // refused once _stallReopens reaches 3.
                if (_stallWasOpen && cfg.ReopenMaxTimes > 0 && _stallReopens >= cfg.ReopenMaxTimes)
                {
                    return StallStatus(AutoStallPhase.LimitReached, $"Yeniden açma sınırı doldu ({_stallReopens}/{cfg.ReopenMaxTimes}); tezgâh açılmıyor.");
                }
                break;
        }

        // --- Şimdi kurulabilir: önce planla. ---
        var plan = PlanStall(info);
        // Only listable lines are sent to the stall; the other lines are kept so their Problem
        // texts can explain an empty result.
        var listed = plan.Where(l => l.Listable).ToList();
        if (listed.Count == 0)
        {
            // The reason lists at most four distinct rule/problem pairs, joined by semicolons.
            var why = plan.Count == 0
                ? "satış listesi boş (kullanıcının seçmediği eşya satılmaz)"
                : string.Join("; ", plan.Select(l => l.Rule.Name + ": " + l.Problem).Distinct().Take(4));
            // The summary is written once until a plan lists something again; the flag is cleared
            // right after this block, once a plan has a listable item.
            if (!_stallSoldOutNoted)
            {
                _stallSoldOutNoted = true;
                if (cfg.NotifyWhenSoldOut)
                {
                    // The notification appears only if this run had a stall open or sold
                    // something, so an empty start gives a summary but no notification.
                    if (_stallWasOpen || _stallSold.Count > 0)
                        _s.World.AddNotification("Tezgâh", "Otomatik tezgâh: satılacak ürün kalmadı; tezgâh yeniden açılmıyor.");
                }
                _summary("Otomatik tezgâh: satılacak ürün yok — " + why + ". Tezgâh açılmıyor.");
            }
            return StallStatus(AutoStallPhase.SoldOut, "Satılacak ürün kalmadı / yok: " + why + ".");
        }
        _stallSoldOutNoted = false;

        // The retry wait is checked after planning, so a sold-out result is still reported while a
        // delay is pending. A GateClosed phase keeps its own message during the wait; otherwise
        // the seconds are rounded up, so 1 500 ms left shows as 2 s.
        if (now < _stallRetryAtTick)
        {
            return StallStatus(_stallPhase == AutoStallPhase.GateClosed ? AutoStallPhase.GateClosed : AutoStallPhase.Waiting,
                _stallPhase == AutoStallPhase.GateClosed
                    ? _stallStatus
                    : $"Yeniden açma bekleniyor ({(_stallRetryAtTick - now + 999) / 1000} sn).");
        }

        // The ! operator assumes that every listable plan line carries a BagSlot.
        var items = listed.Select(l => new StallCommandItem(l.BagSlot!.Value, l.Rule.ItemId, l.Amount, l.Rule.Price)).ToList();
        var result = await _s.Actions.AutoOpenStallAsync(cfg.Title, items, _cfg, ct).ConfigureAwait(false);
        if (result.Success)
        {
            // Only opens that follow an earlier open count toward ReopenMaxTimes; the first
            // successful open just sets the flag.
            if (_stallWasOpen) _stallReopens++;
            _stallWasOpen = true;
            _summary($"Otomatik tezgâh açıldı: '{cfg.Title}', {items.Count} yer ({result.Message})");
            return StallStatus(AutoStallPhase.Selling, $"Tezgâh açıldı: {items.Count} yer.");
        }
        // Kapı kapalı: hiçbir paket gönderilmedi; uzun bir beklemeden sonra yeniden denenir.
        var gated = result.Trace is { Correlation: ActionCorrelation.Unmatched } t && t.CorrelationNote.StartsWith("kapı kapalı", StringComparison.Ordinal);
        // Gated failures wait 600 000 ms (10 min); any other failure waits the reopen delay with
        // its 5 s floor.
        _stallRetryAtTick = now + (gated ? 600_000L : Math.Max(5, cfg.ReopenDelaySeconds) * 1000L);
        return gated
            ? StallStatus(AutoStallPhase.GateClosed,
                "Kapı kapalı: tezgâh açılmadı, oyuna hiçbir paket gönderilmedi (tezgâh istek biçimi ALROREX'da doğrulanmadı (gerçek 0x70B1/0x70BA/0x70B2 örneği yok)); 10 dk sonra yeniden denenir.")
            : StallStatus(AutoStallPhase.Failed, "Tezgâh açılamadı: " + result.Message);
    }

    /// <summary>
    /// This always returns true, so every return of StallTickAsync reports the tick as handled. The
    /// world is updated on each call, but the log line is written only when the text changes, which
    /// keeps repeated waits quiet.
    /// </summary>
    private bool StallStatus(AutoStallPhase phase, string status)
    {
        var changed = status != _stallStatus;
        _stallPhase = phase;
        _stallStatus = status;
        _s.World.SetStallAuto(true, status);
        if (changed) _log(LogLevel.Info, "Otomatik tezgâh: " + status);
        return true;
    }

    /// <summary>Satış sayacı artınca yeni satışlar özete düşer ve bu çalışmada sayılır.</summary>
    private void TrackStallSales(StallSnapshotInfo info)
    {
        // The first call only records a baseline, so sales recorded before this run are not
        // counted. Later calls take the last n entries of StallSales: if 4 were seen and the count
        // is now 6, the last 2 are tallied. If the list has fewer than n entries, Skip starts at 0
        // and every entry is used.
        if (_stallSalesSeen < 0) { _stallSalesSeen = info.SalesCount; return; }
        if (info.SalesCount <= _stallSalesSeen) return;
        var n = info.SalesCount - _stallSalesSeen;
        _stallSalesSeen = info.SalesCount;
        var sales = _s.World.StallSales();
        foreach (var sale in sales.Skip(Math.Max(0, sales.Count - n)))
        {
            // Sales with item id 0 still appear in the summary but are left out of the per-item
            // tally that planning reads.
            if (sale.ItemId != 0) _stallSold[sale.ItemId] = _stallSold.GetValueOrDefault(sale.ItemId) + sale.Amount;
            _summary($"Tezgâh satışı (kayıt): {sale.Name} ×{sale.Amount} → {sale.Buyer}, {StallMath.Gold(sale.TotalPrice)} altın ({sale.Source}).");
        }
    }

    /// <summary>Eldeki envanterden satış planı kurar; bu çalışmada satılanları (<see cref="_stallSold"/>)
    /// ve tezgâhta halihazırda duran yerleri hesaba katar.</summary>
    private IReadOnlyList<StallPlanLine> PlanStall(StallSnapshotInfo info)
    {
        // Inside World.Read this builds a TownState from the inventory, plus a map from slot to
        // magic-option count. Both are null when there is no player, and the method then returns
        // an empty plan.
        var data = _s.World.Read((pl, _) =>
        {
            if (pl is null) return (null, null);
            var items = pl.Inventory.Values.Select(i => new TownItem(i.Slot, i.ItemId, i.Amount, i.Durability, null, false, true, DurabilitySource.None, i.OptLevel)).ToList();
            var state = new TownState(0f, 0f, 0, pl.Level, items, Array.Empty<uint>());
            return (state, opts: pl.Inventory.Values.ToDictionary(i => i.Slot, i => i.MagicOptions.Count));
        });
        if (data.state is not { } tstate) return Array.Empty<StallPlanLine>();
        var opts = data.opts!;
        // Free room is 10 minus the items already on the stall, so 3 items leave 7.
        var busySlots = info.Items.Select(i => i.SourceSlot).ToList(); // kendi tezgâhımıza konan yer boş değil
        return StallPlanner.Plan(_s.World.Refs, _cfg, tstate, opts, _stallSold, busySlots, 10 - info.Items.Count);
    }

    /// <summary>
    /// Bekleyen diriltme isteğini ayarlara göre kabul eder. "Yalnız partiden" açıkken
    /// istek yalnızca gözlenen bir parti üyesinden geliyorsa kabul edilir.
    /// </summary>
    private async Task<bool> AcceptResurrectionAsync(View v, CancellationToken ct)
    {
        var cfg = _cfg.Resurrect;
        // Only invite types 4 and 8 are handled; any other pending invite returns false without
        // being touched.
        if (!cfg.AutoAccept || _s.World.PendingInvite is not { Type: 4 or 8 } inv)
        {
            return false;
        }
        // If the inviter is not among the visible entities, the name is null and the request is
        // treated as not coming from the party.
        var name = v.Entities.FirstOrDefault(e => e.UniqueId == inv.PlayerUniqueId)?.Name;
        var fromParty = name != null && _s.World.PartyCopy() is { } pt
            && pt.Members.Any(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
        if (cfg.OnlyFromParty && !fromParty)
        {
            // aynı istek için yalnız bir kez logla
            if (_resurrectRefusedFor != inv.ReceivedUtc)
            {
                _resurrectRefusedFor = inv.ReceivedUtc;
                _log(LogLevel.Info, $"Diriltme isteği parti üyesinden değil ({name ?? inv.PlayerUniqueId.ToString()}); 'yalnız partiden' açık, kabul edilmedi.");
            }
            return false;
        }
        // A 3 000 ms cooldown spaces out repeated accepts while the same invite is still pending.
        if (!Ready("res-accept", 3000)) return false;
        Mark("res-accept");
        _summary("Diriltme isteği kabul ediliyor: " + (name ?? inv.PlayerUniqueId.ToString()));
        await _s.Actions.RespondInviteAsync(true, ct).ConfigureAwait(false);
        return true;
    }
}
