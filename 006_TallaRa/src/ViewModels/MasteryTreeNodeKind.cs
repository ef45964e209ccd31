namespace TallaRa.ViewModels;

/// <summary>The node roles of the mastery tree.</summary>
public enum MasteryTreeNodeKind { Mastery, Branch, Skill, Series }
