/*
 * Hides the toolbar's short note when the first toolbar child, the note's margins and the note's
 * natural width together exceed the toolbar's width, checking again on each layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace TallaRa.Views;

public partial class NearbyPlayersView
{
    public NearbyPlayersView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Measured only while the note is visible, so the last measured width decides whether a
    /// collapsed note fits again.
    /// </summary>
    private double _shortNoteWidth;

    // 工具列放不下時把短說明收起來；每次排版都重新量。
    private void OnToolbarLayout(object sender, RoutedEventArgs e)
    {
        if (Toolbar.Children.Count is 0 || Toolbar.Children[0] is not FrameworkElement dialogButton) return;
        if (ShortNote.Visibility != Visibility.Collapsed)
        {
            ShortNote.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));   // 量出說明文字的自然寬度
            _shortNoteWidth = ShortNote.DesiredSize.Width;
        }
        // The 0.5 allowance absorbs rounding: a 120 button, margins of 8 and 8 and a 200 note
        // total 336, which still fits a 335.6 toolbar.
        var fits = dialogButton.ActualWidth + ShortNote.Margin.Left + ShortNote.Margin.Right
                 + _shortNoteWidth <= Toolbar.ActualWidth + 0.5;
        // Visibility is assigned only when it actually changes, which avoids invalidating layout
        // when nothing differs.
        if (ShortNote.Visibility != (fits ? Visibility.Visible : Visibility.Collapsed))
            ShortNote.Visibility = fits ? Visibility.Visible : Visibility.Collapsed;
    }
}

/// <summary>玩家裝備框：各部位的裝備格與時裝格。</summary>
public partial class PlayerEquipmentFrame
{
    public PlayerEquipmentFrame()
    {
        InitializeComponent();
    }
}
