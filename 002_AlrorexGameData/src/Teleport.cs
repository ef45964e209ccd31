/*
 * Builds a lookup from game object ids to teleporter records out of reference rows. The
 * constructor indexes point rows by id and groups link rows by owner. For each object that exactly
 * one point row refers to, it turns that point's links into destinations through Evaluate.
 * Evaluate reads level bounds and records every other nonzero or unrecognised field as text
 * instead of dropping it. Ambiguous owners, links to absent points and conflicting duplicate links
 * become problem or condition strings. For caches one catalog per RefData instance.
 */
using System.Runtime.CompilerServices;

namespace Alrorex.GameData;

/// <summary>Цель телепорта с условиями, прочитанными из строки связи.</summary>
public sealed record TeleportDestination(TeleportDataRow Point, TeleportLinkRow Link,
    int? MinLevel, int? MaxLevel, IReadOnlyList<string> UnknownConditions)
{
    /// <summary>Стоимость. 0 — бесплатно.</summary>
    public long Fee => Link.Fee;

    /// <summary>Условия известны целиком: бот может и проверить, и назвать плату.</summary>
    public bool ConditionsKnown => UnknownConditions.Count == 0;

    /// <summary>
    /// A zero fee shows the free wording; any other fee is grouped with the TeleportRules.Tr
    /// culture under "N0", so it has no decimals.
    /// </summary>
    public string FeeText => Fee == 0 ? "ücretsiz" : Fee.ToString("N0", TeleportRules.Tr) + " altın";

    /// <summary>
    /// A missing bound still prints: no MinLevel shows 0 through GetValueOrDefault, and no MaxLevel
    /// shows ∞. For example, MinLevel 20 with no MaxLevel gives "seviye 20–∞".
    /// </summary>
    public string LevelText => MinLevel != null || MaxLevel != null
        ? $"seviye {MinLevel.GetValueOrDefault()}–{(MaxLevel is { } m ? m.ToString(System.Globalization.CultureInfo.InvariantCulture) : "∞")}"
        : "seviye koşulu yok";
}

/// <summary>Телепортёр: NPC и все цели, куда он переносит.</summary>
public sealed record Teleporter(
    uint RefId,
    TeleportDataRow Point,
    IReadOnlyList<TeleportDestination> Destinations,
    IReadOnlyList<string> Problems)
{
    /// <summary>Место можно назначить точкой воскрешения.</summary>
    public bool CanDesignateRecall => Point.CanBeResurrectPos;

    /// <summary>Все пути разобраны без вопросов — ни битых, ни неописанных.</summary>
    public bool DestinationsKnown => Problems.Count == 0 && Destinations.Count > 0;

    /// <summary>
    /// Returns null when no destination targets that point. Destinations built by the constructor
    /// are grouped by Target, so at most one matches.
    /// </summary>
    public TeleportDestination? Destination(uint id) =>
        Destinations.FirstOrDefault(d => d.Point.Id == id);
}

/// <summary>Каталог телепортёров и их целей.
///
/// Source: Media.pk2 teleportdata.txt + teleportlink.txt (sütunlar OasisBot
/// RefTeleport.cs / RefTeleportLink.cs)
/// </summary>
public sealed class TeleportCatalog
{
    public const string SourceText = "Media.pk2 teleportdata.txt + teleportlink.txt "
        + "(sütunlar OasisBot RefTeleport.cs / RefTeleportLink.cs)";

    /// <summary>
    /// The table keys on the RefData reference, not its contents, and holds the catalog only while
    /// that instance stays reachable.
    /// </summary>
    public static TeleportCatalog For(RefData refs) =>
        Cache.GetValue(refs, static r => new TeleportCatalog(r));

    public TeleportCatalog(RefData refs)
    {
        // If two rows share an id, TryAdd keeps the first one and silently ignores the later rows.
        foreach (TeleportDataRow row in refs.TeleportRows)
            _points.TryAdd(row.Id, row);
        LinkCount = refs.TeleportLinks.Count;
        // Links are grouped by Owner and later looked up by point.Id, so Owner is matched against
        // point row ids, not object ids.
        var linksByOwner = refs.TeleportLinks.GroupBy(l => l.Owner)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Владелец — ровно одна строка: если на один объект указывают несколько строк
        // teleportdata, цели неоднозначны и не разбираются.
        foreach (IGrouping<uint, TeleportDataRow> rowsForObject in refs.TeleportRows
                     .Where(r => r.AssocRefObjId != 0)
                     .GroupBy(r => r.AssocRefObjId))
        {
            var owners = rowsForObject.ToList();
            var problems = new List<string>();
            // Rows with AssocRefObjId 0 are filtered out before grouping. An ambiguous object
            // still gets a Teleporter, built from its first row with no destinations, so
            // DestinationsKnown reports false.
            if (owners.Count > 1)
            {
                problems.Add($"{owners.Count} teleportdata satırı aynı nesneyi gösteriyor " +
                             $"({string.Join(", ", owners.Select(r => $"{r.Id} {r.Code}"))}); hedefler belirsiz");
                _byObject[rowsForObject.Key] = new Teleporter(rowsForObject.Key, owners[0],
                    Array.Empty<TeleportDestination>(), problems);
                continue;
            }

            TeleportDataRow point = owners[0];
            var destinations = new List<TeleportDestination>();
            // A point with no links gets an empty list, which also makes DestinationsKnown false.
            foreach (IGrouping<uint, TeleportLinkRow> toTarget in linksByOwner.GetValueOrDefault(point.Id, [])
                         .GroupBy(l => l.Target))
            {
                // A link to an id absent from teleportdata adds a problem and is skipped, so that
                // destination is missing from the list.
                if (!_points.TryGetValue(toTarget.Key, out TeleportDataRow? target))
                {
                    problems.Add($"bağın hedefi {toTarget.Key} teleportdata'da yok");
                    continue;
                }

                // Exact duplicates collapse here. Only the first distinct row is evaluated; the
                // other rows survive only as the count in an extra condition, for example 2 when
                // three rows hold two identical ones.
                var links = toTarget.Distinct(LinkComparer.Instance).ToList();
                TeleportDestination d = Evaluate(target, links[0]);
                if (links.Count > 1)
                    d = d with
                    {
                        UnknownConditions = d.UnknownConditions
                            .Append($"aynı hedefe {links.Count} farklı bağ satırı (çelişkili veri)")
                            .ToArray()
                    };
                destinations.Add(d);
            }

            _byObject[rowsForObject.Key] = new Teleporter(rowsForObject.Key, point, destinations, problems);
        }
    }

    /// <summary>
    /// Counts every raw link row, including duplicates and links whose target is missing.
    /// </summary>
    public int LinkCount { get; }

    public IReadOnlyCollection<Teleporter> Teleporters => _byObject.Values;

    public Teleporter? ForObject(uint refId) => _byObject.GetValueOrDefault(refId);

    public TeleportDataRow? Point(uint id) => _points.GetValueOrDefault(id);

    private readonly Dictionary<uint, Teleporter> _byObject = new();
    private readonly Dictionary<uint, TeleportDataRow> _points = new();

    /// <summary>Ограничение типа 1 — min и max уровня. Неизвестное
    /// НЕ игнорируется — попадает в UnknownConditions.</summary>
    internal static TeleportDestination Evaluate(TeleportDataRow target, TeleportLinkRow link)
    {
        int? min = null, max = null;
        var unknown = new List<string>();
        // Any nonzero value here is kept as an unknown condition, so ConditionsKnown turns false.
        if (link.RestrictBindMethod != 0)
            unknown.Add($"RestrictBindMethod {link.RestrictBindMethod} (anlamı kaynakta yok)");
        if (link.CheckResult != 0)
            unknown.Add($"[5] CheckResult {link.CheckResult} (anlamı kaynakta yok)");
        foreach (TeleportRestriction r in link.Restrictions)
        {
            switch (r.Type)
            {
                case 0:
                    break;
                case 1: // уровень
                    // Several level restrictions intersect: ranges [10,50] and [20,60] give min
                    // 20, max 50. Nothing checks that min stays at or below max.
                    min = Math.Max(min ?? int.MinValue, r.Data1);
                    max = Math.Min(max ?? int.MaxValue, r.Data2);
                    break;
                default:
                    unknown.Add($"kısıt türü {r.Type} (veri {r.Data1}/{r.Data2}; anlamı kaynakta yok)");
                    break;
            }
        }
        // A null Extra21, or the value 1, adds nothing.
        if (link.Extra21 is { } extra && extra != 1)
            unknown.Add($"[21] = {extra} (OasisBot'ta yok; anlamı bilinmiyor)");

        return new TeleportDestination(target, link, min, max, unknown);
    }

    private static readonly ConditionalWeakTable<RefData, TeleportCatalog> Cache = new();

    /// <summary>Хеш учитывает только Owner, Target и Fee.</summary>
    private sealed class LinkComparer : IEqualityComparer<TeleportLinkRow>
    {
        public static readonly LinkComparer Instance = new();

        /// <summary>
        /// Compares every field, including restrictions in order. A null on either side makes the
        /// result false.
        /// </summary>
        public bool Equals(TeleportLinkRow? a, TeleportLinkRow? b) =>
            a is not null && b is not null
            && a.Owner == b.Owner && a.Target == b.Target && a.Fee == b.Fee
            && a.RestrictBindMethod == b.RestrictBindMethod && a.CheckResult == b.CheckResult
            && a.Extra21 == b.Extra21 && a.Extra22 == b.Extra22
            && a.Restrictions.SequenceEqual(b.Restrictions);

        /// <summary>
        /// Equal rows always share these three fields, so hashing only them is consistent with
        /// Equals.
        /// </summary>
        public int GetHashCode(TeleportLinkRow l) => HashCode.Combine(l.Owner, l.Target, l.Fee);
    }
}
