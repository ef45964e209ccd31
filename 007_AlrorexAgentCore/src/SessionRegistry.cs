/*
 * Stores session records as one JSON file, read and rewritten whole under a lock that every
 * instance for the same full path in this process shares. Each change loads the list, edits it and
 * replaces the file through a temporary copy.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Alrorex.Shared.Ipc;

namespace Alrorex.Agent.Core;

internal sealed record RegistryEntry(
    Guid ProfileId,
    string ProfileName,
    Guid SessionId,
    string PipeName,
    string TokenProtected,
    int Pid,
    DateTime StartTimeUtc);

internal sealed class SessionRegistry
{
    private static readonly ConcurrentDictionary<string, object> Locks =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly object _gate;
    private readonly string _path;

    public SessionRegistry(string path)
    {
        _path = path;
        _gate = Locks.GetOrAdd(Path.GetFullPath(_path), _ => new object());
    }

    public IReadOnlyList<RegistryEntry> Load()
    {
        lock (_gate)
        {
            // Returns empty for a missing file or unparsable JSON, and a new list for a JSON null;
            // other read errors propagate.
            if (!File.Exists(_path))
                return Array.Empty<RegistryEntry>();
            try
            {
                return JsonSerializer.Deserialize<List<RegistryEntry>>(File.ReadAllText(_path), FramedJsonChannel.JsonOptions)
                       ?? new List<RegistryEntry>();
            }
            catch (JsonException)
            {
                // Bozuk/kısmi okuma → boş kabul et
                return Array.Empty<RegistryEntry>();
            }
        }
    }

    public void Upsert(RegistryEntry entry) => Mutate(list =>
    {
        // Keeps one record per profile: any older one is removed and the new one goes to the end.
        list.RemoveAll(e => e.ProfileId == entry.ProfileId);
        list.Add(entry);
    });

    public void Remove(Guid sessionId) => Mutate(list => list.RemoveAll(e => e.SessionId == sessionId));

    private void Mutate(Action<List<RegistryEntry>> change)
    {
        lock (_gate)
        {
            // Load takes the same gate again, which a Monitor allows on one thread; a corrupt file
            // reads as empty here, so it is replaced by a list holding only this change.
            var list = Load().ToList();
            change(list);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var json = JsonSerializer.Serialize(list, FramedJsonChannel.JsonOptions);

            // Writes a uniquely named temp file and moves it over the target; an IOException on
            // attempts 1 to 4 waits 50, 100, 150 then 200 ms, and the fifth failure is thrown.
            for (var attempt = 1; ; attempt++)
            {
                var tmp = $"{_path}.{Guid.NewGuid():N}.tmp";
                try
                {
                    File.WriteAllText(tmp, json, new System.Text.UTF8Encoding(false));
                    File.Move(tmp, _path, overwrite: true);
                    return;
                }
                catch (IOException) when (attempt < 5)
                {
                    try { File.Delete(tmp); }
                    catch (IOException) { } // geçici temizlenemezse sonraki denemede yeni adla yazılır
                    Thread.Sleep(50 * attempt);
                }
            }
        }
    }
}
