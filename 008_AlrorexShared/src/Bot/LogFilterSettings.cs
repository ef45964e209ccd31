/*
 * Stores switches for hiding log lines by category, with Hides reading and Set writing the same
 * property for each category that has a case. Two further records describe notification events and
 * log filters for display, and one of them builds its tooltip from its fields.
 */
using System.Text.Json.Serialization;

namespace Alrorex.Shared.Bot;

public sealed record LogFilterSettings
{
    public bool HideExpSp { get; set; }
    public bool HideGold { get; set; }
    public bool HideWalk { get; set; }
    public bool HideSkillUps { get; set; }
    public bool HideReturnReasons { get; set; }
    public bool HideTechnical { get; set; }
    public bool HideFailures { get; set; }

    /// <summary>
    /// Left out of JSON because it is computed; true when any of HideExpSp, HideGold, HideWalk,
    /// HideSkillUps, HideReturnReasons or HideTechnical is set.
    /// </summary>
    [JsonIgnore]
    public bool AnyEnabled => HideExpSp || HideGold || HideWalk || HideSkillUps || HideReturnReasons || HideTechnical;

    /// <summary>
    /// A category with no case here falls to the discard arm and is reported as not hidden.
    /// </summary>
    public bool Hides(LogFilterCategory category) => category switch
    {
        LogFilterCategory.ExpSp => HideExpSp,
        LogFilterCategory.Gold => HideGold,
        LogFilterCategory.Walk => HideWalk,
        LogFilterCategory.SkillUp => HideSkillUps,
        LogFilterCategory.ReturnReason => HideReturnReasons,
        LogFilterCategory.Technical => HideTechnical,
        _ => false,
    };

    /// <summary>
    /// A category with no case is ignored, and every flag stays unchanged.
    /// </summary>
    public void Set(LogFilterCategory category, bool value)
    {
        switch (category)
        {
            case LogFilterCategory.ExpSp: HideExpSp = value; break;
            case LogFilterCategory.Gold: HideGold = value; break;
            case LogFilterCategory.Walk: HideWalk = value; break;
            case LogFilterCategory.SkillUp: HideSkillUps = value; break;
            case LogFilterCategory.ReturnReason: HideReturnReasons = value; break;
            case LogFilterCategory.Technical: HideTechnical = value; break;
        }
    }
}

public sealed record NotificationEventInfo(
    string Kind,
    string Label,
    string PhBot,
    bool Detected,
    string Source,
    string? Missing = null,
    bool ManagerSide = false)
{
    /// <summary>
    /// When Detected, the text gives PhBot and Source; otherwise it gives PhBot and Missing, which
    /// prints as empty when null.
    /// </summary>
    public string ToolTipText => Detected
        ? $"phBot: {PhBot}\nKaynak: {Source}\nKapalıyken yalnız bu bildirim (liste, yanıp sönme, uyarı sesi) gizlenir; motor olayı yine işler."
        : $"phBot: {PhBot}\nAlgılanmıyor: {Missing}";
}

public sealed record LogFilterInfo(
    LogFilterCategory Category,
    string Label,
    string PhBot,
    bool Available,
    string Lines,
    string? Missing = null);
