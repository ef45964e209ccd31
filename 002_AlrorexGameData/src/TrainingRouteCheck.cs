/*
 * Validates a recorded training route before the character starts walking, and gathers blocking
 * errors and advisory warnings into a RouteCheckResult. Check uses only the route's walk points.
 * It tags each point with a zone through ZoneOf. It then tests the gaps between consecutive walk
 * points, the point sources, the total wait, the route owner, where the route ends against the
 * area, and where the character starts. The start test uses Nearest and needs a live character
 * position. Without one, it leaves a warning instead of an error.
 */
using Alrorex.Shared.Bot;

namespace Alrorex.GameData;

public sealed record RouteCheckResult(
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<RouteZone?> Zones,
    int StartIndex,
    double StartDistance)
{
    /// <summary>
    /// Only errors make a result invalid, so a route with warnings still counts as valid.
    /// </summary>
    public bool Ok => Errors.Count == 0;

    public string Summary()
    {
        if (!Ok) return "Geçersiz: " + string.Join(" ", Errors)
            + (Warnings.Count == 0 ? string.Empty : " Uyarı: " + string.Join(" ", Warnings));
        // StartIndex is shown 1-based. It stays -1 when there was no live position or no walk
        // point in the same space, and then the start part is left out.
        return "Geçerli" + (StartIndex >= 0 ? $"; başlangıç {StartIndex + 1}. nokta ({StartDistance:0} birim)" : string.Empty)
            + (Warnings.Count == 0 ? "." : $"; {Warnings.Count} uyarı: {string.Join(" ", Warnings)}");
    }
}

/// <summary>Rotayı hareket etmeden önce denetler.</summary>
public static class TrainingRouteCheck
{
    public const double MaxGap = 300;

    /// <summary>Bunun üstündeki aralık hata; <see cref="MaxGap"/> ile bunun arasındaki aralık uyarı sayılır.</summary>
    public const double HardGap = 1500;

    /// <summary>
    /// Limit on how far the character may be from the nearest walk point when the route starts.
    /// </summary>
    public const double MaxStartDistance = 150;
    /// <summary>
    /// Limit on how far outside the area the last walk point may end before this becomes an error
    /// rather than a warning.
    /// </summary>
    public const double MaxEndGap = 150;

    /// <summary>
    /// Zone precedence is area, then dungeon, then a built-in town script within TownRadius, and
    /// otherwise field. A point without a recorded region falls back to the world region computed
    /// from its coordinates.
    /// </summary>
    public static RouteZone ZoneOf(RoutePoint p, TrainingArea? area)
    {
        int region = p.Region ?? TrainingGeometry.WorldRegionOf(p.X, p.Y);
        if (area is not null && TrainingGeometry.Contains(area, p.X, p.Y, region))
            return RouteZone.Area;

        if (TrainingGeometry.IsDungeonRegion(region)) return RouteZone.Dungeon;

        var scripted = TownScripts.Locate(TownScripts.BuiltIn, p.X, p.Y, TownScripts.TownRadius, (ushort)region);
        return scripted is not null ? RouteZone.Town : RouteZone.Field;
    }

    /// <summary>
    /// Considers only walk points with a recorded region in the same space, and clamps a negative
    /// fromIndex to 0. It returns (-1, +∞) when no point qualifies. For example, with eligible
    /// points at distances 90 and 40, it returns the second point's index and 40.
    /// </summary>
    public static (int Index, double Distance) Nearest(TrainingRoute route, float x, float y, int region, int fromIndex = 0)
    {
        var best = (Index: -1, Distance: double.PositiveInfinity);
        for (var i = Math.Max(0, fromIndex); i < route.Points.Count; i++)
        {
            var p = route.Points[i];
            if (p.Kind != RoutePointKind.Walk || p.Region is not { } pointRegion
                || !TrainingGeometry.SameSpace(pointRegion, region)) continue;
            var distance = TrainingGeometry.Distance(x, y, p.X, p.Y);
            if (distance < best.Distance) best = (i, distance);
        }
        return best;
    }

    public static RouteCheckResult Check(TrainingRoute route, TrainingArea? area, RouteCheckContext? who)
    {
        var errors = new List<string>();
        var warnings = new List<string>();
        var zones = new List<RouteZone?>();
        // Each walk point keeps its index in route.Points, so messages give 1-based positions in
        // the full route.
        var walks = route.Points.Select((p, i) => (p, i)).Where(t => t.p.Kind == RoutePointKind.Walk).ToList();

        if (walks.Count == 0)
            errors.Add("rotada yürüme noktası yok.");

        foreach (var (p, i) in walks.Where(t => !t.p.Region.HasValue || !float.IsFinite(t.p.X) || !float.IsFinite(t.p.Y)))
            errors.Add($"{i + 1}. noktanın bölgesi ya da koordinatı geçersiz.");

        // Zones runs parallel to route.Points, with null for non-walk points and for points
        // without a region.
        foreach (var p in route.Points)
            zones.Add(p.Kind == RoutePointKind.Walk && p.Region is not null ? ZoneOf(p, area) : null);

        var gaps = 0;
        for (var k = 1; k < walks.Count; k++)
        {
            var (a, ai) = walks[k - 1];
            var (b, bi) = walks[k];
            // Points without a region were already reported as errors above, so they are skipped
            // here.
            if (a.Region is not { } ra || b.Region is not { } rb) continue;

            if (!TrainingGeometry.SameSpace(ra, rb))
            {
                errors.Add($"{ai + 1}→{bi + 1}. nokta arası {(TrainingGeometry.IsDungeonRegion(ra) || TrainingGeometry.IsDungeonRegion(rb) ? "dünya ↔ zindan" : "bölge")} geçişi: yürüyerek yapılamaz (rotada ışınlanma adımı yok).");
                continue;
            }

            var distance = TrainingGeometry.Distance(a.X, a.Y, b.X, b.Y);
            // A gap of 800 counts only toward the warning total. A gap of 1600 is an error, and a
            // gap of 250 passes silently.
            if (distance > HardGap)
                errors.Add($"{ai + 1}→{bi + 1}. nokta arası {distance:0} birim (en çok {HardGap:0}): kayıt eksik.");
            else if (distance > MaxGap)
                gaps++;
        }
        if (gaps > 0)
            warnings.Add($"{gaps} ara {MaxGap:0} birimden uzun: engel varsa gezgin dolanmaya çalışır, takılabilir.");

        var picked = route.Points.Count(p => p.Kind == RoutePointKind.Walk && p.Source == PointSource.MapClick);
        if (picked > 0)
            warnings.Add($"{picked} nokta haritadan seçildi (sunucu konumuyla kaydedilmedi).");

        var guessed = route.Points.Count(p => p.Kind == RoutePointKind.Walk && p.Source == PointSource.Manual);
        if (guessed > 0)
            warnings.Add($"{guessed} nokta paylaşım metninden geldi.");

        // Negative waits count as zero. The sum is taken in long so that many large waits cannot
        // overflow. The threshold is ten minutes, that is 600000 ms.
        var wait = route.Points.Sum(p => (long)Math.Max(0, p.WaitMs));
        if (wait > 10 * 60 * 1000)
            warnings.Add($"toplam bekleme {wait / 60000} dk.");

        // The owner check runs only when both names are non-empty after trimming, and compares
        // them ignoring case.
        if (who is { Character: { Length: > 0 } name }
            && route.Owner.Trim().Length > 0
            && !string.Equals(route.Owner.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase))
            warnings.Add($"rota {route.Owner} karakterinde kaydedildi; bu karakterde ({who.Character}) ilk kez kullanılacak.");

        if (area is not null && walks.Count > 0)
        {
            if (!area.HasCenter)
                errors.Add($"alan '{area.Name}' merkezi alınmadı.");
            else
            {
                var last = walks[^1].p;
                if (last.Region is { } lastRegion)
                {
                    var outside = TrainingGeometry.DistanceOutside(area, last.X, last.Y, lastRegion);
                    // DistanceOutside returns positive infinity when the last point lies in a
                    // different space from the area.
                    if (double.IsPositiveInfinity(outside))
                        errors.Add($"rota alan '{area.Name}' ile aynı bölgede bitmiyor (dünya/zindan farklı).");
                    else if (outside > MaxEndGap)
                        errors.Add($"rota alan '{area.Name}'a {outside:0} birim kala bitiyor (en çok {MaxEndGap:0}).");
                    else if (outside > 0)
                        warnings.Add($"rota alanın {outside:0} birim dışında bitiyor; kalan kısım alana dönüşle yürünür.");
                }
            }
        }

        // The first tagged walk point decides this warning. If no point has a zone, no warning is
        // added.
        var firstZone = zones.FirstOrDefault(z => z.HasValue);
        if (firstZone is { } zone and not RouteZone.Town)
            warnings.Add("rota bir şehirde başlamıyor (şehirden dönüşte karakter başlangıç noktasının yakınında olmalı).");

        int startIndex = -1;
        double startDistance = double.PositiveInfinity;
        // X, Y and Region must all be present, and the search starts at who.FromIndex.
        if (who is { X: { } x0, Y: { } y0, Region: { } region })
        {
            (startIndex, startDistance) = Nearest(route, x0, y0, region, who.FromIndex);
            if (startIndex < 0)
            {
                errors.Add("karakter rotanın noktalarıyla aynı bölgede değil (dünya/zindan farklı).");
            }
            else if (startDistance > MaxStartDistance)
            {
                errors.Add($"karakter rotanın en yakın noktasına {startDistance:0} birim uzakta (en çok {MaxStartDistance:0}).");
            }
        }
        else
        {
            warnings.Add("karakterin canlı konumu yok: başlangıç denetimi yürüyüş başlarken yapılacak.");
        }

        return new RouteCheckResult(errors, warnings, zones, startIndex, startDistance);
    }
}
