/*
 * Immutable record of one entity's state; positional values are set at construction, and init-only
 * extras only via object initializers or with-expressions.
 */
using System.Collections.Generic;

namespace Alrorex.Shared.Game;

public sealed record EntityView(
    uint UniqueId,
    uint RefId,
    string Kind,
    string Name,
    string Code,
    float X,
    float Y,
    ushort Region,
    int? Hp,
    int? MaxHp,
    byte? Level,
    string Rarity,
    bool Dead,
    bool Moving,
    uint? TargetId,
    string Owner,
    bool AttackingMe,
    string Guild,
    string Equipment = "",
    string? Stall = null,
    string Job = "",
    bool Gm = false
)
{
    /// <summary>
    /// Defaults to an empty list, so it enumerates without a null check when unset.
    /// </summary>
    public IReadOnlyList<EquippedItemView> EquipmentItems { get; init; } = [];

    public bool EquipmentParsed { get; init; }

    public byte HwanLevel { get; init; }

    public byte TitleId { get; init; }

    public string GuildNickname { get; init; }
};
