/*
 * Holds one ground item's pickup decision: Skip gives the reason for rejection, and the other
 * flags say who may pick it up.
 */
using Alrorex.Shared.Bot;

namespace Alrorex.GameData;

public sealed record PickupVerdict(PickupGroundItem Item, RefItem? Ref, EffectivePickupRule Rule, string? Skip, bool WantsPet, bool CharacterAllowed, string? CharacterBlock, PickupOwnership Ownership, string OwnershipText, int Priority, bool IsGold)
{
    public bool Wanted => Skip is null;
    public string Name => Ref?.Name ?? $"eşya {Item.RefId}";
}
