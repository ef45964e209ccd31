using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TallaRa.Views.Map;

/// <summary>
/// The entity overlay's pixel buffer: a <see cref="WriteableBitmap"/> whose previous frame's
/// bounds are cleared before each frame and refilled from the blits, so a sprite cannot outlive
/// its entity.
/// </summary>
public sealed class MapSpriteLayer
{
    private WriteableBitmap? _bitmap;
    private int _width;
    private int _height;
    private int[] _buffer = [];
    private double _scaleX = 1, _scaleY = 1;
    private Int32Rect _previous = Int32Rect.Empty;

    /// <summary>Union of this frame's blits and the previous frame's, as written to the
    /// bitmap in <see cref="End"/>.</summary>
    public Int32Rect LastWritten { get; private set; } = Int32Rect.Empty;

    /// <summary>Union of this frame's blits, as of <see cref="End"/>.</summary>
    public Int32Rect Bounds { get; private set; } = Int32Rect.Empty;

    public ImageSource? Bitmap => _bitmap;
    public int PixelWidth => _width;
    public int PixelHeight => _height;

    /// <summary>Sprites blitted in the frame between Begin and End.</summary>
    public int Drawn { get; private set; }

    /// <summary>Backing-store size in physical pixels (`ceil(dip * scale)`). Returns whether it
    /// changed: a new `WriteableBitmap` drops every pixel, so the caller must redraw.</summary>
    public bool Resize(double widthDip, double heightDip, double scaleX, double scaleY)
    {
        // The -0.01 absorbs float error, so 200 DIP at 1.25 gives 250 and not 251.
        int newW = Math.Max(0, (int)Math.Ceiling(widthDip * scaleX - 0.01));
        int newH = Math.Max(0, (int)Math.Ceiling(heightDip * scaleY - 0.01));
        if (_bitmap != null && newW == _width && newH == _height && scaleX == _scaleX && scaleY == _scaleY)
            return false;

        _width = newW;
        _height = newH;
        _scaleX = scaleX;
        _scaleY = scaleY;
        // The buffer and bitmap always share one size. A zero-area canvas leaves the bitmap null,
        // which turns Blit and End into no-ops.
        _buffer = newW * newH > 0 ? new int[newW * newH] : [];
        _bitmap = newW > 0 && newH > 0
            ? new WriteableBitmap(newW, newH, 96d * scaleX, 96d * scaleY, PixelFormats.Pbgra32, null)
            : null;
        // A fresh bitmap starts transparent, so there is no earlier rect left to clear.
        _previous = Int32Rect.Empty;
        Bounds = Int32Rect.Empty;
        return true;
    }

    /// <summary>Clears to empty and resets the frame's bbox; <see cref="Blit"/> refills.</summary>
    public void Begin()
    {
        Drawn = 0;
        // Inverted sentinels: _x0 > _x1 means nothing was blitted, which End checks.
        _x0 = _y0 = int.MaxValue;
        _x1 = _y1 = int.MinValue;
        if (None(_previous) || _bitmap == null) return;
        // The buffer is zero everywhere outside _previous, so clearing that rect is enough to
        // empty it.
        for (int row = _previous.Y; row < _previous.Y + _previous.Height; row++)
            Array.Clear(_buffer, row * _width + _previous.X, _previous.Width);
    }

    /// <summary>Source-over blit of <paramref name="sprite"/> centred on the given DIP point.
    /// Direct form because the sprite is pre-multiplied.</summary>
    public bool Blit(MapSprite sprite, double centerX, double centerY)
    {
        if (_bitmap == null) return false; // zero-size canvas: nothing to draw into, not a counted blit
        // Top-left snapped to the device grid.
        int dx = (int)Math.Round(centerX * _scaleX - sprite.Width / 2d);
        int dy = (int)Math.Round(centerY * _scaleY - sprite.Height / 2d);

        // Clips to the sprite columns and rows that land inside the canvas. The max values are
        // exclusive.
        int cx0 = Math.Max(0, -dx), cy0 = Math.Max(0, -dy);
        int cx1 = Math.Min(sprite.Width, _width - dx), cy1 = Math.Min(sprite.Height, _height - dy);
        if (cx0 >= cx1 || cy0 >= cy1) return false; // off-view

        var src = sprite.Pixels;
        var dst = _buffer;
        for (int y = cy0; y < cy1; y++)
        {
            int s = y * sprite.Width, d = (dy + y) * _width + dx;
            for (int x = cx0; x < cx1; x++)
            {
                uint sp = (uint)src[s + x];
                uint alpha = sp >> 24;
                if (alpha == 0) continue;
                int o = d + x;
                uint dp = (uint)dst[o];
                // A zero destination is a pixel this frame cleared, and source-over onto zero is
                // the source itself.
                if (alpha == 255 || dp == 0)
                {
                    dst[o] = (int)sp; // opaque over anything, or pixels the frame cleared: exact copy
                }
                else
                {
                    uint inv = 255 - alpha;
                    // Premultiplied source-over: each channel becomes src + dst * (255 - a) / 255.
                    // Two channels are computed per multiply, 16 bits apart, and +0x80 with (x +
                    // (x >> 8)) >> 8 divides by 255 with rounding. For example, dst 200 at alpha
                    // 128 gives (25528 + 99) >> 8 = 100.
                    uint rb = (dp & 0x00FF00FFU) * inv + 0x800080U;
                    rb = rb + (rb >> 8 & 0x00FF00FFU) >> 8 & 0x00FF00FFU;
                    uint ag = (dp >> 8 & 0x00FF00FFU) * inv + 0x800080U;
                    ag = ag + (ag >> 8 & 0x00FF00FFU) >> 8 & 0x00FF00FFU;
                    // No channel can carry into the next. A premultiplied source channel is at
                    // most alpha, and the scaled destination is at most 255 - alpha.
                    dst[o] = (int)(sp + (rb | ag << 8));
                }
            }
        }

        _x0 = Math.Min(_x0, dx + cx0); _y0 = Math.Min(_y0, dy + cy0);
        _x1 = Math.Max(_x1, dx + cx1); _y1 = Math.Max(_y1, dy + cy1);
        Drawn++;
        return true;
    }

    /// <summary>Pushes the union of this frame's blits and the previous frame's (so vacated
    /// pixels clear), rather than the whole bitmap.</summary>
    public void End()
    {
        if (_bitmap == null) return;
        var now = _x0 <= _x1 ? new Int32Rect(_x0, _y0, _x1 - _x0, _y1 - _y0) : Int32Rect.Empty;
        // Pushing the union also writes out the zeros where last frame's sprites were and this
        // frame's are not.
        var dirty = Union(_previous, now);
        LastWritten = dirty;
        Bounds = now;
        if (!None(dirty))
            _bitmap.WritePixels(dirty, _buffer, _width * 4, dirty.X, dirty.Y);
        // Only this frame's rect holds non-zero pixels, so the next Begin clears only that.
        _previous = now;
    }

    /// <summary>Blanks the layer.</summary>
    public void Clear()
    {
        // With no blits in between, End pushes the previous rect as zeros.
        Begin();
        End();
    }

    private int _x0, _y0, _x1, _y1;

    private static bool None(Int32Rect r) => r.Width <= 0 || r.Height <= 0;

    private static Int32Rect Union(Int32Rect a, Int32Rect b)
    {
        if (None(a)) return b;
        if (None(b)) return a;
        int x0 = Math.Min(a.X, b.X), y0 = Math.Min(a.Y, b.Y);
        int x1 = Math.Max(a.X + a.Width, b.X + b.Width), y1 = Math.Max(a.Y + a.Height, b.Y + b.Height);
        return new Int32Rect(x0, y0, x1 - x0, y1 - y0);
    }
}
