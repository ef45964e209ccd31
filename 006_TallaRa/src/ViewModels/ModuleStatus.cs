namespace TallaRa.ViewModels;

/// <summary>A module's implementation state. <see cref="Tested"/> means the code ships with unit coverage;
/// <see cref="Verified"/> means it also ran in the running game.</summary>
public enum ModuleStatus { Unavailable, Implemented, Tested, Verified }
