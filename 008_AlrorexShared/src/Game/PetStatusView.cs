/*
 * Immutable display records for a pet and its inventory entries, turning raw fields such as the
 * type byte T4, HP and inventory counts into category flags, a clamped HP percentage and short
 * Turkish status strings, with a dash where a value is absent.
 */
using System;
using System.Collections.Generic;

namespace Alrorex.Shared.Game;

/// <summary>
/// Pet status/list snapshot normalized for display.
/// </summary>
public sealed record PetStatusView(
    uint UniqueId,
    uint RefId,
    byte T4,
    string Kind,
    string Name,
    byte? Level,
    int Hp,
    int MaxHp,
    int? HgpPercent,
    bool Dead,
    bool Visible,
    string BadEffects,
    uint? OwnerUid,
    int? InventoryCapacity,
    int? InventoryUsed,
    string? InventoryError,
    IReadOnlyList<PetInventoryItemView> Inventory,
    long? Exp,
    DateTime? SummonedUtc)
{
    public bool IsAttackPet => T4 == 3;
    public bool IsPickPet => T4 == 4;
    public bool IsTransport => T4 is 1 or 2;
    public bool IsFellow => T4 == 9;
    /// <summary>
    /// Integer division truncates and non-positive MaxHp gives 0; for example Hp 750 of MaxHp 1000
    /// gives 75, and Hp above MaxHp clamps to 100.
    /// </summary>
    public int HpPercent => MaxHp <= 0 ? 0 : Math.Clamp(100 * Hp / MaxHp, 0, 100);
    public bool InventoryFull => InventoryCapacity is int cap && InventoryUsed is int used && used >= cap;

    public string StatusText
    {
        get
        {
            if (Dead)
                return "Ölü";
            if (!Visible)
                return "Görünmüyor";
            // Empty BadEffects or the literal "yok" counts as no effects, so only real effect text
            // is appended.
            return string.IsNullOrEmpty(BadEffects) || BadEffects == "yok"
                ? "Etkin"
                : "Etkin · " + BadEffects;
        }
    }

    public string LevelText => Level is byte l ? $"Lv{l}" : "—";
    public string HpText => MaxHp <= 0 ? "—" : $"{Hp:N0}/{MaxHp:N0} (%{HpPercent})";
    public string HgpText => HgpPercent is int h ? $"%{h}" : "—";
    /// <summary>
    /// Without a capacity, a recorded error takes priority; otherwise T4 values 2 or 4 show unknown
    /// instead of a dash.
    /// </summary>
    public string InventoryText => InventoryCapacity is int cap
        ? $"{InventoryUsed ?? 0}/{cap}{(InventoryFull ? " · DOLU" : string.Empty)}"
        : InventoryError is not null
            ? "bilinmiyor (ayrıştırılamadı)"
            : T4 is 2 or 4 ? "bilinmiyor" : "—";
}

/// <summary>
/// One pet inventory entry (transport/pick pets).
/// OptLevel is the equipment +opt level (0 when none).
/// </summary>
public sealed record PetInventoryItemView(byte Slot, uint ItemId, string Name, int Amount, string Icon, byte OptLevel)
{
    /// <summary>
    /// An amount above one wins over the opt level, so a stacked item never shows its plus level.
    /// </summary>
    public string AmountText => Amount > 1 ? $"×{Amount}" : OptLevel > 0 ? $"+{OptLevel}" : string.Empty;
}
