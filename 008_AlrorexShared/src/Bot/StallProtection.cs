/*
 * Carries four item and weapon protection flags between BotSettings and a compact record. Strict
 * sets each flag on with a minimum of zero.
 */
namespace Alrorex.Shared.Bot;

public sealed record StallProtection(bool KeepPlusFromSale, int KeepPlusMin,
    bool ProtectBlue, bool SwapBrokenPrimaryWeapon)
{
    public static StallProtection From(BotSettings settings) => new(
        settings.Pickup.KeepPlusFromSale,
        settings.Pickup.KeepPlusMin,
        settings.Pickup.ProtectBlue,
        settings.Return.SwapBrokenPrimaryWeapon);

    public static StallProtection Strict { get; } = new(true, 0, true, true);

    /// <summary>
    /// Builds a fresh BotSettings with only these four values set. Every other setting keeps
    /// whatever the new objects initialize it to.
    /// </summary>
    public BotSettings ToSettings() => new()
    {
        Pickup = new PickupSettings
        {
            KeepPlusFromSale = KeepPlusFromSale,
            KeepPlusMin = KeepPlusMin,
            ProtectBlue = ProtectBlue
        },
        Return = new ReturnSettings
        {
            SwapBrokenPrimaryWeapon = SwapBrokenPrimaryWeapon
        }
    };
}
