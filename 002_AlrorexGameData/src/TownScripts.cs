using System.Text.RegularExpressions;
using Alrorex.Shared.Bot;

namespace Alrorex.GameData;

/// <summary>
/// Town route scripts. The built-in set ships as embedded resources and more
/// can be loaded from a folder. The helpers here locate the player's town,
/// plan the route through its steps and map step roles to townspeople NPC
/// code suffixes: _POTION, _ACCESSORY, _ARMOR, _HORSE, _SMITH, _WAREHOUSE,
/// #GUILD or #JUPITER.
/// </summary>
public static class TownScripts
{
    /// <summary>A player within this many units of a walk point counts as inside that town.</summary>
    public const double TownRadius = 80;

    /// <summary>
    /// Walk points within this distance of the nearest one count as the same
    /// spot when picking the starting step. A loop's last walk point within
    /// this distance of its first one closes the loop.
    /// </summary>
    public const double StartTolerance = 15;

    /// <summary>Role suffixes for the two guild shops: guild warehouse (depo) and Jupiter supplies (levazım).</summary>
    public const string GuildRole = "#GUILD";

    public const string JupiterRole = "#JUPITER";

    /// <summary>
    /// Lazy with the default thread-safety mode runs LoadBuiltIn once, even if several threads ask
    /// for BuiltIn at the same time.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<TownScript>> BuiltInScripts = new(LoadBuiltIn);

    /// <summary>
    /// The shipped scripts, parsed from the <c>Town/*.txt</c> embedded resources
    /// once and cached.
    /// </summary>
    public static IReadOnlyList<TownScript> BuiltIn => BuiltInScripts.Value;

    private static IReadOnlyList<TownScript> LoadBuiltIn()
    {
        var assembly = typeof(TownScripts).Assembly;
        var scripts = new List<TownScript>();
        // Ordinal sort keeps the built-in script order the same however the resources are listed.
        foreach (var name in assembly.GetManifestResourceNames()
                     .Where(n => n.StartsWith("Town/", StringComparison.Ordinal) &&
                                 n.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                     .OrderBy(n => n, StringComparer.Ordinal))
        {
            using var stream = assembly.GetManifestResourceStream(name)!;
            using var reader = new StreamReader(stream);

            // Split on LF and drop a trailing CR so CRLF files parse too.
            var lines = reader.ReadToEnd().Split('\n').Select(l => l.TrimEnd('\r'));
            // The script name is the resource name without the "Town/" prefix and the extension.
            scripts.Add(TownScript.Parse(Path.GetFileNameWithoutExtension(name["Town/".Length..]), name, lines));
        }

        return scripts;
    }

    /// <summary>
    /// Region code of a world position: the x cell (x/192 + 135) in the low
    /// byte and the y cell (y/192 + 92) in the high byte.
    /// </summary>
    public static ushort RegionOf(float x, float y) =>
        (ushort)((Math.Clamp(92 + (int)Math.Floor(y / TrainingGeometry.RegionUnits), 0, 127) << 8) |
                 Math.Clamp(135 + (int)Math.Floor(x / TrainingGeometry.RegionUnits), 0, 255));

    /// <summary>
    /// True when two region codes are the same cell or neighbouring cells.
    /// </summary>
    public static bool RegionNear(ushort a, ushort b) =>
        Math.Abs((a & 0xFF) - (b & 0xFF)) <= 1 && Math.Abs((a >> 8) - (b >> 8)) <= 1;

    /// <summary>
    /// Picks the script whose town the player is standing in: one of its
    /// regions must be near the given region and its nearest walk point within
    /// <paramref name="maxDistance"/>. The location holds the earliest walk
    /// step near the player.
    /// </summary>
    public static TownLocation? Locate(IReadOnlyList<TownScript> scripts, float x, float y, double maxDistance = TownRadius, ushort? region = null)
    {
        // A region code with bit 15 set never locates a town.
        if (region is { } current && (current & 0x8000) != 0)
            return null;

        // A region code made by RegionOf never has bit 15 set, because the y cell is clamped to
        // 0..127. For example, position (0, 0) gives x cell 135 and y cell 92, which is code
        // 0x5C87.
        TownLocation? best = null;
        var bestDist = double.MaxValue;
        foreach (var script in scripts)
        {
            // With no region given, every script is checked by distance alone. RegionNear also
            // counts diagonal neighbour cells.
            if (region is { } cell && !script.Regions.Any(sr => RegionNear(sr, cell)))
                continue;

            // Indices are kept from the full step list, so pick.i indexes script.Steps directly.
            var walks = script.Steps.Select((step, i) => (step, i)).Where(t => t.step.Kind == TownStepKind.Walk)
                .Select(t => (t.i, Distance: Distance(t.step.X, t.step.Y, x, y))).ToList();
            if (walks.Count == 0)
                continue;

            var nearest = walks.Min(w => w.Distance);
            if (nearest > maxDistance)
                continue;

            // Walk points that tie with the nearest one: prefer the earliest step.
            var pick = walks.Where(w => w.Distance <= nearest + StartTolerance)
                .OrderBy(w => w.i).First();
            // When both scripts are low-level, or neither is, an equal distance keeps the script
            // found first.
            if (best != null)
            {
                // A script that is not low-level beats a low-level one;
                // otherwise only a strictly closer script wins.
                if (!(script.LowLevel != best.Script.LowLevel ? !script.LowLevel : nearest < bestDist))
                    continue;
            }

            // bestDist keeps the nearest distance, but the location carries the distance of the
            // earliest step picked. That can be up to StartTolerance more: with the nearest at 10,
            // the step picked can be at 25.
            best = new TownLocation(script, pick.i, pick.Distance);
            bestDist = nearest;
        }

        return best;
    }

    /// <summary>
    /// True when the last walk point comes back to the script's first one.
    /// </summary>
    public static bool IsLoop(TownScript script)
    {
        var walks = script.Steps.Where(s => s.Kind == TownStepKind.Walk).ToList();
        // Two walk points never make a loop, even when the last one is back at the first.
        return walks.Count > 2 && Distance(walks[0].X, walks[0].Y, walks[^1].X, walks[^1].Y) <= StartTolerance;
    }

    /// <summary>
    /// Indices to automate from <paramref name="startIndex"/> so that every
    /// needed npc step is reached; End steps are skipped. When all needed
    /// steps lie ahead, the route runs forward to the last of them. Otherwise
    /// it walks back through the walk steps behind and runs from the top, or,
    /// for a loop, runs on to the end and wraps round to the needed steps
    /// behind, whichever path is shorter.
    /// </summary>
    public static IReadOnlyList<int> Route(TownScript script, int startIndex, IReadOnlyCollection<int> neededNpcSteps)
    {
        var list = new List<int>();
        // With nothing needed, the route is empty and the player stays where it is.
        if (neededNpcSteps.Count == 0)
            return list;

        var last = neededNpcSteps.Max();

        // A needed step at startIndex itself counts as behind, so it takes the paths below.
        if (neededNpcSteps.Min() > startIndex)
        {
            // Every needed npc lies ahead: walk forward in plain order and
            // stop at the last one.
            for (var i = startIndex; i <= last; i++)
                AppendSkippingEnd(script, list, i);
            return list;
        }

        var behind = new List<int>();
        // This walks back over the walk steps from the start, clamped to the last step. Index 0 is
        // left out because the run from the top adds it.
        for (var i = Math.Min(startIndex, script.Steps.Count - 1); i > 0; i--)
        {
            if (script.Steps[i].Kind == TownStepKind.Walk)
                behind.Add(i);
        }

        for (var i = 0; i <= last; i++)
            AppendSkippingEnd(script, behind, i);

        // Not a loop: walk back and run from the top; a teleporting script
        // starts over from the top instead.
        if (!IsLoop(script))
        {
            // A teleporting script that is not a loop skips the walk back.
            return script.HasTeleport
                ? Enumerable.Range(0, last + 1).Where(i => script.Steps[i].Kind != TownStepKind.End).ToList()
                : behind;
        }

        // A loop can instead run on to its last walk step and wrap round to
        // the needed steps behind; that is always taken when the script
        // teleports, otherwise only when its path is shorter.
        var cap = Math.Max(script.Steps.Select((step, i) => (step, i))
            .LastOrDefault(t => t.step.Kind == TownStepKind.Walk).i, neededNpcSteps.Where(n => n >= startIndex).DefaultIfEmpty(-1).Max());
        var oscillate = new List<int>();
        for (var i = startIndex; i <= cap; i++)
            AppendSkippingEnd(script, oscillate, i);

        // Wrap round from 0 up to the highest needed step before the start. A result of -1 means
        // nothing is appended.
        for (var n = 0; n <= neededNpcSteps.Where(s => s < startIndex).DefaultIfEmpty(-1).Max(); n++)
            AppendSkippingEnd(script, oscillate, n);
        // Lengths compare only the walk-step legs of each route.
        return script.HasTeleport || PathLength(script, oscillate) < PathLength(script, behind) ? oscillate : behind;
    }

    private static void AppendSkippingEnd(TownScript script, List<int> list, int i)
    {
        if (script.Steps[i].Kind != TownStepKind.End)
            list.Add(i);
    }

    /// <summary>The two comma-separated teleport names held in a step's role.</summary>
    public static (string, string) TeleportNames(TownStep step)
    {
        // Only the first comma splits, and a missing part becomes an empty string. "A, B, C" gives
        // ("A", "B, C").
        var parts = (step.Role ?? string.Empty).Split(',', 2, StringSplitOptions.TrimEntries);
        return (parts.ElementAtOrDefault(0) ?? string.Empty, parts.ElementAtOrDefault(1) ?? string.Empty);
    }

    /// <summary>
    /// The nearest teleport point within <paramref name="within"/> units whose
    /// name or code matches <paramref name="name"/>; failing that, the nearest
    /// one whose name ends in the same parenthesised suffix.
    /// </summary>
    public static TeleportPoint? ResolveTeleport(RefData refs, string name, float x, float y, double within)
    {
        // Both the exact pass and the suffix pass only consider points within range.
        var nearby = refs.TeleportPoints
            .Select(t => (Point: t, Distance: Distance(t.X, t.Y, x, y)))
            .Where(t => t.Distance <= within)
            .ToList();

        var exact = nearby
            .Where(c => string.Equals(c.Point.Name, name, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(c.Point.Code, name, StringComparison.OrdinalIgnoreCase))
            .OrderBy(c => c.Distance)
            .Select(c => c.Point)
            .FirstOrDefault();
        if (exact != null)
            return exact;

        // The suffix must close the name, though trailing whitespace is allowed. "Gate (East) "
        // yields "(East)".
        var match = Regex.Match(name, @"\(([^)]+)\)\s*$");
        if (!match.Success)
            return null;

        // The suffix is rebuilt without the trailing whitespace so that EndsWith can match
        // candidate names.
        var suffix = "(" + match.Groups[1].Value + ")";
        return nearby
            .Where(c => c.Point.Name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            .OrderBy(c => c.Distance)
            .Select(c => c.Point)
            .FirstOrDefault();
    }

    /// <summary>
    /// Non-walk steps add no distance. Length is the sum of straight legs between successive walk
    /// points.
    /// </summary>
    private static double PathLength(TownScript script, IReadOnlyList<int> route)
    {
        var length = 0d;
        TownStep? previous = null;
        foreach (var index in route)
        {
            var step = script.Steps[index];
            if (step.Kind != TownStepKind.Walk)
                continue;

            if (previous != null)
                length += Distance(previous.X, previous.Y, step.X, step.Y);
            previous = step;
        }

        return length;
    }

    private static double Distance(float x1, float y1, float x2, float y2) =>
        Math.Sqrt(Math.Pow(x1 - x2, 2) + Math.Pow(y1 - y2, 2));

    /// <summary>Display text for a step role.</summary>
    public static string RoleText(string role) => role switch
    {
        "DoStorageTake" => "Depo (yalnız al)",
        "DoStorageStore" => "Depo (yalnız koy)",
        "DoGuildStorageTake" => "Guild deposu (yalnız al)",
        "DoGuildStorageStore" => "Guild deposu (yalnız koy)",
        _ => NpcSuffix(role) switch
        {
            "_SMITH" => "Demirci",
            "_POTION" => "Şifacı",
            "_ACCESSORY" => "Mücevherci",
            "_HORSE" => "Ahır",
            "_ARMOR" => "Zırhçı",
            "_WAREHOUSE" => "Depo",
            GuildRole => "Guild deposu",
            JupiterRole => "Jupiter levazımı",
            _ => role,
        },
    };

    /// <summary>
    /// This matches codes ending in _GUILD, optionally followed by digits, such as "X_GUILD2".
    /// </summary>
    public static bool IsGuildStorageNpc(string npcCode) =>
        Regex.IsMatch(npcCode, @"_GUILD\d*$", RegexOptions.CultureInvariant);

    /// <summary>Whether a storage role stores items, takes items, or both.</summary>
    public static (bool Store, bool Take) StorageMode(string role) => role switch
    {
        "DoStorage" or "DoGuildStorage" => (true, true),
        "DoStorageStore" or "DoGuildStorageStore" => (true, false),
        "DoStorageTake" or "DoGuildStorageTake" => (false, true),
        _ => (false, false),
    };

    /// <summary>
    /// GuildRole is matched by the guild pattern instead of by a literal suffix.
    /// </summary>
    public static bool NpcMatchesRole(string npcCode, string suffix) =>
        suffix == GuildRole ? IsGuildStorageNpc(npcCode) : MatchesSuffix(npcCode, suffix);

    /// <summary>
    /// The suffix also matches mid-code when an underscore follows it, so "A_SMITH_2" matches
    /// "_SMITH".
    /// </summary>
    public static bool MatchesSuffix(string npcCode, string suffix) =>
        npcCode.EndsWith(suffix, StringComparison.Ordinal) ||
        npcCode.Contains(suffix + "_", StringComparison.Ordinal);

    /// <summary>
    /// Parses every <c>*.txt</c> script in <paramref name="directory"/>;
    /// files that fail to parse or read are reported as errors.
    /// </summary>
    public static (IReadOnlyList<TownScript> Scripts, IReadOnlyList<string> Errors) LoadDirectory(string directory)
    {
        var scripts = new List<TownScript>();
        var errors = new List<string>();
        // A missing or blank folder gives no scripts and a single error.
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            return (scripts, ["Şehir dosyaları klasörü bulunamadı: " + directory]);

        // Only the top folder is searched, in the order the file system returns the files.
        foreach (var path in Directory.EnumerateFiles(directory, "*.txt"))
        {
            try
            {
                // File.ReadLines reads lazily, so read errors surface during Parse inside this
                // try. Exceptions of other types propagate.
                scripts.Add(TownScript.Parse(Path.GetFileNameWithoutExtension(path), path, File.ReadLines(path)));
            }
            catch (Exception e) when (e is FormatException or IOException or OverflowException)
            {
                errors.Add(e.Message);
            }
        }

        return (scripts, errors);
    }

    /// <summary>
    /// The script of the requested level kind whose start point is nearest,
    /// within <paramref name="maxDistance"/>, with its distance.
    /// </summary>
    public static (TownScript, double)? Detect(IReadOnlyList<TownScript> scripts, float x, float y, bool lowLevel = false, double maxDistance = 300)
    {
        // Scripts without a Start are skipped. Casting to nullable makes an empty result null
        // instead of a default tuple.
        return scripts
            .Where(s => s.Start != null && s.LowLevel == lowLevel)
            .Select(s => (s, Distance(s.Start!.X, s.Start.Y, x, y)))
            .Where(t => t.Item2 <= maxDistance)
            .OrderBy(t => t.Item2)
            .Cast<(TownScript, double)?>()
            .FirstOrDefault();
    }

    /// <summary>The npc code suffix a role's shop is found by, or null.</summary>
    public static string? NpcSuffix(string role) => role switch
    {
        "DoBlacksmith" => "_SMITH",
        "DoHerbalist" or "DoHerbalistFree" => "_POTION",
        "DoGroceryTrader" or "DoGroceryTraderFree" => "_ACCESSORY",
        "DoProtectorTrader" => "_ARMOR",
        "DoStable" => "_HORSE",
        "DoStorage" or "DoStorageTake" or "DoStorageStore" => "_WAREHOUSE",
        "DoGuildStorageStore" or "DoGuildStorage" or "DoGuildStorageTake" => GuildRole,
        "DoJupiter" => JupiterRole,
        _ => null,
    };

    /// <summary>
    /// Warehouse and guild storage are not shop roles.
    /// </summary>
    public static bool IsShopRole(string suffix) =>
        suffix is "_SMITH" or "_POTION" or "_ACCESSORY" or "_ARMOR" or "_HORSE" or JupiterRole;
}
