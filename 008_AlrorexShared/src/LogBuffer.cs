using System.Text;

namespace Alrorex.Shared;

/// <summary>
/// Tek bir günlük satırı. <see cref="Sequence"/> tampon içinde monoton artar;
/// okuyucular onu "son görülen" imleci olarak <c>After(lastSequence)</c>
/// çağrılarında kullanır.
/// </summary>
public sealed record LogEntry(
    long Sequence,
    DateTime TimestampUtc,
    LogLevel Level,
    string Computer,
    string Profile,
    string Message,
    int? Session = null,
    string? Stage = null,
    bool Summary = false)
{
    /// <summary>Kısa görünüm: yalnızca yerel saat ve mesaj.</summary>
    public string BriefFormat() => $"[{TimestampUtc.ToLocalTime():HH:mm:ss}] {Message}";

    /// <summary>Seviyenin büyük harfli kısa dizgisi (ör. "WARN", "ERROR").</summary>
    public string LevelText => Level switch
    {
        LogLevel.Debug => "DEBUG",
        LogLevel.Info => "INFO",
        LogLevel.Warning => "WARN",
        LogLevel.Error => "ERROR",
        _ => Level.ToString().ToUpperInvariant()
    };

    /// <summary>
    /// "[#N etap] " biçimli oturum bağlamı; oturum/etap iliştirilmemiş kayıtlarda boştur.
    /// </summary>
    public string Context => Session is not null || Stage is not null
        ? $"[{(Session is int s ? $"#{s}" : "-")}{(Stage is null ? string.Empty : " " + Stage)}] "
        : string.Empty;

    /// <summary>Açık ve tam biçim: tarih, seviye, bilgisayar, profil, iliştirme, mesaj.</summary>
    public string Format() =>
        $"{TimestampUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss.fff} [{LevelText}] [{Computer}] [{Profile}] {Context}{Message}";
}

/// <summary>
/// Günlük satırlarındaki gizli dizgileri "***" ile maskeleyen hafif temizleyici.
/// </summary>
public sealed class SecretRedactor
{
    /// <summary>
    /// Kept sorted longest first, so a short secret that is part of a longer one cannot split it
    /// before the longer one is masked.
    /// </summary>
    private readonly string[] _secrets;

    /// <summary>Çok kısa (3 karakterden kısa) gizli dizgiler atlanır; kazara
    /// her satırı maskelemesin diye.</summary>
    public SecretRedactor(IEnumerable<string> secrets) =>
        _secrets = secrets.Where(s => !string.IsNullOrEmpty(s) && s.Length >= 3)
            .Distinct(StringComparer.Ordinal)
            .OrderByDescending(s => s.Length) // önce en uzunu değiştir: kısa bir gizli dizge daha uzun birinin parçasını bozmasın
            .ToArray();

    public string? Redact(string? text)
    {
        // Null or empty text is returned unchanged, and so is any text when no secrets qualified.
        if (string.IsNullOrEmpty(text) || _secrets.Length == 0)
        {
            return text;
        }
        foreach (var secret in _secrets)
        {
            // Ordinal matching is case-sensitive, so a secret written with different casing stays
            // visible.
            text = text.Replace(secret, "***", StringComparison.Ordinal);
        }
        return text;
    }

    /// <summary>
    /// Shared instance with no secrets; Redact returns its input unchanged.
    /// </summary>
    public static SecretRedactor None { get; } = new([]);
}

/// <summary>
/// Boyuta ve güne göre dönen, eski dosyaları temizleyen metin günlük dosyası.
/// </summary>
public sealed class RotatingFileLog : IDisposable
{
    private readonly string _directory;
    private readonly string _prefix;
    private readonly long _maxBytes;
    private readonly int _keepDays;
    private readonly object _gate = new();
    private StreamWriter? _writer;
    private string? _currentPath;
    private DateOnly _currentDay;

    /// <summary>
    /// The default limit is 10 * 1024 * 1024 = 10,485,760 bytes per part. Old files are cleaned up
    /// only here, once per construction.
    /// </summary>
    public RotatingFileLog(string directory, string prefix, long maxBytes = 10 * 1024 * 1024, int keepDays = 14)
    {
        _directory = directory;
        _prefix = prefix;
        _maxBytes = maxBytes;
        _keepDays = keepDays;
        Directory.CreateDirectory(directory);
        Cleanup();
    }

    public string DirectoryPath => _directory;

    public void Write(string line)
    {
        lock (_gate)
        {
            try
            {
                EnsureWriter();
                _writer!.WriteLine(line);
                _writer.Flush();
                // The size is checked after the line is written, so a part can end up one line
                // over _maxBytes.
                if (_writer.BaseStream.Length >= _maxBytes)
                {
                    _writer.Dispose();
                    _writer = null;
                    _currentPath = null; // sonraki yazma bir sonraki parçayı açar
                }
            }
            catch (IOException)
            {
                // Günlük yazılamazsa (ör. disk dolu) çağıranı düşürme.
            }
        }
    }

    private void EnsureWriter()
    {
        // Uses the local date, so a new file starts at local midnight even while the current part
        // is below the limit.
        var today = DateOnly.FromDateTime(DateTime.Now);
        if (_writer is not null && today == _currentDay)
        {
            return;
        }
        _writer?.Dispose();
        _writer = null;
        _currentDay = today;
        var i = 0;
        while (true)
        {
            // Parts are named prefix-yyyyMMdd.log, then prefix-yyyyMMdd.1.log, .2.log and so on.
            // If the first two are full, index 2 is chosen.
            var candidate = i == 0 ? $"{_prefix}-{today:yyyyMMdd}.log" : $"{_prefix}-{today:yyyyMMdd}.{i}.log";
            var path = Path.Combine(_directory, candidate);
            // The first existing part still under the limit is appended to, so a restart on the
            // same day continues that part.
            if (!File.Exists(path) || new FileInfo(path).Length < _maxBytes)
            {
                _currentPath = path;
                break;
            }
            i++;
        }
        // FileShare.ReadWrite lets other processes read the log while it is open. Writing UTF-8
        // without a BOM keeps appended text free of a BOM in the middle of a file.
        _writer = new StreamWriter(new FileStream(_currentPath!, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false));
    }

    private void Cleanup()
    {
        try
        {
            var cutoff = DateTime.Now.AddDays(-_keepDays);
            // The pattern matches every day and part for this prefix. Age is judged by last write
            // time on the local clock.
            foreach (var file in Directory.EnumerateFiles(_directory, _prefix + "-*.log"))
            {
                if (File.GetLastWriteTime(file) < cutoff)
                {
                    File.Delete(file);
                }
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _writer?.Dispose();
            _writer = null;
        }
    }
}

/// <summary>
/// İş parçacıkları arasında güvenli, sabit belleğe sahip günlük tamponu. Yazıcılar
/// <see cref="Add"/> çağırır; okuyucular <see cref="After"/> ile verilen
/// sequence değerinden sonrakileri çeker.
/// </summary>
public sealed class LogRingBuffer(int capacity)
{
    private readonly object _gate = new();
    /// <summary>
    /// Capacity must be positive. With zero, the modulo in AddCore divides by zero.
    /// </summary>
    private readonly LogEntry?[] _items = new LogEntry?[capacity];
    private int _start;
    private int _count;
    /// <summary>
    /// Sequences start at 1, so 0 means "nothing seen yet" and After(0) returns every entry still
    /// held.
    /// </summary>
    private long _nextSequence = 1;

    /// <summary>Şimdiye dek verilen en büyük sequence değeri (hiç kayıt yoksa 0).</summary>
    public long LastSequence
    {
        get
        {
            lock (_gate)
            {
                return _nextSequence - 1;
            }
        }
    }

    public LogEntry Add(DateTime utc, LogLevel level, string computer, string profile, string message,
        int? session = null, string? stage = null, bool summary = false)
    {
        lock (_gate)
        {
            var entry = new LogEntry(_nextSequence++, utc, level, computer, profile, message, session, stage, summary);
            AddCore(entry);
            return entry;
        }
    }

    /// <summary>Var olan bir kaydı, bu tamponun kendi sequence değeriyle
    /// yeniden ekler.</summary>
    public LogEntry Append(LogEntry source) =>
        Add(source.TimestampUtc, source.Level, source.Computer, source.Profile, source.Message,
            source.Session, source.Stage, source.Summary);

    private void AddCore(LogEntry entry)
    {
        // Example with capacity 4 and a full buffer with _start 0: the new entry goes to slot 0
        // over the oldest one, and _start moves to 1.
        var index = (_start + _count) % _items.Length;
        _items[index] = entry;
        if (_count < _items.Length)
        {
            _count++;
        }
        else
        {
            _start = (_start + 1) % _items.Length;
        }
    }

    public int Count
    {
        get { lock (_gate) { return _count; } }
    }

    /// <summary>Yalnızca sequence değeri <paramref name="sequence"/> değerinden büyük kayıtları verir.</summary>
    public IReadOnlyList<LogEntry> After(long sequence, int max = int.MaxValue)
    {
        lock (_gate)
        {
            var result = new List<LogEntry>();
            // Walks from oldest to newest, so max keeps the oldest matches. Entries already
            // overwritten are gone, and a reader whose cursor is older than the buffer simply gets
            // everything still held.
            for (var i = 0; i < _count && result.Count < max; i++)
            {
                // Only the _count slots starting at _start are read, and those are always filled.
                var item = _items[(_start + i) % _items.Length]!;
                if (item.Sequence > sequence)
                {
                    result.Add(item);
                }
            }
            return result;
        }
    }
}
