using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

/// <summary>O anki oturumun salt okunur bağlamı: profil, son dünya görüntüsü, oyunda olup olmadığı,
/// oyuna giriş zamanı, worker süreç kimliği ve bağlantı metni.</summary>
public readonly record struct BagContext(
    Guid ProfileId,
    WorldSnapshot? Latest,
    bool InGame,
    DateTime? SessionSinceUtc,
    int? WorkerPid,
    string Connection)
{
    /// <summary>Oturum durumundan bağlam kurar; giriş zamanı yalnız oturum oyundayken alınır.</summary>
    public static BagContext Of(
        Guid profileId,
        WorldSnapshot? latest,
        bool inGame,
        Alrorex.Shared.Ipc.SessionStatus? status,
        string connection) =>
        new(
            profileId, latest, inGame,
            status is { State: Alrorex.Shared.SessionState.InGame } ? status.InGameSinceUtc : null,
            status?.WorkerPid,
            connection);
}
