/*
 * Writes every non-sensitive packet and free-text note as a timestamped line into rolling log
 * parts, with a bounded channel between callers and the disk. Record and Note only enqueue the
 * line and mirror it to the optional recent-event ring. A single background loop, started by the
 * constructor, drains the channel, opens parts, rolls to the next part before the size cap would
 * be crossed, and flushes after each burst. Before each part opens, retention deletes the oldest
 * session parts and other journal files so the session, folder and age caps hold. State read from
 * other threads is guarded by _gate, and counters use Interlocked.
 */
using System.Text;
using System.Threading.Channels;
using Alrorex.Protocol;
using Alrorex.Shared.Game;

namespace Alrorex.Engine.Game;

/// <summary>
/// Tüm oyun paketlerini <c>oyun-*.log</c> dosyalarına döker.
/// Hassas paketler (<c>PacketNames.Sensitive</c>) asla kaydedilmez.
///
/// <para>
/// Sınırlıdır: kayıt parçalara bölünür ve kuyruk dolunca en eski satırlar düşer;
/// canlı paket döngüsü diske yazmayı hiç beklemez.
/// </para>
/// </summary>
public sealed partial class PacketJournal : IAsyncDisposable
{
    public const string FilePattern = "oyun-*.log";
    /// <summary>
    /// Holds at most 50,000 lines with DropOldest, so TryWrite never blocks the caller; each
    /// evicted line increments _droppedLines through the drop callback.
    /// </summary>
    private readonly Channel<string> _lines;
    private readonly Task _writer;
    private readonly JournalLimits _limits;
    private readonly RecentEventRing? _recent;
    private readonly Func<string, string>? _redact;
    private readonly string _directory;
    private readonly string _baseName;
    private readonly object _gate = new();
    // Bunlar _gate altında tutulur.
    private string _currentPath;
    /// <summary>
    /// Finished parts of this session with their byte counts, in opening order; index 0 is the
    /// oldest and is removed first by session retention.
    /// </summary>
    private readonly List<(string Path, long Bytes)> _closedParts = [];
    /// <summary>
    /// Notes replayed at the head of every later part. Once MaxStickyNotes is reached, further
    /// sticky notes are still logged once but are not replayed.
    /// </summary>
    private readonly List<string> _sticky = [];
    private static readonly IReadOnlySet<ushort> NeverRecord = PacketNames.Sensitive;
    private static readonly UTF8Encoding Utf8 = new(false);
    private const int MaxStickyNotes = 8;
    private const int MaxRetentionNotes = 20;
    public PacketJournal(string path)
        : this(path, JournalLimits.Default) { }
    public PacketJournal(string path, JournalLimits limits, RecentEventRing? recent = null,
        Func<string, string>? redact = null)
    {
        Path = path;
        _currentPath = path;
        _limits = limits;
        _recent = recent;
        _redact = redact;
        // Goes through GetFullPath so a bare file name still yields a real folder for later part
        // files and directory scans.
        _directory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!;
        _baseName = System.IO.Path.GetFileNameWithoutExtension(path);
        _lines = Channel.CreateBounded<string>(
            new BoundedChannelOptions(50_000)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
            },
            _ => Interlocked.Increment(ref _droppedLines));
        // Created before the loop starts, so the first OpenPartAsync can create its file.
        System.IO.Directory.CreateDirectory(_directory);
        // Queued before the writer starts, so this line opens part 1.
        Note("Paket kaydı sınırları: " + _limits.Describe() +
             ". Canlı tutma (0x2002) ve oturum döngüsünün doğrudan gönderimleri de kaydedilir; " +
             "giriş/kimlik paketleri hiç kaydedilmez.");
        _writer = Task.Run(WriteLoopAsync);
    }
    public string Path { get; }
    public string CurrentPath { get { lock (_gate) { return _currentPath; } } }
    public IReadOnlyList<string> Parts
    {
        get
        {
            // Returns a copy: closed parts oldest first, then the current path. Right after a
            // roll-over the current path can equal the last closed part.
            lock (_gate) { return [.. _closedParts.Select(p => p.Path), _currentPath]; }
        }
    }
    public JournalLimits Limits => _limits;
    public RecentEventRing? Recent => _recent;
    public long DroppedLines => Interlocked.Read(ref _droppedLines);
    public long LostLines => Interlocked.Read(ref _lostLines);
    public long DeletedFiles => Interlocked.Read(ref _deletedFiles);
    public string? LastError { get { lock (_gate) { return _lastError; } } }
    private long _droppedLines;
    private long _deletedFiles;
    private long _lostLines;
    private string? _lastError;
    public void Record(Packet p, bool fromServer)
    {
        // Sensitive opcodes return before any formatting, so their bytes reach neither the channel
        // nor the ring.
        if (NeverRecord.Contains(p.Opcode))
            return;
        string hex = p.Locked
            ? Convert.ToHexString(p.PayloadSpan)
            : Convert.ToHexString(p.GetBytes());
        // Line shape is local time, direction, four-digit hex opcode, length right-aligned to five
        // characters, then the hex dump.
        string line = $"{DateTime.Now:HH:mm:ss.fff} {(fromServer ? "S>C" : "C>S")} 0x{p.Opcode:X4} {p.Length,5} {hex}";
        // The result is ignored: a full channel evicts an older line instead of refusing, and
        // after DisposeAsync completes the writer the call just returns false.
        _lines.Writer.TryWrite(line);
        _recent?.Add(line);
    }
    public void Note(string text, bool raw = false)
    {
        string line = NoteLine(text, raw);
        _lines.Writer.TryWrite(line);
        _recent?.Add(line);
    }
    public void NoteSticky(string text, bool raw = false)
    {
        // Redacts once here and passes the result on with raw: true, so Note does not redact it
        // again and replayed sticky copies match the original line.
        string line = raw || _redact is null ? text : _redact(text);
        lock (_gate)
        {
            if (_sticky.Count < MaxStickyNotes)
                _sticky.Add(line);
        }
        Note(line, raw: true);
    }
    private string NoteLine(string text, bool raw = false)
    {
        // The redactor applies unless raw is set or none was supplied.
        return $"{DateTime.Now:HH:mm:ss.fff} --- {(raw || _redact is null ? text : _redact(text))}";
    }
    internal Task Completion => _writer;
    public async ValueTask DisposeAsync()
    {
        // Completing the channel makes WaitToReadAsync return false once the queued lines drain,
        // which ends the loop and disposes the open part.
        _lines.Writer.TryComplete();
        // Waits at most three seconds and swallows a timeout or loop failure so disposal never
        // throws; the loop may still be finishing after this returns.
        try { await _writer.WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false); }
        catch { }
    }
    private string PartPath(int index)
    {
        // Index 1 reuses the constructor path; later parts become base.N.log in the same folder,
        // so logs/oyun-a.log is followed by logs/oyun-a.2.log and logs/oyun-a.3.log, all matching
        // FilePattern.
        return index <= 1 ? Path : System.IO.Path.Combine(_directory, $"{_baseName}.{index}.log");
    }
    /// <summary>
    /// Only this loop reads the channel and touches Part objects, so their streams and Written
    /// counters need no lock.
    /// </summary>
    private async Task WriteLoopAsync()
    {
        Part? current = null;
        int nextIndex = 1;
        string? lastPath = null;
        DateTime retryAt = DateTime.MinValue;
        long droppedNoted = 0;
        try
        {
            while (true)
            {
                // Drains everything queued before a single flush.
                while (_lines.Reader.TryRead(out var line))
                {
                    if (current is null)
                    {
                        // Within five seconds of a failed open or write, each line is counted as
                        // lost instead of hitting the disk again for every line.
                        if (DateTime.UtcNow < retryAt)
                            Interlocked.Increment(ref _lostLines);
                        else
                        {
                            // nextIndex advances only after a successful open, so a failed open
                            // retries the same part number.
                            current = await OpenPartAsync(nextIndex, lastPath).ConfigureAwait(false);
                            if (current is null)
                            {
                                retryAt = DateTime.UtcNow.AddSeconds(5);
                                Interlocked.Increment(ref _lostLines);
                            }
                            else
                                nextIndex = current.Index + 1;
                        }
                        if (current is null)
                            continue;
                    }
                    // Size estimate is the UTF-8 length plus two for the newline; a 40-character
                    // ASCII line counts as 42 bytes.
                    int bytes = Utf8.GetByteCount(line) + 2;
                    // Rolls only when the part already holds data, so a line larger than PartBytes
                    // still goes into an empty part instead of rolling forever. With 32 MB parts
                    // (33,554,432 bytes) and 33,554,400 written, a 100-byte line triggers the
                    // roll.
                    if (current.Written > 0 && current.Written + bytes > _limits.PartBytes)
                    {
                        // Set before closing so the next part's header names the file it continues
                        // from.
                        lastPath = current.Path;
                        await WriteNoteAsync(current,
                                $"Parça sınırı ({JournalLimits.Size(_limits.PartBytes)}) doldu: " +
                                $"kayıt '{System.IO.Path.GetFileName(PartPath(nextIndex))}' dosyasında sürüyor.")
                            .ConfigureAwait(false);
                        await ClosePartAsync(current).ConfigureAwait(false);
                        current = await OpenPartAsync(nextIndex, lastPath).ConfigureAwait(false);
                        if (current is null)
                        {
                            retryAt = DateTime.UtcNow.AddSeconds(5);
                            Interlocked.Increment(ref _lostLines);
                            continue;
                        }
                        nextIndex = current.Index + 1;
                    }
                    // TryWriteAsync has already counted the line as lost; the part is closed and
                    // the next line waits out the retry window.
                    if (!await TryWriteAsync(current, line, bytes).ConfigureAwait(false))
                    {
                        lastPath = current.Path;
                        await ClosePartAsync(current).ConfigureAwait(false);
                        current = null;
                        retryAt = DateTime.UtcNow.AddSeconds(5);
                    }
                }
                if (current is not null)
                {
                    // Checked once per drained burst, and noted only when the total changed since
                    // the last note, so one running total is logged instead of one note per
                    // dropped line.
                    long dropped = DroppedLines;
                    if (dropped != droppedNoted)
                    {
                        await WriteNoteAsync(current,
                                $"Yazıcı geride kaldı: kuyruktan toplam {dropped} satır düştü " +
                                "(paket döngüsü beklemedi).")
                            .ConfigureAwait(false);
                        droppedNoted = dropped;
                    }
                    // Flushes once per burst rather than per line; an IOException here closes the
                    // part just like a failed write.
                    try { await current.Writer.FlushAsync().ConfigureAwait(false); }
                    catch (IOException ex)
                    {
                        SetError("Paket kaydı diske yazılamadı: " + ex.Message);
                        lastPath = current.Path;
                        await ClosePartAsync(current).ConfigureAwait(false);
                        current = null;
                        retryAt = DateTime.UtcNow.AddSeconds(5);
                    }
                }
                // Suspends until more lines arrive; returns false only after the channel is
                // completed and empty.
                if (!await _lines.Reader.WaitToReadAsync().ConfigureAwait(false))
                    break;
            }
        }
        finally
        {
            // Disposes the open part on normal exit or after an unexpected exception; parts
            // already closed were disposed when they were closed.
            if (current is not null)
                await current.DisposeAsync().ConfigureAwait(false);
        }
    }
    private async Task ClosePartAsync(Part part)
    {
        // Byte count is taken before disposal, and the part is listed as closed only after its
        // handles are released, so retention can delete it.
        long bytes = part.Written;
        await part.DisposeAsync().ConfigureAwait(false);
        lock (_gate)
            _closedParts.Add((part.Path, bytes));
    }
    // Bir I/O hatası kaydı düşürür ama sessizce yutulmaz: LastError'a yazılır.
    private async Task<bool> TryWriteAsync(Part part, string line, int bytes)
    {
        try
        {
            await part.Writer.WriteLineAsync(line).ConfigureAwait(false);
            // Notes pass 0, so their size is computed here; Written feeds the roll-over check.
            part.Written += bytes > 0 ? bytes : Utf8.GetByteCount(line) + 2;
            return true;
        }
        catch (IOException ex)
        {
            SetError("Paket kaydı diske yazılamadı: " + ex.Message);
            // Counts the failed line as lost; the caller decides whether to close the part.
            Interlocked.Increment(ref _lostLines);
            return false;
        }
    }
    private void SetError(string text)
    {
        lock (_gate)
            _lastError = text;
    }
    private string Stamp(string text)
    {
        return NoteLine(text);
    }
    private async Task WriteNoteAsync(Part part, string text)
    {
        string line = Stamp(text);
        // The note reaches the ring even if the file write then fails.
        _recent?.Add(line);
        await TryWriteAsync(part, line, 0).ConfigureAwait(false);
    }
    /// <summary>
    /// Yeni parçayı açar: önce saklama sınırlarını uygular, sonra dosyayı açar ve başına önceki parçanın adını ve
    /// kalıcı notları yazar. Açılamazsa hatayı <see cref="LastError"/>'a yazıp <c>null</c> döner.
    /// </summary>
    private async Task<Part?> OpenPartAsync(int index, string? lastPath)
    {
        var path = PartPath(index);
        // Runs before the file is opened, so retention reserves a full PartBytes for the new part
        // instead of reading its size.
        var removed = EnforceRetention(path);
        Part part;
        try
        {
            // Append mode plus the existing length as the starting Written means a reopened part
            // file continues where it ended and its size counts toward the roll-over.
            // FileShare.Read lets others read the file while it grows.
            var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, FileOptions.Asynchronous);
            part = new Part(index, path, stream, new StreamWriter(stream, Utf8), stream.Length);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetError("Paket kaydı dosyası açılamadı: " + ex.Message);
            return null;
        }
        // CurrentPath switches only after the open succeeds.
        lock (_gate) _currentPath = path;
        if (lastPath is not null)
            await WriteNoteAsync(part, $"Parça {index}: kayıt '{System.IO.Path.GetFileName(lastPath)}' dosyasından sürüyor.").ConfigureAwait(false);
        string[] sticky;
        // Copied under the lock because NoteSticky can add concurrently, and the writes below
        // await.
        lock (_gate) sticky = [.. _sticky];
        // A later part starts with the session's sticky notes, so each part can be read on its own.
        if (index > 1)
            foreach (var note in sticky)
                await TryWriteAsync(part, NoteLine(note, raw: true), 0).ConfigureAwait(false);
        // Deletion notes go into the new part after its header, so a removed file is explained in
        // the part that follows.
        foreach (var note in removed)
            await WriteNoteAsync(part, note).ConfigureAwait(false);
        return part;
    }

    /// <summary>
    /// Saklama sınırları: bu oturumun parçaları <see cref="JournalLimits.SessionBytes"/>'ı aşarsa oturumun en eski
    /// parçası, klasördeki kayıtlar <see cref="JournalLimits.MaxAge"/>'den eskiyse ya da toplamı
    /// <see cref="JournalLimits.DirectoryBytes"/>'ı aşarsa en eski kayıtlar silinir. Açılacak dosyaya dokunulmaz.
    /// Dönen notlar yeni parçaya yazılır (en çok <see cref="MaxRetentionNotes"/>).
    /// </summary>
    private List<string> EnforceRetention(string opening)
    {
        var notes = new List<string>();
        // _deletedFiles counts deletions over the journal's whole lifetime. Only the first 20
        // produce notes, and the 20th says that later ones will not be noted.
        void Deleted(string file, long bytes, string why)
        {
            var count = Interlocked.Increment(ref _deletedFiles);
            if (count <= MaxRetentionNotes)
                notes.Add($"Saklama sınırı ({why}): '{System.IO.Path.GetFileName(file)}' silindi ({JournalLimits.Size(bytes)})."
                    + (count == MaxRetentionNotes ? " Sonraki silmeler not edilmeyecek." : string.Empty));
        }
        lock (_gate)
        {
            // The part about to open counts as full, so the session stays under its limit after it.
            while (_closedParts.Count > 0 && _closedParts.Sum(p => p.Bytes) + _limits.PartBytes > _limits.SessionBytes)
            {
                // Dropped from the list even when the delete fails, so an undeletable file is not
                // retried and no longer counts toward the session. With 512 MB sessions and 32 MB
                // parts, closed parts may total at most 480 MB.
                var (oldest, bytes) = _closedParts[0];
                _closedParts.RemoveAt(0);
                if (TryDelete(oldest)) Deleted(oldest, bytes, "oturum " + JournalLimits.Size(_limits.SessionBytes));
            }
        }
        try
        {
            // This session's files and the file about to open are excluded from folder cleanup,
            // compared on full paths without regard to case.
            var mine = Parts.Append(opening).Select(System.IO.Path.GetFullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var files = new DirectoryInfo(_directory).GetFiles(FilePattern)
                .Where(f => !mine.Contains(f.FullName))
                .OrderBy(f => f.LastWriteTimeUtc).ToList();
            var cutoff = DateTime.UtcNow - _limits.MaxAge;
            // The total covers other journals, this session's files on disk, and a reserved full
            // part. Distinct avoids counting the current path twice when it equals the last closed
            // part.
            long total = files.Sum(f => f.Length) + Parts.Distinct().Sum(FileLength) + _limits.PartBytes;
            foreach (var f in files)
            {
                var old = f.LastWriteTimeUtc < cutoff;
                // Files are ordered oldest first, so the first file that is neither past MaxAge
                // nor needed to free space ends the scan.
                if (!old && total <= _limits.DirectoryBytes) break;
                // A failed delete leaves the total unchanged and moves on to the next file.
                if (!TryDelete(f.FullName)) continue;
                total -= f.Length;
                Deleted(f.FullName, f.Length, old ? $"{_limits.MaxAge.TotalDays:0} gün" : "klasör " + JournalLimits.Size(_limits.DirectoryBytes));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetError("Eski paket kayıtları temizlenemedi: " + ex.Message);
        }
        return notes;
    }

    private static long FileLength(string path)
    {
        var info = new FileInfo(path);
        // A missing file counts as zero bytes.
        return info.Exists ? info.Length : 0;
    }

    private bool TryDelete(string path)
    {
        try
        {
            File.Delete(path);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetError("Eski paket kaydı silinemedi: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// One open part: its stream and writer, its index, and the running byte count used for
    /// roll-over.
    /// </summary>
    private sealed class Part : IAsyncDisposable
    {
        private readonly FileStream _stream;
        public Part(int index, string path, FileStream stream, StreamWriter writer, long written)
        {
            _stream = stream;
            Index = index;
            Path = path;
            Writer = writer;
            Written = written;
        }
        public int Index { get; }
        public string Path { get; }
        public StreamWriter Writer { get; }
        public long Written { get; set; }
        public async ValueTask DisposeAsync()
        {
            // The writer is disposed first so its buffered text reaches the stream. IOExceptions
            // from either are swallowed, so closing a broken part does not end the loop.
            try { await Writer.DisposeAsync().ConfigureAwait(false); }
            catch (IOException) { }
            try { await _stream.DisposeAsync().ConfigureAwait(false); }
            catch (IOException) { }
        }
    }
}
