using Alrorex.GameData;
using TallaRa.Services;

namespace TallaRa.ViewModels;

/// <summary>The reference half of a tooltip lookup. Null fields simply leave the tooltip
/// detailless, so loading state needs no special-casing.</summary>
public sealed record ItemTooltipSources(RefData? Refs, ItemDetailsTable? Details, bool Loading = false, string? Error = null)
{
    public static ItemTooltipSources None { get; } = new(null, null);
    public bool Complete => Refs is not null && Details is not null;
}

/// <summary>
/// Resolves <see cref="ItemTooltipSources"/>: item reference data from the loaded game data,
/// itemdetails.txt from the connected game directory (against its cache). Re-reads the
/// reference data and the directory on every call and owns its load tasks, so a call made
/// mid-load picks up the completion.
/// </summary>
public sealed class ItemTooltipSourceProvider : IItemTooltipSources
{
    private readonly Func<RefData?> refs;
    private readonly Func<Task<RefData>> loadRefs;
    private readonly Func<string?> directory;
    private readonly string? cacheDirectory;
    private Task<RefData>? _refsTask;
    private Task<ItemDetailsTable?>? _detailsTask;

    public ItemTooltipSourceProvider(Func<RefData?> refs, Func<Task<RefData>> loadRefs,
        Func<string?> directory, string? cacheDirectory = null)
    {
        this.refs = refs;
        this.loadRefs = loadRefs;
        this.directory = directory;
        this.cacheDirectory = cacheDirectory;
    }

    public ItemTooltipSources Current
    {
        get
        {
            var refData = refs();
            // Started at most once. The task is kept after it ends, so a failed reference load is
            // not retried.
            if (refData is null && _refsTask is null) _refsTask = loadRefs();
            var dir = directory();
            // Replaced on every read, so Ready follows the current directory. No directory clears
            // it.
            _detailsTask = dir is { Length: > 0 } ? ItemDetails.LoadAsync(dir, cacheDirectory) : null;
            // Result is read only after success, so this never blocks or rethrows.
            var details = _detailsTask is { IsCompletedSuccessfully: true } t ? t.Result : null;
            var loading = (refData is null && _refsTask is { IsCompleted: false })
                || (_detailsTask is { IsCompleted: false });
            // One message, in this order: no directory; then a finished details load with no
            // table, preferring ItemDetails.LastError; then finished references with no data.
            var error = dir is not { Length: > 0 } ? "oyun klasörü yok"
                : details is null && _detailsTask is { IsCompleted: true }
                    ? ItemDetails.LastError ?? "istatistik eki okunamadı"
                : refData is null && _refsTask is { IsCompleted: true }
                    ? "referans verisi okunamadı"
                : null;
            return new ItemTooltipSources(refData, details, loading, error);
        }
    }

    public Task Ready => Task.WhenAll(_refsTask ?? Task.CompletedTask, _detailsTask ?? Task.CompletedTask);
}
