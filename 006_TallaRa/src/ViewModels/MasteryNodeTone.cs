namespace TallaRa.ViewModels;

/// <summary>A tree node's state, for its colour.</summary>
public enum MasteryNodeTone { Neutral, Done, Learnable, Warn, Blocked, Unknown, Pending, MetUnsupported }
