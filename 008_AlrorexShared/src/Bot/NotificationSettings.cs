/*
 * Checks notification kinds by exact ordinal match: a kind in HiddenKinds is never shown, and it
 * flashes only if it is shown and also listed in FlashKinds.
 */
namespace Alrorex.Shared.Bot;

public sealed record NotificationSettings
{
    public List<string> FlashKinds { get; set; } = ["Ölüm", "Fısıltı", "GM", "Davet", "Envanter dolu", "Unique"];
    public bool PlaySound { get; set; } = true;
    public List<string> HiddenKinds { get; set; } = ["Eşya düşmesi"];

    public bool Shows(string kind) => !HiddenKinds.Contains(kind, StringComparer.Ordinal);

    public bool Flashes(string kind) => Shows(kind) && FlashKinds.Contains(kind, StringComparer.Ordinal);
}
