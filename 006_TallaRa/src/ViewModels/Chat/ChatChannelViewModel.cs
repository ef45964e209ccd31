using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TallaRa.ViewModels.Chat;

/// <summary>
/// Bir sohbet sekmesi: sınırlı geçmiş (model), görünür satırlar (<see cref="Items"/>, yalnız
/// <see cref="Flush"/> ile değişir), okunmamış sayısı ve gönderme satırı.
/// </summary>
public sealed partial class ChatChannelViewModel : ObservableObject
{
    /// <summary>Kanal başına tutulan en çok ileti (ChatNote'taki söz).</summary>
    public const int Capacity = 1000;

    private readonly ChatBoard _board;
    private readonly List<ChatLine> _model = new();
    private bool _dirty;
    private bool _rebuild;
    private bool _seen;
    private int _pendingUnread;

    public ChatChannelViewModel(ChatBoard board, ChatTab tab, string title)
    {
        _board = board;
        Tab = tab;
        Title = title;
    }

    public ChatTab Tab { get; }
    public string Title { get; }
    public byte? SendType => ChatChannels.SendTypeOf(Tab);
    public string SendToolTip => ChatBoard.SendToolTip(Tab);
    public SnapshotCollection<ChatLine> Items { get; } = new();

    [ObservableProperty] private ChatLine? _selected;
    [ObservableProperty] private string _draft = string.Empty;
    [ObservableProperty] private int _unread;
    [ObservableProperty] private ChatSendEntry? _lastSend;

    /// <summary>Liste en alttayken açık; açıkken yeni satırda liste sona kayar (ChatScroll).</summary>
    public bool Following { get; set; } = true;

    internal void AddToModel(ChatLine line, bool countUnread)
    {
        _model.Add(line);
        if (_model.Count > Capacity) _model.RemoveRange(0, _model.Count - Capacity);
        if (countUnread) _pendingUnread++;
        _dirty = true;
    }

    internal void ClearModel()
    {
        _model.Clear();
        _pendingUnread = 0;
        Unread = 0;
        _dirty = true;
    }

    internal void MarkRebuild() => _rebuild = true;

    internal void MarkSeen() => _seen = true;

    /// <summary>Biriken satırları görünür listeye yazar; görülen sekmenin okunmamışı sıfırlanır.</summary>
    internal ListSync Flush(Func<ChatLine, bool> isShown)
    {
        if (_seen)
        {
            _seen = false;
            _pendingUnread = 0;
            Unread = 0;
        }
        else if (_pendingUnread > 0)
        {
            Unread += _pendingUnread;
            _pendingUnread = 0;
        }
        if (!_dirty && !_rebuild) return ListSync.Unchanged;
        var visible = _model.Where(isShown).ToList();
        var sync = _rebuild ? Items.Reset(visible) : Items.Sync(visible, l => l.Seq);
        _dirty = _rebuild = false;
        return sync;
    }

    [RelayCommand]
    private void Send()
    {
        // Gönderilemeyen iletide taslak kalır; düzeltip yeniden denenebilir.
        if (_board.Send(this) is { State: not ChatSendState.NotSent }) Draft = string.Empty;
    }
}
