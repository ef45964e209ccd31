using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Ipc;
using TallaRa.Data;

namespace TallaRa.Services;

/// <summary>
/// Manager'ın Agent'larla bağlantısı. Bu bilgisayardaki Agent'a yerel borudan bağlanır (yanıt veren yoksa
/// Agent'ı başlatır), eşleştirilmiş uzak Agent'ların kanallarını <see cref="RemoteAgentListener"/>'dan alır.
/// Bilgisayar başına durum, hesap başına son oturum durumu tutar; komutları hesabın bilgisayarına gönderir ve
/// Agent'ın yanıtını (<see cref="CommandResultMessage"/>) döndürür.
/// </summary>
public sealed class ManagerHub : IAsyncDisposable
{
    /// <summary>Durdurma 20 sn'ye dek sürebilir; yanıtı bundan uzun beklenmez.</summary>
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan SilenceLimit = TimeSpan.FromSeconds(60);

    private readonly ManagerDatabase _db;
    private readonly string _localPipeName;
    private readonly ConcurrentDictionary<Guid, ComputerState> _computers = new();
    private readonly ConcurrentDictionary<Guid, SessionView> _sessions = new();
    private readonly ConcurrentDictionary<Guid, (Guid ComputerId, TaskCompletionSource<CommandResultMessage> Result)> _pending = new();
    private readonly CancellationTokenSource _cts = new();
    private Task? _localLoop;
    private Task? _keepAlive;
    private DateTime _agentStartedUtc = DateTime.MinValue;
    private bool _agentMissingReported;

    /// <param name="localPipeName">Yerel Agent borusu; verilmezse <see cref="AppPaths.AgentPipeName"/>.</param>
    public ManagerHub(ManagerDatabase db, string? localPipeName = null)
    {
        _db = db;
        _localPipeName = localPipeName ?? AppPaths.AgentPipeName;
        // Bu bilgisayar her zaman kayıtlıdır; hesaplar ona atanabilsin.
        if (!db.GetComputers().Any(c => c.Kind == ComputerKind.Local))
            db.UpsertComputer(new ComputerRecord { Name = Environment.MachineName, Kind = ComputerKind.Local });
        ReloadComputers();
    }

    /// <summary>Bir hesabın oturum durumu değişti (Agent'tan yeni durum ya da ilk görüntü geldi).</summary>
    public event Action<SessionView>? SessionChanged;
    public event Action<WorldSnapshotMessage>? WorldReceived;
    public event Action<PacketBatchMessage>? PacketsReceived;
    /// <summary>Agent günlükleri ve Manager'ın kendi notları.</summary>
    public event Action<LogEntry>? LogReceived;
    /// <summary>Bir bilgisayarın bağlantısı, Agent bilgisi ya da kaynak istatistiği değişti; liste değişince de gelir.</summary>
    public event Action<ComputerState>? ComputerChanged;

    public IReadOnlyList<ComputerState> Computers =>
        _computers.Values.OrderBy(c => c.Kind).ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

    public ComputerState? Computer(Guid? computerId) =>
        computerId is { } id && _computers.TryGetValue(id, out var state) ? state : null;

    public IReadOnlyList<SessionView> Sessions => _sessions.Values.ToList();

    public SessionView? Session(Guid profileId) => _sessions.TryGetValue(profileId, out var view) ? view : null;

    public void Start()
    {
        _localLoop ??= Task.Run(() => LocalLoopAsync(_cts.Token));
        _keepAlive ??= Task.Run(() => KeepAliveLoopAsync(_cts.Token));
    }

    /// <summary>Bilgisayar listesini veritabanından yeniler (eşleştirme ya da kaldırma sonrası).</summary>
    public void ReloadComputers()
    {
        var records = _db.GetComputers();
        foreach (var record in records)
        {
            var state = _computers.GetOrAdd(record.Id, _ => new ComputerState
            {
                ComputerId = record.Id, Name = record.Name, Kind = record.Kind,
                AgentId = record.AgentId, AgentVersion = record.AgentVersion, LastSeenUtc = record.LastSeenUtc,
            });
            state.Name = record.Name;
            ComputerChanged?.Invoke(state);
        }
        foreach (var removed in _computers.Values.Where(c => records.All(r => r.Id != c.ComputerId)).ToList())
        {
            _computers.TryRemove(removed.ComputerId, out _);
            // Kaldırılan bilgisayarın bağlantısı da kapanır.
            _ = removed.Channel?.DisposeAsync().AsTask();
            ComputerChanged?.Invoke(removed);
        }
    }

    /// <summary>Manager'ın kendi günlük notu (Agent'tan gelmeyen).</summary>
    public void NotifyLocal(LogLevel level, string profileName, string message) =>
        LogReceived?.Invoke(new LogEntry(0, DateTime.UtcNow, level, "Manager", profileName, message));

    // ------------------------------------------------------------------ komutlar

    public Task<CommandResultMessage> StartAsync(ProfileRecord profile, string? origin = null)
    {
        var commandId = Guid.NewGuid();
        return SessionProfileOf(profile, commandId, out var session) is { } refused
            ? Task.FromResult(refused)
            : SendAsync(profile.ComputerId, new StartSessionCommand(commandId, session!) { Origin = CommandOrigin.Resolve(origin, "Başlat"), RequestedUtc = DateTime.UtcNow });
    }

    public Task<CommandResultMessage> RestartAsync(ProfileRecord profile, string? origin = null)
    {
        var commandId = Guid.NewGuid();
        return SessionProfileOf(profile, commandId, out var session) is { } refused
            ? Task.FromResult(refused)
            : SendAsync(profile.ComputerId, new RestartSessionCommand(commandId, session!) { Origin = CommandOrigin.Resolve(origin, "Yeniden başlat"), RequestedUtc = DateTime.UtcNow });
    }

    public Task<CommandResultMessage> StopAsync(ProfileRecord profile, string? origin = null) =>
        SendAsync(profile.ComputerId, new StopSessionCommand(Guid.NewGuid(), profile.Id) { Origin = CommandOrigin.Resolve(origin, "Durdur"), RequestedUtc = DateTime.UtcNow });

    /// <summary>Bir bilgisayardaki bütün oturumları durdurur.</summary>
    public Task<CommandResultMessage> StopAllAsync(Guid computerId, string? origin = null) =>
        SendAsync(computerId, new StopAllCommand(Guid.NewGuid()) { Origin = CommandOrigin.Resolve(origin, "Tümünü durdur"), RequestedUtc = DateTime.UtcNow });

    public Task<CommandResultMessage> SendBotAsync(ProfileRecord profile, BotAction action, BotSettings? settings, string? origin) =>
        SendAsync(profile.ComputerId, new BotCommand(Guid.NewGuid(), profile.Id, action, settings!)
        { Origin = CommandOrigin.Resolve(origin, "Bot › " + action), RequestedUtc = DateTime.UtcNow });

    public Task<CommandResultMessage> SendGameAsync(ProfileRecord profile, GameAction action, GameActionArgs args, Guid? commandId = null) =>
        SendAsync(profile.ComputerId, new GameCommand(commandId ?? Guid.NewGuid(), profile.Id, action, args)
        { Origin = CommandOrigin.Resolve(args.Origin, "Oyun › " + action), RequestedUtc = DateTime.UtcNow });

    /// <summary><paramref name="character"/> null ise seçim iptal edilir.</summary>
    public Task<CommandResultMessage> SendCharacterChoiceAsync(ProfileRecord profile, Guid requestId, string? character, string origin) =>
        SendAsync(profile.ComputerId, new CharacterChoiceCommand(Guid.NewGuid(), profile.Id, requestId, character!)
        { Origin = origin, RequestedUtc = DateTime.UtcNow });

    /// <summary>Parolaları çözer ve kayıtlı bot ayarlarını ekler; çözülemezse komutun ret yanıtını verir.</summary>
    private CommandResultMessage? SessionProfileOf(ProfileRecord profile, Guid commandId, out SessionProfile? session)
    {
        session = null;
        if (Computer(profile.ComputerId) is not { } computer)
            return new CommandResultMessage(commandId, false, "Hesaba bir bilgisayar atanmamış; hesabı düzenleyip bilgisayar seçin.");
        try
        {
            session = profile.ToSessionProfile(computer.Name) with { BotSettingsJson = _db.GetBotSettingsJson(profile.Id) };
            return null;
        }
        catch (InvalidOperationException ex)
        {
            return new CommandResultMessage(commandId, false, ex.Message);
        }
    }

    private async Task<CommandResultMessage> SendAsync(Guid? computerId, CommandMessage command)
    {
        if (Computer(computerId) is not { } computer)
            return new CommandResultMessage(command.CommandId, false, "Hesaba bir bilgisayar atanmamış; komut gönderilmedi.");
        if (computer.Channel is not { } channel)
            return new CommandResultMessage(command.CommandId, false, $"{computer.Name} bilgisayarındaki Agent'a bağlı değil; komut gönderilmedi.");
        var pending = _pending.GetOrAdd(command.CommandId,
            _ => (computer.ComputerId, new TaskCompletionSource<CommandResultMessage>(TaskCreationOptions.RunContinuationsAsynchronously)));
        try
        {
            await channel.SendAsync(command, _cts.Token).ConfigureAwait(false);
            return await pending.Result.Task.WaitAsync(CommandTimeout, _cts.Token).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return new CommandResultMessage(command.CommandId, false, $"{computer.Name}: Agent yanıt vermedi (zaman aşımı); komutun sonucu bilinmiyor.");
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException)
        {
            return new CommandResultMessage(command.CommandId, false, $"{computer.Name} bilgisayarına gönderilemedi: {ex.Message}");
        }
        finally
        {
            _pending.TryRemove(command.CommandId, out _);
        }
    }

    // ------------------------------------------------------------------ bağlantılar

    /// <summary>Kimliği doğrulanmış uzak Agent kanalı; bağlantı kapanana dek sürer.</summary>
    internal async Task AttachRemoteAsync(Guid computerId, FramedJsonChannel channel, string transport, CancellationToken cancellationToken)
    {
        if (Computer(computerId) is null) ReloadComputers();
        if (Computer(computerId) is not { } computer)
        {
            await channel.DisposeAsync().ConfigureAwait(false);
            return;
        }
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _cts.Token);
        await RunChannelAsync(computer, channel, transport, linked.Token).ConfigureAwait(false);
    }

    /// <summary>Bu bilgisayardaki Agent'a yerel borudan bağlanır; yanıt veren yoksa Agent'ı başlatır.</summary>
    private async Task LocalLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            if (_computers.Values.FirstOrDefault(c => c.Kind == ComputerKind.Local) is not { } local) return;
            var pipe = new NamedPipeClientStream(".", _localPipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            try
            {
                await pipe.ConnectAsync(2000, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is TimeoutException or IOException)
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
                StartLocalAgent();
                try { await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                continue;
            }
            catch (OperationCanceledException)
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
                return;
            }
            _agentMissingReported = false;
            await RunChannelAsync(local, new FramedJsonChannel(pipe, ownsStream: true), "yerel boru", cancellationToken).ConfigureAwait(false);
            try { await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>Agent programı Manager'ın yanında durur; tek örnek olduğundan yeniden başlatma zararsızdır, yine de en çok 30 sn'de bir denenir.</summary>
    private void StartLocalAgent()
    {
        if (DateTime.UtcNow - _agentStartedUtc < TimeSpan.FromSeconds(30)) return;
        _agentStartedUtc = DateTime.UtcNow;
        var path = Path.Combine(AppContext.BaseDirectory, "Alrorex.Agent.exe");
        if (!File.Exists(path))
        {
            // Bir kez yazılır; Agent bağlanınca yeniden yazılabilir.
            if (!_agentMissingReported) NotifyLocal(LogLevel.Warning, "-", $"Yerel Agent yanıt vermiyor ve başlatılamadı: {path} bulunamadı.");
            _agentMissingReported = true;
            return;
        }
        try
        {
            using var _ = Process.Start(new ProcessStartInfo(path, "--quiet") { UseShellExecute = true, WorkingDirectory = AppContext.BaseDirectory });
            NotifyLocal(LogLevel.Info, "-", "Yerel Agent yanıt vermiyordu; başlatıldı.");
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            NotifyLocal(LogLevel.Warning, "-", $"Yerel Agent başlatılamadı: {ex.Message}");
        }
    }

    private async Task RunChannelAsync(ComputerState computer, FramedJsonChannel channel, string transport, CancellationToken cancellationToken)
    {
        FramedJsonChannel? previous;
        lock (computer)
        {
            previous = computer.Channel;
            computer.Channel = channel;
            computer.Connected = true;
            computer.Transport = transport;
            computer.LastSeenUtc = DateTime.UtcNow;
        }
        // Aynı Agent yeniden bağlandı: eski (yarı kopuk) bağlantı bırakılır.
        if (previous is not null) await previous.DisposeAsync().ConfigureAwait(false);
        NotifyLocal(LogLevel.Info, "-", $"{computer.Name}: Agent'a bağlanıldı ({transport}).");
        ComputerChanged?.Invoke(computer);
        try
        {
            // Merhaba: elimizdeki son günlük sırası ve onu veren Agent örneği; Agent sonrasını, oturum görüntüsünü ve son dünyaları gönderir.
            await channel.SendAsync(new AgentAttachMessage(string.Empty, Interlocked.Read(ref computer.LastLogSequence), computer.AgentInstance), cancellationToken)
                .ConfigureAwait(false);
            while (await channel.ReceiveAsync(cancellationToken).ConfigureAwait(false) is { } message)
            {
                computer.LastSeenUtc = DateTime.UtcNow;
                Handle(computer, message);
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or InvalidDataException
            or ObjectDisposedException or JsonException) { }
        finally
        {
            bool current;
            lock (computer)
            {
                current = ReferenceEquals(computer.Channel, channel);
                if (current)
                {
                    computer.Channel = null;
                    computer.Connected = false;
                }
            }
            await channel.DisposeAsync().ConfigureAwait(false);
            if (current)
            {
                // Yanıtı gelmeyecek komutlar beklemede kalmaz.
                foreach (var (id, pending) in _pending.Where(p => p.Value.ComputerId == computer.ComputerId).ToList())
                    pending.Result.TrySetResult(new CommandResultMessage(id, false, $"{computer.Name}: Agent bağlantısı koptu; komutun sonucu bilinmiyor."));
                if (!_cts.IsCancellationRequested) NotifyLocal(LogLevel.Warning, "-", $"{computer.Name}: Agent bağlantısı kapandı ({transport}).");
                ComputerChanged?.Invoke(computer);
            }
        }
    }

    private void Handle(ComputerState computer, IpcMessage message)
    {
        switch (message)
        {
            case HelloAckMessage hello:
                computer.AgentId = hello.AgentId;
                computer.AgentVersion = hello.AgentVersion;
                computer.AgentInstance = hello.AgentInstance;
                computer.MaxConcurrentLogins = hello.MaxConcurrentLogins;
                ComputerChanged?.Invoke(computer);
                break;
            case CommandResultMessage result:
                if (_pending.TryGetValue(result.CommandId, out var pending)) pending.Result.TrySetResult(result);
                break;
            case SessionSnapshotMessage snapshot:
                foreach (var status in snapshot.Sessions) OnStatus(computer, status);
                break;
            case SessionStatusMessage status:
                OnStatus(computer, status.Status);
                break;
            case LogBatchMessage batch when batch.Entries.Count > 0:
                Interlocked.Exchange(ref computer.LastLogSequence, batch.Entries[^1].Sequence);
                foreach (var entry in batch.Entries) LogReceived?.Invoke(entry);
                break;
            case AgentStatsMessage stats:
                computer.Stats = stats;
                ComputerChanged?.Invoke(computer);
                break;
            case WorldSnapshotMessage world:
                WorldReceived?.Invoke(world);
                break;
            case PacketBatchMessage packets:
                PacketsReceived?.Invoke(packets);
                break;
        }
    }

    private void OnStatus(ComputerState computer, SessionStatus status)
    {
        var view = new SessionView(computer.ComputerId, status, DateTime.UtcNow);
        _sessions[status.ProfileId] = view;
        SessionChanged?.Invoke(view);
    }

    /// <summary>Bağlı Agent'lara düzenli ping; uzun süre hiçbir şey gelmeyen bağlantı kopmuş sayılıp kapatılır.</summary>
    private async Task KeepAliveLoopAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(PingInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                foreach (var computer in _computers.Values)
                {
                    if (computer.Channel is not { } channel) continue;
                    if (DateTime.UtcNow - computer.LastSeenUtc > SilenceLimit)
                    {
                        await channel.DisposeAsync().ConfigureAwait(false);
                        continue;
                    }
                    try { await channel.SendAsync(new PingMessage(DateTime.UtcNow.Ticks), cancellationToken).ConfigureAwait(false); }
                    catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        foreach (var computer in _computers.Values)
            if (computer.Channel is { } channel) await channel.DisposeAsync().ConfigureAwait(false);
        try { if (_localLoop is not null) await _localLoop.ConfigureAwait(false); } catch { }
        try { if (_keepAlive is not null) await _keepAlive.ConfigureAwait(false); } catch { }
    }
}
