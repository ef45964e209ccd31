
namespace Alrorex.GameData;

/// <summary>An elective blessing family and its mastery tier.</summary>
public sealed record ImbueFamilyInfo(
    int GroupId,
    string Group,
    ImbueElement Element,
    int Mastery,
    IReadOnlyList<RefSkill> Levels,
    int Tier)
{
    /// <summary>
    /// Relies on Levels ascending by level: the last entry is the highest, and an empty family
    /// reports 0.
    /// </summary>
    public byte MaxLevel => Levels.Count == 0 ? (byte)0 : Levels[^1].Level;

    /// <summary>
    /// The requirement comes from the lowest level, the first entry.
    /// </summary>
    public byte RequiredMasteryLevel => Levels.Count == 0 ? (byte)0 : Levels[0].MasteryLevel1;
}

/// <summary>One blessing currently held by the character.</summary>
public sealed record LearnedImbue(RefSkill Skill, ImbueFamilyInfo Family, bool Enabled)
{
    public ImbueElement Element => Skill.ImbueElement;
    public int GroupId => Skill.GroupId;
}

/// <summary>Outcome of resolving one equipped imbue item.</summary>
public sealed record ImbueResolution(
    ImbueResolutionKind Kind,
    RefSkill? Selected,
    RefSkill? Effective)
{
    /// <summary>True when the effective skill differs from the selected one.</summary>
    public bool LevelChanged =>
        Effective is not null && Selected is not null && Effective.Id != Selected.Id;
}
