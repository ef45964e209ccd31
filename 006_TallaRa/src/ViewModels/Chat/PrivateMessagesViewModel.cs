using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels.Chat;

/// <summary>
/// Özel Mesaj sekmesi: oturum başına konuşmalar (yalnız bellekte), seçili konuşmanın iletileri
/// ve fısıltı gönderimi. Gelen/giden fısıltılar sohbet panosundan (<see cref="IPrivateMessageSink"/>)
/// gelir; gönderilen balon sunucunun giden fısıltı kaydı görülünce "kabul" olur.
/// </summary>
public sealed partial class PrivateMessagesViewModel : ObservableObject, IPrivateMessageSink
{
    private readonly ChatSender _sender;
    private readonly Action<Action> _post;
    private readonly List<PrivateConversationStore> _stores = new();
    private PrivateConversationStore? _store;
    private long _use;

    public PrivateMessagesViewModel(ChatSender sender, Action<Action> post)
    {
        _sender = sender;
        _post = post;
        _sender.PendingChanged += () => _post(RefreshSendState);
    }

    public ObservableCollection<PrivateConversation> Conversations { get; } = new();

    /// <summary>Bot penceresi görünür mü (okunmamış sayımı için).</summary>
    public bool HostVisible { get; set; }

    /// <summary>Görünüm ekranda mı; görünüm kendisi yazar.</summary>
    public bool IsViewVisible { get; set; }

    [ObservableProperty] private PrivateConversation? _selectedConversation;
    [ObservableProperty] private string _newConversationNick = string.Empty;

    partial void OnSelectedConversationChanged(PrivateConversation? value)
    {
        if (_store is not null) _store.Selected = value;
        if (value is not null) value.Unread = 0;
    }

    public void Reset(string sessionKey)
    {
        _store = _stores.FirstOrDefault(s => s.Key == sessionKey);
        if (_store is null)
        {
            _store = new PrivateConversationStore(sessionKey);
            _stores.Add(_store);
            // En az kullanılan oturum atılır.
            while (_stores.Count > PrivateConversationLimits.MaxSessions)
                _stores.Remove(_stores.Where(s => s != _store).MinBy(s => s.LastUsed)!);
        }
        _store.LastUsed = ++_use;
        Conversations.Clear();
        foreach (var conversation in _store.Order) Conversations.Add(conversation);
        SelectedConversation = _store.Selected;
    }

    public void Add(IReadOnlyList<ChatView> views)
    {
        if (_store is null) return;
        foreach (var group in views.GroupBy(PrivateConversationNames.ConversationNickOf))
        {
            if (group.Key is not { } nick) continue;
            var conversation = Open(nick);
            var batch = new List<PrivateConversationMessage>();
            foreach (var view in group)
            {
                if (view.Outgoing)
                {
                    // Gönderdiğimiz balonun sunucu yankısı: yeni balon değil, onay.
                    if (conversation.TakeAwaitingEcho(view.Message) is { } sent) { sent.MarkEchoed(); continue; }
                    batch.Add(PrivateConversationMessage.FromSnapshot(view));
                }
                else
                {
                    batch.Add(PrivateConversationMessage.Incoming(view));
                    if (!(HostVisible && IsViewVisible && SelectedConversation == conversation)) conversation.Unread++;
                }
            }
            if (batch.Count == 0) continue;
            conversation.Messages.Append(batch, PrivateConversationLimits.MaxMessagesPerConversation);
            conversation.NoteLast(batch[^1]);
        }
    }

    /// <summary>Bekleyen gönderimlerin durumunu balonlara yazar (görünüm saniyede bir çağırır).</summary>
    public void RefreshSendState()
    {
        if (SelectedConversation is not { } conversation) return;
        foreach (var message in conversation.Messages)
            if (message.Entry is not null) message.ApplyEntry();
    }

    [RelayCommand]
    private void OpenConversation()
    {
        if (_store is null) return;
        if (!PrivateConversationNames.TryNormalizeTyped(NewConversationNick, out var nick, out var error))
        {
            if (SelectedConversation is { } shown) shown.SendStatus = error;
            return;
        }
        SelectedConversation = Open(nick);
        NewConversationNick = string.Empty;
    }

    [RelayCommand]
    private void Send()
    {
        if (SelectedConversation is not { } conversation) return;
        if (!PrivateConversationNames.ValidateMessage(conversation.Draft, out var text, out _, out var error))
        {
            conversation.SendStatus = error;
            return;
        }
        // Alıcı basıldığı anda sabitlenir: konuşmanın adı.
        var entry = _sender.Send(2, conversation.Nick, text);
        var bubble = PrivateConversationMessage.FromSend(entry, text);
        conversation.Messages.Append([bubble], PrivateConversationLimits.MaxMessagesPerConversation);
        conversation.NoteLast(bubble);
        conversation.SendStatus = entry.Detail ?? string.Empty;
        if (entry.State == ChatSendState.NotSent) return;
        conversation.AwaitingEcho.Add(bubble);
        conversation.Draft = string.Empty;
    }

    private PrivateConversation Open(string nick)
    {
        var store = _store!;
        if (store.ByNick.TryGetValue(nick, out var found)) return found;
        var conversation = new PrivateConversation(nick);
        store.ByNick[nick] = conversation;
        store.Order.Add(conversation);
        Conversations.Add(conversation);
        // Sınır aşılınca en eski etkinliği olan (seçili olmayan) konuşma atılır.
        while (store.Order.Count > PrivateConversationLimits.MaxConversations)
        {
            var drop = store.Order.Where(c => c != store.Selected && c != conversation)
                .MinBy(c => c.LastMessageUtc ?? DateTime.MinValue)!;
            store.Order.Remove(drop);
            store.ByNick.Remove(drop.Nick);
            Conversations.Remove(drop);
        }
        return conversation;
    }
}
