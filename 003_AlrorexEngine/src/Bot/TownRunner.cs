/*
 * Runs one town tour. It reads the character's town state, asks TownPlanner which route stops have
 * work, then walks the matched town script step by step: walk, wait, teleport, script command and
 * NPC steps. At each needed NPC it opens the NPC and does repair, sell and buy, storage deposit
 * and withdraw, and guild storage deposit. Each item action counts bag, storage or gold totals
 * before and after the call, and it counts as done only when the difference matches. After every
 * NPC the plan is rebuilt so the route can end early. RunAsync can restart the tour once through a
 * return scroll when walking gets stuck or cannot continue.
 */
using System.Diagnostics;
using System.Globalization;
using Alrorex.Engine.Bot.Navigation;
using Alrorex.Engine.Bot.Script;
using Alrorex.Engine.Game;
using Alrorex.GameData;
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Bot;

/// <summary>
/// Şehir turu: karakterin bulunduğu şehrin rotasını yürür, planlanan NPC'lerde onarım, alım/satım, depolama,
/// depodan alma ve guild deposuna koyma işlerini yapar; her eşya işlemini çanta, depo ve altın sayılarıyla doğrular.
/// </summary>
public sealed class TownRunner(
    GameSession session,
    BotSettings settings,
    Action<LogLevel, string> log,
    Action<string> summary,
    TownOnceStore? once = null,
    Func<CancellationToken, Task<ActionOutcome>>? returnScroll = null,
    Random? random = null,
    ScriptHost? script = null)
{
    /// <summary>
    /// Plan and WalkToRoleAsync locate the route among these scripts. InTown always checks
    /// TownScripts.BuiltIn, even when this property is replaced.
    /// </summary>
    internal IReadOnlyList<TownScript> Scripts { get; init; } = TownScripts.BuiltIn;
    private readonly GameSession _s = session;
    private readonly BotSettings _cfg = settings;
    private readonly Action<LogLevel, string> _log = log;
    private readonly Action<string> _summary = summary;
    /// <summary>
    /// Supplies the ids passed to GetTownState, the progress copied into State, and the buy-once
    /// bookkeeping in BuyLineAsync. RunOnceAsync reloads it at the start of every run.
    /// </summary>
    private readonly TownOnceStore _once = once ?? new TownOnceStore(Guid.Empty);
    private readonly Func<CancellationToken, Task<ActionOutcome>>? _returnScroll = returnScroll;
    /// <summary>
    /// Used only by Jitter. Callers can pass a seeded instance to get repeatable offsets.
    /// </summary>
    private readonly Random _random = random ?? Random.Shared;
    /// <summary>
    /// The executor gets a copy of the script host made with the language's with expression. The
    /// host's own ReturnScroll wins; the constructor's returnScroll is used only when the host has
    /// none.
    /// </summary>
    private readonly ScriptCommandExecutor _commands = new(session, log, (script ?? new ScriptHost()) with
    {
        ReturnScroll = script?.ReturnScroll ?? returnScroll
    });
    /// <summary>
    /// Set once the bag is found full while StopIfBagFullWhileBuying is on. After that, Jobs plans
    /// no buys and ShopAsync stops its buy loop. The flag is never cleared, so it also holds for a
    /// restarted run of the same instance.
    /// </summary>
    private bool _skipBuys;
    /// <summary>
    /// Step lines whose server position correction has already been logged. WalkAsync adds each
    /// line at most once, which keeps repeated hops on one step from flooding the log.
    /// </summary>
    private readonly HashSet<int> _correctionNoted = [];
    // Hedefin ulaşılamaz (engelli) bulunduğu notu satır başına bir kez
    private readonly HashSet<int> _blockedNoted = [];
    /// <summary>
    /// One entry per NPC stop describing what happened there. VisitsText appends these to the
    /// finish summary. The list is never cleared, so a second run after a return scroll also shows
    /// the first run's entries.
    /// </summary>
    private readonly List<string> _visits = [];

    /// <summary>
    /// Only these command names run from the part of the script that was not walked (see
    /// FlowCommandsAsync). Every other command there is listed as skipped. Matching is
    /// case-sensitive.
    /// </summary>
    private static readonly HashSet<string> FlowCommands = new(StringComparer.Ordinal) { "stop", "disconnect", "profile" };

    /// <summary>
    /// Offsets only walk steps, and only when RandomizeWalk is on. Each axis gets its own uniform
    /// offset in [-range, range), and Z is left as it was. Example: range 5 and NextDouble 0.75
    /// give (1.5 - 1) * 5 = +2.5 units on that axis.
    /// </summary>
    internal TownStep Jitter(TownStep step)
    {
        var town = _cfg.Town;
        if (!town.RandomizeWalk || step.Kind != TownStepKind.Walk) return step;
        // Whatever is configured, the spread is held between 1 and 10 units.
        var range = Math.Clamp(town.RandomizeWalkRange, 1, 10);
        float Offset() => (float)((_random.NextDouble() * 2 - 1) * range);
        return step with { X = step.X + Offset(), Y = step.Y + Offset() };
    }

    /// <summary>Çantada hiç yer kalmadı diye biten bir alım var mıydı (tur bittiğinde dışarı bildirilir).</summary>
    public bool BagFullWhileBuying { get; private set; }

    /// <summary>Durdurucu komutun (stop) açıklaması.</summary>
    public string? ScriptStopReason { get; private set; }

    /// <summary>Bağlantı kapama komutunun (disconnect) açıklaması.</summary>
    public string? ScriptDisconnectReason { get; private set; }

    /// <summary>
    /// Exposes the live list, not a copy, so readers see entries added later.
    /// </summary>
    public IReadOnlyList<string> Visits => _visits;

    /// <summary>
    /// Builds the planner input. It takes the world's town state and adds current gold, buy-once
    /// progress, the storage capacity and, for each bag slot, its count of magic options. It
    /// returns null when the world has no town state. The planner then has nothing to work with and
    /// callers treat that as missing character data.
    /// </summary>
    private TownState? State()
    {
        var state = _s.World.GetTownState(_once.Ids);
        if (state is null) return null;
        var (gold, magicByBag) = _s.World.Read((pl, _) => (
            pl?.Gold,
            pl?.Inventory.Values.Where(i => i.Slot >= GameWorld.InventoryFirstSlot).ToDictionary(i => i.Slot, i => i.MagicOptions.Count)));
        // The capacity is taken only when storage has been loaded. Otherwise it stays null, so the
        // planner cannot mistake an unopened storage for an empty one.
        int? storageCapacity = _s.World.StorageLoaded ? (int)_s.World.StorageSnapshot().Item1 : null;
        return state with { Gold = gold, OnceProgress = _once.Progress, StorageCapacity = storageCapacity, MagicOptions = magicByBag };
    }

    /// <summary>
    /// Returns the first refusal reason: the general item check first, then the keep rules for this
    /// amount. Null means the action may go ahead. Every drop, store, guild store and sell asks
    /// this just before sending its request.
    /// </summary>
    private string? Guard(PickupAssetAction action, byte slot, int amount)
        => ItemSafety.Refusal(_s.World, action, slot) ?? ItemSafety.KeepRefusal(_s.World, _cfg, action, slot, amount);

    public TownPlan? Plan()
    {
        var state = State();
        // Plans against the configurable Scripts list, not only the built-in one.
        return state is not null ? TownPlanner.Plan(_s.World.Refs, Scripts, _cfg, state) : null;
    }

    /// <summary>
    /// True when a built-in town route has a point within 80 units of the position in the same
    /// region. This is the same radius RunOnceAsync and WalkToRoleAsync use to pick a route.
    /// </summary>
    public static bool InTown(GamePosition position)
        => TownScripts.Locate(TownScripts.BuiltIn, position.X, position.Y, 80, position.Region) is not null;

    public async Task<ActionOutcome> RunAsync(CancellationToken ct)
    {
        // Updated by RunOnceAsync with the current town, line and raw step text, so a cancellation
        // message can tell where the tour stopped.
        var where = "-";
        try
        {
            var first = await RunOnceAsync(ct, w => where = w).ConfigureAwait(false);
            // A restart is offered for Stuck every time. WalkAsync returns Stuck only when
            // ReturnIfStuck is on. CantContinue is offered only when ReturnWhenCantContinue is
            // set. Any other ending returns the first run's outcome unchanged.
            var option = first.Failure switch
            {
                RouteFailure.Stuck => $"rotada {_cfg.Town.ReturnIfStuckSeconds} sn takılırsa dön",
                RouteFailure.CantContinue when _cfg.Town.ReturnWhenCantContinue => "rota sürdürülemezse dön",
                _ => null
            };
            if (option is null) return first.Outcome;
            // Without a return-scroll delegate the tour cannot get back to the route start, so it
            // only warns and does not restart.
            if (_returnScroll is null)
            {
                _log(LogLevel.Warning, "Şehir turu: '" + option + "' seçili ama bu çağrıda dönüş parşömeni kullanılamıyor; tur yeniden başlatılmadı.");
                return first.Outcome;
            }
            _summary("Şehir turu: '" + option + "' seçili — dönüş parşömeniyle şehrin dönüş noktasına dönülüp tur bir kez yeniden başlatılıyor.");
            var returned = await _returnScroll(ct).ConfigureAwait(false);
            // If the scroll fails, the run is recorded as failed under "-" and the tour is not
            // restarted.
            if (!returned.Success) return Done(false, "-", $"'{option}': dönüş parşömeni kullanılamadı ({returned.Message}); tur yeniden başlatılmadı.");
            // The second run's outcome is final. Its own failure never leads to a third run.
            var repeat = await RunOnceAsync(ct, w => where = w).ConfigureAwait(false);
            return repeat.Outcome;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Records and summarises the cancellation before rethrowing, so the action log shows
            // the last step reached. Any partial buy was already saved by BuyLineAsync's finally
            // block.
            Done(false, "-", $"Şehir turu iptal edildi ({where}; bot durdu, elle iptal ya da süre doldu). Yarım kalan alım varsa sonucu çanta adediyle kaydedildi.");
            throw;
        }
    }

    private async Task<(ActionOutcome Outcome, RouteFailure Failure)> RunOnceAsync(CancellationToken ct, Action<string> at)
    {
        // Reloads the buy-once store first, so the plan sees progress saved by an earlier run,
        // including the first attempt before a restart.
        _once.Reload();
        var plan = Plan();
        if (plan is null) return (Done(false, "-", "Karakter verisi yok."), RouteFailure.None);
        foreach (var note in plan.Notes)
            _log(LogLevel.Warning, "Şehir turu notu: " + note);
        // The planner already found that some buys cannot fit. The flag is raised for the caller,
        // and buying is skipped for the rest of this instance when the stop option is on.
        if (plan.BagFullForBuys)
        {
            BagFullWhileBuying = true;
            if (_cfg.Town.StopIfBagFullWhileBuying) _skipBuys = true;
            _log(LogLevel.Warning, "Şehir turu: çantada yer olmadığı için alınamayacak: " + string.Join(", ", plan.NoBagRoom)
                + (_cfg.Town.StopIfBagFullWhileBuying ? ". 'Alım sırasında çanta dolarsa botu durdur' seçili: tur bitince bot duracak." : "."));
        }
        var location = plan.Location;
        // Without a matched town route nothing is walked. This keeps a route from being started
        // from a place that belongs to another town.
        if (location is null)
            return (Done(false, "-", $"Karakter bir şehirde değil ya da şehir belirlenemedi ({plan.Place}); sunucu bölgesi ve konumu hiçbir şehir rotasıyla (80 birim) eşleşmedi. Yanlış rota başlatılmadı; önce şehre dönün."), RouteFailure.None);
        var name = location.Script.Name;
        var refs = _s.World.Refs;
        foreach (var stop in plan.Stops)
            _log(LogLevel.Info, "Şehir turu planı (" + name + "): " + TownPlanner.Describe(refs, stop));
        // Drops run before the NPC check, so they happen even when no NPC has work. They use their
        // own settings and stop at the first drop that cannot be verified.
        await DropItemsAsync(name, ct).ConfigureAwait(false);

        var needed = plan.Needed;
        // Even with no NPC work, flow commands anywhere before the End step still run (afterIndex
        // -1 starts the scan at step 0). That way a stop or disconnect in the script is not lost.
        if (needed.Count == 0)
        {
            var idle = name + ": yapılacak iş yok (" + string.Join("; ", plan.Stops.Select(s => s.RoleText + ": " + s.SkipReason)) + "); tur yürünmeden atlandı";
            var early = await FlowCommandsAsync(location.Script, -1, idle, 0, ct).ConfigureAwait(false);
            if (early is { } earlyOutcome) return earlyOutcome;
            return (Done(true, name, idle + "."), RouteFailure.None);
        }

        // Maps script step index to its planned stop. Replan edits this dictionary in place while
        // the loop runs, so later NPC steps see the updated plans.
        var neededSteps = needed.ToDictionary(s => s.StepIndex);
        // The route is a list of step indexes that starts at the nearest route point and reaches
        // the needed NPC steps. The loop visits them in this order.
        var route = TownScripts.Route(location.Script, location.StepIndex, neededSteps.Keys);
        _summary($"Şehir turu: {name} algılandı ({plan.Place}; en yakın rota noktası {location.Distance:0} birim, {location.StepIndex + 1}. adım); "
            + $"uğranacak: {string.Join(", ", needed.Select(s => s.NpcText))}; {route.Count} adım");
        var sw = Stopwatch.StartNew();
        var visited = 0;
        TownStep? lastWalk = null;
        // Each iteration checks cancellation and whether the character is alive before acting. A
        // dead character ends the tour without asking for a restart.
        for (var position = 0; position < route.Count; position++)
        {
            var index = route[position];
            ct.ThrowIfCancellationRequested();
            if (!_s.World.Read((pl, _) => pl?.State.Alive ?? false))
                return (Done(false, name, "Şehir turu durdu: karakter öldü."), RouteFailure.None);
            var step = location.Script.Steps[index];
            at($"{name} {step.Line}. satır: {step.Raw}");
            switch (step.Kind)
            {
                case TownStepKind.Walk:
                    // The jittered target, not the script point, is both walked to and remembered
                    // as lastWalk. A later step back therefore returns to where the character
                    // actually went.
                    var target = Jitter(step);
                    var walked = await WalkRouteStepAsync(target, lastWalk, ct).ConfigureAwait(false);
                    // Stuck and other walk failures both end this run. Only Stuck maps to
                    // RouteFailure.Stuck; the rest map to CantContinue, which RunAsync may answer
                    // with one restart.
                    if (walked != WalkResult.Arrived)
                        return (Done(false, name, $"{name} {step.Line}. satır: {(walked == WalkResult.Stuck ? $"{_cfg.Town.ReturnIfStuckSeconds} sn takılı kalındı" : "yürünemedi")} ({step.Raw})."),
                            walked == WalkResult.Stuck ? RouteFailure.Stuck : RouteFailure.CantContinue);
                    lastWalk = target;
                    await WalkDelayAsync(ct).ConfigureAwait(false);
                    break;
                case TownStepKind.Wait:
                    await Task.Delay(step.WaitMs, ct).ConfigureAwait(false);
                    break;
                case TownStepKind.Teleport:
                    var error = await TeleportAsync(step, ct).ConfigureAwait(false);
                    if (error is not null)
                        return (Done(false, name, $"{name} {step.Line}. satır ({step.Raw}): {error}; tur burada durdu."), RouteFailure.CantContinue);
                    // After a teleport the previous walk point is on the other side of the gate,
                    // so stepping back is disabled until the next walk step.
                    lastWalk = null;
                    break;
                // Commands on the walked route run in place. CommandOutcome returns null for flows
                // that let the route continue.
                case TownStepKind.Command when step.Script is { } line:
                    var result = await _commands.ExecuteAsync(line, ScriptScope.TownOnly, ct).ConfigureAwait(false);
                    if (CommandOutcome(name, result, visited) is { } stopped) return stopped;
                    break;
                // NPC steps missing from neededSteps, including those Replan removed, match no
                // case and are passed over. After a needed NPC the plan is rebuilt. A null from
                // Replan means keep walking.
                case TownStepKind.Npc when neededSteps.TryGetValue(index, out var planned):
                    // visited counts NPCs that were actually selected, not NPCs whose jobs all
                    // succeeded.
                    if (await NpcAsync(step, planned, ct).ConfigureAwait(false)) visited++;
                    var finished = Replan(location.Script, route, position, neededSteps);
                    if (finished is null) break;
                    var text = $"{name} tamamlandı: {sw.Elapsed.TotalSeconds:0.0} sn, {visited} NPC'de işlem yapıldı; {finished}{VisitsText()}";
                    var flow = await FlowCommandsAsync(location.Script, index, text, visited, ct).ConfigureAwait(false);
                    if (flow is { } flowOutcome) return flowOutcome;
                    return (Done(true, name, text), RouteFailure.None);
                // An End step finishes the tour at once. Flow commands are not scanned on this
                // path.
                case TownStepKind.End:
                    return (Done(true, name, $"{name} tamamlandı: {sw.Elapsed.TotalSeconds:0.0} sn, {visited} NPC'de işlem yapıldı.{VisitsText()}"), RouteFailure.None);
            }
        }
        // The route ran out without reaching End. Flow commands after the last route step still
        // get their chance before success is reported.
        var summaryText = $"{name} tamamlandı: {sw.Elapsed.TotalSeconds:0.0} sn, {visited} NPC'de işlem yapıldı.{VisitsText()}";
        var rest = await FlowCommandsAsync(location.Script, route.Count > 0 ? route[route.Count - 1] : -1, summaryText, visited, ct).ConfigureAwait(false);
        if (rest is { } restOutcome) return restOutcome;
        return (Done(true, name, summaryText), RouteFailure.None);
    }

    private string VisitsText()
        => _visits.Count > 0
            ? " (" + string.Join(" | ", _visits) + ")"
            : string.Empty;

    /// <summary>
    /// Maps a script command's flow to a tour ending, or null to keep going. Stop and disconnect
    /// save their message for the caller and report RouteFailure.None, so RunAsync never restarts
    /// after them. Only a failed command reports CantContinue, which may trigger one restart
    /// through the return scroll.
    /// </summary>
    private (ActionOutcome, RouteFailure)? CommandOutcome(string town, ScriptStepResult result, int visited)
    {
        switch (result.Flow)
        {
            case ScriptFlow.StopBot:
                ScriptStopReason = result.Message;
                return (Done(false, town, $"{town}: {result.Message} ({visited} NPC'de işlem yapıldı)."), RouteFailure.None);
            case ScriptFlow.Disconnect:
                ScriptDisconnectReason = result.Message;
                return (Done(false, town, $"{town}: {result.Message} ({visited} NPC'de işlem yapıldı)."), RouteFailure.None);
            case ScriptFlow.EndScript:
                return (Done(true, town, $"{town}: {result.Message} ({visited} NPC'de işlem yapıldı)."), RouteFailure.None);
            case ScriptFlow.Failed:
                return (Done(false, town, town + ": " + result.Message + "; tur burada durdu."), RouteFailure.CantContinue);
            default:
                return null;
        }
    }

    /// <summary>
    /// Runs the stop, disconnect and profile commands that sit in the script after afterIndex and
    /// before the first End step, so the tour still honours them when it ends before walking that
    /// far. Other commands found there are not run; their lines are gathered and logged once. The
    /// first command whose flow ends the tour returns its outcome at once.
    /// </summary>
    private async Task<(ActionOutcome, RouteFailure)?> FlowCommandsAsync(TownScript script, int afterIndex, string context, int visited, CancellationToken ct)
    {
        var skipped = new List<string>();
        for (var i = afterIndex + 1; i < script.Steps.Count; i++)
        {
            var step = script.Steps[i];
            if (step.Kind == TownStepKind.End) break;
            if (step.Kind != TownStepKind.Command || step.Script is not { } line) continue;
            if (!FlowCommands.Contains(line.Name))
            {
                skipped.Add($"{step.Line}. satır '{line.Name}'");
                continue;
            }
            _log(LogLevel.Info, $"Şehir turu: {context}; rotanın kalanındaki akış komutu yürütülüyor: {step.Raw}.");
            var result = await _commands.ExecuteAsync(line, ScriptScope.TownOnly, ct).ConfigureAwait(false);
            if (CommandOutcome(script.Name, result, visited) is { } outcome) return outcome;
        }
        if (skipped.Count > 0)
            _log(LogLevel.Info, "Şehir turu: rotanın yürünmeyen kısmındaki komutlar atlandı (" + string.Join(", ", skipped) + ").");
        return null;
    }

    /// <summary>
    /// Rebuilds the plan from fresh state after an NPC visit. It returns null (keep walking) when
    /// the plan cannot be made or now matches another script. Otherwise every NPC step left on the
    /// route is removed from neededSteps and only stops still needed are put back. The finish text
    /// comes back only when no remaining NPC needs work and no command step is left.
    /// </summary>
    private string? Replan(TownScript script, IReadOnlyList<int> route, int position, Dictionary<int, TownStop> neededSteps)
    {
        var plan = Plan();
        if (plan?.Location is not { } location || location.Script.Name != script.Name) return null;
        // Example: route [3, 5, 8, 9] at position 1. This set holds the NPC steps among 8 and 9.
        var remaining = route.Skip(position + 1).Where(i => script.Steps[i].Kind == TownStepKind.Npc).ToHashSet();
        var stillNeeded = plan.Needed.Where(s => remaining.Contains(s.StepIndex)).ToList();
        foreach (var index in remaining) neededSteps.Remove(index);
        foreach (var stop in stillNeeded) neededSteps[stop.StepIndex] = stop;
        // A remaining command step keeps the route going, even when no NPC needs work, so that it
        // runs in place. Remaining walk steps are not walked when the tour ends here.
        if (stillNeeded.Count > 0 || route.Skip(position + 1).Any(i => script.Steps[i].Kind == TownStepKind.Command)) return null;
        return "kalan rota NPC'lerinde iş kalmadı, tur erken bitti";
    }

    private async Task DropItemsAsync(string town, CancellationToken ct)
    {
        // Drops need both the town drop option and permission for item actions, plus character
        // data.
        if (!_cfg.Town.DropItemsInTown || !_cfg.Pickup.AllowAssetActions || State() is not { } state) return;
        var refs = _s.World.Refs;
        var drops = TownPlanner.Drops(refs, _cfg, state);
        if (drops.Count == 0) return;
        _summary($"Şehir turu ({town}): 'Yere at' seçili {drops.Count} yığın atılacak: {string.Join(", ", drops.Select(d => $"{refs.Item(d.ItemId)?.Name ?? d.ItemId.ToString()} ×{d.Amount}"))}.");
        foreach (var item in drops)
            if (!await DropVerifiedAsync(item, ct).ConfigureAwait(false)) break;
    }

    /// <summary>
    /// Drops the whole stack in the planned slot. It returns false only when a sent drop cannot be
    /// verified, which stops the remaining drops. A stack that has moved, changed item or been
    /// refused returns true, so the caller goes on to the next item.
    /// </summary>
    private async Task<bool> DropVerifiedAsync(TownItem planned, CancellationToken ct)
    {
        var name = _s.World.Refs.Item(planned.ItemId)?.Name ?? planned.ItemId.ToString();
        var current = _s.World.Read((pl, _) =>
        {
            // A slot now holding another item, or an empty slot, reads as 0 and the drop is
            // skipped.
            if (pl is null || !pl.Inventory.TryGetValue(planned.Slot, out var item) || item.ItemId != planned.ItemId) return 0;
            return item.Amount;
        });
        if (current == 0)
        {
            _log(LogLevel.Info, $"Şehir turu: atılacak {name} artık yer {planned.Slot}'te değil; atlandı.");
            return true;
        }
        var refusal = Guard(PickupAssetAction.Drop, planned.Slot, current);
        if (refusal is not null)
        {
            _log(LogLevel.Warning, $"Şehir turu: {name} atılmadı — {refusal}.");
            return true;
        }
        var before = BagCount(planned.ItemId);
        var dropped = await _s.Actions.DropItemAsync(planned.Slot, ct).ConfigureAwait(false);
        // Gives the inventory update time to arrive before counting again.
        await Task.Delay(200, ct).ConfigureAwait(false);
        var after = BagCount(planned.ItemId);
        // The item's bag total must fall by exactly the stack size. Example: 25 in the bag with a
        // stack of 10 must end at 15. A different drop then looks like a failure.
        var ok = dropped.Success && before - after == current;
        _log(ok ? LogLevel.Info : LogLevel.Warning, ok
            ? $"Şehir turu: yere atıldı {name} ×{current} (Toplama Filtresi 'Yere at'): çantada {before}→{after}."
            : $"Şehir turu: {name} ×{current} atılması doğrulanamadı ({dropped.Message}); çantada {before}→{after}. Atma durdu.");
        return ok;
    }

    /// <summary>
    /// Recomputes withdraws from fresh state and returns how many were verified. It stops at the
    /// first unverified one.
    /// </summary>
    private async Task<int> WithdrawItemsAsync(uint npcUid, CancellationToken ct)
    {
        var state = State();
        if (state is null) return 0;
        var refs = _s.World.Refs;
        var withdraws = TownPlanner.Withdraws(refs, _cfg, state);
        // Logs each withdraw rule that got no planned withdraw and is still unmet, meaning its
        // amount is 0 or the bag holds less than its amount. Such items could not be taken from
        // storage.
        foreach (var rule in _cfg.Pickup.Rules.Where(r => r.Withdraw && r.ItemId != 0 && withdraws.All(w => w.ItemId != r.ItemId)))
        {
            var inBag = state.Items.Where(i => i.Slot >= GameWorld.InventoryFirstSlot && i.ItemId == rule.ItemId).Sum(i => i.Amount);
            if (rule.WithdrawAmount == 0 || inBag < rule.WithdrawAmount)
                _log(LogLevel.Info, $"Şehir turu: '{rule.Name}' depoda yok; depodan alınamadı (çantada {inBag}).");
        }
        var done = 0;
        // Only withdraws with a known storage slot are attempted.
        foreach (var planned in withdraws.Where(w => w.StorageSlot is not null))
        {
            if (!await WithdrawVerifiedAsync(npcUid, planned, ct).ConfigureAwait(false)) break;
            done++;
        }
        return done;
    }

    /// <summary>
    /// Moves the whole stack in one storage slot to the first free bag slot. Success needs the bag
    /// total to rise and the storage total to fall by exactly the stack size.
    /// </summary>
    private async Task<bool> WithdrawVerifiedAsync(uint npcUid, TownWithdraw planned, CancellationToken ct)
    {
        var name = _s.World.Refs.Item(planned.ItemId)?.Name ?? planned.ItemId.ToString();
        // Safe to unwrap because WithdrawItemsAsync passes only withdraws that have a slot.
        var storageSlot = planned.StorageSlot!.Value;
        var stack = _s.World.StorageSnapshot().Item3.GetValueOrDefault(storageSlot);
        // A storage slot that is empty or now holds another item gives 0, and the withdraw is
        // skipped as already done.
        var amount = stack is not null && stack.ItemId == planned.ItemId ? stack.Amount : 0;
        if (amount == 0)
        {
            _log(LogLevel.Info, $"Şehir turu: depodan alınacak {name} artık depo yeri {storageSlot}'te değil; atlandı.");
            return true;
        }
        // Without a free slot, later withdraws cannot fit either, so false ends the loop.
        if (FreeBagSlot() is not { } free)
        {
            _log(LogLevel.Warning, $"Şehir turu: {name} ×{amount} depodan alınamadı — çantada boş yer yok.");
            return false;
        }
        int Stored() => _s.World.StorageSnapshot().Item3.Values.Where(i => i.ItemId == planned.ItemId).Sum(i => i.Amount);
        var bagBefore = BagCount(planned.ItemId);
        var storedBefore = Stored();
        var taken = await _s.Actions.TakeFromStorageAsync(npcUid, storageSlot, free, ct).ConfigureAwait(false);
        await Task.Delay(200, ct).ConfigureAwait(false);
        var bagAfter = BagCount(planned.ItemId);
        var storedAfter = Stored();
        // Example: 50 in the slot, bag 10 and storage 80 before. Success needs bag 60 and storage
        // 30.
        var ok = taken.Success && bagAfter - bagBefore == amount && storedBefore - storedAfter == amount;
        // A target of 0 is shown as "all" (hepsi) in the log.
        var target = planned.Target != 0 ? planned.Target.ToString(CultureInfo.InvariantCulture) : "hepsi";
        _log(ok ? LogLevel.Info : LogLevel.Warning, ok
            ? $"Şehir turu: depodan alındı {name} ×{amount} (Toplama Filtresi 'Depoya Al', hedef {target}): çantada {bagBefore}→{bagAfter}, depoda {storedBefore}→{storedAfter}."
            : $"Şehir turu: {name} ×{amount} depodan alınması doğrulanamadı ({taken.Message}); çantada {bagBefore}→{bagAfter}, depoda {storedBefore}→{storedAfter}.");
        return ok;
    }

    /// <summary>
    /// Adds the optional pause after each walk step. It is skipped when the option is off or the
    /// delay is not positive.
    /// </summary>
    private Task WalkDelayAsync(CancellationToken ct)
    {
        var town = _cfg.Town;
        if (town is null || !town.UseWalkDelay || town.WalkDelayMs <= 0) return Task.CompletedTask;
        return Task.Delay(town.WalkDelayMs, ct);
    }

    /// <summary>
    /// Stores up to the planned amount from one bag slot. If only part of the stack is stored, it
    /// first splits that part into a free bag slot and stores the split stack. Skips and refusals
    /// return true. A failed split, no free slot or an unverified store returns false, which stops
    /// the remaining stores.
    /// </summary>
    private async Task<bool> StoreVerifiedAsync(uint npcUid, TownItem planned, CancellationToken ct)
    {
        var refs = _s.World.Refs;
        var name = refs.Item(planned.ItemId)?.Name ?? planned.ItemId.ToString();
        var current = _s.World.Read<int?>((pl, _) =>
        {
            // Equipment slots below the first bag slot are never stored, and neither is a slot
            // that now holds another item.
            if (pl is null || !pl.Inventory.TryGetValue(planned.Slot, out var item) || item.ItemId != planned.ItemId || item.Slot < GameWorld.InventoryFirstSlot) return null;
            return item.Amount;
        });
        if (current is not { } inSlot)
        {
            _log(LogLevel.Warning, $"Şehir turu: depolanacak {name} artık yer {planned.Slot}'te değil; atlandı.");
            return true;
        }
        // Example: planned 30 with 50 in the slot stores 30. Planned 80 with 50 stores the whole
        // 50 without a split.
        var count = Math.Min(planned.Amount, inSlot);
        var refusal = Guard(PickupAssetAction.Store, planned.Slot, count);
        if (refusal is not null)
        {
            _log(LogLevel.Warning, $"Şehir turu: {name} ×{count} depolanmadı — {refusal}.");
            return true;
        }
        int Stored() => _s.World.StorageSnapshot().Item3.Values.Where(i => i.ItemId == planned.ItemId).Sum(i => i.Amount);
        var bagBefore = BagCount(planned.ItemId);
        var storedBefore = Stored();
        var slot = planned.Slot;
        // The store request sends a whole slot, so a partial amount has to be moved to its own
        // slot first.
        if (count < inSlot)
        {
            if (FreeBagSlot() is not { } target)
            {
                _log(LogLevel.Warning, $"Şehir turu: {name} ×{count} depolanamadı — yığını bölmek için çantada boş yer yok.");
                return false;
            }
            // The cast assumes the count fits in 16 bits; stack sizes are expected to.
            var split = await _s.Actions.MoveItemAsync(planned.Slot, target, (ushort)count, ct).ConfigureAwait(false);
            if (!split.Success)
            {
                _log(LogLevel.Warning, $"Şehir turu: {name} yığını bölünemedi ({split.Message}); depolama durdu.");
                return false;
            }
            slot = target;
        }
        var stored = await _s.Actions.StoreItemAsync(npcUid, slot, ct).ConfigureAwait(false);
        await Task.Delay(200, ct).ConfigureAwait(false);
        var bagAfter = BagCount(planned.ItemId);
        var storedAfter = Stored();
        // The bag total must fall and the storage total rise by exactly the stored count.
        var ok = stored.Success && bagBefore - bagAfter == count && storedAfter - storedBefore == count;
        _log(ok ? LogLevel.Info : LogLevel.Warning, ok
            ? $"Şehir turu: depolandı {name} ×{count} (Toplama Filtresi 'Depola'): çantada {bagBefore}→{bagAfter}, depoda {storedBefore}→{storedAfter}."
            : $"Şehir turu: {name} ×{count} depolaması doğrulanamadı ({stored.Message}); çantada {bagBefore}→{bagAfter}, depoda {storedBefore}→{storedAfter}.");
        return ok;
    }

    /// <summary>
    /// Same flow as StoreVerifiedAsync, but for guild storage. Counts are taken from the guild
    /// storage snapshot, which is assumed loaded by the open call.
    /// </summary>
    private async Task<bool> GuildStoreVerifiedAsync(uint npcUid, TownItem planned, CancellationToken ct)
    {
        var name = _s.World.Refs.Item(planned.ItemId)?.Name ?? planned.ItemId.ToString();
        var current = _s.World.Read<int?>((pl, _) =>
        {
            if (pl is null || !pl.Inventory.TryGetValue(planned.Slot, out var item) || item.ItemId != planned.ItemId || item.Slot < GameWorld.InventoryFirstSlot) return null;
            return item.Amount;
        });
        if (current is not { } inSlot)
        {
            _log(LogLevel.Warning, $"Şehir turu: guild deposuna konacak {name} artık yer {planned.Slot}'te değil; atlandı.");
            return true;
        }
        // A planned amount of 0 or less stores one item, since the amount is raised to at least 1
        // before it is capped by the stack size.
        var count = Math.Min(Math.Max(1, planned.Amount), inSlot);
        var refusal = Guard(PickupAssetAction.GuildStore, planned.Slot, count);
        if (refusal is not null)
        {
            _log(LogLevel.Warning, $"Şehir turu: {name} ×{count} guild deposuna konmadı — {refusal}.");
            return true;
        }
        int InGuild() => _s.World.GuildStorageSnapshot().Item3.Values.Where(i => i.ItemId == planned.ItemId).Sum(i => i.Amount);
        var bagBefore = BagCount(planned.ItemId);
        var guildBefore = InGuild();
        var slot = planned.Slot;
        if (count < inSlot)
        {
            if (FreeBagSlot() is not { } target)
            {
                _log(LogLevel.Warning, $"Şehir turu: {name} ×{count} guild deposuna konamadı — yığını bölmek için çantada boş yer yok.");
                return false;
            }
            var split = await _s.Actions.MoveItemAsync(planned.Slot, target, (ushort)count, ct).ConfigureAwait(false);
            if (!split.Success)
            {
                _log(LogLevel.Warning, $"Şehir turu: {name} yığını bölünemedi ({split.Message}); guild deposuna koyma durdu.");
                return false;
            }
            slot = target;
        }
        var stored = await _s.Actions.StoreToGuildAsync(npcUid, slot, ct).ConfigureAwait(false);
        await Task.Delay(200, ct).ConfigureAwait(false);
        var bagAfter = BagCount(planned.ItemId);
        var guildAfter = InGuild();
        // Success needs the bag total to fall and the guild total to rise by exactly the count.
        var ok = stored.Success && bagBefore - bagAfter == count && guildAfter - guildBefore == count;
        _log(ok ? LogLevel.Info : LogLevel.Warning, ok
            ? $"Şehir turu: guild deposuna kondu {name} ×{count} (Toplama Filtresi 'Guilde aktar'): çantada {bagBefore}→{bagAfter}, guild deposunda {guildBefore}→{guildAfter}."
            : $"Şehir turu: {name} ×{count} guild deposuna konması doğrulanamadı ({stored.Message}); çantada {bagBefore}→{bagAfter}, guild deposunda {guildBefore}→{guildAfter}.");
        return ok;
    }

    /// <summary>
    /// Sells up to the planned amount from one slot. Success is judged only by the bag total
    /// falling by the sold count. Gold before and after is only logged.
    /// </summary>
    private async Task<bool> SellVerifiedAsync(uint npcUid, TownItem planned, CancellationToken ct)
    {
        var refs = _s.World.Refs;
        var name = refs.Item(planned.ItemId)?.Name ?? planned.ItemId.ToString();
        var current = _s.World.Read((pl, _) =>
        {
            if (pl is null || !pl.Inventory.TryGetValue(planned.Slot, out var item)) return 0;
            // Selling only goes ahead for the planned item, in a bag slot, with known item data
            // that is not rare. Anything else reads as 0 and is skipped.
            return item.ItemId == planned.ItemId && item.Slot >= GameWorld.InventoryFirstSlot && item.Ref is { IsRare: false } ? item.Amount : 0;
        });
        if (current <= 0)
        {
            _log(LogLevel.Info, $"Şehir turu: satılacak {name} artık yer {planned.Slot}'te değil; atlandı.");
            return true;
        }
        // Example: planned 0 with 12 in the slot sells 1; planned 20 with 12 sells 12.
        var toSell = Math.Min(current, Math.Max(1, planned.Amount));
        // The log reason marks enabled buy-list items as surplus above the buy target; everything
        // else is a pickup-filter sale.
        var why = _cfg.Town.BuyList.Any(b => b.Enabled && b.ItemId == planned.ItemId) ? "alım hedefini aşan fazlalık" : "Toplama Filtresi 'Sat'";
        var refusal = Guard(PickupAssetAction.Sell, planned.Slot, toSell);
        if (refusal is not null)
        {
            _log(LogLevel.Warning, $"Şehir turu: {name} ×{toSell} satılmadı — {refusal}.");
            return true;
        }
        var bagBefore = BagCount(planned.ItemId);
        var goldBefore = Gold();
        var sold = await _s.Actions.SellAsync(npcUid, planned.Slot, (ushort)toSell, ct).ConfigureAwait(false);
        await Task.Delay(200, ct).ConfigureAwait(false);
        var bagAfter = BagCount(planned.ItemId);
        var goldAfter = Gold();
        var ok = sold.Success && bagBefore - bagAfter == toSell;
        _log(ok ? LogLevel.Info : LogLevel.Warning, ok
            ? $"Şehir turu: satıldı {name} ×{toSell} ({why}): çantada {bagBefore}→{bagAfter}, altın {goldBefore:N0}→{goldAfter:N0}."
            : $"Şehir turu: {name} ×{toSell} satışı doğrulanamadı ({sold.Message}); çantada {bagBefore}→{bagAfter}, altın {goldBefore:N0}→{goldAfter:N0}.");
        return ok;
    }

    /// <summary>
    /// Walks the matched town route up to the first NPC step with the given role, without doing any
    /// NPC work. It returns a failed outcome, never an exception, for missing data, no nearby
    /// route, no such role, a teleport before the NPC, or a walk that fails. Commands and NPC steps
    /// along the way are neither run nor waited on.
    /// </summary>
    public async Task<ActionOutcome> WalkToRoleAsync(string role, CancellationToken ct)
    {
        var state = _s.World.GetTownState(_once.Ids);
        if (state is null) return new(false, "Karakter verisi yok.", 0, null, null);
        // Uses the same 80-unit route match as a full tour.
        var location = TownScripts.Locate(Scripts, state.X, state.Y, 80, state.Region);
        if (location == null) return new(false, "Karakter bir şehir rotasının yakınında değil; NPC'ye rota olmadan yürünmez (ulaşılamayan hedef).", 0, null, null);
        var target = -1;
        for (var i = 0; i < location.Script.Steps.Count; i++)
        {
            var step = location.Script.Steps[i];
            if (step is { Kind: TownStepKind.Npc } && step.Role == role) { target = i; break; }
        }
        if (target < 0) return new(false, $"{location.Script.Name} rotasında {TownScripts.RoleText(role)} adımı yok; yürünmedi.", 0, null, null);
        var route = TownScripts.Route(location.Script, location.StepIndex, [target]);
        var sw = Stopwatch.StartNew();
        TownStep? lastWalk = null;
        foreach (var index in route)
        {
            ct.ThrowIfCancellationRequested();
            var step = location.Script.Steps[index];
            switch (step.Kind)
            {
                case TownStepKind.Walk:
                    var walkTarget = Jitter(step);
                    if (await WalkRouteStepAsync(walkTarget, lastWalk, ct).ConfigureAwait(false) != WalkResult.Arrived)
                        return new(false, $"{location.Script.Name} {step.Line}. satır: yürünemedi ({step.Raw}).", (int)sw.ElapsedMilliseconds, null, null);
                    lastWalk = walkTarget;
                    await WalkDelayAsync(ct).ConfigureAwait(false);
                    break;
                case TownStepKind.Wait:
                    await Task.Delay(step.WaitMs, ct).ConfigureAwait(false);
                    break;
                case TownStepKind.Teleport:
                    // A teleport is never used on this path, so a route needing one ends here.
                    return new(false, location.Script.Name + " rotasında NPC'den önce ışınlanma var (" + step.Raw + "); elle işlemde ışınlanılmaz.", (int)sw.ElapsedMilliseconds, null, null);
            }
            // Stops as soon as the target step index is reached, even if the route lists more
            // steps.
            if (index == target) break;
        }
        _log(LogLevel.Info, $"{location.Script.Name}: {route.Count} rota adımıyla {TownScripts.RoleText(role)} önüne yüründü ({sw.Elapsed.TotalSeconds:0.0} sn).");
        return new(true, $"{location.Script.Name} rotasıyla NPC önüne yüründü ({sw.Elapsed.TotalSeconds:0.0} sn)", (int)sw.ElapsedMilliseconds, null, null);
    }

    /// <summary>
    /// Records every tour ending in the world action log and the summary with the town and message.
    /// The returned outcome always carries 0 elapsed time.
    /// </summary>
    private ActionOutcome Done(bool ok, string town, string message)
    {
        _s.World.RecordAction("Şehir turu", town, message, ok, null, null, null);
        _summary("Şehir turu: " + (ok ? "tamam" : "durdu") + " — " + message);
        return new(ok, message, 0, null, null);
    }

    /// <summary>
    /// Reads the estimated position and movement at the current tick. The run speed is divided by
    /// 10 and floored at 1, and it is used as the divisor in arrival timeouts.
    /// </summary>
    private (GamePosition Position, bool Moving, float Speed) Me() => _s.World.Read((pl, _) => (
        pl.Motion.CurrentEstimate(Environment.TickCount64),
        pl.Motion.IsMovingAt(Environment.TickCount64),
        Math.Max(1f, pl.State.RunSpeed / 10f)));

    /// <summary>
    /// Uses the gate named by a teleport step. Returns null on success or an error text, and never
    /// throws for a failed teleport. The source gate must lie within 60 units of the character. The
    /// target gate is looked up within 2000 units of the source. The teleport is done only once a
    /// new character load has been seen.
    /// </summary>
    private async Task<string?> TeleportAsync(TownStep step, CancellationToken ct)
    {
        var refs = _s.World.Refs;
        var (sourceName, targetName) = TownScripts.TeleportNames(step);
        var pos = Me().Position;
        var source = TownScripts.ResolveTeleport(refs, sourceName, pos.X, pos.Y, 60);
        if (source is null) return "kaynak geçit '" + sourceName + "' 60 birim içinde Media.pk2 ışınlanma verisinde bulunamadı";
        var target = TownScripts.ResolveTeleport(refs, targetName, source.X, source.Y, 2000);
        if (target is null) return "hedef geçit '" + targetName + "' ışınlanma verisinde bulunamadı";
        // Chooses the nearest visible entity built from the source gate's structure id. It must be
        // within the same 60 units.
        var gate = _s.World.Read((_, ents) => ents.Values.Where(e => e.RefId == source.StructureId).OrderBy(e => e.Motion.Source.DistanceTo(pos)).FirstOrDefault());
        if (gate is null || gate.Motion.Source.DistanceTo(pos) > 60) return $"kaynak geçit '{source.Name}' ({source.Code}) yakında görünmüyor";
        // Continuations run asynchronously, so completing this from the world's event handler does
        // not run the tour's code inside that handler.
        var loaded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnEvent(WorldEvent e)
        {
            if (e.Kind == WorldEventKind.CharacterLoaded) loaded.TrySetResult();
        }
        // Subscribing before sending the request means a load event that arrives quickly is not
        // missed. The finally block always removes the handler again.
        _s.World.Event += OnEvent;
        try
        {
            var result = await _s.Actions.TeleportAsync(gate.UniqueId, target.Id, ct).ConfigureAwait(false);
            if (!result.Success) return $"ışınlanma '{source.Name}' → '{target.Name}' başarısız: {result.Message}";
            // Waits up to 40 seconds for the load event. A cancelled token also ends the wait,
            // through the delay task, and gives the same message.
            if (await Task.WhenAny(loaded.Task, Task.Delay(TimeSpan.FromSeconds(40), ct)).ConfigureAwait(false) != loaded.Task)
                return "'" + target.Name + "' ışınlanması 40 sn içinde tamamlanmadı (yeni karakter verisi gelmedi)";
            _log(LogLevel.Info, $"Şehir turu: geçit '{source.Name}' ({source.Code}) → '{target.Name}' ({target.Code}) ışınlanması tamamlandı.");
            return null;
        }
        finally
        {
            _s.World.Event -= OnEvent;
        }
    }

    /// <summary>
    /// Finishes the repair check opened before the request, waiting the settle time, and logs which
    /// items' durability rose. It also logs worn items that did not change and worn items whose
    /// maximum could not be confirmed. Spent gold is the drop in gold, or 0 if gold did not fall.
    /// Returns true only when at least one item rose.
    /// </summary>
    private async Task<bool> VerifyRepairAsync(GameWorld.RepairCheck check, ulong goldBefore, CancellationToken ct)
    {
        var report = await _s.World.CompleteRepairCheckAsync(check, true, GameWorld.RepairSettle, ct).ConfigureAwait(false);
        var goldAfter = Gold();
        var spent = goldBefore > goldAfter ? goldBefore - goldAfter : 0UL;
        var raised = report.Raised;
        var goldText = $"altın −{spent:N0} ({goldBefore:N0} → {goldAfter:N0})";
        if (raised.Count > 0)
            _log(LogLevel.Info, $"Onarım doğrulandı ({raised.Count} eşya yükseldi; {goldText}): {string.Join("; ", raised.Select(l => l.Text))}.");
        else
            _log(LogLevel.Warning, "Onarım isteği kabul edildi ama hiçbir eşyanın dayanıklılığı artmadı (" + goldText + "); yükselme yok.");
        // Slots below WearCount are the worn equipment; only those are reported here.
        var unchanged = report.Lines.Where(l => l.Slot < InventoryConstants.WearCount && !l.Raised).ToList();
        if (unchanged.Count > 0)
            _log(LogLevel.Info, "Onarımda değişmeyen donanım: " + string.Join("; ", unchanged.Select(l => l.Text)) + ".");
        foreach (var line in report.Unconfirmed.Where(l => l.Slot < InventoryConstants.WearCount))
            _log(LogLevel.Warning, "Onarım sonrası azami doğrulanamadı: " + line.Text + ".");
        if (raised.Count > 0 && spent == 0)
            _log(LogLevel.Warning, "Dayanıklılık yükseldi ama altın düşmedi; sunucu ücretsiz onarmış olabilir ya da altın güncellemesi gelmedi.");
        return raised.Count > 0;
    }

    /// <summary>
    /// Flat distance on X and Y only; height is ignored.
    /// </summary>
    private static double Distance(GamePosition pos, float x, float y)
        => Math.Sqrt(Math.Pow(x - pos.X, 2) + Math.Pow(y - pos.Y, 2));

    private Task<WalkResult> WalkRouteStepAsync(TownStep step, TownStep? previous, CancellationToken ct)
        => WalkAsync(step, previous, ct);

    /// <summary>
    /// Drives the shared navigator toward the NPC's position with the NPC walk options, sending its
    /// messages to this runner's log.
    /// </summary>
    private async Task<WalkStep> ApproachNpcAsync(EntityData npc, string purpose, CancellationToken ct)
    {
        var at = npc.Motion.Source;
        return await Navigator.DriveAsync(
            WalkPlan.To(at.X, at.Y, "şehir turu: " + purpose + " yaklaşma",
                WalkOptions.From(_cfg.Movement).ForNpc(_cfg.Movement) with { Log = m => _log(LogLevel.Info, m) }, null),
            _s, null, ct, 250).ConfigureAwait(false);
    }

    /// <summary>
    /// Walks to one route point in hops of at most 140 units and returns once within 4 units.
    /// Progress means the hop arrived or the character ended at least 2 units closer to the target.
    /// Stalls can lead to a few step backs, a Stuck result after the return-if-stuck time, or
    /// Failed. The whole step is limited to 120 seconds. With ReturnIfStuck on, the limit is at
    /// least the stuck time plus 30 seconds: a 120-second setting gives 150.
    /// </summary>
    private async Task<WalkResult> WalkAsync(TownStep step, TownStep? previous, CancellationToken ct)
    {
        var town = _cfg.Town;
        var failures = 0;
        var backs = 0;
        long? stuckSince = null;
        long? firstStuck = null;
        var limit = TimeSpan.FromSeconds(town.ReturnIfStuck ? Math.Max(120, town.ReturnIfStuckSeconds + 30) : 120);
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed < limit)
        {
            ct.ThrowIfCancellationRequested();
            var (pos, _, speed) = Me();
            var dist = Distance(pos, step.X, step.Y);
            if (dist <= 4) return WalkResult.Arrived;
            var attemptStart = Environment.TickCount64;
            // Example: from (0,0) toward (300,400) the distance is 500. The hop is 140, so the hop
            // point is (84,112).
            var hop = Math.Min(dist, 140);
            var tx = (float)(pos.X + (step.X - pos.X) * hop / dist);
            var ty = (float)(pos.Y + (step.Y - pos.Y) * hop / dist);
            var arrived = false;
            GamePosition? accepted = null;
            // Z is sent only on the hop that reaches the step itself. Intermediate hop points have
            // no known height.
            var moved = await _s.Actions.MoveToAsync(tx, ty, ct, hop >= dist ? step.Z : null, true).ConfigureAwait(false);
            if (moved.Success)
            {
                var (destination, correction, correctionTick) = _s.World.Read((pl, _) => (
                    pl?.Motion.Destination,
                    pl?.Motion.LastCorrection ?? 0d,
                    pl?.Motion.LastCorrectionTick ?? 0L));
                accepted = destination;
                // Only corrections received after this hop began and larger than 3 units are
                // logged, once per step line.
                if (correctionTick >= attemptStart && correction > 3 && _correctionNoted.Add(step.Line))
                    _log(LogLevel.Warning, $"Şehir turu: sunucunun bildirdiği konum yerel tahminden {correction:0.0} birim farklıydı ({step.Raw}); konum sunucuya göre düzeltildi.");
                // The server accepted a destination at least 2 units from the requested hop point,
                // and that destination is less than 2 units nearer the target. The move counts as
                // blocked, no arrival is awaited, and this hop makes no progress.
                if (accepted is { } cut && Distance(cut, tx, ty) >= 2 && dist - Distance(cut, step.X, step.Y) < 2)
                {
                    if (_blockedNoted.Add(step.Line))
                        _log(LogLevel.Info, $"Şehir turu: sunucu {step.Raw} yönündeki hareketi engelde kesti (kabul edilen hedef X:{cut.X:0} Y:{cut.Y:0}).");
                }
                else
                {
                    var (wx, wy) = accepted is { } a ? (a.X, a.Y) : (tx, ty);
                    // The final hop needs 4 units of accuracy, intermediate hops 2. The timeout is
                    // hop / speed * 1.6 + 2 seconds. Example: a hop of 140 at speed 10 allows 24.4
                    // s.
                    arrived = await _s.Actions.WaitArrivalAsync(wx, wy, hop >= dist ? 4 : 2, TimeSpan.FromSeconds(hop / speed * 1.6 + 2), ct).ConfigureAwait(false);
                    // A shortened accepted destination never counts as arrival at the hop point.
                    arrived &= accepted is null || Distance(accepted.Value, tx, ty) < 2;
                }
            }
            else
            {
                _log(LogLevel.Warning, "Şehir turu yürüme reddedildi (" + moved.Message + "); yeniden deneniyor.");
                await Task.Delay(300, ct).ConfigureAwait(false);
            }
            // Arrival on the final hop finishes the step; arrival on an intermediate hop only
            // counts as progress.
            if (arrived && hop >= dist) return WalkResult.Arrived;
            // The gain is measured from the accepted destination when there is one, otherwise from
            // the current position.
            if (arrived || dist - Distance(accepted ?? Me().Position, step.X, step.Y) >= 2)
            {
                failures = 0;
                stuckSince = null;
                continue;
            }
            failures++;
            // stuckSince restarts after any progress or step back, but firstStuck is kept for the
            // whole call. The return-if-stuck time therefore counts from the first stall on this
            // step.
            stuckSince ??= attemptStart;
            firstStuck ??= attemptStart;
            var now = Environment.TickCount64;
            if (town.ReturnIfStuck && now - firstStuck.Value >= town.ReturnIfStuckSeconds * 1000L)
            {
                _log(LogLevel.Warning, $"Şehir turu: {step.Raw} adımına {(now - firstStuck.Value) / 1000} sn ilerlenemedi (takılı; 'takılırsa dön' {town.ReturnIfStuckSeconds} sn).");
                return WalkResult.Stuck;
            }
            // Stepping back needs a previous walk point on this side of any teleport. It is
            // allowed at most 3 times per step.
            var canBack = town.BackIfStuck && previous is not null && backs < 3;
            if (canBack && now - stuckSince.Value >= town.BackIfStuckSeconds * 1000L)
            {
                backs++;
                _log(LogLevel.Warning, $"Şehir turu: {step.Raw} adımına {town.BackIfStuckSeconds} sn ilerlenemedi; bir önceki rota noktasına ({previous!.Raw}) geri yürünüp yeniden deneniyor ({backs}/3).");
                await StepBackAsync(previous, ct).ConfigureAwait(false);
                failures = 0;
                stuckSince = null;
            }
            else
            {
                // Three stalls in a row give up only when neither stepping back nor
                // return-if-stuck can still act. Otherwise the walk slows to a 500 ms pause
                // between attempts.
                if (failures >= 3 && !canBack && !town.ReturnIfStuck) return WalkResult.Failed;
                if (failures >= 3) await Task.Delay(500, ct).ConfigureAwait(false);
            }
        }
        _log(LogLevel.Warning, $"Şehir turu: {step.Raw} adımı {limit.TotalSeconds:0} sn içinde tamamlanamadı.");
        // Running out of time reports Stuck when the return option is on, so RunAsync may restart
        // the tour.
        return town.ReturnIfStuck ? WalkResult.Stuck : WalkResult.Failed;
    }

    /// <summary>
    /// Makes one hop of at most 140 units toward the previous point and waits for arrival within 4
    /// units. The result is not checked; the next loop in WalkAsync measures progress again.
    /// </summary>
    private async Task StepBackAsync(TownStep previous, CancellationToken ct)
    {
        var (pos, _, speed) = Me();
        var dist = Distance(pos, previous.X, previous.Y);
        if (dist <= 4) return;
        var hop = Math.Min(dist, 140);
        var tx = (float)(pos.X + (previous.X - pos.X) * hop / dist);
        var ty = (float)(pos.Y + (previous.Y - pos.Y) * hop / dist);
        var moved = await _s.Actions.MoveToAsync(tx, ty, ct, hop >= dist ? previous.Z : null, true).ConfigureAwait(false);
        if (moved.Success)
            await _s.Actions.WaitArrivalAsync(tx, ty, 4d, TimeSpan.FromSeconds(hop / speed * 1.6 + 2), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Total amount of the item across bag slots. Equipment slots below the first bag slot are not
    /// counted.
    /// </summary>
    private int BagCount(uint itemId) => _s.World.Read((pl, _) =>
        pl is null ? 0 : pl.Inventory.Values.Where(i => i.Slot >= GameWorld.InventoryFirstSlot && i.ItemId == itemId).Sum(i => i.Amount));

    private ulong Gold() => _s.World.Read((pl, _) => pl?.Gold ?? 0UL);

    /// <summary>
    /// Returns the lowest empty slot from the first bag slot up to, but not including, the
    /// inventory capacity. Returns null when every bag slot is used or there is no character.
    /// </summary>
    private byte? FreeBagSlot() => _s.World.Read<byte?>((pl, _) =>
    {
        if (pl is null) return null;
        for (byte slot = GameWorld.InventoryFirstSlot; slot < pl.InventoryCapacity; slot++)
            if (!pl.Inventory.ContainsKey(slot)) return slot;
        return null;
    });

    /// <summary>
    /// Decides what to do after a failed buy reply. If the bag rose by the full chunk, the buy
    /// counts as done; for example, before 10, after 30, chunk 20 counts as bought. An Accepted or
    /// Rejected correlation means the NPC answered, so one retry is allowed. Any other correlation,
    /// or a message containing "gelmedi", stops without a retry so the same chunk is never bought
    /// twice. With no correlation and no such word, one retry is allowed.
    /// </summary>
    internal static BuyFailure OnBuyFailure(string message, int countBefore, int countAfter, int chunk, ActionCorrelation? correlation = null)
    {
        if (countAfter - countBefore >= chunk) return BuyFailure.CountedAsBought;
        if (correlation is ActionCorrelation.Accepted or ActionCorrelation.Rejected) return BuyFailure.RetryOnce;
        return correlation is not null || message.Contains("gelmedi", StringComparison.Ordinal) ? BuyFailure.StopNoRetry : BuyFailure.RetryOnce;
    }

    /// <summary>
    /// Works out what this NPC should do from fresh state, so earlier stops' changes are taken into
    /// account. The NPC suffix picks which job kinds apply. The role's storage mode decides deposit
    /// or withdraw.
    /// </summary>
    private NpcJobs Jobs(string role, string suffix, TownStop planned, string npcCode, TownState state)
    {
        var refs = _s.World.Refs;
        var (wantDeposit, wantWithdraw) = TownScripts.StorageMode(role);
        // Buys are planned only for shop roles and only while buying has not been stopped for a
        // full bag.
        List<TownBuy> buys = _skipBuys || !TownScripts.IsShopRole(suffix)
            ? []
            : TownPlanner.Buys(refs, _cfg.Town, state, npcCode, null);
        // Repair applies at _SMITH or #JUPITER, and only if the planner still finds something to
        // repair.
        var repair = suffix is "_SMITH" or "#JUPITER" && TownPlanner.Repairs(refs, _cfg.Town.Repair, state).Count > 0;
        List<TownItem> stores = suffix == "_WAREHOUSE" && wantDeposit && _cfg.Pickup.AllowAssetActions
            ? TownPlanner.Stores(refs, _cfg, state)
            : [];
        List<TownWithdraw> withdraws = suffix == "_WAREHOUSE" && wantWithdraw
            ? TownPlanner.Withdraws(refs, _cfg, state)
            : [];
        // Sells are recomputed in full whenever the planned stop listed any sell items. The
        // planned list is used only as a switch.
        List<TownItem> sells = planned.SellItems.Count > 0 ? TownPlanner.Sells(refs, _cfg, state) : [];
        List<TownItem> guildStores = suffix == "#GUILD" && wantDeposit && _cfg.Town.UseGuildStorage
            ? TownPlanner.GuildStores(refs, _cfg, state)
            : [];
        return new NpcJobs(buys, repair, stores, withdraws, sells, guildStores);
    }

    /// <summary>
    /// Handles one NPC step. It finds the NPC, moves closer if needed, works out the jobs, selects
    /// the NPC, runs the jobs in a fixed order and closes the NPC. Returns true only when the NPC
    /// was selected. Each path adds one line to the visit list.
    /// </summary>
    private async Task<bool> NpcAsync(TownStep step, TownStop planned, CancellationToken ct)
    {
        var suffix = TownScripts.NpcSuffix(step.Role);
        var pos = Me().Position;
        // A planned NPC code is matched exactly. Otherwise any NPC whose code fits the role suffix
        // counts. The nearest match wins.
        var npc = _s.World.Read((_, ents) => ents.Values
            .Where(e => e.Kind == EntityKind.Npc && (planned.Npc is { } spot ? e.Code == spot.Code : TownScripts.NpcMatchesRole(e.Code, suffix)))
            .OrderBy(e => e.Motion.Source.DistanceTo(pos))
            .FirstOrDefault());
        if (npc is not null)
        {
            var npcDist = npc.Motion.Source.DistanceTo(pos);
            // Between 40 and 60 units away, the character first walks to the NPC. A failed
            // approach is only logged, because the distance check below decides.
            if (npcDist is > 40 and <= 60)
            {
                var approach = await ApproachNpcAsync(npc, planned.NpcText, ct).ConfigureAwait(false);
                pos = Me().Position;
                if (!approach.Arrived)
                    _log(LogLevel.Warning, $"Şehir turu: {planned.NpcText} önüne yaklaşılamadı ({approach.Reason}).");
            }
        }
        // Anything farther than 40 units after the approach is skipped. The NPC is not opened.
        if (npc is null || npc.Motion.Source.DistanceTo(pos) > 40)
        {
            _log(LogLevel.Warning, $"Şehir turu: {planned.NpcText} yakında görünmüyor ({step.Role}); adım atlandı.");
            _visits.Add(planned.NpcText + ": görünmüyor, atlandı");
            return false;
        }
        if (planned.Npc is { } screenedBuyer && screenedBuyer.Code != npc.Code)
            _log(LogLevel.Info, $"Şehir turu: planlanan NPC {screenedBuyer.Name} yerine {npc.Name} ({npc.Code}) kullanılıyor; mağaza rafı bu NPC'nin verisinden.");
        // State is read again here, after any approach, so the jobs reflect the current bag and
        // gold.
        var state = State();
        if (state is null) return false;
        var jobs = Jobs(step.Role, suffix, planned, npc.Code, state);
        if (!jobs.Any)
        {
            _log(LogLevel.Info, "Şehir turu: " + planned.NpcText + " için iş kalmadı; NPC açılmadı.");
            _visits.Add(planned.NpcText + ": iş kalmadı");
            return false;
        }
        // Guild storage can be skipped when another member of the character's guild is nearby, or
        // when the guild name is unknown. See GuildMemberNearby.
        if (suffix == "#GUILD")
        {
            var nearbyGuildMember = GuildMemberNearby(npc);
            if (nearbyGuildMember is not null)
            {
                _log(LogLevel.Warning, "Şehir turu: guild deposu atlandı — " + nearbyGuildMember + " ('Yakında guild üyesi varsa guild deposuna girme').");
                _visits.Add(planned.NpcText + ": atlandı (" + nearbyGuildMember + ")");
                return false;
            }
        }
        // Selection is tried twice before the NPC's jobs are given up.
        var result = await _s.Actions.SelectAsync(npc.UniqueId, ct).ConfigureAwait(false);
        if (!result.Success)
            result = await _s.Actions.SelectAsync(npc.UniqueId, ct).ConfigureAwait(false);
        if (!result.Success)
        {
            _log(LogLevel.Warning, $"Şehir turu: {planned.NpcText} seçilemedi ({result.Message}); bu NPC'deki işler yapılmadı.");
            _visits.Add(planned.NpcText + ": seçilemedi");
            return false;
        }
        var done = new List<string>();
        try
        {
            // Order is repair, shop, storage, then guild storage. Each part adds its own short
            // result to the visit text.
            if (jobs.Repair)
                done.Add(await RepairAsync(npc.UniqueId, state, ct).ConfigureAwait(false));
            if (jobs.Buys.Count > 0 || jobs.Sells.Count > 0)
                done.Add(await ShopAsync(npc, jobs, ct).ConfigureAwait(false));
            if (jobs.Stores.Count > 0 || jobs.Withdraws.Count > 0)
                done.Add(await StorageAsync(npc.UniqueId, jobs, ct).ConfigureAwait(false));
            if (jobs.GuildStores.Count > 0)
                done.Add(await GuildStorageAsync(npc.UniqueId, jobs.GuildStores, ct).ConfigureAwait(false));
        }
        finally
        {
            // Closes with CancellationToken.None so the NPC is closed even when the tour is being
            // cancelled. The visit line is written even if a job threw.
            await _s.Actions.CloseNpcAsync(npc.UniqueId, CancellationToken.None).ConfigureAwait(false);
            _visits.Add(npc.Name + ": " + (done.Count == 0 ? "yarıda kaldı" : string.Join(", ", done)));
        }
        return true;
    }

    /// <summary>
    /// Repairs at this NPC and returns a short visit text. The repair check starts before any
    /// request, so the durability before the repair is captured for VerifyRepairAsync. When every
    /// request fails, the check is closed with no settle time.
    /// </summary>
    private async Task<string> RepairAsync(uint npcUid, TownState state, CancellationToken ct)
    {
        var goldBefore = Gold();
        var check = _s.World.BeginRepairCheck();
        ActionOutcome repaired;
        if (_cfg.Misc.OnlyRepairEquipped)
        {
            // Only worn-item mode repairs each planned slot once, using distinct slots from the
            // same planner call Jobs used.
            var slots = TownPlanner.Repairs(_s.World.Refs, _cfg.Town.Repair, state).Select(i => i.Slot).Distinct().ToList();
            repaired = new ActionOutcome(false, "kuşanılmış onarılacak eşya yok", 0, null, null);
            foreach (var slot in slots)
            {
                var one = await _s.Actions.RepairItemAsync(npcUid, slot, ct).ConfigureAwait(false);
                // The first success is kept over later failures, and later successes replace it.
                // The result succeeds when any slot was repaired. With no slots, the initial
                // failure message stays.
                repaired = repaired.Success && !one.Success ? repaired : one;
            }
        }
        else
        {
            repaired = await _s.Actions.RepairAllAsync(npcUid, ct).ConfigureAwait(false);
            // Retried once only when the NPC answered ((Accepted correlation)).
            if (!repaired.Success && repaired.Trace?.Correlation == ActionCorrelation.Accepted)
                repaired = await _s.Actions.RepairAllAsync(npcUid, ct).ConfigureAwait(false);
        }
        if (repaired.Success)
            return await VerifyRepairAsync(check, goldBefore, ct).ConfigureAwait(false) ? "onarım ✔" : "onarım kabul, yükselme yok";
        await _s.World.CompleteRepairCheckAsync(check, false, TimeSpan.Zero, ct).ConfigureAwait(false);
        _log(LogLevel.Warning, "Şehir turu: onarım yapılamadı — " + repaired.Message + "; azami dayanıklılık öğrenilmedi.");
        return "onarım ✘";
    }

    /// <summary>
    /// Opens the NPC's shop with talk option 1, then sells and buys. Sales stop at the first
    /// unverified one. Sells run before buys, so each buy line reads gold and free slots after the
    /// sales. Returns a short text with counts for the visit list.
    /// </summary>
    private async Task<string> ShopAsync(EntityData npc, NpcJobs jobs, CancellationToken ct)
    {
        var opened = await _s.Actions.TalkAsync(npc.UniqueId, 1, ct).ConfigureAwait(false);
        if (!opened.Success)
        {
            _log(LogLevel.Warning, $"Şehir turu: {npc.Name} dükkân penceresi açılmadı ({opened.Message}); alım/satış yapılmadı.");
            return "dükkân açılmadı";
        }
        var sold = 0;
        foreach (var item in jobs.Sells)
        {
            if (!await SellVerifiedAsync(npc.UniqueId, item, ct).ConfigureAwait(false)) break;
            sold++;
        }
        var bought = new List<string>();
        foreach (var buy in jobs.Buys)
        {
            // A line that found the bag full with the stop option on sets _skipBuys, and every
            // later line is skipped.
            if (_skipBuys) break;
            var got = await BuyLineAsync(npc, buy, ct).ConfigureAwait(false);
            bought.Add($"{buy.Slot.Item.Name} {got}/{buy.Amount}");
        }
        var parts = new List<string>();
        if (jobs.Sells.Count > 0) parts.Add($"satış {sold}/{jobs.Sells.Count}");
        if (bought.Count > 0) parts.Add("alım " + string.Join(", ", bought));
        return parts.Count == 0 ? "dükkân" : string.Join(", ", parts);
    }

    /// <summary>
    /// Buys one list line in chunks and returns how many were bought. Each chunk is capped by the
    /// item's stack size and by what the gold can pay for. The loop ends when the amount is
    /// reached, after two retryable failures, or on any stopping case. Example: 250 wanted, stack
    /// 100, price 10, 1500 gold gives chunks of 100 and 50, then stops for lack of gold.
    /// </summary>
    private async Task<int> BuyLineAsync(EntityData npc, TownBuy buy, CancellationToken ct)
    {
        var item = buy.Slot.Item;
        var line = _cfg.Town.BuyList.FirstOrDefault(b => b.ItemId == item.Id);
        var bought = 0;
        var left = buy.Amount;
        var failures = 0;
        try
        {
            while (left > 0 && failures < 2)
            {
                // Free slots are counted as bag capacity minus occupied bag slots, floored at 0.
                var (gold, freeSlots) = _s.World.Read((pl, _) => (
                    pl?.Gold ?? 0UL,
                    pl is null ? 0 : Math.Max(0, pl.InventoryCapacity - GameWorld.InventoryFirstSlot - pl.Inventory.Keys.Count(k => k >= GameWorld.InventoryFirstSlot))));
                var chunk = Math.Min(left, Math.Max(1, item.MaxStack));
                if (item.Price > 0)
                    chunk = (int)Math.Min(chunk, (long)(gold / (ulong)item.Price));
                if (chunk <= 0)
                {
                    _log(LogLevel.Warning, $"Şehir turu: {item.Name} alınamadı — altın yetmiyor ({gold:N0}; birim fiyat {item.Price:N0}).");
                    break;
                }
                // The line stops as soon as no empty bag slot is left, even when the items could
                // be added to a stack already in the bag.
                if (freeSlots == 0)
                {
                    BagFullWhileBuying = true;
                    if (_cfg.Town.StopIfBagFullWhileBuying)
                    {
                        _skipBuys = true;
                        _log(LogLevel.Warning, "Şehir turu: " + item.Name + " alınamadı — çantada boş yer yok. 'Alım sırasında çanta dolarsa botu durdur' seçili: bu turda başka alım yapılmayacak, tur bitince bot duracak.");
                        break;
                    }
                    _log(LogLevel.Warning, "Şehir turu: " + item.Name + " alınamadı — çantada boş yer yok.");
                    break;
                }
                var countBefore = BagCount(item.Id);
                ActionOutcome result;
                try
                {
                    result = await _s.Actions.BuyAsync(npc.UniqueId, buy.Slot, (ushort)chunk, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    bought += Math.Max(0, BagCount(item.Id) - countBefore);
                    throw;
                }
                var countAfter = BagCount(item.Id);
                if (!result.Success)
                {
                    var failure = OnBuyFailure(result.Message, countBefore, countAfter, chunk, result.Trace?.Correlation);
                    if (failure == BuyFailure.CountedAsBought)
                    {
                        _log(LogLevel.Warning, $"Şehir turu: {item.Name} ×{chunk} alımına onay gelmedi ({result.Message}) ama çantadaki adet {countBefore}→{countAfter}: alınmış sayıldı, tekrar istenmedi.");
                        // The bag shows the whole chunk arrived even though the reply failed, so
                        // it counts as bought and is not requested again.
                        bought += chunk;
                        left -= chunk;
                    }
                    else if (failure == BuyFailure.StopNoRetry)
                    {
                        // Only the bag increase actually seen is counted, and the line stops so
                        // the same chunk is not bought twice.
                        bought += Math.Max(0, countAfter - countBefore);
                        _log(LogLevel.Warning, $"Şehir turu: {item.Name} ×{chunk} alımına yanıt gelmedi (çantada {countBefore}→{countAfter}); çift alım olmasın diye bu turda tekrar denenmedi.");
                        break;
                    }
                    else
                    {
                        // Two retryable failures end the while loop.
                        failures++;
                        _log(LogLevel.Warning, $"Şehir turu: {item.Name} ×{chunk} alımı başarısız ({result.Message}){(failures < 2 ? "; bir kez daha denenecek" : "; bu eşya için bırakıldı (NPC işlemi reddetti)")}.");
                    }
                }
                else
                {
                    // A confirmed buy may reach the bag slightly later, so the count is taken once
                    // more after 300 ms.
                    if (countAfter - countBefore < chunk)
                    {
                        await Task.Delay(300, ct).ConfigureAwait(false);
                        countAfter = BagCount(item.Id);
                    }
                    // Without any rise the buy is treated as unverified and this line stops. A
                    // partial rise still counts the whole chunk as bought.
                    if (countAfter <= countBefore)
                    {
                        _log(LogLevel.Warning, $"Şehir turu: {item.Name} ×{chunk} alımı onaylandı (0xB034) ama çantada artış görülmedi ({countBefore}→{countAfter}); satıcı/raf doğrulanamadı, bu eşya için alım durdu.");
                        break;
                    }
                    var goldAfter = Gold();
                    var expected = item.Price * chunk;
                    // Compares the gold drop with price times chunk, only when gold did not rise.
                    // A difference is only logged.
                    if (item.Price > 0 && gold >= goldAfter && (long)(gold - goldAfter) != expected)
                        _log(LogLevel.Info, $"Şehir turu: {item.Name} ×{chunk} bedeli Media.pk2 fiyatından farklı (beklenen {expected:N0}, düşen {gold - goldAfter:N0}).");
                    bought += chunk;
                    left -= chunk;
                }
            }
        }
        finally
        {
            // Runs even after an exception. A buy-once line is marked complete when nothing is
            // left, and partial progress is saved when something was bought. Notes carry the local
            // time and the NPC name.
            if (line is { Once: true })
            {
                if (left <= 0)
                    _once.MarkCompleted(item.Id, $"{DateTime.Now:dd.MM.yyyy HH:mm:ss} {npc.Name}: {item.Name} ×{bought}");
                else if (bought > 0)
                    _once.AddProgress(item.Id, bought, line.TargetAmount, $"{DateTime.Now:dd.MM.yyyy HH:mm:ss} {npc.Name}: {item.Name} ×{bought} (yarım)");
            }
        }
        return bought;
    }

    /// <summary>
    /// Opens storage, stores the planned items until the first unverified one, then withdraws. The
    /// withdraw list is recomputed inside WithdrawItemsAsync from fresh state; jobs.Withdraws only
    /// decides whether to try.
    /// </summary>
    private async Task<string> StorageAsync(uint npcUid, NpcJobs jobs, CancellationToken ct)
    {
        var opened = await _s.Actions.OpenStorageAsync(npcUid, ct).ConfigureAwait(false);
        if (!opened.Success)
        {
            _log(LogLevel.Warning, "Şehir turu: depo açılamadı (" + opened.Message + "); depolama/depodan alma yapılmadı.");
            return "depo açılmadı";
        }
        var stored = 0;
        foreach (var item in jobs.Stores)
        {
            if (!await StoreVerifiedAsync(npcUid, item, ct).ConfigureAwait(false)) break;
            stored++;
        }
        // Withdrawals come after the stores, so they see the bag and storage as the stores left
        // them.
        var withdrawn = jobs.Withdraws.Count > 0 ? await WithdrawItemsAsync(npcUid, ct).ConfigureAwait(false) : 0;
        var parts = new List<string>();
        if (jobs.Stores.Count > 0) parts.Add($"depola {stored}/{jobs.Stores.Count}");
        if (jobs.Withdraws.Count > 0) parts.Add($"depodan al {withdrawn}");
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Opens guild storage, retrying only when the open is rejected. Retries are held between 0 and
    /// 10, so there are at most retries + 1 attempts with a 3-second pause between them. Items are
    /// stored until the first unverified one, and the storage is always closed afterwards.
    /// </summary>
    private async Task<string> GuildStorageAsync(uint npcUid, List<TownItem> items, CancellationToken ct)
    {
        var retries = Math.Clamp(_cfg.Town.GuildStorageEnterRetry, 0, 10);
        var opened = new ActionOutcome(false, "denenmedi", 0, null, null);
        for (var attempt = 0; attempt <= retries; attempt++)
        {
            opened = await _s.Actions.OpenGuildStorageAsync(npcUid, ct).ConfigureAwait(false);
            // Any result other than a rejection, success included, ends the attempts at once, as
            // does the last allowed attempt.
            if (opened.Success || opened.Trace?.Correlation != ActionCorrelation.Rejected || attempt == retries) break;
            _log(LogLevel.Info, $"Şehir turu: guild deposu girişi reddedildi ({opened.Message}); {attempt + 1}/{retries} yeniden deneme 3 sn sonra.");
            await Task.Delay(3000, ct).ConfigureAwait(false);
        }
        if (!opened.Success)
        {
            _log(LogLevel.Warning, "Şehir turu: guild deposu açılamadı (" + opened.Message + "); guild deposuna konmadı.");
            return "guild deposu açılmadı";
        }
        var stored = 0;
        try
        {
            foreach (var item in items)
            {
                if (!await GuildStoreVerifiedAsync(npcUid, item, ct).ConfigureAwait(false)) break;
                stored++;
            }
        }
        finally
        {
            // Closes with CancellationToken.None so the guild storage is closed even during
            // cancellation.
            await _s.Actions.CloseGuildStorageAsync(npcUid, CancellationToken.None).ConfigureAwait(false);
        }
        return $"guild deposu {stored}/{items.Count}";
    }

    /// <summary>
    /// Returns why guild storage should be skipped, or null to go ahead. It always returns null
    /// when the option is off. An unknown guild name is returned as a reason, so guild storage is
    /// skipped. Otherwise the first visible player other than the character with the same guild
    /// name (exact, case-sensitive match) is named.
    /// </summary>
    private string? GuildMemberNearby(EntityData npc)
    {
        if (!_cfg.Town.GuildStorageSkipIfMemberNearby) return null;
        var guild = State()?.GuildName;
        if (string.IsNullOrWhiteSpace(guild)) return "karakterin guild adı bilinmiyor (guild verisi yok); yakındaki üyeler denetlenemedi";
        var member = _s.World.Read((pl, ents) => ents.Values.FirstOrDefault(e =>
            e.Kind == EntityKind.Player && e.UniqueId != pl?.UniqueId && string.Equals(e.GuildName, guild, StringComparison.Ordinal)));
        return member is not null ? "yakında guild üyesi var: " + member.Name : null;
    }

    /// <summary>
    /// The jobs worked out for one NPC. Any is false only when every list is empty and no repair is
    /// due; NpcAsync then leaves the NPC unopened.
    /// </summary>
    private sealed record NpcJobs(
        List<TownBuy> Buys, bool Repair,
        List<TownItem> Stores, List<TownWithdraw> Withdraws, List<TownItem> Sells,
        List<TownItem> GuildStores)
    {
        public bool Any => Buys.Count > 0 || Repair || Stores.Count > 0 || Withdraws.Count > 0 || Sells.Count > 0 || GuildStores.Count > 0;
    }

    /// <summary>
    /// The three answers OnBuyFailure gives for a failed buy reply.
    /// </summary>
    internal enum BuyFailure
    {
        CountedAsBought = 0,
        StopNoRetry = 1,
        RetryOnce = 2,
    }

    /// <summary>
    /// None means RunAsync never restarts. Stuck and CantContinue can lead to one restart with the
    /// return scroll, depending on settings.
    /// </summary>
    private enum RouteFailure
    {
        None = 0,
        Stuck = 1,
        CantContinue = 2,
    }

    /// <summary>
    /// Stuck is returned only when ReturnIfStuck is on. Otherwise walk failures report Failed.
    /// </summary>
    private enum WalkResult
    {
        Arrived = 0,
        Failed = 1,
        Stuck = 2,
    }
}
