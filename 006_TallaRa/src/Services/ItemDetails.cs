namespace TallaRa.Services;

using System.IO;
using Alrorex.Shared;

/// <summary>
/// Eşya ayrıntılarını arka planda bir kez yükler; aynı Media.pk2 için art arda gelen
/// çağrılar aynı görevi döndürür.
/// </summary>
public static class ItemDetails
{
    private static readonly object Gate = new();
    private static string? _mediaPath;
    private static Task<ItemDetailsTable?>? _task;
    private static string? _error;

    // Son yükleme başarısız olduysa nedeni.
    public static string? LastError { get { lock (Gate) { return _error; } } }

    /// <summary>
    /// Yükleme bitmişse tabloyu döndürür; aksi hâlde arka plandaki yüklemeyi başlatır
    /// ve beklemeden null döndürür.
    /// </summary>
    public static ItemDetailsTable? TryGet(string silkroadDirectory)
    {
        // This never waits. A null cache folder means AppPaths.Cache is used.
        var task = LoadAsync(silkroadDirectory, null);
        return task?.IsCompletedSuccessfully == true ? task.Result : null;
    }

    /// <param name="cacheDirectory">Önbellek dosyasının yazılacağı klasör; verilmezse <see cref="AppPaths.Cache"/>.</param>
    public static Task<ItemDetailsTable?> LoadAsync(string silkroadDirectory, string? cacheDirectory = null)
    {
        string mediaPath;
        try
        {
            mediaPath = Path.GetFullPath(Path.Combine(silkroadDirectory, "Media.pk2"));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // An unusable path gives a finished null task that is not remembered and leaves
            // LastError unchanged.
            return Task.FromResult<ItemDetailsTable?>(null);
        }

        Task<ItemDetailsTable?> task;
        lock (Gate)
        {
            // Paths compare case-insensitively. For the same path the existing task is returned,
            // whether it is still running or already finished.
            if (_task != null && string.Equals(_mediaPath, mediaPath, StringComparison.OrdinalIgnoreCase))
            {
                return _task;
            }

            _mediaPath = mediaPath;
            // Cleared before the new task starts, so LastError reflects only the latest load.
            _error = null;
            var cache = cacheDirectory ?? AppPaths.Cache;
            task = Task.Run(() =>
            {
                try
                {
                    return ItemDetailsLoader.Load(silkroadDirectory, cache);
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException)
                {
                    lock (Gate)
                    {
                        _error = ex.Message;
                    }
                    return null;
                }
            });
            _task = task;
        }

        return task;
    }
}
