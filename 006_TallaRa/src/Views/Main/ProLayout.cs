using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using TallaRa.ViewModels;

namespace TallaRa.Views.Main;

/// <summary>Attached, inherited "Compact" flag for the Pro window shell.</summary>
public static class ProLayout
{
    /// <summary>
    /// Inherits, so any descendant reads the flag set on the shell root.
    /// </summary>
    public static readonly DependencyProperty CompactProperty = DependencyProperty.RegisterAttached(
        "Compact", typeof(bool), typeof(ProLayout),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    public static bool GetCompact(DependencyObject element) => (bool)element.GetValue(CompactProperty);
    public static void SetCompact(DependencyObject element, bool value) => element.SetValue(CompactProperty, value);
}

/// <summary>
/// Colours a status pill by <see cref="MainStatusKind"/>; the converter parameter picks the
/// role (Fg, Bg, Border, Dot or Icon).
/// </summary>
public sealed class StatusKindBrushConverter : IValueConverter
{
    private static SolidColorBrush B(uint argb)
    {
        // Unpacked high byte first. For example, 0xFF4ADE80 gives A 255, R 0x4A, G 0xDE, B 0x80.
        var brush = new SolidColorBrush(Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
        // Frozen so these static brushes can be shared across every binding and thread.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Array order is Fg, Bg, Border, Dot, matching the indices in Brush.
    /// </summary>
    private static readonly Dictionary<MainStatusKind, SolidColorBrush[]> Palette = new()
    {
        // (Fg, Bg, Border, Dot)
        [MainStatusKind.InGame] = new[] { B(0xFF4ADE80), B(0xFF0F2A1D), B(0xFF1E5A3A), B(0xFF22C55E) },
        [MainStatusKind.Connecting] = new[] { B(0xFF8BBEFF), B(0xFF0F2240), B(0xFF24477F), B(0xFF3B82F6) },
        [MainStatusKind.Queued] = new[] { B(0xFFFCC94A), B(0xFF2A2112), B(0xFF5A4516), B(0xFFF59E0B) },
        [MainStatusKind.Closed] = new[] { B(0xFFF39A9A), B(0xFF2A1519), B(0xFF55242B), B(0xFFEF4444) },
        [MainStatusKind.Error] = new[] { B(0xFFFFFFFF), B(0xFFB42323), B(0xFFD94A4A), B(0xFFFFFFFF) },
        [MainStatusKind.Unknown] = new[] { B(0xFFB4BED0), B(0xFF1A2130), B(0xFF313C52), B(0xFF8391A7) },
    };

    // The Icon role of an Error pill; every other Icon follows the Dot.
    private static readonly SolidColorBrush ErrorIcon = B(0xFFFF6B6B);

    public static SolidColorBrush Brush(MainStatusKind kind, string role)
    {
        // A kind without an entry uses the Unknown colours.
        var brushes = Palette.TryGetValue(kind, out var found) ? found : Palette[MainStatusKind.Unknown];
        // Any unrecognised role falls to Fg.
        return role switch
        {
            "Bg" => brushes[1],
            "Border" => brushes[2],
            "Dot" => brushes[3],
            "Icon" => kind == MainStatusKind.Error ? ErrorIcon : brushes[3],
            _ => brushes[0],
        };
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null or non-enum value renders as Unknown.
        var kind = value is MainStatusKind k ? k : MainStatusKind.Unknown;
        return Brush(kind, parameter as string ?? "Fg");
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>
/// Visibility from a bool, a non-empty string, a non-zero int or any other non-null value,
/// flipped by an "invert" parameter.
/// </summary>
public sealed class ProVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only int is checked for zero. Any other non-null value, including 0L, 0.0 or an empty
        // collection, counts as visible.
        bool visible = value switch
        {
            bool b => b,
            string s => s.Length > 0,
            int i => i != 0,
            null => false,
            _ => true,
        };
        // Only the exact lowercase "invert" flips the result.
        if (parameter is string p && p == "invert") visible = !visible;
        return visible ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
