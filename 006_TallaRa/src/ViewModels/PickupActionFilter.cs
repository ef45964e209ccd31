namespace TallaRa.ViewModels;

/// <summary>The action-type filter above the action finder.</summary>
public enum PickupActionFilter { All, Pickup, Pet, Sell, Store, GuildStore, NoAction }
