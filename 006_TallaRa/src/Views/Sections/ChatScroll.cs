using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TallaRa.ViewModels.Chat;

namespace TallaRa.Views.Sections;

/// <summary>
/// Scroll control for the Chat section's message list. Following is tracked per channel
/// in the view model (on while the list sits at the bottom) and applied here: while the
/// channel is following, the list snaps back to the end; otherwise, when the oldest
/// messages are dropped, it holds the current message on the screen by shifting the
/// offset by the removed count.
/// </summary>
public static class ChatScroll
{
    public static readonly DependencyProperty ChannelProperty =
        DependencyProperty.RegisterAttached(
            "Channel",
            typeof(ChatChannelViewModel),
            typeof(ChatScroll),
            new PropertyMetadata(null, OnChannelChanged));

    /// <summary>
    /// Private per-list state, created on the first channel assignment and kept for the list's
    /// lifetime.
    /// </summary>
    private static readonly DependencyProperty TrackerProperty =
        DependencyProperty.RegisterAttached(
            "Tracker",
            typeof(Tracker),
            typeof(ChatScroll),
            new PropertyMetadata(null));

    public static ChatChannelViewModel? GetChannel(DependencyObject d) =>
        (ChatChannelViewModel?)d.GetValue(ChannelProperty);

    public static void SetChannel(DependencyObject d, ChatChannelViewModel? value) =>
        d.SetValue(ChannelProperty, value);

    private static void OnChannelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ListBox list)
        {
            return;
        }
        var tracker = list.GetValue(TrackerProperty) as Tracker;
        if (tracker is null)
        {
            tracker = new Tracker(list);
            list.SetValue(TrackerProperty, tracker);
        }
        // Later channel changes reuse the same tracker, so the handlers are attached only once per
        // list.
        tracker.Channel = e.NewValue as ChatChannelViewModel;
    }

    /// <summary>True once the viewer shows its bottom edge.</summary>
    public static bool AtBottom(ScrollViewer viewer) =>
        viewer.ScrollableHeight <= 0 || viewer.VerticalOffset >= viewer.ScrollableHeight - 0.5;

    private sealed class Tracker
    {
        private readonly ListBox _list;
        private ScrollViewer? _viewer;
        private double? _offsetBeforeTrim;
        private int _trimmedAbove;

        public Tracker(ListBox list)
        {
            _list = list;
            // Bubbled ScrollChanged events also arrive from scrollable elements nested
            // inside a message line, so the template-parent check in OnScrollChanged
            // singles out the list's own viewer.
            list.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnScrollChanged));
            ((INotifyCollectionChanged)list.Items).CollectionChanged += OnItemsChanged;
        }

        public ChatChannelViewModel? Channel { get; set; }

        /// <summary>
        /// Looked up lazily and cached; before the template is applied this is null and the lookup
        /// is retried on the next access.
        /// </summary>
        private ScrollViewer? Viewer => _viewer ??= FindViewer(_list);

        private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var channel = Channel;
            if (channel is null || e.OriginalSource is not ScrollViewer viewer
                || !ReferenceEquals(viewer.TemplatedParent, _list))
            {
                return;
            }
            _viewer ??= viewer;
            // Any scroll event ends a run of trims, so the next removal takes the then-current
            // offset as its new baseline.
            _offsetBeforeTrim = null;
            _trimmedAbove = 0;

            // A nonzero vertical change means the position moved; otherwise only the extent or
            // viewport changed.
            if (e.VerticalChange != 0)
            {
                // The list scrolled: following follows the position (back to the bottom
                // re-enables it).
                channel.Following = AtBottom(viewer);
                return;
            }
            if (channel.Following && !AtBottom(viewer))
            {
                // Content grew below the visible area while following: snap back.
                viewer.ScrollToEnd();
            }
        }

        private void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            var channel = Channel;
            // Following channels are left to the snap in OnScrollChanged; only removals while
            // scrolled back shift the offset.
            if (channel is null || channel.Following || e.Action != NotifyCollectionChangedAction.Remove
                || Viewer is not { } viewer)
            {
                return;
            }
            // A removal above the visible range while scrolled back: hold the visible
            // range by shifting the offset by the removed count.
            _offsetBeforeTrim ??= viewer.VerticalOffset;
            // Removal indices are compared with the offset, so the offset is treated as an item
            // count. Removals at or below the top visible item need no shift.
            if (e.OldStartingIndex >= _offsetBeforeTrim.Value - _trimmedAbove)
            {
                return;
            }
            // Example: baseline 40, two removals of 5 at index 0 give offsets 35 then 30. A
            // removal without OldItems counts as one item.
            _trimmedAbove += e.OldItems?.Count ?? 1;
            // Clamped at 0 so a trim larger than the offset cannot request a negative position.
            viewer.ScrollToVerticalOffset(Math.Max(0, _offsetBeforeTrim.Value - _trimmedAbove));
        }

        private static ScrollViewer? FindViewer(DependencyObject root)
        {
            // Depth-first; the first ScrollViewer found is taken as the list's own.
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is ScrollViewer viewer)
                {
                    return viewer;
                }
                if (FindViewer(child) is { } nested)
                {
                    return nested;
                }
            }
            return null;
        }
    }
}
