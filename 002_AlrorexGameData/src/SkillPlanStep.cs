/*
 * A skill upgrade step with its cost and SP before and after.
 */
using Alrorex.Shared.Bot;

namespace Alrorex.GameData;

public sealed record SkillPlanStep(SkillChain Chain, RefSkill Level, int Cost, uint SpBefore, uint SpAfter);
