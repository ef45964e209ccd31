using System;

namespace Alrorex.Shared.Game;

/// <summary>Bir <see cref="Alrorex.Shared.Protocol.CosInfo"/>'nun panelde gösterilen hali.</summary>
public sealed record CosView(
    uint UniqueId,
    uint RefId,
    string Kind,
    string Name,
    int? Hp,
    int? MaxHp,
    string State,
    byte T4 = 0,
    byte? Level = null,
    int? HgpPercent = null,
    bool Dead = false)
{
    /// <summary>MaxHp ile orantılı yaklaşık yüzde (0-100) — HP çubuğu için.</summary>
    public int HpPercent => Hp is not { } h || MaxHp is not > 0 ? 0 : Math.Clamp(100 * h / MaxHp!.Value, 0, 100);
}

/// <summary>Bir pet inventory slotu + özet durum.</summary>
public sealed record PetItemView(
    byte Slot,
    uint ItemId,
    string Name,
    string Kind,
    byte? State,
    string PetName)
{
    /// <summary>
    /// A null State or any value outside 1 to 4 falls through to "bilinmiyor", so an unknown pet
    /// state shows a label and never throws.
    /// </summary>
    public string StateText => State switch
    {
        1 => "kullanılmamış", 2 => "çağrılmış", 3 => "hazır", 4 => "ölü", _ => "bilinmiyor",
    };
}
