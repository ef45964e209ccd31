/*
 * Lays out the equipment dock in one of two arrangements and hooks the hosting window's messages.
 * MeasureOverride measures once, asks WantsNarrow whether the available width falls short of the
 * wide layout's full width, and only when that answer differs from IsNarrow rearranges the grid
 * through ApplyLayout and measures again. The hook is added on Loaded and removed on Unloaded, and
 * _hwnd records the source so that a repeated Loaded does not add a second hook.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace TallaRa.Views.Inventory;

/// <summary>
/// The equipment dock: a title block beside the item strip, or above it when the dock is
/// narrower than the title column plus the strip. Horizontal mouse-wheel messages are routed
/// to the strip's scroller.
/// </summary>
public partial class EquipmentPreview : UserControl
{
    public const double WideTitleWidth = 70;
    public const double WideTitleGap = 6;
    public const double NarrowTitleGap = 2;
    public const double NarrowSummaryGap = 8;

    // WM_MOUSEHWHEEL, handed to the tile strip's horizontal scroll.
    internal const int WmMouseHWheel = 0x020E;
    private HwndSource? _hwnd;

    public EquipmentPreview()
    {
        InitializeComponent();
        Loaded += (_, _) => HookHorizontalWheel();
        Unloaded += (_, _) => UnhookHorizontalWheel();
    }

    public bool IsNarrow { get; private set; }

    void HookHorizontalWheel()
    {
        // Returns early when a hook is already in place, or when the control is not currently
        // presented in an HwndSource window.
        if (_hwnd is not null || PresentationSource.FromVisual(this) is not HwndSource source)
            return;
        _hwnd = source;
        source.AddHook(OnWindowMessage);
    }

    void UnhookHorizontalWheel()
    {
        _hwnd?.RemoveHook(OnWindowMessage);
        _hwnd = null;
    }

    IntPtr OnWindowMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Messages that were already handled, or that arrive while the dock is hidden, are left to
        // the window's normal processing.
        if (msg != WmMouseHWheel || handled || !IsVisible)
            return IntPtr.Zero;
        var (delta, screen) = DecodeHorizontalWheel(wParam, lParam);
        // Marks the message handled only when TiltAt accepts it; otherwise it continues on to
        // other hooks.
        if (TileScroller.IsVisible && TileScroller.TiltAt(delta, TileScroller.PointFromScreen(screen)))
            handled = true;
        return IntPtr.Zero;
    }

    /// <summary>`WM_MOUSEHWHEEL` is a signed high word and signed low-word screen coordinates.</summary>
    internal static (int Delta, Point Screen) DecodeHorizontalWheel(IntPtr wParam, IntPtr lParam)
    {
        // The short casts keep the sign: a high word of 0xFF88 gives a delta of -120, and a low
        // word of 0xFFF6 gives x = -10.
        long wide = wParam.ToInt64();
        long packed = lParam.ToInt64();
        return ((short)((wide >> 16) & 0xFFFF), new Point((short)(packed & 0xFFFF), (short)((packed >> 16) & 0xFFFF)));
    }

    internal double StripNaturalWidth => Tiles.DesiredSize.Width;

    internal bool HorizontalWheelHooked => _hwnd is not null;

    internal double WideLayoutWidth =>
        Frame.BorderThickness.Left + Frame.BorderThickness.Right +
        Frame.Padding.Left + Frame.Padding.Right +
        WideTitleWidth + WideTitleGap + StripNaturalWidth;

    /// <summary>
    /// The 0.5 margin stops rounding noise from flipping the layout at the boundary. An infinite
    /// width, a hidden strip or a strip width of 0 all keep the wide layout.
    /// </summary>
    internal bool WantsNarrow(double available) =>
        !double.IsInfinity(available) &&
        TileScroller.Visibility == System.Windows.Visibility.Visible &&
        StripNaturalWidth > 0 &&
        available + 0.5 < WideLayoutWidth;

    void ApplyLayout(bool narrow)
    {
        IsNarrow = narrow;
        TitleBlock.Orientation = narrow ? Orientation.Horizontal : Orientation.Vertical;
        // NaN means auto width, so in narrow mode the title takes its content width across both
        // columns.
        TitleBlock.Width = narrow ? double.NaN : WideTitleWidth;
        TitleBlock.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        TitleBlock.Margin = narrow ? new Thickness(0, 0, 0, NarrowTitleGap) : new Thickness(0, 0, WideTitleGap, 0);
        Grid.SetColumnSpan(TitleBlock, narrow ? 2 : 1);
        Summary.Margin = narrow ? new Thickness(NarrowSummaryGap, 0, 0, 0) : new Thickness(0);
        Grid.SetRow(TileScroller, narrow ? 1 : 0);
        Grid.SetColumn(TileScroller, narrow ? 0 : 1);
        Grid.SetColumnSpan(TileScroller, narrow ? 2 : 1);
    }

    protected override Size MeasureOverride(Size constraint)
    {
        // This first pass sets Tiles.DesiredSize, which WantsNarrow reads, so it must run before
        // the check.
        var size = base.MeasureOverride(constraint);
        bool wantsNarrow = WantsNarrow(constraint.Width);
        if (wantsNarrow == IsNarrow) return size;

        ApplyLayout(wantsNarrow);
        return base.MeasureOverride(constraint);
    }

}
