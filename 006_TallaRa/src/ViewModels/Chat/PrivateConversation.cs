using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TallaRa.ViewModels.Chat;

/// <summary>
/// One player's open private conversation inside a session. Keyed by nickname with ordinal,
/// case-sensitive comparison: two nicknames that differ only in case are two different names.
/// Received messages are filed here by their whisper counterpart
/// (see <see cref="PrivateConversationNames.ConversationNickOf"/>).
/// </summary>
public sealed partial class PrivateConversation : ObservableObject
{
    internal PrivateConversation(string nick)
    {
        Nick = nick;
    }

    /// <summary>The conversation nickname, exactly as the player typed it (never re-cased).</summary>
    public string Nick { get; }

    public PrivateMessageList Messages { get; } = new();

    /// <summary>Sent bubbles still waiting for their server echo, in send order. An echo is
    /// matched to the oldest unclaimed, still-in-flight bubble with the same text, so a duplicate
    /// text does not steal an earlier bubble's verdict. Bubbles that no longer await an echo are
    /// pruned from the front on the next match.</summary>
    internal List<PrivateConversationMessage> AwaitingEcho { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnread), nameof(UnreadText), nameof(ToolTipText))]
    private int _unread;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LastTimeText), nameof(ToolTipText))]
    private DateTime? _lastMessageUtc;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ToolTipText))]
    private string _lastPreview = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DraftBytes), nameof(DraftBytesText), nameof(DraftTooLong))]
    private string _draft = string.Empty;

    [ObservableProperty]
    private string _sendStatus = string.Empty;

    public bool HasUnread => Unread > 0;

    /// <summary>
    /// Unread 150 shows "99+"; unread 99 shows "99".
    /// </summary>
    public string UnreadText => Unread > PrivateConversationLimits.UnreadDisplayCap
        ? PrivateConversationLimits.UnreadDisplayCap + "+"
        : Unread.ToString(CultureInfo.InvariantCulture);

    /// <summary>UTF-8 byte count of the trimmed draft (the server constraint).</summary>
    public int DraftBytes => PrivateConversationNames.Utf8Bytes(Draft.Trim());
    /// <summary>
    /// The draft "çay" counts 4 bytes (ç takes 2), shown as "4/255".
    /// </summary>
    public string DraftBytesText => $"{DraftBytes}/{PrivateConversationLimits.MaxMessageBytes}";
    public bool DraftTooLong => DraftBytes > PrivateConversationLimits.MaxMessageBytes;

    public string LastTimeText
    {
        get
        {
            if (LastMessageUtc is not { } t)
                return string.Empty;
            var local = t.ToLocalTime();
            // Local calendar days are compared: a message from today shows "HH:mm", an older one
            // shows "dd.MM".
            return local.Date == DateTime.Now.Date
                ? local.ToString("HH:mm", CultureInfo.InvariantCulture)
                : local.ToString("dd.MM", CultureInfo.InvariantCulture);
        }
    }

    public string ToolTipText
    {
        get
        {
            var tip = new System.Collections.Generic.List<string> { Nick };
            if (LastMessageUtc is { } t)
                tip.Add("son ileti " + t.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture));
            if (Unread > 0)
                tip.Add($"{Unread} okunmamış");
            var head = string.Join(" · ", tip);
            // The preview goes on its own line under the nick, time and unread header.
            return LastPreview.Length > 0 ? head + "\n" + LastPreview : head;
        }
    }

    internal void NoteLast(PrivateConversationMessage message)
    {
        LastMessageUtc = message.Utc;
        // The preview keeps the first 80 UTF-16 characters and adds an ellipsis. For example, a
        // 100-character text becomes 80 characters plus "…". Outgoing bubbles get the "→ " prefix,
        // which is why typed nicks may not start with '→'.
        var text = message.Text.Length > 80 ? message.Text[..80] + "…" : message.Text;
        LastPreview = (message.Outgoing ? "→ " : string.Empty) + text;
    }

    internal void ClearHistory()
    {
        Messages.Clear();
        // The pending-echo list is cleared as well, so an echo arriving after a clear finds
        // nothing and returns null.
        AwaitingEcho.Clear();
        Unread = 0;
        LastMessageUtc = null;
        LastPreview = string.Empty;
        SendStatus = string.Empty;
    }

    /// <summary>
    /// Takes the oldest unclaimed sent bubble matching the echo's text, pruning any bubble that no
    /// longer has a chance to be echoed (and so must never intercept an unrelated echo).
    /// </summary>
    internal PrivateConversationMessage? TakeAwaitingEcho(string text)
    {
        for (var i = 0; i < AwaitingEcho.Count; i++)
        {
            var candidate = AwaitingEcho[i];
            // Bubbles that no longer await an echo (echoed, rejected or not sent) are pruned only
            // up to the first match. Any behind the match stay until a later call.
            if (!candidate.AwaitsEcho)
            {
                // Decrementing i makes the next pass re-read the element that shifted into slot i;
                // without it the entry after each pruned one would be skipped.
                AwaitingEcho.RemoveAt(i--);
                continue;
            }

            if (string.Equals(candidate.Text, text, StringComparison.Ordinal))
            {
                // The claimed bubble leaves the list, so a second echo of the same text goes to
                // the next matching bubble.
                AwaitingEcho.RemoveAt(i);
                return candidate;
            }
        }

        return null;
    }
}
