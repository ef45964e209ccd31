using System.Globalization;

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
    public IReadOnlySet<ushort> Regions => field ??= Steps
        .Where(s => s.Kind == TownStepKind.Walk)
        .Select(s => TownScripts.RegionOf(s.X, s.Y))
        .ToHashSet();

    /// <summary>
    /// Parses with the invariant culture so "1.5" reads as 1.5 under any thread culture. Text that
    /// is not a number throws FormatException, null throws ArgumentNullException, and values beyond
    /// float range come back as infinity.
    /// </summary>
    internal static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
}
