using Alrorex.Shared.Bot;
using TallaRa.Data;
using TallaRa.Services;

namespace TallaRa.ViewModels;

/// <summary>
/// Bot penceresindeki 'Ayarları Kaydet' yolu: geçersiz ayar kaydedilmez; geçerli ayar kayıtlı ayar
/// olur (veritabanı yerine geçen kaydı ayar geçmişine yazar) ve oturum çalışıyorsa aynı ayar
/// <see cref="BotAction.UpdateSettings"/> bot komutuyla Worker'a gönderilir.
/// </summary>
public static class BotSettingsSave
{
    public sealed record Outcome(bool Saved, bool? Accepted, string Message);

    public static async Task<Outcome> SaveAsync(ManagerDatabase db, ManagerHub hub, ProfileRecord profile,
        BotSettings settings, bool running, string origin)
    {
        var problems = settings.Validate();
        if (problems.Count > 0)
            return new Outcome(false, null, "Kaydedilmedi: " + string.Join(" ", problems));
        db.SaveBotSettingsJson(profile.Id, settings.ToJson());
        var saved = $"Ayarlar kaydedildi ({DateTime.Now:HH:mm:ss}).";
        if (!running)
            return new Outcome(true, null, saved + " Oturum çalışmıyor: bot bir sonraki başlatmada bu ayarla çalışır.");
        var result = await hub.SendBotAsync(profile, BotAction.UpdateSettings, settings, origin);
        return new Outcome(true, result.Accepted, result.Accepted
            ? saved + " Çalışan oturuma iletildi (iletildi başarı değildir; sonuç bot durumunda)."
            : saved + " Çalışan oturuma iletilemedi: " + result.Message);
    }
}
