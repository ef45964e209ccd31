/*
 * Lets the user build and edit training routes, tie them to training areas, adopt areas and routes
 * to the live character, check them, and send walk commands to the bot. Everything works on the
 * shared Settings.Training lists, where areas point at routes by name only. Point-editing commands
 * change route.Points in place and then call RebuildRoutePoints, which rebuilds the display rows
 * and restores the selection by index. Most edits then call TrainingChanged(false) or
 * RefreshTraining. Walk commands send a JSON copy of the settings with the request attached, and
 * TrainingMessage carries the outcome of each action.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrorex.GameData;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;
using Alrorex.Shared.Ipc;

namespace TallaRa.ViewModels;

public sealed partial class BotWindowViewModel : ObservableObject, IModuleAvailabilityHost, ISettingsImportHost
{
    /// <summary>
    /// Collects every problem first: a missing center, a polygon problem, and the route check's
    /// errors prefixed with "rota:". Ownership is written only when the list is empty, so the area
    /// and its route are never half adopted. Warnings are reported but do not block. An area whose
    /// Route name matches no route is adopted alone, with no route check.
    /// </summary>
    [RelayCommand]
    private void AdoptTraining()
    {
        var area = SelectedTrainingArea;
        if (area is null)
        {
            TrainingMessage = "Önce bir alan seçin.";
            return;
        }

        // The server may be null, and it is stored as an empty string wherever it is written
        // below.
        var (character, server) = LiveIdentity();
        if (character is null)
        {
            TrainingMessage = "Canlı karakter yok: uyarlama karakter oyundayken yapılır (sahip olarak canlı karakter yazılır).";
            return;
        }

        var problems = new List<string>();
        if (!area.HasCenter)
            problems.Add("alanın merkezi yok");
        // The polygon check runs only for polygon shapes, and the pattern adds the result only
        // when it is non-null.
        if (area.Shape == AreaShape.Polygon && TrainingGeometry.PolygonProblem(area) is { } polygonProblem)
            problems.Add(polygonProblem);

        var route = Settings.Training.RouteNamed(area.Route);
        RouteCheckResult? check = null;
        if (route is not null)
        {
            check = TrainingRouteCheck.Check(route, area, new RouteCheckContext { Character = character, Server = server ?? string.Empty });
            problems.AddRange(check.Errors.Select(e => "rota: " + e));
        }

        if (problems.Count > 0)
        {
            TrainingMessage = "Uyarlanmadı — " + string.Join(" ", problems);
            return;
        }

        area.Owner = character;
        area.OwnerServer = server ?? string.Empty;
        if (route is not null)
        {
            route.Owner = character;
            route.OwnerServer = server ?? string.Empty;
        }

        // Warnings are appended only when the list has at least one entry; otherwise the sentence
        // just ends with a period.
        string warnings = check?.Warnings is { Count: > 0 } list
            ? "; uyarılar: " + string.Join(" ", list)
            : ".";
        TrainingMessage = $"'{area.Name}'{(route is null ? string.Empty : " ve '" + route.Name + "' rotası")} {character} için uyarlandı{warnings} Kaydetmeyi unutmayın.";
        RefreshTraining();
    }

    public ObservableCollection<string> TrainingRouteNames { get; } = new();

    public ObservableCollection<string> TrainingRouteChoices { get; } = new();

    /// <summary>
    /// Rebuilt from scratch by RebuildRoutePoints; each row's Index equals its point's position in
    /// route.Points, which every editing command uses to address the point.
    /// </summary>
    public ObservableCollection<RoutePointRow> RoutePointRows { get; } = new();

    /// <summary>
    /// Looked up by name on every read, so it is null when no name is selected or the name no
    /// longer matches a route, for example after deletion.
    /// </summary>
    public TrainingRoute? SelectedTrainingRoute =>
        SelectedTrainingRouteName is { } name ? Settings.Training.RouteNamed(name) : null;

    /// <summary>
    /// Keeps the selected index rather than the row object, because all rows are recreated. A zone
    /// label is worked out only for Walk points that have a Region, using the route's area; any
    /// zone not listed falls to the default label.
    /// </summary>
    private void RebuildRoutePoints()
    {
        int? selected = SelectedRoutePointRow?.Index;
        RoutePointRows.Clear();
        var route = SelectedTrainingRoute;
        if (route is not null)
        {
            var area = AreaOfRoute(route);
            for (int i = 0; i < route.Points.Count; i++)
            {
                var point = route.Points[i];
                string zone = point.Kind == RoutePointKind.Walk && point.Region.HasValue
                    ? TrainingRouteCheck.ZoneOf(point, area) switch
                    {
                        RouteZone.Town => "şehir",
                        RouteZone.Area => "alan",
                        RouteZone.Dungeon => "zindan",
                        _ => "yol",
                    }
                    : string.Empty;
                RoutePointRows.Add(new RoutePointRow(i, point, zone));
            }
        }

        // Selection is restored at the same index only if that index still exists; with index 4
        // and only 4 rows the selection becomes null.
        SelectedRoutePointRow = selected is { } index && index < RoutePointRows.Count ? RoutePointRows[index] : null;
        OnPropertyChanged(nameof(TrainingSelectedRoute));
    }

    public TrainingRoute? TrainingSelectedRoute => SelectedTrainingRoute;

    /// <summary>
    /// Finds the first area whose Route matches the route name, trimmed and case-insensitive. If
    /// none matches, it falls back to the currently selected area even when that area is not
    /// assigned to this route.
    /// </summary>
    private TrainingArea? AreaOfRoute(TrainingRoute route) =>
        Settings.Training.Areas.FirstOrDefault(a => string.Equals(a.Route.Trim(), route.Name.Trim(), StringComparison.OrdinalIgnoreCase))
        ?? SelectedTrainingArea;

    /// <summary>
    /// Returns -1 when no area is assigned this route; walk requests carry that value as AreaIndex.
    /// </summary>
    private int AreaIndexOfRoute(TrainingRoute route)
    {
        int index = Settings.Training.Areas.FindIndex(a => string.Equals(a.Route.Trim(), route.Name.Trim(), StringComparison.OrdinalIgnoreCase));
        return index < 0 ? -1 : index;
    }

    /// <summary>
    /// Fills in the owner only when it is blank or whitespace and a live character exists; an
    /// existing owner is never overwritten.
    /// </summary>
    private void StampRoute(TrainingRoute route)
    {
        if (route.Owner.Trim().Length != 0)
            return;
        var (character, server) = LiveIdentity();
        if (character is null)
            return;
        route.Owner = character;
        route.OwnerServer = server ?? string.Empty;
    }

    /// <summary>
    /// A blank name is replaced by "Rota n", starting at route count + 1 and counting up past taken
    /// names. With 3 routes and "Rota 4" already used, it picks "Rota 5". The duplicate check is
    /// tested before the route limit, so a typed duplicate is reported as a duplicate even at the
    /// limit.
    /// </summary>
    [RelayCommand]
    private void CreateTrainingRoute()
    {
        var training = Settings.Training;
        string name = TrainingNewRouteName.Trim();
        if (name.Length == 0)
        {
            int n = training.Routes.Count + 1;
            while (name.Length == 0 || training.RouteNamed(name) is not null)
            {
                name = $"Rota {n}";
                n++;
            }
        }

        if (training.RouteNamed(name) is not null)
        {
            TrainingMessage = "'" + name + "' adlı rota zaten var.";
            return;
        }
        if (training.Routes.Count >= TrainingSettings.MaxRoutes)
        {
            TrainingMessage = $"En çok {TrainingSettings.MaxRoutes} rota olabilir.";
            return;
        }

        var (character, server) = LiveIdentity();
        training.Routes.Add(new TrainingRoute { Name = name, Owner = character ?? string.Empty, OwnerServer = server ?? string.Empty });
        TrainingNewRouteName = string.Empty;
        // Refresh runs before the name is selected so the name lists already contain the new
        // route.
        RefreshTraining();
        SelectedTrainingRouteName = name;
        TrainingMessage = "'" + name + "' rotası oluşturuldu. Noktalar: Konum ekle (canlı), Kayıt (yürüdükçe) ya da harita › Rota noktası ekle.";
    }

    /// <summary>
    /// A running recording is stopped first with a reason. Every area assigned this route by name
    /// has its assignment cleared, and the count of cleared areas goes into the message.
    /// </summary>
    [RelayCommand]
    private void DeleteTrainingRoute()
    {
        var route = SelectedTrainingRoute;
        if (route is null)
        {
            TrainingMessage = "Önce bir rota seçin.";
            return;
        }
        if (RouteRecording)
            StopRecording("rota silindi");

        var training = Settings.Training;
        training.Routes.Remove(route);
        int unassigned = 0;
        foreach (var area in training.Areas.Where(a => string.Equals(a.Route.Trim(), route.Name.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            area.Route = string.Empty;
            unassigned++;
        }

        SelectedTrainingRouteName = null;
        TrainingMessage = $"'{route.Name}' rotası silindi{(unassigned > 0 ? $"; {unassigned} alandan ataması kaldırıldı" : string.Empty)}.";
        RefreshTraining();
    }

    /// <summary>
    /// Builds a new route instead of reversing in place, named "X (ters)", then "X (ters 2)", "X
    /// (ters 3)" and so on until the name is free. The with expression copies the route's other
    /// properties, such as its owner. Each point is copied with `p with { }`, so later edits to the
    /// copy's points leave the original's points unchanged.
    /// </summary>
    [RelayCommand]
    private void ReverseTrainingRoute()
    {
        var route = SelectedTrainingRoute;
        if (route?.Points is not { Count: > 0 })
        {
            TrainingMessage = "Ters çevrilecek rota (nokta) yok.";
            return;
        }

        var training = Settings.Training;
        string name = route.Name + " (ters)";
        int n = 2;
        while (training.RouteNamed(name) is not null)
        {
            name = $"{route.Name} (ters {n})";
            n++;
        }

        training.Routes.Add(route with
        {
            Name = name,
            Points = route.Points.AsEnumerable().Reverse().Select(p => p with { }).ToList(),
            RecordedUtc = DateTime.UtcNow,
        });
        RefreshTraining();
        SelectedTrainingRouteName = name;
        TrainingMessage = $"'{name}' oluşturuldu ({route.Points.Count} nokta, ters sırada).";
    }

    /// <summary>
    /// Refuses while the character is moving, because its position is then only an estimate. Only
    /// the last Walk point is compared, so wait points are ignored. A point in a different region
    /// space is rejected, since routes have no teleport step. The new point is always appended at
    /// the end, whatever row is selected.
    /// </summary>
    [RelayCommand]
    private void AddLiveRoutePoint()
    {
        var route = SelectedTrainingRoute;
        if (route is null)
        {
            TrainingMessage = "Önce bir rota seçin ya da oluşturun.";
            return;
        }
        var character = World?.Character;
        if (character is null)
        {
            TrainingMessage = "Canlı konum yok: oturum dünyada değil.";
            return;
        }
        if (character.Moving)
        {
            TrainingMessage = "Karakter yürüyor: konum tahmindir. Durunca yeniden 'Konum ekle' (ya da yürürken Kayıt kullanın).";
            return;
        }

        var last = route.Points.LastOrDefault(p => p.Kind == RoutePointKind.Walk);
        if (last?.Region is { } lastRegion && !TrainingGeometry.SameSpace(lastRegion, character.Region))
        {
            TrainingMessage = "Karakter önceki noktayla aynı bölge düzleminde değil (ışınlanma/zindan geçişi): rotada ışınlanma adımı yok; yeni rota oluşturun.";
            return;
        }

        route.Points.Add(new RoutePoint
        {
            Kind = RoutePointKind.Walk,
            X = character.X,
            Y = character.Y,
            Z = character.Z,
            Region = character.Region,
            Source = PointSource.Manual,
        });
        route.RecordedUtc = DateTime.UtcNow;
        StampRoute(route);
        RebuildRoutePoints();
        // Invariant formatting keeps a dot as the decimal separator whatever the UI culture.
        TrainingMessage = FormattableString.Invariant($"Rota '{route.Name}': {route.Points.Count}. nokta canlı konumdan (X:{character.X:0.0} Y:{character.Y:0.0}).");
        TrainingChanged(false);
    }

    /// <summary>
    /// Pressing the command again while recording stops it. Starting requires a selected route and
    /// a live character, and the current world is passed to ObserveTrainingWorld at once.
    /// </summary>
    [RelayCommand]
    private void ToggleRouteRecording()
    {
        if (RouteRecording)
        {
            StopRecording("kullanıcı durdurdu");
            return;
        }
        var route = SelectedTrainingRoute;
        if (route is null)
        {
            TrainingMessage = "Önce bir rota seçin ya da oluşturun.";
            return;
        }
        if (World?.Character is null)
        {
            TrainingMessage = "Kayıt için karakter oyunda olmalı (canlı konum).";
            return;
        }

        RouteRecording = true;
        TrainingMessage = $"Kayıt: '{route.Name}' — karakter yürüdükçe sunucunun kabul ettiği varış noktaları ≥{RecordGap:0} birim arayla eklenir (harita tıklaması, Alana yürü ya da oyun içi hareket). Durdurmak için yeniden basın.";
        if (World is { } world)
            ObserveTrainingWorld(world);
    }

    /// <summary>
    /// Only clears the flag and reports why; points already recorded stay in the route.
    /// </summary>
    private void StopRecording(string why)
    {
        RouteRecording = false;
        TrainingMessage = "Kayıt durdu: " + why + ". Kaydetmeyi unutmayın.";
    }

    /// <summary>
    /// RouteWaitMs is clamped to 0–600000 ms. The wait point goes right after the selected row, or
    /// at the end when nothing is selected. With row index 2 selected it is inserted at index 3,
    /// reported as position 4, and becomes the new selection.
    /// </summary>
    [RelayCommand]
    private void AddRouteWait()
    {
        var route = SelectedTrainingRoute;
        if (route is null)
        {
            TrainingMessage = "Önce bir rota seçin.";
            return;
        }

        int waitMs = Math.Clamp(RouteWaitMs, 0, 600000);
        int index = SelectedRoutePointRow is { } row ? row.Index + 1 : route.Points.Count;
        route.Points.Insert(index, new RoutePoint { Kind = RoutePointKind.Wait, WaitMs = waitMs, Source = PointSource.Manual });
        RebuildRoutePoints();
        SelectedRoutePointRow = RoutePointRows.ElementAtOrDefault(index);
        TrainingMessage = $"{index + 1}. sıraya {waitMs / 1000d:0.#} sn bekleme eklendi.";
        TrainingChanged(false);
    }

    [RelayCommand]
    private void MoveRoutePointUp() => MoveRoutePoint(-1);

    [RelayCommand]
    private void MoveRoutePointDown() => MoveRoutePoint(1);

    /// <summary>
    /// delta is -1 for up and +1 for down. Removing and then inserting at the target swaps the
    /// point with its neighbour, and the selection follows the moved point.
    /// </summary>
    private void MoveRoutePoint(int delta)
    {
        var route = SelectedTrainingRoute;
        var row = SelectedRoutePointRow;
        if (route is null || row is null)
        {
            TrainingMessage = "Önce bir rota noktası seçin.";
            return;
        }

        int target = row.Index + delta;
        // A move past either end does nothing and shows no message; for example, moving row 4 of 5
        // points down gives target 5.
        if (target < 0 || target >= route.Points.Count)
            return;

        var point = route.Points[row.Index];
        route.Points.RemoveAt(row.Index);
        route.Points.Insert(target, point);
        RebuildRoutePoints();
        SelectedRoutePointRow = RoutePointRows[target];
        TrainingChanged(false);
    }

    /// <summary>
    /// After removal the selection moves to the point now at the same index, or to the new last
    /// one. When the list becomes empty, index -1 gives ElementAtOrDefault a null.
    /// </summary>
    [RelayCommand]
    private void DeleteRoutePoint()
    {
        var route = SelectedTrainingRoute;
        var row = SelectedRoutePointRow;
        if (route is null || row is null)
        {
            TrainingMessage = "Önce bir rota noktası seçin.";
            return;
        }

        route.Points.RemoveAt(row.Index);
        RebuildRoutePoints();
        SelectedRoutePointRow = RoutePointRows.ElementAtOrDefault(Math.Min(row.Index, RoutePointRows.Count - 1));
        TrainingMessage = $"{row.Index + 1}. nokta silindi.";
        TrainingChanged(false);
    }

    /// <summary>
    /// Only Walk points accept a wait; the clamped value is written onto the selected row's point,
    /// and 0 removes the wait.
    /// </summary>
    [RelayCommand]
    private void SetRoutePointWait()
    {
        if (SelectedRoutePointRow is not { Point.Kind: RoutePointKind.Walk } row)
        {
            TrainingMessage = "Önce bir yürüme noktası seçin.";
            return;
        }

        row.Point.WaitMs = Math.Clamp(RouteWaitMs, 0, 600000);
        RebuildRoutePoints();
        TrainingMessage = row.Point.WaitMs == 0
            ? $"{row.Index + 1}. noktada bekleme kaldırıldı."
            : $"{row.Index + 1}. noktaya varınca {row.Point.WaitMs / 1000d:0.#} sn beklenir.";
        TrainingChanged(false);
    }

    /// <summary>
    /// Does nothing, with no message, when no route is selected. Clearing keeps the route itself
    /// and any area assignments.
    /// </summary>
    [RelayCommand]
    private void ClearTrainingRoute()
    {
        var route = SelectedTrainingRoute;
        if (route is null)
            return;

        route.Points.Clear();
        RebuildRoutePoints();
        TrainingMessage = "'" + route.Name + "' noktaları temizlendi.";
        TrainingChanged(false);
    }

    /// <summary>
    /// Stores only the route name, so the link holds only while the names match. Any earlier route
    /// on the area is replaced, and several areas may share one route.
    /// </summary>
    [RelayCommand]
    private void AssignRouteToArea()
    {
        var area = SelectedTrainingArea;
        var route = SelectedTrainingRoute;
        if (area is null || route is null)
        {
            TrainingMessage = "Önce bir alan ve bir rota seçin.";
            return;
        }

        area.Route = route.Name;
        TrainingMessage = $"'{route.Name}' rotası '{area.Name}' alanına atandı (şehirden bu alana yürüyüş). Denetle ile kontrol edin.";
        RefreshTraining();
    }

    [RelayCommand]
    private void CheckTrainingRoute()
    {
        var route = SelectedTrainingRoute;
        if (route is null)
        {
            RouteCheckText = "Önce bir rota seçin.";
            return;
        }
        RouteCheckText = CheckRoute(route).Summary();
    }

    /// <summary>
    /// Without a live character the context has empty names and a null position; the area comes
    /// from AreaOfRoute, including its fallback to the selected area.
    /// </summary>
    internal RouteCheckResult CheckRoute(TrainingRoute route)
    {
        var character = World?.Character;
        var area = AreaOfRoute(route);
        var context = new RouteCheckContext
        {
            Character = character?.Name ?? string.Empty,
            Server = character?.Server ?? string.Empty,
            X = character?.X,
            Y = character?.Y,
            Region = character?.Region,
        };
        return TrainingRouteCheck.Check(route, area, context);
    }

    /// <summary>
    /// Finds the resumable entry for the selected route name in the live world's training state.
    /// NextIndex is zero-based, so NextIndex 2 with Count 10 shows as "3/10"; the time is shown in
    /// local time.
    /// </summary>
    public string TrainingResumeText
    {
        get
        {
            var resume = World?.Training?.Resumable.FirstOrDefault(r =>
                SelectedTrainingRouteName is { } name && string.Equals(r.Route, name, StringComparison.OrdinalIgnoreCase));
            if (resume is null)
                return string.Empty;
            return $"Kaldığı yer: {resume.NextIndex + 1}/{resume.Count}. nokta ({resume.Reason}, {resume.Utc.ToLocalTime():HH:mm:ss})";
        }
    }

    /// <summary>
    /// Uses the selected area index, or the active index when nothing is selected, and checks the
    /// range and the center before sending. Failures return a completed task so the command ends at
    /// once.
    /// </summary>
    [RelayCommand]
    private Task WalkToTrainingArea()
    {
        int index = _selectedAreaIndex >= 0 ? _selectedAreaIndex : Settings.Training.ActiveIndex;
        if (index < 0 || index >= Settings.Training.Areas.Count || !Settings.Training.Areas[index].HasCenter)
        {
            TrainingMessage = "Yürünecek alanın merkezi yok (Pozisyonu Al ya da harita › Merkez seç).";
            return Task.CompletedTask;
        }
        return SendTrainingWalkAsync(new WalkRequest { Kind = WalkKind.Area, AreaIndex = index, Origin = "Manager › Kasılma › Alana yürü" });
    }

    [RelayCommand]
    private Task WalkTrainingRoute()
    {
        var route = SelectedTrainingRoute;
        if (route is null)
            return NoRouteSelected();
        return SendTrainingWalkAsync(new WalkRequest { Kind = WalkKind.Route, Route = route.Name, AreaIndex = AreaIndexOfRoute(route), Origin = "Manager › Kasılma › Rotayı yürü" });
    }

    /// <summary>
    /// Same request as walking the route, but with Resume set.
    /// </summary>
    [RelayCommand]
    private Task ResumeTrainingRoute()
    {
        var route = SelectedTrainingRoute;
        if (route is null)
            return NoRouteSelected();
        return SendTrainingWalkAsync(new WalkRequest { Kind = WalkKind.Route, Route = route.Name, AreaIndex = AreaIndexOfRoute(route), Resume = true, Origin = "Manager › Kasılma › Devam et" });
    }

    [RelayCommand]
    private Task StopTrainingWalk() =>
        SendTrainingWalkAsync(new WalkRequest { Kind = WalkKind.Stop, Origin = "Manager › Kasılma › Durdur" });

    private Task NoRouteSelected()
    {
        TrainingMessage = "Önce bir rota seçin.";
        return Task.CompletedTask;
    }

    /// <summary>
    /// Has three gates: a bound walk action, a verified in-game session, and a JSON round trip of
    /// the settings. The request is attached only to the copy, so the user's Settings never keeps a
    /// pending walk. Accepted means the command was delivered, not that the walk succeeded.
    /// </summary>
    internal async Task<bool> SendTrainingWalkAsync(WalkRequest request)
    {
        if (TrainingWalkAction is not { } action)
        {
            TrainingMessage = request.Describe() + ": elle yürüyüş komutu bu sürümde Worker'a bağlı değil (ana ajan yaması bekleniyor).";
            return false;
        }
        if (!IsInGame)
        {
            TrainingMessage = request.Describe() + ": oturum doğrulanmış 'Oyunda' değil.";
            return false;
        }
        if (!BotSettings.TryFromJson(Settings.ToJson(), out var copy, out var error))
        {
            TrainingMessage = request.Describe() + ": ayarlar kopyalanamadı (" + error + ").";
            return false;
        }

        copy.Training.Walk = request;
        var result = await _main.Hub.SendBotAsync(Row.Profile, action, copy, null);
        TrainingMessage = result.Accepted
            ? request.Describe() + ": komut iletildi (başarı değil); sonuç Kasılma durum satırında ve günlükte."
            : request.Describe() + ": iletilmedi — " + result.Message;
        return result.Accepted;
    }

    /// <summary>
    /// The distance uses X and Y only. Targets up to 150 units away go through a single
    /// MoveToAsync, and farther ones go to LongMapWalkAsync. From (0,0) to (90,120) the distance is
    /// exactly 150, so the short path is taken.
    /// </summary>
    public async Task TrainingMapWalkAsync(double x, double y, string origin)
    {
        var character = World?.Character;
        if (character is null)
        {
            GameActionMessage = TrainingMessage = "Yürüme gönderilmedi: canlı konum yok.";
            return;
        }

        double distance = Math.Sqrt(Math.Pow(x - character.X, 2) + Math.Pow(y - character.Y, 2));
        if (distance <= 150d)
        {
            await MoveToAsync(x, y, origin);
            TrainingMessage = GameActionMessage;
            return;
        }
        await LongMapWalkAsync(x, y, distance, origin);
    }

    /// <summary>
    /// Needs TrainingWalkAvailable. Region is sent only inside a dungeon, otherwise null.
    /// PendingTarget is set before sending, and the coordinates are narrowed to float for the
    /// request.
    /// </summary>
    public async Task LongMapWalkAsync(double x, double y, double distance, string origin)
    {
        if (!TrainingWalkAvailable)
        {
            GameActionMessage = TrainingMessage = $"Hedef {distance:0} birim uzakta; tek yürüme isteği en çok {150d:0} birim ve uzun yürüyüş komutu bu sürümde yok. Daha yakın bir noktaya tıklayın.";
            return;
        }

        var character = World?.Character;
        int? region = character is { InDungeon: true } ? character.Region : null;
        PendingTarget = new Point(x, y);
        await SendTrainingWalkAsync(new WalkRequest { Kind = WalkKind.Point, X = (float)x, Y = (float)y, Region = region, Origin = origin });
        GameActionMessage = $"Uzun hedef ({distance:0} birim): {TrainingMessage}";
    }

    /// <summary>
    /// On failure the previous share text is kept, since BuildTrainingShare returns null.
    /// </summary>
    [RelayCommand]
    private void CopyTrainingShare()
    {
        TrainingShareText = BuildTrainingShare() ?? TrainingShareText;
    }

    /// <summary>
    /// Bundles the selected area with its assigned route, which is null when the name matches
    /// nothing, and serializes them with the settings' own JSON options.
    /// </summary>
    internal string? BuildTrainingShare()
    {
        var area = SelectedTrainingArea;
        if (area is null)
        {
            TrainingMessage = "Önce paylaşılacak alanı seçin.";
            return null;
        }

        var share = new TrainingShare { Area = area, Route = Settings.Training.RouteNamed(area.Route) };
        TrainingMessage = $"'{area.Name}'{(share.Route is null ? string.Empty : " + '" + share.Route.Name + "' rotası")} paylaşım metnine yazıldı (diğer karakterin Kasılma sekmesinde Yapıştır; uygulamadan önce denetlenir).";
        return JsonSerializer.Serialize(share, BotSettings.Json);
    }

    /// <summary>
    /// Hands the current share text to the import routine unchanged.
    /// </summary>
    [RelayCommand]
    private void ImportTrainingShare()
    {
        ImportTrainingShareText(TrainingShareText);
    }
}
