using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels.Chat;

/// <summary>Client-side resource caps for private conversations (memory-only, as everything here).</summary>
public static class PrivateConversationLimits
{
    /// <summary>Most recent messages kept per conversation.</summary>
    public const int MaxMessagesPerConversation = 500;

    /// <summary>Most conversations (distinct nicknames) kept per session.</summary>
    public const int MaxConversations = 100;

    /// <summary>Most concurrent character sessions.</summary>
    public const int MaxSessions = 3;

    /// <summary>The server constraint: at most 255 bytes (UTF-8) per whisper message.</summary>
    public const int MaxMessageBytes = 255;

    /// <summary>
    /// Counted in UTF-16 characters of the trimmed nick, unlike the byte limit on messages.
    /// </summary>
    public const int MaxNickLength = 32;

    public const int BatchResetThreshold = 16;

    /// <summary>Unread counts above this show "99+".</summary>
    public const int UnreadDisplayCap = 99;

    /// <summary>User-facing note describing the conversation limits.</summary>
    public static readonly string Note =
        "Konuşmalar yalnız bellekte tutulur: konuşma başına son " + MaxMessagesPerConversation + " ileti, en çok " +
        MaxConversations + " konuşma, " + MaxSessions + " karakter oturumu. Nick büyük/küçük harfe duyarlıdır ('Ali' ile 'ali' ayrı konuşma). " +
        "İleti en çok " + MaxMessageBytes + " bayt (UTF-8; Türkçe harfler 2 bayt). Hedef oyuncu 'Gönder'e basıldığı anda sabitlenir. " +
        "Eşya bağlantıları motorda '" + PrivateConversationMessage.ItemLinkToken + "' olarak gelir; eşya adı gösterilmez.";
}

public static class PrivateConversationNames
{
    /// <summary>
    /// Ordinal, case-sensitive: a nickname that differs only by case is a different player — a
    /// case-insensitive conversation key would mix two different players into one thread.
    /// </summary>
    public static readonly StringComparer Comparer = StringComparer.Ordinal;

    /// <summary>
    /// Validates a nickname typed into the 'Yeni' box: trims it; rejects empty, over-long (32),
    /// internal whitespace or control characters (a whisper nick is a single name token) and nicks
    /// starting with '→' (the outgoing-arrow preview prefix).
    /// </summary>
    public static bool TryNormalizeTyped(string? input, out string nick, out string error)
    {
        // Trimming first means surrounding spaces are accepted while inner whitespace is rejected
        // below.
        nick = (input ?? string.Empty).Trim();
        error = string.Empty;
        if (nick.Length == 0)
            error = "Nick yazın.";
        else if (nick.Length > PrivateConversationLimits.MaxNickLength)
            error = "Nick çok uzun (en çok " + PrivateConversationLimits.MaxNickLength + " karakter).";
        else if (nick.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
            error = "Nick boşluk ya da denetim karakteri içeremez.";
        else if (nick.StartsWith('→'))
            error = "Nick '→' ile başlayamaz.";
        // On any failure the out nick is emptied, so callers never receive a rejected value.
        if (error.Length > 0)
            nick = string.Empty;
        return error.Length == 0;
    }

    /// <summary>
    /// Validates an outgoing message body: trimmed text, non-empty, at most 255 UTF-8 bytes.
    /// </summary>
    public static bool ValidateMessage(string? draft, out string text, out int bytes, out string error)
    {
        text = (draft ?? string.Empty).Trim();
        // Bytes are computed even for rejected text so the caller can show the count. For example,
        // 128 × 'ş' is 256 bytes, which is over the limit.
        bytes = Utf8Bytes(text);
        error = text.Length == 0
            ? "İleti boş."
            : bytes > PrivateConversationLimits.MaxMessageBytes
                ? "İleti çok uzun: " + bytes + "/" + PrivateConversationLimits.MaxMessageBytes + " bayt (UTF-8)."
                : string.Empty;
        return error.Length == 0;
    }

    public static int Utf8Bytes(string text) => Encoding.UTF8.GetByteCount(text);

    /// <summary>
    /// The conversation a received private message belongs to: the whisper counterpart
    /// (<see cref="ChatChannels.OutgoingWhisperTarget"/> for outgoing mirrors, the sender otherwise).
    /// Null when the message is not a private one or has no counterpart.
    /// </summary>
    public static string? ConversationNickOf(ChatView view)
    {
        // A null view, or any type code other than 2, gets no conversation.
        if (view is null || view.TypeCode != 2)
            return null;
        var counterpart = view.Outgoing ? ChatChannels.OutgoingWhisperTarget(view) : view.Sender;
        // An empty counterpart collapses to null, so no conversation is ever keyed by "".
        return string.IsNullOrEmpty(counterpart) ? null : counterpart;
    }
}

/// <summary>
/// One account profile's conversation state: its own conversation list and selection. Memory only.
/// </summary>
internal sealed class PrivateConversationStore
{
    public PrivateConversationStore(string key)
    {
        Key = key;
    }

    public string Key { get; set; }
    /// <summary>
    /// The dictionary uses the same ordinal comparer, so "Ali" and "ali" are separate keys.
    /// </summary>
    public Dictionary<string, PrivateConversation> ByNick { get; } = new(PrivateConversationNames.Comparer);
    /// <summary>
    /// Dictionary enumeration order is not guaranteed, so display order is kept in this list.
    /// </summary>
    public List<PrivateConversation> Order { get; } = new();
    public PrivateConversation? Selected { get; set; }
    public long LastUsed { get; set; }

    /// <summary>
    /// Recomputed on every read by walking every conversation in Order.
    /// </summary>
    public int MessageCount => Order.Sum(conversation => conversation.Messages.Count);
}
