namespace Alrorex.GameData;

/// <summary>
/// A character's race, level, stats, masteries and learned skill levels
/// per refine group, as mapped onto the catalog.
/// </summary>
public sealed record SkillCharacterState(
    SkillRace Race,
    byte Level,
    uint SkillPoints,
    ushort Str, ushort Int,
    bool StatsKnown,
    IReadOnlyDictionary<uint, byte> Masteries,       // master id → taught byte
    IReadOnlyDictionary<int, byte> LearnedByGroup)   // group id → highest learned level
{
    /// <summary>
    /// Summed as int so byte values don't wrap. Two masteries at 200 give 400.
    /// </summary>
    public int MasteryTotal => Masteries.Values.Sum(v => (int)v);

    /// <summary>Highest learned level per refine group from wire-learned
    /// skill ids.</summary>
    public static IReadOnlyDictionary<int, byte> GroupLevels(
        IEnumerable<uint> learnedSkillIds, RefData refs)
    {
        var map = new Dictionary<int, byte>();
        foreach (var id in learnedSkillIds)
        {
            var rec = refs.Skill(id);
            if (rec is null || rec.GroupId <= 0) continue;
            // Keeps the highest level per group, so duplicate or lower ids don't lower it. Unknown
            // ids and groupless records are skipped.
            if (!map.TryGetValue(rec.GroupId, out var cur) || rec.Level > cur)
                map[rec.GroupId] = rec.Level;
        }
        return map;
    }

    /// <summary>
    /// Race is Unknown and stats are zero with StatsKnown false. A repeated master id keeps its
    /// first taught value.
    /// </summary>
    public static SkillCharacterState ForMastery(
        byte level, uint skillPoints,
        IEnumerable<(uint Master, byte Taught)> masteries) =>
        new(SkillRace.Unknown, level, skillPoints, 0, 0, false,
            masteries.GroupBy(m => m.Master).ToDictionary(g => g.Key, g => g.First().Taught),
            new Dictionary<int, byte>());

    /// <summary>
    /// Country decides first. The model code prefix is checked case-sensitively, and only when
    /// country is null or not 0 or 1.
    /// </summary>
    public static SkillRace RaceOf(byte? country, string? modelCode) =>
        country switch
        {
            0 => SkillRace.Chinese,
            1 => SkillRace.European,
            _ when modelCode?.StartsWith("CHAR_CH_", StringComparison.Ordinal) == true =>
                SkillRace.Chinese,
            _ when modelCode?.StartsWith("CHAR_EU_", StringComparison.Ordinal) == true =>
                SkillRace.European,
            _ => SkillRace.Unknown,
        };
}
