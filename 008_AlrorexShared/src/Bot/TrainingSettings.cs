namespace Alrorex.Shared.Bot;

using System.Text.Json.Serialization;

/// <summary>
/// Kasılma ayarları: alanlar, rotalar, alanlar arası geçiş koşulları ve seçenekler.
/// </summary>
public sealed record TrainingSettings : IJsonOnDeserialized
{
    /// <summary>Bir alanın poligonu için en çok köşe sayısı.</summary>
    public const int MaxPolygonPoints = 64;
    /// <summary>Bir rotanın en çok nokta sayısı (bkz. <c>TrainingRoute</c>).</summary>
    public const int MaxRoutePoints = 500;
    /// <summary>En çok rota sayısı (bkz. <c>TrainingSettings.Routes</c>).</summary>
    public const int MaxRoutes = 50;
    /// <summary>En çok koşul sayısı (bkz. <c>TrainingSettings.AreaConditions</c>).</summary>
    public const int MaxConditions = 30;

    /// <summary>Kasılma özelliği açık mı?</summary>
    public bool Enabled { get; set; }
    /// <summary>Tanımlı kasılma alanları.</summary>
    public List<TrainingArea> Areas { get; set; } = [];
    /// <summary>Şu an aktif kasılma alanı (<see cref="Areas"/> içinde yok / seçili değilse -1).</summary>
    public int ActiveIndex { get; set; } = -1;
    public bool UseReverseReturn { get; set; }

    // ---------------------------------------------------------------- Rota sistemi
    /// <summary>
    /// Kasılma yürüyüşü rotaları. Bir <see cref="TrainingArea"/> bunlardan birine
    /// ad eşleşmesiyle bağlanır (<c>Route</c> alanı).
    /// </summary>
    public List<TrainingRoute> Routes { get; set; } = [];

    /// <summary>Alanlar arası geçiş koşulları.</summary>
    public List<TrainingCondition> AreaConditions { get; set; } = [];
    public bool WalkBackWhenOutside { get; set; } = true;
    /// <summary>Alan dışı uzaklık sınırı (birim).</summary>
    public int OutsideMaxDistance { get; set; } = 40;
    /// <summary>Alan dışı süre sınırı (sn).</summary>
    public int OutsideMaxSeconds { get; set; } = 20;
    /// <summary>Alan dışına çıkınca yapılacak eylem.</summary>
    public OutsideAction OutsideAction { get; set; } = OutsideAction.ReverseRotaWalk;
    /// <summary>Dolaşma açık mı?</summary>
    public bool WalkAround { get; set; }
    /// <summary>Dolaşma beklemesi (sn).</summary>
    public int WalkAroundSeconds { get; set; } = 10;

    /// <summary>"Şehirden rotayla git".</summary>
    public bool RouteFromTown { get; set; } = true;
    /// <summary>"Şehirde rotayla git".</summary>
    public bool RouteOnStartInTown { get; set; } = true;
    public bool DefendWhileWalking { get; set; } = true;
    /// <summary>Rotasız yürüyüş sınırı (birim).</summary>
    public int MaxWalkDistance { get; set; } = 600;

    public WalkRequest Walk { get; set; } = WalkRequest.Off;

    /// <summary>Verilen ada sahip ilk kasılma alanının indisi (yoksa -1). Ad büyük/küçük harf duyarsız.</summary>
    public int IndexOfArea(string name)
        => string.IsNullOrWhiteSpace(name)
            ? -1
            : Areas.FindIndex(a => string.Equals(a.Name?.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Verilen ada sahip rota (ad büyük/küçük harf duyarsız; yoksa null). Hiç rota tanımlanmamışsa null.</summary>
    public TrainingRoute? RouteNamed(string name)
        => string.IsNullOrWhiteSpace(name)
            ? null
            : Routes.FirstOrDefault(r => string.Equals(r.Name?.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Serileştirmeden sonra null listeleri boş listeyle değiştirir ve listelerdeki null öğeleri atar.
    /// </summary>
    void IJsonOnDeserialized.OnDeserialized()
    {
        // Replace a null list before calling RemoveAll on it, or RemoveAll throws. A JSON null for
        // a list leaves the property null. Validate, IndexOfArea and RouteNamed read these lists
        // without null checks.
        Areas ??= [];
        Areas.RemoveAll(a => a is null);
        Routes ??= [];
        Routes.RemoveAll(r => r is null);
        AreaConditions ??= [];
        AreaConditions.RemoveAll(c => c is null);
    }

    /// <summary>
    /// Alan, rota, koşul ve seçenek kurallarını denetler; bulunan hataları <paramref name="e"/> listesine ekler.
    /// </summary>
    internal void Validate(List<string> e)
    {
        // ------------------------------------------------------------- Alanlar (ALAN)
        foreach (var a in Areas)
        {
            if (string.IsNullOrWhiteSpace(a.Name))
                e.Add("Kasılma alanı adı boş olamaz.");
            // The upper bound reuses MaxRoutePoints. Changing the route point limit also changes
            // the allowed radius range, which is now 5–500.
            if (a.Radius is < 5 or > MaxRoutePoints)
                e.Add($"Kasılma alanı '{a.Name}': menzil 5–{MaxRoutePoints} olmalı.");
            if (a.PickupRadius is < 0 or > MaxRoutePoints)
                e.Add($"Kasılma alanı '{a.Name}': toplama menzili 0–{MaxRoutePoints} olmalı.");
            if (a.Shape == AreaShape.Polygon && TrainingGeometry.PolygonProblem(a) is { } poly)
                e.Add($"Kasılma alanı '{a.Name}': {poly}");
            // A blank route means "no route" and is allowed. Otherwise the route must match a
            // registered name, ignoring case.
            if (a.Route.Trim().Length > 0 && RouteNamed(a.Route) is null)
                e.Add($"Kasılma alanı '{a.Name}': atanan rota '{a.Route}' kayıtlı değil.");
        }
        if (Enabled && (ActiveIndex < 0 || ActiveIndex >= Areas.Count))
            e.Add("Kasılma: etkin alan seçilmedi.");
        // This runs only when the index is in range, so an out-of-range index gives just the
        // message above.
        if (Enabled && ActiveIndex is >= 0 and var ai && ai < Areas.Count && !Areas[ai].Region.HasValue)
            e.Add("Kasılma: etkin alanın merkezi alınmadı (Pozisyonu Al ya da Harita › merkezi seç).");

        // ------------------------------------------------------------- Rotalar (ROTA)
        if (Routes.Count > MaxRoutes)
            e.Add($"Kasılma: en çok {MaxRoutes} rota olabilir.");
        // Names that differ only in case or surrounding spaces count as duplicates, for example
        // "Yol" and " yol ". RouteNamed returns only the first match, so a duplicate route could
        // never be reached by name.
        foreach (var duplicate in Routes.GroupBy(r => r.Name.Trim(), StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            e.Add($"Kasılma: '{duplicate.Key}' adlı birden çok rota var (rota adları benzersiz olmalı).");
        foreach (var r in Routes)
        {
            if (string.IsNullOrWhiteSpace(r.Name))
                e.Add("Kasılma: rota adı boş olamaz.");
            if (r.Points.Count > MaxRoutePoints)
                e.Add($"Rota '{r.Name}': en çok {MaxRoutePoints} nokta olabilir.");
            // This rejects NaN, infinity, and any coordinate whose absolute value exceeds 100000.
            if (r.Points.Any(p => !float.IsFinite(p.X) || !float.IsFinite(p.Y) || float.Abs(p.X) > 100000 || float.Abs(p.Y) > 100000))
                e.Add($"Rota '{r.Name}': geçersiz koordinat.");
            if (r.Points.Any(p => p.WaitMs is < 0 or > 600000))
                e.Add($"Rota '{r.Name}': bekleme 0–600000 ms olmalı.");
            if (r.Points.Any(p => p.Kind == RoutePointKind.Walk && p.Region is null))
                e.Add($"Rota '{r.Name}': bölgesi olmayan yürüme noktası var.");
        }

        // ------------------------------------------------------------- Koşullar (KOŞUL)
        if (AreaConditions.Count > MaxConditions)
            e.Add($"Kasılma › Koşullar: en çok {MaxConditions} koşul olabilir.");
        // Disabled conditions skip these checks, but the count limit above includes them.
        foreach (var k in AreaConditions.Where(c => c.Enabled))
        {
            // There is no blank exemption here. IndexOfArea returns -1 for a blank name, so a
            // condition with no target area is always reported.
            if (IndexOfArea(k.ToArea) < 0)
                e.Add($"Kasılma › Koşullar: '{k.Text}' için geçilecek alan '{k.ToArea}' yok.");
            // A blank source area is accepted, and the same-area check below is skipped for it.
            if (k.FromArea.Trim().Length > 0 && IndexOfArea(k.FromArea) < 0)
                e.Add($"Kasılma › Koşullar: '{k.Text}' için kaynak alan '{k.FromArea}' yok.");
            if (k.FromArea.Trim().Length > 0 && string.Equals(k.FromArea.Trim(), k.ToArea.Trim(), StringComparison.OrdinalIgnoreCase))
                e.Add($"Kasılma › Koşullar: '{k.Text}' aynı alana geçiş (etkisiz).");
            // EnemyNear values must be within 1–140. Every other kind allows 1–1440.
            var (minV, maxV) = k.Kind == TrainingConditionKind.EnemyNear ? (1, 140) : (1, 1440);
            if (k.Value < minV || k.Value > maxV)
                e.Add($"Kasılma › Koşullar: '{k.Text}' değeri {minV}–{maxV} olmalı.");
        }

        // ------------------------------------------------------------- Seçenekler
        if (OutsideMaxDistance is < 0 or > 5000)
            e.Add("Kasılma › Seçenekler: alan dışı uzaklık sınırı 0–5000 birim olmalı.");
        if (OutsideMaxSeconds is < 0 or > 3600)
            e.Add("Kasılma › Seçenekler: alan dışı süre sınırı 0–3600 sn olmalı.");
        if (WalkAroundSeconds is < 3 or > 600)
            e.Add("Kasılma › Seçenekler: dolaşma beklemesi 3–600 sn olmalı.");
        if (MaxWalkDistance is < 100 or > 5000)
            e.Add("Kasılma › Seçenekler: rotasız yürüyüş sınırı 100–5000 birim olmalı.");
        // A blank route makes RouteNamed return null, so an active area with no route assigned
        // triggers this message when either town option is on.
        if (RouteFromTown || RouteOnStartInTown)
            if (Enabled && ActiveIndex >= 0 && ActiveIndex < Areas.Count && RouteNamed(Areas[ActiveIndex].Route) is null)
                e.Add("Kasılma › Seçenekler: 'şehirden rotayla git' açık ama etkin alana rota atanmadı.");
    }

    /// <summary>
    /// <paramref name="character"/>/<paramref name="server"/> dışında bir sahip için kaydedilmiş alan ve rotaları listeler.
    /// </summary>
    public IReadOnlyList<string> OwnershipProblems(string character, string server)
    {
        var problems = new List<string>();
        // With no character name there is nothing to compare against, so no problems are reported.
        if (string.IsNullOrWhiteSpace(character)) return problems;

        // An empty owner is never foreign. A different name is always foreign. A server mismatch
        // counts only when both servers are non-empty: owner "abc" with no server matches
        // character "ABC" on any server.
        bool Foreign(string owner, string ownerServer) =>
            owner.Trim().Length > 0
            && (!string.Equals(owner.Trim(), character.Trim(), StringComparison.OrdinalIgnoreCase)
                || ownerServer.Trim().Length > 0 && server.Trim().Length > 0
                   && !string.Equals(ownerServer.Trim(), server.Trim(), StringComparison.OrdinalIgnoreCase));

        // The "@server" suffix appears only when the area has a stored server.
        foreach (var a in Areas.Where(a => Foreign(a.Owner, a.OwnerServer)))
            problems.Add($"Alan '{a.Name}' {a.Owner}{(a.OwnerServer.Length > 0 ? "@" + a.OwnerServer : string.Empty)} için kaydedilmiş; bu karakterle kullanılmaz (Bu karaktere uyarla).");
        foreach (var r in Routes.Where(r => Foreign(r.Owner, r.OwnerServer)))
            problems.Add($"Rota '{r.Name}' {r.Owner}{(r.OwnerServer.Length > 0 ? "@" + r.OwnerServer : string.Empty)} için kaydedilmiş; bu karakterle yürünmez (Bu karaktere uyarla).");
        return problems;
    }

    /// <summary>Boş sahip ya da null karakter herkese uyar; aksi hâlde adlar büyük/küçük harf duyarsız karşılaştırılır.</summary>
    public static bool OwnedBy(string owner, string character) =>
        string.IsNullOrWhiteSpace(owner)
        || character is null
        || string.Equals(owner.Trim(), character.Trim(), StringComparison.OrdinalIgnoreCase);
}
