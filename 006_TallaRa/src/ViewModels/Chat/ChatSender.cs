using System.Text;
using Alrorex.Shared.Game;
using Alrorex.Shared.Ipc;

namespace TallaRa.ViewModels.Chat;

/// <summary>
/// Agent answers reach the tracked list only through post. Observe and Tick update it directly.
/// </summary>
public sealed class ChatSender : IChatSender
{
    /// <summary>GGF_CHAT chat_packet.message[256] bound: at most 255 bytes for UTF-8.</summary>
    public const int MaxBytes = 255;

    /// <summary>Kendi gönderdiklerini geçmişte arayıp eşleştirmek için tutulan azami kayıt.</summary>
    public const int MaxEntries = 50;

    /// <summary>
    /// Agent iletimi kabul ettikten sonra Worker'ın eylem kaydında sonuç beklenen süre.
    /// Süre dolunca durum "yanıt alınamadı" olur; sonuç sonradan gelirse yine güncellenir.
    /// </summary>
    public static readonly TimeSpan ResultTimeout = TimeSpan.FromSeconds(60);

    /// <summary>Geçmiş kaydında arama gönderimden sonra bu kadar süre sürer.</summary>
    public static readonly TimeSpan WatchWindow = TimeSpan.FromMinutes(5);

    /// <summary>
    /// GGF_CHAT type_enm değerlerinden gönderimi desteklenenler.
    /// </summary>
    public static readonly IReadOnlySet<byte> SendableTypes = new HashSet<byte>
    {
        1, // Genel
        2, // Fısıltı
        4, // Parti
        5, // Guild
        16, // Akademi
    };

    private static readonly Encoding Utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
    private readonly System.Func<string> _connectionProblem;
    private readonly System.Func<Guid, GameActionArgs, Task<CommandResultMessage>> _transport;
    private readonly System.Action<System.Action> _post;
    private readonly System.Func<DateTime> _clock;
    private readonly List<Tracked> _tracked = [];

    public ChatSender(
        System.Func<string> connectionProblem,
        System.Func<Guid, GameActionArgs, Task<CommandResultMessage>> transport,
        System.Action<System.Action> post,
        System.Func<DateTime>? clock = null)
    {
        _connectionProblem = connectionProblem;
        _transport = transport;
        _post = post;
        // The default clock is UTC. Every deadline here is computed from this one clock, so an
        // injected clock must be used for all of them.
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    public event System.Action? PendingChanged;

    /// <summary>Geçmiş kayıtlarından biri hâlâ sonuç bekliyorsa true (chat yenilemesi bunu kullanır).</summary>
    public bool HasPending
    {
        get
        {
            DateTime now = _clock();
            // True only for entries that are not final and are still inside the watch window. It
            // turns false when the window passes, even if Tick has not run.
            return _tracked.Any(t => t.Watching(now));
        }
    }

    /// <summary>Metnin UTF-8 bayt sayısı (sınır için; karakter sayısı değil).</summary>
    public static int ByteCount(string? text) => Utf8.GetByteCount(text ?? string.Empty);

    /// <summary>
    /// Kanal destekleniyorsa, fısıltıda alıcı verilmişse ve bağlantı sorunu yoksa gönderilebilir.
    /// </summary>
    public bool CanSend(byte typeCode, string receiver, out string reason)
    {
        // Problem returns null when sending is possible, so reason is never null.
        reason = Problem(typeCode, receiver) ?? string.Empty;
        return reason.Length == 0;
    }

    private string? Problem(byte typeCode, string receiver)
    {
        if (!SendableTypes.Contains(typeCode))
        {
            return "'" + TypeName(typeCode) + "' kanalına gönderim desteklenmiyor (yalnız Genel, Fısıltı, Parti, Guild, Akademi).";
        }

        // Type 2 is the whisper channel, the only one that needs a receiver.
        if (typeCode == 2 && string.IsNullOrWhiteSpace(receiver))
        {
            return "Fısıltı için alıcı adı gerekli.";
        }

        // This is checked last, so channel and receiver problems are reported before connection
        // problems.
        return _connectionProblem();
    }

    public ChatSendEntry Send(byte typeCode, string receiver, string text)
    {
        DateTime now = _clock();
        // The byte limit applies to the trimmed text.
        string trimmed = (text ?? string.Empty).Trim();
        // The receiver is kept only for whispers. A null whisper receiver becomes empty and
        // Problem refuses it.
        string? normalizedReceiver = typeCode == 2
            ? (receiver?.Trim() ?? string.Empty)
            : null;

        var entry = new ChatSendEntry(Guid.NewGuid(), typeCode, normalizedReceiver, trimmed, now);
        var tracked = new Tracked(entry, now + WatchWindow);

        int byteCount = ByteCount(trimmed);
        // The checks run in order: empty, then size, then channel, receiver and connection. For
        // example, 128 'ş' characters are 256 UTF-8 bytes and are refused. A null receiver on
        // other channels passes, because Problem reads it only for type 2.
        string? refusal = trimmed.Length == 0
            ? "ileti boş."
            : byteCount > MaxBytes
                ? $"ileti {byteCount} bayt; en çok {MaxBytes} bayt (UTF-8) gönderilebilir."
                : Problem(typeCode, normalizedReceiver!);

        // Refused sends are remembered too, so they show in the history. Adding one may evict an
        // older entry.
        Remember(tracked);

        if (refusal is not null)
        {
            // Final keeps OnAgentResult, Observe and Tick from changing a refused entry.
            tracked.Final = true;
            entry.Detail = "Gönderilmedi: " + refusal;
            entry.State = ChatSendState.NotSent;
            return entry;
        }

        entry.Detail = "Yerel kuyrukta; Agent'a iletiliyor.";

        Task<CommandResultMessage> task;
        // A transport that throws synchronously becomes a faulted task. Both kinds of failure
        // therefore reach OnAgentResult the same way.
        try
        {
            task = _transport(entry.Id, new GameActionArgs
            {
                ChatType = typeCode,
                Text = trimmed,
                Receiver = normalizedReceiver,
            });
        }
        catch (Exception ex)
        {
            task = Task.FromException<CommandResultMessage>(ex);
        }

        // The continuation only hands OnAgentResult to post. The task's result or exception is
        // read there, which also observes a faulted task.
        task.ContinueWith(
            _ => _post(() => OnAgentResult(tracked, task)),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

        PendingChanged?.Invoke();
        return entry;
    }

    private void OnAgentResult(Tracked t, Task<CommandResultMessage> task)
    {
        // Observe may already have applied an action-log result, or the watch window may have
        // closed. A late agent answer must not overwrite that.
        if (t.Final)
        {
            return;
        }

        // Accepted only means the command moved on. ForwardedUtc starts the ResultTimeout count
        // used by Tick.
        if (task.IsCompletedSuccessfully && task.Result.Accepted)
        {
            // Agent kabul etmiş = komut boru hattında ilerledi; sunucunun ileti
            // üzerindeki kabul/red kararı Worker'ın eylem kaydından gelir.
            t.ForwardedUtc = _clock();
            t.Entry.Detail = "Agent komutu kabul etti ve Worker'a iletti; sunucu sonucu eylem kaydından bekleniyor (iletildi başarı değildir).";
            t.Entry.State = ChatSendState.Forwarded;
        }
        else
        {
            // A cancelled task has no exception, hence the fallback text. Final stays false, so an
            // action-log result for the same id can still replace this state within the watch
            // window.
            string reason = task.IsCompletedSuccessfully
                ? task.Result.Message
                : task.Exception?.GetBaseException().Message ?? "iletim iptal edildi";
            t.Entry.Detail = "Agent'a iletilemedi: " + reason;
            t.Entry.State = ChatSendState.NotSent;
        }

        PendingChanged?.Invoke();
    }

    /// <summary>
    /// Worker eylem kaydındaki sonuçları komut kimliği eşleşen bekleyen gönderimlere bağlar.
    /// </summary>
    public void Observe(IReadOnlyList<ActionView> actions)
    {
        if (actions is null || actions.Count == 0 || _tracked.Count == 0)
        {
            return;
        }

        bool dirty = false;
        foreach (Tracked t in _tracked)
        {
            if (t.Final)
            {
                continue;
            }

            // Scanning from the end applies the last action in the list with this command id.
            for (int i = actions.Count - 1; i >= 0; i--)
            {
                if (actions[i].CommandId == t.Entry.Id)
                {
                    // Apply marks the entry final, even after a timeout made it NoReply, so a late
                    // result is applied only once.
                    Apply(t, actions[i]);
                    dirty = true;
                    break;
                }
            }
        }

        if (dirty)
        {
            PendingChanged?.Invoke();
        }
    }

    /// <summary>Zaman aşımlarını işler.</summary>
    public void Tick()
    {
        DateTime now = _clock();
        bool dirty = false;
        foreach (Tracked t in _tracked)
        {
            if (t.Final)
            {
                continue;
            }

            // Only Forwarded entries time out. The new NoReply state stops this from firing again,
            // and the entry stays open for a late result. Example: forwarded at 10 s, NoReply at
            // 70 s, still updatable until 300 s after sending.
            if (t.Entry.State == ChatSendState.Forwarded
                && t.ForwardedUtc is not null
                && now - t.ForwardedUtc.Value >= ResultTimeout)
            {
                t.Entry.Detail =
                    ResultTimeout.TotalSeconds.ToString("0") + " sn içinde Worker eylem kaydında sonuç yok (ileti gitmemiş de olabilir, sunucu almış da); " +
                    "sonuç sonradan gelirse güncellenir.";
                t.Entry.State = ChatSendState.NoReply;
                dirty = true;
            }

            // After the watch window, nothing changes the entry.
            if (now >= t.WatchUntilUtc)
            {
                t.Final = true;
                dirty = true;
            }
        }

        if (dirty)
        {
            PendingChanged?.Invoke();
        }
    }

    /// <summary>Eylem kaydının ilişkilendirme sonucunu gönderim durumuna eşler: kabul = sunucu
    /// iletiyi kabul etti, red = sunucu reddetti, yanıt yok = pencere içinde cevap gelmedi,
    /// istemci reddi = gönderilmedi; bağlanamayan sonuç kabul sayılmaz.</summary>
    internal static (ChatSendState state, string detail) Map(ActionView a)
    {
        string suffix = " (eylem kaydı #" + a.Id + ")";
        // Any other correlation falls to NoReply, so an unmatched result is never shown as
        // accepted.
        return a.Correlation switch
        {
            ActionCorrelation.Accepted => (ChatSendState.Accepted, a.Result + suffix),
            ActionCorrelation.Rejected => (ChatSendState.Rejected, a.Result + suffix),
            ActionCorrelation.NoResponse => (ChatSendState.NoReply, a.Result + suffix),
            ActionCorrelation.NotSent => (ChatSendState.NotSent, a.Result + suffix),
            _ => (
                ChatSendState.NoReply,
                "Sonuç bu isteğe tekil bağlanamadı (ilişkilendirilemedi; kabul sayılmadı): " + a.Result
                    + (a.CorrelationNote.Length == 0 ? string.Empty : " · " + a.CorrelationNote) + suffix),
        };
    }

    private static void Apply(Tracked t, ActionView a)
    {
        t.Final = true;
        (ChatSendState state, string detail) = Map(a);
        t.Entry.Detail = detail;
        t.Entry.State = state;
    }

    private void Remember(Tracked t)
    {
        _tracked.Add(t);
        // If all 50 entries are pending, the oldest pending one is dropped. Observe and Tick never
        // see it again, though its agent callback still updates the entry.
        while (_tracked.Count > MaxEntries)
        {
            // Önce final olanı at; yoksa en eskisini.
            int drop = _tracked.FindIndex(x => x.Final);
            _tracked.RemoveAt(drop >= 0 ? drop : 0);
        }
    }

    /// <summary>GGF_CHAT türünün gösterim adı.</summary>
    public static string TypeName(byte type) => ChatView.TypeName(type);

    /// <summary>Gönderim durumunun gösterim metni.</summary>
    public static string StateText(ChatSendState state) => state switch
    {
        ChatSendState.Queued => "sırada (yerel)",
        ChatSendState.Forwarded => "Agent'a iletildi, sonuç bekleniyor",
        ChatSendState.Accepted => "sunucu kabul etti",
        ChatSendState.Rejected => "sunucu reddetti",
        ChatSendState.NoReply => "yanıt alınamadı",
        _ => "gönderilmedi",
    };

    /// <summary>
    /// A final entry's state is settled, and Observe, Tick and OnAgentResult skip it.
    /// </summary>
    private sealed class Tracked
    {
        public Tracked(ChatSendEntry entry, DateTime watchUntilUtc)
        {
            Entry = entry;
            WatchUntilUtc = watchUntilUtc;
        }

        public ChatSendEntry Entry { get; }

        public DateTime WatchUntilUtc { get; }

        public DateTime? ForwardedUtc { get; set; }

        public bool Final { get; set; }

        public bool Watching(DateTime now) => !Final && now < WatchUntilUtc;
    }
}
