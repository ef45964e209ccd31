namespace Alrorex.GameData;

/// <summary>First-level skill mastery (gate skill group 995).</summary>
public sealed class MasteryEntry
{
    public required uint Id { get; init; }
    public required string Name { get; init; }
    public required string TabName { get; init; }
    public required string Icon { get; init; }
    public required string Description { get; init; }
    public required SkillRace Race { get; init; }

    /// <summary>The skill's own sub-tree defines the branch's grid coordinates
    /// (separable_SkillTree replaces SkillTree when its sub index is non-zero) — verified at a
    /// collision (729600: SkillTree (1,1) but this sub at (1,4) alone).</summary>
    public required IReadOnlyList<MasteryBranch> Branches { get; init; }
    public required string Source { get; init; }

    /// <summary>True when skills live in separated sub trees (sub ≥ 0): the catalog offers the
    /// branch picker. false = one fixed tree (sub -1).</summary>
    public bool HasSubBranches => Branches.Count > 1 || (Branches.Count == 1 && Branches[0].Sub >= 0);

    /// <summary>
    /// Flattens the chains in branch order, then in each branch's own chain order.
    /// </summary>
    public IEnumerable<SkillChain> Chains => Branches.SelectMany(b => b.Chains);
}

/// <summary>One selectable tree: a tier's base (separable) or base + sub index (separable_Sub)
/// sub-tree, in game order.</summary>
public sealed class MasteryBranch
{
    public required int Sub { get; init; } // -1 = base tree
    public required string Name { get; init; }
    public required string Icon { get; init; }
    public required string Description { get; init; }
    public required IReadOnlyList<SkillChain> Chains { get; init; }

    /// <summary>
    /// Series is built on first read and reused. Chains can only be set at initialisation, so the
    /// cached grouping matches it.
    /// </summary>
    IReadOnlyList<SkillSeries>? _series;

    /// <summary>Chains stacked by grid column — the game's UI arrangement (the column IS the
    /// branch, the rows its nodes).</summary>
    public IReadOnlyList<SkillSeries> Series => _series ??= Chains
            .GroupBy(c => c.Column)
            .OrderBy(g => g.Key)
            .Select(g => new SkillSeries
            {
                MasteryId = g.First().MasteryId,
                Page = g.First().Page,
                Column = g.Key,
                Chains = g.OrderBy(c => c.Row).ThenBy(c => c.GroupId).ToList(),
            })
            .ToList();
}

/// <summary>A grid column: skills stacked by grid Y, player edits within (level increments and
/// the column's skill switch) but never moves it.</summary>
public sealed class SkillSeries
{
    public required uint MasteryId { get; init; }
    public required byte Page { get; init; }
    public required byte Column { get; init; }
    public required IReadOnlyList<SkillChain> Chains { get; init; }
    /// <summary>
    /// Chains[0] is the lowest row (ties broken by GroupId) in Series' ordering. Series never
    /// creates an empty column, so the index exists.
    /// </summary>
    public string Name => Chains[0].Name;
    public string Icon => Chains[0].Icon;
}

/// <summary>
/// One team's skill-grid node as the game arranges it: the same skill at levels 1..MaxLevel
/// (increments), rendered bottom-to-top at its fixed grid cell, organised by mastery. Every
/// edge is synthesized from the SkillAbility ActionData chain — there are no explicit
/// "previous/next" link tables in this client; direction (verified empirically) is
/// higher-level IncreaseActionList → lower-level DecreaseActionList.
/// </summary>
public sealed class SkillChain
{
    public required int GroupId { get; init; }
    public required uint MasteryId { get; init; }
    public required byte Page { get; init; }
    public required byte Column { get; init; }
    public required byte Row { get; init; }
    public required SkillRace Race { get; init; }
    public required IReadOnlyList<RefSkill> Levels { get; init; } // ordered by Level ascending, never empty

    /// <summary>
    /// Name, Code and Icon come from the lowest level, which is the first entry because Levels is
    /// sorted ascending.
    /// </summary>
    public string Name => Levels[0].Name;
    public string Code => Levels[0].Group;
    public string Icon => Levels[0].Icon;
    /// <summary>
    /// This is the last level number, not the count. For levels 1, 2, 4, MaxLevel is 4 and Count is
    /// 3.
    /// </summary>
    public byte MaxLevel => Levels[^1].Level;
    /// <summary>
    /// Levels 1,2,3 are contiguous. Levels 1,2,4 fail at index 2, which expects 3, and levels 2,3
    /// fail on the first check.
    /// </summary>
    public bool Contiguous => Levels[0].Level == 1 && Levels.Select((s, i) => s.Level == i + 1).All(x => x);
    /// <summary>
    /// Returns null when that level is missing, so a gap in Levels gives null rather than the
    /// nearest level.
    /// </summary>
    public RefSkill? Level(int level) => Levels.FirstOrDefault(l => l.Level == level);
}
