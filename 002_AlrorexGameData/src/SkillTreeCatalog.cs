using Alrorex.GameData;

namespace Alrorex.GameData;

/// <summary>The whole skill tree: race-split mastery trees, each<c>
/// mastery</c>→ refine ladders → single skills. The hierarchy and icons
/// resolve from the reference records (<c>skillmasterydata</c>, the
/// per-level <c>skill</c> table's UI page/column/row).</summary>
public sealed class SkillTreeCatalog
{
    /// <summary>
    /// Keyed by refine group; the constructor throws if two chains share a group id.
    /// </summary>
    private readonly Dictionary<int, SkillChain> _byGroup;

    /// <summary>
    /// Every refine level's skill id maps back to the chain that holds it.
    /// </summary>
    private readonly Dictionary<uint, SkillChain> _bySkill = [];
    /// <summary>
    /// Built on the first Dependents call and reused afterwards.
    /// </summary>
    private Dictionary<int, List<SkillChain>>? _dependents;

    private SkillTreeCatalog(IReadOnlyList<MasteryEntry> masteries)
    {
        Masteries = masteries;
        _byGroup = masteries.SelectMany(m => m.Chains).ToDictionary(c => c.GroupId);
        foreach (var chain in _byGroup.Values)
            foreach (var skill in chain.Levels)
                _bySkill[skill.Id] = chain;
    }

    public IReadOnlyList<MasteryEntry> Masteries { get; }

    /// <summary>
    /// Unknown matches nothing, even masteries whose own race came out Unknown.
    /// </summary>
    public IReadOnlyList<MasteryEntry> For(SkillRace race) =>
        race == SkillRace.Unknown ? [] : [.. Masteries.Where(m => m.Race == race)];

    public SkillChain? ChainOfGroup(int groupId) =>
        _byGroup.GetValueOrDefault(groupId);

    public SkillChain? ChainOfSkill(uint skillId) =>
        _bySkill.GetValueOrDefault(skillId);

    public MasteryEntry? Mastery(uint id) =>
        Masteries.FirstOrDefault(m => m.Id == id);

    /// <summary>Every skill group whose <c>RefSkill.LearnPrerequisites</c>
    /// points at <paramref name="chain"/> — directly, or transitively
    /// through another group already in the result. Reference-only — no
    /// level or point counts are mixed in; the caller decides what to do
    /// with the answer.</summary>
    public IReadOnlyList<SkillChain> Dependents(SkillChain chain)
    {
        var map = _dependents ??= BuildDependents();
        // Seeding with the start group keeps a prerequisite cycle from listing the chain as its
        // own dependent and ends the walk.
        var seen = new HashSet<int> { chain.GroupId };
        var result = new List<SkillChain>();
        var queue = new Queue<int>([chain.GroupId]);
        while (queue.Count > 0)
        {
            foreach (var d in map.GetValueOrDefault(queue.Dequeue()) ?? [])
                if (seen.Add(d.GroupId)) { result.Add(d); queue.Enqueue(d.GroupId); }
        }
        // Sorted by tree position so the answer does not depend on the order of the breadth-first
        // walk.
        return
        [
            .. result.OrderBy(c => c.MasteryId)
                     .ThenBy(c => c.Page).ThenBy(c => c.Column).ThenBy(c => c.Row)
                     .ThenBy(c => c.GroupId),
        ];
    }

    private Dictionary<int, List<SkillChain>> BuildDependents()
    {
        var map = new Dictionary<int, List<SkillChain>>();
        // Distinct lists a chain once per prerequisite group even when several levels name it.
        // Self-references are skipped.
        foreach (var c in _byGroup.Values)
            foreach (var g in c.Levels.SelectMany(l => l.LearnPrerequisites)
                                      .Select(p => p.Skill).Distinct())
                if (g != c.GroupId)
                {
                    if (!map.TryGetValue(g, out var list)) map[g] = list = [];
                    list.Add(c);
                }
        return map;
    }

    /// <summary>A<c>
    /// skill</c> row that presents itself in the UI: mastery-bound,
    /// shown in the skill window, with an identified group, and not a
    /// refine-chain target (those fold into their base's ladder).</summary>
    public static bool IsLearnableRow(RefSkill s, IReadOnlySet<uint> chainTargets) =>
        s.Mastery1 > 0 && s.InSkillWindow && s.GroupId > 0
            && !chainTargets.Contains(s.Id);

    /// <summary>
    /// One catalog per RefData instance, released with it. Calling Build directly bypasses this
    /// cache.
    /// </summary>
    public static SkillTreeCatalog Of(RefData refs) =>
        Cache.GetValue(refs, Build);
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
        RefData, SkillTreeCatalog> Cache = new();

    /// <summary>The tree, from the reference records: learnable rows
    /// grouped into chains, chains into masteries, masteries split into
    /// branches by page and ordered as in the mastery table.</summary>
    public static SkillTreeCatalog Build(RefData refs)
    {
        // Any skill named by another's ChainCode is a refine target and is kept out of the
        // learnable rows.
        var chainTargets = new HashSet<uint>();
        foreach (var s in refs.Skills.Values)
            if (s.ChainCode > 0) chainTargets.Add((uint)s.ChainCode);

        var groups = refs.Skills.Values.Where(s => IsLearnableRow(s, chainTargets))
            .GroupBy(s => s.GroupId)
            .Select(g =>
            {
                // One learnable row per refine level, first (lowest) id each.
                var ordered = g.GroupBy(s => s.Level).Select(
                        x => x.OrderBy(s => s.Id).First()).OrderBy(s => s.Level)
                    .ToList();
                // Never empty, since every group holds a row. The lowest level supplies the
                // chain's mastery and UI position.
                var first = ordered[0];
                return new SkillChain
                {
                    GroupId = g.Key,
                    MasteryId = (uint)first.Mastery1,
                    Page = first.UiPage, Column = first.UiColumn,
                    Row = first.UiRow,
                    Race = RaceOf(ordered.Select(s => s.Race)),
                    Levels = ordered,
                };
            })
            .GroupBy(c => c.MasteryId)
            .ToDictionary(g => g.Key, g => g.ToList());

        var built = new List<MasteryEntry>();
        // Sorted by Sub, so subs[0] is the lowest sub row and supplies the mastery's own name and
        // icon.
        var byId = refs.MasteryTable.GroupBy(m => m.Id)
            .ToDictionary(g => g.Key, g => g.OrderBy(m => m.Sub).ToList());
        foreach (var (id, chains) in groups.OrderBy(k => k.Key))
        {
            // Majority vote over the chains' races; see RaceOf.
            var race = RaceOf(chains.Select(c => c.Race));
            if (byId.TryGetValue(id, out var subs) && subs.Count > 0)
            {
                var data = subs[0];
                // Rows with a negative Sub are not branches. If every row is negative, the mastery
                // is shown as a single page.
                var branches = subs.Where(r => r.Sub >= 0).ToList();
                var tree = new List<MasteryBranch>();
                if (branches.Count == 0)
                    // Single-page mastery: its own page is the branch.
                    tree.Add(Branch(-1, data.Name, data.Icon,
                        data.Description, chains));
                else
                {
                    // A chain appears under every branch whose Sub equals its page.
                    foreach (var sub in branches)
                        tree.Add(Branch(sub.Sub,
                            sub.SubName.Length > 0 ? sub.SubName : $"sayfa {sub.Sub}",
                            sub.Icon, sub.Description,
                            chains.Where(c => c.Page == sub.Sub)));
                    // Skills on pages the tree rows don't name stay
                    // visible under a branch of their own.
                    var spill = chains.Where(c =>
                        branches.All(s => s.Sub != c.Page)).ToList();
                    if (spill.Count > 0)
                        tree.Add(Branch(-1, "Diğer", data.Icon, "", spill));
                }
                built.Add(new MasteryEntry
                {
                    Id = id, Name = data.Name.Length > 0 ? data.Name : refs.MasteryName(id),
                    TabName = data.TabName, Icon = data.Icon,
                    Description = branches.Count == 0 ? data.Description
                        : string.Join(" ", branches.Select(s => s.Description).Where(d => d.Length > 0)),
                    Race = race,
                    Branches = tree,
                    Source = "skillmasterydata",
                });
            }
            else
                built.Add(new MasteryEntry            // beyond the tree rows
                {
                    Id = id, Name = refs.MasteryName(id),
                    TabName = "", Icon = "", Description = "",
                    Race = race,
                    Branches = [Branch(-1, refs.MasteryName(id), "", "", chains)],
                    Source = "beceri kod ailesi",
                });
        }
        // First index of each id in the mastery table. For ids [5, 3, 5], 5 sorts at 0 and 3 at 1.
        // Masteries missing from the table go last, by id.
        var order = refs.MasteryTable.Select((m, i) => (m.Id, i))
            .GroupBy(x => x.Id)
            .ToDictionary(g => g.Key, g => g.Min(x => x.i));
        return new SkillTreeCatalog([
            .. built.OrderBy(m => order.GetValueOrDefault(m.Id, int.MaxValue))
                    .ThenBy(m => m.Id),
        ]);

        // Sub -1 marks a branch not tied to a named page.
        MasteryBranch Branch(int by, string name, string icon,
            string description, IEnumerable<SkillChain> chains) =>
            new()
            {
                Sub = by, Name = name, Icon = icon,
                Description = description,
                Chains = chains.OrderBy(c => c.Column).ThenBy(c => c.Row)
                    .ThenBy(c => c.GroupId).ToList(),
            };
    }

    /// <summary>
    /// Only 0 (Chinese) and 1 (European) are counted. A tie goes to Chinese, and no counted race
    /// gives Unknown. For example, 2 and 2 gives Chinese.
    /// </summary>
    private static SkillRace RaceOf(IEnumerable<byte> races)
    {
        int asia = 0, euro = 0;
        foreach (var r in races) if (r == 0) asia++; else if (r == 1) euro++;
        return asia == 0 && euro == 0
            ? SkillRace.Unknown
            : euro > asia ? SkillRace.European : SkillRace.Chinese;
    }

    /// <summary>
    /// Unknown becomes 3 so it is not counted. Other races pass as their enum value.
    /// </summary>
    private static SkillRace RaceOf(IEnumerable<SkillRace> races) =>
        RaceOf(races.Select(r => (byte)(r == SkillRace.Unknown ? 3 : (int)r)));
}
