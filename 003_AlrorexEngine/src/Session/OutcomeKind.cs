namespace Alrorex.Engine.Session;

/// <summary>Bir oturum denemesinin nasıl bittiği.</summary>
public enum OutcomeKind
{
    Stopped,
    Succeeded,
    Failed,
    Disconnected,
    /// <summary>Kullanıcının bir şey yapması gerekiyor; otomatik yeniden giriş yapılmaz.</summary>
    ActionRequired,
    /// <summary>Oturum hiç başlatılamadı (ör. lisans ya da çakışma); Worker durumu bildirir.</summary>
    StatusFailure,
}
