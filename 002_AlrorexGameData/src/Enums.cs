/*
 * Declares the value sets shared by the game-data layer: states, verdicts, kinds and categories
 * that other code branches on. None of them carries logic. Except for the byte-backed entry type
 * and the race set, members take implicit values from 0 upward in declaration order, so inserting
 * or reordering a member renumbers every member after it.
 */
namespace Alrorex.GameData;

/// <summary>
/// Unchanged is 0, so a default-initialized value reads as Unchanged. The first member is the
/// default in every enum here without explicit values, for example Met for ConditionState and
/// RefsLoading for ScrollUseStatus.
/// </summary>
public enum AutoConfigChangeState
{
    Unchanged,
    Apply,
    Customized,
    Kept,
}

public enum AutoMasteryStep
{
    Disabled,
    NoData,
    Missing,
    AtGap,
    Behind,
    CostUnknown,
    WaitingSp,
    Blocked,
    Next,
    NotAllowed,
}

public enum ConditionState
{
    Met,
    NotMet,
    Unknown,
}

public enum ImbueElement
{
    None,
    Cold,
    Lightning,
    Fire,
    Poison,
}

public enum ImbueResolutionKind
{
    NotSelected,
    UnknownSkill,
    NotImbue,
    NotLearned,
    Disabled,
    Ready,
}

public enum MasteryLevelState
{
    AtCharacterLevel,
    CostUnknown,
    NotEnoughSp,
    LimitUnknown,
    Unknown,
    ClassLimit,
    TotalLimit,
    Ready,
}

public enum PickupAssetAction
{
    Sell,
    Store,
    GuildStore,
    Drop,
}

public enum PickupOwnership
{
    NoOwner,
    Mine,
    Unverified,
}

public enum PickupRuleSource
{
    None,
    Item,
    Group,
}

/// <summary>
/// Byte-backed with fixed values, so a single read byte casts straight to a member; a byte other
/// than 0, 1 or 2 still casts, giving an unnamed value.
/// </summary>
public enum Pk2EntryType : byte
{
    Empty = 0,
    Folder = 1,
    File = 2,
}

public enum PotionKind
{
    Hp,
    Mp,
    Vigor,
    UniversalPill,
    PurificationPill,
}

public enum PrereqVerdict
{
    Met,
    NotMet,
    Unknown,
    Done,
}

public enum RouteZone
{
    Town,
    Field,
    Area,
    Dungeon,
}

public enum ScriptScope
{
    Any,
    TownOnly,
}

public enum ScriptSupport
{
    Supported,
    Partial,
    NoEvidence,
    OutOfScope,
}

public enum ScrollBasis
{
    None,
    ObservedTogether,
    DataRule,
    SameGroup,
    Insufficient,
}

public enum ScrollType
{
    Accuracy,
    Strength,
    Intelligence,
    DamageIncrease,
    DamageReduction,
    HpIncrease,
    MpIncrease,
    Evasion,
    Speed,
}

public enum ScrollUseStatus
{
    RefsLoading,
    Unmapped,
    Unsupported,
    NoGroupData,
    Disabled,
    NoLiveData,
    NotInBag,
    Blocked,
    Pending,
    Conflict,
    Unverified,
    Waiting,
    Ready,
}

public enum ScrollVerdict
{
    Compatible,
    Conflict,
    Unverified,
}

public enum SkillLearnState
{
    Maxed,
    PrerequisitesMet,
    NotEnoughSp,
    MasteryTooLow,
    MissingPrerequisite,
    Unknown,
    WrongRace,
}

/// <summary>
/// Unknown is -1 while the two races keep 0 and 1, so default(SkillRace) is Chinese, not Unknown.
/// </summary>
public enum SkillRace
{
    Unknown = -1,
    Chinese = 0,
    European = 1,
}

public enum SpendOperation
{
    MasteryLevelUp,
    SkillLearn,
}

public enum TeleportReasonScope
{
    Gate,
    Character,
    Npc,
    Destination,
}

public enum TownStepKind
{
    Walk,
    Wait,
    Teleport,
    Npc,
    End,
    Command,
}
