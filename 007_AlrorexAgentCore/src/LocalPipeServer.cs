using System.IO.Pipes;
using Alrorex.Shared;
using Alrorex.Shared.Ipc;

namespace Alrorex.Agent.Core;

/// <summary>
/// Aynı kullanıcı oturumundaki Manager'ların bağlandığı yerel denetim borusu. Her bağlantı bir
/// <see cref="AgentHub.ServeManagerAsync"/> kanalıdır; boru yalnız bu kullanıcıya açıktır.
/// </summary>
public sealed class LocalPipeServer(AgentHub hub, string pipeName)
{
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        var clients = new List<Task>();
        while (!cancellationToken.IsCancellationRequested)
        {
            var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly, 65536, 65536);
            try
            {
                await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
                break;
            }
            catch (IOException ex)
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
                hub.AgentLog(LogLevel.Warning, "-", $"Yerel boru bağlantısı kabul edilemedi: {ex.Message}");
                try { await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                continue;
            }
            clients.RemoveAll(t => t.IsCompleted);
            clients.Add(Task.Run(() => hub.ServeManagerAsync(new FramedJsonChannel(pipe, ownsStream: true), "yerel boru", cancellationToken)));
        }
        // Bağlı Manager kanalları da aynı iptalle kapanır.
        try { await Task.WhenAll(clients).ConfigureAwait(false); } catch { }
    }
}
