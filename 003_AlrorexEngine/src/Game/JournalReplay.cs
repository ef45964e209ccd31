using Alrorex.GameData;
using Alrorex.Protocol;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

/// <summary>Sonuç: karakterle hangi derecede doldu, eşleninin tepkileri, kaç hata geldi.</summary>
public sealed record JournalReplayResult(
    int ServerPackets,
    int Requests,
    int SkippedRequests,
    bool CharacterLoaded,
    IReadOnlyList<AttackLogView> AttackLog,
    IReadOnlyList<string> Warnings);

/// <summary>
/// Bir geliştirme mesaj günlüğünü (<c>HH:MM:SS.fff S&gt;C|C&gt;S 0xKOMUT … hex</c> satırları) çevrimdışı oynatır.
/// Sunucu paketleri oturuma işlenir; istemcinin 0x7074 aksiyon istekleri (saldırı ve yetenek) yeniden başlatılır
/// ve oluşan saldırı kayıtları (<c>World.AttackLog</c>) toplanır.
/// <para>Aksiyon çerçeveleri: saldırı <c>01 01 01 UID</c>, yetenek <c>01 04 YETENEK [01 UID]</c>.</para>
/// </summary>
public static class JournalReplay
{
    /// <summary>Oynatma sırasındaki eylemlerin kaynak etiketi.</summary>
    public const string Origin = "Kayıttan oynatma (çevrimdışı)";

    /// <summary>
    /// Günlük satırlarını oynatır. <paramref name="prepare"/> verilirse oturumu hazırlar ve oynatma
    /// karakter veri satırı beklenmeden başlar.
    /// </summary>
    public static async Task<JournalReplayResult> RunAsync(IEnumerable<string> lines, RefData refs, CancellationToken ct = default, Action<GameSession>? prepare = null)
    {
        // The send delegate completes at once and sends nothing, so replayed requests never leave
        // the process.
        var session = new GameSession(refs, "Kayıt", send: static (_, _) => Task.CompletedTask, null, null, null, true);
        var pending = new List<Task>();
        // The attack log is a rolling window; collect its entries by id so none are lost between captures.
        var seen = new SortedDictionary<long, AttackLogView>();
        var warnings = new List<string>();
        // The request counters only move once the character is loaded. Earlier action requests are
        // neither counted nor skipped.
        int server = 0, requests = 0, skipped = 0;
        bool loaded = false;

        if (prepare is not null)
        {
            prepare(session);
            loaded = true; // the caller vouches the session is exactly "as if loaded"
        }

        // Everything below is stamped with Origin.
        using var scope = ActionScope.Push(Origin);

        foreach (var raw in lines)
        {
            ct.ThrowIfCancellationRequested();
            // The line must start with a 12-character "HH:MM:SS.fff" stamp and a space, for
            // example "12:34:56.789 S>C ...", with ':' at index 2 and ' ' at index 12. Anything
            // else is ignored without a warning.
            if (raw.Length < 14 || raw[2] != ':' || raw[12] != ' ')
                continue;
            var line = raw[13..];

            // Hex after the last ':' of this marker line is the combined character data. A
            // successful load opens the gate for server packets and action requests.
            if (line.StartsWith("--- 0x3013 birleşik karakter verisi", StringComparison.Ordinal))
            {
                try
                {
                    // Bad hex throws FormatException and leaves "loaded" as it was, so following
                    // packets are still dropped.
                    var w = session.World.LoadCharacterData(Convert.FromHexString(line[(line.LastIndexOf(':') + 1)..].Trim()));
                    warnings.AddRange(w);
                    loaded = true;
                }
                catch (Exception ex) when (ex is FormatException or GameParseException)
                {
                    warnings.Add("Karakter verisi okunamadı: " + ex.Message);
                }
                continue;
            }

            bool incoming = line.StartsWith("S>C ", StringComparison.Ordinal);
            if (!incoming && !line.StartsWith("C>S ", StringComparison.Ordinal))
                continue;

            // Expected fields are direction, "0xCMD", one field that is not read, and the hex
            // body. With only three fields the body is empty.
            string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3 || !parts[1].StartsWith("0x", StringComparison.Ordinal))
                continue;
            ushort cmd;
            byte[] body;
            try
            {
                cmd = Convert.ToUInt16(parts[1][2..], 16);
                body = parts.Length >= 4 ? Convert.FromHexString(parts[3]) : [];
            }
            catch (FormatException)
            {
                // Only the first 60 characters of the raw line go into the warning.
                warnings.Add("Okunamayan satır: " + raw[..Math.Min(raw.Length, 60)]);
                continue;
            }
            Packet packet = new Packet(cmd, false, false, body, 0, body.Length).Lock();

            if (incoming)
            {
                // Server packets before the character data are dropped and not counted.
                if (!loaded) continue;
                session.OnServerPacket(packet);
                // Captures on every 50th processed server packet, so 120 packets capture at 50 and
                // 100, plus the final capture.
                if (++server % 50 == 0) Capture(ref session, seen);
                // Yield after each server packet so the continuations of started requests can run.
                await Task.Yield();
                continue;
            }

            // A client request: only action requests (attack / skill) are replayed.
            if (cmd == 0x7074 && loaded)
            {
                var task = StartRequest(session, packet, ct);
                // A frame that is not a recognised attack or skill, or is truncated, counts as
                // skipped.
                if (task is not null) { pending.Add(task); requests++; } else skipped++;
            }
        }

        // Let every started request finish before the final capture.
        await Task.WhenAll(pending).ConfigureAwait(false);
        Capture(ref session, seen);
        return new JournalReplayResult(server, requests, skipped, loaded, seen.Values.ToList(), warnings);
    }

    /// <summary>Starts the attack or skill an action request describes; null for anything else.</summary>
    private static Task? StartRequest(GameSession session, Packet p, CancellationToken ct)
    {
        try
        {
            // Every replayed action frame starts with 01. Any other first byte is not an action.
            if (p.ReadByte() != 1) return null;
            switch (p.ReadByte())
            {
                case 1: // attack
                    if (p.ReadByte() != 1) return null;
                    return session.Actions.AttackAsync(p.ReadUInt(), ct);
                case 4: // skill
                    uint skillId = p.ReadUInt();
                    // The target is read only if bytes remain, the flag byte is 01 and four more
                    // bytes follow. The flag byte is consumed even when it is not 01.
                    uint? stampedTarget = p.Remaining > 0 && p.ReadByte() == 1 && p.Remaining >= 4 ? p.ReadUInt() : null;
                    return session.Actions.CastSkillAsync(skillId, stampedTarget, ct);
                default:
                    return null;
            }
        }
        catch (PacketReadException)
        {
            // Reading past the end of a short frame ends up here and counts as skipped.
            return null;
        }
    }

    /// <summary>Copies the session's attack log entries into <paramref name="seen"/> by their id.</summary>
    private static void Capture(ref GameSession session, SortedDictionary<long, AttackLogView> seen)
    {
        foreach (var entry in session.World.AttackLog.Snapshot())
            seen[entry.Id] = entry; // same id → updated in place
    }
}
