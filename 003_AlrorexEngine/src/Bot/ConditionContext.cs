using Alrorex.Shared.Bot;

namespace Alrorex.Engine.Bot;

/// <summary>
/// Snapshot of the character state that <see cref="ConditionClause"/>s are evaluated against.
/// Callers supply a context and ask <see cref="Matches(ConditionRule)"/>.
/// A nullable measurement (e.g. pet HP with no pet summoned) returns <c>null</c> from
/// <see cref="Value(ConditionClause)"/>, which makes every comparison fail — a clause against
/// something that doesn't exist is just false, never a crash.
/// </summary>
public sealed record ConditionContext
{
    /// <summary>
    /// Shared empty default, never written through here. A set supplied by the caller keeps its own
    /// comparer, so case-insensitive buff matching holds only for this default.
    /// </summary>
    private static readonly IReadOnlySet<string> NoBuffs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Flags are reported as 1 or 0, so rules test them with Eq 1 or Eq 0.
    /// </summary>
    public bool InTown { get; init; }
    public bool InTrainingArea { get; init; }
    public bool BotRunning { get; init; }
    public bool Dead { get; init; }
    public double HpPercent { get; init; }
    public double MpPercent { get; init; }
    public int Level { get; init; }
    public int InventoryFree { get; init; }
    public double Gold { get; init; }

    /// <summary>
    /// Case-insensitive by default, and the clause argument is trimmed before lookup. An absent
    /// item counts as 0, not null, so "ItemCount Lt 1" holds when the item is missing.
    /// </summary>
    public IReadOnlyDictionary<string, int> ItemCounts { get; init; } =
        new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

    public double BotElapsedSeconds { get; init; }
    public double InGameSeconds { get; init; }
    public int PartyMembers { get; init; }
    public int NearbyPlayers { get; init; }
    public int NearbyMonsters { get; init; }
    public bool PetSummoned { get; init; }
    public double? PetHpPercent { get; init; }
    public double? PetHgpPercent { get; init; }
    public ConditionBotModes Mode { get; init; } = ConditionBotModes.All;
    public double? PartyMinHpPercent { get; init; }

    /// <summary>Character position, for <see cref="ConditionSubject.DistanceToPoint"/> (in cells).</summary>
    public double X { get; init; }
    /// <summary>
    /// DistanceTo is straight-line distance in the same units as X and Y: from (0, 0) to (3, 4) it
    /// is 5.
    /// </summary>
    public double Y { get; init; }

    /// <summary>Current region id (town / dungeon / particular field map).</summary>
    public int Region { get; init; }
    public bool InCombat { get; init; }

    /// <summary>Minutes since midnight, for <see cref="ConditionSubject.TimeOfDay"/>.</summary>
    public double TimeOfDayMinutes { get; init; }

    /// <summary>Active buff ids on the character, for <see cref="ConditionSubject.BuffActive"/>.</summary>
    public IReadOnlySet<string> ActiveBuffs { get; init; } = NoBuffs;

    /// <summary>
    /// The measured value for a clause's subject, or <c>null</c> if that subject means nothing
    /// in the current state (no pet, unparsable point, …).
    /// </summary>
    public double? Value(ConditionClause c) => c.Subject switch
    {
        ConditionSubject.InTown => InTown ? 1 : 0,
        ConditionSubject.InTrainingArea => InTrainingArea ? 1 : 0,
        ConditionSubject.BotRunning => BotRunning ? 1 : 0,
        ConditionSubject.Dead => Dead ? 1 : 0,
        ConditionSubject.HpPercent => HpPercent,
        ConditionSubject.MpPercent => MpPercent,
        ConditionSubject.Level => Level,
        ConditionSubject.InventoryFree => InventoryFree,
        ConditionSubject.Gold => Gold,
        ConditionSubject.ItemCount => ItemCounts.TryGetValue(c.Argument.Trim(), out var n) ? n : 0,
        ConditionSubject.BotElapsedSeconds => BotElapsedSeconds,
        ConditionSubject.InGameSeconds => InGameSeconds,
        ConditionSubject.PartyMembers => PartyMembers,
        ConditionSubject.NearbyPlayers => NearbyPlayers,
        ConditionSubject.NearbyMonsters => NearbyMonsters,
        ConditionSubject.PetSummoned => PetSummoned ? 1 : 0,
        ConditionSubject.PetHpPercent => PetHpPercent,
        ConditionSubject.PetHgpPercent => PetHgpPercent,
        ConditionSubject.PartyMinHpPercent => PartyMinHpPercent,
        ConditionSubject.DistanceToPoint => ConditionValues.ParsePoint(c.Argument) is var (tx, ty)
            ? Math.Sqrt((X - tx) * (X - tx) + (Y - ty) * (Y - ty))
            : null,
        ConditionSubject.Region => (double)Region,
        ConditionSubject.TimeOfDay => TimeOfDayMinutes,
        ConditionSubject.BuffActive => ActiveBuffs.Contains(c.Argument.Trim()) ? 1 : 0,
        ConditionSubject.InCombat => InCombat ? 1 : 0,
        _ => null
    };

    /// <summary>True when the clause's comparison holds against this state.</summary>
    public bool Matches(ConditionClause c)
    {
        var v = Value(c);
        // A missing value fails every operator, Ne included, instead of counting as "not equal".
        if (v is null) return false;
        // Eq and Ne allow a tiny tolerance for double rounding: 0.1 + 0.2 against 0.3 counts as
        // equal.
        const double eps = 1e-9;
        // The final arm is Le and also catches any undefined operator value.
        return c.Op switch
        {
            CompareOp.Eq => Math.Abs(v.Value - c.Value) < eps,
            CompareOp.Ne => Math.Abs(v.Value - c.Value) >= eps,
            CompareOp.Gt => v.Value > c.Value,
            CompareOp.Ge => v.Value >= c.Value,
            CompareOp.Lt => v.Value < c.Value,
            _ => v.Value <= c.Value
        };
    }

    /// <summary>True when the rule has at least one clause and one whole group matches.</summary>
    public bool Matches(ConditionRule rule) => rule.If.Count > 0 && rule.Groups().Any(g => g.All(Matches));
}
