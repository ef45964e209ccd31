/*
 * Records pairing a mastery level or a skill chain's next level with its learn state and a spend
 * decision, mapping that state to a one-character display marker.
 */
namespace Alrorex.GameData;

/// <summary>An effective mastery cap and its source.</summary>
public sealed record MasteryLimit(int Value, string Source);

public sealed record MasteryLevelCheck(uint Id, byte? Level, byte CharacterLevel, int? Cost, uint SkillPoints, int Total, MasteryLevelState State)
{
    public required SpendDecision Decision { get; init; }
    /// <summary>
    /// Blocking states show a cross and missing SP a diamond; Ready and LimitUnknown show a
    /// triangle, filled only when the decision's support is Supported; other states show a question
    /// mark.
    /// </summary>
    public string Marker => State switch {
        MasteryLevelState.AtCharacterLevel or MasteryLevelState.TotalLimit or MasteryLevelState.ClassLimit => "✖",
        MasteryLevelState.NotEnoughSp => "◇",
        MasteryLevelState.Ready or MasteryLevelState.LimitUnknown => Decision.Support.Supported ? "▲" : "△",
        _ => "?"
    };
    /// <summary>
    /// Text comes from the spend decision, not from State.
    /// </summary>
    public string StateText => Decision.PrereqText;
}

/// <summary>A skill chain's next level together with its learn status.</summary>
public sealed record SkillLearnCheck(SkillChain Chain, byte Current, RefSkill? Next, int? Cost, byte? MasteryLevel, IReadOnlyList<PrerequisiteCheck> Prerequisites, SkillLearnState State, IReadOnlyList<string> Problems)
{
    public required SpendDecision Decision { get; init; }
    public byte Max => Chain.MaxLevel;
    /// <summary>
    /// Current 3 with MaxLevel 5 gives "3/5".
    /// </summary>
    public string LevelText => $"{Current}/{Max}";
    /// <summary>
    /// Same scheme as the mastery marker, plus a check mark once maxed.
    /// </summary>
    public string Marker => State switch {
        SkillLearnState.Maxed => "✔",
        SkillLearnState.PrerequisitesMet => Decision.Support.Supported ? "▲" : "△",
        SkillLearnState.NotEnoughSp => "◇",
        SkillLearnState.WrongRace or SkillLearnState.MasteryTooLow or SkillLearnState.MissingPrerequisite => "✖",
        _ => "?"
    };
    public string StateText => Decision.PrereqText;
}
