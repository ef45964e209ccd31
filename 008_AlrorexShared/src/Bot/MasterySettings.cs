/*
 * Holds mastery and skill auto-leveling settings, with derived flags and a validation pass that
 * appends Turkish messages to a list the caller supplies. AnyEnabled needs AutoLevel,
 * AllowSpSpending and at least one enabled rule with a nonzero MasteryId. Validate reports each
 * out-of-range or contradictory setting without throwing or changing anything.
 */
namespace Alrorex.Shared.Bot;

/// <summary>Bot › Uzmanlık ayarları.</summary>
public sealed record MasterySettings
{
    public bool AutoLevel { get; set; } = false;
    public int Gap { get; set; } = 20;
    public bool AllowSpSpending { get; set; } = false;
    public List<MasteryRule> Rules { get; set; } = new();
    /// <summary>Sunucu toplam uzmanlık (Mastery SP) sınırı (0 = bilinmiyor).</summary>
    public int TotalLimit { get; set; } = 0;
    /// <summary>Kullanıcının işaretlediği skill gruplarının hedef uzmanlık seviyesi.</summary>
    public List<SkillAutoRule> SkillRules { get; set; } = new();

    /// <summary>
    /// JsonIgnore keeps the two computed flags out of serialized settings, since they are rebuilt
    /// from the stored fields on each read.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool AnyEnabled => AutoLevel && AllowSpSpending && Rules.Any(r => r.Enabled && r.MasteryId != 0);
    [System.Text.Json.Serialization.JsonIgnore]
    public bool AnySkillSelected => SkillRules.Any(r => r.Enabled && r.GroupId > 0);

    internal void Validate(List<string> e)
    {
        if (Gap is < 0 or > 120) e.Add("Uzmanlık: Gap 0–120 olmalı.");
        // This is only reported, not rejected; with AutoLevel on and consent off, AnyEnabled stays
        // false.
        if (AutoLevel && !AllowSpSpending) e.Add("Uzmanlık: otomatik yükseltme açık ama 'SP harcamasına izin veriyorum' onayı yok; SP harcanmaz.");
        if (AutoLevel && !Rules.Any(r => r.Enabled && r.MasteryId != 0)) e.Add("Uzmanlık: otomatik yükseltme açık ama listede seçili uzmanlık yok.");
        // Zero is inside the accepted range and stands for an unknown limit.
        if (TotalLimit is < 0 or > 2000) e.Add("Uzmanlık: sunucu toplam uzmanlık sınırı 0–2000 olmalı (0 = bilinmiyor).");
    }
}

public sealed record MasteryRule
{
    public uint MasteryId { get; set; } = 0;   // 0 disables the row
    public string Name { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
}

public sealed record SkillAutoRule
{
    public int GroupId { get; set; } = 0;
    public uint MasteryId { get; set; } = 0;
    public string Name { get; set; } = string.Empty;
    public byte TargetLevel { get; set; } = 0;
    public bool Enabled { get; set; } = true;
}
