/*
 * Groups of equipment slots; Armor is value 0, the default.
 */
namespace TallaRa.ViewModels;

public enum EquipmentSlotGroup { Armor, Hands, Accessory, Job }
