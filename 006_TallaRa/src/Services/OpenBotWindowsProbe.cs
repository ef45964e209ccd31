using System.Windows;
using Alrorex.Shared.Bot;

namespace TallaRa.Services;

/// <summary>
/// Uygulamada açık bot pencerelerini (<see cref="BotWindow"/>) profil kimliğiyle bulur: durum,
/// kayıtlı ayardan yeniden yükleme ve pencereyi öne getirme.
/// </summary>
public sealed class OpenBotWindowsProbe : IBotWindowSettingsProbe
{
    public static OpenBotWindowsProbe Instance { get; } = new();

    private OpenBotWindowsProbe()
    {
    }

    private static BotWindow? WindowOf(Guid profileId) =>
        Application.Current?.Windows.OfType<BotWindow>().FirstOrDefault(w => w.ViewModel.Row.Id == profileId);

    public BotWindowSettingsState StateOf(Guid profileId, string savedJson)
    {
        if (WindowOf(profileId) is not { } window) return new BotWindowSettingsState(false, false);
        // Penceredeki ayar kayıtlı metinle aynı değilse kaydedilmemiş değişiklik vardır.
        var saved = BotSettings.TryFromJson(savedJson, out var settings, out _) ? settings.ToJson() : savedJson;
        return new BotWindowSettingsState(true, window.ViewModel.Settings.ToJson() != saved);
    }

    public bool Reload(Guid profileId)
    {
        if (WindowOf(profileId) is not { } window) return false;
        window.ViewModel.ReloadSettings();
        return true;
    }

    public bool Show(Guid profileId)
    {
        if (WindowOf(profileId) is not { } window) return false;
        window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        return window.Activate();
    }
}
