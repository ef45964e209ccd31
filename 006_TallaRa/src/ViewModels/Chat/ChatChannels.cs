using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels.Chat;

/// <summary>Sohbet bölümünün sekmeleri (Özel Mesaj ayrı görünümdür).</summary>
public enum ChatTab { All, General, Global, Guild, Union, Party, GmNotice }

/// <summary>Ardışık iki sohbet listesi okumasının ilişkisi (<see cref="ChatStream"/>).</summary>
public enum ChatStreamStep { Empty, Initial, Continued, Stale, Unrelated }

/// <summary>Giden bir iletinin durumu: yerel kuyruk → Agent → sunucu sonucu.</summary>
public enum ChatSendState { Queued, Forwarded, Accepted, Rejected, NoReply, NotSent }

/// <summary>Özel konuşma balonunun kaynağı.</summary>
public enum PrivateMessageOrigin { Incoming, Sent, SnapshotOutgoing }

public interface IChatSender
{
    ChatSendEntry Send(byte typeCode, string receiver, string text);
}

/// <summary>Özel iletilerin (tür 2) oturuma bağlı kaydı.</summary>
public interface IPrivateMessageSink
{
    void Add(IReadOnlyList<ChatView> views);
    void Reset(string sessionKey);
}

/// <summary>Sekmeler, sekme → gönderim türü (0x7025) ve giden fısıltının alıcısı.</summary>
public static class ChatChannels
{
    public static readonly IReadOnlyList<(ChatTab Tab, string Title)> Tabs =
    [
        (ChatTab.All, "Tümü"),
        (ChatTab.General, "Genel"),
        (ChatTab.Global, "Global"),
        (ChatTab.Guild, "Guild"),
        (ChatTab.Union, "Union"),
        (ChatTab.Party, "Party"),
        (ChatTab.GmNotice, "GM Notice"),
    ];

    /// <summary>Bu sekmeden gönderilen iletinin türü; gönderilemeyen sekmede null.</summary>
    public static byte? SendTypeOf(ChatTab tab) => tab switch
    {
        ChatTab.General => 1,
        ChatTab.Party => 4,
        ChatTab.Guild => 5,
        _ => null,
    };

    /// <summary>Türün sekmesi; sekmesi olmayan tür yalnız Tümü'dedir.</summary>
    public static ChatTab TabOf(byte typeCode) => typeCode switch
    {
        1 => ChatTab.General,
        3 or 7 => ChatTab.GmNotice,
        4 => ChatTab.Party,
        5 => ChatTab.Guild,
        6 => ChatTab.Global,
        11 => ChatTab.Union,
        _ => ChatTab.All,
    };

    /// <summary>Motor giden fısıltıyı gönderen yerine "→ alıcı" yazar; alıcı adı.</summary>
    public static string? OutgoingWhisperTarget(ChatView view) =>
        view.Sender is { } sender && sender.StartsWith("→ ", StringComparison.Ordinal) ? sender[2..].Trim() : null;
}

/// <summary>Sohbet geçmişindeki bir satır; numara kalıcıdır (listeler ona göre eşlenir).</summary>
public sealed record ChatLine(long Seq, ChatView View)
{
    public ChatTab Tab => ChatChannels.TabOf(View.TypeCode);

    public string CopyText =>
        View.Local.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " [" + View.Type + "] "
        + (string.IsNullOrEmpty(View.Sender) ? string.Empty : View.Sender + ": ") + View.Message;
}

/// <summary>Bir gönderim kaydı; durum ve ayrıntı sonuç geldikçe değişir.</summary>
public sealed partial class ChatSendEntry : ObservableObject
{
    public ChatSendEntry(Guid id, byte typeCode, string? receiver, string text, DateTime queuedUtc)
    {
        Id = id;
        TypeCode = typeCode;
        Receiver = receiver;
        Text = text;
        QueuedUtc = queuedUtc;
    }

    public Guid Id { get; }
    public byte TypeCode { get; }
    public string? Receiver { get; }
    public string Text { get; }
    public DateTime QueuedUtc { get; }

    [ObservableProperty] private ChatSendState _state = ChatSendState.Queued;
    [ObservableProperty] private string? _detail;
}
