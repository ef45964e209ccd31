using Alrorex.Shared;

namespace TallaRa.ViewModels;

/// <summary>Pure "Tümünü başlat" rules: only eligible rows act — active rows are left alone, excluded
/// profiles are skipped. Extracted so they are testable without the WPF dispatcher.</summary>
public static class AccountStartAllLogic
{
    /// <summary>
    /// ToList fixes the selection, so rows changing state afterwards do not alter it. Every
    /// inactive row is counted either here or in Excluded.
    /// </summary>
    public static IReadOnlyList<AccountRowViewModel> Eligible(IEnumerable<AccountRowViewModel> rows) =>
        rows.Where(r => !r.IsActive && !r.Profile.ExcludeFromStartAll).ToList();

    /// <summary>How many inactive profiles are skipped because they are excluded.</summary>
    public static int Excluded(IEnumerable<AccountRowViewModel> rows) =>
        rows.Count(r => !r.IsActive && r.Profile.ExcludeFromStartAll);

    /// <summary>Sıradaki hesabın yer açılıp açılmadığına bakma aralığı.</summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>Başlat kabul edildikten sonra yeni durum bu süre içinde gelmezse hesap yer tutmaz.</summary>
    public static readonly TimeSpan StatusWait = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Sıraya alıp başlatma: hesaplar bilgisayarlarına göre ayrılır, her bilgisayarda aynı anda en çok
    /// <paramref name="concurrency"/> hesap girişte olur. Kabul edilen başlatma, hesabın durumu giriş yolundan
    /// (Agent kuyruğu, bağlanma, kimlik, karakter, dünyaya giriş) çıkana dek yer tutar. Sınır her adımda yeniden
    /// okunur, böylece yeni seçim sonraki başlatmalara uygulanır. Dönen değer kabul edilen başlatma sayısıdır.
    /// </summary>
    public static async Task<int> StartQueuedAsync(IReadOnlyList<AccountRowViewModel> rows, Func<int> concurrency,
        Func<AccountRowViewModel, Task<bool>> start, TimeSpan poll, CancellationToken cancellationToken)
    {
        var started = 0;
        await Task.WhenAll(rows.GroupBy(r => r.Profile.ComputerId).Select(async computer =>
        {
            var waiting = new Queue<AccountRowViewModel>(computer);
            var holding = new List<(AccountRowViewModel Row, object? Before, DateTime SentUtc)>();
            while (waiting.Count > 0)
            {
                holding.RemoveAll(h => !HoldsSlot(h.Row, h.Before, h.SentUtc));
                if (holding.Count >= Math.Max(1, concurrency()))
                {
                    await Task.Delay(poll, cancellationToken).ConfigureAwait(true);
                    continue;
                }
                var row = waiting.Dequeue();
                var before = row.Status;
                var sentUtc = DateTime.UtcNow;
                if (await start(row).ConfigureAwait(true))
                {
                    holding.Add((row, before, sentUtc));
                    Interlocked.Increment(ref started);
                }
            }
        })).ConfigureAwait(true);
        return started;
    }

    /// <summary>Başlatılan hesap hâlâ giriş yolunda mı: yeni durumu henüz gelmedi ya da Agent kuyruğunda/girişte.</summary>
    internal static bool HoldsSlot(AccountRowViewModel row, object? before, DateTime sentUtc) =>
        ReferenceEquals(row.Status, before)
            ? DateTime.UtcNow - sentUtc < StatusWait
            : row.State is SessionState.Queued || row.State?.IsLoggingIn() == true;
}
