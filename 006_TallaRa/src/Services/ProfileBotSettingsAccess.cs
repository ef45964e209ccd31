using Alrorex.Shared.Bot;
using Alrorex.Shared.Ipc;
using TallaRa.Data;
using TallaRa.ViewModels;

namespace TallaRa.Services;

/// <summary><see cref="ProfileBotSettingsAccess.SavePickup"/> sonucu; <see cref="Saved"/> yazılan ayarın tamamıdır.</summary>
public sealed record PickupSaveResult(bool Ok, PickupSaveStatus Status, string Message, BotSettings? Saved);

/// <summary>
/// Bir profilin kayıtlı bot ayarına bot penceresi açılmadan erişim (hesap panelindeki Toplama
/// Filtresi): Toplama bölümünü okur, yalnız o bölümü yazar (önceki hâl ayar geçmişine gider) ve
/// çalışan oturuma bot penceresinin "Ayarları Kaydet" yolundan gönderir.
/// </summary>
public sealed class ProfileBotSettingsAccess(ManagerDatabase db, ManagerHub hub)
{
    public const string Origin = "Manager › Hesap paneli › Toplama Filtresi";

    public (PickupSettings? Pickup, string? Problem) ReadPickup(Guid profileId) =>
        PickupOf(db.GetBotSettingsJson(profileId));

    public (PickupSettings? Pickup, string? Problem) HistoryPickup(Guid profileId, long historyId) =>
        db.GetBotSettingsHistoryJson(profileId, historyId) is { } json
            ? PickupOf(json)
            : (null, "ayar geçmişinde bu kayıt yok");

    /// <summary>Profilin ayar geçmişi, en yenisi önce.</summary>
    public IReadOnlyList<(long Id, DateTime SavedUtc)> History(Guid profileId) => db.GetBotSettingsHistory(profileId);

    /// <summary>
    /// Kayıtlı ayarın yalnız Toplama bölümünü <paramref name="draft"/> ile değiştirip yazar.
    /// <paramref name="baseJson"/> verilirse kayıtlı Toplama bölümü ondan farklıysa (başka yerden
    /// değişmişse) yazmaz; null "üzerine yaz" demektir.
    /// </summary>
    public PickupSaveResult SavePickup(Guid profileId, PickupSettings draft, string? baseJson)
    {
        var errors = new List<string>();
        draft.Validate(errors);
        if (errors.Count > 0)
        {
            return new PickupSaveResult(false, PickupSaveStatus.Invalid, "Kaydedilmedi: " + string.Join(" ", errors), null);
        }

        if (!BotSettings.TryFromJson(db.GetBotSettingsJson(profileId), out var stored, out var error) || stored.Pickup is null)
        {
            return new PickupSaveResult(false, PickupSaveStatus.StoredUnreadable,
                "Kaydedilmedi: " + (error ?? "kayıtlı ayarda Toplama bölümü yok") + "; kayıtlı ayarın üzerine yazılmadı.", null);
        }

        if (baseJson is not null && PickupPanelLogic.Json(stored.Pickup) != baseJson)
        {
            return new PickupSaveResult(false, PickupSaveStatus.ChangedElsewhere,
                "Kaydedilmedi: kayıtlı Toplama ayarı bu panel yüklendikten sonra başka yerden (bot penceresi ya da başka bir kayıt) değişti. Yeniden yükleyin ya da 'Üzerine yaz' ile yazın.", null);
        }

        // Dönen ayar yazılan metinden okunur; taslağın sonraki düzenlemeleri ona yansımaz.
        var json = (stored with { Pickup = draft }).ToJson();
        db.SaveBotSettingsJson(profileId, json);
        return new PickupSaveResult(true, PickupSaveStatus.Saved, "Kaydedildi.", BotSettings.FromJson(json));
    }

    /// <summary>Kaydedilen ayarın çalışan oturuma gidip gitmeyeceği.</summary>
    public static LiveSendDecision Decide(AccountRowViewModel row) =>
        !row.IsRunning ? LiveSendDecision.NotRunning
        : row.Status?.ActiveConfigProfile is { Length: > 0 } ? LiveSendDecision.ActiveProfileDiffers
        : LiveSendDecision.Send;

    /// <summary>Kayıtlı ayarı çalışan oturuma ayar güncellemesi olarak gönderir; sonuç Agent'ın onayıdır.</summary>
    public Task<CommandResultMessage> SendLiveAsync(ProfileRecord profile, BotSettings settings) =>
        hub.SendBotAsync(profile, BotAction.UpdateSettings, settings, CommandOrigin.Resolve(Origin, "Toplama Filtresi"));

    private static (PickupSettings? Pickup, string? Problem) PickupOf(string? json) =>
        !BotSettings.TryFromJson(json, out var settings, out var error) ? (null, error)
        : settings.Pickup is null ? (null, "kayıtlı ayarda Toplama bölümü yok")
        : (settings.Pickup, null);
}
