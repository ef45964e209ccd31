namespace TallaRa.ViewModels;

/// <summary>One steps-pane row's auto state.</summary>
public enum MasteryAutoState { None, Active, Waiting, Planned }
