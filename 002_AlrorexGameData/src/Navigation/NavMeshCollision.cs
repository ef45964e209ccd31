/*
 * Answers wall and blocked-tile collision queries over a navmesh read either from a Data.pk2
 * archive or from an in-memory file dictionary. Open and FromFiles wrap their source in a
 * path-to-bytes read function. Probe and Raycast turn world coordinates into region ids, and
 * Region serves each region's walls from a lock-guarded LRU cache. On a cache miss, Load parses
 * the region's .nvm, places object meshes (cached per object index) into world space, and files
 * every wall into a 16×16 bucket grid. Raycast searches every region its padded bounding box
 * covers, keeps the nearest wall or blocked-tile hit, and reports NoData when a region it crosses
 * has no navmesh.
 */
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Numerics;

namespace Alrorex.GameData.Navigation;

/// <summary>
/// Data.pk2 veya çıkarılmış dosyalardaki navmesh'ten (mapinfo.mfo, object.ifo,
/// *.nvm, *.scm) duvar ve arazi karosu çarpışma sorguları.
/// </summary>
public sealed class NavMeshCollision : ICollisionMap, IDisposable
{
    /// <summary>Bölgenin kenar uzunluğu.</summary>
    private const double RegionUnits = 192.0;

    /// <summary>Nesne kenarlarını tüm bölge üzerinde tarayıp aramamak için ızgara.</summary>
    private const int Buckets = 16;
    /// <summary>
    /// Each bucket is 192 / 16 = 12 world units on a side.
    /// </summary>
    private const double BucketUnits = RegionUnits / Buckets;

    /// <summary>Ayrıştırılmış bölgelerin en fazla bu kadarı bellekte tutulur;
    /// geri kalanı LRU sırasıyla atılır ve gerektiğinde yeniden ayrıştırılır.</summary>
    private const int MaxCachedRegions = 64;

    /// <summary>
    /// Set only by Open and kept so Dispose can close the archive; null for FromFiles.
    /// </summary>
    private readonly Pk2Archive? _pk2;
    /// <summary>
    /// Returns null when the path is absent; used for .nvm files and, through ReadObject, for
    /// object meshes.
    /// </summary>
    private readonly Func<string, byte[]?> _read;
    /// <summary>
    /// Null only when FromFiles got no mapinfo.mfo; RegionEnabled then accepts every id without the
    /// 0x8000 bit.
    /// </summary>
    private readonly (int Width, int Height, byte[] Map)? _mapInfo;
    /// <summary>
    /// Object index to mesh path, from object.ifo; empty when FromFiles had no index.
    /// </summary>
    private readonly Dictionary<int, string> _objects;
    /// <summary>
    /// Guards _regions, _lru and _meshes; file parsing runs outside this lock.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// A null value records a region that could not be loaded, so it is not retried until evicted.
    /// </summary>
    private readonly Dictionary<ushort, RegionWalls?> _regions = new();
    /// <summary>
    /// Recency order for _regions: First is the least recently used, and each cached key appears
    /// once.
    /// </summary>
    private readonly LinkedList<ushort> _lru = new();
    /// <summary>
    /// Never evicted; a null entry means the mesh file was missing or failed to parse.
    /// </summary>
    private readonly Dictionary<int, NavObjectMesh?> _meshes = new();

    private NavMeshCollision(
        Pk2Archive? pk2,
        Func<string, byte[]?> read,
        (int Width, int Height, byte[] Map)? mapInfo,
        Dictionary<int, string> objects,
        string source)
    {
        _pk2 = pk2;
        _read = read;
        _mapInfo = mapInfo;
        _objects = objects;
        Source = source;
    }

    /// <summary>Nereden yüklendiği (teşhis ve ekranda göstermek için).</summary>
    public string Source { get; }

    /// <summary>
    /// Navmesh'i istemci dizinindeki Data.pk2'den okur.
    /// </summary>
    public static NavMeshCollision Open(string silkroadDirectory, string pk2Password = Pk2Archive.DefaultPassword)
    {
        var path = Path.Combine(silkroadDirectory, "Data.pk2");
        if (!File.Exists(path))
            throw new FileNotFoundException($"Data.pk2 bulunamadı: {path}");

        // On success the archive belongs to the instance; any failure below disposes it in the
        // catch before rethrowing.
        var pk2 = Pk2Archive.Open(path, pk2Password);
        // This closure becomes _read, so it keeps using pk2 after Open returns.
        byte[]? Read(string p) => pk2.TryGetFile(p, out var e) ? pk2.ReadFile(e) : null;
        try
        {
            var mapInfo = Read(@"navmesh\mapinfo.mfo")
                ?? throw new InvalidDataException(@"Data.pk2 içinde navmesh\mapinfo.mfo yok");
            var index = Read(@"navmesh\object.ifo")
                ?? throw new InvalidDataException(@"Data.pk2 içinde navmesh\object.ifo yok");

            var map = NavMeshFormats.ReadMapInfo(mapInfo);
            var objects = NavMeshFormats.ReadObjectIndex(index);
            var regions = 0;
            // Counts enabled ids over the whole 0x8000 range, and only to build the Source text.
            for (int i = 0; i < 0x8000; i++)
                if (NavMeshFormats.RegionEnabled(map.Bits, map.Width, map.Length, (ushort)i)) regions++;
            return new NavMeshCollision(pk2, Read, map, objects,
                $"Data.pk2 navmesh: {regions} etkin bölge, {objects.Count} nesne");
        }
        catch
        {
            pk2.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Bellekteki dosyalardan yükler:
    ///   mapinfo.mfo, object.ifo, nv_XXXX.nvm, *.scm.
    /// </summary>
    public static NavMeshCollision FromFiles(IReadOnlyDictionary<string, byte[]> files, string source = "bellek")
    {
        // Keys are normalized to backslashes and matched case-insensitively, so
        // "NavMesh/MapInfo.mfo" is found under navmesh\mapinfo.mfo.
        var normalized = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var (k, v) in files) normalized[k.Replace('/', '\\')] = v;
        byte[]? Read(string p) => normalized.TryGetValue(p.Replace('/', '\\'), out var v) ? v : null;

        // Unlike Open, missing index files are tolerated: no mapinfo means every region is
        // enabled, and no object.ifo means every object instance counts as missing.
        var mapInfo = Read(@"navmesh\mapinfo.mfo");
        var index = Read(@"navmesh\object.ifo");
        return new NavMeshCollision(
            null,
            Read,
            mapInfo is null ? null : NavMeshFormats.ReadMapInfo(mapInfo),
            index is null ? new Dictionary<int, string>() : NavMeshFormats.ReadObjectIndex(index),
            source);
    }

    /// <summary>Bölgenin navmesh haritasında etkin olup olmadığı.</summary>
    public bool RegionEnabled(ushort region)
    {
        // 0x8000 is the out-of-world value returned by RegionAt.
        if ((region & 0x8000) != 0) return false;
        if (_mapInfo is not { } map) return true;   // harita bilgisi yoksa yokluk kanıt değil
        return NavMeshFormats.RegionEnabled(map.Map, map.Width, map.Height, region);
    }

    /// <summary>
    /// Bölgenin duvar listesi. <c>null</c> dönerse neden <paramref name="why"/>
    /// ile bildirilir ve çağıran o bölgeyi NoData sayar.
    /// </summary>
    public RegionWalls? Region(ushort region, out string? why)
    {
        why = null;

        lock (_gate)
        {
            // A hit moves the region to the end of the LRU list.
            if (_regions.TryGetValue(region, out var cached))
            {
                _lru.Remove(region);
                _lru.AddLast(region);
                // A cached failure reports a generic reason, because the original reason is not
                // stored.
                if (cached is null) why = $"bölge {region:X4} navmesh'i okunamadı";
                return cached;
            }
        }

        // Etkin olmayan bölge için navmesh okunmaz; sonuç null olarak önbelleğe girer.
        RegionWalls? loaded = null;
        // A disabled region yields null, and that null is cached like any other result.
        if (!RegionEnabled(region))
            why = $"bölge {region:X4} navmesh'te etkin değil";
        else
        {
            // Only InvalidDataException becomes a reason; other exceptions escape before anything
            // is cached.
            try { loaded = Load(region, out why); }
            catch (InvalidDataException ex) { why = $"nv_{region:X4}.nvm okunamadı: {ex.Message}"; }
        }

        lock (_gate)
        {
            // Another thread may have stored this region while the lock was released; its entry
            // wins and this result is discarded, so the LRU list never gets a duplicate key.
            if (_regions.TryGetValue(region, out var raced)) return raced;
            _regions[region] = loaded;
            _lru.AddLast(region);
            // Sınır aşılırsa en uzun süredir kullanılmayanlar atılır; gerekirse
            // yeniden okunup ayrıştırılır.
            while (_lru.Count > MaxCachedRegions)
            {
                var oldest = _lru.First!;
                _regions.Remove(oldest.Value);
                _lru.RemoveFirst();
            }
        }
        return loaded;
    }

    private RegionWalls? Load(ushort region, out string? why)
    {
        why = null;
        // The file name carries the region id as four uppercase hex digits.
        var nvm = _read($@"navmesh\nv_{region:X4}.nvm");
        if (nvm is null) { why = $@"navmesh\nv_{region:X4}.nvm yok"; return null; }

        var terrain = NavMeshFormats.ReadTerrain(region, nvm);
        // The low byte is the X column, offset by 135, and bits 8–14 are the Y row, offset by 92;
        // column 135, row 92 gives origin (0, 0), and column 136 gives X = 192.
        double ox = ((region & 0xFF) - 135) * RegionUnits;
        double oy = (((region >> 8) & 0x7F) - 92) * RegionUnits;

        var walls = new List<Wall>();

        // 1) Arazi: engel işaretli kenarlar.
        foreach (var e in terrain.Edges)
        {
            if (!e.Blocks) continue;
            // Navmesh coordinates are tenths of a world unit, so an edge point at 960 lands 96
            // units from the region origin.
            walls.Add(new Wall(ox + e.X1 / 10.0, oy + e.Y1 / 10.0,
                ox + e.X2 / 10.0, oy + e.Y2 / 10.0,
                (e.Flags & NavEdgeFlags.Global) != 0 ? "arazi sınır kenarı" : "arazi kenarı"));
        }

        // 2) Nesneler: kenarlar Y ekseni etrafında döndürülüp yerine taşınır.
        int missing = 0;
        // An instance whose mesh is unavailable is counted in MissingObjects rather than failing
        // the region.
        foreach (var inst in terrain.Instances)
        {
            var mesh = Mesh(inst.ObjectIndex);
            if (mesh is null) { missing++; continue; }

            // System.Numerics uses row vectors, so the rotation by -Yaw about Y applies first and
            // the translation second; mesh X/Y map onto the 3D X/Z plane, and only X and Z are
            // read back.
            var m = Matrix4x4.CreateRotationY(-inst.Yaw) *
                    Matrix4x4.CreateTranslation(inst.X, inst.Height, inst.Y);

            foreach (var e in mesh.Edges)
            {
                // Non-blocking edges and railing edges never become walls.
                if (!e.Blocks || (e.Flags & NavEdgeFlags.Railing) != 0) continue;
                // Korkuluklu nesnelerde iç kenarlar duvar sayılmaz.
                if ((e.Flags & NavEdgeFlags.Internal) != 0 && mesh.HasRailing) continue;
                Vector3 a = Vector3.Transform(new Vector3(e.X1, 0, e.Y1), m);
                Vector3 b = Vector3.Transform(new Vector3(e.X2, 0, e.Y2), m);
                walls.Add(new Wall(ox + a.X / 10.0, oy + a.Z / 10.0,
                    ox + b.X / 10.0, oy + b.Z / 10.0,
                    "nesne kenarı: " + Path.GetFileName(mesh.Path)));
            }
        }

        // 3) Izgarayı kur (sorgular için kenarlara değil kovaya bakılır).
        var index = new List<int>[Buckets * Buckets];
        // Every bucket gets a list, even an empty one, so lookups never meet null.
        for (int i = 0; i < index.Length; i++) index[i] = new List<int>();
        for (int i = 0; i < walls.Count; i++)
        {
            var w = walls[i];
            // A wall is filed in every bucket its bounding box overlaps; a wall spanning offsets 5
            // to 30 along X covers columns 0..2.
            var (c0, r0) = BucketOf(ox, oy, Math.Min(w.X1, w.X2), Math.Min(w.Y1, w.Y2));
            var (c1, r1) = BucketOf(ox, oy, Math.Max(w.X1, w.X2), Math.Max(w.Y1, w.Y2));
            for (int r = r0; r <= r1; r++)
                for (int c = c0; c <= c1; c++)
                    index[r * Buckets + c].Add(i);
        }

        return new RegionWalls
        {
            Region = region,
            OriginX = ox,
            OriginY = oy,
            Walls = walls,
            Index = index,
            Terrain = terrain,
            Objects = terrain.Instances.Count,
            MissingObjects = missing,
        };
    }

    /// <summary>Bir nesne .scm'sinin ayrıştırılmış sonucu; dosya yoksa null.</summary>
    private NavObjectMesh? Mesh(int objectIndex)
    {
        // The lookup and the store take the lock separately, so two threads that miss at once may
        // each parse the mesh and store their own result.
        lock (_gate) if (_meshes.TryGetValue(objectIndex, out var m)) return m;

        NavObjectMesh? mesh = null;
        if (_objects.TryGetValue(objectIndex, out var name))
        {
            // A parse failure is cached as null, the same as a missing file.
            try { mesh = NavMeshFormats.ReadObject(name, _read, 0); }
            catch (InvalidDataException) { mesh = null; }
        }
        lock (_gate) _meshes[objectIndex] = mesh;
        return mesh;
    }

    /// <summary>
    /// Clamped to 0..15, so outside points fall into edge buckets: an offset of 200 gives
    /// floor(16.67) = 16, clamped to 15, and -3 gives -1, clamped to 0.
    /// </summary>
    private static (int Col, int Row) BucketOf(double ox, double oy, double x, double y) =>
        (Math.Clamp((int)Math.Floor((x - ox) / BucketUnits), 0, Buckets - 1),
         Math.Clamp((int)Math.Floor((y - oy) / BucketUnits), 0, Buckets - 1));

    private static ushort RegionAt(double x, double y)
    {
        // This is the inverse of the origin formula in Load; x = -10 gives floor(-0.052) = -1, so
        // column 134.
        int r1 = (int)Math.Floor(x / RegionUnits) + 135;
        int r2 = (int)Math.Floor(y / RegionUnits) + 92;
        if (r1 is < 0 or > 0xFF || r2 is < 0 or > 0x7F) return 0x8000;
        return (ushort)(r1 | (r2 << 8));
    }

    // ---------------------------------------------------------------- sorgular

    /// <inheritdoc />
    public CollisionQuery Probe(double x, double y)
    {
        ushort region = RegionAt(x, y);
        if ((region & 0x8000) != 0)
            return CollisionQuery.NoData(x, y, "dünya haritası dışında");

        var r = Region(region, out var why);
        if (r is null) return CollisionQuery.NoData(x, y, why ?? "navmesh yok");

        // Like the wall coordinates, the offset is scaled to tenths before dividing by the tile
        // size.
        int col = (int)Math.Floor((x - r.OriginX) * 10 / NavTerrain.TileSize);
        int row = (int)Math.Floor((y - r.OriginY) * 10 / NavTerrain.TileSize);

        // Engelli arazi karosu dolu sayılır.
        return r.Terrain.TileBlocked(col, row)
            ? new CollisionQuery(CollisionVerdict.Blocked, x, y, "engelli arazi karosu")
            : CollisionQuery.Free(x, y);
    }

    /// <inheritdoc />
    public CollisionQuery Raycast(double x1, double y1, double x2, double y2)
    {
        // Non-finite input is rejected before any Floor result is cast to int.
        if (!double.IsFinite(x1) || !double.IsFinite(y1) || !double.IsFinite(x2) || !double.IsFinite(y2))
            return CollisionQuery.NoData(x2, y2, "geçersiz koordinat");

        double minX = Math.Min(x1, x2), maxX = Math.Max(x1, x2);
        double minY = Math.Min(y1, y2), maxY = Math.Max(y1, y2);

        // Uç noktaların çevresindeki bölgeler de pay ile taranır.
        const double Margin = 30.0;
        // The ray's bounding box is padded by 30 units on each side, so walls from neighbouring
        // regions that reach into the path are also found; the loops below clamp to columns 0..255
        // and rows 0..127.
        int r1min = (int)Math.Floor((minX - Margin) / RegionUnits) + 135;
        int r1max = (int)Math.Floor((maxX + Margin) / RegionUnits) + 135;
        int r2min = (int)Math.Floor((minY - Margin) / RegionUnits) + 92;
        int r2max = (int)Math.Floor((maxY + Margin) / RegionUnits) + 92;

        double best = double.MaxValue;
        string? blockedBy = null;
        string? unknownBy = null;

        // Başlangıç noktasına çok yakın kesişimler sayılmaz.
        double length = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
        // eps is 0.1 world units expressed as a fraction of the ray: a 10-unit ray gives 0.01, and
        // a zero-length ray gives 0.
        double eps = length > 0 ? 0.1 / length : 0;

        for (int row = Math.Max(0, r2min); row <= Math.Min(0x7F, r2max); row++)
        {
            for (int col = Math.Max(0, r1min); col <= Math.Min(0xFF, r1max); col++)
            {
                ushort region = (ushort)(col | (row << 8));
                double ox = (col - 135) * RegionUnits;
                double oy = (row - 92) * RegionUnits;

                // Regions reached only through the padding are still searched for walls, but they
                // neither mark the result unknown nor sample tiles.
                bool touches = SegmentTouchesBox(x1, y1, x2, y2, ox, oy, ox + RegionUnits, oy + RegionUnits);
                var r = Region(region, out var why);
                if (r is null)
                {
                    // Segment bu bölgenin içinden geçiyorsa ve elimizde navmesh
                    // yoksa "görünür" denemez: bilmediğimizi dürüstçe söyle.
                    if (touches && unknownBy is null) unknownBy = why;
                    continue;
                }

                // Bucket range of the ray's bounding box in this region's grid, clamped to the
                // grid.
                var (c0, dR0) = BucketOf(ox, oy, minX, minY);
                var (c1, dR1) = BucketOf(ox, oy, maxX, maxY);

                // A wall can sit in several buckets, so this set tests it once; it is created only
                // when a bucket holds walls.
                HashSet<int>? seen = null;
                for (int rr = dR0; rr <= dR1; rr++)
                {
                    for (int cc = c0; cc <= c1; cc++)
                    {
                        foreach (int wi in r.Index[rr * Buckets + cc])
                        {
                            seen ??= new HashSet<int>();
                            if (!seen.Add(wi)) continue;

                            var w = r.Walls[wi];
                            // t is the fraction along the ray, and the smallest t ≥ eps across all
                            // regions wins.
                            if (Intersect(x1, y1, x2, y2, w.X1, w.Y1, w.X2, w.Y2, out double t))
                            {
                                // t ≈ 0 baştaki duvardır; ilk hareket adımını engellemesin.
                                if (t >= eps && t < best)
                                {
                                    best = t;
                                    blockedBy = w.What;
                                }
                            }
                        }
                    }
                }

                // Engelli arazi karoları da segment boyunca örneklenir; duvardan
                // daha yakınsa o kazanır.
                if (touches)
                {
                    var tileHit = TileHit(r, x1, y1, x2, y2, eps);
                    if (tileHit is { } th && th < best)
                    {
                        best = th;
                        blockedBy = "engelli arazi karosu";
                    }
                }
            }
        }

        // The hit point is placed at fraction best along the ray.
        if (blockedBy is not null)
            return new CollisionQuery(CollisionVerdict.Blocked,
                x1 + (x2 - x1) * best, y1 + (y2 - y1) * best, blockedBy);

        // Missing data matters only when nothing blocked the ray; any block takes precedence.
        return unknownBy is null
            ? CollisionQuery.Free(x2, y2)
            : CollisionQuery.NoData(x2, y2, unknownBy);
    }

    /// <summary>
    /// Segment boyunca 0.5 birimlik adımlarla ilerler ve bu bölgedeki ilk
    /// engelli arazi karosunun segment üzerindeki konumunu döner.
    /// </summary>
    private static double? TileHit(RegionWalls r, double x1, double y1, double x2, double y2, double minT)
    {
        double length = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
        // A 3-unit ray gives 6 steps, sampled at fractions 0, 1/6, …, 1; a zero-length ray still
        // gets one step.
        int steps = Math.Max(1, (int)Math.Ceiling(length / 0.5));
        for (int s = 0; s <= steps; s++)
        {
            double frac = (double)s / steps;
            if (frac < minT) continue; // başlangıç karolarını atla
            double x = x1 + (x2 - x1) * frac;
            double y = y1 + (y2 - y1) * frac;
            // Samples outside this region are skipped; the loop in Raycast visits each touched
            // region separately.
            if (x < r.OriginX || y < r.OriginY || x >= r.OriginX + RegionUnits || y >= r.OriginY + RegionUnits)
                continue;
            int col = (int)Math.Floor((x - r.OriginX) * 10 / NavTerrain.TileSize);
            int row = (int)Math.Floor((y - r.OriginY) * 10 / NavTerrain.TileSize);
            if (r.Terrain.TileBlocked(col, row))
                return frac;
        }
        return null;
    }

    /// <summary>Segmentin (t₀=0,t₁=1) dikdörtgenle ortak bir noktası var mı.</summary>
    private static bool SegmentTouchesBox(
        double x1, double y1, double x2, double y2, double bx0, double by0, double bx1, double by1)
    {
        // Liang–Barsky clipping narrows [t0, t1] against each of the four box sides; box edges
        // count as contact.
        double t0 = 0, t1 = 1, dx = x2 - x1, dy = y2 - y1;
        foreach (var (p, q) in new[]
        {
            (-dx, x1 - bx0), (dx, bx1 - x1), (-dy, y1 - by0), (dy, by1 - y1),
        })
        {
            // A ray parallel to a side misses the box only if it starts on the outside of that
            // side.
            if (Math.Abs(p) < 1e-12) { if (q < 0) return false; continue; }
            double rr = q / p;
            if (p < 0) { if (rr > t1) return false; if (rr > t0) t0 = rr; }
            else { if (rr < t0) return false; if (rr < t1) t1 = rr; }
        }
        return true;
    }

    /// <summary>
    /// (ax,ay)-(bx,by) ile (cx,cy)-(dx,dy) doğru parçaları kesişiyor mu? Dönen t:
    /// ilk parçanın konumu (0=ax,ay; 1=bx,by).
    /// </summary>
    internal static bool Intersect(
        double ax, double ay, double bx, double by,
        double cx, double cy, double dx, double dy, out double t)
    {
        // t and u come from cross products, so (0,0)–(10,0) against (5,-1)–(5,1) gives denom 20
        // and t = u = 0.5; parallel or collinear segments return false.
        t = 0;
        double r1 = bx - ax, r2 = by - ay;
        double r3 = dx - cx, r4 = dy - cy;
        double denom = r1 * r4 - r2 * r3;
        if (Math.Abs(denom) < 1e-12) return false; // paralel

        double cax = cx - ax, cay = cy - ay;
        t = (cax * r4 - cay * r3) / denom;            // ilk parça üzerindeki konum
        double u = (cax * r2 - cay * r1) / denom;     // ikinci parça üzerindeki konum
        return t is >= 0 and <= 1 && u is >= 0 and <= 1;
    }

    /// <summary>
    /// Only an archive opened by Open is released; the caches are left as they are.
    /// </summary>
    public void Dispose() => _pk2?.Dispose();

    /// <summary>
    /// One parsed region: Walls are in world units, and Index has 256 lists laid out row * 16 + col
    /// that hold indices into Walls.
    /// </summary>
    public sealed class RegionWalls
    {
        public required ushort Region { get; init; }
        public required double OriginX { get; init; }
        public required double OriginY { get; init; }
        public required List<Wall> Walls { get; init; }
        public required List<int>[] Index { get; init; }

        /// <summary>Arazi karosu sorgusu.</summary>
        public required NavTerrain Terrain { get; init; }
        /// <summary>
        /// Objects counts the placed instances, and MissingObjects counts those without a usable
        /// mesh.
        /// </summary>
        public int Objects { get; init; }
        public int MissingObjects { get; init; }
    }

    /// <summary>
    /// Endpoints are in world units; What becomes the block reason that Raycast reports.
    /// </summary>
    public readonly record struct Wall(double X1, double Y1, double X2, double Y2, string What);
}
