namespace Alrorex.Shared.Game;

/// <summary>
/// A character skill as seen by the player, with its costs, reuse timing,
/// remaining cooldown and the flags that describe what kind of skill it is.
/// </summary>
/// <param name="Icon">The skill's icon reference, verbatim.</param>
/// <param name="Group">The skill's reuse group.</param>
/// <param name="Resurrect">True for resurrection skills.</param>
/// <param name="HealHp">True when the skill restores the target's HP.</param>
/// <param name="PartyBuff">True for a skill that acts on the caster's whole party.</param>
public sealed record SkillView(
    uint Id,
    string Code,
    string Name,
    byte Level,
    bool Passive,
    bool Attack,
    bool Buff,
    int Mp,
    int ReuseMs,
    short Range,
    bool Enabled,
    int? CooldownLeftMs,
    string Icon,
    string Group,
    bool Resurrect = false,
    bool HealHp = false,
    bool HealMp = false,
    bool NoTarget = false,
    bool PartyBuff = false);
