using System.Text.Json.Serialization;

namespace Alrorex.Shared.Bot;

public enum AreaShape
{
    Circle,
    Polygon
}

/// <summary>Bir noktanın nereden alındığı: karakterin canlı konumu, haritada tıklama ya da elle girilen.</summary>
public enum PointSource
{
    Live,
    MapClick,
    Manual
}

public enum RoutePointKind
{
    Walk,
    Wait,
    Node,
    Action
}

/// <summary>Alan dışında kalınca: rotayı geri yürü ya da şehre dön.</summary>
public enum OutsideAction
{
    ReverseRotaWalk,
    ReturnToTown
}

/// <summary>Alanlar arası geçiş koşulunun türü.</summary>
public enum TrainingConditionKind
{
    Level,
    TimeInArea,
    EnemyNear
}

public enum WalkKind
{
    Stop,
    Area,
    Route,
    Point
}

/// <summary>
/// Kasılma alanı: merkez ve menzille bir daire ya da köşeleri verilen bir poligon. Merkez (<see cref="Region"/>,
/// <see cref="X"/>, <see cref="Y"/>) dünya koordinatıdır; zindan alanında bölgenin 0x8000 biti vardır.
/// </summary>
public sealed record TrainingArea
{
    public string Name { get; set; } = string.Empty;
    public int? Region { get; set; }
    public float? X { get; set; }
    public float? Y { get; set; }
    public float? Z { get; set; }
    public int Radius { get; set; } = 50;
    public int PickupRadius { get; set; }
    public AreaShape Shape { get; set; }
    public List<AreaPoint>? Polygon { get; set; }
    public PointSource CenterSource { get; set; }
    /// <summary>Bağlı rotanın adı; boşsa rota yok.</summary>
    public string Route { get; set; } = string.Empty;
    /// <summary>Alanı kaydeden karakter ve sunucusu; boşsa herkese uyar.</summary>
    public string Owner { get; set; } = string.Empty;
    public string OwnerServer { get; set; } = string.Empty;

    [JsonIgnore] public bool HasCenter => Region.HasValue && X.HasValue && Y.HasValue;
    [JsonIgnore] public bool IsDungeon => Region is { } r && TrainingGeometry.IsDungeonRegion(r);
    /// <summary>Poligon seçili ve geçerliyse true; aksi hâlde daire kullanılır.</summary>
    [JsonIgnore] public bool UsesPolygon => Shape == AreaShape.Polygon && TrainingGeometry.PolygonProblem(this) is null;
    [JsonIgnore]
    public string ShapeText => Shape == AreaShape.Polygon
        ? $"Poligon ({Polygon?.Count ?? 0} köşe)"
        : $"Daire ({Radius} birim)";
}

public sealed record RoutePoint
{
    public RoutePointKind Kind { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float? Z { get; set; }
    public int? Region { get; set; }
    public PointSource Source { get; set; }
    /// <summary>Bekleme noktasında süre (ms).</summary>
    public int WaitMs { get; set; }

    [JsonIgnore] public bool IsDungeon => Region is { } r && TrainingGeometry.IsDungeonRegion(r);
}

/// <summary>Kaydedilmiş yürüyüş rotası; bir alana adıyla bağlanır.</summary>
public sealed record TrainingRoute
{
    public string Name { get; set; } = string.Empty;
    public List<RoutePoint> Points { get; set; } = [];
    public string Owner { get; set; } = string.Empty;
    public string OwnerServer { get; set; } = string.Empty;
    public DateTime? RecordedUtc { get; set; }
}

/// <summary>Alanlar arası geçiş koşulu: koşul tutunca <see cref="FromArea"/>'dan (boşsa herhangi) <see cref="ToArea"/>'ya geçilir.</summary>
public sealed record TrainingCondition
{
    public bool Enabled { get; set; } = true;
    public TrainingConditionKind Kind { get; set; }
    public int Value { get; set; }
    public string FromArea { get; set; } = string.Empty;
    public string ToArea { get; set; } = string.Empty;

    [JsonIgnore]
    public string Text => (Kind switch
    {
        TrainingConditionKind.Level => $"Seviye {Value}",
        TrainingConditionKind.TimeInArea => $"Alanda {Value} dk",
        TrainingConditionKind.EnemyNear => $"{Value} birimde düşman",
        _ => $"{Kind} {Value}",
    }) + $" ({(FromArea.Trim().Length > 0 ? FromArea : "herhangi")} → {ToArea})";
}

/// <summary>Elle ya da koşulla istenen yürüyüş: alana, rotayla, bir noktaya ya da durdurma.</summary>
public sealed record WalkRequest
{
    /// <summary>İstek yok.</summary>
    public static WalkRequest Off { get; } = new();

    public WalkKind Kind { get; init; }
    public string Route { get; init; } = string.Empty;
    /// <summary>Hedef alanın sırası; negatifse etkin alan.</summary>
    public int AreaIndex { get; init; } = -1;
    public string Origin { get; init; } = string.Empty;
    public int? Region { get; init; }
    public float X { get; init; }
    public float Y { get; init; }
    /// <summary>Yarıda kalan rotaya kaldığı yerden devam.</summary>
    public bool Resume { get; init; }

    public string Describe() => Kind switch
    {
        WalkKind.Area => AreaIndex < 0 ? "etkin alana yürü" : $"{AreaIndex + 1}. alana yürü",
        WalkKind.Route => $"'{Route}' rotası" + (Resume ? " (kaldığı yerden)" : string.Empty),
        WalkKind.Point => FormattableString.Invariant($"noktaya yürü X:{X:0.0} Y:{Y:0.0}") + (Region is { } r ? $" (bölge {r})" : string.Empty),
        _ => "yürüyüşü durdur",
    };
}

/// <summary>Kasılma alanı geometrisi: bölge hesabı, daire/poligon üyeliği ve uzaklıklar.</summary>
public static class TrainingGeometry
{
    /// <summary>Bir bölgenin kenarı (dünya birimi).</summary>
    public const float RegionUnits = 192f;

    /// <summary>Dünya konumunun bölge kodu: düşük bayt x hücresi (x/192 + 135), yüksek bayt y hücresi (y/192 + 92).</summary>
    public static int WorldRegionOf(float x, float y) =>
        (Math.Clamp(92 + (int)Math.Floor(y / RegionUnits), 0, 127) << 8) |
        Math.Clamp(135 + (int)Math.Floor(x / RegionUnits), 0, 255);

    public static bool IsDungeonRegion(int region) => (region & 0x8000) != 0;

    /// <summary>İki bölge aynı düzlemde mi: iki dünya bölgesi her zaman, zindanda yalnız aynı bölge.</summary>
    public static bool SameSpace(int a, int b) =>
        a == b || (!IsDungeonRegion(a) && !IsDungeonRegion(b));

    public static double Distance(float x1, float y1, float x2, float y2)
    {
        double dx = x1 - x2, dy = y1 - y2;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>Poligonun uygun olmamasının nedeni; uygunsa null.</summary>
    public static string? PolygonProblem(TrainingArea area)
    {
        var p = area.Polygon;
        if (p is null || p.Count < 3) return "poligon en az 3 köşe olmalı.";
        if (p.Count > TrainingSettings.MaxPolygonPoints) return $"poligon en çok {TrainingSettings.MaxPolygonPoints} köşe olabilir.";
        if (p.Any(v => v is null || !float.IsFinite(v.X) || !float.IsFinite(v.Y))) return "poligonda geçersiz köşe var.";
        if (Math.Abs(SignedArea(p)) < 1e-3) return "poligonun alanı yok (köşeler bir doğru üzerinde).";
        for (int i = 0; i < p.Count; i++)
            for (int j = i + 1; j < p.Count; j++)
            {
                // Adjacent edges share a corner, so only edges with no common corner are tested.
                if (j == i + 1 || (i == 0 && j == p.Count - 1)) continue;
                if (SegmentsCross(p[i], p[(i + 1) % p.Count], p[j], p[(j + 1) % p.Count]))
                    return "poligonun kenarları kesişiyor.";
            }
        return null;
    }

    /// <summary>Noktanın alanın içinde olup olmadığı; merkezi olmayan ya da başka düzlemdeki alan içermez.</summary>
    public static bool Contains(TrainingArea area, float x, float y, int region)
    {
        if (area.Region is not { } r || !SameSpace(r, region)) return false;
        if (area.UsesPolygon) return InPolygon(area.Polygon!, x, y);
        return area.HasCenter && Distance(x, y, area.X!.Value, area.Y!.Value) <= area.Radius;
    }

    /// <summary>
    /// Toplama üyeliği: poligonda içerisi ya da kenara toplama menzili kadar yakın, dairede merkeze toplama
    /// menzili (0 ise alan menzili) kadar yakın.
    /// </summary>
    public static bool ContainsForPickup(TrainingArea area, float x, float y, int region)
    {
        if (area.Region is not { } r || !SameSpace(r, region)) return false;
        if (area.UsesPolygon)
            return InPolygon(area.Polygon!, x, y) || DistanceToPolygon(area.Polygon!, x, y) <= area.PickupRadius;
        int range = area.PickupRadius > 0 ? area.PickupRadius : area.Radius;
        return area.HasCenter && Distance(x, y, area.X!.Value, area.Y!.Value) <= range;
    }

    /// <summary>Alanın dışına uzaklık: içerideyse 0, başka düzlemde ya da merkez yoksa +∞.</summary>
    public static double DistanceOutside(TrainingArea area, float x, float y, int region)
    {
        if (area.Region is not { } r || !SameSpace(r, region)) return double.PositiveInfinity;
        if (area.UsesPolygon)
            return InPolygon(area.Polygon!, x, y) ? 0 : DistanceToPolygon(area.Polygon!, x, y);
        if (!area.HasCenter) return double.PositiveInfinity;
        return Math.Max(0, Distance(x, y, area.X!.Value, area.Y!.Value) - area.Radius);
    }

    /// <summary>Noktanın poligon kenarlarına en kısa uzaklığı (içeride de kenara olan uzaklık).</summary>
    public static double DistanceToPolygon(IReadOnlyList<AreaPoint> polygon, float x, float y)
    {
        double best = double.PositiveInfinity;
        for (int i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % polygon.Count];
            best = Math.Min(best, DistanceToSegment(x, y, a.X, a.Y, b.X, b.Y));
        }
        return best;
    }

    /// <summary>Poligonun ağırlık merkezi; alanı olmayan poligonda köşelerin ortalaması.</summary>
    public static (float X, float Y) Centroid(IReadOnlyList<AreaPoint> polygon)
    {
        double area = SignedArea(polygon);
        if (Math.Abs(area) < 1e-6)
            return ((float)polygon.Average(p => p.X), (float)polygon.Average(p => p.Y));
        double cx = 0, cy = 0;
        for (int i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % polygon.Count];
            double cross = (double)a.X * b.Y - (double)b.X * a.Y;
            cx += (a.X + b.X) * cross;
            cy += (a.Y + b.Y) * cross;
        }
        return ((float)(cx / (6 * area)), (float)(cy / (6 * area)));
    }

    /// <summary>
    /// Alanın içinde, kenardan en az <paramref name="margin"/> içeride ve (x, y)'ye en çok <paramref name="maxHop"/>
    /// uzaklıkta rastgele bir nokta; sınırlı sayıda denemede bulunamazsa null.
    /// </summary>
    public static (float, float)? RandomPointInside(TrainingArea area, Random random, float x, float y, int maxHop, int margin)
    {
        if (!area.HasCenter && !area.UsesPolygon) return null;
        float cx, cy, reach;
        if (area.UsesPolygon)
        {
            var p = area.Polygon!;
            float minX = p.Min(v => v.X), maxX = p.Max(v => v.X), minY = p.Min(v => v.Y), maxY = p.Max(v => v.Y);
            (cx, cy) = ((minX + maxX) / 2, (minY + maxY) / 2);
            reach = Math.Max(maxX - minX, maxY - minY) / 2;
        }
        else
        {
            (cx, cy, reach) = (area.X!.Value, area.Y!.Value, area.Radius - margin);
            if (reach <= 0) return null;
        }
        for (int attempt = 0; attempt < 32; attempt++)
        {
            double angle = random.NextDouble() * 2 * Math.PI;
            double dist = reach * Math.Sqrt(random.NextDouble());
            float px = cx + (float)(dist * Math.Cos(angle));
            float py = cy + (float)(dist * Math.Sin(angle));
            if (Distance(px, py, x, y) > maxHop) continue;
            if (area.UsesPolygon && (!InPolygon(area.Polygon!, px, py) || DistanceToPolygon(area.Polygon!, px, py) < margin)) continue;
            return (px, py);
        }
        return null;
    }

    private static bool InPolygon(IReadOnlyList<AreaPoint> polygon, float x, float y)
    {
        bool inside = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var a = polygon[i];
            var b = polygon[j];
            if ((a.Y > y) != (b.Y > y) && x < (b.X - a.X) * (y - a.Y) / (b.Y - a.Y) + a.X)
                inside = !inside;
        }
        return inside;
    }

    private static double SignedArea(IReadOnlyList<AreaPoint> polygon)
    {
        double sum = 0;
        for (int i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % polygon.Count];
            sum += (double)a.X * b.Y - (double)b.X * a.Y;
        }
        return sum / 2;
    }

    private static double DistanceToSegment(float px, float py, float ax, float ay, float bx, float by)
    {
        double dx = bx - ax, dy = by - ay;
        double lengthSquared = dx * dx + dy * dy;
        double t = lengthSquared == 0 ? 0 : Math.Clamp(((px - ax) * dx + (py - ay) * dy) / lengthSquared, 0, 1);
        double qx = ax + t * dx - px, qy = ay + t * dy - py;
        return Math.Sqrt(qx * qx + qy * qy);
    }

    private static bool SegmentsCross(AreaPoint a, AreaPoint b, AreaPoint c, AreaPoint d)
    {
        static double Cross(AreaPoint o, AreaPoint p, AreaPoint q) =>
            ((double)p.X - o.X) * ((double)q.Y - o.Y) - ((double)p.Y - o.Y) * ((double)q.X - o.X);
        double d1 = Cross(c, d, a), d2 = Cross(c, d, b), d3 = Cross(a, b, c), d4 = Cross(a, b, d);
        return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
    }
}
