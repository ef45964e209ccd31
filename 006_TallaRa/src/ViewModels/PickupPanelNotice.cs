namespace TallaRa.ViewModels;

/// <summary>How a pickup panel notice should be shown.</summary>
public enum PickupPanelNotice { None, Info, Warning, Error }
