using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels.Chat;

/// <summary>
/// One run inside a private-conversation bubble. <see cref="IsItemLink"/> is true only for runs of
/// the engine's item-link stand-in (<see cref="PrivateConversationMessage.ItemLinkToken"/>).
/// </summary>
public sealed record PrivateMessageSegment(string Text, bool IsItemLink);

/// <summary>One bubble in a conversation.</summary>
public sealed partial class PrivateConversationMessage : ObservableObject
{
    /// <summary>
    /// The engine's rendering of a private 0x30CF item link; the item data in the frame is never decoded.
    /// </summary>
    public const string ItemLinkToken = "[eşya bağlantısı]";

    /// <summary>Tooltip wording of the link run (factual: no item name, owner or data — the 0x30CF payload is not decoded).</summary>
    public const string ItemLinkTip =
        "Oyuncu bir eşya bağlantısı paylaştı. Bağlantının eşya verisi (0x30CF) ayrıştırılmadığı için eşya adı gösterilmez; metin motorun verdiği gibidir.";

    /// <summary>
    /// Both caches fill on first read and never reset. Text, Origin and Utc are fixed at
    /// construction, so the cached values cannot go stale.
    /// </summary>
    private IReadOnlyList<PrivateMessageSegment>? _segments;
    private string? _timeText;

    private PrivateConversationMessage(
        PrivateMessageOrigin origin,
        DateTime utc,
        string text,
        ChatSendEntry? entry,
        ChatSendState? state,
        string detail)
    {
        Origin = origin;
        Utc = utc;
        Text = text;
        Entry = entry;
        _state = state;
        _stateDetail = detail;
    }

    public PrivateMessageOrigin Origin { get; }

    /// <summary>UTC timestamp (send moment for outgoing bubbles, parse moment for incoming and snapshot ones).</summary>
    public DateTime Utc { get; }

    public string Text { get; }

    /// <summary>
    /// SnapshotOutgoing counts as outgoing as well as Sent.
    /// </summary>
    public bool Outgoing => Origin != PrivateMessageOrigin.Incoming;

    /// <summary>The queued send this bubble shows; null for incoming and snapshot-recovered bubbles.</summary>
    public ChatSendEntry? Entry { get; }

    /// <summary>
    /// The server echoed this text in an outgoing whisper record. True means the engine
    /// delivered it, not that the player opened it.
    /// </summary>
    public bool Echoed { get; private set; }

    /// <summary>
    /// The local time is formatted once; a later change of the machine's time zone does not
    /// reformat it.
    /// </summary>
    public string TimeText => _timeText ??= Utc.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// The bubble's text pre-split into runs: plain runs and runs of the item-link token.
    /// Computed once and reused.
    /// </summary>
    public IReadOnlyList<PrivateMessageSegment> Segments => _segments ??= Split(Text, Origin == PrivateMessageOrigin.Incoming);

    /// <summary>True when an incoming body carries the engine's item-link token.</summary>
    public bool HasItemLink => Origin == PrivateMessageOrigin.Incoming && Text.Contains(ItemLinkToken, StringComparison.Ordinal);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StateText), nameof(StateTone), nameof(AccessibleText))]
    private ChatSendState? _state;

    [ObservableProperty]
    private string _stateDetail;

    /// <summary>Turkish wording for a send state; empty for an incoming message's null state.</summary>
    public static string StateName(ChatSendState? state) => state switch
    {
        ChatSendState.Queued => "Kuyrukta",
        ChatSendState.Forwarded => "İletildi",
        ChatSendState.Accepted => "Kabul",
        ChatSendState.Rejected => "Reddedildi",
        ChatSendState.NoReply => "Yanıt yok",
        ChatSendState.NotSent => "Gönderilmedi",
        _ => string.Empty
    };

    public string StateText => StateName(State);

    /// <summary>0 none, 1 accepted (green), 2 no reply (yellow), 3 rejected/not sent (red).</summary>
    public int StateTone => State switch
    {
        ChatSendState.Accepted => 1,
        ChatSendState.NoReply => 2,
        ChatSendState.Rejected or ChatSendState.NotSent => 3,
        _ => 0
    };

    public string AccessibleText =>
        $"{TimeText} {(Outgoing ? "giden" : "gelen")}: {Text}" + (State is { } state ? " (" + StateText + ")" : string.Empty);

    /// <summary>This bubble still has a chance to be matched against a server echo.</summary>
    internal bool AwaitsEcho => Origin == PrivateMessageOrigin.Sent &&
        !Echoed &&
        State is not (ChatSendState.Rejected or ChatSendState.NotSent);

    /// <summary>
    /// A null body becomes empty text. The null state gives an empty StateText and StateTone 0.
    /// </summary>
    internal static PrivateConversationMessage Incoming(ChatView view) =>
        new(PrivateMessageOrigin.Incoming, view.Utc, view.Message ?? string.Empty, entry: null, state: null, string.Empty);

    /// <summary>
    /// Snapshot bubbles start echoed and accepted with no Entry. So AwaitsEcho is false for them,
    /// and ApplyEntry returns at once.
    /// </summary>
    internal static PrivateConversationMessage FromSnapshot(ChatView view) =>
        new(PrivateMessageOrigin.SnapshotOutgoing, view.Utc, view.Message ?? string.Empty, entry: null,
            ChatSendState.Accepted,
            "Sunucu kabul etti (anlık görüntüdeki giden fısıltı kaydı).")
        { Echoed = true };

    /// <summary>
    /// Utc is the queue time, not a server time. The state is copied once here; later queue changes
    /// arrive only through ApplyEntry.
    /// </summary>
    internal static PrivateConversationMessage FromSend(ChatSendEntry entry, string text) =>
        new(PrivateMessageOrigin.Sent, entry.QueuedUtc, text, entry, entry.State, entry.Detail ?? string.Empty);

    /// <summary>
    /// Copies the send record's fate into the bubble — unless the bubble was already echoed and
    /// the record would downgrade it with a non-accepted state. The record's detail text is still
    /// shown when the bubble has none.
    /// </summary>
    internal void ApplyEntry()
    {
        if (Entry is null)
            return;
        var state = Entry.State;
        var detail = Entry.Detail ?? string.Empty;
        // Once the server has echoed, a later queue verdict such as NoReply or Rejected cannot
        // downgrade the bubble; only a missing detail text is filled in.
        if (Echoed && state is not ChatSendState.Accepted)
        {
            if (detail.Length > 0 && StateDetail.Length == 0)
                StateDetail = detail;
            return;
        }

        // While not echoed, the record wins outright, including an empty detail replacing an
        // earlier one.
        State = state;
        StateDetail = detail;
    }

    /// <summary>
    /// The server echoed this text: the engine delivered the whisper. Outranks the client's own
    /// queue decisions.
    /// </summary>
    internal void MarkEchoed()
    {
        // Setting Echoed first turns AwaitsEcho false from here on and arms the downgrade guard in
        // ApplyEntry.
        Echoed = true;
        if (State.GetValueOrDefault() != ChatSendState.Accepted)
        {
            State = ChatSendState.Accepted;
            // An earlier detail is kept only if the queue record itself says Accepted. Otherwise a
            // stale detail, such as a no-reply note, would sit under an Accepted label.
            if (StateDetail.Length == 0 || Entry?.State != ChatSendState.Accepted)
                StateDetail = "Sunucu kabul etti (giden fısıltı anlık görüntüde göründü).";
        }
    }

    /// <summary>
    /// Splits at each item-link token without dropping a character of the text; plain gaps and whole links
    /// are the two segment kinds. A bubble without the token, or an outgoing one, is one plain segment.
    /// </summary>
    internal static IReadOnlyList<PrivateMessageSegment> Split(string text, bool incoming)
    {
        // Outgoing text is never split, even when the player typed the token text literally.
        if (!incoming || !text.Contains(ItemLinkToken, StringComparison.Ordinal))
            return new[] { new PrivateMessageSegment(text, IsItemLink: false) };

        var runs = new List<PrivateMessageSegment>();
        var pos = 0;
        int hit;
        while ((hit = text.IndexOf(ItemLinkToken, pos, StringComparison.Ordinal)) >= 0)
        {
            // Empty gaps are skipped: "a" + token + token + "b" yields "a", link, link, "b".
            if (hit > pos)
                runs.Add(new PrivateMessageSegment(text[pos..hit], IsItemLink: false));
            runs.Add(new PrivateMessageSegment(ItemLinkToken, IsItemLink: true));
            // The search resumes after the whole token, so matches cannot overlap. Because the
            // token is non-empty, pos always advances and the loop ends.
            pos = hit + ItemLinkToken.Length;
        }

        // Trailing text after the last token becomes the final plain run.
        if (pos < text.Length)
            runs.Add(new PrivateMessageSegment(text[pos..], IsItemLink: false));
        return runs;
    }
}
