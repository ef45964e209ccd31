using Alrorex.Engine.Bot;
using Alrorex.Engine.Game;
using Alrorex.Engine.Session;
using Alrorex.Shared;
using Alrorex.Shared.Bot;

namespace SyreTix;

/// <summary>
/// Koşul eylemiyle ayarlara gömülü adlı profile geçiş: profilin ayarları uygulanır, koşul
/// kuralları (ve gömülü profiller) korunur; açık canlı testte reddedilir.
/// </summary>
internal static class ProfileSwitch
{
    public static ActionOutcome Execute(BotRuntime bot, StatusTracker tracker, string profileName)
    {
        var current = bot.Settings;
        if (current.Conditions.FindProfile(profileName) is not { } found)
            return new(false, $"'{profileName}' profili ayarlara gömülü değil; profil değiştirilmedi.");
        if (bot.Running && current.LiveTest.Enabled)
            return new(false, $"Canlı test açık; '{found.Key}' profiline geçilmedi.");
        if (!BotSettings.TryFromJson(found.Value, out var profile, out var problem))
            return new(false, $"'{found.Key}' profili okunamadı: {problem}");

        bot.Handle(BotAction.UpdateSettings, profile with { Conditions = current.Conditions },
            new CommandSource(null, $"Worker › Genel Koşullar › Profil değiştir ({found.Key})"));
        tracker.OnActiveConfigProfile(found.Key);
        return new(true, $"'{found.Key}' profili uygulandı (koşul kuralları korundu).");
    }
}
