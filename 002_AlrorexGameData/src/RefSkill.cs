using System.Collections.Generic;
using Alrorex.Shared.Game;

namespace Alrorex.GameData;

/// <summary>One row of the skill reference table: what a skill does and what it costs.</summary>
public sealed record RefSkill(
    uint Id,
    int GroupId,
    string Code,
    string Group,
    byte Level,
    byte Activity,
    int ChainCode,
    int PrepareMs,
    int CastMs,
    int DurationMs,
    int ReuseMs,
    int Overlap,
    byte AutoAttackType,
    short Range,
    bool TargetRequired,
    bool TargetAnimal,
    bool TargetSelf,
    bool TargetAlly,
    bool TargetParty,
    bool TargetEnemyMonster,
    bool TargetEnemyPlayer,
    bool SelectDeadBody,
    int Mastery1,
    int Mastery2,
    byte MasteryLevel1,
    byte MasteryLevel2,
    byte Race,
    byte Weapon1,
    byte Weapon2,
    int ConsumeMp,
    string Icon,
    string Name,
    int[] Params,
    int ReqSkill1 = 0,
    int ReqSkill2 = 0,
    int ReqSkill3 = 0,
    byte ReqSkillLevel1 = 0,
    byte ReqSkillLevel2 = 0,
    byte ReqSkillLevel3 = 0,
    int ReqLearnSp = 0,
    short ReqStr = 0,
    short ReqInt = 0,
    byte UiTab = 0xFF,
    byte UiPage = 0xFF,
    byte UiColumn = 0xFF,
    byte UiRow = 0xFF)
{
    /// <summary>
    /// The (skill, level) pairs the client demands as prerequisites before this skill can be learned, in
    /// <see cref="ReqSkill1"/> → <see cref="ReqSkill3"/> order, with empty slots dropped.
    /// </summary>
    public IEnumerable<(int Skill, byte Level)> LearnPrerequisites
    {
        get
        {
            // Each slot is checked on its own, so an empty middle slot does not hide a later one.
            // Ids of zero or below count as empty, and their level is dropped with them.
            if (ReqSkill1 > 0) yield return (ReqSkill1, ReqSkillLevel1);
            if (ReqSkill2 > 0) yield return (ReqSkill2, ReqSkillLevel2);
            if (ReqSkill3 > 0) yield return (ReqSkill3, ReqSkillLevel3);
        }
    }

    /// <summary>The fixed SP a learn request costs, or <c>null</c> when the skill is not directly learnable.</summary>
    public int? LearnSpCost => ReqLearnSp > 0 ? ReqLearnSp : null;

    /// <summary>True when the skill has a window slot — i.e. the client treats it as a learnable skill.</summary>
    public bool InSkillWindow => UiTab != 0xFF;   // 255 means "absent from the window"

    /// <summary>
    /// Only zero is passive. IsImbue and IsImbueBuff go further and require Activity to be exactly
    /// 1.
    /// </summary>
    public bool IsPassive => Activity == 0;
    /// <summary>Whether the skill's params contain the <c>STATE_ATTACK</c> block (<see cref="ParamAttack"/> anywhere in params).</summary>
    public bool IsAttack => System.Array.IndexOf(Params, ParamAttack) >= 0;

    /// <summary>The resurrect skill: it targets a dead body and its params carry the
    /// <see cref="ParamResurrect"/> block.</summary>
    public bool IsResurrection => SelectDeadBody
        && System.Array.IndexOf(Params, ParamResurrect) >= 0;

    /// <summary>(hp.plus, hp.rate, mp.plus, mp.rate) from the STATE_HP_MP_OP_SKILL block, if present.</summary>
    public (int HpPlus, int HpRate, int MpPlus, int MpRate)? HealAmounts
    {
        get
        {
            // IndexOf finds only the first match. If an earlier parameter happens to equal the
            // opcode, that position is read as the block start.
            int i = System.Array.IndexOf(Params, ParamHeal);
            // The block needs four values after the opcode. With the opcode at index 2, Params
            // must hold at least 7 entries, otherwise the result is null rather than an
            // out-of-range read.
            if (i < 0 || i + 4 >= Params.Length) return null;
            return (Params[i + 1], Params[i + 2], Params[i + 3], Params[i + 4]);
        }
    }

    /// <summary>
    /// The pattern's "or" binds inside "is", so this reads as not-resurrection and (HpPlus &gt; 0
    /// or HpRate &gt; 0). A null HealAmounts matches neither branch.
    /// </summary>
    public bool HealsHp => !IsResurrection && HealAmounts is { HpPlus: > 0 } or { HpRate: > 0 };
    /// <summary>
    /// The resurrect check comes first because resurrect rows are excluded even when they carry
    /// heal amounts.
    /// </summary>
    public bool HealsMp => !IsResurrection && HealAmounts is { MpPlus: > 0 } or { MpRate: > 0 };

    /// <summary>
    /// A party buff worth exposing as a one-click button: an active skill that requires a target, targets
    /// a party member or ally, and has a real timed effect. Passives, the resurrect, and
    /// attacks are excluded outright — none of them belongs on a buff button.
    ///
    /// Attack-ness is read off the params block rather than <c>AutoAttackType</c>.
    /// </summary>
    public bool IsPartyBuff => !IsPassive && !IsAttack && !IsResurrection
        && TargetRequired && (TargetParty || TargetAlly)
        && BuffDurationMs is > 0;

    /// <summary>True for Imbue skills — active STATE_ATTACK skills.
    /// Includes both the buff (positive duration) and the toggle forms, so callers who simply want
    /// "any imbue skill" can rely on this; use <see cref="IsImbueBuff"/> to restrict to casts that
    /// actually grant a time-boxed effect.</summary>
    public bool IsImbue => Activity == 1 && IsAttack;

    /// <summary>True for the buff form — active attack-type skill that needs no target and whose
    /// parameters include a positive raw duration, i.e. a time-boxed effect rather than a
    /// persistent toggle.</summary>
    public bool IsImbueBuff
    {
        get
        {
            // Targeted casts and non-attack rows are rejected here before the duration is read.
            if (Activity != 1 || TargetRequired || !IsAttack) return false;
            // A null, zero or negative raw value (the wrapped toggle sentinel) all fail, so
            // toggles never count as buffs.
            return BuffDurationRaw is > 0;
        }
    }

    /// <summary>The element an Imbue's buff form applies, read from the status slot six entries
    /// after the STATE_ATTACK opcode. Returns <see cref="GameData.ImbueElement.None"/> for anything
    /// that isn't an Imbue buff, or whose params block is too short.</summary>
    public ImbueElement ImbueElement
    {
        get
        {
            if (!IsImbueBuff) return ImbueElement.None;
            int i = System.Array.IndexOf(Params, ParamAttack);
            // The status slot sits six entries after the opcode. An opcode at index 3 needs Length
            // of at least 10.
            if (i < 0 || i + 6 >= Params.Length) return ImbueElement.None;
            // Only reached for imbue buffs whose attack block is long enough.
            return ImbueCatalog.ElementOfStatus(Params[i + 6]);
        }
    }

    /// <summary>The family an Imbue buff belongs to for mutual exclusion: its GroupId, so rows that
    /// share a display Name but have different group ids stay separate. 0 for anything that is not
    /// an Imbue buff.</summary>
    public int ImbueFamily => IsImbueBuff ? GroupId : 0;

    /// <summary>The flag that marks a skill as creating something on cast.</summary>
    public const int ParamCreator = 1701213281;
    public const int ParamHeal = 1751474540;
    public const int ParamResurrect = 1919251317;
    public const int ParamFreeze = 26234;
    public const int ParamFrostbite = 26210;
    public const int ParamShock = 25971;
    public const int ParamBurn = 25205;
    public const int ParamPoison = 28787;
    /// <summary>STATE_ATTACK's opcode.</summary>
    public const int ParamAttack = 6386804;
    public const int ParamDuration = 1685418593;

    /// <summary>True when the creator flag is present anywhere in the params.</summary>
    public bool HasCreatorFlag => System.Array.IndexOf(Params, ParamCreator) >= 0;

    /// <summary>Warlock Magical DoTs are the SKILL_EU_WARLOCK_DOTA* family. Kept narrower than
    /// "STATE_EVENT_EFFECT" broadly.</summary>
    public bool IsDot => Code.StartsWith("SKILL_EU_WARLOCK_DOTA", System.StringComparison.Ordinal);
    /// <summary>The raw duration field from params — the value that follows the
    /// <see cref="ParamDuration"/> opcode, or <c>null</c> when absent.</summary>
    public int? BuffDurationRaw
    {
        get
        {
            int i = System.Array.IndexOf(Params, ParamDuration);
            // A trailing duration opcode with no value after it yields null, not an exception.
            if (i < 0 || i + 1 >= Params.Length) return null;
            return Params[i + 1];
        }
    }

    /// <summary>Converted milliseconds via <see cref="BuffDuration"/> — the only sanctioned way out of
    /// the raw encoding.</summary>
    public long? BuffDurationMs
    {
        get
        {
            var d = BuffDuration.FromRaw(BuffDurationRaw);
            // An unknown conversion becomes null, and IsPartyBuff then treats the skill as having
            // no timed effect.
            return d.Known ? d.Ms : null;
        }
    }

    /// <summary>True when the raw duration is negative — the wrapped toggle/permanent sentinel.</summary>
    public bool BuffDurationWrapped => BuffDurationRaw is < 0;
}
