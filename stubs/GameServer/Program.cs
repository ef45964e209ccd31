// Stand-in: oyunun gateway ve agent sunucularının yerine geçen yerel sunucu programı.
// Kullanım: GameServer --gateway-port N [--agent-port N]   (port 0 ya da verilmezse boş bir port seçilir)
using GameServer;

int PortOf(string name) => Array.IndexOf(args, name) is >= 0 and var i && i + 1 < args.Length ? int.Parse(args[i + 1]) : 0;

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };

// Şimdilik yalnız güvenlik katmanı var: el sıkışmadan sonra gelen paketler okunup bırakılır.
static async Task DrainAsync(ServerConnection connection, CancellationToken cancellationToken)
{
    while (true)
        await connection.ReceiveAsync(cancellationToken);
}

await using var gateway = new GameServerHost("GatewayServer", PortOf("--gateway-port"), DrainAsync);
await using var agent = new GameServerHost("AgentServer", PortOf("--agent-port"), DrainAsync);
gateway.Start();
agent.Start();
Console.WriteLine($"Gateway 127.0.0.1:{gateway.Port}, agent 127.0.0.1:{agent.Port} dinleniyor (Ctrl+C ile durur).");
try { await Task.Delay(Timeout.Infinite, stop.Token); } catch (OperationCanceledException) { }
