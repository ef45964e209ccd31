/*
 * State of one equipment slot; NoData is value 0, the default.
 */
namespace TallaRa.ViewModels;

public enum EquipmentSlotState { NoData, Empty, Filled, Unknown, Mismatch }
