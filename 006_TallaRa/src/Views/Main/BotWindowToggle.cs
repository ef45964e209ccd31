namespace TallaRa.Views.Main;

/// <summary>
/// Bot penceresi aç/gizle kuralları: durumdan iş, işten adımlar, durumdan menü başlığı.
/// </summary>
public static class BotWindowToggle
{
    public const string OpenHeader = "Bot penceresini aç";
    public const string ShowHeader = "Bot penceresini göster";
    public const string RestoreHeader = "Bot penceresini geri getir";
    public const string HideHeader = "Bot penceresini gizle";

    /// <summary>Çift tık / Enter: yoksa açar, gizliyse gösterir, simgedeyse geri getirir, ekrandaysa gizler.</summary>
    public static BotWindowAction Toggle(BotWindowState state) => state switch
    {
        BotWindowState.Missing => BotWindowAction.Open,
        BotWindowState.Hidden => BotWindowAction.Show,
        BotWindowState.Minimized => BotWindowAction.Restore,
        _ => BotWindowAction.Hide,
    };

    /// <summary>"Aç" komutu ekrandaki pencereyi gizlemez, öne getirir.</summary>
    public static BotWindowAction Open(BotWindowState state) => state switch
    {
        BotWindowState.Missing => BotWindowAction.Open,
        BotWindowState.Minimized => BotWindowAction.Restore,
        _ => BotWindowAction.Show,
    };

    /// <summary>Menü maddesi için başlık; <see cref="ForMenu"/> tıklamada bu başlığı geri okur.</summary>
    public static string MenuHeader(BotWindowState state) => state switch
    {
        BotWindowState.Missing => OpenHeader,
        BotWindowState.Hidden => ShowHeader,
        BotWindowState.Minimized => RestoreHeader,
        _ => HideHeader,
    };

    /// <summary>
    /// Menü açıldığında gösterilen başlık kullanıcının istediği iştir: menü açıkken pencere durumu
    /// değiştiyse de o yapılır. Başlık tanınmıyorsa şimdiki duruma göre aç/gizle.
    /// </summary>
    public static BotWindowAction ForMenu(string? shownHeader, BotWindowState state) => shownHeader switch
    {
        HideHeader => state is BotWindowState.Visible or BotWindowState.Minimized ? BotWindowAction.Hide : BotWindowAction.None,
        OpenHeader or ShowHeader or RestoreHeader => Open(state),
        _ => Toggle(state),
    };

    /// <summary>Bir işin adımları; <paramref name="activate"/> false ise pencere öne alınmaz.</summary>
    public static IReadOnlyList<BotWindowStep> Steps(BotWindowAction action, bool activate)
    {
        var steps = action switch
        {
            BotWindowAction.Hide => new List<BotWindowStep> { BotWindowStep.Hide },
            BotWindowAction.Open or BotWindowAction.Show => [BotWindowStep.Show],
            BotWindowAction.Restore => [BotWindowStep.Show, BotWindowStep.Restore],
            _ => [],
        };
        if (activate && action is BotWindowAction.Open or BotWindowAction.Show or BotWindowAction.Restore)
            steps.Add(BotWindowStep.Activate);
        return steps;
    }
}
