using Alrorex.Protocol;

namespace Alrorex.GameData;

/// A skill's identity as buff bookkeeping needs it: its id, group, overlap and name.
public readonly record struct BuffIdentity(uint SkillId, string Group, int Overlap, string Name)
{
  /// <summary>
  /// Copies the four fields from the reference skill, so identities of the same skill compare equal
  /// as record structs.
  /// </summary>
  public static BuffIdentity Of(RefSkill s)
  {
    return new(s.Id, s.Group, s.Overlap, s.Name);
  }
}

/// One active buff resolved against the reference skill data.
public readonly record struct ActiveBuffRef(uint SkillId, RefSkill Ref);

/// Whether an item about to be used overlaps a buff the character already carries,
/// and why.
public readonly record struct ScrollPairDecision(
  ScrollVerdict Verdict,
  ScrollBasis Basis,
  string Reason,
  string Detail);
