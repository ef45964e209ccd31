using System.Globalization;
using Alrorex.Shared.Bot;

namespace Alrorex.GameData;

/// <summary>
/// A decoded town-path script: an ordered step list with a derived view next to it
/// (a start point, the region ids the route crosses).
/// </summary>
public sealed record TownScript(
    string Name,
    string File,
    IReadOnlyList<TownStep> Steps)
{
    /// <summary>
    /// The first walk step, or null when the script has none.
    /// </summary>
    public TownStep? Start => Steps.FirstOrDefault(s => s.Kind == TownStepKind.Walk);

    /// <summary>
    /// True when the script is shipped under a `_r` name; the name alone decides.
    /// </summary>
    public bool LowLevel => Name.EndsWith("_r", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when any step of the script is a teleport.
    /// </summary>
    public bool HasTeleport => Steps.Any(s => s.Kind == TownStepKind.Teleport);

    /// <summary>
    /// The set of regions this route's walk steps pass through. Empty when the script has no
    /// walk steps.
    /// </summary>
    public IReadOnlySet<ushort> Regions => Steps
        .Where(s => s.Kind == TownStepKind.Walk)
        .Select(s => TownScripts.RegionOf(s.X, s.Y))
        .ToHashSet();

    /// <summary>
    /// Parses with the invariant culture so "1.5" reads as 1.5 under any thread culture. Text that
    /// is not a number throws FormatException, null throws ArgumentNullException, and values beyond
    /// float range come back as infinity.
    /// </summary>
    internal static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// Satırları <see cref="ScriptCommands.ParseLine"/> ile okur ve adımlara çevirir: walk (x,y,z ya
    /// da bölgeX,bölgeY,ofsetX,ofsetY,z) yürüme, wait bekleme, teleport ışınlanma (Role "kaynak,hedef"),
    /// DoScript rotanın sonu, diğer Do… komutları NPC adımı (Role komut adı), geri kalanı komut.
    /// Mağara biçimli walk (bölge,x,y,z) komut olarak kalır; şehir turunda yürünmez. Tanınmayan satır
    /// ve sayı olmayan değer FormatException, taşan değer OverflowException fırlatır.
    /// </summary>
    public static TownScript Parse(string name, string file, IEnumerable<string> lines)
    {
        var steps = new List<TownStep>();
        var number = 0;
        foreach (var raw in lines)
        {
            number++;
            if (ScriptCommands.ParseLine(raw, number, file) is not { } line) continue;
            steps.Add(line.Name switch
            {
                "walk" when line.Args.Count == 3 => new TownStep(TownStepKind.Walk, number,
                    F(line.Arg(0)), F(line.Arg(1)), F(line.Arg(2)), Raw: line.Raw, Script: line),
                // Bölge hücresi ve bölge içi ofset (onda bir birim): dünya = (hücre - 135|92) * 192 + ofset / 10.
                "walk" when line.Args.Count == 5 => new TownStep(TownStepKind.Walk, number,
                    (F(line.Arg(0)) - 135) * TrainingGeometry.RegionUnits + F(line.Arg(2)) / 10, (F(line.Arg(1)) - 92) * TrainingGeometry.RegionUnits + F(line.Arg(3)) / 10,
                    F(line.Arg(4)), Raw: line.Raw, Script: line),
                "wait" => new TownStep(TownStepKind.Wait, number,
                    WaitMs: Math.Clamp(int.Parse(line.Arg(0), NumberStyles.Integer, CultureInfo.InvariantCulture), 0, 600_000),
                    Raw: line.Raw, Script: line),
                "teleport" => new TownStep(TownStepKind.Teleport, number, Role: line.Arg(0) + "," + line.Arg(1), Raw: line.Raw, Script: line),
                "DoScript" => new TownStep(TownStepKind.End, number, Raw: line.Raw, Script: line),
                _ when line.Name.StartsWith("Do", StringComparison.Ordinal) =>
                    new TownStep(TownStepKind.Npc, number, Role: line.Name, Raw: line.Raw, Script: line),
                _ => new TownStep(TownStepKind.Command, number, Raw: line.Raw, Script: line),
            });
        }
        return new TownScript(name, file, steps);
    }
}
