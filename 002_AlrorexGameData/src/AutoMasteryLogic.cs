/*
 * Records for automatic mastery upgrades: a row pairs a rule with its level check and step, and a
 * max plan holds consecutive upgrade steps toward a target level plus the check that stopped it.
 * The plan derives its reachable level and total cost from those steps and builds a Turkish
 * message explaining where it stopped.
 */
using Alrorex.Shared.Bot;

namespace Alrorex.GameData;

public sealed record AutoMasteryRow(MasteryRule Rule, MasteryLevelCheck Check, AutoMasteryStep Step, string Text);

public sealed record UpgradeStep(byte From, byte To, int Cost, uint SpBefore, uint SpAfter);

public sealed record MasteryMaxPlan(
    uint MasteryId,
    string Name,
    byte? Current,
    byte Target,
    IReadOnlyList<UpgradeStep> Steps,
    MasteryLevelCheck? Blocker,
    MasteryLimit? Limit)
{
    /// <summary>
    /// Gives the SP figures in the stop message Turkish digit grouping.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// With no steps this falls back to Current, which stays null when the mastery is absent; steps
    /// 3→4 and 4→5 give 5.
    /// </summary>
    public byte? Reachable => Steps.Count > 0 ? Steps[^1].To : Current;
    /// <summary>
    /// Costs are widened to long before summing, so the total can exceed the int range.
    /// </summary>
    public long TotalCost => Steps.Sum(s => (long)s.Cost);
    public bool ReachesTarget => Reachable is { } r && r >= Target;

    public string StopText
    {
        get
        {
            if (Current is null)
            {
                return $"{Name} karakter verisinde yok (0x3013)";
            }
            if ((int?)Current >= Target)
            {
                return $"{Name} zaten hedefte ({Current}/{Target})";
            }
            if (ReachesTarget)
            {
                return $"hedefe ulaşılır ({Target})";
            }
            if (Blocker is not { } b)
            {
                return "plan durdu";
            }
            // TotalLimit and ClassLimit read the first failing entry, so Failing must be non-empty
            // for those states.
            return b.State switch
            {
                MasteryLevelState.NotEnoughSp => string.Format(Tr, "SP yetersiz: sv{0} için {1:N0} SP gerekli, kalan {2:N0}", b.Level + 1, b.Cost, b.SkillPoints),
                MasteryLevelState.AtCharacterLevel => $"karakter seviyesi sınırı (Lv{b.CharacterLevel})",
                MasteryLevelState.CostUnknown => $"sv{b.Level + 1} bedeli LevelData'da yok (bilinmiyor)",
                MasteryLevelState.TotalLimit => "toplam uzmanlık sınırı (" + b.Decision.Failing.First().Short + ")",
                MasteryLevelState.ClassLimit => "Avrupa sınıf kısıtı (" + b.Decision.Failing.First().Short + ")",
                _ => b.Decision.PrereqText
            };
        }
    }
}
