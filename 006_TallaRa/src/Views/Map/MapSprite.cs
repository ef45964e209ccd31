namespace TallaRa.Views.Map;

/// <summary>
/// One pre-premultiplied sprite: <see cref="Width"/>*<see cref="Height"/> Bgra32 pixels.
/// </summary>
public sealed class MapSprite
{
    /// <summary>
    /// The pixel array is kept as given, not copied.
    /// </summary>
    public MapSprite(int width, int height, int[] pixels)
    {
        Width = width;
        Height = height;
        Pixels = pixels;
    }

    public int Width { get; }
    public int Height { get; }
    internal int[] Pixels { get; }
}
