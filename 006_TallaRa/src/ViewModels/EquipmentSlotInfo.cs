/*
 * Immutable per-slot layout data: number, captions, group, expected kind and grouping flags.
 */
namespace TallaRa.ViewModels;

public sealed record EquipmentSlotInfo(
    byte Slot, string Caption, string Short, string Title, EquipmentSlotGroup Group,
    string Expected)
{
    public bool GroupStart { get; init; }
    public bool First { get; init; }
}
