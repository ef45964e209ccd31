/*
 * Runs one session worker on the agent's behalf: a host is either created queued and launched
 * later, or rebuilt from a registry entry after the agent restarts. Launching gets a device
 * authorization, starts the worker executable with a fresh session id, pipe name and token,
 * records them in the registry, connects over a named pipe, sends the start message and hands the
 * channel to a background loop. That loop forwards log, status, world and packet messages to the
 * hub and reconnects when the pipe drops, until the process exits or the cancellation source
 * fires. Exit handling runs once: it sets the final status, removes the registry entry and cancels
 * the source, which ends every loop.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using Alrorex.Shared;
using Alrorex.Shared.Ipc;

namespace Alrorex.Agent.Core;

/// <summary>
/// Agent'ın bir oturum worker'ı ile ilişkisi. Süreç başlatma, boru bağlantısı, mesaj
/// pompası, kimlik doğrulama ve çıkış izleme burada.
/// </summary>
internal sealed class WorkerHost
{
    private readonly AgentHub _hub;
    /// <summary>
    /// Cancelled by exit handling and by DetachAsync; the connect and read loops, the pipe waits
    /// and the start check all watch it, so cancelling it stops all background work for this host.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// The current pipe channel, or null between connections. ConnectAsync sets it, and
    /// ReadUntilClosedAsync and DetachAsync clear it. Readers copy it to a local first because
    /// another thread may clear it at any moment.
    /// </summary>
    private FramedJsonChannel? _channel;
    private Process? _process;
    /// <summary>
    /// The highest worker log sequence already forwarded to the hub. The reader loop raises it and
    /// each attach message sends it, so it is only read and written through Interlocked.
    /// </summary>
    private long _lastWorkerSequence;

    // Çıkış yalnız bir kez işlenir; Interlocked ile ilk çağrı dışındakilerin *tümü* no-op döner.
    private int _exitHandled;

    /// <summary>
    /// Set by LaunchAsync or ReattachAsync; an empty name means no worker has been started for this
    /// host yet.
    /// </summary>
    public string PipeName { get; private set; } = string.Empty;
    public string Token { get; private set; } = string.Empty;

    // Agent'ın kendi zamanlaması (kuyruk, süreç başlatma): worker'ın ilk oturumunun
    // zaman çizelgesine öneklenir.
    private readonly long _queuedTimestamp = Stopwatch.GetTimestamp();
    /// <summary>
    /// Empty until StartLicensedAsync fills it, and it stays empty for a reattached host, which
    /// turns off the timeline merge in ReadUntilClosedAsync.
    /// </summary>
    private StageTiming[] _agentTimings = [];

    /// <summary>Durum nesnesi iş parçacıkları arasında okunur; kilit altında.</summary>
    private readonly object _gate = new();
    private SessionStatus _status;

    /// <summary>
    /// Private: hosts come only from CreateQueued, ReattachAsync or ForTests, and each of them
    /// supplies the starting status.
    /// </summary>
    private WorkerHost(AgentHub hub, Guid profileId, string profileName, SessionStatus status)
    {
        _hub = hub;
        ProfileId = profileId;
        ProfileName = profileName;
        _status = status;
    }

    public Guid ProfileId { get; }
    public string ProfileName { get; }
    public Guid SessionId { get; private set; }
    public ProcessIdentity? Identity { get; private set; }

    /// <summary>Eşzamanlı giriş sınırı doluyken kuyruğa alındı.</summary>
    public bool Queued { get; set; }

    /// <summary>Worker süreci sonlandı veya kuyruktaki giriş iptal edildi.</summary>
    public bool Exited => Volatile.Read(ref _exitHandled) != 0;

    /// <summary>Kuyruktaki veya başlatılmakta olan profil; worker'a başlatma mesajı gidince temizlenir.</summary>
    public SessionProfile? PendingProfile { get; private set; }
    public SessionStatus Status
    {
        get { lock (_gate) { return _status; } }
        private set { lock (_gate) { _status = value; } }
    }

    /// <summary>Agent'ın tuttuğu fiziksel girişlerden biri — sınır sayacında bu sayılır.</summary>
    public bool IsActive => !Exited && (Queued || PendingProfile is not null || Identity is not null);

    /// <summary>
    /// Builds a host that holds only a profile and a Queued status. No process, pipe or token
    /// exists until LaunchAsync runs.
    /// </summary>
    public static WorkerHost CreateQueued(AgentHub hub, SessionProfile profile)
    {
        var status = new SessionStatus
        {
            ProfileId = profile.ProfileId,
            ProfileName = profile.ProfileName,
            ComputerName = profile.ComputerName,
            ServerName = profile.ServerName,
            CharacterName = profile.CharacterName,
            ProxyDisplay = profile.Proxy.Display,
            State = SessionState.Queued,
            StateDetail = "Bu bilgisayarın giriş kuyruğunda (eşzamanlı giriş sınırı)",
            WorkerRunning = false,
            ProfileRevision = profile.ProfileRevision,
            IsSimulation = profile.IsSimulation,
            AttemptStartedUtc = DateTime.UtcNow,
        };
        return new WorkerHost(hub, profile.ProfileId, profile.ProfileName, hub.StampDisconnects(status))
        {
            Queued = true,
            PendingProfile = profile,
        };
    }

    /// <summary>
    /// Ends a queued entry that never got a worker. Without failed the state becomes Stopped and
    /// the earlier LastError is kept; with failed it becomes Error and the reason also goes into
    /// LastError.
    /// </summary>
    public void CancelQueued(string reason, bool failed = false)
    {
        Queued = false;
        PendingProfile = null;
        Status = Status with
        {
            State = failed ? SessionState.Error : SessionState.Stopped,
            StateDetail = reason,
            LastError = failed ? reason : Status.LastError,
            UpdatedUtc = DateTime.UtcNow
        };

        // Hiç worker yok; host artık sona ermiş sayılır.
        Interlocked.Exchange(ref _exitHandled, 1);
        _hub.OnWorkerStatus(this);
    }

    /// <summary>
    /// Needs PendingProfile to be set, so it works only on a host from CreateQueued that has not
    /// been launched or cancelled yet.
    /// </summary>
    public async Task LaunchAsync()
    {
        var profile = PendingProfile ?? throw new InvalidOperationException("Başlatılacak profil yok.");
        long launchTimestamp = Stopwatch.GetTimestamp();
        // The queue time runs from when this host object was created (the field initializer) to
        // now; for example, created at t0 and launched 1.2 s later gives queueMs = 1200.
        long queueMs = (long)Stopwatch.GetElapsedTime(_queuedTimestamp, launchTimestamp).TotalMilliseconds;
        SessionId = Guid.NewGuid();
        // The "N" format writes the Guid as 32 hex digits with no hyphens, so each session gets
        // its own pipe name.
        PipeName = $"ALROREX.Worker.{SessionId:N}";
        // 16 random bytes give a 32-character hex token. It is passed to the worker on the command
        // line and sent back in every attach message.
        Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        Status = Status with
        {
            State = SessionState.Starting,
            StateDetail = "Worker süreci başlatılıyor",
            UpdatedUtc = DateTime.UtcNow,
        };
        _hub.OnWorkerStatus(this);

        var info = new ProcessStartInfo(_hub.Options.WorkerExecutable)
        {
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = Path.GetDirectoryName(_hub.Options.WorkerExecutable),
        };
        info.ArgumentList.Add("--worker");
        info.ArgumentList.Add("--pipe");
        info.ArgumentList.Add(PipeName);
        info.ArgumentList.Add("--token");
        info.ArgumentList.Add(Token);
        info.ArgumentList.Add("--session");
        info.ArgumentList.Add(SessionId.ToString());
        // Only set for test isolation; it points the worker at its own data directory through an
        // environment variable.
        if (_hub.Options.IsolatedWorkerData is { } isolated)
        {
            // Test izolasyonu: environment block değiştiren süreç CreateProcess'le başlamalı.
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.Environment["ALROREX_DATA_DIR"] = isolated;
        }

        // Cihaz yetkisi worker başlatılmadan önce lisanstan alınır.
        var authorization = await _hub.Options.OpenLicensing().AuthorizeWorkerAsync(_cts.Token)
            .ConfigureAwait(false);
        await StartLicensedAsync(info, profile, authorization, launchTimestamp, queueMs)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Split from LaunchAsync so the start can be driven with a prepared ProcessStartInfo and
    /// authorization. It starts the process, registers it, connects, sends the start message and
    /// then hands off to the read loop.
    /// </summary>
    internal async Task StartLicensedAsync(
        ProcessStartInfo info,
        SessionProfile profile,
        Alrorex.Shared.Licensing.DeviceAuthorization authorization,
        long launchTimestamp,
        long queueMs)
    {
        lock (_gate)
        {
            // Throws if exit handling or DetachAsync has already cancelled the host, so a stopped
            // host does not start a new process.
            _cts.Token.ThrowIfCancellationRequested();
            var process = Process.Start(info)
                ?? throw new InvalidOperationException("Worker süreci başlatılamadı.");
            // AttachProcess runs under the lock. If the process has already exited it calls
            // HandleExit right away, and that still works here because Monitor locks are
            // re-entrant on the same thread.
            AttachProcess(process);
        }

        Status = Status with
        {
            WorkerRunning = !Exited,
            WorkerPid = Identity!.Pid,
            StateDetail = "Worker süreci başladı; bağlanılıyor",
            UpdatedUtc = DateTime.UtcNow,
        };
        _hub.OnWorkerStatus(this);

        // Yeniden bağlanmak için registry (süreç kimliği + token)
        _hub.Registry.Upsert(new RegistryEntry(
            ProfileId, ProfileName, SessionId, PipeName,
            SecretProtector.ProtectToBase64(Token), Identity!.Pid, Identity.StartTimeUtc));
        _hub.AgentLog(LogLevel.Info, ProfileName, $"Worker süreci başlatıldı (PID {Identity.Pid}).");

        // A 20-second budget; if ConnectAsync throws, the start message is never sent and
        // PendingProfile stays set.
        await ConnectAsync(TimeSpan.FromSeconds(20)).ConfigureAwait(false);

        // Agent'ın kendi iki aşaması: [0,kuyruk) + [kuyruk,başlatma bitimi).
        long agentDoneMs = (long)Stopwatch.GetElapsedTime(launchTimestamp).TotalMilliseconds;
        // The third argument is a duration: queueMs = 1200 and agentDoneMs = 800 give AgentQueue
        // [0,1200) and WorkerStart [1200,2000). agentDoneMs counts from launch, not from zero.
        _agentTimings =
        [
            new StageTiming(LoginStage.AgentQueue, 0, queueMs,
                "bilgisayarın eşzamanlı giriş kuyruğu"),
            new StageTiming(LoginStage.WorkerStart, queueMs, agentDoneMs,
                "süreç başlatma + boru bağlantısı"),
        ];
        _hub.AgentLog(LogLevel.Info, ProfileName,
            $"Agent kuyruğu {queueMs} ms, worker hazırlığı {agentDoneMs} ms.");

        // Profil ve cihaz yetkisi worker'a gönderilir.
        await _channel!.SendAsync(new WorkerStartMessage(profile) { DeviceAuthorization = authorization }, _cts.Token)
            .ConfigureAwait(false);
        // Cleared only after the start message is sent, so until then IsActive still counts this
        // host through PendingProfile.
        PendingProfile = null;

        // firstChannel: true tells the loop that _channel is already connected, so it reads at
        // once instead of connecting again.
        _ = Task.Run(() => ChannelLoopAsync(firstChannel: true));
    }

    /// <summary>Registry'deki çalışan worker'a yeniden bağlanır (Agent yeniden başlatıldı).</summary>
    public static async Task<WorkerHost?> ReattachAsync(AgentHub hub, RegistryEntry entry)
    {
        Process? process = null;
        // Checks the recorded PID together with its recorded start time, and gets the live Process
        // back through the out parameter.
        if (!new ProcessIdentity(entry.Pid, entry.StartTimeUtc).IsAlive(out process))
        {
            hub.AgentLog(LogLevel.Warning, entry.ProfileName,
                $"Önceki worker (PID {entry.Pid}) artık çalışmıyor; kayıt temizlendi.");
            hub.Registry.Remove(entry.SessionId);
            return null;
        }

        // Only the fields known from the registry are filled in here; the rest arrives with the
        // first status message from the worker.
        var status = new SessionStatus
        {
            ProfileId = entry.ProfileId,
            ProfileName = entry.ProfileName,
            ComputerName = hub.Options.Config.DisplayName,
            State = SessionState.Starting,
            StateDetail = "Mevcut worker'a yeniden bağlanılıyor",
            WorkerRunning = true,
            WorkerPid = entry.Pid,
        };
        var host = new WorkerHost(hub, entry.ProfileId, entry.ProfileName, status)
        {
            SessionId = entry.SessionId,
            PipeName = entry.PipeName,
        };

        // The registry keeps the token base64-encoded and protected. If it cannot be unprotected
        // the host cannot authenticate, so the process handle is released and no host is returned.
        if (!SecretProtector.TryUnprotect(Convert.FromBase64String(entry.TokenProtected), out string? token))
        {
            hub.AgentLog(LogLevel.Error, entry.ProfileName,
                "Worker kayıt anahtarı çözülemedi (farklı Windows kullanıcısı?); yeniden bağlanılamadı.");
            process.Dispose();
            return null;
        }
        host.Token = token!;
        // Süreç çıkışını izle.
        host.AttachProcess(process);

        // Boru aç ve ilk pompa (worker hazır olduysa yayını alır)
        try
        {
            var hello = await host.ConnectAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
            hub.AgentLog(LogLevel.Info, entry.ProfileName,
                $"Çalışan worker'a yeniden bağlanıldı (PID {entry.Pid}, oturum {(hello.LoginStarted ? "sürüyor" : "başlamamış")}).");
            _ = Task.Run(() => host.ChannelLoopAsync(firstChannel: true));
            return host;
        }
        catch (Exception ex)
        {
            hub.AgentLog(LogLevel.Warning, entry.ProfileName,
                $"Worker'a yeniden bağlanılamadı: {ex.Message}. Arka planda denenecek.");
            // A failed first connect still returns the host; the loop starts unconnected and keeps
            // trying in the background until the process exits or the host is cancelled.
            _ = Task.Run(() => host.ChannelLoopAsync(firstChannel: false));
            return host;
        }
    }

    private void AttachProcess(Process process)
    {
        _process = process;
        // Stores the PID and start time in UTC, the same pair that is saved in the registry and
        // checked again by IsAlive.
        Identity = new ProcessIdentity(process.Id, process.StartTime.ToUniversalTime());
        process.EnableRaisingEvents = true;
        process.Exited += (_, _) => HandleExit();
        // Covers a process that exited before the handler was attached; the once-only flag in
        // HandleExitCore keeps a second call from the event harmless.
        if (process.HasExited) HandleExit();
    }

    /// <summary>Boruya bağlan ve merhaba mesajını al; süre dolana dek yeniden dene.</summary>
    private async Task<WorkerHelloMessage> ConnectAsync(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        Exception? last = null;
        while (DateTime.UtcNow < deadline && !Exited && !_cts.IsCancellationRequested)
        {
            var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            try
            {
                await pipe.ConnectAsync(1000, _cts.Token).ConfigureAwait(false);
                var channel = new FramedJsonChannel(pipe, ownsStream: true);
                // The attach message carries the token and the current log sequence mark. The
                // worker must answer with a hello within 10 seconds, set by the linked timeout
                // below.
                await channel.SendAsync(
                    new AgentAttachMessage(Token, Interlocked.Read(ref _lastWorkerSequence)), _cts.Token)
                    .ConfigureAwait(false);
                using var helloCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                helloCts.CancelAfter(TimeSpan.FromSeconds(10));
                if (await channel.ReceiveAsync(helloCts.Token).ConfigureAwait(false) is not WorkerHelloMessage hello)
                {
                    throw new InvalidDataException("Worker merhaba mesajı gelmedi.");
                }
                // Merhaba, beklenen oturum ve süreç kimliğiyle eşleşmeli.
                if (hello.SessionId != SessionId || hello.Pid != Identity?.Pid)
                {
                    await channel.DisposeAsync().ConfigureAwait(false);
                    throw new InvalidDataException(
                        "Worker kimliği beklenen oturumla eşleşmedi; bağlantı reddedildi.");
                }
                // The channel is stored only after the hello matches, so _channel never holds a
                // connection that failed the checks.
                _channel = channel;
                return hello;
            }
            catch (TimeoutException ex)
            {
                last = ex;
                await pipe.DisposeAsync().ConfigureAwait(false);
            }
            catch (IOException ex)
            {
                last = ex;
                await pipe.DisposeAsync().ConfigureAwait(false);
                await Task.Delay(300).ConfigureAwait(false);
            }
        }
        // last holds the final timeout or IO error as the inner exception; it is null if the loop
        // never ran, for example when the host had already exited.
        throw new IOException($"Worker borusuna bağlanılamadı ({PipeName}).", last);
    }

    /// <summary>
    /// Alternates between connecting and reading. Each time ReadUntilClosedAsync returns, connected
    /// drops to false, so the next pass reconnects with a 5-second budget and waits 2 s after a
    /// failure. It returns on cancellation or once Exited is true.
    /// </summary>
    private async Task ChannelLoopAsync(bool firstChannel)
    {
        bool connected = firstChannel;
        while (!_cts.IsCancellationRequested && !Exited)
        {
            if (!connected)
            {
                try
                {
                    await ConnectAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                    _hub.AgentLog(LogLevel.Info, ProfileName, "Worker borusuna yeniden bağlanıldı.");
                }
                catch (Exception) when (!_cts.IsCancellationRequested)
                {
                    try { await Task.Delay(TimeSpan.FromSeconds(2), _cts.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { return; }
                    continue;
                }
                catch (OperationCanceledException) { return; }
            }
            connected = false;
            await ReadUntilClosedAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads one channel until the worker closes it, the connection fails or the host is cancelled,
    /// and then always disposes that channel.
    /// </summary>
    private async Task ReadUntilClosedAsync()
    {
        var channel = _channel;
        try
        {
            while (channel is not null && !_cts.IsCancellationRequested)
            {
                var message = await channel.ReceiveAsync(_cts.Token).ConfigureAwait(false);
                if (message is null) break; // worker bağlantıyı kapattı

                switch (message)
                {
                    case LogBatchMessage batch:
                    {
                        // Yalnız daha önce görülmemiş sıra numaralı kayıtlar iletilir.
                        long last = Interlocked.Read(ref _lastWorkerSequence);
                        // Drops entries already forwarded; for example, with last = 10 and entries
                        // 9, 10, 11, 12 only 11 and 12 go to the hub and the mark becomes 12. The
                        // mark is the sequence of the last fresh entry, which is the highest only
                        // when a batch is in ascending order.
                        var fresh = batch.Entries.Where(e => e.Sequence > last).ToList();
                        if (fresh.Count > 0)
                        {
                            Interlocked.Exchange(ref _lastWorkerSequence, fresh[^1].Sequence);
                            _hub.OnWorkerLogs(this, fresh);
                        }
                        break;
                    }
                    case SessionStatusMessage status:
                        // Agent'ın kendi aşamaları, worker'ın ilk oturumunun zaman çizelgesine
                        // henüz yoksa öneklenir.
                        IReadOnlyList<StageTiming>? merged = status.Status.Timings;
                        // Agent stages are added only for a host this agent launched (a reattached
                        // host has none), only for session 1 or below, and only once, because
                        // AgentQueue marks them as present.
                        if (_agentTimings.Length > 0 && merged is not null
                            && status.Status.SessionNumber <= 1
                            && !merged.Any(t => t.Stage == LoginStage.AgentQueue))
                            merged = [.. _agentTimings, .. merged];
                        // The worker's status replaces the agent's copy, except that the PID comes
                        // from this host's own process identity.
                        Status = _hub.StampDisconnects(status.Status with { WorkerPid = Identity?.Pid, Timings = merged });
                        _hub.OnWorkerStatus(this);
                        break;
                    case WorldSnapshotMessage world:
                        LastWorld = world;
                        _hub.OnWorkerWorld(world);
                        break;
                    case PacketBatchMessage batch:
                        // Packet batches for a different profile are ignored.
                        if (batch.ProfileId == Status.ProfileId) _hub.OnWorkerPackets(batch);
                        break;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException
            or InvalidDataException or ObjectDisposedException
            or System.Text.Json.JsonException)
        {
            // bağlantı koptu / kapatıldı — dış döngü yeniden bağlanmayı dener
        }
        finally
        {
            if (channel is not null) await channel.DisposeAsync().ConfigureAwait(false);
            // Cleared so SendToWorkerAsync reports false until the next connect sets a new
            // channel.
            _channel = null;
        }
    }

    /// <summary>
    /// Runs from the Process.Exited event or directly from AttachProcess. Errors are logged, and if
    /// logging fails too they are dropped, so no exception leaves this method.
    /// </summary>
    private void HandleExit()
    {
        try
        {
            HandleExitCore();
        }
        catch (Exception ex)
        {
            try
            {
                _hub.AgentLog(LogLevel.Error, ProfileName, $"Worker çıkışı işlenirken hata: {ex.Message}");
            }
            catch
            {
            }
        }
    }

    private void HandleExitCore()
    {
        // Yalnız ilk çağrı işlenir.
        if (Interlocked.Exchange(ref _exitHandled, 1) != 0) return;

        int? exitCode = null;
        // ExitCode can throw, for example when the process has no usable handle; the code then
        // shows as "?", as it does for a test host with no process.
        try { exitCode = _process?.ExitCode; } catch (Exception) { }
        var current = Status;

        // A worker that ends while its session is not in a terminal state counts as a crash. If
        // the state is already terminal, only WorkerRunning is cleared.
        if (!SessionStateText.IsTerminal(current.State))
        {
            Status = current with
            {
                State = SessionState.Error,
                StateDetail = $"Worker beklenmedik şekilde sonlandı (çıkış kodu {exitCode?.ToString() ?? "?"}).",
                LastError = "Worker süreci sonlandı; oyun oturumu sürmüyor.",
                LastErrorCode = ErrorCode.WorkerCrashed,
                WorkerRunning = false,
                UpdatedUtc = DateTime.UtcNow,
            };
            _hub.AgentLog(LogLevel.Error, ProfileName,
                $"Worker süreci beklenmedik şekilde sonlandı (çıkış kodu {exitCode?.ToString() ?? "?"}).");
        }
        else
        {
            Status = current with { WorkerRunning = false, UpdatedUtc = DateTime.UtcNow };
        }
        _hub.Registry.Remove(SessionId);
        _hub.OnWorkerStatus(this);
        // Cancelling last ends the read and connect loops and makes any later StartLicensedAsync
        // call throw.
        _cts.Cancel();
    }

    public WorldSnapshotMessage? LastWorld { get; private set; }

    /// <summary>Testler için: canlı bir worker süreci olmadan host kurar.</summary>
    internal static WorkerHost ForTests(AgentHub hub, Guid profileId, string profileName, FramedJsonChannel? workerChannel) =>
        new(hub, profileId, profileName, new SessionStatus
        {
            ProfileId = profileId,
            ProfileName = profileName,
            State = SessionState.Starting,
            WorkerRunning = true,
            WorkerPid = -1,
        })
        {
            Identity = new ProcessIdentity(-1, DateTime.UtcNow),
            _channel = workerChannel,
        };

    /// <summary>Worker'a bir mesaj gönderir (bağlantı yoksa/kapalıysa false döner).</summary>
    public async Task<bool> SendToWorkerAsync(IpcMessage message)
    {
        var channel = _channel;
        // Exited is checked so nothing is sent to a worker that has finished. No cancellation
        // token is passed, so a send can still be made after DetachAsync has cancelled the host.
        if (channel is null || Exited) return false;
        try
        {
            await channel.SendAsync(message, CancellationToken.None).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Stops the background loops and closes the pipe. It does not touch the worker process or its
    /// registry entry.
    /// </summary>
    public async Task DetachAsync()
    {
        _cts.Cancel();
        var channel = _channel;
        if (channel is not null)
        {
            _channel = null;
            await channel.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Asks the worker to stop, waits up to the timeout for the process to exit, kills it if it has
    /// not, and then detaches. A queued host has no worker, so it is only removed from the queue.
    /// </summary>
    public async Task StopAsync(string reason, TimeSpan timeout, CommandSource? source = null)
    {
        // Kuyruktaki giriş için worker yok: kuyruktan çıkar, durum Durduruldu; pompa onu atlar.
        if (Queued) { CancelQueued(reason); return; }
        bool delivered = await SendToWorkerAsync(new WorkerStopMessage(reason) { CommandId = source?.CommandId, Origin = source?.Origin }).ConfigureAwait(false);
        // If the stop message could not be delivered and no Process is held, the live process is
        // looked up again through the stored identity so it can still be waited on or killed.
        _process ??= delivered
            ? null
            : Identity is { } identity && identity.IsAlive(out var process) ? process : null;
        // With no process to wait on, for example after a delivered message on a host that holds
        // no Process, the host only detaches.
        if (_process is null)
        {
            await DetachAsync().ConfigureAwait(false);
            return;
        }
        // WaitForExit blocks, so it runs on the thread pool. The timeout is turned into
        // milliseconds, for example 5 s becomes 5000.
        var exited = await Task.Run(() => _process.WaitForExit((int)timeout.TotalMilliseconds)).ConfigureAwait(false);
        if (!exited && Identity is not null)
        {
            _hub.AgentLog(LogLevel.Warning, ProfileName, "Worker nazik durma zaman aşımı; zorla sonlandırılıyor.");
            Identity.TryKill();
        }
        await DetachAsync().ConfigureAwait(false);
    }
}
