/*
 * Holds public integer counters and a per-rule tally keyed by exact, case-sensitive name.
 */
namespace TallaRa.ViewModels;

public sealed class LogPresenterStats
{
    public int Entries, Rows, Hidden, Twins, Cross, Repeats, Periodic, Attached, Replayed, Promoted, Dropped, Filtered,
        KeptFailures;
    public readonly System.Collections.Generic.Dictionary<string, int> ByRule = new(System.StringComparer.Ordinal);
    /// <summary>
    /// An unseen name starts at 1; a seen name has its count incremented by one.
    /// </summary>
    internal void Rule(string name) => ByRule[name] = ByRule.TryGetValue(name, out int v) ? v + 1 : 1;
}
