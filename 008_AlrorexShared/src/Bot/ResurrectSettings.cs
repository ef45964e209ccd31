/*
 * Holds resurrection options stored as JSON, with the computed flags kept out of serialization.
 * Wants decides whether a named player qualifies, either as a party member when AllPartyMembers is
 * set or by matching any entry in Players. Each entry in Players is treated as a whole-name,
 * case-insensitive regular expression. Validate appends a message for each out-of-range number,
 * uncompilable pattern or target chosen without a skill.
 */
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Alrorex.Shared.Bot;

public sealed record ResurrectSettings
{
    public List<SkillRef> Skills { get; set; } = new();
    public List<string> Players { get; set; } = new();
    public bool AllPartyMembers { get; set; }
    public int Radius { get; set; } = 30;
    public int DelayMs { get; set; } = 10000;
    public bool LimitTries { get; set; }
    public int LimitCount { get; set; } = 3;
    public bool AutoAccept { get; set; }
    public bool OnlyFromParty { get; set; }

    [JsonIgnore] public bool ResurrectsOthers => Skills.Count > 0 && (AllPartyMembers || Players.Count > 0);
    [JsonIgnore] public bool AnyEnabled => ResurrectsOthers || AutoAccept;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so party membership only counts when AllPartyMembers is
    /// on, while a Players match always counts.
    /// </summary>
    public bool Wants(string name, bool partyMember)
        => AllPartyMembers && partyMember
           || Players.Any(p => Matches(p, name));

    public static bool Matches(string pattern, string name)
    {
        if (string.IsNullOrWhiteSpace(pattern)) return false;
        try
        {
            // The anchors and group make alternation cover the whole name: "Ali|Veli" matches
            // "veli" but "Ali" does not match "Alice". Runs time out after 50 ms.
            return Regex.IsMatch(name, $"^(?:{pattern.Trim()})$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
        }
        catch (ArgumentException)
        {
            // An unparsable pattern falls back to an exact, case-insensitive name comparison.
            return string.Equals(pattern.Trim(), name, StringComparison.OrdinalIgnoreCase);
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
    }
    internal void Validate(List<string> e)
    {
        if (Radius is < 1 or > 200) e.Add("Canlandır: yarıçap 1–200 olmalı.");
        if (DelayMs is < 1000 or > 600000) e.Add("Canlandır: deneme aralığı 1000–600000 ms olmalı.");
        // LimitCount is only checked when LimitTries is on.
        if (LimitTries && LimitCount is < 1 or > 100) e.Add("Canlandır: deneme sınırı 1–100 olmalı.");
        foreach (var player in Players)
        {
            try { _ = new Regex(player); }
            catch (ArgumentException) { e.Add("Canlandır: listede geçersiz düzenli ifade: " + player); }
        }
        // Same target condition as ResurrectsOthers, so it reports the case where targets exist
        // but nothing can act on them.
        if ((AllPartyMembers || Players.Count > 0) && Skills.Count == 0)
            e.Add("Canlandır: diriltilecek oyuncu seçili ama diriltme becerisi seçilmedi.");
    }
}
