namespace Alrorex.Engine.Bot.Routes;

using Alrorex.Shared.Game;

// Duraklatılan rotaların nerede kaldığını bellekte hatırlar. Rota adı
// büyük/küçük harf duyarsız anahtardır; kayıt karakter adıyla birlikte tutulur.
public sealed class RouteProgressMemory
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _paused = new(StringComparer.OrdinalIgnoreCase);

    // Duraklatılmış indeks, karakter anahtarı korunarak kaydedilir.
    public void Save(string route, int index, int count, string reason, string character)
    {
        // Saving replaces any earlier entry for the same trimmed route, whatever character it
        // belonged to; a null route throws.
        lock (_gate) _paused[route.Trim()] = new Entry(index, count, reason, DateTime.UtcNow, character);
    }

    // Duraklatılmış indeks varsa döner. Karakter anahtarı varsa ve istek
    // farklı karakterdense atlanır.
    public bool TryGet(string route, string character, out int index)
    {
        lock (_gate)
        {
            // A null stored or requested character matches anyone; only two different non-null
            // names, compared ignoring case, skip the entry.
            if (_paused.TryGetValue(route.Trim(), out var e) &&
                (e.Character == null || character == null ||
                 string.Equals(e.Character, character, StringComparison.OrdinalIgnoreCase)))
            { index = e.Index; return true; }
        }
        index = 0;
        return false;
    }

    public void Clear(string route)
    {
        lock (_gate) _paused.Remove(route.Trim());
    }

    /// <summary>
    /// Newest pause comes first. The character is not part of the view.
    /// </summary>
    public IReadOnlyList<RouteResumeView> Views()
    {
        lock (_gate)
            return _paused
                .Select(p => new RouteResumeView(p.Key, p.Value.Index, p.Value.Count, p.Value.Reason, p.Value.Utc))
                .OrderByDescending(v => v.Utc)
                .ToList();
    }

    private sealed record Entry(int Index, int Count, string Reason, DateTime Utc, string Character);
}
