/*
 * Wraps one game connection: outgoing packets pass through SendAsync, which lets Actions note
 * them, sends them through the raw delegate, and then records them in the journal and the tap.
 * Incoming packets enter through OnServerPacket, are recorded, and are then handed to World and
 * then to Actions. Disposal closes Actions, marks the trade connection lost, and disposes the
 * journal only when the session owns it.
 */
using Alrorex.GameData;
using Alrorex.Protocol;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

/// <summary>
/// Birleşik oyun oturumu: packet-tap (ham akış + günlük) + oyun durumu (World/Actions).
/// </summary>
public sealed class GameSession : IAsyncDisposable
{
    public PacketTap Tap { get; } = new(20000, 16777216);
    public DateTime StartedUtc { get; } = DateTime.UtcNow;
    private readonly Func<Packet, CancellationToken, Task> _rawSend;
    private readonly bool _ownsJournal;

    public GameSession(RefData refs, string server, Func<Packet, CancellationToken, Task> send, PacketJournal journal, Action<string> log, TimeProvider? time = null, bool ownsJournal = true)
    {
        _rawSend = send;
        Journal = journal;
        _ownsJournal = ownsJournal;
        World = new GameWorld(refs, server);
        // Actions gets SendAsync rather than the raw delegate, so the packets it sends are noted
        // and recorded too.
        Actions = new GameActions(World, SendAsync, log, time);
    }

    public GameWorld World { get; }
    public GameActions Actions { get; }
    public PacketJournal? Journal { get; }

    public async Task SendAsync(Packet p, CancellationToken ct)
    {
        Actions.NoteOutgoing(p);
        // Recording comes after the send, so a send that throws leaves no journal or tap entry.
        await _rawSend(p, ct).ConfigureAwait(false);
        Journal?.Record(p, fromServer: false);
        Tap.Record(p, fromServer: false);
    }

    /// <summary>
    /// Only records the packet; nothing is sent and Actions is not told.
    /// </summary>
    public void NoteDirectSend(Packet p)
    {
        Tap.Record(p, fromServer: false);
        Journal?.Record(p, fromServer: false);
    }

    public async Task<string?> InjectAsync(ushort opcode, byte[] data, bool encrypted, CancellationToken ct)
    {
        // Returns an error message, or null once the packet has been sent.
        string? err = PacketInjection.Validate(opcode, data.Length);
        if (err != null) return err;
        if (Actions.Closed) return "Oyun oturumu kapandı; gönderilmedi.";
        var p = new Packet(opcode, encrypted, massive: false, data, 0, data.Length);
        string note = $"Elle gönderim (Paket Aracı): 0x{opcode:X4}{(encrypted ? " şifreli" : string.Empty)} {data.Length} bayt";
        Tap.Note(note);
        Journal?.Note(note);
        await SendAsync(p, ct).ConfigureAwait(false);
        return null;
    }

    public void OnServerPacket(Packet p)
    {
        Journal?.Record(p, fromServer: true);
        Tap.Record(p, fromServer: true);
        // Actions.OnPacket runs after World has handled the same packet.
        World.Handle(p);
        Actions.OnPacket(p);
    }

    public async ValueTask DisposeAsync()
    {
        Actions.Close("oyun oturumu kapandı");
        World.MarkTradeConnectionLost("oyun oturumu kapandı");
        if (Journal != null && _ownsJournal) await Journal.DisposeAsync().ConfigureAwait(false);
    }
}
