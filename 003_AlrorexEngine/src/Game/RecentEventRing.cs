namespace Alrorex.Engine.Game;

/// <summary>
/// Son oyun mesajlarının sınırlı halkası: satır sayısı ya da toplam karakter tavanı
/// aşıldığında en eski satırlar düşürülür. Satırlar tek bir dairesel char tamponunda tutulur.
/// </summary>
public sealed class RecentEventRing
{
    public const int DefaultCapacity = 20000;
    /// <summary>Varsayılan char tamponu boyu (yaklaşık 4 MB).</summary>
    public const int DefaultMaxChars = 2 * 1024 * 1024;

    /// <summary>
    /// Live characters always occupy the `_held` positions just before `_writePos`, wrapping
    /// around. This keeps each new write clear of retained lines.
    /// </summary>
    private readonly char[] _chars;
    private readonly int[] _starts;       // her satırın tampondaki başlangıcı
    private readonly int[] _lengths;
    /// <summary>
    /// `_first` and `_next` are sequence numbers, and `seq % Capacity` gives a line's slot. Lines
    /// `_first` through `_next - 1` are retained.
    /// </summary>
    private long _next;                   // yazılan toplam satır sayısı (monoton)
    private long _first;                  // hâlâ tutulan en eski satır sayısı
    private int _writePos;                // halkada bir sonraki yazma pozisyonu (wrap eder)
    private long _held;                   // halkadaki tutulan karakter toplamı
    private readonly object _gate = new();

    public RecentEventRing(int capacity = DefaultCapacity, int maxChars = DefaultMaxChars)
    {
        // Limits below 16 lines or 1024 characters are raised to those minimums.
        var cap = Math.Max(16, capacity);
        _starts = new int[cap];
        _lengths = new int[cap];
        _chars = new char[Math.Max(1024, maxChars)];
    }

    public int Capacity => _starts.Length;
    public int MaxChars => _chars.Length;
    public long Total { get { lock (_gate) return _next; } }
    public int Count { get { lock (_gate) return (int)(_next - _first); } }
    /// <summary>Halkadan düşürülen toplam satır sayısı.</summary>
    public long Dropped { get { lock (_gate) return _first; } }

    /// <summary>Satırı ekler; tampon boyunu aşan satır kırpılır, yer açmak için en eski satırlar düşürülür.</summary>
    public void Add(string line)
    {
        // A line longer than the whole buffer is cut to buffer size, so it fits once every older
        // line has been dropped.
        var len = Math.Min(line.Length, _chars.Length);
        lock (_gate)
        {
            // Satır sayısı tavanında en eskiyi düşür.
            if (_next - _first == _starts.Length) DropOldest();
            // Yeni satır sığana kadar en eskileri düşür.
            while (_held + len > _chars.Length && _next > _first) DropOldest();
            var slot = (int)(_next % _starts.Length);
            _starts[slot] = _writePos;
            _lengths[slot] = len;
            // Writes wrap around. With a 1024-char buffer, `_writePos` at 1000 and a length of 50,
            // 24 chars go at the end, 26 at the start, and `_writePos` becomes 26.
            var firstChunk = Math.Min(len, _chars.Length - _writePos);
            line.CopyTo(0, _chars, _writePos, firstChunk);
            if (firstChunk < len) line.CopyTo(firstChunk, _chars, 0, len - firstChunk);
            _writePos = (_writePos + len) % _chars.Length;
            _held += len;
            // An empty line still uses a line slot.
            _next++;
        }
    }

    private void DropOldest()
    {
        _held -= _lengths[_first % _starts.Length];
        // Every drop advances `_first`, which is why Dropped returns it.
        _first++;
    }

    /// <summary>En yeni <paramref name="max"/> satır, eskiden yeniye sıralı.</summary>
    public IReadOnlyList<string> Snapshot(int max = int.MaxValue)
    {
        lock (_gate)
        {
            var count = (int)(_next - _first);
            // A negative max yields an empty list.
            var take = Math.Min(Math.Max(0, max), count);
            var result = new List<string>(take);
            for (var seq = _next - take; seq < _next; seq++)
            {
                var s = (int)(seq % _starts.Length);
                var start = _starts[s];
                var len = _lengths[s];
                var firstChunk = Math.Min(len, _chars.Length - start);
                // A line that wrapped is rebuilt from its tail segment and its head segment.
                result.Add(firstChunk == len
                    ? new string(_chars, start, len)
                    : string.Concat(_chars.AsSpan(start, firstChunk), _chars.AsSpan(0, len - firstChunk)));
            }
            return result;
        }
    }
}
