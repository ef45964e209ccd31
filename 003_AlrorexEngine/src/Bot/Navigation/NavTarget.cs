using Alrorex.Engine.Game;

namespace Alrorex.Engine.Bot.Navigation;

/// <summary>
/// Gidilecek yer — tek, değiştirilemez değer: dünya haritası koordinatı veya
/// <see cref="Dungeon"/> doluysa o zindan bölgesindeki yerel koordinat.
/// </summary>
public readonly record struct NavTarget(
    float X,
    float Y,
    float? Z = null,
    ushort? Dungeon = null,
    uint? Item = null)
{
    /// <summary>Oyuncunun o an bulunduğu yere — HOME tanımı ve "dönüş" gibi yerlerde.</summary>
    public static NavTarget Of(GamePosition p) =>
        new(p.X, p.Y, p.ZOffset == 0 ? null : p.ZOffset, p.IsDungeon ? p.Region : null);

    /// <summary>Değilse nedeni; geçerliyse <c>null</c>.</summary>
    public string? Problem()
    {
        // NaN or infinity in any axis fails here; a null Z passes, but a non-finite Z is rejected
        // too.
        if (!float.IsFinite(X) || !float.IsFinite(Y) || Z is { } z && !float.IsFinite(z))
            return $"geçersiz koordinat (X:{X} Y:{Y})";
        if (Dungeon is { } d)
        {
            // A dungeon region counts only with its top bit (0x8000) set; its local coordinates
            // must then stay within ±100000 on both axes.
            return (d & 0x8000) != 0
                ? Math.Abs(X) <= 100000f && Math.Abs(Y) <= 100000f
                    ? null
                    : $"zindan koordinatı aralık dışı (X:{X:0} Y:{Y:0})"
                : $"zindan bölgesi {d} zindan biti taşımıyor";
        }
        // 192 birimlik bölge ızgarası, X için +135, Y için +92 kaydırmalı; çerçeve dışı
        // hedef kelepçelenmez, reddedilir.
        var wx = Math.Floor(X / 192d)
                 + 135d;
        // Floor rounds negatives down, so X = -1 falls in column 134, not 135.
        var wy = Math.Floor(Y / 192d)
                 + 92d;

        // Columns 0–255 and rows 0–127 pass; for example, X = -25920 gives -135 + 135 = 0, the
        // lowest accepted column.
        return wx is >= 0 and <= 255 && wy is >= 0 and <= 127
            ? null
            : $"dünya haritası dışında (X:{X:0} Y:{Y:0}; bölge {wx}×{wy})";
    }
}
