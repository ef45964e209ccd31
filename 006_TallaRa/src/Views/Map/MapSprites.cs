using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Alrorex.Shared.Game;

namespace TallaRa.Views.Map;

/// <summary>
/// Entity markers for the map: one filled, outlined dot per style, rasterised once per display
/// scale and cached as premultiplied Bgra32 pixels for <see cref="MapSpriteLayer"/> to blit.
/// </summary>
public static class MapSprites
{
    /// <summary>Outline shared by every marker style.</summary>
    private static readonly Pen Outline = Frozen(new Pen(Brushes.Black, 0.8));

    // (fill, radius) per style index, as picked by StyleOf.
    private static readonly (Brush Fill, double Radius)[] Styles =
    [
        (Brushes.Red, 3),
        (Brushes.Red, 4.5), // rare or boss monster
        (Brushes.OrangeRed, 3),
        (Brushes.OrangeRed, 4.5), // rare monster attacking me
        (Brushes.Magenta, 3),
        (Brushes.Magenta, 4.5), // rare unique
        (Brushes.DimGray, 3),
        (Brushes.DimGray, 4.5), // dead rare monster
        (Brushes.DeepSkyBlue, 3.5), // player
        (Brushes.Gold, 3.5), // NPC
        (Brushes.White, 2.5), // item
        (Brushes.MediumPurple, 4), // portal
        (Brushes.LightGreen, 3), // COS
        (Brushes.Gray, 2.5), // anything else
    ];

    /// <summary>
    /// Keyed by scale as well as style, so each DPI gets its own raster. This is a plain
    /// Dictionary, so use it only from the UI thread. It grows by one entry per style for every
    /// distinct scale pair seen.
    /// </summary>
    private static readonly Dictionary<(int Style, double ScaleX, double ScaleY), MapSprite> Cache = [];

    /// <summary>Number of marker styles.</summary>
    public static int StyleCount => Styles.Length;

    /// <summary>
    /// Picks the dot for an entity. Monsters get the wider ring unless their rarity is common,
    /// and their colour shows death, then unique rarity, then an attack on me; every other kind
    /// has a single style.
    /// </summary>
    public static int StyleOf(EntityView e)
    {
        // The Monster base is 0 for the small dot and 1 for the wide ring, and the tint adds an
        // even 0, 2, 4 or 6 to it. For example, a live rare unique gives 4 + 1 = 5, which is
        // Magenta at 4.5.
        int kindBase = e.Kind switch
        {
            "Monster" when e.Rarity is "" or "Genel" => 0,
            "Monster" => 1, // rare and boss share the wider ring
            "Player" => 8,
            "Npc" => 9,
            "Item" => 10,
            "Portal" => 11,
            "Cos" => 12,
            _ => 13, // Obj / Effect / Unknown
        };
        if (e.Kind is not "Monster") return kindBase;
        // Death outranks unique, and unique outranks attacking. A dead unique is therefore grey,
        // not magenta.
        int tint = e.Dead ? 6 : e.Rarity is "Unique" or "Unique parti" ? 4 : e.AttackingMe ? 2 : 0;
        return tint + kindBase;
    }

    /// <summary>Fill and radius for one style index.</summary>
    public static (Brush Fill, double Radius) StyleInfo(int style) => Styles[style];

    /// <summary>The pixel-scaled sprite for a (style, DPI) pair, rendered and cached the first
    /// time it is asked for.</summary>
    /// <remarks>Call on the UI thread: rendering goes through DrawingVisual/RenderTargetBitmap.</remarks>
    public static MapSprite Get(int style, double scaleX, double scaleY)
    {
        if (Cache.TryGetValue((style, scaleX, scaleY), out var cached)) return cached;

        var (fill, radius) = Styles[style];
        var sprite = Render(fill, Outline, radius, scaleX, scaleY);
        Cache[(style, scaleX, scaleY)] = sprite;
        return sprite;
    }

    /// <summary>Rasterises one dot at the given scale into premultiplied pixels.</summary>
    public static MapSprite Render(Brush fill, Pen pen, double radius, double scaleX, double scaleY)
    {
        // Integer pixel square covering the radius, half the stroke and 1 DIP of antialiasing.
        var span = radius + pen.Thickness / 2 + 1;
        // Doubling keeps each side even, so the centre falls on a whole pixel. For example, radius
        // 3 and pen 0.8 give span 4.4; at scale 1.25 that is 5.5, rounded up to 6, so w = 12.
        int w = 2 * (int)Math.Ceiling(span * scaleX);
        int h = 2 * (int)Math.Ceiling(span * scaleY);

        var visual = new DrawingVisual();
        using (var ctx = visual.RenderOpen())
            ctx.DrawEllipse(fill, pen, new Point(w / 2d / scaleX, h / 2d / scaleY), radius, radius);

        // DPI of 96 * scale makes one DIP cover scale pixels, so the ellipse drawn in DIPs fills
        // the w x h pixel grid.
        var bmp = new RenderTargetBitmap(w, h, 96d * scaleX, 96d * scaleY, PixelFormats.Pbgra32);
        bmp.Render(visual);
        var pixels = new int[w * h];
        // Stride is w * 4 bytes. Each int is one premultiplied pixel, with alpha in the top byte
        // on little-endian, which is what Blit reads with >> 24.
        bmp.CopyPixels(pixels, w * 4, 0);
        return new MapSprite(w, h, pixels);
    }

    /// <summary>
    /// Freezing makes the shared pen immutable and usable from any thread.
    /// </summary>
    internal static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
