/*
 * Turns an icon path into a bitmap through ItemIcons.Get, and returns a shared 24x24 gray square
 * with a "?" when that gives nothing.
 */
namespace TallaRa.Services;

using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

/// <summary>
/// Media.pk2'deki simge yolundan simge; simge bulunamaz ya da çözülemezse küçük bir
/// yer tutucu döner.
/// </summary>
public sealed class ItemIconConverter : IValueConverter
{
    private static BitmapSource? _placeholder;

    /// <summary>
    /// Built on first access; freezing makes the bitmap usable from any thread.
    /// </summary>
    public static BitmapSource Placeholder => _placeholder ??= CreatePlaceholder();

    // Çözümlenemeyen simgeye gri bir kare + "?" işareti; etiketleri kaydırmasın diye sabit 24x24.
    private static BitmapSource CreatePlaceholder()
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(228, 228, 228)),
                new Pen(Brushes.Gray, 1), new Rect(.5, .5, 23, 23));
            var text = new FormattedText("?", System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 14, Brushes.DimGray, 1.0);
            // Centres the glyph; a text width of 8 gives x = (24 - 8) / 2 = 8.
            dc.DrawText(text, new Point((24 - text.Width) / 2, (24 - text.Height) / 2));
        }
        var bmp = new RenderTargetBitmap(24, 24, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(visual);
        bmp.Freeze();
        return bmp;
    }

    public object? Convert(object? value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // A null or non-string value becomes null, which ItemIcons.Get answers with null, so the
        // placeholder is shown.
        return ItemIcons.Get(value as string) ?? Placeholder;
    }

    /// <summary>
    /// Binding is one-way only.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException();
}
