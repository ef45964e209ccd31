/*
 * Drives the training-area panel of the bot window. It turns `Settings.Training` (areas, routes
 * and area conditions) and the live `World` snapshot into observable rows, name lists and status
 * texts, and it turns commands and map clicks into in-memory edits of those settings.
 * `RefreshTraining` rebuilds every collection while `_trainingSync` is set. It then reloads the
 * area editor, raises the text properties and bumps `TrainingMapRevision` so the map redraws.
 * `TrainingChanged` chooses between that full rebuild and only raising texts plus a map bump. The
 * selected area lives in `_selectedAreaIndex`, which the area commands read through
 * `SelectedTrainingArea` and which `RefreshTraining` re-validates. `ObserveTrainingWorld` appends
 * live positions to the selected route while recording is on.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using TallaRa.Views;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

public sealed partial class BotWindowViewModel
{
    /// <summary>Canlı motorun alan durumu özeti.</summary>
    public string TrainingStatusText
    {
        // Joins the engine's reported state with " · ": the active area or none, then
        // inside/outside, walk, last walk and note when present. For example, an active area 37.4
        // units outside for 12 s yields "Motor alanı: … · alan dışında 37 birim, 12 sn".
        get
        {
            var training = World?.Training;
            if (training is null)
            {
                return "Motor durumu yok (bot çalışmıyor ya da Worker bu bilgiyi göndermiyor).";
            }

            var parts = new List<string>
            {
                training.ActiveIndex < 0
                    ? "Etkin alan yok"
                    : $"Motor alanı: {training.ActiveArea} ({training.ActiveReason})",
            };
            // `Inside` is nullable; when it is null no position clause is added. A negative
            // `OutsideDistance` is read as "in another region" rather than as a distance.
            if (training.Inside is { } inside)
            {
                parts.Add(inside
                    ? "karakter alanın içinde"
                    : training.OutsideDistance < 0
                        ? "karakter başka bölgede"
                        : $"alan dışında {training.OutsideDistance:0} birim, {training.OutsideSeconds} sn");
            }

            // Only non-empty `Walk`, `LastWalk` and `Note` strings are appended, so an idle engine
            // gives just the area clause.
            if (training.Walk.Length > 0)
            {
                parts.Add("yürüyüş: " + training.Walk);
            }

            if (training.LastWalk.Length > 0)
            {
                parts.Add("son: " + training.LastWalk);
            }

            if (training.Note.Length > 0)
            {
                parts.Add(training.Note);
            }

            return string.Join(" · ", parts);
        }
    }

    /// <summary>Canlı karakter konumu + seçili alanın sınırına/dışına olan mesafe.</summary>
    public string TrainingLiveText
    {
        get
        {
            var live = World?.Character;
            if (live is null)
            {
                return "Canlı konum yok (oturum dünyada değil).";
            }

            // Invariant formatting keeps the dot as the decimal separator whatever the UI culture;
            // coordinates show one decimal.
            var text = FormattableString.Invariant($"{live.Name}: X:{live.X:0.0} Y:{live.Y:0.0}{(live.InDungeon ? " (zindan)" : string.Empty)}{(live.Moving ? " · yürüyor" : string.Empty)}");
            var area = SelectedTrainingArea;
            if (area is not null && area.HasCenter)
            {
                // The result is read three ways: positive infinity means the character is in
                // another region space, exactly 0 means inside, and any other value is shown
                // rounded as the distance to the boundary.
                var distance = TrainingGeometry.DistanceOutside(area, live.X, live.Y, live.Region);
                text += double.IsPositiveInfinity(distance)
                    ? " · '" + area.Name + "' başka bölgede"
                    : distance == 0
                        ? " · '" + area.Name + "' içinde"
                        : FormattableString.Invariant($" · '{area.Name}' sınırına {distance:0} birim");
            }

            return text;
        }
    }

    /// <summary>
    /// Yields a pair only when the live character has a non-empty name; the server may still be
    /// null. Callers treat a null name as "no live identity".
    /// </summary>
    private (string? Name, string? Server) LiveIdentity()
    {
        var live = World?.Character;
        return live?.Name is { Length: > 0 } name ? (live.Name, live.Server) : (null, null);
    }

    /// <summary>Canlı konumları çizimi yeniden kurmadan tazeler.</summary>
    internal void RefreshTrainingSection()
    {
        // Raising `World` refreshes bindings on live positions without rebuilding rows or bumping
        // the map revision.
        OnPropertyChanged(nameof(World));
        RaiseTrainingTexts();
    }

    public ObservableCollection<TrainingAreaRow> TrainingAreaRows { get; } = new();

    /// <summary>Kural düzenleyicisindeki "Şu alandayken" listesi: önce "(her alan)".</summary>
    public ObservableCollection<string> TrainingAreaNamesAny { get; } = new();

    /// <summary>
    /// Null when the index is -1 or no longer fits the area list, for example after areas shrank
    /// before a refresh.
    /// </summary>
    public TrainingArea? SelectedTrainingArea =>
        _selectedAreaIndex < 0 || _selectedAreaIndex >= Settings.Training.Areas.Count
            ? null
            : Settings.Training.Areas[_selectedAreaIndex];

    public int TrainingSelectedIndex => _selectedAreaIndex;

    public string TrainingOwnershipText
    {
        get
        {
            // Empty when there is no live character; otherwise the ownership problems for that
            // name and server, joined by spaces.
            var (name, server) = LiveIdentity();
            if (name is null)
            {
                return string.Empty;
            }

            var problems = Settings.Training.OwnershipProblems(name, server ?? string.Empty);
            return string.Join(" ", problems);
        }
    }

    /// <summary>
    /// Out-of-range indices clamp to the nearest mode, so -1 becomes 0 and 7 becomes 3.
    /// </summary>
    public MapEditMode TrainingMapMode => (MapEditMode)Math.Clamp(TrainingMapModeIndex, 0, 3);

    public IReadOnlyList<string> TrainingMapModes { get; } = ["Merkez", "Alan", "Poligon", "Rota"];

    public IReadOnlyList<string> TrainingShapes { get; } = ["Daire", "Poligon"];

    /// <summary>Motorun etkin alanı; motor durumu yoksa ayarlardaki etkin alan.</summary>
    public int TrainingEngineActiveIndex
    {
        get
        {
            var training = World?.Training;
            // The engine's index wins only when the engine reports one of 0 or more; otherwise the
            // saved settings index is shown.
            return training is not null && training.ActiveIndex >= 0
                ? training.ActiveIndex
                : Settings.Training.ActiveIndex;
        }
    }

    public string TrainingWalkTooltip => TrainingWalkAvailable
        ? "Worker'daki bot motoru yürür: koruma (iksir) sürer, her adım G09-B gezgininden tek yürüme isteğidir (≤100 birim, sunucu yanıtıyla doğrulanır). Bot çalışmıyorsa yalnız bu yürüyüş için başlar ve bitince durur (av yok)."
        : "Kapalı: elle yürüyüş komutu (BotAction.Walk) bu sürümde Worker'a bağlanmadı (ana ajan yaması bekleniyor). Bot çalışırken alana dönüş ve şehirden rota yine motor tarafından yapılır.";

    public ObservableCollection<string> TrainingAreaNames { get; } = new();

    public void RefreshTraining()
    {
        // The flag stays true for the whole rebuild and is reset in `finally` even if a step
        // throws.
        _trainingSync = true;
        try
        {
            var training = Settings.Training;
            var (liveName, liveServer) = LiveIdentity();
            var previousAreaIndex = _selectedAreaIndex;
            TrainingAreaRows.Clear();
            for (var i = 0; i < training.Areas.Count; i++)
            {
                var area = training.Areas[i];
                // An area is "other" only with a live identity and either an owner that `OwnedBy`
                // rejects, or both area and live servers non-empty and different ignoring case. A
                // missing server on either side skips the server check.
                var other = liveName is not null
                    && (!TrainingSettings.OwnedBy(area.Owner, liveName)
                        || (liveName is not null && area.OwnerServer.Trim().Length > 0
                            && liveServer is { Length: > 0 } ls
                            && !string.Equals(area.OwnerServer.Trim(), ls, StringComparison.OrdinalIgnoreCase)));
                // The problem is chosen in order: missing center, then the polygon check (which
                // may return null), then foreign owner. Polygon areas therefore never get the
                // ownership note.
                var problem = !area.HasCenter
                    ? "merkez alınmadı (Pozisyonu Al ya da harita › Merkez seç)"
                    : area.Shape == AreaShape.Polygon
                        ? TrainingGeometry.PolygonProblem(area)
                        : other
                            ? area.Owner + " karakteri için kaydedildi; motor bu karakterle kullanmaz (Bu karaktere uyarla)"
                            : null;
                TrainingAreaRows.Add(new TrainingAreaRow(i, area, i == training.ActiveIndex, other, problem));
            }

            // Keeps the previous selection if it still fits; otherwise it falls back to the active
            // index clamped into range, or -1 with no areas. With 3 areas and `ActiveIndex` -1
            // this selects 0.
            _selectedAreaIndex = previousAreaIndex >= 0 && previousAreaIndex < training.Areas.Count
                ? previousAreaIndex
                : training.Areas.Count > 0 ? Math.Clamp(training.ActiveIndex, 0, training.Areas.Count - 1) : -1;
            SelectedTrainingAreaRow = _selectedAreaIndex >= 0 ? TrainingAreaRows[_selectedAreaIndex] : null;

            // Read before the name lists are cleared so the choices can be restored afterwards.
            var previousFrom = ConditionFromArea;
            var previousTo = ConditionToArea;
            TrainingAreaNames.Clear();
            TrainingAreaNamesAny.Clear();
            TrainingAreaNamesAny.Add(AnyArea);
            foreach (var area in training.Areas)
            {
                TrainingAreaNames.Add(area.Name);
                TrainingAreaNamesAny.Add(area.Name);
            }

            // The "from" choice survives only if it still names an area and is then replaced by
            // that area's stored `Name`; otherwise it falls back to `AnyArea`.
            ConditionFromArea = previousFrom is { Length: > 0 } f && f != AnyArea && training.IndexOfArea(f) >= 0
                ? training.Areas[training.IndexOfArea(f)].Name : AnyArea;
            // The "to" choice falls back to the first area's name, or an empty string when there
            // are no areas.
            ConditionToArea = previousTo is { Length: > 0 } t && training.IndexOfArea(t) >= 0
                ? training.Areas[training.IndexOfArea(t)].Name
                : training.Areas.FirstOrDefault()?.Name ?? string.Empty;

            var previousRoute = SelectedTrainingRouteName;
            TrainingRouteNames.Clear();
            TrainingRouteChoices.Clear();
            TrainingRouteChoices.Add(NoRoute);
            foreach (var route in training.Routes)
            {
                TrainingRouteNames.Add(route.Name);
                TrainingRouteChoices.Add(route.Name);
            }

            // Keeps the previous route if it still exists, else the first route; with no routes
            // the value is null.
            SelectedTrainingRouteName = previousRoute is not null && training.RouteNamed(previousRoute) is { } selectedRoute
                ? selectedRoute.Name
                : training.Routes.FirstOrDefault()?.Name!;
            RebuildRoutePoints();

            TrainingConditionRows.Clear();
            for (var i = 0; i < training.AreaConditions.Count; i++)
            {
                // Each row's callback refreshes texts and the map without a rebuild, so editing a
                // condition does not recreate the rows being edited.
                TrainingConditionRows.Add(new TrainingConditionRow(i, training.AreaConditions[i], () => TrainingChanged(rebuild: false)));
            }
        }
        finally
        {
            _trainingSync = false;
        }

        // Runs after the sync flag is cleared, and after `_selectedAreaIndex` is final, so the
        // editor shows the re-validated selection.
        LoadAreaEditor();
        RaiseTrainingTexts();
        // Incrementing the revision is the signal for the map to redraw.
        TrainingMapRevision++;
    }

    private void TrainingChanged(bool rebuild = false)
    {
        // A rebuild is needed whenever area rows, names or selection could change; otherwise only
        // derived texts and the map are refreshed.
        if (rebuild)
        {
            RefreshTraining();
            return;
        }

        RaiseTrainingTexts();
        TrainingMapRevision++;
    }

    private void RaiseTrainingTexts()
    {
        OnPropertyChanged(nameof(TrainingStatusText));
        OnPropertyChanged(nameof(TrainingLiveText));
        OnPropertyChanged(nameof(TrainingOwnershipText));
        OnPropertyChanged(nameof(TrainingEngineActiveIndex));
        OnPropertyChanged(nameof(TrainingSelectedRoute));
        OnPropertyChanged(nameof(TrainingResumeText));
        OnPropertyChanged(nameof(TrainingOutsideActionIndex));
        OnPropertyChanged(nameof(TrainingWalkAvailable));
    }

    internal void ObserveTrainingWorld(WorldSnapshot value)
    {
        // Does nothing unless recording is on, a live character exists and a route is selected.
        if (!RouteRecording || value.Character is not { } live || SelectedTrainingRoute is not { } route)
        {
            return;
        }

        // A teleport cannot be stored as a walk step, so recording stops instead of joining two
        // distant points.
        if (live.Teleporting)
        {
            StopRecording("ışınlanma/yükleme başladı; rotada ışınlanma adımı olmadığından kayıt durdu");
            return;
        }

        // While moving, the known destination is recorded when both coordinates exist; otherwise
        // the current position is used.
        var (liveX, liveY) = live.Moving && live.DestinationX is { } dx && live.DestinationY is { } dy
            ? (dx, dy)
            : (live.X, live.Y);
        var liveRegion = live.Region;
        // Only walk points are compared; other point kinds in the route are ignored for region and
        // gap checks.
        var previous = route.Points.LastOrDefault(p => p.Kind == RoutePointKind.Walk);
        if (previous?.Region is { } recordedRegion
            && !TrainingGeometry.SameSpace(recordedRegion, liveRegion))
        {
            StopRecording("bölge düzlemi değişti (dünya ↔ zindan): yürüyerek yapılamayan geçiş, kayıt durdu");
            return;
        }

        // Positions closer than `RecordGap` to the last walk point are skipped; the first walk
        // point is always added.
        if (previous is not null && TrainingGeometry.Distance(previous.X, previous.Y, liveX, liveY) < RecordGap)
        {
            return;
        }

        // The cap counts every point in the route, not only walk points.
        if (route.Points.Count >= MaxLogsWhileAway)
        {
            StopRecording($"rota {MaxLogsWhileAway} noktaya ulaştı");
            return;
        }

        // Z is stored only when standing still, since a moving position is an estimate.
        route.Points.Add(new RoutePoint
        {
            Kind = RoutePointKind.Walk,
            X = liveX,
            Y = liveY,
            Z = live.Moving ? null : live.Z,
            Region = liveRegion,
            Source = PointSource.Live,
        });
        route.RecordedUtc = DateTime.UtcNow;
        // The stamp is applied before the point list is rebuilt and the map revision bumped.
        StampRoute(route);
        RebuildRoutePoints();
        TrainingMapRevision++;
    }

    private void LoadAreaEditor()
    {
        // `_loadingAreaEditor` is set while the editor fields are filled and reset in `finally`.
        _loadingAreaEditor = true;
        try
        {
            var area = SelectedTrainingArea;
            AreaEditName = area?.Name ?? string.Empty;
            // With no selected area the editor shows radius and pickup radius 50, matching the
            // values new areas are created with.
            AreaEditRadius = area?.Radius ?? 50;
            AreaEditPickupRadius = area?.PickupRadius ?? 50;
            AreaEditShapeIndex = area?.Shape == AreaShape.Polygon ? 1 : 0;
            // The route field shows the stored route only if a route by that name still exists;
            // otherwise it shows `NoRoute`.
            AreaEditRoute = area?.Route is { Length: > 0 } r && Settings.Training.RouteNamed(area.Route) is { } route
                ? route.Name : NoRoute;
        }
        finally
        {
            _loadingAreaEditor = false;
        }

        OnPropertyChanged(nameof(SelectedTrainingArea));
        OnPropertyChanged(nameof(TrainingSelectedIndex));
    }

    [RelayCommand]
    private void CreateTrainingArea()
    {
        var training = Settings.Training;
        // A blank name becomes "Alan n", starting at count+1 and skipping taken names. For
        // example, with 2 areas and "Alan 3" already present, the result is "Alan 4".
        var name = TrainingNewAreaName.Trim();
        if (name.Length == 0)
        {
            var n = training.Areas.Count + 1;
            while (name.Length == 0 || training.IndexOfArea(name) >= 0)
            {
                name = $"Alan {n}";
                n++;
            }
        }

        // A typed name that already exists is rejected rather than renamed.
        if (training.IndexOfArea(name) >= 0)
        {
            TrainingMessage = "'" + name + "' adlı alan zaten var.";
            return;
        }

        var (liveName, liveServer) = LiveIdentity();
        // The new area is owned by the live character when there is one, otherwise by an empty
        // owner.
        training.Areas.Add(new TrainingArea
        {
            Name = name,
            Radius = 50,
            PickupRadius = 50,
            Owner = liveName ?? string.Empty,
            OwnerServer = liveServer ?? string.Empty,
        });
        // Selecting the new index before the refresh makes `RefreshTraining` keep it as the
        // selection.
        _selectedAreaIndex = training.Areas.Count - 1;
        TrainingNewAreaName = string.Empty;
        TrainingMessage = "'" + name + "' eklendi. Merkez: Pozisyonu Al (canlı konum) ya da harita › Merkez seç; sonra 'Etkin yap'. Kaydetmeyi unutmayın.";
        RefreshTraining();
    }

    [RelayCommand]
    private void DeleteTrainingArea()
    {
        var training = Settings.Training;
        if (SelectedTrainingArea is not { } area)
        {
            TrainingMessage = "Önce bir alan seçin.";
            return;
        }

        var index = _selectedAreaIndex;
        training.Areas.RemoveAt(index);
        // Removes conditions naming the area on either side, matched trimmed and ignoring case;
        // `cleaned` is the count for the message.
        var cleaned = training.AreaConditions.RemoveAll(
            c => string.Equals(c.ToArea.Trim(), area.Name.Trim(), StringComparison.OrdinalIgnoreCase)
                 || string.Equals(c.FromArea.Trim(), area.Name.Trim(), StringComparison.OrdinalIgnoreCase));
        // The active index follows the removal. Deleting the active area clears it to -1; deleting
        // an earlier area shifts it down, so active 3 becomes 2 after deleting index 1.
        if (training.ActiveIndex == index)
        {
            training.ActiveIndex = -1;
        }
        else if (training.ActiveIndex > index)
        {
            training.ActiveIndex--;
        }

        // Selects the item now at the same position, or the last one; the result is -1 when the
        // list is empty.
        _selectedAreaIndex = Math.Min(index, training.Areas.Count - 1);
        TrainingMessage = $"'{area.Name}' silindi{(cleaned > 0 ? $"; ona bağlı {cleaned} koşul da silindi" : string.Empty)}{(training.ActiveIndex < 0 && training.Enabled ? ". Etkin alan kalmadı: kasılma açıkken kaydedilemez" : string.Empty)}. Kaydetmeyi unutmayın.";
        RefreshTraining();
    }

    [RelayCommand]
    private void SetActiveTrainingArea()
    {
        if (SelectedTrainingArea is not { } area)
        {
            TrainingMessage = "Önce bir alan seçin.";
            return;
        }

        // Only the settings index changes here; the engine picks it up once the settings are
        // saved.
        Settings.Training.ActiveIndex = _selectedAreaIndex;
        TrainingMessage = area.HasCenter
            ? "'" + area.Name + "' etkin alan. Kaydedince motor bu alanı kullanır."
            : "'" + area.Name + "' etkin yapıldı ama merkezi yok: kasılma açıkken kaydedilemez (Pozisyonu Al).";
        RefreshTraining();
    }

    [RelayCommand]
    private void CaptureTrainingCenter()
    {
        if (SelectedTrainingArea is not { } area)
        {
            TrainingMessage = "Önce bir alan seçin.";
            return;
        }

        if (World?.Character is not { } live)
        {
            TrainingMessage = "Canlı konum yok: oturum dünyada değil.";
            return;
        }

        if (live.Moving)
        {
            TrainingMessage = "Karakter yürüyor: konum tahmindir. Durunca yeniden 'Pozisyonu Al'.";
            return;
        }

        // A polygon of 3 or more points in another region space blocks the capture, so center and
        // corners stay in one space.
        if (area.Shape == AreaShape.Polygon && area.Polygon.Count >= 3
            && area.Region is { } polygonRegion && !TrainingGeometry.SameSpace(polygonRegion, live.Region))
        {
            TrainingMessage = "Poligon başka bölge düzleminde (dünya/zindan); merkez alınmadı. Önce poligonu temizleyin.";
            return;
        }

        // Center, region, Z and owner all come from the live character, marking the center as a
        // live capture.
        area.Region = live.Region;
        area.X = live.X;
        area.Y = live.Y;
        area.Z = live.Z;
        area.CenterSource = PointSource.Live;
        area.Owner = live.Name;
        area.OwnerServer = live.Server ?? string.Empty;
        var polyNote = area.Shape == AreaShape.Polygon && TrainingGeometry.PolygonProblem(area) is { } polyNote1
            ? " Poligon: " + polyNote1 : string.Empty;
        // `World` is non-null here because `World?.Character` matched above.
        TrainingMessage = FormattableString.Invariant(
            $"'{area.Name}' merkezi: {live.RegionName} X:{live.X:0.0} Y:{live.Y:0.0} (canlı konum, {World.Utc.ToLocalTime():HH:mm:ss}; sahibi {live.Name}). Kaydetmeyi unutmayın.{polyNote}");
        RefreshTraining();
    }

    [RelayCommand]
    private void UndoPolygonPoint()
    {
        if (SelectedTrainingArea is not { Polygon.Count: > 0 } area)
        {
            TrainingMessage = "Silinecek poligon köşesi yok.";
            return;
        }

        // Removes only the last corner; the rebuild re-checks the polygon problem shown in its
        // row.
        area.Polygon.RemoveAt(area.Polygon.Count - 1);
        TrainingMessage = $"Son köşe silindi ({area.Polygon.Count} köşe).";
        TrainingChanged(rebuild: true);
    }

    [RelayCommand]
    private void ClearPolygon()
    {
        if (SelectedTrainingArea is not { } area)
        {
            return;
        }

        // Clearing also reverts the shape to circle, so the area keeps working from center and
        // radius.
        area.Polygon.Clear();
        area.Shape = AreaShape.Circle;
        TrainingMessage = "'" + area.Name + "' poligonu temizlendi; alan daire olarak kullanılır.";
        TrainingChanged(rebuild: true);
    }

    /// <summary>Merkez + menzil dairesinden 8 köşeli çokgen üretir (elle köşe dizmeden harita için).</summary>
    [RelayCommand]
    private void PolygonFromCircle()
    {
        if (SelectedTrainingArea is not { } area || !area.HasCenter)
        {
            TrainingMessage = "Önce alanın merkezini alın.";
            return;
        }

        // Places 8 corners at 45° steps on the radius circle. For example, center (100, 200) with
        // radius 50 gives i=0 at (150, 200) and i=2 at (100, 250). The `!` accesses rely on
        // `HasCenter` being checked above.
        area.Polygon = Enumerable.Range(0, 8)
            .Select(i => new AreaPoint
            {
                X = (float)(area.X!.Value + (area.Radius * Math.Cos(2 * Math.PI * i / 8))),
                Y = (float)(area.Y!.Value + (area.Radius * Math.Sin(2 * Math.PI * i / 8))),
            })
            .ToList();
        area.Shape = AreaShape.Polygon;
        TrainingMessage = "'" + area.Name + "': merkez + menzilden 8 köşeli poligon oluşturuldu.";
        TrainingChanged(rebuild: true);
    }

    [RelayCommand]
    private void CenterFromPolygon()
    {
        if (SelectedTrainingArea is not { Polygon.Count: >= 3 } area)
        {
            TrainingMessage = "Poligon en az 3 köşe olmalı.";
            return;
        }

        // The region is set from the centroid only if the area has none. Z is cleared because the
        // center is computed, not read from the server.
        var (cx, cy) = TrainingGeometry.Centroid(area.Polygon);
        area.Region ??= TrainingGeometry.WorldRegionOf(cx, cy);
        area.X = cx;
        area.Y = cy;
        area.Z = null;
        area.CenterSource = PointSource.MapClick;
        TrainingMessage = FormattableString.Invariant(
            $"'{area.Name}' merkezi poligonun ortası: X:{cx:0.0} Y:{cy:0.0} (hesaplandı; sunucu konumu değildir).");
        TrainingChanged(rebuild: true);
    }

    /// <summary>Harita tıklamasını alan/rota noktasına çevirir; Pozisyonu Al ile aynı kurallar (bölge/zindan, sahiplik).</summary>
    public void OnTrainingMapPicked(double x, double y, int region)
    {
        // The live identity is read once and used by the center case for ownership.
        var (liveName, liveServer) = LiveIdentity();
        switch (TrainingMapMode)
        {
            case MapEditMode.Center:
                if (SelectedTrainingArea is not { } area)
                {
                    TrainingMessage = "Önce bir alan seçin.";
                    return;
                }

                // The center is blocked only when the polygon has corners, a known region and a
                // different region space.
                if (area.Polygon.Count > 0 && area.Region is { } polygonRegion
                    && !TrainingGeometry.SameSpace(polygonRegion, region))
                {
                    TrainingMessage = "Merkez poligonla aynı bölge düzleminde olmalı.";
                    return;
                }

                area.Region = region;
                area.X = (float)x;
                area.Y = (float)y;
                area.Z = null;
                area.CenterSource = PointSource.MapClick;
                // A map click changes the owner only when a live identity exists; otherwise the
                // previous owner stays.
                if (liveName is not null)
                {
                    area.Owner = liveName;
                    area.OwnerServer = liveServer ?? string.Empty;
                }

                TrainingMessage = FormattableString.Invariant(
                    $"'{area.Name}' merkezi haritadan: X:{x:0.0} Y:{y:0.0} (sunucu konumu değildir; canlı merkez için Pozisyonu Al). Kaydetmeyi unutmayın.");
                break;

            case MapEditMode.Polygon:
                if (SelectedTrainingArea is not { } polyArea)
                {
                    TrainingMessage = "Önce bir alan seçin.";
                    return;
                }

                if (polyArea.Region is { } polyRegion && !TrainingGeometry.SameSpace(polyRegion, region))
                {
                    TrainingMessage = "Köşe alan merkeziyle aynı bölge düzleminde (dünya/zindan) olmalı.";
                    return;
                }

                // Corners beyond `TrainingSettings.MaxPolygonPoints` are refused.
                if (polyArea.Polygon.Count >= TrainingSettings.MaxPolygonPoints)
                {
                    TrainingMessage = $"Poligon en çok {TrainingSettings.MaxPolygonPoints} köşe olabilir.";
                    return;
                }

                // Adding any corner switches the shape to polygon, even before it has the 3
                // corners it needs.
                polyArea.Polygon.Add(new AreaPoint { X = (float)x, Y = (float)y });
                polyArea.Shape = AreaShape.Polygon;
                TrainingMessage = polyArea.Polygon.Count >= 3
                    ? (TrainingGeometry.PolygonProblem(polyArea) is { } note
                        ? $"Köşe {polyArea.Polygon.Count} eklendi. Uyarı: {note}"
                        : $"Köşe {polyArea.Polygon.Count} eklendi; poligon geçerli.")
                    : $"Köşe {polyArea.Polygon.Count} eklendi; en az 3 köşe gerekir.";
                break;

            case MapEditMode.Route:
                if (SelectedTrainingRoute is not { } route)
                {
                    TrainingMessage = "Önce bir rota seçin ya da oluşturun.";
                    return;
                }

                // Only walk points count as "previous", and only when their region is known.
                if (route.Points.LastOrDefault(p => p.Kind == RoutePointKind.Walk) is { } previous
                    && previous.Region is { } previousRegion && !TrainingGeometry.SameSpace(previousRegion, region))
                {
                    TrainingMessage = "Nokta önceki noktayla aynı bölge düzleminde olmalı (rotada ışınlanma adımı yok).";
                    return;
                }

                route.Points.Add(new RoutePoint
                {
                    Kind = RoutePointKind.Walk,
                    X = (float)x,
                    Y = (float)y,
                    Region = region,
                    Source = PointSource.MapClick,
                });
                StampRoute(route);
                RebuildRoutePoints();
                TrainingMessage = FormattableString.Invariant(
                    $"Rota '{route.Name}': {route.Points.Count}. nokta haritadan (X:{x:0.0} Y:{y:0.0}; sunucu konumu değildir).");
                break;

            default:
                return;
        }

        // Route edits already rebuilt their point list, so they only refresh texts; center and
        // polygon edits rebuild rows so problems and ownership update. Unknown modes return
        // earlier without any refresh.
        TrainingChanged(rebuild: TrainingMapMode != MapEditMode.Route);
    }
}
