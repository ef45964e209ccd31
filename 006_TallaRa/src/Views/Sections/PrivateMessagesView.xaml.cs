using System.Collections;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using TallaRa.ViewModels.Chat;

namespace TallaRa.Views.Sections;

/// <summary>
/// Whispers page — a two-pane conversation view: the conversation list
/// beside the selected conversation's messages and the composer.
/// </summary>
public partial class PrivateMessagesView : UserControl
{
    private readonly System.Windows.Threading.DispatcherTimer _sendStateTimer;

    private PrivateMessagesViewModel? _vm;

    public PrivateMessagesView()
    {
        InitializeComponent();

        // Re-evaluate the send state once a second while the view is visible.
        _sendStateTimer = new(System.Windows.Threading.DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromSeconds(1),
        };
        // Null-conditional, so ticks that arrive after the DataContext is cleared do nothing.
        _sendStateTimer.Tick += (_, _) => _vm?.RefreshSendState();

        DataContextChanged += OnDataContextChanged;
        IsVisibleChanged += (_, _) => UpdateVisibility();
        // ItemCollection raises this both for added messages and when ItemsSource is replaced,
        // which is a conversation switch.
        ((System.Collections.Specialized.INotifyCollectionChanged)MessageList.Items).CollectionChanged += OnMessagesChanged;
        // Fires after every layout pass. It costs little because TryScrollToEnd returns at once
        // unless a scroll is pending.
        MessageList.LayoutUpdated += (_, _) => TryScrollToEnd();
    }

    // ── Timestamp + item-link styling ────────────────────────────────────

    private static readonly Brush TimeBrush = Frozen(Color.FromRgb(128, 128, 128));
    private static readonly Brush LinkBrush = Frozen(Color.FromRgb(138, 75, 8));

    /// <summary>
    /// Renders a whisper into a TextBlock: the timestamp gets a small grey
    /// prefix, and an item-link segment gets a brown italic run with a
    /// tooltip explaining that the linked item is not resolved.
    /// </summary>
    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.RegisterAttached(
            "Message",
            typeof(PrivateConversationMessage),
            typeof(PrivateMessagesView),
            new PropertyMetadata(null, OnMessageChanged));

    public static PrivateConversationMessage? GetMessage(DependencyObject d)
        => (PrivateConversationMessage?)d.GetValue(MessageProperty);

    public static void SetMessage(DependencyObject d, PrivateConversationMessage? value)
        => d.SetValue(MessageProperty, value);

    private static void OnMessageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock text) return;
        // Cleared first so a reused TextBlock never keeps the previous message's runs. A null
        // message leaves the block empty.
        text.Inlines.Clear();

        if (e.NewValue is not PrivateConversationMessage message) return;

        text.Inlines.Add(new Run(message.TimeText)
        {
            Foreground = TimeBrush,
            FontSize = 10.5,
        });
        text.Inlines.Add(new Run("  "));

        foreach (PrivateMessageSegment segment in message.Segments)
        {
            text.Inlines.Add(segment.IsItemLink
                ? new Run(segment.Text)
                {
                    Foreground = LinkBrush,
                    FontStyle = FontStyles.Italic,
                    ToolTip = "Oyuncu bir eşya bağlantısı paylaştı. Bağlantının eşya verisi (0x30CF) ayrıştırılmadığı için eşya adı gösterilmez; metin motorun verdiği gibidir.",
                }
                : new Run(segment.Text));
        }
    }

    /// <summary>
    /// Frozen brushes are immutable, so one static instance can be shared by every rendered
    /// message.
    /// </summary>
    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The old ViewModel is detached and told it is hidden, so it no longer believes it is on
        // screen.
        if (_vm is not null)
        {
            _vm.PropertyChanged -= OnViewModelChanged;
            _vm.IsViewVisible = false;
        }

        _vm = e.NewValue as PrivateMessagesViewModel;
        if (_vm is not null) _vm.PropertyChanged += OnViewModelChanged;
        UpdateVisibility();
    }

    /// <summary>
    /// Tells the ViewModel whether the view is visible and runs the
    /// send-state timer only while it is.
    /// </summary>
    private void UpdateVisibility()
    {
        // Counts as visible only with both a shown control and a ViewModel. The timer runs only in
        // that case.
        bool visible = IsVisible && _vm != null;
        if (_vm is not null) _vm.IsViewVisible = visible;

        if (visible) _sendStateTimer.Start();
        else _sendStateTimer.Stop();
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PrivateMessagesViewModel.SelectedConversation) &&
            _vm?.SelectedConversation is { } selected)
            ConversationList.ScrollIntoView(selected);
    }

    // ── Sticky bottom ────────────────────────────────────────────────────

    /// <summary>
    /// Keeps the message pane pinned to the newest message across
    /// conversation switches and new arrivals at the bottom. A fresh
    /// ItemsSource pins; a new arrival follows only while the reader is
    /// already at the bottom.
    /// </summary>
    private IEnumerable? _shownMessages;
    private bool _scrollQueued;
    private bool _scrollPending;
    private const int MaxScrollAttempts = 6;
    private int _scrollAttempts;

    private void OnMessagesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        IEnumerable? source = MessageList.ItemsSource;
        // A different ItemsSource reference means another conversation was selected, and that
        // always pins to the bottom.
        bool sourceChanged = !ReferenceEquals(source, _shownMessages);
        _shownMessages = source;

        if (sourceChanged || IsAtBottom())
            QueueScrollToEnd();
    }

    private bool IsAtBottom()
    {
        ScrollViewer? scroller = MessageScroller();
        // With no scroller yet, the pane counts as at the bottom. A 2 px tolerance absorbs
        // rounding: offset 498.5 of 500 still follows new messages.
        return scroller == null || scroller.VerticalOffset >= scroller.ScrollableHeight - 2;
    }

    private void QueueScrollToEnd()
    {
        _scrollPending = true;
        // Each request restarts the attempt budget.
        _scrollAttempts = 0;
        // Only one dispatcher callback is queued at a time; later requests just keep the pending
        // flag set.
        if (_scrollQueued) return;
        _scrollQueued = true;
        // Loaded priority runs after layout, so the new items are measured before scrolling.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            _scrollQueued = false;
            TryScrollToEnd();
        });
    }

    /// <summary>
    /// Retries with a capped attempt count until the scroller reports the
    /// bottom, then releases. Nothing happens while the viewport is
    /// collapsed (height 0); the next layout pass tries again. The cap
    /// guarantees termination even around an unstable scroller.
    /// </summary>
    private void TryScrollToEnd()
    {
        if (!_scrollPending) return;
        ScrollViewer? scroller = MessageScroller();
        // With no scroller or a zero-height viewport, the request stays pending without using an
        // attempt, and the next layout pass retries.
        if (scroller is null || scroller.ViewportHeight <= 0) return;

        // Checked only after at least one ScrollToEnd, so every pin request scrolls at least once.
        if (_scrollAttempts > 0 && scroller.VerticalOffset >= scroller.ScrollableHeight - 0.01)
        {
            _scrollPending = false;
            return;
        }
        // Attempts 1 to 6 scroll. The 7th gives up even if the bottom was never reached.
        if (++_scrollAttempts > MaxScrollAttempts)
        {
            _scrollPending = false;
            return;
        }
        scroller.ScrollToEnd();
    }

    /// <summary>
    /// Null until MessageList's template has produced a ScrollViewer.
    /// </summary>
    internal ScrollViewer? MessageScroller() => FindChild<ScrollViewer>(MessageList);

    private static T? FindChild<T>(DependencyObject root) where T : DependencyObject
    {
        // Depth-first search that returns the first match in child order.
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is T match) return match;
            if (FindChild<T>(child) is { } deeper) return deeper;
        }
        return null;
    }
}
