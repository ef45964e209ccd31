/*
 * Runs each command id's work at most once while its result is cached. The first caller stores a
 * lazily started task. Later callers with the same id await that task and get its result marked as
 * a duplicate, unless their fingerprint differs, in which case they are rejected at once.
 */
using System.Collections.Concurrent;
using Alrorex.Shared.Ipc;

namespace Alrorex.Agent.Core;

/// <summary>
/// Tekrarlanan komut id'leri için aynı işin sonucunu bellekte önbelleğe alır
/// (ack+result kayıpları durumunda "en fazla bir kez yürütme").
/// </summary>
internal sealed class CommandCache
{
    internal const string ConflictMessage =
        "Aynı komut kimliği farklı içerikle yeniden kullanıldı; ikinci komut güvenlik nedeniyle reddedildi.";

    /// <summary>
    /// Counts only completed results; with 0, each result is dropped as soon as it finishes, so a
    /// later repeat runs again.
    /// </summary>
    private int _capacity;
    private readonly Dictionary<Guid, Entry> _entries;
    private readonly Queue<Guid> _order;

    public CommandCache(int capacity)
    {
        _capacity = capacity;
        _entries = new Dictionary<Guid, Entry>();
        _order = new Queue<Guid>();
    }

    public Task<CommandResultMessage> ExecuteAsync(
        Guid id,
        Func<Task<CommandResultMessage>> execute) =>
        ExecuteAsync(id, string.Empty, execute);

    public async Task<CommandResultMessage> ExecuteAsync(
        Guid id,
        string fingerprint,
        Func<Task<CommandResultMessage>> execute)
    {
        // Lazy → aynı id ile gelen ikinci istek ağır işi ikinci kez başlatmaz.
        Entry entry;
        bool conflict;
        bool found;
        lock (_entries)
        {
            found = _entries.TryGetValue(id, out var existing);
            conflict = found && !string.Equals(
                existing!.Fingerprint,
                fingerprint,
                StringComparison.Ordinal);
            // Only the creating caller's Lazy is stored, and its default thread-safe mode builds
            // one task even if several callers reach Value at once.
            entry = existing ?? new Entry(fingerprint, new Lazy<Task<CommandResultMessage>>(() => ExecuteAndRememberAsync(id, execute)));
            if (!found)
                _entries.Add(id, entry);
        }

        if (conflict)
            return new CommandResultMessage(id, false, ConflictMessage, true);

        // Awaiting outside the lock lets other ids proceed; a caller that found an in-flight entry
        // waits for the same run.
        var result = await entry.Work.Value.ConfigureAwait(false);
        return found ? result with { Duplicate = true } : result;
    }

    private async Task<CommandResultMessage> ExecuteAndRememberAsync(
        Guid id,
        Func<Task<CommandResultMessage>> execute)
    {
        CommandResultMessage result;
        try
        {
            result = await execute().ConfigureAwait(false);
        }
        catch
        {
            // Başarısız iş kalıcı sonuç olarak kalmaz; aynı id sonraki istekte retry edilebilir.
            lock (_entries)
                _entries.Remove(id);
            // The faulted task stays in the removed entry, so only callers already holding that
            // entry see this exception, and a new request for the id starts fresh.
            throw;
        }

        lock (_entries)
        {
            _order.Enqueue(id);
            // With capacity 2, finishing a third id dequeues the first and deletes its entry.
            while (_order.Count > _capacity)
                _entries.Remove(_order.Dequeue());
        }

        return result;
    }

    private sealed record Entry(string Fingerprint, Lazy<Task<CommandResultMessage>> Work);
}
