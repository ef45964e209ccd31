using Alrorex.Shared;
using Alrorex.Shared.Ipc;

namespace Alrorex.Agent.Core;

/// <summary>
/// Bu Agent süreci çalıştığından beri hesap başına oyundayken yaşanan bağlantı kopmalarını sayar ve
/// her duruma damgalar. Oyundan (InGame) durdurma dışındaki bir duruma geçiş bir kopmadır;
/// kullanıcının durdurması (Stopping/Stopped) sayılmaz.
/// </summary>
public sealed class DisconnectCounter
{
    private readonly object _gate = new();
    private readonly Dictionary<Guid, (SessionState Last, int Count, DateTime? LastUtc)> _profiles = new();

    public SessionStatus Stamp(SessionStatus status)
    {
        lock (_gate)
        {
            _profiles.TryGetValue(status.ProfileId, out var entry);
            if (entry.Last == SessionState.InGame
                && status.State is not (SessionState.InGame or SessionState.Stopping or SessionState.Stopped))
            {
                entry.Count++;
                entry.LastUtc = status.UpdatedUtc == default ? DateTime.UtcNow : status.UpdatedUtc;
            }
            entry.Last = status.State;
            _profiles[status.ProfileId] = entry;
            return status with { Disconnects = entry.Count, LastDisconnectUtc = entry.LastUtc };
        }
    }
}
