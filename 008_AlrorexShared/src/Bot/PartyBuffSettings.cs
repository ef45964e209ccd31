namespace Alrorex.Shared.Bot;

/// <summary>User-configured party buffing — the in-game "Parti buff" tab. Disabled by default.</summary>
public sealed record PartyBuffSettings
{
    /// <summary>Ordered skill→target-list rules.</summary>
    public List<PartyBuffRule> Rules { get; set; } = new();

    /// <summary>Max world distance from character (1–200); default 50.</summary>
    public int Radius { get; set; } = 50;

    /// <summary>When the target is out of range, run back (default true).</summary>
    public bool WalkBack { get; set; } = true;

    /// <summary>Buff every visible player within range, no name list needed (OFF = target-list mode).</summary>
    public bool BuffAllNearby { get; set; }

    public PartyBuffNearbyMode NearbyMode { get; set; }

    public List<string> NearbyNames { get; set; } = new();

    /// <summary>True when at least one rule may fire — a pickable skill with (players OR buff-all).</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool AnyEnabled => Rules.Any(r => r.Skill.SkillId != 0 && (r.Players.Count > 0 || BuffAllNearby));

    /// <summary>
    /// Appends one message per broken rule to e and never throws, so several problems can be
    /// reported together.
    /// </summary>
    internal void Validate(List<string> e)
    {
        // Checked even when no rule is enabled, so a saved out-of-range radius is always reported.
        if (Radius is < 1 or > 200) e.Add("Parti buff: yarıçap 1–200 olmalı.");
        // Rules with no skill picked share SkillId 0, so two of them also count as duplicates.
        if (Rules.GroupBy(r => r.Skill.SkillId).Any(g => g.Count() > 1)) e.Add("Parti buff: aynı beceri listede birden çok kez var.");
    }
}
