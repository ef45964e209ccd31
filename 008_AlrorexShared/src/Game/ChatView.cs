/*
 * Carries one chat line with its UTC time, raw type code and direction; TypeName labels codes and
 * shows unlisted ones by number.
 */
namespace Alrorex.Shared.Game;

public sealed record ChatView(
    DateTime Utc,
    byte TypeCode,
    string? Type,
    string? Sender,
    string Message,
    bool Outgoing = false)
{
    /// <summary>
    /// Converted from UTC on every read, using the host's current time zone.
    /// </summary>
    public DateTime Local => Utc.ToLocalTime();

    /// <summary>GGF_CHAT türünün gösterim adı.</summary>
    public static string TypeName(byte type) => type switch
    {
        1 => "Genel",
        2 => "Fısıltı",
        3 => "GM",
        4 => "Parti",
        5 => "Guild",
        6 => "Global",
        7 => "Duyuru",
        9 => "Tezgâh",
        11 => "Birlik",
        13 => "NPC",
        16 => "Akademi",
        _ => $"tür {type}",
    };
}
