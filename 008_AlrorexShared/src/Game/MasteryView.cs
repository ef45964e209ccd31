namespace Alrorex.Shared.Game;

/// <summary>
/// One learned mastery: its id, level, title and the number of skills it unlocks.
/// </summary>
public sealed record MasteryView(uint Id, byte Level, string Name = "", int LearnedSkills = 0);
