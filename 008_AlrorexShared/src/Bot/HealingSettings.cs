namespace Alrorex.Shared.Bot;

/// <summary>
/// User-configured healing — the in-game "Şifa" tab.
/// </summary>
public sealed record HealingSettings
{
    /// <summary>The ordered skill shortlist.</summary>
    public List<SkillRef> Skills { get; set; } = new();

    /// <summary>Heal party members.</summary>
    public bool Party { get; set; }

    /// <summary>Party member HP % threshold (0 = off).</summary>
    public int PartyHp { get; set; }

    /// <summary>Party member MP % threshold (0 = off).</summary>
    public int PartyMp { get; set; }

    /// <summary>Heal when the party's average HP/MP is low (for group heals).</summary>
    public bool AllParty { get; set; }

    /// <summary>Party-average HP % threshold (0 = off).</summary>
    public int AllPartyHp { get; set; }

    /// <summary>Party-average MP % threshold (0 = off).</summary>
    public int AllPartyMp { get; set; }

    /// <summary>Heal the character when its own HP is low.</summary>
    public bool Self { get; set; }

    /// <summary>Own HP % threshold (0 = off).</summary>
    public int SelfHp { get; set; }

    /// <summary>True when healing is configured to fire at all — a skill and at least one rule.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool AnyEnabled => Skills.Count > 0 && (Party || AllParty || Self);

    internal void Validate(List<string> e)
    {
        // A range is checked only while its rule is on, so a disabled rule may keep any value. 0
        // passes here and is caught below.
        foreach (var (on, v, label) in new[] { (Party, PartyHp, "parti üyesi HP"), (Party, PartyMp, "parti üyesi MP"), (AllParty, AllPartyHp, "parti ortalaması HP"), (AllParty, AllPartyMp, "parti ortalaması MP"), (Self, SelfHp, "kendi HP") })
            if (on && v is < 0 or > 99) e.Add($"Şifa: {label} eşiği 0–99 olmalı (0 = kapalı).");
        // Both thresholds at 0 would leave the rule on but unable to fire. One non-zero value is
        // enough, e.g. PartyHp 0 with PartyMp 40.
        if (Party && PartyHp == 0 && PartyMp == 0) e.Add("Şifa: parti üyesi kuralı açık ama HP ya da MP eşiği girilmedi.");
        if (AllParty && AllPartyHp == 0 && AllPartyMp == 0) e.Add("Şifa: parti ortalaması kuralı açık ama HP ya da MP eşiği girilmedi.");
        if (Self && SelfHp == 0) e.Add("Şifa: kendi HP kuralı açık ama eşik girilmedi.");
        // Otherwise AnyEnabled would quietly be false while a rule shows as on.
        if ((Party || AllParty || Self) && Skills.Count == 0) e.Add("Şifa: kural açık ama iyileştirme becerisi seçilmedi.");
    }
}
