// Stand-in: oyunun gateway ve agent sunucularının yerine geçen yerel sunucu programı.
// Kullanım: GameServer [--world DOSYA] [--gateway-port N] [--agent-port N] [--client-dir KLASÖR]
// (dünya dosyası verilmezse yanındaki world.json; port 0 ya da verilmezse boş bir port seçilir).
using GameServer;

string? Arg(string name) => Array.IndexOf(args, name) is >= 0 and var i && i + 1 < args.Length ? args[i + 1] : null;

var world = WorldFile.Load(Arg("--world") ?? Path.Combine(AppContext.BaseDirectory, "world.json"));
using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };

await using var server = StandIn.Start(world, int.Parse(Arg("--gateway-port") ?? "0"), int.Parse(Arg("--agent-port") ?? "0"));
if (Arg("--client-dir") is { } clientDirectory) server.WriteClientFolder(clientDirectory);
Console.WriteLine($"Gateway 127.0.0.1:{server.GatewayPort}, agent 127.0.0.1:{server.AgentPort} dinleniyor; " +
    $"{world.Accounts.Count} hesap, {world.Monsters.Sum(m => m.Count)} canavar, {world.Npcs.Count} NPC (Ctrl+C ile durur).");
try { await Task.Delay(Timeout.Infinite, stop.Token); } catch (OperationCanceledException) { }
