using Alrorex.Shared.Game;

namespace TallaRa.ViewModels.Chat;

/// <summary>
/// The chat model of the Worker pane, shared by the pane and the viewer window: one
/// bounded history per tab, fed by the chat lists the pane reads, outgoing chat and
/// send results.
/// </summary>
public sealed class ChatBoard
{
    /// <summary>
    /// Decides which entries of each observed list are new. It is reset only together with the
    /// channel history, so a list is never compared against another session's lines.
    /// </summary>
    private readonly ChatStream _stream = new();
    private IChatSender? _sender;
    private System.Func<string, bool> _isBlocked = _ => false;
    private IPrivateMessageSink? _sink;
    /// <summary>
    /// Line number source. ResetHistory never resets it, so lines of a new session keep counting up
    /// from the last one and never reuse a number from a cleared history.
    /// </summary>
    private long _seq;
    private string _search = string.Empty;

    public ChatBoard()
    {
        All = new ChatChannelViewModel(this, ChatTab.All, Title(ChatTab.All));
        General = new ChatChannelViewModel(this, ChatTab.General, Title(ChatTab.General));
        Global = new ChatChannelViewModel(this, ChatTab.Global, Title(ChatTab.Global));
        Guild = new ChatChannelViewModel(this, ChatTab.Guild, Title(ChatTab.Guild));
        Union = new ChatChannelViewModel(this, ChatTab.Union, Title(ChatTab.Union));
        Party = new ChatChannelViewModel(this, ChatTab.Party, Title(ChatTab.Party));
        GmNotice = new ChatChannelViewModel(this, ChatTab.GmNotice, Title(ChatTab.GmNotice));
        // Flush, ResetHistory, Search and InvalidateFilter all walk this array, so a channel left
        // out of it is never cleared, rebuilt or flushed.
        Channels = new[] { All, General, Global, Guild, Union, Party, GmNotice };
    }

    public const string LongNote =
        "Gelen iletiler 0x3026 (ALROREX: 2 bayt uzunluk + UTF-8, canlı kayıtla doğrulandı). " +
        "Canlı oyun kayıtlarında görülen türler: 1 Genel, 2 Fısıltı, 6 Global ve 19 (anlamı " +
        "bilinmiyor, yalnız Tümü'de). 3 GM, 4 Parti, 5 Guild, 7 Duyuru, 11 Birlik kaynak koddan " +
        "eşlenir; canlı görülmedi. Sekmesi olmayan ya da bilinmeyen tür yalnız Tümü'de gösterilir. " +
        "Gönderim yalnız sizin yazıp Gönder/Enter'a bastığınız ileti için (motor kendiliğinden " +
        "ileti göndermez): Genel, Party, Guild ve Özel Mesaj sekmelerinden. Durum: sırada → " +
        "Agent'a iletildi (başarı değil) → sunucu kabul etti / reddetti / yanıt alınamadı (Worker " +
        "eylem kaydındaki komut kimliğiyle eşlenir; eşlenemezse kabul sayılmaz). Gönderim biçimi " +
        "(0x7025) ALROREX'da canlı doğrulanmadı. Geçmiş bu pencerede tutulur (kanal başına en çok " +
        "1000 ileti); pencere kapanınca silinir, Worker yeniden başlayınca korunur.";

    public ChatChannelViewModel All { get; }
    public ChatChannelViewModel General { get; }
    public ChatChannelViewModel Global { get; }
    public ChatChannelViewModel Guild { get; }
    public ChatChannelViewModel Union { get; }
    public ChatChannelViewModel Party { get; }
    public ChatChannelViewModel GmNotice { get; }
    public IReadOnlyList<ChatChannelViewModel> Channels { get; }

    /// <summary>The game's current session: the history hangs on it, so a new session
    /// clears it. Null until the worker has been seen.</summary>
    public string? SessionKey { get; private set; }

    /// <summary>The step of the last observed list: diagnostics for the pane's chat
    /// status.</summary>
    internal ChatStreamStep LastStep { get; private set; }
    /// <summary>Lists that did not continue the previously observed one.</summary>
    internal int UnrelatedCount { get; private set; }

    /// <summary>The context menu's block request; it goes through the same confirmation
    /// as the block button (game data is written).</summary>
    internal System.Action<ChatLine>? BlockRequested { get; set; }

    internal void Attach(
        IChatSender? sender,
        System.Func<string, bool> isBlocked,
        IPrivateMessageSink? sink)
    {
        _sender = sender;
        _isBlocked = isBlocked;
        _sink = sink;
        // Cached answers came from the previous predicate and would otherwise outlive it.
        _blockedCache.Clear();
    }

    /// <summary>The private-message log follows whichever worker is displayed: the mapped
    /// worker's file changes only with the board's worker.</summary>
    internal void UseSink(IPrivateMessageSink sink)
    {
        _sink = sink;
        // A sink swapped in mid-session starts on the current session at once. Before the first
        // Observe there is no key, and Observe resets it instead.
        if (SessionKey is { } key)
            sink.Reset(key);
    }

    /// <summary>
    /// First throws when ChatChannels.Tabs has no entry for the tab. The constructor calls this for
    /// all seven tabs, so a missing entry fails construction.
    /// </summary>
    public static string Title(ChatTab tab) =>
        ChatChannels.Tabs.First(t => t.Tab == tab).Title;

    public ChatChannelViewModel? ChannelOf(ChatTab? tab) => tab switch
    {
        ChatTab.All => All,
        ChatTab.General => General,
        ChatTab.Global => Global,
        ChatTab.Guild => Guild,
        ChatTab.Union => Union,
        ChatTab.Party => Party,
        ChatTab.GmNotice => GmNotice,
        _ => null,
    };

    /// <summary>The active channel's tooltip: where the send button goes and what that
    /// can fail on, for Tümü as well.</summary>
    public static string SendToolTip(ChatTab tab) => tab switch
    {
        ChatTab.All => "Tümü bir kanal değildir: göndermek için Genel, Party, Guild ya da Özel Mesaj sekmesini seçin.",
        ChatTab.Global => "Global gönderilmez: Global iletisi eşya harcar ve ALROREX'daki gönderim biçimi doğrulanmadı (motor da reddeder).",
        ChatTab.Union => "Union (Birlik) sohbetine gönderilmez: motor bu türü göndermiyor (önekli biçim doğrulanmadı).",
        ChatTab.GmNotice => "GM sohbeti ve duyurular yalnız sunucudan gelir; bu sekmeden gönderilemez.",
        _ => $"{Title(tab)} kanalına gönderir (0x7025 tür {ChatChannels.SendTypeOf(tab)}). Enter ya da Gönder; en çok 255 bayt (UTF-8). "
             + "Oturum oyunda olmalı. Sonuç: Agent'a iletildi → sunucu kabul etti / reddetti / yanıt alınamadı (Worker eylem kaydından).",
    };

    /// <summary>Ingests list updates read by the pane. Every tab's channel model gets the
    /// new lines; push-to-list decisions are up to the caller. Private messages go to the
    /// worker-scoped log when the sink is set; a seed (the first list of a session) counts
    /// nothing as unread.</summary>
    internal ChatStreamResult Observe(
        System.Collections.Generic.IReadOnlyList<ChatView> list,
        string sessionKey,
        bool seed,
        ChatTab? viewing)
    {
        // A changed key clears the stream and every channel before the new list is read, so the
        // first list of a new session is not diffed against the old one. The first key ever seen
        // has nothing to clear.
        if (!string.Equals(sessionKey, SessionKey, System.StringComparison.Ordinal))
        {
            bool first = SessionKey is null;
            SessionKey = sessionKey;
            if (!first)
                ResetHistory();
            // The sink is reset on the very first session as well, not only on a change.
            _sink?.Reset(sessionKey);
        }
        var result = _stream.Next(list);
        LastStep = result.Step;
        // Counts mismatched lists for the status display; nothing else depends on it.
        if (result.Step == ChatStreamStep.Unrelated)
            UnrelatedCount++;
        if (result.Fresh.Count > 0)
            Ingest(result.Fresh, seed, viewing);
        return result;
    }

    private void Ingest(IReadOnlyList<ChatView> fresh, bool seed, ChatTab? viewing)
    {
        List<ChatView>? persist = null;
        foreach (var view in fresh)
        {
            // Pre-increment: the first line ever ingested is numbered 1.
            var line = new ChatLine(++_seq, view);
            // Hidden lines are still stored. They are only excluded from unread counts and the
            // private log here, and from display at flush through IsShown.
            bool hidden = IsHidden(view);
            // All gets every line; the line's own tab counts it as unread only when it is
            // live, incoming, shown and not in view.
            All.AddToModel(line, false);
            var home = ChannelOf(line.Tab);
            // A line whose tab is All is stored only once.
            if (home is not null && home != All)
                home.AddToModel(line, !seed && !view.Outgoing && !hidden && viewing != line.Tab);
            // Type 2: private message.
            if (view.TypeCode == 2 && !hidden)
                (persist ??= new()).Add(view);
        }
        // The sink gets one call per batch, and only when the batch holds at least one private
        // message.
        if (persist is not null)
            _sink?.Add(persist);
    }

    private void ResetHistory()
    {
        _stream.Reset();
        foreach (var c in Channels)
            c.ClearModel();
    }

    private bool IsHidden(ChatView view)
    {
        // Own-block filters incoming speech only: own outgoing lines and system notices
        // are never subject to it and is_blocked is never asked for them.
        if (!view.Outgoing && view.TypeCode is not 3 and not 7 && IsBlocked(view.Sender))
            return true;
        return false;
    }

    // The installed predicate is asked per visible line per pass, so answers stay cached
    // and are cleared with the predicate.
    private readonly Dictionary<string, bool> _blockedCache = new(System.StringComparer.Ordinal);

    private bool IsBlocked(string sender)
    {
        if (_blockedCache.TryGetValue(sender, out bool hit))
            return hit;
        hit = _isBlocked(sender);
        // The whole cache is dropped at the cap instead of evicting single entries. For example,
        // the 4097th distinct sender empties it and becomes its only entry, and earlier senders
        // are asked again.
        if (_blockedCache.Count >= 4096)
            _blockedCache.Clear();
        _blockedCache[sender] = hit;
        return hit;
    }

    /// <summary>
    /// The block filter runs first, so a blocked line stays hidden even when it matches the search.
    /// </summary>
    internal bool IsShown(ChatLine line) => !IsHidden(line.View) && Matches(line);

    private bool Matches(ChatLine line)
    {
        if (_search.Length == 0)
            return true;
        // The query matches either the message or the sender, case-insensitively under the current
        // culture.
        return line.View.Message.Contains(_search, System.StringComparison.CurrentCultureIgnoreCase)
            || line.View.Sender.Contains(_search, System.StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>The search editor's state, per keystroke: no lines change, every channel
    /// rebuilds its visible view at the next flush. Empty text shows everything.</summary>
    public string Search
    {
        get => _search;
        set
        {
            // Null counts as empty, and trimming means typing only a trailing space does not
            // trigger a rebuild of every channel.
            var query = (value ?? string.Empty).Trim();
            if (query == _search)
                return;
            _search = query;
            foreach (var c in Channels)
                c.MarkRebuild();
        }
    }

    /// <summary>Block toggles, friend-list refreshes and restored state may change what
    /// ignore returns for a sender: every visible line is re-asked, and an open tab
    /// rebuilds even with no interface event of its own.</summary>
    internal void InvalidateFilter()
    {
        _blockedCache.Clear();
        foreach (var c in Channels)
            c.MarkRebuild();
    }

    /// <summary>Publishes what the display's turn collected for its active tab, clearing
    /// that tab's unread counter while it stays in view. The return value tells the
    /// display what the turn did to the pane's own rows.</summary>
    internal ListSync Flush(ChatTab? viewing)
    {
        // The viewed tab is marked seen before its flush, so lines published in this turn do not
        // add to its unread count.
        ChannelOf(viewing)?.MarkSeen();
        var combined = ListSync.Unchanged;
        foreach (var c in Channels)
        {
            var sync = c.Flush(IsShown);
            // Rebuilt outranks InPlace, which outranks Unchanged. For example, channels returning
            // InPlace, Rebuilt and Unchanged combine to Rebuilt.
            if (sync == ListSync.Rebuilt || (sync == ListSync.InPlace && combined == ListSync.Unchanged))
                combined = sync;
        }
        return combined;
    }

    /// <summary>Called when a channel's content becomes visible (tab switch, window
    /// reopen): opening a tab is proof of attention.</summary>
    internal void SetViewing(ChatTab? viewing)
    {
        var channel = ChannelOf(viewing);
        if (channel is not null)
        {
            channel.MarkSeen();
            // Unlike Flush, a tab switch also zeroes the unread counter directly.
            channel.Unread = 0;
        }
    }

    internal void ClearChannel(ChatChannelViewModel channel)
    {
        channel.ClearModel();
        // Flushed at once so the emptied list shows without waiting for the display's next turn.
        channel.Flush(IsShown);
    }

    internal void RequestBlock(ChatLine line) => BlockRequested?.Invoke(line);

    internal ChatSendEntry? Send(ChatChannelViewModel channel)
    {
        // No send is attempted without an attached sender or a channel SendType. The null return
        // leaves LastSend untouched.
        if (_sender is not { } sender || channel.SendType is not { } type)
            return null;
        var entry = sender.Send(type, null, channel.Draft);
        // Kept on the channel so its send status can follow this entry.
        channel.LastSend = entry;
        return entry;
    }
}
