namespace TallaRa.ViewModels;

/// <summary>The inventory window's tabs.</summary>
public enum InventoryTab { Bag, Storage, Avatar, Pet, Caravan, Guild, Trade }
