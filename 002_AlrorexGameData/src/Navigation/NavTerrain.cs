namespace Alrorex.GameData.Navigation;

/// <summary>
/// <c>nv_*.nvm</c>'den çıkan harita geometrisi: o bölgeye konmuş nesneler,
/// terrain'in kendi engel sınırları ve her hücrenin
/// <see cref="TileBlocked"/> cevabı.
/// </summary>
public sealed class NavTerrain
{
    /// <summary>Terrain ızgarasının bir kenardaki hücre sayısı: <see cref="Tiles"/>².</summary>
    public const int Tiles = 96;

    /// <summary>Izgara boyunca hücre aralığı, metre.</summary>
    public const float TileSize = 20f;

    /// <summary>
    /// Region code this terrain was read for, kept as given. RegionEnabled reads its low byte as
    /// the X column and bits 8 to 14 as the Z row. TileFlags must hold Tiles² = 9216 entries, and
    /// ReadTerrain always allocates exactly that.
    /// </summary>
    public required ushort Region { get; init; }

    /// <summary>Terrain'e kayıtlı nesneler, dosyadaki sırasıyla.</summary>
    public required IReadOnlyList<NavInstance> Instances { get; init; }

    /// <summary>
    /// Terrain'in kendi engel çizgileri: önce sınır boyunca olanlar
    /// (<see cref="NavEdgeFlags.Global"/>), sonra içindeki
    /// (<see cref="NavEdgeFlags.Internal"/>).
    /// </summary>
    public required IReadOnlyList<NavEdge> Edges { get; init; }

    /// <summary>
    /// Hücre başına durum biti: bit 0 ile "engel var", satır satır
    /// <c>tz * <see cref="Tiles"/> + tx</c> sırasında.
    /// </summary>
    public required short[] TileFlags { get; init; }

    /// <summary>
    /// Hücre engel bitiyle işaretli mi; ızgaranın dışındaki bir hücre
    /// "engelli değil" kabul ediliyor.
    /// </summary>
    public bool TileBlocked(int tx, int tz)
        => tx >= 0 && tx < Tiles && tz >= 0 && tz < Tiles && (TileFlags[tz * Tiles + tx] & 1) != 0;
}
