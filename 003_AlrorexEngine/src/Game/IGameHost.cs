using System.IO;
using Alrorex.GameData;

namespace Alrorex.Engine.Game;

/// <summary>
/// Oyun oturumlarına bağlanan ana uygulamanın sözleşmesi.
/// </summary>
public interface IGameHost
{
    Task<RefData?> GetRefDataAsync(CancellationToken cancellationToken);
    string? JournalDirectory { get; }
    void Attach(GameSession session);
    void Detach(GameSession session, string reason);

    /// <summary>Günlük dizininin üst dizinindeki "baglanti-kayitlari" klasörü; günlük dizini yoksa null.</summary>
    string? DiagnosticDirectory
    {
        get
        {
            string? dir = JournalDirectory;
            if (string.IsNullOrEmpty(dir)) return null;
            // Trimming the trailing separator makes GetDirectoryName return the real parent. For
            // example, "/data/logs/" gives "/data", so the result is "/data/baglanti-kayitlari". A
            // root directory has no parent and yields null.
            string? parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir)));
            if (string.IsNullOrEmpty(parent)) return null;
            return Path.Combine(parent, "baglanti-kayitlari");
        }
    }
}
