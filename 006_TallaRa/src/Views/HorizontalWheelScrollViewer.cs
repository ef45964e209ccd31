using System.Windows;
using System.Windows.Controls;

namespace TallaRa.Views;

/// <summary>
/// Yatay kayan şerit: yatay fare tekerleği (WM_MOUSEHWHEEL) pencere kancasından
/// <see cref="TiltAt"/> ile gelir.
/// </summary>
public class HorizontalWheelScrollViewer : ScrollViewer
{
    /// <summary>Bir tekerlek çentiği (120) başına kayan piksel.</summary>
    public const double PixelsPerNotch = 48;

    /// <summary>
    /// Konum şeridin içindeyse ve kayacak yer varsa kaydırır ve true döner; sağa eğme pozitif
    /// deltadır ve sağa kaydırır.
    /// </summary>
    public bool TiltAt(int delta, Point position)
    {
        if (delta == 0 || ScrollableWidth <= 0) return false;
        if (position.X < 0 || position.Y < 0 || position.X > ActualWidth || position.Y > ActualHeight) return false;
        ScrollToHorizontalOffset(HorizontalOffset + delta / 120.0 * PixelsPerNotch);
        return true;
    }
}
