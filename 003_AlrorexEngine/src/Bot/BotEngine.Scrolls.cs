/*
 * Uses at most one scroll per tick. ScrollsAsync first settles earlier uses through ScrollMemory,
 * then applies the botting, tracing and cooldown gates, then uses the first candidate whose
 * decision allows it. Refused candidates go to NoteScroll, which warns once for each distinct
 * combination of item, status and text.
 */
using Alrorex.Engine.Game;
using Alrorex.GameData;
using Alrorex.Shared;
using Alrorex.Shared.Game;
using Alrorex.Shared.Bot;

namespace Alrorex.Engine.Bot;

/// <summary>
/// Otomatik scroll parça motoru (BotEngine'in parçası).
///
/// Aday scroll'lar karar hattından geçirilir; yalnız kararı "kullan" olan ve
/// envanterde bulunan scroll kullanılır. Karar izin vermezse scroll denenmez.
/// </summary>
public sealed partial class BotEngine
{
    /// <summary>
    /// Tur başına en fazla bir scroll kullanılır; kullanıldıysa true döner.
    /// </summary>
    private async Task<bool> ScrollsAsync(View v, CancellationToken ct)
    {
        var cfg = _cfg.Scrolls;
        if (!cfg.AnyEnabled) return false;
        // Settling happens before the gating checks below, so earlier uses are resolved and logged
        // even on ticks that use nothing.
        foreach (var u in ScrollMemory.Settle(ObserveScroll, DateTime.UtcNow))
        {
            _log(u.State == ScrollUseState.Failed ? LogLevel.Warning : LogLevel.Info,
                $"Scrollar: '{u.Name}' {u.Reason} — {u.Detail}");
        }
        if (cfg.OnlyWhileBotting && WalkOnlyBlocksHunting)
        {
            // The notice is logged once, but every tick in this state still returns false.
            if (!_scrollBottingNoted)
            {
                _scrollBottingNoted = true;
                _log(LogLevel.Info, "Scrollar: 'yalnız bot avlanırken' açık; motor yalnız elle yürüyüş için çalışıyor — scroll kullanılmaz.");
            }
            return false;
        }
        if (cfg.OnlyWhileTracing && !_trace) return false;
        if (!Ready("scroll", ActionCooldownMs)) return false;

        var refs = _s.World.Refs;
        var now = DateTime.UtcNow;
        var auditEvents = ScrollMemory.Views();
        // Candidates are tried in the order ScrollCandidates yields them, and the first one
        // allowed ends the loop.
        foreach (var (itemId, ruleName, source) in ScrollCandidates(refs, cfg, v.P))
        {
            var decision = ScrollUseDecisionFor(refs, itemId, enabled: true, v.P, auditEvents, now);
            if (!decision.WillUse) { NoteScroll(itemId, ruleName, decision); continue; }
            var scroll = ScrollCatalog.Resolve(refs, refs.Item(itemId));
            // The smallest stack is used first, with ties going to the lowest slot, and slots
            // below InventoryFirstSlot are skipped. First() relies on a WillUse decision meaning a
            // stack is actually carried.
            var carried = v.P.Inventory.Values
                .Where(i => i.Slot >= GameWorld.InventoryFirstSlot && i.ItemId == itemId && i.Amount > 0)
                .OrderBy(i => i.Amount).ThenBy(i => i.Slot).First();
            // The stamp is set before the await, so the shared scroll cooldown holds even if the
            // use fails.
            Mark("scroll");
            if (source != "liste")
            {
                _log(LogLevel.Info, $"Scrollar: '{scroll.Name}' listede değil, seçili türden ({source}) kullanılıyor.");
            }
            // MinIntervalSeconds has a floor of 2 s.
            await UseScrollAsync(scroll, carried.Slot, decision, TimeSpan.FromSeconds(Math.Max(2, cfg.MinIntervalSeconds)), ct)
                .ConfigureAwait(false);
            return true;
        }
        return false;
    }

    private void NoteScroll(uint itemId, string ruleName, ScrollUseDecision d)
    {
        if (d.Status is ScrollUseStatus.NotInBag or ScrollUseStatus.Waiting)
        {
            return; // tur tur tekrar eden normal bekleme/engel hâli; kaydedilmez
        }
        // The key includes the status and short text, so the same item can warn again if the
        // reason for refusing it changes.
        var key = $"{itemId}|{d.Status}|{d.Short}";
        if (_scrollNoted.Add(key))
        {
            _log(LogLevel.Warning, $"Scrollar: '{ruleName}' {d.Short} ({d.Detail.Replace('\n', ' ')})");
        }
    }

    /// <summary>
    /// Dayanak türünün kısa etiketi.
    /// </summary>
    internal static string BasisText(ScrollBasis b) => b switch
    {
        ScrollBasis.ObservedTogether => "dayanak: birlikte gözlendi",
        ScrollBasis.DataRule => "dayanak: genel veri kuralı",
        ScrollBasis.SameGroup => "aynı grup",
        ScrollBasis.Insufficient => "dayanak yetersiz",
        _ => "açık buff yok",
    };
}
