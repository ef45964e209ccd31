namespace TallaRa.ViewModels;

/// <summary>How an import is applied.</summary>
public enum PickupImportMode { Replace, Merge }
