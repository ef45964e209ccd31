using System.Collections.Concurrent;
using System.Diagnostics;
using Alrorex.Engine.Bot.Navigation;
using Alrorex.Engine.Bot.Routes;
using Alrorex.Engine.Game;
using Alrorex.Shared;
using Alrorex.Shared.Bot;

namespace Alrorex.Engine.Bot;

/// <summary>Coordinates world cache reads with conservative, rule-gated actions.</summary>
public sealed partial class BotEngine
{
    private async Task<bool> StatPointsAsync(View v, CancellationToken ct)
  {
      var sp = _cfg.StatPoints;
       if (_statHalted || !sp.AutoAdd || v.P.StatPoints == 0) return false;
             if (!Ready("stat-point", 700)) return false;
   if (!sp.IsValidSplit)
      {
                    // An explicit missing/invalid ratio never starts the
                  // automatic allocation; it gets one notice per session.
          if (!_statInvalidNoted) { _statInvalidNoted = true;
                      _log(LogLevel.Warning, $"Stat puanları: dağılım geçersiz (STR {sp.Str} + INT {sp.Int} ≠ 3); otomatik dağıtım başlatılmadı."); }
                return false;
  }
           Mark("stat-point");
                        StatPointCycleStore cycle = StatCycle!;
             bool strength = cycle.NextIsStrength(sp.Str, sp.Int);
    ushort before = v.P.StatPoints;
    var o = await _s.Actions.IncreaseStatAsync(strength, ct).ConfigureAwait(false);
    // Only a decrease of the free points seen in the world cache counts as a
    // delivered point; wait up to 1.5 s for it to arrive.
  ushort after = before;
    var stopwatch = Stopwatch.StartNew();
 // The assignment inside the condition rereads the free points on each pass, and a missing player
 // reads as "before" so the wait goes on. The loop ends on the first drop, after 1.5 s, or at once
 // when the request failed.
 while (o.Success && stopwatch.ElapsedMilliseconds < 1_500
   && (after = _s.World.Read((pl, _) => pl?.StatPoints ?? before)) >= before)
   await Task.Delay(PollDelayMs, ct).ConfigureAwait(false);
    // Only a drop of exactly one counts. A drop of two or more, or no drop at all, falls through
    // to the halt below, so a point is never counted twice.
    if (o.Success && after == before - 1)
   {
    cycle.Advance(sp.Str, sp.Int);
           if (after == 0) _summary($"Stat puanları dağıtıldı (oran STR {sp.Str} / INT {sp.Int}); boş puan kalmadı.");
      return true;
      }
     // A refusal or a missing decrease must not advance the cycle; the
     // feature stops for the session instead of repeating the request.
  _statHalted = true;
      _log(LogLevel.Warning, !o.Success
    ? $"Stat puanı ({(strength ? "STR" : "INT")}) eklenemedi ({o.Message}); otomatik dağıtım durduruldu (istek tekrarlanmadı). Kalan boş puan: {before}."
  : $"Stat puanı ({(strength ? "STR" : "INT")}) sunucuca onaylandı ama boş puan {before} → {after} beklendiği gibi azalmadı; fazla dağıtmamak için otomatik dağıtım durduruldu.");
    // A halt still returns true, so the tick counts as having acted.
    return true;
   }

  /// <summary>True when today is a configured Styria day and the current
    /// time is within a minute of the configured start time.</summary>
  private bool StyriaDue()
  {
      var ret = _cfg.Return;
   // An unparsable time means it is never due.
   if (!TimeOnly.TryParse(ret.StyriaTimeUtc, out var due)) return false;
    var now = DateTime.UtcNow;
        if (!ret.StyriaDays.Contains(now.DayOfWeek)) return false;
// TimeOnly subtraction wraps past midnight and is never negative, so this opens at the due time
// and closes a minute later. With due 12:00 and now 11:59:30 the gap is 23:59:30, which is not
// due.
if (Math.Abs((TimeOnly.FromDateTime(now) - due).TotalMinutes) >= 1) return false;
return FiredBefore("styria", TimeSpan.FromHours(2));
   }
    /// <summary>Walk-only mode badge.</summary>
    public bool WalkOnly { get; private set; }

   /// <summary>Queues a training/route/point walk; the loop picks it up on
  /// its own context.</summary>
    public void RequestWalk(Alrorex.Shared.Bot.WalkRequest request, bool stopWhenDone)
    {
         if (stopWhenDone) WalkOnly = true;
       // Only the newest request is kept. A request that the loop has not taken yet is replaced,
       // because the loop takes it with Interlocked.Exchange.
       Volatile.Write(ref _pendingWalk, new PendingWalk(request, stopWhenDone));
 }

    /// <summary>Walk-only mode stops the hunt/loot/train machinery for its
      /// session.</summary>
    internal bool WalkOnlyBlocksHunting => WalkOnly;

 /// <summary>The effective training-area index: the condition engine may
   /// jump it away from the persisted ActiveIndex.</summary>
 private int ActiveAreaIndex => _areaIndex ?? _cfg.Training.ActiveIndex;

    /// <summary>Character name for a profile's owner check — the cached world
    /// value, refreshed every 5 s.</summary>
  private string? PlayerName()
{
  var now = Environment.TickCount64;
            // A null name is read again on every call. A known name is reused for 5 s.
            if (_playerName == null || now - _playerNameTick > 5000)
        {
        _playerName = _s.World.Read((pl, _) => pl?.Name);
      _playerNameTick = now;
        }
            return _playerName;
  }

 /// <summary>The area for an index when it is usable — surveyed AND
  /// recorded by the character this bot is attached to. An area recorded
 /// by another profile is never a usable target; the reason
    /// names the refusal for the stop/skip messages.</summary>
  private TrainingArea? UsableArea(int index, out string? problem)
  {
  var t = _cfg.Training;
 problem = null;
            if (index < 0 || index >= t.Areas.Count) { problem = "etkin kasılma alanı seçilmedi"; return null; }
  var a = t.Areas[index];
         if (!a.HasCenter) { problem = "alan '" + a.Name + "' merkezi alınmadı"; return null; }
       if (!TrainingSettings.OwnedBy(a.Owner, PlayerName()))
            { problem = $"alan '{a.Name}' {a.Owner} karakteri için kaydedildi; bu karakterle ({PlayerName()}) kullanılmaz (Kasılma › Bu karaktere uyarla)"; return null; }
     return a;
    }

    /// <summary>The active training area when it is actually usable. NEVER
  /// an unowned fallback.</summary>
 private TrainingArea? ActiveArea() => UsableArea(ActiveAreaIndex, out _);

 /// <summary>The active area center used by the hunt loop and leash.</summary>
        private static GamePosition CenterOf(TrainingArea a) => a.IsDungeon
      ? new GamePosition((ushort)a.Region!.Value, a.X!.Value * 10f, a.Z ?? 0f, a.Y!.Value * 10f)
    : GamePosition.FromWorld(a.X!.Value, a.Y!.Value, a.Z ?? 0f);

    /// <summary>How far the character is from the training area, or +∞ when it
 /// is on another plane entirely (world ↔ dungeon coordinates differ, so a
 /// straight-line distance would be meaningless).</summary>
     private static double DistanceOutside(TrainingArea a, GamePosition p) =>
                TrainingGeometry.DistanceOutside(a, p.X, p.Y, p.Region);

    /// <summary>The training center/radius in wire terms, for snapshots that
 /// carry coordinates rather than GamePositions. For a dungeon area the wire
 /// X/Y are the board cells ×10 and Z is the level.</summary>
    private (GamePosition C, int Radius, int PickupRadius)? TrainingAreaNow()
    {
   var a = ActiveArea();
        return a == null ? null : (CenterOf(a), a.Radius, a.PickupRadius);
    }

    /// <summary>Area membership with the shape the looting rules should use —
  /// the polygon when one is surveyed, otherwise the circle they always used.
  /// Replay diagnostics keep using the circle.</summary>
   // Alan/rama/pickup üyelik geometrisi. Replay izlerinde DAİRE kullanılır.
   private bool InHuntArea(GamePosition p, GamePosition center, double radius)
       => !_trace && ActiveArea() is { UsesPolygon: true } a
    ? TrainingGeometry.Contains(a, p.X, p.Y, p.Region)
    : p.DistanceTo(center) <= radius;

    private bool InPickupArea(GamePosition p, GamePosition center, double radius)
       => !_trace && ActiveArea() is { UsesPolygon: true } a
    ? TrainingGeometry.ContainsForPickup(a, p.X, p.Y, p.Region)
    : p.DistanceTo(center) <= radius;

 /// <summary>True when the character is outside the ACTIVE training area.</summary>
    private bool OutsideTrainingArea(GamePosition p)
        => ActiveArea() is { } a && DistanceOutside(a, p) > 0;

    /// <summary>Set when the active area index points at an area this
 /// character may not use (e.g. recorded by another character). The bot
    /// halts instead of walking the character off to the other character's
   /// area.</summary>
    private string? ForeignActiveArea()
    {
   var t = _cfg.Training;
            int idx = ActiveAreaIndex;
    // An unselected or unsurveyed area is not foreign, so those cases do not stop the bot here.
    // After this check only the owner test in UsableArea can refuse.
    if (idx < 0 || idx >= t.Areas.Count || !t.Areas[idx].HasCenter) return null;
         return UsableArea(idx, out var why) == null
   ? $"Kasılma: {why}. Bot durduruldu (yanlış profilin alanına gidilmez)."
 : null;
    }

    /// <summary>One training tick: starts a queued walk, steps the running walk
 /// job, halts on a foreign active area, evaluates the area conditions and
/// applies the out-of-area rules.</summary>
 private async Task<bool> TrainingTickAsync(View v, CancellationToken ct)
    {
        if (_trace) return false;
   // The avoid callback in WalkOptionsFor reads this field at call time.
   _walkView = v;
            // A pending walk request (training area / route / point) starts at
        // the loop's own context — never on another thread.
 if (Interlocked.Exchange(ref _pendingWalk, null) is { } pending)
           BeginWalk(pending.Request, pending.StopWhenDone, v);
    // A running job takes the whole tick, and the area rules wait until it ends.
    if (_job is { } job) return await StepJobAsync(job, v, ct).ConfigureAwait(false);
// Walk-only mode (a dedicated walk submit, NOT a route run): no
 // hunting, no looting, no training — until a new walk request
  // arrives.
 if (WalkOnly) return false;
    // This returns true only after a stop request.
    if (!_cfg.Training.Enabled || _trainingStopRequested) return _trainingStopRequested;
   string? foreign = ForeignActiveArea();
   if (foreign != null) { StopTraining(foreign); return true; }
 // Area conditions evaluate on the loop thread, also while the
     // character is outside the area.
        if (_test == null) EvaluateAreaConditions(v);
   // A condition can start a walk above; step it the same tick.
    if (_job is { } condJob) return await StepJobAsync(condJob, v, ct).ConfigureAwait(false);
 var area = ActiveArea();
    return area != null && await OutsideRulesAsync(v, area, ct).ConfigureAwait(false);
 }

    /// <summary>Keeps an idle character inside the active training area by
   /// walking it back when it has wandered off, and hands over to idle
    /// wandering while it is inside. Never runs while a walk job is active,
 /// in walk-only mode or after a training stop.</summary>
    private async Task<bool> StayInAreaAsync(View v, CancellationToken ct)
 {
        if (_trace || WalkOnly || _job != null || _trainingStopRequested) return false;
     _walkView = v;
 long now = Environment.TickCount64;
        // Calls that come within 1.5 s of each other count as one continuous stay. A longer gap
        // restarts the idle clock below.
        bool cadence = now - _lastStayTick <= 1500;
        _lastStayTick = now;
     var a = ActiveArea();
  if (a == null) return false;
        // Detach a walk whose movement this thread did not submit; the return
     // is planned again from the current position.
 if (NavBridge.Stale(_areaWalk)) { _areaWalk!.Cancel("başka bir eylem araya girdi; alana dönüş yeni konumdan planlanır"); _areaWalk = null; }
 // This is 0 inside the area and +∞ on another plane.
 double dist = DistanceOutside(a, v.Pos);
  // Inside the area without a leftover walk, or deep inside a polygon
  // area: retire the walk, clear the outside timer and go on wandering.
    if (dist == 0 && (_areaWalk == null || (a.UsesPolygon && DeepInside(a, v.Pos))))
 {
    _areaWalk?.Cancel("poligon alanın içine girildi");
    _areaWalk = null;
    // _outsideSinceUtc is shared with OutsideRulesAsync and is only touched under _trainingGate.
    lock (_trainingGate) _outsideSinceUtc = null;
    _areaWalkFailures = 0;
  if (!cadence) _idleSince = now; // a gap in the 1 s loop cadence resets the idle clock
      return await WanderAsync(v, a, now, ct).ConfigureAwait(false);
 }
CancelWander("alan dışına çıkıldı");
    var tc = _cfg.Training;
// A walk already under way goes on past the plane and distance checks below. They only gate
// starting a new walk.
if (!tc.WalkBackWhenOutside)
   { Note("outside-nowalk", 60000, $"Kasılma: karakter alan '{a.Name}' dışında ({dist:0} birim); 'alan dışındayken alana dön' kapalı, yürünmedi."); return false; }
    // World ↔ dungeon coordinates differ, so straight-line distance
     // across them is meaningless: stop like any other unreachable area.
   if (_areaWalk == null && double.IsPositiveInfinity(dist))
       { StopTraining($"Kasılma: karakter alan '{a.Name}' ile aynı bölge düzleminde değil (dünya ↔ zindan ya da başka zindan); yürüyerek dönülemez. Bot durduruldu."); return false; }
   // Farther than the configured limit for walks without a route: no
 // blind long walk, stop instead.
 if (_areaWalk == null && dist > tc.MaxWalkDistance)
    { StopTraining($"Kasılma: alan '{a.Name}' sınırına {dist:0} birim (rotasız yürüyüş sınırı {tc.MaxWalkDistance}); kör uzun yürüyüş yapılmaz. "
     + "Bot durduruldu. Alana rota atayıp 'şehirden rotayla git'i açın ya da Kasılma › Seçenekler'de sınırı artırın."); return false; }
            // Hold the return while the area center is near a monster the
     // avoid rule keeps away from.
        var avoid = AvoidMonsters(v, now);
        if (avoid.Count > 0 && NearAvoid(avoid, a.X!.Value, a.Y!.Value))
       { Decide("area-hold", 30000, null, "kasılma alanına dönüş bekletildi", "alan merkezi bir Uzaklaş canavarının mesafesinde", "Uzaklaş kuralı", ""); return false; }
  // Retry cool-down after a failed walk, instead of starting the same
  // walk again on the very next pass.
  if (_areaWalk == null && now < _areaWalkRetryTick) return false;
           // For a polygon area the walk arrives at the movement ArriveDistance, at least 3. For a
           // circle it arrives at half the radius, at least 3, so radius 40 gives 20.
           _areaWalk ??= NavBridge.To(a.X!.Value, a.Y!.Value, a.Region!.Value, a.Z,
   $"kasılma alanına dönüş ('{a.Name}')", WalkOptionsFor(a.UsesPolygon ? Math.Max(3, _cfg.Movement.Clamped().ArriveDistance) : Math.Max(3.0, a.Radius * 0.5)));
    TrainingWalk walk = _areaWalk!;
   var st = await walk.StepAsync(_s, ct).ConfigureAwait(false);
            if (st.IsFinal)
   {
 SetLastWalk("alana dönüş: " + NavBridge.Describe(st));
 _areaWalk = null;
  // A cancelled walk is not a failure and resets the count.
  if (st.Arrived || st.Kind == WalkStepKind.Cancelled)
    { _areaWalkFailures = 0; }
else
        {
    _areaWalkFailures++;
  _areaWalkRetryTick = Environment.TickCount64 + 15000;
    _log(LogLevel.Warning, $"Kasılma alanına yürünemedi ({_areaWalkFailures}/4): " + NavBridge.Describe(st)
           + "; 15 sn sonra yeniden denenir.");
       // Four failed walks in a row stop training. The count resets on arrival or cancel, or once
       // the character is back inside.
       if (_areaWalkFailures >= 4)
     StopTraining($"Kasılma: alan '{a.Name}'a art arda {_areaWalkFailures} kez yürünemedi (son: {NavBridge.Describe(st)}). Bot durduruldu.");
          }
            }
 return NavBridge.Busy(st);
 }

  /// <summary>True when <paramref name="p"/> is inside the area and either at
  /// least 10 m from the polygon edge or within 3 m of the center.</summary>
   private static bool DeepInside(TrainingArea a, GamePosition p)
        => TrainingGeometry.Contains(a, p.X, p.Y, p.Region)
      && (TrainingGeometry.DistanceToPolygon(a.Polygon!, p.X, p.Y) >= 10
      || TrainingGeometry.Distance(p.X, p.Y, a.X!.Value, a.Y!.Value) <= 3);

 /// <summary>Idle wandering inside the training area: a fresh random point
 /// (at most MaxHop away, inside the area, off the avoid zones) once the
    /// idle clock runs out.</summary>
  private async Task<bool> WanderAsync(View v, TrainingArea a, long now, CancellationToken ct)
  {
  var t = _cfg.Training;
	if (!t.WalkAround || _test != null) { CancelWander("dolaşma kapalı"); return false; }
  // A walk replaced by another action restarts the idle wait before the next wander.
  if (NavBridge.Stale(_wander)) { CancelWander("başka bir eylem araya girdi"); _idleSince = now; }
  if (_wander == null)
  {
    if (now - _idleSince < t.WalkAroundSeconds * 1000L) return false;
      var avoid = AvoidMonsters(v, now);
      // The hop is capped by both MaxHop and 100.
      int maxHop = Math.Min(_cfg.Movement.Clamped().MaxHop, 100);
      (float X, float Y)? target = default;
    // There are up to 6 random tries. If none lands outside the avoid zones, the idle clock
    // restarts and the next try waits a full idle period.
    for (int attempt = 0; attempt < 6 && target == null; attempt++)
  {
     // The wander target is chosen inside the area, off the avoid zones.
  var pt = TrainingGeometry.RandomPointInside(a, _wanderRandom, v.Pos.X, v.Pos.Y, maxHop, 3);
   if (pt != null && !NearAvoid(avoid, pt.Value.Item1, pt.Value.Item2))
    target = pt;
 }
 if (target is not { } dest) { _idleSince = now; return false; }
 _wander = NavBridge.To(dest.X, dest.Y, a.Region!.Value, null,
   $"alanda dolaşma ('{a.Name}')", WalkOptionsFor(Math.Max(3, _cfg.Movement.Clamped().ArriveDistance)));
 }
 var st = await _wander!.StepAsync(_s, ct).ConfigureAwait(false);
 if (st.IsFinal)
 {
  if (!st.Arrived)
	   { Note("wander-fail", 60000, "Kasılma: alanda dolaşma noktasına gidilemedi: " + NavBridge.Describe(st)); }
       _wander = null;
  // The idle clock restarts after every wander, whether it arrived or not.
  _idleSince = Environment.TickCount64;
  }
 return NavBridge.Busy(st);
  }

  private void CancelWander(string reason)
  {
   _wander?.Cancel(reason);
   _wander = null;
  }

  /// <summary>Walk options for training walks: avoid zones are checked
  /// against the latest view, progress goes to the log.</summary>
  private WalkOptions WalkOptionsFor(double arrive) =>
   NavBridge.Options(_cfg, arrive,
    (x, y) => _walkView is { } view && NearAvoid(AvoidMonsters(view, Environment.TickCount64), x, y),
    _test,
    m => _log(LogLevel.Info, "Kasılma yürüyüşü: " + m));

  /// <summary>Switches the active area when an enabled condition for the
  /// current area is met. At most one switch every 10 s; level conditions
  /// fire once.</summary>
  private void EvaluateAreaConditions(View v)
  {
   var t = _cfg.Training;
   // At most one switch every 10 s, counted from the last switch.
   if (t.AreaConditions.Count == 0 || DateTime.UtcNow - _lastAreaSwitchUtc < TimeSpan.FromSeconds(10)) return;
   var now = DateTime.UtcNow;
   int active = ActiveAreaIndex;
   // The first met condition in list order wins, and only one switch happens per evaluation.
   for (int i = 0; i < t.AreaConditions.Count; i++)
   {
    var cond = t.AreaConditions[i];
    if (!cond.Enabled) continue;
    // A blank FromArea applies from any area.
    if (cond.FromArea.Trim().Length > 0 && t.IndexOfArea(cond.FromArea) != active) continue;
    int to = t.IndexOfArea(cond.ToArea);
    if (to < 0 || to == active) continue;
    // A Level condition fires once per list index for the session. The default kind needs both
    // Value minutes in the area and Value minutes since the last attack, so Value 5 means 5 min
    // here with no attack for 5 min.
    bool met = cond.Kind switch
    {
     TrainingConditionKind.Level => v.P.Level >= cond.Value && !_levelConditionsFired.Contains(i),
     TrainingConditionKind.TimeInArea => now - _areaSinceUtc >= TimeSpan.FromMinutes(cond.Value),
     _ => now - _areaSinceUtc >= TimeSpan.FromMinutes(cond.Value) && now - _lastAttackedUtc >= TimeSpan.FromMinutes(cond.Value),
    };
    if (!met) continue;
    // The index is recorded only when the switch really happens.
    if (cond.Kind == TrainingConditionKind.Level) _levelConditionsFired.Add(i);
    SwitchArea(to, $"koşul {i + 1}: {cond.Text}", v);
    return;
   }
  }

  /// <summary>Makes another area the active one, resets the area walks and
  /// timers, and takes the area's route when it is too far to walk.</summary>
  private void SwitchArea(int to, string reason, View v)
  {
   var t = _cfg.Training;
   int from = ActiveAreaIndex;
   string fromName = from >= 0 && from < t.Areas.Count ? t.Areas[from].Name : "-";
   // This overrides the persisted ActiveIndex for the session and leaves the setting unchanged.
   _areaIndex = to;
   _areaReason = reason;
   _areaSinceUtc = _lastAreaSwitchUtc = DateTime.UtcNow;
   lock (_trainingGate) _outsideSinceUtc = null;
   _areaWalk?.Cancel("etkin alan değişti");
   _areaWalk = null;
   CancelWander("etkin alan değişti");
   string note = $"Kasılma alanı değişti: '{fromName}' → '{t.Areas[to].Name}' ({reason}).";
   SetNote(note);
   _summary(note);
   _s.World.AddNotification("Koşul", note);
   // The switch stands even when the new area is unusable. ForeignActiveArea then stops the bot on
   // the next tick if the owner does not match.
   var area = UsableArea(to, out var why);
   if (area == null) { _log(LogLevel.Warning, "Kasılma: yeni alan kullanılamıyor: " + why + "."); return; }
   double dist = DistanceOutside(area, v.Pos);
   // Within the walk limit, StayInAreaAsync walks the character back. Only a farther area takes
   // its route.
   if (dist <= t.MaxWalkDistance) return;
   var route = t.RouteNamed(area.Route);
   if (route == null) return;
   var request = new WalkRequest { Kind = WalkKind.Route, Route = route.Name, AreaIndex = to, Origin = "Bot motoru › Kasılma koşulu (" + reason + ")" };
   if (TryRouteJob(request, v, out var job, out var routeWhy, false))
   {
    // A failed route run stops the bot rather than leaving it between areas.
    job!.StopOnFailure = true;
    _job = job;
    _summary($"Kasılma: yeni alan {dist:0} birim uzakta; '{route.Name}' rotasıyla gidiliyor (başlangıç {job.Route!.Index + 1}. nokta).");
    return;
   }
   _log(LogLevel.Warning, "Kasılma: yeni alanın rotası kullanılamadı: " + routeWhy);
  }

  /// <summary>Out-of-area rules: too far from the area or outside for too
  /// long stops the training, optionally after a return to town.</summary>
  private async Task<bool> OutsideRulesAsync(View v, TrainingArea a, CancellationToken ct)
  {
   var t = _cfg.Training;
   double dist = DistanceOutside(a, v.Pos);
   DateTime since;
   lock (_trainingGate)
   {
    if (dist == 0) { _outsideSinceUtc = null; return false; }
    // The first outside tick starts the clock, and it survives until the character is inside
    // again.
    _outsideSinceUtc ??= DateTime.UtcNow;
    since = _outsideSinceUtc.Value;
   }
   double outsideSeconds = (DateTime.UtcNow - since).TotalSeconds;
   string? breach = null;
   // The distance rule is checked first, and a limit of 0 turns a rule off. +∞ exceeds any
   // positive distance limit.
   if (t.OutsideMaxDistance > 0 && dist > t.OutsideMaxDistance)
    breach = double.IsPositiveInfinity(dist) ? "karakter alanla aynı bölge düzleminde değil" : $"alan sınırına {dist:0} birim (sınır {t.OutsideMaxDistance})";
   else if (t.OutsideMaxSeconds > 0 && outsideSeconds > t.OutsideMaxSeconds)
    breach = $"{outsideSeconds:0} sn alan dışında (sınır {t.OutsideMaxSeconds} sn)";
   if (breach == null) return false;
   string reason = "Kasılma › alan dışı kuralı ('" + a.Name + "'): " + breach;
   // During a live test the rule drains the test instead of stopping the bot.
   if (_test is { } test)
   {
    if (test.State == LiveTestState.Running) test.BeginDrain(reason, CaptureTest());
    SetNote(reason);
    return true;
   }
   // The scroll is used only outside town or in a dungeon, and not after a stop request.
   if (t.OutsideAction == OutsideAction.ReturnToTown && (!TownRunner.InTown(v.Pos) || v.Pos.IsDungeon) && !_trainingStopRequested)
   {
    _summary(reason + " → dönüş parşömeniyle şehre dönülüyor, sonra bot durur.");
    var o = await ReturnToTownAsync(ct).ConfigureAwait(false);
    // Training stops whether or not the scroll worked.
    StopTraining(reason + "; dönüş parşömeni: " + (o.Success ? "şehre dönüldü" : o.Message) + ". Bot durduruldu.");
    return true;
   }
   StopTraining(reason + ". Bot durduruldu.");
   return true;
  }

  private void StopTraining(string reason)
  {
   // Only the first stop reason is kept and reported.
   if (_trainingStopRequested) return;
   _trainingStopRequested = true;
   SetNote(reason);
   if (_test is { } test)
   {
    if (test.State == LiveTestState.Running) test.BeginDrain(reason, CaptureTest());
    return;
   }
   _summary(reason);
   StopRequested?.Invoke(reason);
  }

  /// <summary>Starts (or, for a stop request, ends) a walk job on the loop's
  /// own context.</summary>
  private void BeginWalk(WalkRequest request, bool stopWhenDone, View v)
  {
   if (request.Kind == WalkKind.Stop)
   {
    if (_job is { } current)
    {
     // An unfinished route saves its progress before the job ends.
     if (current.Route is { Done: false } run) SaveRouteProgress(run, "kullanıcı durdurdu");
     EndJob(current, false, current.Purpose + ": kullanıcı durdurdu (" + request.Origin + ")", true);
     _summary($"Yürüyüş durduruldu: {current.Purpose} ({request.Origin}).");
    }
    else _summary("Durdurulacak yürüyüş yok (" + request.Origin + ").");
    // In walk-only mode or for a stop-when-done request, stopping the walk also stops the bot.
    if (WalkOnly || stopWhenDone) StopRequested?.Invoke("yürüyüş kullanıcı tarafından durduruldu");
    return;
   }
   string? why = null;
   WalkJob? job = null;
   // While a live test runs, every walk request is refused.
   if (_test is { } test)
    why = "canlı test '" + test.Record.ScenarioId + "' açık: elle/rota yürüyüşü yapılmaz (G08 hareket kapısı; kör yürüyüş yok)";
   else
   {
    bool ok = request.Kind switch
    {
     WalkKind.Area => TryAreaJob(request, v, stopWhenDone, out job, out why),
     WalkKind.Route => TryRouteJob(request, v, out job, out why, stopWhenDone),
     _ => TryPointJob(request, v, stopWhenDone, out job, out why),
    };
    if (!ok) job = null;
   }
   if (job == null)
   {
    string msg = $"Yürüyüş başlatılmadı ({request.Describe()}, {request.Origin}): {why}";
    SetLastWalk(msg);
    _log(LogLevel.Warning, msg);
    _summary(msg);
    // A stop-when-done request that cannot start stops the bot.
    if (stopWhenDone) StopRequested?.Invoke(msg);
    return;
   }
   // A new job replaces any running one and ends it first.
   if (_job is { } previous) EndJob(previous, false, "yeni yürüyüş isteği geldi", true);
   _job = job;
   _areaWalk?.Cancel("elle yürüyüş başladı");
   _areaWalk = null;
   CancelWander("elle yürüyüş başladı");
   _summary($"Yürüyüş başladı: {job.Purpose} ({request.Origin}).");
  }

  private bool TryAreaJob(WalkRequest r, View v, bool stopWhenDone, out WalkJob? job, out string? why)
  {
    job = null;
     // A negative AreaIndex means the active area.
     int idx = r.AreaIndex >= 0 ? r.AreaIndex : ActiveAreaIndex;
   var a = UsableArea(idx, out why);
 if (a == null) return false;
   double dist = DistanceOutside(a, v.Pos);
     // Different stored planes: a straight-line walk between world and
  // dungeon coordinates is meaningless.
   if (double.IsPositiveInfinity(dist))
     { why = "karakter alan '" + a.Name + "' ile aynı bölge düzleminde değil (dünya ↔ zindan); yürüyerek gidilemez"; return false; }
       job = new WalkJob { Request = r, Purpose = $"alan '{a.Name}' içine yürüyüş ({dist:0} birim)", StopWhenDone = stopWhenDone, AreaIndex = idx };
        return true;
 }

   private bool TryPointJob(WalkRequest r, View v, bool stopWhenDone, out WalkJob? job, out string? why)
  {
    job = null; why = null;
   // The region is the request's own, otherwise the character's dungeon, otherwise the world
   // region of the target coordinates.
   int region = r.Region ?? (v.Pos.IsDungeon ? v.Pos.Region : TrainingGeometry.WorldRegionOf(r.X, r.Y));
    if (!float.IsFinite(r.X) || !float.IsFinite(r.Y)) { why = "geçersiz koordinat"; return false; }
   // The target must lie on the character's plane.
	if (!TrainingGeometry.SameSpace(region, v.Pos.Region)) { why = "hedef karakterle aynı bölge düzleminde değil (dünya ↔ zindan)"; return false; }
  double dist = TrainingGeometry.Distance(v.Pos.X, v.Pos.Y, r.X, r.Y);
 job = new WalkJob { Request = r, Purpose = FormattableString.Invariant($"X:{r.X:0} Y:{r.Y:0} noktasına yürüyüş ({dist:0} birim)"), StopWhenDone = stopWhenDone, X = r.X, Y = r.Y, Region = region };
    return true;
 }
}
