/*
 * Turns walk step kinds and coordinates into the short Turkish text shown in walk logs.
 */
namespace Alrorex.Engine.Bot.Navigation;

/// <summary>
/// Yürüyüş adımlarının günlükte görünen metinleri.
/// </summary>
internal static class WalkText
{
    /// <summary>
    /// Any kind without its own label falls back to its enum member name via ToString, so adding a
    /// new step kind still logs readable text.
    /// </summary>
    public static string Kind(WalkStepKind k) => k switch
    {
        WalkStepKind.Move => "yürü",
        WalkStepKind.Wait => "bekle",
        WalkStepKind.Arrived => "varıldı",
        WalkStepKind.Blocked => "engellendi",
        WalkStepKind.TimedOut => "zaman aşımı",
        WalkStepKind.Unreachable => "erişilemez",
        WalkStepKind.Cancelled => "iptal",
        _ => k.ToString(),
    };

    /// <summary>Koordinatı tek ondalık basamakla yazar.</summary>
    public static string Xy(double x, double y) => $"X:{x:0.0} Y:{y:0.0}";
}
