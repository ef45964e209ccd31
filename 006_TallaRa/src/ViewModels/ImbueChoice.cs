#pragma warning disable SA1649 // File name should match first type name

namespace TallaRa.ViewModels;

using Alrorex.GameData;

/// <summary>
/// Buğlama seçicisindeki bir satırın değişmez görüntüsü: seviye, MP, etkinlik ve şu an uygulanıp
/// uygulanamayacağı.
/// </summary>
public sealed record ImbueChoice(
    string Key,
    ImbueRowKind Kind,
    uint SkillId,
    string Name,
    string Icon,
    byte Level,
    byte MaxLevel,
    int Mp,
    ImbueElement Element,
    ImbueAvailability Availability,
    bool Active,
    string Detail,
    string StatusText,
    string Tooltip)
{
    /// <summary>Bu satırdaki buğlama şu an uygulanabilir mi.</summary>
    public bool Usable => Availability == ImbueAvailability.Usable;
}
