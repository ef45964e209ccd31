/*
 * Evaluates user-defined condition rules against a snapshot of game state and runs the actions of
 * each matching rule on a background task. BuildContext reads the session's world through its read
 * callback into a ConditionContext, or null when there is nothing to read. Tick is called
 * repeatedly with that context and walks the enabled rules in list order, starting, skipping or
 * cancelling each rule's action sequence. Per-rule state lives in one dictionary guarded by a
 * single lock. RunActionsAsync executes the actions in order, passes command actions through a
 * shared CommandLane by rule index, and stops at the first failure or cancellation.
 */
using System.Globalization;
using Alrorex.Engine.Game;
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Bot;

/// <summary>Koşul eylemlerini yürüten ana uygulama (worker'da ConditionHost).</summary>
public interface IConditionActions
{
    /// <summary>
    /// A result whose Success is false ends the rest of the rule's action sequence.
    /// </summary>
    Task<ActionOutcome> ExecuteAsync(ConditionAction action, CancellationToken ct);
}

// Koşul sekmesi: kuralların çalıştırıcısı. Her Tick'te kural başına değerlendirir: koşul doğruysa
// ve kural kurulu, tekrar süresi dolmuş ve bekleme süresi geçmişse EYLEMLER Task.Run ile kendi
// görevinde sırayla koşar. Kural başına yalnız bir eylem dizisi çalışır.
// Komut eylemleri paylaşılan CommandLane'den kural sırasına (öncelik) göre tek tek geçer.
public sealed class ConditionRunner : IDisposable
{
    // Kural başına çalışma durumu. Armed: kural son kez yanlıştı veya hiç çalışmadı; doğru olduğu
    // an, tekrar aralığı dolmadıkça bile bir kez tetiklenir.
    private sealed class RuleState
    {
        /// <summary>
        /// The task of the latest action sequence; a completed task counts as not running.
        /// </summary>
        public System.Threading.Tasks.Task? Running;
        /// <summary>
        /// Replaced on every fire, with the previous one disposed first.
        /// </summary>
        public System.Threading.CancellationTokenSource? Cts;
        public bool Armed = true;
        /// <summary>
        /// MinValue lets the first repeat and cooldown checks pass.
        /// </summary>
        public DateTime LastFiredUtc = DateTime.MinValue;
        /// <summary>
        /// Compared with MaxFires; reset to zero by OnSessionStarted.
        /// </summary>
        public int Fires;
        /// <summary>
        /// Makes the limit message appear only once per session.
        /// </summary>
        public bool LimitLogged;
    }

    /// <summary>
    /// Keyed by condition text, so two enabled rules with identical condition text share one
    /// RuleState.
    /// </summary>
    private readonly Dictionary<string, RuleState> _state = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards _state and every RuleState; RunActionsAsync runs outside this lock.
    /// </summary>
    private readonly object _gate = new();
    private readonly IConditionActions _actions;
    private readonly Action<LogLevel, string> _log;
    /// <summary>
    /// Shared by all rules; EnterAsync receives the rule's index as its priority.
    /// </summary>
    private readonly CommandLane _lane = new();

    public ConditionRunner(IConditionActions actions, Action<LogLevel, string> log)
    {
        _actions = actions;
        _log = log;
    }

    // Bot kapatılıp açılınca: çalışma sayaçları sıfırlanır.
    public void OnSessionStarted()
    {
        lock (_gate)
        {
            // Re-arming lets each rule fire as soon as its condition is true, whatever its repeat
            // interval; running sequences are left alone.
            foreach (var s in _state.Values) { s.Fires = 0; s.LimitLogged = false; s.Armed = true; }
        }
    }

    /// <summary>
    /// Counts fires across all rules since construction; OnSessionStarted does not reset it.
    /// </summary>
    public int FiredCount { get; private set; }
    internal int WaitingCommandsForTests => _lane.Waiting;

    private static string Key(ConditionRule r) => r.ConditionText();

    public void Tick(ConditionSettings settings, ConditionContext? context, DateTime utcNow)
    {
        HashSet<string> keys;
        lock (_gate)
        {
            // With the tab disabled the list is empty, so every stored state is treated as removed
            // below and its sequence is cancelled.
            var all = settings.Enabled
                ? settings.Rules.Where(r => r.Enabled).ToList()
                : new List<ConditionRule>();
            // The removal loop copies its matches with ToList, because removing from a dictionary
            // while enumerating it throws.
            keys = all.Select(Key).ToHashSet(StringComparer.Ordinal);

            // Silinmiş/kapatılmış kurallar: çalışıyorsa iptal et, durumunu temizle.
            foreach (var kvRemoved in _state.Where(kv => !keys.Contains(kv.Key)).ToList())
            {
                var rs = kvRemoved.Value;
                if (rs.Running is { IsCompleted: false })
                    _log(LogLevel.Info, "Koşul eylem dizisi iptal ediliyor (kural silindi/kapatıldı): " + kvRemoved.Key);
                // After removal the task is no longer tracked, so WhenIdleAsync will not wait for
                // it.
                rs.Cts?.Cancel();
                _state.Remove(kvRemoved.Key);
            }

            // Pruning has already happened; with no context no rule is evaluated, and sequences
            // already running continue.
            if (context is null) return; // dışarıda: çalışıyorsa kalsın, günceller yok

            // Öncelik engeli: bir (exclusive) kural çalışırken daha aşağıdaki kurallar başlamaz.
            int paused = int.MaxValue;

            // paused holds the lowest index of an exclusive rule that is running or has just
            // started. Rules are visited in ascending order, so only later rules are held back:
            // with an exclusive rule at index 1 running, a true rule at index 3 waits, while index
            // 0 can still fire.
            for (int i = 0; i < all.Count; i++)
            {
                var r = all[i];
                var key = Key(r);
                if (!_state.TryGetValue(key, out var st)) { st = new RuleState(); _state[key] = st; }
                var running = st.Running is { IsCompleted: false };

                // RunWhen is a flag set; the rule is inactive when it shares no bit with the
                // current mode.
                if ((r.RunWhen & context.Mode) == ConditionBotModes.None)
                {
                    // Bulunduğu modda çalışmayan kural: çalışıyorsa iptal edilir, yeniden kurulur.
                    st.Armed = true;
                    if (running)
                    {
                        var c2 = st.Cts;
                        if (c2 is { IsCancellationRequested: false }) { c2.Cancel(); _log(LogLevel.Info, "Koşul eylem dizisi iptal edildi (" + ConditionSettings.ModeText(context.Mode) + " durumunda bu kural çalışmaz): " + key); }
                    }
                    continue;
                }

                if (!context.Matches(r))
                {
                    // Re-arming means the next true result fires at once.
                    st.Armed = true;
                    if (running && r.CancelWhenFalse)
                    {
                        var c2 = st.Cts;
                        // After cancelling, continue skips the exclusive mark, so lower rules may
                        // start in this same tick.
                        if (c2 is { IsCancellationRequested: false }) { c2.Cancel(); _log(LogLevel.Info, "Koşul yanlışa döndü, eylem dizisi iptal edildi: " + key); continue; }
                    }
                    // An exclusive sequence keeps blocking lower rules even though its own
                    // condition is now false.
                    if (running && r.Exclusive) paused = Math.Min(paused, i);
                    continue;
                }

                // Koşul doğru.
                if (running) { if (r.Exclusive) paused = Math.Min(paused, i); continue; }
                if (i > paused) continue; // daha öndemli bir exclusive çalışıyor: bekle

                int repeatSec = r.EffectiveRepeatSeconds;
                // With a 30 s repeat and a last fire at 10:00:00, a tick at 10:00:29 does nothing
                // and one at 10:00:30 fires. With repeat 0 the rule fires once per stretch of
                // being true.
                bool fire = st.Armed || (repeatSec > 0 && utcNow - st.LastFiredUtc >= TimeSpan.FromSeconds(repeatSec));
                if (!fire) continue;

                // --- Kural tekrar sınırı (MaxFires) ---
                if (r.MaxFires > 0 && st.Fires >= r.MaxFires)
                {
                    // Armed stays set, so this branch is taken again on each later true tick, but
                    // logs only once.
                    if (!st.LimitLogged) { st.LimitLogged = true; _log(LogLevel.Info, $"Koşul tekrar sınırına ulaştı ({r.MaxFires} kez); bu oyun oturumunda yeniden tetiklenmez: {key}"); }
                    continue;
                }

                // Bekleme süresi: komut gönderen kurallar en az 2 sn arayla tetiklenir.
                int cooldownSec = Math.Max(r.CooldownSeconds, r.SendsCommands ? 2 : 0);
                // The cooldown also holds back an armed rule. A command rule with CooldownSeconds
                // 0 gets 2 s: fired at :00, false at :01, true again at :01.5, it waits until :02.
                if (cooldownSec > 0 && utcNow - st.LastFiredUtc < TimeSpan.FromSeconds(cooldownSec)) continue;

                // State is updated under the lock before the task starts, so the next Tick already
                // sees it as fired.
                st.Armed = false;
                st.LastFiredUtc = utcNow;
                st.Fires++;
                FiredCount++;
                // The old source belongs to a completed sequence, because running was false here.
                st.Cts?.Dispose(); st.Cts = new CancellationTokenSource();
                var ct = st.Cts.Token;
                var desc = r.Describe();
                // The zero-based index is the lane priority; the log shows it one-based.
                var priority = i;
                // A copy taken now, so later edits to the rule's action list do not reach this
                // sequence.
                var then = r.Then.ToList();
                _log(LogLevel.Info, $"Koşul tetiklendi (öncelik {priority + 1}{(r.MaxFires > 0 ? $", {st.Fires}/{r.MaxFires}" : string.Empty)}): {desc}");
                // Tick does not await the task; any exception other than cancellation leaves the
                // stored task faulted.
                st.Running = Task.Run(() => RunActionsAsync(then, desc, priority, ct));
                if (r.Exclusive) paused = Math.Min(paused, i);
            }
        }
    }

    private async Task RunActionsAsync(IReadOnlyList<ConditionAction> then, string desc, int priority, CancellationToken ct)
    {
        foreach (var a in then)
        {
            // Cancellation is checked between actions as well as inside each await.
            if (ct.IsCancellationRequested)
            {
                _log(LogLevel.Info, "Koşul eylem dizisi iptal edildi: " + desc);
                return;
            }
            try
            {
                ActionOutcome outcome;
                if (a.Kind == ConditionActionKind.Wait)
                {
                    // The argument is parsed as invariant-culture milliseconds; a cancelled delay
                    // throws into the catch below.
                    await Task.Delay(int.Parse(a.Argument, CultureInfo.InvariantCulture), ct).ConfigureAwait(false);
                    continue;
                }
                if (ConditionAction.IsCommand(a.Kind))
                {
                    // Komutlar paylaşılan şeritten kural önceliğiyle tek tek geçer.
                    using (await _lane.EnterAsync(priority, ct).ConfigureAwait(false))
                    {
                        // Cancellation may arrive while waiting for the lane, so it is checked
                        // again before the command executes.
                        ct.ThrowIfCancellationRequested();
                        outcome = await _actions.ExecuteAsync(a, ct).ConfigureAwait(false);
                    }
                }
                else outcome = await _actions.ExecuteAsync(a, ct).ConfigureAwait(false);

                _log(outcome.Success ? LogLevel.Info : LogLevel.Warning,
                    $"Koşul eylemi {a.Describe()}: {(outcome.Success ? "başarılı" : "başarısız")} — {outcome.Message}");
                // A failed action ends the sequence; the rule can fire again later through
                // re-arming or its repeat interval.
                if (!outcome.Success) return;
            }
            catch (OperationCanceledException)
            {
                _log(LogLevel.Info, "Koşul eylem dizisi iptal edildi: " + desc);
                return;
            }
        }
    }

    /// <summary>
    /// Cancels every token but keeps all states and does not wait; WhenIdleAsync does the waiting.
    /// </summary>
    public void CancelAll()
    {
        lock (_gate)
        {
            foreach (var s in _state.Values) s.Cts?.Cancel();
        }
    }

    public Task WhenIdleAsync()
    {
        lock (_gate)
            return Task.WhenAll(_state.Values.Select(s => s.Running ?? Task.CompletedTask));
    }

    /// <summary>
    /// Only cancels; it neither waits nor disposes the token sources.
    /// </summary>
    public void Dispose() => CancelAll();

    /// <summary>
    /// Maps the bool to the Running or Stopped mode.
    /// </summary>
    public static ConditionContext? BuildContext(GameSession? session, BotSettings settings, bool botRunning, DateTime? botStartedUtc)
        => BuildContext(session, settings, botRunning ? ConditionBotModes.Running : ConditionBotModes.Stopped, botStartedUtc);

    public static ConditionContext? BuildContext(GameSession? session, BotSettings settings, ConditionBotModes mode, DateTime? botStartedUtc, DateTime? localNow = null)
    {
        // No session, or a world that is not ready, gives null; Tick then only prunes removed
        // rules.
        if (session?.World is not { Ready: true }) return null;
        var s = session;
        // One timestamp, so the player and every entity position are estimated for the same
        // instant.
        long now = Environment.TickCount64;
        // An out-of-range ActiveIndex yields null, and InTrainingArea stays false.
        var area = settings.Training.Areas.ElementAtOrDefault(settings.Training.ActiveIndex);
        var party = s.World.PartySnapshot();
        // The first pet whose T4 is 3 feeds the pet fields; null makes them false or null.
        var growth = s.World.Pets().FirstOrDefault(p => p.T4 == 3);
        bool botRunning = mode != ConditionBotModes.Stopped;
        // localNow supplies a fixed clock; TimeOfDayMinutes uses local time, while the elapsed
        // values use UTC.
        var clock = localNow ?? DateTime.Now;

        return s.World.Read<ConditionContext?>((pl, ents) =>
        {
            // With no player the whole context is null.
            if (pl is null) return null;
            var pos = pl.Motion.CurrentEstimate(now);
            bool inArea = false;
            if (area is not null && area.HasCenter)
                inArea = TrainingGeometry.Contains(area, pos.X, pos.Y, pos.Region);

            // Envanter (ekipman yuvaları hariç) ad ve kod başına adetler.
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var it in pl.Inventory.Values.Where(x => x.Slot >= GameWorld.InventoryFirstSlot && x.Ref is not null))
            {
                // Each item adds to both its name and its code, case-insensitively: stacks of 5
                // and 3 give 8 under each key.
                counts[it.Ref.Name] = counts.GetValueOrDefault(it.Ref.Name) + it.Amount;
                counts[it.Ref.Code] = counts.GetValueOrDefault(it.Ref.Code) + it.Amount;
            }

            var buffs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var b in pl.State.Buffs)
            {
                var rs = b.Ref;
                if (rs is not null)
                {
                    buffs.Add(rs.Name);
                    buffs.Add(rs.Code);
                    if (rs.Group.Length > 0) buffs.Add(rs.Group);
                }
                else buffs.Add(b.SkillId.ToString(CultureInfo.InvariantCulture));
            }

            // The player is excluded by name; a party of one leaves this list empty and
            // PartyMinHpPercent null.
            var others = party?.Members.Where(m => !string.Equals(m.Name, pl.Name, StringComparison.OrdinalIgnoreCase)).ToList();

            // HpPercent and MpPercent are 0 when the max is missing or 0. InventoryFree is
            // capacity minus first slot minus occupied slots from that slot up, e.g. 45 − 13 − 20
            // = 12, floored at 0. Nearby counts use a 50-unit radius, and only living monsters are
            // counted. Party HP is the upper bits of HpMp times 10, so 0x73 gives 70.
            return new ConditionContext
            {
                InTown = TownRunner.InTown(pos) && !pos.IsDungeon,
                InTrainingArea = inArea,
                BotRunning = botRunning,
                Dead = !pl.State.Alive,
                HpPercent = pl.MaxHp is > 0 ? 100d * pl.Hp / pl.MaxHp.Value : 0d,
                MpPercent = pl.MaxMp is > 0 ? 100d * pl.Mp / pl.MaxMp.Value : 0d,
                Level = pl.Level,
                InventoryFree = Math.Max(0, pl.InventoryCapacity - GameWorld.InventoryFirstSlot - pl.Inventory.Keys.Count(k => k >= GameWorld.InventoryFirstSlot)),
                Gold = pl.Gold,
                ItemCounts = counts,
                BotElapsedSeconds = botRunning && botStartedUtc is { } started ? (DateTime.UtcNow - started).TotalSeconds : 0d,
                InGameSeconds = s.World.WorldLoadedUtc is { } loaded ? (DateTime.UtcNow - loaded).TotalSeconds : 0d,
                PartyMembers = party?.Members.Count ?? 0,
                NearbyPlayers = ents.Values.Count(e => e.Kind == EntityKind.Player && e.Motion.CurrentEstimate(now).DistanceTo(pos) <= 50d),
                NearbyMonsters = ents.Values.Count(e => e.Kind == EntityKind.Monster && e.State.Alive && e.Motion.CurrentEstimate(now).DistanceTo(pos) <= 50d),
                PetSummoned = growth is not null,
                PetHpPercent = growth is not null && growth.MaxHp > 0 ? 100d * growth.Hp / growth.MaxHp : null,
                PetHgpPercent = growth?.Hgp is { } hgp ? 100d * hgp / CosData.MaxHgp : null,
                Mode = mode,
                PartyMinHpPercent = others is { Count: > 0 } ? others.Min(m => (m.HpMp >> 4) * 10d) : null,
                X = pos.X,
                Y = pos.Y,
                Region = pos.Region,
                InCombat = pl.InCombat,
                TimeOfDayMinutes = clock.Hour * 60 + clock.Minute,
                ActiveBuffs = buffs,
            };
        });
    }
}
