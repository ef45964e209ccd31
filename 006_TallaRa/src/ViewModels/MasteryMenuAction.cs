namespace TallaRa.ViewModels;

/// <summary>What a tree-node context menu item does when chosen; <see cref="None"/> is for nodes that have
/// no menu.</summary>
public enum MasteryMenuAction { None, MasteryMax, MasteryAutoOn, MasteryAutoOff, SkillNext, SkillMax, SkillAll, SkillAutoOff }
