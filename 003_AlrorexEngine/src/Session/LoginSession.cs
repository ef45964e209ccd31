/*
 * Runs one login attempt for one profile and returns a SessionOutcome that says how it ended.
 * RunAsync first runs the gateway phase: it resolves gateway candidates, connects directly or
 * through SOCKS5, then does the version check, the shard list and authentication, with an optional
 * secondary password and server queue, and ends with an AgentRedirect. The agent phase then
 * authenticates, picks a character (asking the chooser when the profile name is missing), collects
 * the character data and stays in the in-game loop until a stop request, a 0x300A or a dropped
 * connection. Every stage reports to the ISessionSink and fills the shared fields _close,
 * _journal, _game, _inGameSince and _closeInfo, which error handling and cleanup read later.
 * RunAsync and Fail turn exceptions from any stage into a SessionError.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Alrorex.Engine.Game;
using Alrorex.Engine.Net;
using Alrorex.Engine.Login;
using Alrorex.GameData;
using Alrorex.Protocol;
using Alrorex.Shared;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Session;

/// <summary>
/// One attempt to log in with one profile:
/// gateway → agent server → character list → selection → character data → in game → logout.
/// </summary>
public sealed partial class LoginSession
{
    /// <summary>
    /// Holds what a successful gateway login yields: the token that AgentAuthRequest passes to the
    /// agent, the agent endpoint, and the trimmed shard name used in logs and in the game session.
    /// </summary>
    private sealed record AgentRedirect(uint Token, string Host, ushort Port, string ServerName);
    /// <summary>
    /// Wraps a CharacterNotFound error so the local NotFound helper in AwaitCharacterChoiceAsync
    /// can build it in one expression; Failure turns it into a SessionFailure that can be thrown.
    /// </summary>
    private readonly record struct NotFoundError(SessionError Error)
    {
        public SessionFailure Failure => new(Error);
    }

    /// <summary>
    /// ConnectAsync compares the role against GatewayRole to pick gateway or agent timeouts and to
    /// decide whether stage timings are recorded; any other value is treated as the agent.
    /// </summary>
    private const string GatewayRole = "Gateway";
    private const string AgentRole = "Agent";

    private readonly SessionProfile _profile;
    private readonly GameClientInfo _client;
    private readonly byte[] _mac;
    private readonly ISessionSink _sink;
    /// <summary>
    /// Timeouts and intervals for every wait in the session; the constructor falls back to a
    /// default SessionTimings when none is given.
    /// </summary>
    private readonly SessionTimings _t;
    private readonly ICharacterChooser? _chooser;
    private readonly IGameHost? _gameHost;
    /// <summary>
    /// Both Record and the public Timings getter lock on this list, so readers always get a copy
    /// and never see the live list while it grows.
    /// </summary>
    private readonly List<StageTiming> _timings = [];
    /// <summary>
    /// Elapsed time in the gateway queue, refreshed on each pass of WaitInQueueAsync and used in
    /// its status line and messages.
    /// </summary>
    private long _queueMs;
    /// <summary>
    /// Set when InGameLoopAsync starts; once it has a value, Fail reports Disconnected instead of
    /// Failed and a ServerDropped summary reads as a lost connection.
    /// </summary>
    private DateTime? _inGameSince;
    /// <summary>
    /// Makes ReportXigncode notify the sink only for the first 0x2110 challenge of the session.
    /// </summary>
    private bool _xigncodeReported;
    /// <summary>
    /// Set by Brief for any Error-level summary; Fail then skips its generic summary so the more
    /// specific one already shown stays the last.
    /// </summary>
    private bool _briefed;
    /// <summary>
    /// Concatenated 0x3013 payloads stored by WaitForCharacterDataAsync; AttachGameAsync does
    /// nothing while this is null.
    /// </summary>
    private byte[]? _characterData;
    /// <summary>
    /// Set only when the parsed character name matches the selection; the finally block in
    /// RunAgentConnectionAsync detaches and disposes it.
    /// </summary>
    private GameSession? _game;
    private readonly SecretRedactor _redactor;
    /// <summary>
    /// Created in RunAgentAsync as soon as the agent connection exists; NoteConnection, the
    /// keep-alive code and PublishClose all go through it.
    /// </summary>
    private ConnectionCloseRecorder? _close;
    private PacketJournal? _journal;
    /// <summary>
    /// Set once by PublishClose; its presence makes later PublishClose calls do nothing and feeds
    /// the ServerDropped message and DetachReason.
    /// </summary>
    private ConnectionCloseInfo? _closeInfo;
    /// <summary>
    /// Latest known state of the graceful logout; GracefulLogoutAsync writes its final value to the
    /// connection notes in its finally block.
    /// </summary>
    private string? _logoutNote;
    /// <summary>
    /// Volatile because the keep-alive task writes it while the receive loop reads it in an
    /// exception filter.
    /// </summary>
    private volatile bool _keepAliveFailed;
    /// <summary>Seçilen karakter adı; ayrıştırılan karakter verisindeki adla karşılaştırılır.</summary>
    private string? _characterChosenName;
    /// <summary>
    /// Time base for Now: every stage start is milliseconds since construction, so
    /// Record(NetworkTotal, 0) measures the whole attempt.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    /// <summary>
    /// Timings passed in prefixTimings come before this session's own entries; the redactor is
    /// built from the profile's secrets and later strips them from journal and close-recorder text.
    /// </summary>
    public LoginSession(SessionProfile profile, GameClientInfo client, byte[] mac, ISessionSink sink, SessionTimings? timings = null, IEnumerable<StageTiming>? prefixTimings = null,
        ICharacterChooser? chooser = null, IGameHost? gameHost = null)
    {
        _profile = profile;
        _client = client;
        _mac = mac;
        _sink = sink;
        _t = timings ?? new SessionTimings();
        _chooser = chooser;
        _gameHost = gameHost;
        _redactor = new SecretRedactor(profile.SecretValues());
        if (prefixTimings != null) _timings.AddRange(prefixTimings);
    }

    /// <summary>Why the connection ended (null while connected / if it never connected).</summary>
    public ConnectionCloseInfo? LastClose => _closeInfo;

    /// <summary>
    /// Opens the packet journal and, when reference data is available, attaches a live
    /// game session built from the received character data.
    /// </summary>
    private async Task AttachGameAsync(SilkroadConnection conn, string server, CancellationToken stop)
    {
        // Without a game host or character data, neither journal nor game session is created, and
        // the in-game loop then records nothing.
        if (_gameHost == null || _characterData == null) return;
        var started = Now;
        var journalDirectory = _gameHost.JournalDirectory;
        if (journalDirectory != null)
        {
            // Replaces every character that is not a letter or digit with '_', so "My Bot#1"
            // becomes "My_Bot_1" in the journal file name.
            var profileSlug = string.Concat(_profile.ProfileName.Select(ch => char.IsLetterOrDigit(ch) ? ch : '_'));
            // The file name carries the local start time; the journal shares the close recorder's
            // event ring when one exists and redacts text through the session redactor.
            _journal = new PacketJournal(Path.Combine(journalDirectory, $"oyun-{profileSlug}-{DateTime.Now:yyyyMMdd-HHmmss}.log"),
                JournalLimits.Default, _close?.Ring, _redactor.Redact);
            // Links the recorder to the journal so connection notes made after this point also
            // reach the journal.
            if (_close != null) _close.Journal = _journal;
            _journal.NoteSticky($"Oturum: {_profile.ProfileName}, sunucu {server}, karakter {_profile.CharacterName}; giriş/kimlik paketleri kaydedilmez.", false);
        }
        var journal = _journal;

        RefData? refData;
        try
        {
            // Loading reference data is limited to 45 seconds; the source is linked to stop, so a
            // stop request still ends the wait early.
            using var refCts = CancellationTokenSource.CreateLinkedTokenSource(stop);
            refCts.CancelAfter(TimeSpan.FromSeconds(45));
            refData = await _gameHost.GetRefDataAsync(refCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!stop.IsCancellationRequested)
        {
            // Reached only when the 45-second limit fires without a stop; a stop propagates as a
            // cancellation to RunAsync.
            refData = null;
            _sink.OnLog(LogLevel.Error, "Referans verisi (Media.pk2) 45 sn içinde yüklenemedi; canlı oyun verisi devre dışı.");
        }
        // Covers both the timeout above and a host that returns no data; the session goes on
        // without live data and packets are still journaled.
        if (refData == null)
        {
            Brief("Canlı oyun verisi kapalı: Media.pk2 referans verisi yüklenemedi", LogLevel.Warning);
            journal?.Note("Canlı oyun verisi kapalı (Media.pk2 referans verisi yüklenemedi); oyun paketleri yine kaydedilir.", false);
            return;
        }

        // The game session sends through the agent connection via the lambda and writes its
        // messages to the sink at Info level.
        var game = new GameSession(refData, server, (p, ct) => conn.SendAsync(p, ct), journal, m => _sink.OnLog(LogLevel.Info, m), null, false);
        try
        {
            // Returns warnings, listed after the summary below; a GameParseException skips to the
            // catch and ends in disposal.
            var warnings = game.World.LoadCharacterData(_characterData);
            journal?.NoteSticky($"0x3013 birleşik karakter verisi {_characterData.Length} bayt: {Convert.ToHexString(_characterData)}", true);
            var snapshot = game.World.Snapshot(0);
            var c = snapshot.Character;
            _sink.OnLog(LogLevel.Info, $"Canlı veri (V01–V08) ayrıştırıldı: {c.Name} Lv{c.Level} ({c.ModelCode}), UID {c.UniqueId}, {c.RegionName} X:{c.X:0.0} Y:{c.Y:0.0}, " +
                $"HP {c.Hp} MP {c.Mp} (maks. 0x303D ile gelecek), altın {c.Gold:N0}, envanter {snapshot.Inventory.Count} eşya/{snapshot.Equipment.Count} donanım, " +
                $"beceri {snapshot.Skills.Count}, buff {snapshot.Buffs.Count}, {Now - started} ms.");
            Brief($"Karakter verisi okundu: {c.Name} Lv{c.Level} [{c.RegionName}] HP {c.Hp} MP {c.Mp}, envanter {snapshot.Inventory.Count} eşya");
            foreach (var warning in warnings)
                _sink.OnLog(LogLevel.Warning, "Karakter verisi uyarısı: " + warning);
            // The parsed name must equal, ordinally, either the profile's name or the name chosen
            // at selection; e.g. profile "Alice", chooser picked "Bob", data says "Bob": it
            // attaches. Only this path keeps the game session alive.
            if (string.Equals(c.Name, _profile.CharacterName, StringComparison.Ordinal) || string.Equals(c.Name, _characterChosenName, StringComparison.Ordinal))
            {
                _game = game;
                _gameHost.Attach(game);
                return;
            }
            // A mismatch falls through to the disposal at the end, so the session continues
            // without a game session.
            _sink.OnLog(LogLevel.Error, "Ayrıştırılan karakter adı '" + c.Name + "' seçilen karakterle eşleşmiyor; veri katmanı kapatıldı.");
        }
        catch (GameParseException ex)
        {
            _sink.OnLog(LogLevel.Error, "Karakter verisi ayrıştırılamadı: " + ex.Message + " Oturum sürüyor; canlı veri ve bot modülleri kapalı.");
            Brief("Karakter verisi ayrıştırılamadı; canlı veri kapalı (ayrıntı logda)", LogLevel.Warning);
            journal?.Note("AYRIŞTIRMA HATASI: " + ex.Message + "; ham veri: " + Convert.ToHexString(_characterData), true);
        }
        // Reached after a name mismatch or a parse failure; the game session built above is
        // disposed and _game stays null.
        await game.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Records a server notice or GM message from a 0x3026 packet on the close recorder, so the
    /// close report can show what the server said shortly before a disconnect.
    /// </summary>
    private void NoteServerNotice(Packet p)
    {
        var close = _close;
        // Does nothing before the agent close recorder exists or when the packet has no payload.
        if (close == null || p.Remaining == 0) return;
        // Read errors are ignored and the position is always reset to 0, so the same packet can
        // still be given to the game session or the journal afterwards.
        try
        {
            // Type 0x07 carries notice text, 0x03 a 32-bit GM id followed by text; other types are
            // ignored.
            var type = p.ReadByte();
            if (type == 0x07) close.NoteServerNotice(DateTime.UtcNow, "duyurusu", ChatLog.Clean(p.ReadString()));
            else if (type == 0x03)
            {
                var gmId = p.ReadUInt();
                close.NoteServerNotice(DateTime.UtcNow, "GM iletisi", $"#{gmId:X8}: {ChatLog.Clean(p.ReadString())}");
            }
        }
        catch (PacketReadException) { }
        finally { p.Seek(0); }
    }

    /// <summary>
    /// Hands direct-session packets to a running GameSession; before one exists they go to the
    /// journal only.
    /// </summary>
    private void RecordDirectSend(Packet p)
    {
        // Packets this class sends itself (keep-alives, loading answers, logout) go to the running
        // game session; before one exists they are only journaled as outgoing.
        var game = _game;
        if (game != null) { game.NoteDirectSend(p); return; }
        _journal?.Record(p, false);
    }
    /// <summary>
    /// Writes a connection event to the close recorder, or to the journal when no recorder exists.
    /// </summary>
    private void NoteConnection(string text)
    {
        var close = _close;
        if (close != null) close.Note(text);
        else _journal?.Note(text, false);
    }

    /// <summary>
    /// Summaries at Error level or above set _briefed so Fail does not add a second, generic error
    /// summary.
    /// </summary>
    private void Brief(string message, LogLevel level = LogLevel.Info)
    {
        if (level >= LogLevel.Error) _briefed = true;
        _sink.OnSummary(level, message);
    }

    /// <summary>
    /// Proxy endpoint as host:port, used only in the connection summary.
    /// </summary>
    private string ProxyBrief => $"{_profile.Proxy.Host}:{_profile.Proxy.Port}";

    /// <summary>
    /// Turns a gateway login failure into a user-facing summary; code 26 never gets here because it
    /// starts the queue. For code 1 with FailedAttempts 2 and AttemptLimit 5 the text ends "(hatalı
    /// deneme 2/5)"; without a limit or with limit 0 only the count is shown.
    /// </summary>
    private static string LoginBrief(GatewayLoginResult r) => r.ErrorCode switch
    {
        1 => "Yanlış kullanıcı adı veya parola" + (r.FailedAttempts is { } failed
            ? $" (hatalı deneme {failed}{(r.AttemptLimit is { } limit && limit > 0 ? $"/{limit}" : string.Empty)})"
            : string.Empty),
        2 => "Hesap engellenmiş",
        3 => "Hesap zaten oyunda görünüyor",
        4 => "Sunucu bakımda",
        5 => "Sunucu dolu",
        27 or 28 or 29 => $"Giriş geçici olarak reddedildi (kod {r.ErrorCode}; anlamı doğrulanmadı)",
        8 => "IP Limit — Bu IP Adresinin oyuna giriş limiti doludur, kullanımdadır.",
        15 => "Hesap etkin değil",
        42 => Errors.LoginBlocked(r.ServerMessage).Code switch
        {
            ErrorCode.IpBlocked => "IP engellendi (" + r.ServerMessage + ")",
            ErrorCode.PasswordExpired => "Şifrenizin kullanım süresi doldu (" + r.ServerMessage + ")",
            _ => r.ServerMessage is { Length: > 0 } message ? message : "Giriş engellendi (kod 42)",
        },
        43 => "Çok fazla hatalı deneme; hesap geçici olarak kilitlendi",
        _ => $"Giriş reddedildi (kod {r.ErrorCode})",
    };

    /// <summary>
    /// Masked user name, shown in state text and logs instead of the raw login name.
    /// </summary>
    private string MaskedUser => ProxySettings.Mask(_profile.Username);

    private long Now => _clock.ElapsedMilliseconds;

    /// <summary>
    /// Copy taken under the lock, so callers on other threads get a stable array.
    /// </summary>
    public IReadOnlyList<StageTiming> Timings
    {
        get { lock (_timings) return _timings.ToArray(); }
    }

    /// <summary>
    /// Duration is clamped to at least zero, e.g. start 1200 and now 1750 give 550 ms; the snapshot
    /// is taken inside the lock but handed to the sink outside it.
    /// </summary>
    private void Record(LoginStage stage, long startMs, string? note = null)
    {
        var now = Now;
        StageTiming[] snapshot;
        lock (_timings)
        {
            _timings.Add(new StageTiming(stage, startMs, Math.Max(0L, now - startMs), note));
            snapshot = _timings.ToArray();
        }
        _sink.OnTimings(snapshot);
    }

    /// <summary>
    /// Runs the gateway phase and then the agent phase; every exception is mapped here to a
    /// SessionOutcome, so callers never see a throw.
    /// </summary>
    public async Task<SessionOutcome> RunAsync(CancellationToken stop)
    {
        try
        {
            // The gateway connection is closed inside RunGatewayAsync before the agent connection
            // is opened.
            var redirect = await RunGatewayAsync(stop).ConfigureAwait(false);
            return await RunAgentAsync(redirect, stop).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            // Only a cancellation of the caller's stop token counts as Stopped; any other
            // cancellation reaches the generic catch below as Unknown.
            return new SessionOutcome(OutcomeKind.Stopped, null, _inGameSince, DateTime.UtcNow);
        }
        catch (SessionFailure ex)
        {
            return Fail(ex.Error);
        }
        catch (ProxyException ex)
        {
            // Proxy failures are mapped by Errors.FromProxy, which decides code and flags by the
            // proxy failure.
            return Fail(Errors.FromProxy(ex));
        }
        catch (DirectConnectException ex)
        {
            // Direct TCP connect failures are reported as a gateway connection failure even when
            // they occur on the agent connection.
            return Fail(new SessionError(ErrorCode.GatewayConnectionFailed, ex.Message, false, true, false));
        }
        catch (ConnectionClosedException ex) when (ex.IsHandshakeFailure)
        {
            // For a handshake failure the text comes from the inner exception, which carries the
            // actual cause.
            return Fail(new SessionError(ErrorCode.HandshakeFailed, "Silkroad güvenlik el sıkışması başarısız: " + ex.InnerException!.Message, false, false, false));
        }
        catch (ConnectionClosedException ex)
        {
            // When PublishClose already ran, the recorded close summary explains the drop better
            // than the exception text.
            var close = _closeInfo;
            return Fail(new SessionError(ErrorCode.ServerDropped, close != null ? "Bağlantı kesildi — " + close.Summary : "Bağlantı kesildi: " + ex.Message, false, true, false));
        }
        catch (PacketReadException ex)
        {
            // Read errors while parsing server packets mean the server's packet layout differs
            // from what the parsers expect.
            return Fail(new SessionError(ErrorCode.ProtocolMismatch, "Sunucu paketi beklenen ALROREX biçimine uymuyor: " + ex.Message, true, false, false));
        }
        catch (Exception ex)
        {
            return Fail(new SessionError(ErrorCode.Unknown, "Beklenmeyen hata: " + ex.GetType().Name + ": " + ex.Message, false, false, false));
        }
    }

    /// <summary>
    /// Clears the queue display, adds an error summary unless one was already given, reports the
    /// error and logs all stage timings.
    /// </summary>
    private SessionOutcome Fail(SessionError error)
    {
        _sink.OnQueue(null);
        if (!_briefed)
            Brief(error.Code == ErrorCode.ServerDropped && _inGameSince.HasValue ? "Bağlantı koptu: " + error.Message : "Hata: " + error.Message, LogLevel.Error);
        _sink.OnError(error);
        _sink.OnLog(LogLevel.Info, $"Deneme süreleri: {FormatTimings()} — başarısız ({error.Code}).");
        // UserAction wins and gives ActionRequired; otherwise a failure after entering the game is
        // Disconnected and anything earlier is Failed.
        var kind = error.UserAction ? OutcomeKind.ActionRequired : _inGameSince.HasValue ? OutcomeKind.Disconnected : OutcomeKind.Failed;
        return new SessionOutcome(kind, error, _inGameSince, DateTime.UtcNow);
    }

    /// <summary>
    /// Returns "-" when no stage was timed, otherwise the stage displays joined with commas.
    /// </summary>
    private string FormatTimings()
    {
        var timings = Timings;
        return timings.Count == 0 ? "-" : string.Join(", ", timings.Select(t => t.Display));
    }

    /// <summary>
    /// Picks the profile's division, tries each gateway candidate in order and runs the gateway
    /// login on the first one that connects.
    /// </summary>
    private async Task<AgentRedirect> RunGatewayAsync(CancellationToken stop)
    {
        // An empty division list is a game-data error; there is nowhere to connect.
        if (_client.Divisions.Count == 0)
            throw new SessionFailure(new SessionError(ErrorCode.GameDataError, "DIVISIONINFO.TXT içinde gateway bölümü yok.", true, true, false));
        // The profile index is clamped into range: index 5 with 3 divisions uses index 2, and -1
        // uses index 0.
        var division = _client.Divisions[Math.Clamp(_profile.DivisionIndex, 0, _client.Divisions.Count - 1)];
        if (division.Hosts.Count == 0)
            throw new SessionFailure(new SessionError(ErrorCode.GameDataError, $"{division.Name} bölümünde gateway adresi yok.", true, true, false));

        var endpointCandidates = await ResolveGatewayCandidatesAsync(division.Hosts, stop).ConfigureAwait(false);
        Exception? lastConnectError = null;
        // A host-specific connect error on any candidate but the last is logged and skipped; on
        // the last candidate, or for other errors, it propagates.
        for (var candidateIndex = 0; candidateIndex < endpointCandidates.Count; candidateIndex++)
        {
            var gatewayHost = endpointCandidates[candidateIndex];
            stop.ThrowIfCancellationRequested();
            SilkroadConnection gateway;
            try
            {
                gateway = await ConnectAsync(GatewayRole, gatewayHost, _client.GatePort, stop).ConfigureAwait(false);
            }
            catch (Exception ex) when (candidateIndex < endpointCandidates.Count - 1 && IsHostSpecific(ex))
            {
                lastConnectError = ex;
                _sink.OnLog(LogLevel.Warning, $"Gateway {gatewayHost}:{_client.GatePort} kullanılamadı; sıradaki gateway adresi deneniyor. ({ex.Message})");
                Brief($"Gateway [{gatewayHost}] kullanılamadı; sıradaki adres deneniyor", LogLevel.Warning);
                continue;
            }
            // Only a failed connect moves to the next candidate; a failure during the login itself
            // is not retried on other addresses. The connection is disposed when the login returns
            // or throws.
            await using (gateway.ConfigureAwait(false))
                return await GatewayLoginAsync(gateway, stop).ConfigureAwait(false);
        }
        // The loop ends without returning only when there were no candidates at all, which gives
        // the GatewayConnectionFailed error.
        throw lastConnectError ?? new SessionFailure(new SessionError(ErrorCode.GatewayConnectionFailed, "Gateway'e bağlanılamadı.", false, true, false));
    }

    /// <summary>
    /// Gateway girişi: sürüm kontrolü (0x6100), sunucu listesi (0x6101), hesap doğrulaması (0x610A; gerekirse
    /// ikincil şifre 0x6117 ve giriş sırası) ve agent yönlendirmesi.
    /// </summary>
    private async Task<AgentRedirect> GatewayLoginAsync(SilkroadConnection gateway, CancellationToken stop)
    {
        // Each gateway step takes its own start time so Record can time it separately.
        var stage = Now;
        await gateway.SendAsync(AlrorexPackets.PatchRequest(_client.Locale, _client.Version), stop).ConfigureAwait(false);
        var patch = await ExpectAsync(gateway, _t.ResponseTimeout, "sürüm kontrolü yanıtı (0xA100)",
            p => p.Opcode == 0xA100 ? AlrorexPackets.ParsePatchResponse(p) : null, stop).ConfigureAwait(false);
        Record(LoginStage.VersionCheck, stage);
        // When the server sends its own version the message asks for a client update; otherwise it
        // shows the server's error code.
        if (!patch.Ok)
        {
            var why = patch.ServerVersion is { } server
                ? $"istemci sürümü {_client.Version}, sunucu sürümü {server}; oyun istemcisini güncelleyin"
                : $"sürüm kontrolü reddedildi (hata {patch.ErrorCode})";
            Brief("Sürüm kontrolü: " + why, LogLevel.Error);
            throw new SessionFailure(new SessionError(ErrorCode.GameDataError, "Sürüm kontrolü başarısız: " + why + ".", true, patch.ServerVersion.HasValue, false));
        }
        _sink.OnLog(LogLevel.Info, $"Sürüm kontrolü tamam (sürüm {_client.Version}).");

        stage = Now;
        await gateway.SendAsync(AlrorexPackets.ShardListRequest(), stop).ConfigureAwait(false);
        // ParseShardPage accepts only 0xA101 and also publishes the shard list to the sink.
        var shards = await ExpectAsync(gateway, _t.ResponseTimeout, "sunucu listesi (0xA101)", ParseShardPage, stop).ConfigureAwait(false);
        Record(LoginStage.ServerList, stage);
        // Takes the first shard whose trimmed name matches the profile's server name, ignoring
        // case.
        var shard = shards.FirstOrDefault(ShardIsRequested);
        if (shard == null)
        {
            var names = shards.Count == 0 ? "liste boş" : string.Join(", ", shards.Select(s => s.Name.Trim()));
            Brief($"Sunucu [{_profile.ServerName}] listede yok ({names})", LogLevel.Error);
            throw new SessionFailure(new SessionError(ErrorCode.ConfigurationInvalid, $"'{_profile.ServerName}' sunucusu gateway listesinde yok; listedeki sunucular: {names}.", true, true, true));
        }
        // A listed shard that is not online stops the attempt before credentials are sent.
        if (!shard.IsOnline)
        {
            Brief($"Sunucu [{shard.Name.Trim()}] bakımda", LogLevel.Error);
            throw new SessionFailure(new SessionError(ErrorCode.ServerUnavailable, $"'{shard.Name.Trim()}' sunucusu bakımda (durum {shard.StatusText}).", false, true, false));
        }
        Brief($"Sunucu: {shard.Name.Trim()} ({shard.StatusText})");

        _sink.OnState(SessionState.Authenticating, MaskedUser);
        stage = Now;
        // A null password is sent as an empty string; the shard id from the list goes into the
        // login request.
        await gateway.SendAsync(AlrorexPackets.LoginRequest(_client.Locale, _profile.Username, _profile.Password ?? string.Empty, _mac, shard.Id), stop).ConfigureAwait(false);
        var result = await ExpectLoginReplyAsync(gateway, stop).ConfigureAwait(false);
        Record(LoginStage.Authentication, stage);
        // Error 26 puts the account in the server queue; WaitInQueueAsync returns the reply that
        // finally ends the queue, which is checked below like a direct reply.
        if (!result.Success && result.ErrorCode == 26)
            result = await WaitInQueueAsync(gateway, result, stop).ConfigureAwait(false);
        if (!result.Success)
        {
            Brief("Giriş: " + LoginBrief(result), LogLevel.Error);
            throw new SessionFailure(Errors.GatewayLogin(result));
        }
        // Clears any queue status line left from WaitInQueueAsync.
        _sink.OnQueue(null);
        _sink.OnLog(LogLevel.Info, $"Gateway girişi kabul edildi ({MaskedUser}); oyun sunucusu {result.AgentHost}:{result.AgentPort}.");
        Brief("Giriş kabul edildi");
        // The agent token and endpoint come from the login reply; the shard name is kept trimmed
        // for later logs.
        return new AgentRedirect(result.Token, result.AgentHost, result.AgentPort, shard.Name.Trim());
    }

    /// <summary>
    /// Giriş yanıtını (0xA10A) bekler. Arada sunucu ikincil şifre isterse (0x2116) profildeki şifre gönderilir
    /// (0x6117 → 0xA117); bekleme tek bir <see cref="SessionTimings.LoginResponseTimeout"/> içindedir.
    /// </summary>
    private async Task<GatewayLoginResult> ExpectLoginReplyAsync(SilkroadConnection gateway, CancellationToken stop)
    {
        // A single deadline covers the whole loop, so a secondary password exchange and any
        // skipped packets all count against LoginResponseTimeout.
        var deadline = DateTime.UtcNow + _t.LoginResponseTimeout;
        while (true)
        {
            var p = await ReceiveUntilAsync(gateway, deadline, "giriş yanıtı (0xA10A)", stop).ConfigureAwait(false);
            switch (p.Opcode)
            {
                case 0xA10A:
                    return AlrorexPackets.ParseLoginResponse(p);
                case 0x2116:
                    // After the secondary password is accepted, the loop keeps waiting for 0xA10A;
                    // a rejection throws out of the loop.
                    await SubmitSecondaryPasswordAsync(gateway, stop).ConfigureAwait(false);
                    break;
                case 0x2110:
                    // The 0x2110 challenge is only reported; no answer is sent and the wait
                    // continues.
                    ReportXigncode("giriş");
                    break;
                default:
                    _sink.OnLog(LogLevel.Verbose, $"Giriş yanıtı beklenirken paket: {p}.");
                    break;
            }
        }
    }

    private async Task SubmitSecondaryPasswordAsync(SilkroadConnection gateway, CancellationToken stop)
    {
        var stage = Now;
        // Without a configured secondary password the attempt fails, because the server will not
        // go on without one.
        if (string.IsNullOrEmpty(_profile.SecondaryPassword))
        {
            Brief("Sunucu ikincil şifre istiyor; profilde ikincil şifre yok", LogLevel.Error);
            throw new SessionFailure(new SessionError(ErrorCode.SecondaryPasswordRequired, "Sunucu ikincil şifre istedi (0x2116) ama profilde ikincil şifre yok.", true, true, true));
        }
        await gateway.SendAsync(AlrorexPackets.SecondaryPasswordRequest(_profile.SecondaryPassword), stop).ConfigureAwait(false);
        // The parsed reply is a tuple, so the handler wraps it in a one-element array to meet
        // ExpectAsync's reference-type constraint, and [0] unwraps it.
        var (status, ok, fault) = (await ExpectAsync(gateway, _t.ResponseTimeout, "ikincil şifre yanıtı (0xA117)",
            p => p.Opcode == 0xA117 ? new[] { AlrorexPackets.ParseSecondaryPasswordResponse(p) } : null, stop).ConfigureAwait(false))[0];
        // The stage note carries status and error only when the server rejected the password.
        Record(LoginStage.SecondaryPassword, stage, ok ? null : $"durum {status}, hata {fault}");
        if (!ok)
        {
            Brief("İkincil şifre reddedildi", LogLevel.Error);
            throw new SessionFailure(new SessionError(ErrorCode.SecondaryPasswordRequired, $"İkincil şifre reddedildi (0xA117 durum {status}, hata {fault}).", true, true, true));
        }
        _sink.OnLog(LogLevel.Info, "İkincil şifre kabul edildi.");
    }

    /// <summary>
    /// Sunucu giriş sırası (kod 26): sıra güncellemeleri (0x210E) ve bekleme süresi durum satırında gösterilir;
    /// sıra bitince sunucu giriş yanıtını (0xA10A) yeniden gönderir. Süre dolarsa ya da durdurulursa sıradan
    /// çıkılır (0x610F).
    /// </summary>
    private async Task<GatewayLoginResult> WaitInQueueAsync(SilkroadConnection gateway, GatewayLoginResult first, CancellationToken stop)
    {
        var stage = Now;
        // The queue has its own deadline, QueueTimeout, separate from the login reply timeout.
        var deadline = DateTime.UtcNow + _t.QueueTimeout;
        // The first reply may carry the number of people in the queue; without it the status says
        // only that the account is queued.
        string position = first.QueueCount is { } count ? $"sırada {count} kişi" : "sırada";
        int? waitMs = first.QueueAverageWaitMs;
        _sink.OnState(SessionState.WaitingServerQueue, position);
        Brief("Sunucu giriş sırasına alındı: " + position, LogLevel.Warning);
        try
        {
            while (true)
            {
                // Each pass, whether a packet arrived or the refresh wait ran out, updates the
                // elapsed time and republishes the queue line.
                _queueMs = Now - stage;
                _sink.OnQueue($"{position}{(waitMs is { } w && w > 0 ? $", ortalama bekleme {FormatElapsed(w)}" : string.Empty)}; bekleniyor {FormatElapsed(_queueMs)}");
                // When the queue deadline passes, the server is told to drop the queue place
                // before the attempt fails with ServerBusy.
                if (DateTime.UtcNow >= deadline)
                {
                    await gateway.SendAsync(AlrorexPackets.QueueCancelRequest(), stop).ConfigureAwait(false);
                    Record(LoginStage.ServerQueue, stage, "süre doldu");
                    Brief($"Giriş sırası {FormatElapsed(_queueMs)} içinde bitmedi; sıradan çıkıldı", LogLevel.Error);
                    throw new SessionFailure(new SessionError(ErrorCode.ServerBusy, $"Sunucu giriş sırası {_t.QueueTimeout.TotalMinutes:0} dk içinde bitmedi; sıradan çıkıldı.", false, true, false));
                }
                // Wakes at least every QueueRefreshInterval to refresh the display, but never past
                // the deadline: a 5 s interval with the deadline 3 s away waits 3 s.
                var refresh = DateTime.UtcNow + _t.QueueRefreshInterval;
                var p = await ReceiveOrTimeoutAsync(gateway, refresh < deadline ? refresh : deadline, stop).ConfigureAwait(false);
                // No packet in this slice only means it is time to refresh the status line.
                if (p == null) continue;
                switch (p.Opcode)
                {
                    // When ParseQueueUpdate returns null, the guard fails and the packet falls
                    // through to the default case, where it is logged.
                    case 0x210E when AlrorexPackets.ParseQueueUpdate(p) is { } update:
                        position = $"sıra {update.Begin}/{update.End}";
                        waitMs = update.AverageWaitMs;
                        break;
                    case 0xA10A:
                        var result = AlrorexPackets.ParseLoginResponse(p);
                        // A repeated code 26 is a queue update: it replaces the position, and
                        // keeps the old wait estimate when the new one is missing.
                        if (!result.Success && result.ErrorCode == 26)
                        {
                            if (result.QueueCount is { } c) position = $"sırada {c} kişi";
                            waitMs = result.QueueAverageWaitMs ?? waitMs;
                            break;
                        }
                        // Any other 0xA10A, success or another error, ends the queue; the caller
                        // decides whether it succeeded.
                        _queueMs = Now - stage;
                        Record(LoginStage.ServerQueue, stage);
                        _sink.OnLog(LogLevel.Info, $"Giriş sırası bitti ({FormatElapsed(_queueMs)}).");
                        return result;
                    case 0x2116:
                        await SubmitSecondaryPasswordAsync(gateway, stop).ConfigureAwait(false);
                        break;
                    case 0x2110:
                        ReportXigncode("giriş sırası");
                        break;
                    default:
                        _sink.OnLog(LogLevel.Verbose, $"Giriş sırasında paket: {p}.");
                        break;
                }
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            // Leaving the queue is best effort; the gateway connection is closed right after.
            try
            {
                // The stop token is already cancelled, so the queue-cancel request gets its own
                // 2-second token; send failures are swallowed and the cancellation is rethrown.
                using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await gateway.SendAsync(AlrorexPackets.QueueCancelRequest(), cancel.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException) { }
            throw;
        }
    }

    /// <summary>
    /// DIVISIONINFO adlarını denenecek adreslere çevirir. Proxyde adı proxy çözer, adlar olduğu gibi kalır;
    /// doğrudan bağlantıda her ad bu bilgisayarda çözülür (önce IPv4). Çözülemeyen ad atlanır.
    /// </summary>
    private async Task<IReadOnlyList<string>> ResolveGatewayCandidatesAsync(IReadOnlyList<string> hosts, CancellationToken stop)
    {
        // Names are trimmed, blanks dropped and duplicates removed ignoring case, keeping the
        // first spelling.
        var names = hosts.Select(h => h.Trim()).Where(h => h.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Through a proxy the names stay unresolved; the proxy resolves them.
        if (_profile.Proxy.Kind != ProxyKind.None) return names;
        var candidates = new List<string>();
        foreach (var host in names)
        {
            // IP literals are used as they are, without DNS.
            if (IPAddress.TryParse(host, out _)) { candidates.Add(host); continue; }
            try
            {
                var addresses = await Dns.GetHostAddressesAsync(host, stop).ConfigureAwait(false);
                // IPv4 addresses are tried before IPv6; OrderBy is stable, so DNS order is kept
                // within each family.
                candidates.AddRange(addresses.OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).Select(a => a.ToString()));
            }
            catch (SocketException ex)
            {
                // A name that fails to resolve with a SocketException is logged and skipped; other
                // exceptions propagate.
                _sink.OnLog(LogLevel.Warning, $"Gateway adı çözülemedi: {host} ({ex.SocketErrorCode}).");
            }
        }
        // Removes addresses repeated across names; the result can be empty, which RunGatewayAsync
        // turns into a connection failure.
        var distinct = candidates.Distinct().ToList();
        _sink.OnLog(LogLevel.Verbose, $"Gateway adayları: {(distinct.Count == 0 ? "yok" : string.Join(", ", distinct))}.");
        return distinct;
    }

    /// <summary>
    /// Errors where another gateway address might succeed: a direct connect failure, a proxy
    /// failure at the tunnel stage, or a timeout.
    /// </summary>
    private static bool IsHostSpecific(Exception ex)
        => ex is DirectConnectException
            || ex is ProxyException { Stage: ProxyFailureStage.Tunnel }
            || (ex is SessionFailure failure && failure.Error.Code == ErrorCode.Timeout);

    /// <summary>Parses a shard list page and publishes its entries to the sink.</summary>
    private IReadOnlyList<ShardInfo> ParseAndPublishShards(Packet p)
    {
        // A hex dump of the raw shard list is logged at Verbose level before parsing.
        _sink.OnLog(LogLevel.Verbose, "Sunucu listesi ham verisi (0xA101): " + p.ToHex(512));
        var shards = AlrorexPackets.ParseShardList(p);
        _sink.OnServers([.. shards.Select(s => s.ToEntry())]);
        return shards;
    }

    /// <summary>Süreyi okunabilir biçimde yazar: bir dakikadan uzunsa dakika ve saniye, değilse saniye.</summary>
    private static string FormatElapsed(long ms)
    {
        // 75000 ms gives "1 dk 15 sn" and 4500 ms gives "4.5 sn", with the culture's decimal sign;
        // hours are not split off, so 62 minutes shows as "62 dk".
        var span = TimeSpan.FromMilliseconds(ms);
        return span.TotalMinutes >= 1 ? $"{(int)span.TotalMinutes} dk {span.Seconds} sn" : $"{span.TotalSeconds:0.#} sn";
    }

    /// <summary>Connects to the agent server named by the gateway and runs the rest of the session on it.</summary>
    private async Task<SessionOutcome> RunAgentAsync(AgentRedirect redirect, CancellationToken stop)
    {
        // The agent connection uses the same route as the gateway: direct when the profile has no
        // proxy, otherwise the profile's proxy.
        var route = _profile.Proxy.Kind == ProxyKind.None ? "doğrudan (profil proxysiz)" : "aynı proxy üzerinden (" + _profile.Proxy.Display + ")";
        _sink.OnLog(LogLevel.Info, $"Oyun (agent) sunucusuna geçiliyor: {redirect.Host}:{redirect.Port}, {route}.");
        var stage = Now;
        // ConnectAsync with AgentRole uses the agent timeouts and records no proxy sub-stages.
        var conn = await ConnectAsync(AgentRole, redirect.Host, redirect.Port, stop).ConfigureAwait(false);
        Record(LoginStage.AgentConnect, stage);
        var sessionDiag = _gameHost?.DiagnosticDirectory;
        // The close recorder gets the endpoint, whether SOCKS5 is in use, the diagnostic directory
        // and the redactor; without a diagnostic directory it keeps recent events in an in-memory
        // ring instead.
        _close = new ConnectionCloseRecorder(conn, $"{redirect.Host}:{redirect.Port}", _profile.Proxy.Kind == ProxyKind.Socks5,
            sessionDiag, _redactor.Redact, sessionDiag == null ? new RecentEventRing(64, 16384) : null);
        _close.Note($"Oyun sunucusu bağlantısı kuruldu: {redirect.Host}:{redirect.Port} ({route}); sunucu {redirect.ServerName}.");
        try
        {
            return await RunAgentConnectionAsync(conn, redirect, stop).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any failure publishes the close record before rethrowing; PublishClose acts only
            // once, so an earlier publication inside the connection code is kept.
            PublishClose(conn, ex, stop.IsCancellationRequested);
            throw;
        }
    }

    private async Task<SessionOutcome> RunAgentConnectionAsync(SilkroadConnection conn, AgentRedirect redirect, CancellationToken stop)
    {
        // The connection is disposed when this block ends, after the finally below has detached
        // the game session and closed the journal.
        await using (conn.ConfigureAwait(false))
        {
            var stage = Now;
            // The gateway token, credentials, locale and MAC authenticate this connection with the
            // agent.
            await conn.SendAsync(AlrorexPackets.AgentAuthRequest(redirect.Token, _profile.Username, _profile.Password, _client.Locale, _mac), stop).ConfigureAwait(false);
            // AgentResponseTimeout falls back to ResponseTimeout when it is not set.
            var auth = await ExpectAsync<AgentAuthResult>(conn, _t.AgentResponseTimeout ?? _t.ResponseTimeout, "agent kimlik doğrulama yanıtı (0xA103)",
                p => p.Opcode == 0xA103 ? AlrorexPackets.ParseAgentAuthResponse(p) : null, stop).ConfigureAwait(false);
            Record(LoginStage.AgentAuth, stage);
            // Errors.AgentAuth builds the error from the server's code.
            if (!auth.Success)
            {
                var error = Errors.AgentAuth(auth.ErrorCode);
                Brief("Oyun sunucusu: " + error.Message, LogLevel.Error);
                throw new SessionFailure(error);
            }
            _sink.OnLog(LogLevel.Info, "Oyun sunucusu kimlik doğrulaması tamamlandı.");
            Brief("Oyun sunucusu: kimlik doğrulandı");
            _sink.OnState(SessionState.SelectingCharacter, _profile.CharacterName);

            stage = Now;
            await conn.SendAsync(AlrorexPackets.CharacterListRequest(), stop).ConfigureAwait(false);
            var list = await ExpectAsync<CharacterListResult>(conn, _t.AgentResponseTimeout ?? _t.ResponseTimeout, "karakter listesi (0xB007)", p =>
            {
                // Only a 0xB007 whose action is 2 counts as the character list; other 0xB007
                // actions are logged by ExpectAsync and skipped.
                if (p.Opcode != 0xB007) return null;
                var parsed = AlrorexPackets.ParseCharacterList(p);
                return parsed.Action == 2 ? parsed : null;
            }, stop).ConfigureAwait(false);
            Record(LoginStage.CharacterList, stage);
            // Any result other than 1 means the list could not be read.
            if (list.Result != 1)
                throw new SessionFailure(new SessionError(ErrorCode.CharacterSelectionFailed, $"Karakter listesi alınamadı (0xB007 sonuç {list.Result}).", false, false, false));
            _sink.OnLog(LogLevel.Info, "Karakter listesi alındı: " + (list.Characters.Count == 0 ? "karakter yok" : string.Join(", ", list.Characters.Select(c => $"{c.Name} (Lv {c.Level})"))) + ".");
            Brief(list.Characters.Count == 0
                ? "Karakterler: hesapta karakter yok"
                : "Karakterler: " + string.Join(", ", list.Characters.Select(c => $"{c.Name} (Lv {c.Level}){(c.PendingDeletion ? " [siliniyor]" : string.Empty)}")));

            // An exact ordinal match is preferred; a case-insensitive match is used only when no
            // exact one exists.
            var character = list.Characters.FirstOrDefault(c => string.Equals(c.Name, _profile.CharacterName, StringComparison.Ordinal))
                ?? list.Characters.FirstOrDefault(c => string.Equals(c.Name, _profile.CharacterName, StringComparison.OrdinalIgnoreCase));
            if (character == null)
            {
                // AwaitCharacterChoiceAsync only returns a name taken from this list, so First
                // finds it.
                var chosen = await AwaitCharacterChoiceAsync(conn, list.Characters, stop).ConfigureAwait(false);
                character = list.Characters.First(c => string.Equals(c.Name, chosen, StringComparison.Ordinal));
            }
            // A character pending deletion cannot be joined, whether it came from the profile or
            // from the chooser.
            if (character.PendingDeletion)
            {
                Brief("Karakter [" + character.Name + "] silinme sürecinde; seçilemez", LogLevel.Error);
                throw new SessionFailure(new SessionError(ErrorCode.InvalidCharacter, character.Name + " silinme sürecinde; seçilemez.", true, true, false));
            }

            Brief("Karakter seçiliyor: " + character.Name);
            _sink.OnState(SessionState.EnteringWorld, character.Name);
            await conn.SendAsync(AlrorexPackets.CharacterJoinRequest(character.Name), stop).ConfigureAwait(false);
            _sink.OnLog(LogLevel.Info, "Karakter seçimi gönderildi: " + character.Name + ".");
            // Kept so AttachGameAsync also accepts parsed data carrying the chosen name when it
            // differs from the profile's name.
            _characterChosenName = character.Name;
            // The returned verdict text is passed on to the character snapshot as evidence of the
            // match.
            var evidence = await WaitForCharacterDataAsync(conn, character, stop).ConfigureAwait(false);
            // 0x3012 tells the server the client is ready, after all character data has arrived.
            await conn.SendAsync(new Packet(0x3012), stop).ConfigureAwait(false);
            _sink.OnLog(LogLevel.Info, "Karakter verisi alındı; oyuna hazır bildirimi (0x3012) gönderildi.");

            // The inner try publishes the close record on both normal and failed exits; the outer
            // finally then tears down the game session and the journal, in that order.
            try
            {
                try
                {
                    await AttachGameAsync(conn, redirect.ServerName, stop).ConfigureAwait(false);
                    var outcome = await InGameLoopAsync(conn, character, redirect.ServerName, evidence, stop).ConfigureAwait(false);
                    // A normal return has already finished the graceful logout or a 0x300A, so the
                    // close record is published with no error.
                    PublishClose(conn, null, stop.IsCancellationRequested);
                    return outcome;
                }
                catch (Exception ex)
                {
                    PublishClose(conn, ex, stop.IsCancellationRequested);
                    throw;
                }
            }
            finally
            {
                // The game session is detached and disposed before the journal is closed.
                if (_game is { } game)
                {
                    // DetachReason reads the close record published just above, so the host sees
                    // why the session ended.
                    _gameHost?.Detach(game, DetachReason);
                    _game = null;
                    await game.DisposeAsync();
                }
                if (_journal is { } j)
                {
                    // The field is cleared and the recorder unlinked before disposal, so no later
                    // note goes to a closed journal.
                    _journal = null;
                    if (_close != null) _close.Journal = null;
                    await j.DisposeAsync();
                }
            }
        }
    }

    /// <summary>
    /// Asks the chooser for a character when the profile's name is not on the account, keeping the
    /// connection alive while the user decides.
    /// </summary>
    private async Task<string> AwaitCharacterChoiceAsync(
        SilkroadConnection conn, IReadOnlyList<LobbyCharacter> characters, CancellationToken stop)
    {
        var wanted = _profile.CharacterName;
        var available = characters.Select(c => new CharacterInfo(c.Name, c.Level, c.PendingDeletion)).ToList();
        // Every failure here uses this one message, listing the account's characters; the session
        // never falls back to the first character by itself.
        NotFoundError NotFound(string why) => new(new SessionError(
            ErrorCode.CharacterNotFound,
            $"Karakter bulunamadı: '{wanted}'. Hesaptaki karakterler: {string.Join(", ", available.Select(a => a.Name))}. {why} İlk karaktere otomatik girilmedi.",
            true, true, true));

        Brief($"Karakter [{wanted}] bu hesapta yok. Mevcut karakterler: {(available.Count == 0 ? "yok" : string.Join(", ", available.Select(a => a.Display)))}", LogLevel.Warning);
        // Fails at once without a chooser or when every character is pending deletion; characters
        // pending deletion stay in the list shown to the user.
        if (_chooser == null || available.Count(a => !a.PendingDeletion) == 0)
            throw NotFound(available.Count == 0 ? "Hesapta karakter yok." : "Seçim yapılabilecek bir arayüz yok.").Failure;

        // The request id ties the sink's dialog to this chooser call; clearing with nulls later
        // closes it.
        var requestId = Guid.NewGuid();
        _sink.OnState(SessionState.WaitingUserAction, $"Karakter seçimi bekleniyor: '{wanted}' bu hesapta yok");
        _sink.OnCharacterChoices(requestId, wanted, available);
        Brief("Karakter seçimi bekleniyor: Manager'da açılan kutudan karakter seçin", LogLevel.Warning);

        // Linked to stop and cancelled after CharacterChoiceTimeout; it ends both the chooser wait
        // and the keep-alive task.
        var waitCts = CancellationTokenSource.CreateLinkedTokenSource(stop);
        try
        {
            waitCts.CancelAfter(_t.CharacterChoiceTimeout);
            // Keeps the connection alive while the user chooses; the timer ends with the wait.
            var keepAlive = Task.Run(async () =>
            {
                try
                {
                    while (!waitCts.IsCancellationRequested)
                    {
                        // A 0x2002 keep-alive is sent every KeepAliveSeconds; send errors are
                        // logged and end the task without affecting the choice.
                        await Task.Delay(TimeSpan.FromSeconds(_profile.KeepAliveSeconds), waitCts.Token).ConfigureAwait(false);
                        await conn.SendAsync(new Packet(0x2002), waitCts.Token).ConfigureAwait(false);
                        _close?.NoteKeepAlive(DateTime.UtcNow);
                    }
                }
                catch (OperationCanceledException) { /* the timer ends with the wait */ }
                catch (Exception ex)
                {
                    _sink.OnLog(LogLevel.Warning, "Karakter seçimi beklenirken canlı tutma gönderilemedi: " + ex.Message);
                    NoteConnection("Karakter seçimi beklenirken canlı tutma gönderilemedi: " + ex.GetType().Name + ": " + ex.Message);
                }
            });
            string? chosen = null;
            var timedOut = false;
            try
            {
                chosen = await _chooser.ChooseAsync(requestId, wanted, available, waitCts.Token);
            }
            catch (OperationCanceledException) when (!stop.IsCancellationRequested)
            {
                // A cancellation that did not come from stop is treated as the choice timeout.
                timedOut = true;
            }
            finally
            {
                // Cancelling ends the keep-alive timer and closes the choice dialog.
                await waitCts.CancelAsync();
                try { await keepAlive; } catch { }
                _sink.OnCharacterChoices(null, null, null);
            }
            // A stop request during the choice leaves as a cancellation, not as a not-found
            // failure.
            stop.ThrowIfCancellationRequested();
            // A null result means either the timeout or the user cancelling, and both end the
            // attempt.
            if (chosen == null)
            {
                Brief(timedOut ? $"Karakter seçilmedi ({_t.CharacterChoiceTimeout.TotalMinutes:0} dk doldu); oturum kapatıldı" : "Karakter seçimi iptal edildi; oturum kapatıldı", LogLevel.Error);
                throw NotFound(timedOut ? "Seçim süresi doldu." : "Kullanıcı seçimi iptal etti.").Failure;
            }

            // The chosen name must match an entry exactly (ordinal); any other value fails as not
            // found.
            var matched = available.FirstOrDefault(a => a.Name == chosen)
                ?? throw NotFound($"Seçilen '{chosen}' listede yok.").Failure;
            Brief("Karakter seçildi: " + matched.Name);
            _sink.OnState(SessionState.SelectingCharacter, matched.Name);
            return matched.Name; // the chosen name drives the 0xB001 selection
        }
        finally
        {
            waitCts.Dispose();
        }
    }

    /// <summary>
    /// Waits for the selection answer (0xB001) and the character data: 0x34A5 starts it,
    /// 0x3013 carries the chunks and 0x34A6 ends it.
    /// </summary>
    private async Task<string> WaitForCharacterDataAsync(SilkroadConnection conn, LobbyCharacter character, CancellationToken stop)
    {
        // One deadline, WorldEntryTimeout, covers the selection answer, loading and all data
        // chunks.
        var deadline = DateTime.UtcNow + _t.WorldEntryTimeout;
        var selectStart = Now;
        // Time of the first 0x34A5; kept across repeats so WorldData timing starts at the first
        // one.
        long? dataStart = null;
        int? joinResult = null;
        MemoryStream? data = null;
        try
        {
            while (true)
            {
                Packet p;
                try
                {
                    // When the deadline passes after a 0xB001 with a result other than 1, e.g.
                    // first byte 2 followed by silence, the timeout is reported as a rejected
                    // selection.
                    p = await ReceiveUntilAsync(conn, deadline, "karakter verisi (0x34A5–0x34A6)", stop).ConfigureAwait(false);
                }
                catch (SessionFailure ex) when (ex.Error.Code == ErrorCode.Timeout && joinResult is int r and not 1)
                {
                    // A rejected selection (0xB001 result != 1) is the real cause of the timeout.
                    throw new SessionFailure(new SessionError(
                        ErrorCode.CharacterSelectionFailed,
                        $"Karakter seçimi reddedildi (0xB001 ilk bayt {r}); karakter verisi gelmedi.",
                        false, false, false));
                }
                switch (p.Opcode)
                {
                    case 0xB001:
                        // An empty 0xB001 body is recorded as -1, which also counts as a rejection
                        // if the data never comes.
                        joinResult = p.Remaining > 0 ? p.ReadByte() : -1;
                        Record(LoginStage.CharacterSelect, selectStart, $"0xB001={joinResult}");
                        _sink.OnLog(joinResult == 1 ? LogLevel.Verbose : LogLevel.Warning, $"Karakter seçimi yanıtı (0xB001) ilk bayt: {joinResult}.");
                        break;
                    case 0x34A5:
                        dataStart ??= Now;
                        // A new 0x34A5 starts a fresh buffer, so chunks from an earlier start are
                        // dropped.
                        data = new MemoryStream();
                        break;
                    case 0x3013:
                        // Chunks arriving before any 0x34A5 have no buffer and are ignored.
                        data?.Write(p.PayloadSpan);
                        break;
                    // 0x34A6 ends collection only after a start; without one it falls to the
                    // default case and is logged.
                    case 0x34A6 when data != null:
                        Record(LoginStage.WorldData, dataStart ?? selectStart, $"{data.Length:N0} bayt");
                        _characterData = data.ToArray();
                        return VerifyCharacterData(_characterData, character, joinResult);
                    case 0x34B5:
                        // The loading-screen start 0x34B5 is answered with 0x34B6 during world
                        // entry.
                        await conn.SendAsync(new Packet(0x34B6), stop).ConfigureAwait(false);
                        _sink.OnLog(LogLevel.Verbose, "Yükleme ekranı başladı (0x34B5); 0x34B6 yanıtlandı.");
                        break;
                    case 0x2110:   // XIGNCODE challenge: shown, no response sent
                        ReportXigncode("dünyaya giriş");
                        break;
                    default:
                        _sink.OnLog(LogLevel.Verbose, $"Dünyaya giriş sırasında paket: {p}.");
                        break;
                }
            }
        }
        finally { data?.Dispose(); }
    }

    /// <summary>
    /// Compares the header of the received character data with the selected list entry.
    /// A model mismatch fails the session; level or name mismatches are only logged.
    /// </summary>
    private string VerifyCharacterData(byte[] data, LobbyCharacter character, int? joinResult)
    {
        // Model and level are read from the start of the collected data itself, not from the list
        // entry.
        var h = AlrorexPackets.ParseCharacterDataHeader(data); // model+level from the start of the record itself
        var modelOk = h.ModelId == character.ModelId;
        var levelOk = h.Level == character.Level;
        // The name is looked up in the data as a length-prefixed string.
        var nameOk = AlrorexPackets.ContainsLengthPrefixedName(data, character.Name);
        var verdict = $"0xB001={joinResult?.ToString() ?? "yok"}; karakter verisi {data.Length} bayt; " +
                      $"model {h.ModelId} {(modelOk ? "=" : "≠")} liste {character.ModelId}; " +
                      $"seviye {h.Level} {(levelOk ? "=" : "≠")} liste {character.Level}; " +
                      $"ad {(nameOk ? "veride bulundu" : "veride bulunamadı")}";
        // Only a model mismatch fails the attempt, as CharacterDataMismatch.
        if (!modelOk) throw new SessionFailure(new SessionError(ErrorCode.CharacterDataMismatch, $"Gelen karakter verisi seçilen karakterle eşleşmiyor ({verdict}).", true, false, false));

        // Equal model but a different level (say 40 against 41) or a missing name logs "kısmen
        // eşleşti" at Warning and continues.
        _sink.OnLog(levelOk && nameOk ? LogLevel.Verbose : LogLevel.Warning,
            $"Karakter verisi {(levelOk && nameOk ? "doğrulandı" : "kısmen eşleşti")}: {verdict}.");
        return verdict;
    }

    /// <summary>
    /// Oyunda: gelen her paket oyun oturumuna (yoksa yalnız kayda) gider, canlı tutma arka planda sürer.
    /// Durdurulunca düzgün çıkış yapılır; sunucu oturumu kapatırsa (0x300A) ya da bağlantı koparsa deneme biter.
    /// </summary>
    private async Task<SessionOutcome> InGameLoopAsync(SilkroadConnection conn, LobbyCharacter character, string server, string evidence, CancellationToken stop)
    {
        // From here on, any failure counts as a disconnect and the sink gets liveness with this
        // start time.
        _inGameSince = DateTime.UtcNow;
        _sink.OnQueue(null);
        _sink.OnState(SessionState.InGame, $"{character.Name} @ {server}");
        _sink.OnCharacter(new CharacterSnapshot(server, character.Name, character.Level, character.ModelId, _inGameSince.Value, evidence));
        // Start 0 measures from construction, so this entry is the total time until the game was
        // entered.
        Record(LoginStage.NetworkTotal, 0);
        _sink.OnLog(LogLevel.Info, $"Deneme süreleri: {FormatTimings()} — oyunda.");
        Brief($"Oyunda: {character.Name} (Lv {character.Level}) @ {server}");
        NoteConnection($"Oyuna girildi: {character.Name} @ {server}.");

        // Cancelled by stop or by a keep-alive failure; the receive filters below tell the two
        // apart.
        using var loop = CancellationTokenSource.CreateLinkedTokenSource(stop);
        // The keep-alive runs alongside the receive loop; on a send failure it sets
        // _keepAliveFailed before cancelling the loop so the filter sees the flag.
        var keepAlive = Task.Run(async () =>
        {
            try { await KeepAliveAsync(conn, loop.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // A failed keep-alive means the connection is gone; the receive wait ends with it.
                _keepAliveFailed = true;
                _sink.OnLog(LogLevel.Warning, "Canlı tutma (0x2002) gönderilemedi: " + ex.Message);
                NoteConnection("Canlı tutma gönderilemedi: " + ex.GetType().Name + ": " + ex.Message);
                await loop.CancelAsync().ConfigureAwait(false);
            }
        });
        try
        {
            while (true)
            {
                Packet p;
                try
                {
                    // Waits with no deadline; in-game silence is only reported by the keep-alive's
                    // stale check.
                    p = await conn.ReceiveAsync(loop.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (stop.IsCancellationRequested)
                {
                    // On stop, the keep-alive is ended first so nothing else writes to the
                    // connection while the logout exchange runs.
                    await loop.CancelAsync().ConfigureAwait(false);
                    await keepAlive.ConfigureAwait(false);
                    await GracefulLogoutAsync(conn).ConfigureAwait(false);
                    return new SessionOutcome(OutcomeKind.Succeeded, null, _inGameSince, DateTime.UtcNow);
                }
                catch (OperationCanceledException) when (_keepAliveFailed)
                {
                    // A keep-alive failure becomes a closed connection, using the send fault when
                    // there is one and the general fault otherwise.
                    throw new ConnectionClosedException(conn.Description, conn.SendFault ?? conn.Fault);
                }
                // Challenge and notice packets are inspected and then still handed on like any
                // other packet.
                if (p.Opcode == 0x2110) ReportXigncode("oyun");
                else if (p.Opcode == 0x3026) NoteServerNotice(p);
                // With a game session the packet goes to it; otherwise it is only journaled as
                // incoming.
                if (_game is { } game) game.OnServerPacket(p);
                else _journal?.Record(p, true);
                // A world reload (teleport) is answered as at world entry: the loading start 0x34B5 with
                // 0x34B6, the end of the character data (0x34A6) with the ready notice 0x3012.
                if (p.Opcode is 0x34B5 or 0x34A6)
                {
                    // Each answer is sent on the loop token and recorded as a direct send, so the
                    // game session and journal see it.
                    var answer = new Packet(p.Opcode == 0x34B5 ? (ushort)0x34B6 : (ushort)0x3012);
                    await conn.SendAsync(answer, loop.Token).ConfigureAwait(false);
                    RecordDirectSend(answer);
                }
                // 0x300A not triggered by a logout request ends the attempt as a server drop;
                // since _inGameSince is set, Fail reports Disconnected.
                if (p.Opcode == 0x300A)
                {
                    _sink.OnLog(LogLevel.Warning, "Sunucu oturumu kapattı (0x300A).");
                    NoteConnection("Sunucu oturumu kapattı (0x300A); istek bizden değildi.");
                    return Fail(new SessionError(ErrorCode.ServerDropped, "Sunucu oturumu kapattı (0x300A).", false, true, false));
                }
            }
        }
        finally
        {
            // Runs on every exit, including exceptions, so the keep-alive task never outlives the
            // loop.
            await loop.CancelAsync().ConfigureAwait(false);
            await keepAlive.ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Bağlantının kapanış kaydını bir kez üretir ve yayımlar; sonraki çağrılar (dış katmanların catch'leri) bir şey yapmaz.
    /// </summary>
    private void PublishClose(SilkroadConnection conn, Exception? error, bool stopRequested)
    {
        // Builds the close record from what is known at this moment and sends it to the sink; any
        // later call does nothing.
        var close = _close;
        if (close == null || _closeInfo != null) return;
        // Includes the sink's last stop request, whether the game was reached, whether the
        // keep-alive failed and how the receive side ended.
        var facts = new CloseFacts(error, stopRequested, _profile.Proxy.Kind == ProxyKind.Socks5, _sink.LastStopRequest,
            _inGameSince.HasValue, _keepAliveFailed, conn.ReceiveEnd);
        _closeInfo = close.Close(facts, _inGameSince);
        _sink.OnConnectionClosed(_closeInfo);
    }

    /// <summary>
    /// Sends the logout request (0x7005) and waits for the server to close the session with 0x300A.
    /// The outcome is noted on the connection in every case.
    /// </summary>
    private async Task GracefulLogoutAsync(SilkroadConnection conn)
    {
        _sink.OnState(SessionState.Stopping, "oyundan çıkış isteniyor");
        // The logout has its own timeout instead of stop, which is already cancelled when this
        // runs.
        using var cts = new CancellationTokenSource(_t.LogoutTimeout);
        var started = Now;
        try
        {
            var request = AlrorexPackets.LogoutRequest();
            await conn.SendAsync(request, cts.Token).ConfigureAwait(false);
            RecordDirectSend(request);
            _logoutNote = "Düzgün çıkış: 0x7005 gönderildi";
            _sink.OnLog(LogLevel.Info, "Çıkış isteği gönderildi (0x7005 [1]); sunucunun oturumu kapatması bekleniyor.");

            while (true)
            {
                // Packets arriving during logout are only journaled; the game session no longer
                // gets them.
                var packet = await conn.ReceiveAsync(cts.Token).ConfigureAwait(false);
                _journal?.Record(packet, true);
                // Resets the read position after journaling so the 0xB005 parse starts from the
                // beginning.
                packet.Seek(0);
                // An accepted 0xB005 keeps waiting for 0x300A after the countdown; a rejected one
                // returns at once and leaves closing to the caller.
                if (packet.Opcode == 0xB005)
                {
                    var hex = packet.ToHex(16);
                    var (accepted, countdown, error) = AlrorexPackets.ParseLogoutResponse(packet);
                    _sink.OnLog(accepted ? LogLevel.Info : LogLevel.Warning, accepted
                        ? $"Sunucu çıkışı kabul etti (0xB005 {hex}; geri sayım {countdown} sn)."
                        : $"Sunucu çıkışı reddetti (0xB005 {hex}; hata {error}); bağlantı kapatılacak.");
                    _logoutNote = accepted
                        ? $"Düzgün çıkış: 0x7005 → 0xB005 kabul (geri sayım {countdown} sn)"
                        : $"Düzgün çıkış: 0x7005 → 0xB005 ret (hata {error}); bağlantıyı Worker kapattı";
                    if (!accepted) return;
                    continue;
                }
                // Only 0x300A ends the wait; every other packet is ignored.
                if (packet.Opcode == 0x300A) break;
            }
            _logoutNote = $"Düzgün çıkış: 0x7005 → 0x300A ile onaylandı ({Now - started} ms)";
            _sink.OnLog(LogLevel.Info, "Sunucu oturumu kapattı (0x300A): düzgün çıkış tamamlandı.");
            Brief("Oyundan çıkış yapıldı");
        }
        catch (OperationCanceledException)
        {
            // Cancellation here can only come from LogoutTimeout, so no confirmation arrived in
            // time.
            _logoutNote = $"Düzgün çıkış: {_t.LogoutTimeout.TotalSeconds:0} sn içinde 0x300A onayı gelmedi; bağlantıyı Worker kapattı";
            _sink.OnLog(LogLevel.Warning, $"Sunucudan {_t.LogoutTimeout.TotalSeconds:0} sn içinde çıkış onayı (0x300A) gelmedi; bağlantı kapatılıyor.");
            Brief("Çıkış onayı gelmedi; bağlantı kapatıldı", LogLevel.Warning);
        }
        catch (ConnectionClosedException closed)
        {
            // Names the socket error when one is found in the exception chain; otherwise the close
            // is described as a plain FIN.
            var kind = ConnectionCloseRecorder.FindSocketError(closed) is { } se ? ConnectionCloseRecorder.SocketText(se) : "FIN";
            _logoutNote = "Düzgün çıkış: 0x7005 sonrası sunucu 0x300A göndermeden bağlantıyı kapattı (" + kind + ")";
            _sink.OnLog(LogLevel.Info, "Çıkış isteğinden sonra sunucu bağlantıyı kapattı.");
        }
        catch (Exception ex)
        {
            _logoutNote = "Düzgün çıkış sırasında hata: " + ex.GetType().Name + ": " + ex.Message;
            _sink.OnLog(LogLevel.Warning, "Çıkış sırasında hata: " + ex.Message + "; bağlantı kapatılıyor.");
        }
        finally
        {
            // The last note set on any path is written to the connection once, whether logout
            // succeeded, timed out or failed.
            var note = _logoutNote;
            if (note != null) NoteConnection(note);
        }
    }

    /// <summary>
    /// Sends 0x2002 at the profile's interval and reports liveness; warns once while the
    /// server stays silent in game and notes when data arrives again.
    /// </summary>
    private async Task KeepAliveAsync(SilkroadConnection conn, CancellationToken token)
    {
        // The timer ticks at the shorter of LivenessInterval and the keep-alive interval: with
        // keep-alive 10 s and liveness 2 s it ticks every 2 s and pings on every fifth tick.
        var interval = TimeSpan.FromSeconds(_profile.KeepAliveSeconds);
        var nextPing = DateTime.UtcNow + interval;
        var staleWarned = false;
        using var timer = new PeriodicTimer(_t.LivenessInterval < interval ? _t.LivenessInterval : interval);
        while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
        {
            var now = DateTime.UtcNow;
            if (now >= nextPing)
            {
                var ping = new Packet(0x2002);
                await conn.SendAsync(ping, token).ConfigureAwait(false);
                _close?.NoteKeepAlive(DateTime.UtcNow);
                RecordDirectSend(ping);
                // Advances by a whole interval to keep a steady rhythm; if that is already in the
                // past, e.g. after a slow send, the next ping is set one interval from now, so
                // pings never burst.
                nextPing += interval;
                if (nextPing <= now) nextPing = now + interval;
            }
            var lastReceive = conn.LastReceiveUtc;
            // Liveness is reported on every tick, independent of pings.
            _sink.OnLiveness(lastReceive, _inGameSince);
            var silence = now - lastReceive;
            // Warns once per silent period, only in game and only when the gap since the last
            // receive exceeds StaleAfter.
            if (!staleWarned && _inGameSince.HasValue && silence > _t.StaleAfter)
            {
                staleWarned = true;
                _sink.OnLog(LogLevel.Warning, $"Sunucudan {silence.TotalSeconds:0} sn'dir veri gelmiyor; canlılık bilgisi eskidi (bağlantı açık).");
                NoteConnection($"Sunucudan {silence.TotalSeconds:0} sn'dir veri gelmiyor (bağlantı açık; canlı tutma sürüyor).");
                // Skips the recovery check on the tick that raised the warning.
                continue;
            }
            // Once data arrives again and the gap drops below StaleAfter, the warning is re-armed
            // and the recovery is noted.
            if (staleWarned && silence < _t.StaleAfter)
            {
                staleWarned = false;
                NoteConnection("Sunucudan veri yeniden geliyor.");
            }
        }
    }

    /// <summary>Reports the first XIGNCODE challenge (0x2110) of the session; this engine sends no answer.</summary>
    private void ReportXigncode(string phase)
    {
        // Only the first challenge of the session reaches the sink; later ones are silent.
        if (_xigncodeReported) return;
        _xigncodeReported = true;
        _sink.OnXigncodeChallenge();
        _sink.OnLog(LogLevel.Error, $"Sunucu XIGNCODE doğrulaması (0x2110) gönderdi ({phase} aşamasında). Bu motor XIGNCODE yanıtı üretmez; sunucu oturumu kapatabilir.");
        _sink.OnSummary(LogLevel.Warning, $"Sunucu XIGNCODE doğrulaması istedi ({phase}); bu motor yanıtlayamaz");
    }

    /// <summary>
    /// Opens a connection directly or through the SOCKS5 proxy, then waits for the server's
    /// identity packet (0x2001) that ends the security handshake.
    /// </summary>
    private async Task<SilkroadConnection> ConnectAsync(string role, string host, int port, CancellationToken stop)
    {
        // Only the gateway keeps its role name in messages; any other role is shown as the game
        // server.
        var roleText = role == GatewayRole ? GatewayRole : "Oyun sunucusu";
        var gateway = role == GatewayRole;
        // The agent timeouts fall back to the gateway ones when not set.
        var connectTimeout = gateway ? _t.ConnectTimeout : _t.AgentConnectTimeout ?? _t.ConnectTimeout;
        var handshakeTimeout = gateway ? _t.HandshakeTimeout : _t.AgentHandshakeTimeout ?? _t.HandshakeTimeout;
        var target = gateway ? "gateway sunucusuna" : "oyun sunucusuna";
        Brief(_profile.Proxy.Kind == ProxyKind.Socks5
            ? $"{target} [{host}:{port}] proxy [{ProxyBrief}] ile bağlanıyor"
            : $"{target} [{host}:{port}] doğrudan bağlanıyor (proxy yok)");
        var stageStart = Now;
        Stream stream;
        // Proxy kind None connects directly, Socks5 through the proxy; any other kind is rejected
        // as invalid configuration.
        switch (_profile.Proxy.Kind)
        {
            case ProxyKind.None:
                _sink.OnLog(LogLevel.Warning, $"Profil proxysiz (doğrudan) bağlantı kullanıyor: {host}:{port} (DNS bu bilgisayarda çözümlenir).");
                stream = await DirectConnector.ConnectAsync(host, port, connectTimeout, stop).ConfigureAwait(false);
                // Connect stages are timed only for the gateway connection.
                if (gateway) Record(LoginStage.DirectTcp, stageStart);
                break;
            case ProxyKind.Socks5:
                if (gateway) _sink.OnState(SessionState.ConnectingProxy, _profile.Proxy.Display);
                _sink.OnLog(LogLevel.Info, $"{roleText} bağlantısı proxy üzerinden açılıyor ({_profile.Proxy.Display} → {host}:{port}).");
                stream = await Socks5Client.ConnectAsync(_profile.Proxy, host, port, connectTimeout,
                    message => _sink.OnLog(LogLevel.Info, message), stop,
                    completed =>
                    {
                        // The proxy client reports each finished step; for the gateway it records
                        // TCP, auth or tunnel and restarts stageStart, so each entry times one
                        // step.
                        if (!gateway) return;
                        Record(completed switch
                        {
                            ProxyFailureStage.TcpConnect => LoginStage.ProxyTcp,
                            ProxyFailureStage.Authentication => LoginStage.ProxyAuth,
                            _ => LoginStage.ProxyTunnel,
                        }, stageStart);
                        stageStart = Now;
                    }).ConfigureAwait(false);
                break;
            default:
                throw new SessionFailure(new SessionError(ErrorCode.ConfigurationInvalid, "HTTP CONNECT bu sürümde etkin değil (uçtan uca test edilmedi); SOCKS5 kullanın.", true, true, false));
        }
        // Gateway state changes here; for the agent, state changes come from later stages.
        if (gateway) _sink.OnState(SessionState.ConnectingGateway, $"{host}:{port}");

        var handshakeStart = Now;
        var conn = new SilkroadConnection(stream, $"{roleText} {host}:{port}");
        try
        {
            conn.HandshakePacketReceived += p => _sink.OnLog(LogLevel.Verbose, $"{roleText}: güvenlik el sıkışma paketi {p}.");
            conn.Start();
            // The handshake deadline covers all packets until 0x2001.
            var deadline = DateTime.UtcNow + handshakeTimeout;
            while (true)
            {
                var packet = await ReceiveUntilAsync(conn, deadline, roleText.ToLowerInvariant() + " kimlik paketi (0x2001)", stop).ConfigureAwait(false);
                // The identity packet ends the wait; its string is logged as the server identity.
                if (packet.Opcode == 0x2001)
                {
                    var identity = packet.ReadString();
                    if (gateway) Record(LoginStage.GatewayHandshake, handshakeStart);
                    _sink.OnLog(LogLevel.Info, roleText + " bağlantısı kuruldu; güvenlik el sıkışması tamamlandı (sunucu kimliği: " + identity + ").");
                    Brief("Bağlandı");
                    return conn;
                }
                // Packets arriving before the identity packet are logged and skipped.
                _sink.OnLog(LogLevel.Verbose, $"{roleText}: kimlik paketinden önce beklenmeyen paket {packet}.");
            }
        }
        catch
        {
            // Any failure, including a timeout or stop, disposes the connection before rethrowing,
            // so callers never receive a half-open one.
            await conn.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Receives packets until the handler accepts one. XIGNCODE challenges are reported and
    /// skipped; other packets are logged.
    /// </summary>
    private async Task<T> ExpectAsync<T>(SilkroadConnection conn, TimeSpan timeout, string waitingFor, Func<Packet, T?> handler, CancellationToken stop) where T : class
    {
        // One deadline covers every packet read, so skipped packets do not extend the wait.
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            Packet p = await ReceiveUntilAsync(conn, deadline, waitingFor, stop);
            // The 0x2110 challenge is reported and never given to the handler.
            if (p.Opcode == 0x2110)
            {
                ReportXigncode(waitingFor);
                continue;
            }
            // A null from the handler means "not this packet"; it is logged and the wait
            // continues.
            var result = handler(p);
            if (result != null) return result;
            _sink.OnLog(LogLevel.Verbose, $"{waitingFor} beklenirken paket: {p}.");
        }
    }

    /// <summary>Waits for a packet; the deadline miss is an error (SessionFailure(Timeout)).</summary>
    private static async Task<Packet> ReceiveUntilAsync(SilkroadConnection conn, DateTime deadlineUtc, string waitingFor, CancellationToken stop)
        => await ReceiveOrTimeoutAsync(conn, deadlineUtc, stop) ?? throw new SessionFailure(Errors.Timeout(waitingFor));

    /// <summary>
    /// Returns null if no packet arrives by the deadline. The caller's token remains authoritative:
    /// when stop is cancelled, ReceiveAsync throws OperationCanceledException.
    /// </summary>
    private static async Task<Packet?> ReceiveOrTimeoutAsync(SilkroadConnection conn, DateTime deadlineUtc, CancellationToken stop)
    {
        // A deadline already in the past returns null without reading from the connection.
        var remaining = deadlineUtc - DateTime.UtcNow;
        if (remaining <= TimeSpan.Zero) return null;
        // The linked source fires at the deadline; that cancellation becomes null, while a stop
        // cancellation propagates.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
        timeout.CancelAfter(remaining);
        try { return await conn.ReceiveAsync(timeout.Token); }
        catch (OperationCanceledException) when (!stop.IsCancellationRequested) { return null; }
    }

    /// <summary>
    /// Any other opcode returns null, so ExpectAsync keeps waiting for the shard list.
    /// </summary>
    private IReadOnlyList<ShardInfo>? ParseShardPage(Packet p)
        => p.Opcode == 0xA101 ? ParseAndPublishShards(p) : null;

    /// <summary>
    /// Both names are trimmed and compared ignoring case, so " Alpha " in the list matches "alpha"
    /// in the profile.
    /// </summary>
    private bool ShardIsRequested(ShardInfo s) => string.Equals(s.Name.Trim(), _profile.ServerName.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Includes the published close summary when there is one, so the host sees why the game
    /// session was detached.
    /// </summary>
    private string DetachReason => _closeInfo is { } close ? "oturum bağlantısı kapandı: " + close.Summary : "oturum bağlantısı kapandı";
}
