/*
 * Item tooltip view that limits its size to the screen work area and scrolls with the mouse wheel.
 * It can also be laid out off-screen and captured as a bitmap or PNG. Render builds and lays out a
 * new view at a given DPI scale, Snapshot draws it over an optional backdrop, and SavePng writes
 * the result to disk.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TallaRa.ViewModels;

namespace TallaRa.Views.Controls;

public partial class ItemTooltipView
{
    public const double MinTipWidth = 240;
    public const double MaxTipWidth = 560;
    public const double ScreenMargin = 16;
    /// <summary>
    /// Device-independent pixels moved per wheel notch, where one notch is a delta of 120.
    /// </summary>
    public const double WheelStep = 48;

    public ItemTooltipView()
    {
        InitializeComponent();
        ApplyWorkArea(SystemParameters.WorkArea);
        // A new item always starts scrolled to the top.
        DataContextChanged += (_, _) => ResetScroll();
    }

    public void ApplyWorkArea(Rect workArea)
    {
        // The width stays between 240 and 560 after the margin: a 400-wide area gives 384, a
        // 1920-wide area gives 560, and a 200-wide area still gives 240. The height is at least
        // 120.
        Root.MaxWidth = Math.Max(MinTipWidth, Math.Min(MaxTipWidth, workArea.Width - ScreenMargin));
        Root.MaxHeight = Math.Max(120, workArea.Height - ScreenMargin);
    }

    public bool ScrollBy(int wheelDelta)
    {
        // Returns false when there is nothing to scroll, so the caller can handle the wheel
        // itself.
        if (Scroll.ScrollableHeight <= 0) return false;
        // A positive delta scrolls up, so delta 120 from offset 100 gives 52, and the result is
        // clamped to the scrollable range.
        double target = Math.Clamp(Scroll.VerticalOffset - WheelStep * wheelDelta / 120.0, 0, Scroll.ScrollableHeight);
        Scroll.ScrollToVerticalOffset(target);
        // Forces layout so the new offset takes effect now rather than on the next layout pass.
        Scroll.UpdateLayout();
        return true;
    }

    public void ResetScroll() => Scroll.ScrollToVerticalOffset(0);

    internal ScrollViewer Scroller => Scroll;

    public static (RenderTargetBitmap Bitmap, ItemTooltipView View) Render(
        ItemTooltipModel model, Rect workArea, double scale = 1, Brush? backdrop = null)
    {
        var view = new ItemTooltipView { DataContext = model };
        // A detached view has no window to take its DPI from, so the scale is set on the view
        // directly.
        VisualTreeHelper.SetRootDpi(view, new DpiScale(scale, scale));
        view.ApplyWorkArea(workArea);
        // Infinite space lets the content size itself, bounded only by the MaxWidth and MaxHeight
        // set above.
        view.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        view.Arrange(new Rect(view.DesiredSize));
        view.UpdateLayout();
        return (Snapshot(view, scale, backdrop), view);
    }

    public static RenderTargetBitmap Snapshot(ItemTooltipView view, double scale = 1, Brush? backdrop = null)
    {
        view.UpdateLayout();
        var size = view.RenderSize;
        // Pixel sizes round up, so 240.5 wide at scale 1.5 gives 361. The 1e-6 stops float noise
        // from adding a pixel, and each side is at least 1.
        var bitmap = new RenderTargetBitmap(
            Math.Max(1, (int)Math.Ceiling(size.Width * scale - 1e-6)),
            Math.Max(1, (int)Math.Ceiling(size.Height * scale - 1e-6)),
            96.0 * scale, 96.0 * scale, PixelFormats.Pbgra32);
        // The backdrop is rendered first, so translucent parts of the tooltip blend over it
        // instead of staying transparent.
        if (backdrop is not null)
        {
            var canvas = new DrawingVisual();
            using (var dc = canvas.RenderOpen()) dc.DrawRectangle(backdrop, null, new Rect(size));
            bitmap.Render(canvas);
        }
        bitmap.Render(view);
        return bitmap;
    }

    public static Size SavePng(ItemTooltipModel model, string path,
        Rect workArea, double scale = 1, Brush? backdrop = null)
    {
        var (bitmap, view) = Render(model, workArea, scale, backdrop);
        SavePng(bitmap, path);
        // Returns the layout size in device-independent units, not the bitmap's pixel size.
        return view.DesiredSize;
    }

    public static void SavePng(BitmapSource bitmap, string path)
    {
        // Creates any missing parent folders, and GetFullPath resolves a bare file name against
        // the current directory so it has one. File.Create overwrites an existing file.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
}
