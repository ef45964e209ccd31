/*
 * Holds the packet journal's size and age caps and renders them as readable text for log notes.
 * The defaults are 32 MB per part, 512 MB per session, 4096 MB per folder and 30 days.
 */
namespace Alrorex.Engine.Game;

/// <summary>
/// Paket kaydının parça, oturum ve klasör sınırları.
/// </summary>
public sealed record JournalLimits
{
    private const long Mb = 1024 * 1024;
    public long PartBytes { get; init; } = 32 * Mb;
    public long SessionBytes { get; init; } = 512 * Mb;
    public long DirectoryBytes { get; init; } = 4096 * Mb;
    public TimeSpan MaxAge { get; init; } = TimeSpan.FromDays(30);
    public string Describe()
    {
        return $"parça {Size(PartBytes)}, oturum {Size(SessionBytes)} (aşılınca bu oturumun en eski parçası silinir), " +
               $"klasör {Size(DirectoryBytes)} / {MaxAge.TotalDays:0} gün (aşılınca en eski kayıtlar silinir)";
    }
    public static string Size(long bytes)
    {
        // Whole megabytes print with no fraction. For example, 32 * Mb gives "32 MB", while 1.5 *
        // Mb falls through to the next branch and gives "1.5 MB"; values under 1024 stay in bytes.
        if (bytes >= Mb && bytes % Mb == 0)
            return $"{bytes / Mb} MB";
        if (bytes >= Mb)
            return $"{bytes / (double)Mb:0.0} MB";
        if (bytes >= 1024)
            return $"{bytes / 1024d:0.#} KB";
        return $"{bytes} B";
    }
    public static JournalLimits Default { get; } = new();
}
