/*
 * Brings a shared training area, optionally with its route, into the current profile and edits the
 * ordered list of area-switch conditions. ImportTrainingShareText parses JSON, checks the format
 * and requires a live character. It then collects every validation problem, and only when none
 * remain does it add the route and area under names that do not collide with existing ones. The
 * condition commands change Settings.Training.AreaConditions directly and then call
 * RefreshTraining, so any selection is set afterwards from the resulting rows. Nothing here saves
 * settings, and each success message asks the user to save.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.Input;
using TallaRa.Services;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;
using Alrorex.GameData;

namespace TallaRa.ViewModels;

// Bot sekmesi - canlı kasılma testi, alan ve rota arayüzü.

public sealed partial class BotWindowViewModel
{
    // Paylaşılan alan metnini (isteğe bağlı rotasıyla) oyundaki karakter için denetleyip
    // bu profile ekler; etkinleştirme ve kaydetme kullanıcıya kalır.
    internal bool ImportTrainingShareText(string text)
    {
        TrainingShare? share;
        try
        {
            // Surrounding whitespace is trimmed before parsing; only a JsonException is turned
            // into a message, and other exceptions propagate.
            share = JsonSerializer.Deserialize<TrainingShare>(text.Trim(), BotSettings.Json);
        }
        catch (JsonException ex)
        {
            TrainingMessage = $"Yapıştırılmadı: metin okunamadı ({ex.Message}).";
            return false;
        }
        // A literal JSON null gives a null share, which also fails this format check.
        if (share?.Format != "alrorex-kasilma/1" || share.Area is null)
        {
            TrainingMessage = "Yapıştırılmadı: 'alrorex-kasilma/1' biçiminde alan metni değil.";
            return false;
        }
        var area = share.Area;
        // Alan, oyundaki karakter için denetlenir ve ona bağlanır.
        (var character, var server) = LiveIdentity();
        // Import is refused without a live character because the area is validated against that
        // character and bound to it.
        if (character is null)
        {
            TrainingMessage = "Yapıştırılmadı: karakter oyunda olmalı (alan bu karakter için denetlenip uyarlanır).";
            return false;
        }
        // Geçerlilik denetimi: geçersiz alan içeri alınmaz.
        var current = Settings.Training;
        // Problems are gathered instead of returning at the first one, so a single message lists
        // every reason.
        List<string> problems = [];
        if (string.IsNullOrWhiteSpace(area.Name)) problems.Add("alan adı boş");
        // For example, a radius of 4 or 501 fails, while a pickup radius may be anywhere from 0 to
        // 500.
        if (area.Radius < 5 || area.Radius > 500
            || area.PickupRadius < 0 || area.PickupRadius > 500) problems.Add("menzil aralık dışı");
        if (area.Shape == AreaShape.Polygon)
        {
            var problem = TrainingGeometry.PolygonProblem(area);
            if (problem is not null) problems.Add(problem);
        }
        if (!area.HasCenter) problems.Add("alanın merkezi yok");
        // Rota varsa bu alan ve karakter bağlamında denetlenir.
        RouteCheckResult? routeCheck = null;
        if (share.Route is { } shared)
        {
            // The start-distance check needs the character's position; without World.Character the
            // route is still validated but its distance is not checked.
            var probe = World?.Character;
            routeCheck = TrainingRouteCheck.Check(shared, area,
                new RouteCheckContext { Character = character, Server = server ?? string.Empty });
            // Route errors are prefixed and merged with the area problems; route warnings do not
            // block the import and are reported on success.
            problems.AddRange(routeCheck.Errors.Select(e => $"rota: {e}"));
            // Karakter rotanın en yakın noktasından 150 birimden uzaksa rota buradan yürünemez.
            if (probe is not null)
            {
                var gap = TrainingRouteCheck.Nearest(shared, probe.X, probe.Y, (int)probe.Region, 0).Distance;
                if (gap > TrainingRouteCheck.MaxStartDistance) problems.Add($"rota: karakter rotanın en yakın noktasına {gap:0} birim uzakta (en çok 150); rota bu karakterin bulunduğu yerden yürünemez");
            }
        }
        if (problems.Count > 0)
        {
            TrainingMessage = "Yapıştırılmadı (geçerlilik denetimi): " + string.Join(" ", problems);
            return false;
        }
        // Yeni, bu profile özel isim: çakışan ad sessizce bir alanın üzerine yazmasın
        string name = area.Name.Trim();
        // For example, with "Farm" and "Farm (2)" already present, the loop tries "Farm (2)" and
        // then "Farm (3)", and keeps the latter.
        for (int suffix = 2; current.IndexOfArea(name) >= 0; suffix++) name = $"{area.Name.Trim()} ({suffix})";
        // Rota da çakışmayan bir adla eklenir ve alana atanır
        string routeName = string.Empty;
        if (share.Route is { } route)
        {
            // The route name is made unique the same way, and the final name is stored on the area
            // so the two stay linked.
            routeName = route.Name.Trim();
            for (int suffix = 2; current.RouteNamed(routeName) is not null; suffix++) routeName = $"{route.Name.Trim()} ({suffix})";
            // Paylaşılan rotanın düğüm noktaları elle girilmiş sayılır
            current.Routes.Add(route with
            {
                Name = routeName, Owner = character, OwnerServer = server ?? string.Empty,
                Points = route.Points.Select(p => p with { Source = p.Kind == RoutePointKind.Node ? PointSource.Manual : p.Source }).ToList()
            });
        }
        // The area is rebound to the live character and server, its centre is marked manual, and
        // each polygon point is copied with a with expression.
        current.Areas.Add(area with
        {
            Name = name, Owner = character, OwnerServer = server ?? string.Empty, Route = routeName,
            CenterSource = PointSource.Manual,
            Polygon = area.Polygon.Select(p => (p with { })).ToList()
        });
        // The newly appended area becomes the selected one.
        _selectedAreaIndex = current.Areas.Count - 1;
        TrainingMessage = $"'{name}'{(routeName.Length > 0 ? $" ve '{routeName}' rotası" : string.Empty)} eklendi ({character} için denetlendi){(routeCheck?.Warnings is { Count: > 0 } warns ? "; uyarılar: " + string.Join(" ", warns) : ".")} Etkin yapıp kaydedin.";
        RefreshTraining();
        return true;
    }

    // Alan değiştirme koşulları: yukarıdan aşağı denetlenir, ilk tutan koşul etkin alanı değiştirir.
    public ObservableCollection<TrainingConditionRow> TrainingConditionRows { get; } = [];

    public IReadOnlyList<string> TrainingConditionKinds { get; }

    [RelayCommand] private void AddTrainingCondition()
    {
        var training = Settings.Training;
        // The chosen kind index is clamped to 0–2, so an out-of-range index falls back to the
        // nearest kind.
        var kind = (TrainingConditionKind)Math.Clamp(ConditionKindIndex, 0, 2);
        // Seviye 1–140, süreler 1–1440 dakika
        var (min, max) = kind == TrainingConditionKind.Level ? (1, 140) : (1, 1440);
        if (ConditionValue < min || ConditionValue > max)
        {
            TrainingMessage = $"Değer {min}–{max} olmalı.";
            return;
        }
        // The target area must exist in the training settings.
        if (training.IndexOfArea(ConditionToArea) < 0)
        {
            TrainingMessage = "Geçilecek alanı seçin.";
            return;
        }
        // An empty source means the condition applies in any area, and the any-area choice maps to
        // empty.
        string from = ConditionFromArea is null || ConditionFromArea == AnyArea ? string.Empty : ConditionFromArea;
        // A source equal to the target is refused, compared case-insensitively.
        if (from.Length > 0 && string.Equals(from, ConditionToArea, StringComparison.OrdinalIgnoreCase))
        {
            TrainingMessage = "Kaynak ve hedef alan aynı olamaz.";
            return;
        }
        if (training.AreaConditions.Count >= TrainingSettings.MaxConditions)
        {
            TrainingMessage = "En çok 30 koşul olabilir.";
            return;
        }
        var condition = new TrainingCondition { Kind = kind, Value = ConditionValue, FromArea = from, ToArea = ConditionToArea };
        training.AreaConditions.Add(condition);
        TrainingMessage = $"Koşul eklendi: {condition.Text} → '{condition.ToArea}'. Kaydetmeyi unutmayın.";
        RefreshTraining();
        // The new condition was appended, so the last row after the refresh is selected.
        SelectedTrainingCondition = TrainingConditionRows.LastOrDefault();
    }

    [RelayCommand] private void RemoveTrainingCondition()
    {
        var row = SelectedTrainingCondition;
        if (row is null)
        {
            TrainingMessage = "Önce bir koşul seçin.";
            return;
        }
        // Removes the condition object held by the selected row; the selection is not reset here.
        Settings.Training.AreaConditions.Remove(row.Condition);
        RefreshTraining();
        TrainingMessage = "Koşul silindi: " + row.Text + ".";
    }

    [RelayCommand] private void MoveTrainingConditionUp() => MoveTrainingCondition(-1);

    [RelayCommand] private void MoveTrainingConditionDown() => MoveTrainingCondition(1);

    /// <summary>
    /// Moves the selected condition one place; order matters because the first matching condition
    /// wins.
    /// </summary>
    private void MoveTrainingCondition(int delta)
    {
        var conditions = Settings.Training.AreaConditions;
        var row = SelectedTrainingCondition;
        if (row is null) return;
        int index = conditions.IndexOf(row.Condition);
        int target = index + delta;
        // Does nothing when the row's condition is no longer in the list or when the move would
        // pass either end.
        if (index < 0 || target < 0 || target >= conditions.Count) return;
        conditions.RemoveAt(index);
        conditions.Insert(target, row.Condition);
        RefreshTraining();
        // The selection is taken by index from the rows after RefreshTraining, so it follows the
        // moved condition.
        SelectedTrainingCondition = TrainingConditionRows.ElementAtOrDefault(target);
        TrainingMessage = "Koşullar sırayla denetlenir; ilk tutan koşul alanı değiştirir.";
    }

    [RelayCommand] private void ClearTrainingConditions()
    {
        Settings.Training.AreaConditions.Clear();
        RefreshTraining();
        TrainingMessage = "Koşullar temizlendi.";
    }

    public static string TrainingConditionsNote =>
        "Koşullar yukarıdan aşağı denetlenir; ilk tutan koşul motorun etkin alanını değiştirir (en çok 10 sn'de bir; seviye koşulu motor başına bir kez). 'Bu alanda' ve 'Saldırı yok' süreleri alan etkinleşince sıfırlanır. Yeni alan rotasız yürüyüş sınırının ötesindeyse alanın rotası (geçerliyse) yürünür; değilse bot gerekçeyle durur. Canlı testte alan değiştirilmez. Kayıtlı ayar değişmez: bot yeniden başlarsa seviye koşulları yeniden değerlendirilir. phBot'un 'Script Finished' koşulu yok (rota bitince alan zaten etkindir).";

    public int TrainingOutsideActionIndex
    {
        // The index is the OutsideAction enum value, and the setter clamps it to 0–1.
        get => (int)Settings.Training.OutsideAction;
        set
        {
            Settings.Training.OutsideAction = (OutsideAction)Math.Clamp(value, 0, 1);
            OnPropertyChanged();
        }
    }

    public IReadOnlyList<string> TrainingOutsideActions { get; }

    /// <summary>
    /// Help text bound by the view; changing it alters only what the user reads.
    /// </summary>
    public static string TrainingOptionsNote =>
        "Alan dışı: karakter alanın dışındayken (yapılacak iş yokken) alana gezginle yürünür. Rotasız yürüyüş sınırının ötesine (varsayılan 600 birim) ya da başka bölge düzlemine (dünya ↔ zindan) yürünmez; bot gerekçeyle durur. Uzaklık/süre sınırı aşılınca seçilen iş yapılır; canlı testte test kesmeye geçer (korumalı dönüş). Şehirden rota: dönüş kuralıyla şehre dönülüp şehir işi bitince (Reverse Return kapalıysa ya da başarısızsa) etkin alanın rotası denetlenir ve yürünür; yolda karaktere saldırana karşılık verilir, koruma sürer. Alanda dolaş: saldırılacak canavar yokken alan içinde bir adım uzaklıkta rastgele noktaya yürünür (Uzaklaş canavarlarından uzak).";

    public static string TrainingReverseNote =>
        "Reverse Return: bot şehirde başlatılınca (önce şehir turu, açıksa) ya da dönüş kuralıyla şehre dönülüp şehir işi bitince çantadaki Reverse Return Scroll son dönüş noktasına kullanılır (0x704C, hedef 2) ve bot sürer. Şehir işinden sonra dönüş koşulu hâlâ geçerliyse kasılmaya dönülmez, bot durur (tekrarlı dönüş döngüsü olmaz). Reverse kapalıysa ya da başarısızsa ve 'rotasıyla yürü' açıksa alanın rotası yürünür; ikisi de yoksa bot şehirde gerekçeyle durur.";
}
