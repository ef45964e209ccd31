using System.IO;
using System.Text.Json.Serialization;

namespace Alrorex.Shared.Bot;

public sealed record SoundRule
{
    public SoundEvent Event { get; set; }
    public bool Enabled { get; set; }
    public string Path { get; set; } = string.Empty;
}

public sealed record UniqueSoundRule
{
    public string Name { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
}

public sealed record SoundSettings
{
    /// <summary>One slot per SoundEvent (Normalize appends defaults, so the set is
    /// complete after normalizing).</summary>
    public List<SoundRule> Rules { get; set; } =
        Enum.GetValues<SoundEvent>().Select(e => new SoundRule { Event = e }).ToList();

    /// <summary>User-registered "Benzersiz Yaratık" names.</summary>
    public List<UniqueSoundRule> Uniques { get; set; } = [];

    /// <summary>
    /// Saved lists may lack events or repeat them. Defaults are appended first, so an existing
    /// entry always precedes its default and wins in the grouping below.
    /// </summary>
    public void Normalize()
    {
        foreach (var e in Enum.GetValues<SoundEvent>())
        {
            if (Rules.All(r => r.Event != e))
            {
                Rules.Add(new SoundRule { Event = e });
            }
        }
        // Stable order = enum order; duplicates keep their first entry.
        Rules = Rules.GroupBy(r => r.Event).Select(g => g.First()).OrderBy(r => r.Event).ToList();
    }

    /// <summary>
    /// A missing event yields a new disabled rule that is not added to Rules, so changes to it are
    /// not kept.
    /// </summary>
    public SoundRule Rule(SoundEvent e) =>
        Rules.FirstOrDefault(r => r.Event == e) ?? new SoundRule { Event = e };

    /// <summary>
    /// Derived from Rules, so it is not written to JSON.
    /// </summary>
    [JsonIgnore]
    public bool AnyEnabled => Rules.Any(r => r.Enabled);
}
