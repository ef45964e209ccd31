using System.Globalization;
using System.Runtime.CompilerServices;
using Alrorex.GameData;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

/// <summary>One canavar, one definition id. Never a Turkish-name collapse: the grid and the world both
/// speak monster definitions, and visible situations name an id.</summary>
public sealed record MonsterSearchRow(
    uint Id,
    string Name,
    string Code,
    byte Level,
    byte Rarity,
    bool Quest,
    int SameNameCount,
    string SameNameIds,
    int NearbyCount,
    double? NearestDistance,
    string Listed)
{
    /// <summary>The kind a rule should read out, for a human deciding what to forbid.</summary>
    public string KindText => Quest ? "görev" : MonsterSearchLogic.RarityText(Rarity);
    /// <summary>"2 kimlik" when the Turkish name is shared — stated, never guessed.</summary>
    public string SameNameText => SameNameCount > 1 ? $"{SameNameCount} kimlik" : "—";
    /// <summary>"3 · 14 birim" — what the current world shows nearby, with the nearest distance.</summary>
    public string NearbyText => NearbyCount > 0
        ? NearestDistance is { } d ? $"{NearbyCount} · {d:0} birim" : NearbyCount.ToString(CultureInfo.InvariantCulture)
        : "—";
    /// <summary>The preference already on this id, for when the operator is revisiting old rules.</summary>
    public string ListedText => Listed.Length > 0 ? Listed : "—";
    /// <summary>
    /// The same-name and quest lines are added only when they apply, so the tooltip for an ordinary
    /// monster stays one line.
    /// </summary>
    public string Tip => $"{Name} · kimlik {Id} · {Code} · Lv{Level} · {KindText}" +
        (SameNameCount > 1 ? $"\nAynı adı taşıyan {SameNameCount} kimlik: {SameNameIds}. Kural yalnız seçilen kimliğe uygulanır." : string.Empty) +
        (Quest ? "\nGörev canavarı (tür 1/2/1/4): 'Görev canavarlarına saldır' kapalıyken hedef seçilmez." : string.Empty);
}

/// <summary>
/// Searching and nearby-context logic for the visible monster window. Kept out of the window
/// code-behind so every rule is testable without WPF.
/// </summary>
public static class MonsterSearchLogic
{
    /// <summary>Results are ranked, not filtered to nothing: a broad query shows the best 300.</summary>
    public const int MaxResults = 300;

    /// <summary>Below this the query is too broad to be useful and would rank most of the table.</summary>
    public const int MinQueryLength = 2;

    /// <summary>
    /// Rarity label as the server data defines it: 0 general, 1 champion, 3/8 unique, 4 giant, 5 titan,
    /// 6 elite, 7 strong elite, 16+ party variants. Unknown values are named, never guessed.
    /// </summary>
    public static string RarityText(byte rarity) => rarity switch
    {
        0 => "genel",
        1 => "şampiyon",
        3 or 8 => "unique",
        4 => "dev",
        5 => "titan",
        6 => "elit",
        7 => "güçlü elit",
        16 => "parti genel",
        17 => "parti şampiyon",
        19 or 24 => "parti unique",
        20 => "parti dev",
        21 => "parti titan",
        22 => "parti elit",
        _ => $"nadirlik {rarity}"
    };

    // The reference data is immutable for the whole session: building the monster-name grouping once
    // per table, instead of once per grid refresh, keeps the panel responsive.
    private static readonly ConditionalWeakTable<RefData, Dictionary<string, List<RefChar>>> NameIndex = new();

    /// <summary>
    /// Id-ordered monsters per exact Turkish name, built once per reference table.
    /// </summary>
    public static IReadOnlyDictionary<string, List<RefChar>> SameName(RefData refs) =>
        NameIndex.GetValue(refs, static r => r.Chars.Values
            .Where(static c => c.IsMonster)
            .GroupBy(static c => c.Name, StringComparer.Ordinal)
            .ToDictionary(static g => g.Key, static g => g.OrderBy(static c => c.Id).ToList(), StringComparer.Ordinal));

    /// <summary>Case-insensitive containment, by Invariant then Current culture — a Turkish "i" may not
    /// fold across cultures (CurrentCultureIgnoreCase may use dotted-İ linguistic rules).</summary>
    private static bool Contains(string source, string part) =>
        source.Contains(part, StringComparison.InvariantCultureIgnoreCase) ||
        source.Contains(part, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>
    /// Monster ids the live world shows right now, with the count and the nearest distance. Empty
    /// without a world.
    /// </summary>
    public static Dictionary<uint, (int Count, double? Distance)> Nearby(WorldSnapshot? world)
    {
        var result = new Dictionary<uint, (int Count, double? Distance)>();
        IReadOnlyList<EntityView>? entities = world?.Entities;
        if (entities is null) return result;
        // Entities being non-null implies the world is non-null, so the null-forgiving operator is
        // sound here.
        CharacterView? me = world!.Character;
        foreach (EntityView entity in entities)
        {
            // Kind is compared by the enum member's name. Dead monsters are neither counted nor
            // used for distance.
            if (entity.Kind != nameof(EntityKind.Monster) || entity.Dead) continue;
            // Without a character the distance is null, but the monster is still counted. For
            // example, dx 3 and dy 4 give 5.
            double? d = me is null ? null : Math.Sqrt((double)(((entity.X - me.X) * (entity.X - me.X)) + ((entity.Y - me.Y) * (entity.Y - me.Y))));
            (int cnt, double? best) = result.GetValueOrDefault(entity.RefId);
            // Merges each sighting into the id's entry, which starts as (0, null). A missing best
            // takes the new distance, a missing new distance keeps the best, and otherwise the
            // smaller wins. Sightings at 14 and 9 give (2, 9).
            result[entity.RefId] = (cnt + 1, best is null ? d : d is null ? best : Math.Min(best.Value, d.Value));
        }
        return result;
    }

    private static string Listed(IReadOnlyList<MonsterPreferenceRule> rules, uint id)
    {
        // Only id-keyed monster rules apply. If several match, the first one in rule order is
        // shown.
        MonsterPreferenceRule? rule = rules.FirstOrDefault(r => r.Kind == MonsterRuleKind.Monster && r.MonsterId == id);
        return rule is null ? string.Empty : MonsterPreferenceText.Label(rule.Preference);
    }

    private static MonsterSearchRow Row(RefData refs, RefChar c, IReadOnlyDictionary<uint, (int Count, double? Distance)> nearby,
        IReadOnlyList<MonsterPreferenceRule> rules)
    {
        // Falls back to the monster alone when its name has no group, so SameNameCount is never
        // below 1.
        List<RefChar> same = SameName(refs).GetValueOrDefault(c.Name) ?? [c];
        string sameIds = string.Join(", ", same.Select(static s => $"{s.Id} ({(MonsterPreferenceSettings.IsQuestMonster(s.T4, s.Code) ? "görev" : RarityText(s.Rarity))} Lv{s.Level})"));
        (int seen, double? far) = nearby.GetValueOrDefault(c.Id);
        return new MonsterSearchRow(c.Id, c.Name, c.Code, c.Level, c.Rarity,
            MonsterPreferenceSettings.IsQuestMonster(c.T4, c.Code), same.Count, sameIds, seen, far, Listed(rules, c.Id));
    }

    /// <summary>
    /// Search visible monsters by Turkish name (substring), Code (substring) or Id (exact number for a
    /// numeric query). Ranking: id match, then exact name match, then name, then level, then id
    /// ascending — a deterministic order so two identical views agree.
    /// </summary>
    public static (List<MonsterSearchRow> Rows, string StatusText) Search(RefData? refs, string query, WorldSnapshot? world,
        IReadOnlyList<MonsterPreferenceRule> rules)
    {
        // Without reference data there are no names or ids to search, so the search returns an
        // empty list with an explanation.
        if (refs is null) return ([], "Media.pk2 referans verisi yüklenmedi: canavar adları ve kimlikleri yok.");
        string q = (query ?? string.Empty).Trim();
        // NumberStyles.None rejects signs, spaces and separators, so "-5" or "1 2" are searched as
        // text. A single digit such as "7" still counts as a valid id query even though it is
        // shorter than MinQueryLength.
        bool isId = uint.TryParse(q, NumberStyles.None, CultureInfo.InvariantCulture, out uint id);
        if (!isId && q.Length < MinQueryLength)
            return ([], $"En az {MinQueryLength} harf ya da bir canavar kimliği yazın.");
        Dictionary<uint, (int Count, double? Distance)> nearby = Nearby(world);
        // A numeric query of two or more characters also matches names and codes by substring. For
        // example, "12" finds id 12 and also every code containing "12", with the id match ranked
        // first.
        List<RefChar> hits = refs.Chars.Values
            .Where(c => c.IsMonster && ((isId && c.Id == id) ||
                (q.Length >= MinQueryLength && (Contains(c.Name, q) || c.Code.Contains(q, StringComparison.OrdinalIgnoreCase)))))
            .OrderBy(c => isId && c.Id == id ? 0 : 1)
            .ThenBy(c => string.Equals(c.Name, q, StringComparison.InvariantCultureIgnoreCase) ? 0 : 1)
            .ThenBy(c => c.Name, StringComparer.CurrentCulture)
            .ThenBy(c => c.Level)
            .ThenBy(c => c.Id)
            .Take(MaxResults + 1)
            .ToList();
        // Rows are built only for the shown results, so the per-row same-name and rule lookups
        // stay bounded by MaxResults.
        List<MonsterSearchRow> rows = hits.Take(MaxResults).Select(c => Row(refs, c, nearby, rules)).ToList();
        // Counts the shown rows whose name also belongs to another id, so the status line can
        // point the user to the same-name column.
        int sameNameRows = rows.Count(static r => r.SameNameCount > 1);
        string text = rows.Count == 0
            ? $"'{q}' için canavar bulunamadı."
            : $"{rows.Count} canavar{(hits.Count > MaxResults ? $" (ilk {MaxResults})" : string.Empty)}" +
              (sameNameRows > 0 ? $"; {sameNameRows} satırın adı başka kimlikte de var (Aynı ad sütunu)" : string.Empty) + ".";
        return (rows, text);
    }

    /// <summary>
    /// Monsters the world currently shows around the character, from the world's entity list;
    /// distance is computed from the character position reported in the same snapshot.
    /// </summary>
    public static List<MonsterSearchRow> Region(RefData? refs, WorldSnapshot world, IReadOnlyList<MonsterPreferenceRule> rules)
    {
        Dictionary<uint, (int Count, double? Distance)> nearby = Nearby(world);
        var rows = new List<MonsterSearchRow>(nearby.Count);
        foreach ((uint refId, (int count, double? distance)) in nearby)
        {
            // Ids missing from the reference data still get a row built from the live entity. That
            // row has rarity 0, is not a quest monster, and has a same-name count of 1.
            if (refs?.Char(refId) is { } c) rows.Add(Row(refs, c, nearby, rules));
            else
            {
                // No reference entry: the row is honest about what it saw and names the id instead of
                // inventing a name.
                EntityView? sample = world.Entities.FirstOrDefault(e => e.RefId == refId && e.Kind == nameof(EntityKind.Monster));
                if (sample is not null) rows.Add(new MonsterSearchRow(refId, sample.Name, sample.Code, sample.Level ?? 0, 0, false,
                    1, refId.ToString(CultureInfo.InvariantCulture), count, distance, Listed(rules, refId)));
            }
        }
        // Rows without a distance, which happens when there is no character position, sort last.
        // Id breaks ties so the order is stable between refreshes.
        return rows.OrderBy(r => r.NearestDistance ?? double.MaxValue).ThenBy(r => r.Id).ToList();
    }

    /// <summary>
    /// One-line "you are here → these monsters are here" context for the operator, phrased with the
    /// actual numbers. Honest when there is no character position.
    /// </summary>
    public static string RegionText(WorldSnapshot? world, IReadOnlyList<MonsterSearchRow> regionRows)
    {
        CharacterView? me = world?.Character;
        // Without a character there is no position to describe, even if entities are present.
        if (me is null) return "Canlı karakter verisi yok: bölgede görülen canavarlar bilinmiyor.";
        // The total counts individual monsters, while regionRows.Count counts distinct ids.
        int total = regionRows.Sum(static r => r.NearbyCount);
        string name = me.RegionName.Length > 0 ? $"{me.RegionName} (bölge {me.Region})" : $"bölge {me.Region}";
        return total == 0
            ? $"Bulunduğunuz yer: {name} · şu an görülen canavar yok (sunucu varlıkları kısa bir yarıçapta gönderir)."
            : $"Bulunduğunuz yer: {name} · şu an görülen {total} canavar, {regionRows.Count} tür (canlı görüntü; sunucunun gönderdiği yarıçap).";
    }
}
