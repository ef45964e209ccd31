/*
 * Tracks a three-step position for a given str/int pair and persists it as JSON, so the cycle
 * survives restarts. Position returns to 0 whenever the pair differs from the stored one. Advance
 * moves the position one step modulo 3 and saves it. All reads and writes go through one lock.
 */
using System.Text;
using System.Text.Json;

namespace Alrorex.Shared.Bot;

public sealed class StatPointCycleStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string? _path;
    private readonly object _gate = new();
    private FileModel _model = new(0, 0, 0);

    public StatPointCycleStore(Guid? profileId, string? directory = null)
    {
        // A non-empty profile id gets its own file. Without one, a file is used only when a
        // directory is passed. A null path keeps state in memory only.
        _path = profileId is { } id && id != System.Guid.Empty
            ? Path.Combine(directory ?? Path.Combine(AppPaths.Root, "state"), $"stat-cycle-{id:N}.json")
            : directory is null ? null : Path.Combine(directory, "stat-cycle-test.json");
        Load();
    }

    public string? FilePath => _path;

    public bool NextIsStrength(int str, int @int)
    {
        // With str 2, positions 0 and 1 return true and position 2 returns false, so two of every
        // three steps pick strength.
        lock (_gate) return Position(str, @int) < str;
    }

    public int Position(int str, int @int)
    {
        lock (_gate)
            return _model.Str == str && _model.Int == @int
                ? Math.Clamp(_model.Position, 0, 2)
                : 0;
    }

    public void Advance(int str, int @int)
    {
        lock (_gate)
        {
            var position = Position(str, @int);
            _model = new FileModel(str, @int, (position + 1) % 3);
            Save();
        }
    }

    private void Load()
    {
        if (_path is null || !File.Exists(_path)) return;
        try
        {
            // A missing file, a null result, or unreadable or invalid JSON all leave the cycle at
            // zero.
            _model = JsonSerializer.Deserialize<FileModel>(File.ReadAllText(_path, Encoding.UTF8), Json)
                     ?? new FileModel(0, 0, 0);
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            _model = new FileModel(0, 0, 0);
        }
    }
    private void Save()
    {
        if (_path is null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Writing to a unique temp file and then moving it over the target means the file is only
        // ever replaced by a complete write.
        var temp = $"{_path}.{Guid.NewGuid():N}.tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(_model, Json), new UTF8Encoding(false));
        File.Move(temp, _path, true);
    }

    private sealed record FileModel(int Str, int Int, int Position);
}
