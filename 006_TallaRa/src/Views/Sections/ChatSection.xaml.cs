using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using TallaRa.ViewModels.Chat;

namespace TallaRa.Views.Sections;

/// <summary>
/// The Chat section's code-behind; the only logic it needs is copying a line to the
/// clipboard.
/// </summary>
public partial class ChatSection : UserControl
{
    public ChatSection()
    {
        InitializeComponent();
    }

    private void OnCopyLine(object sender, RoutedEventArgs e)
    {
        // Nothing is copied unless the menu item's channel has a selected line.
        if (sender is not MenuItem { DataContext: ChatChannelViewModel { Selected: { } line } })
            return;
        try
        {
            Clipboard.SetText(line.CopyText);
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            // Clipboard is occasionally held by another process; dropping the copy is
            // acceptable and must not surface as an unhandled exception.
        }
    }
}

/// <summary>
/// Maps a chat type code to the brush its lines are drawn in. Each brush is frozen.
/// </summary>
public sealed class ChatTypeBrushConverter : IValueConverter
{
    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Frozen brushes are immutable, so one static instance can be shared by every line and
        // thread.
        brush.Freeze();
        return brush;
    }

    private static readonly Brush General = Frozen(30, 30, 30);
    private static readonly Brush Whisper = Frozen(142, 36, 170);
    private static readonly Brush Gm = Frozen(198, 40, 40);
    private static readonly Brush Party = Frozen(21, 101, 192);
    private static readonly Brush Guild = Frozen(46, 125, 50);
    private static readonly Brush Global = Frozen(141, 110, 0);
    private static readonly Brush Union = Frozen(0, 131, 143);
    private static readonly Brush Academy = Frozen(109, 76, 65);
    private static readonly Brush Other = Frozen(97, 97, 97);

    /// <summary>
    /// Codes 3 and 7 share the GM colour; any unlisted code, including 0, falls back to Other.
    /// </summary>
    public static Brush BrushOf(byte typeCode) => typeCode switch
    {
        1 => General,
        2 => Whisper,
        3 or 7 => Gm,
        4 => Party,
        5 => Guild,
        6 => Global,
        11 => Union,
        16 => Academy,
        _ => Other,
    };

    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        value is byte type ? BrushOf(type) : Other;

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        Binding.DoNothing;
}

/// <summary>
/// Swaps the current-channel header's " (N)" unread suffix for nothing when the
/// count is 0.
/// </summary>
public sealed class ChatUnreadSuffixConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Zero, negative, null or non-int input gives an empty suffix rather than " (0)".
        if (value is not int unread || unread <= 0)
            return string.Empty;
        // Counts above 99 are capped: 5 gives " (5)", 150 gives " (99+)". Invariant culture keeps
        // the digits free of locale formatting.
        return " (" + (unread > 99 ? "99+" : unread.ToString(System.Globalization.CultureInfo.InvariantCulture)) + ")";
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        Binding.DoNothing;
}
