using System.Text;
using System.Text.Json;

namespace Alrorex.Shared.Bot;

/// <summary>
/// "Bir kez al" satırlarının kalıcı kaydı (profil başına <c>state\town-once-{profil}.json</c>): tamamlanan eşyalar
/// bir daha alınmaz, yarım kalan alımın adedi sonraki turda sürer. Profili olmayan depo yalnız bellekte tutar.
/// </summary>
public sealed class TownOnceStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string? _path;
    private readonly object _gate = new();
    private FileModel _model = FileModel.Empty;

    public TownOnceStore(Guid profileId)
    {
        _path = profileId != Guid.Empty
            ? Path.Combine(AppPaths.Root, "state", $"town-once-{profileId:N}.json")
            : null;
        Reload();
    }

    public string? FilePath => _path;

    /// <summary>Tamamlanmış (bir daha alınmayacak) eşya kimlikleri.</summary>
    public IReadOnlyCollection<uint> Ids
    {
        get { lock (_gate) return _model.Completed.Keys.ToArray(); }
    }

    /// <summary>Yarım kalan alımlarda şimdiye dek alınan adet.</summary>
    public IReadOnlyDictionary<uint, int> Progress
    {
        get { lock (_gate) return new Dictionary<uint, int>(_model.Progress); }
    }

    /// <summary>Dosyayı yeniden okur (başka bir süreç yazmış olabilir).</summary>
    public void Reload()
    {
        lock (_gate)
        {
            _model = FileModel.Empty;
            if (_path is null || !File.Exists(_path)) return;
            try
            {
                _model = JsonSerializer.Deserialize<FileModel>(File.ReadAllText(_path, Encoding.UTF8), Json) ?? FileModel.Empty;
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                // An unreadable file starts empty rather than failing the town run.
                _model = FileModel.Empty;
            }
        }
    }

    public void MarkCompleted(uint itemId, string note)
    {
        lock (_gate)
        {
            var completed = new Dictionary<uint, string>(_model.Completed) { [itemId] = note };
            var progress = new Dictionary<uint, int>(_model.Progress);
            progress.Remove(itemId);
            _model = new FileModel(completed, progress);
            Save();
        }
    }

    /// <summary>Alınan adedi ekler; hedefe ulaşınca eşya tamamlanmış sayılır.</summary>
    public void AddProgress(uint itemId, int amount, int target, string note)
    {
        lock (_gate)
        {
            int total = _model.Progress.GetValueOrDefault(itemId) + Math.Max(0, amount);
            if (total >= target)
            {
                MarkCompleted(itemId, note);
                return;
            }
            _model = _model with { Progress = new Dictionary<uint, int>(_model.Progress) { [itemId] = total } };
            Save();
        }
    }

    private void Save()
    {
        if (_path is null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temp = $"{_path}.{Guid.NewGuid():N}.tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(_model, Json), new UTF8Encoding(false));
        File.Move(temp, _path, true);
    }

    private sealed record FileModel(Dictionary<uint, string> Completed, Dictionary<uint, int> Progress)
    {
        public static FileModel Empty => new(new(), new());
    }
}
