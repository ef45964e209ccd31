using Alrorex.Shared.Bot;

namespace Alrorex.GameData;

/// <summary>
/// What governs one item's pickup decision: the rule's source (item line,
/// pickup group or none), its pickup/pet/sell/store/drop flags and limits, the
/// group it came from, and <see cref="Excluded"/> as the reason when a group
/// rule was not applied.
/// </summary>
public sealed record EffectivePickupRule(
    PickupRuleSource Source,
    bool Pickup,
    bool Pet,
    bool Sell,
    bool Store,
    bool GuildStore,
    bool Withdraw,
    bool Drop,
    int Keep,
    int PickLimit,
    int Priority,
    bool Sound,
    PickupGroup? Group,
    string? Excluded = null)
{
    /// <summary>
    /// Source None with every flag false and every limit zero. Pass a group whenever excluded is
    /// given, because SourceText then reads Group.Value to name the skipped group.
    /// </summary>
    public static EffectivePickupRule Nothing(PickupGroup? group, string? excluded = null) =>
        new(PickupRuleSource.None, false, false, false, false, false, false, false, 0, 0, 0, false, group, excluded);

    /// <summary>True when the item is to be picked up by the character or the pet.</summary>
    public bool Wanted => Pickup || Pet;

    /// <summary>The governing line shown to the user.</summary>
    public string SourceText => Source switch
    {
        PickupRuleSource.Item => "eşya satırı",
        PickupRuleSource.Group => $"Ez Filter › {PickupGroupNames.Label(Group!.Value)}",
        _ => Excluded is null ? "kural yok" : $"Ez Filter › {PickupGroupNames.Label(Group!.Value)} uygulanmadı ({Excluded})",
    };
}
