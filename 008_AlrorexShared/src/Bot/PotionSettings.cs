/*
 * Holds the bot's potion and recovery options as a mutable record, pairing most on/off flags with
 * a threshold percentage and, for timed actions, a delay in milliseconds. Validate appends
 * readable messages to a caller-supplied list instead of throwing, so several problems can be
 * reported at once; range checks go through the BotSettings helpers. AnyEnabled is excluded from
 * JSON, so only stored values are serialized and it is computed from them on each read.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Alrorex.Shared.Bot;

public sealed record PotionSettings
{
    public bool AutoHp { get; set; }
    public int AutoHpPercent { get; set; } = 50;
    public int AutoHpDelayMs { get; set; } = 1000;
    public bool UseHpGrain { get; set; }
    public bool PreferHpGrain { get; set; }

    public bool AutoMp { get; set; }
    public int AutoMpPercent { get; set; } = 50;
    public int AutoMpDelayMs { get; set; } = 1000;
    public bool UseMpGrain { get; set; }
    public bool PreferMpGrain { get; set; }

    public bool SitHp { get; set; }
    public int SitHpPercent { get; set; } = 30;
    public bool SitMp { get; set; }
    public int SitMpPercent { get; set; } = 30;

    public bool VigorHp { get; set; }
    public int VigorHpPercent { get; set; } = 30;
    public int VigorHpDelayMs { get; set; } = 1000;
    public bool VigorMp { get; set; }
    public int VigorMpPercent { get; set; } = 30;
    public int VigorMpDelayMs { get; set; } = 1000;

    public bool UniversalPill { get; set; }
    public int UniversalPillDelayMs { get; set; } = 1000;
    public bool PurificationPill { get; set; }
    public int PurificationPillDelayMs { get; set; } = 1000;
    public bool InvisibilityDetection { get; set; }

    public bool PetHp { get; set; }
    public int PetHpPercent { get; set; } = 50;
    public bool TransportHp { get; set; }
    public int TransportHpPercent { get; set; } = 50;
    public bool PetCureBadStatus { get; set; }

    public bool AutoHgp { get; set; }
    public int AutoHgpPercent { get; set; } = 80;

    /// <summary>
    /// Covers every toggle except UseHpGrain, UseMpGrain, the two Prefer flags and
    /// InvisibilityDetection, so those alone never make this true.
    /// </summary>
    [JsonIgnore]
    public bool AnyEnabled =>
        AutoHp || AutoMp || SitHp || SitMp || VigorHp || VigorMp
        || UniversalPill || PurificationPill || PetHp || TransportHp || PetCureBadStatus || AutoHgp;

    /// <summary>
    /// Starts as an empty list so callers can add entries without a null check.
    /// </summary>
    public List<ItemReserve> Reserves { get; set; } = new();

    /// <summary>
    /// Each check gets the feature's flag, its value and a display label, and messages land in
    /// errors in call order. Sit, pet, transport and HGP options have no delay, so only Percent
    /// runs for them; the pills have no percentage, so only Interval runs.
    /// </summary>
    internal void Validate(List<string> errors)
    {
        BotSettings.Percent(errors, AutoHp, AutoHpPercent, "Oto HP");
        BotSettings.Interval(errors, AutoHp, AutoHpDelayMs, "Oto HP");
        BotSettings.Percent(errors, AutoMp, AutoMpPercent, "Oto MP");
        BotSettings.Interval(errors, AutoMp, AutoMpDelayMs, "Oto MP");
        BotSettings.Percent(errors, SitHp, SitHpPercent, "HP Otur");
        BotSettings.Percent(errors, SitMp, SitMpPercent, "MP Otur");
        BotSettings.Percent(errors, VigorHp, VigorHpPercent, "Oto Vigor HP");
        BotSettings.Interval(errors, VigorHp, VigorHpDelayMs, "Oto Vigor HP");
        BotSettings.Percent(errors, VigorMp, VigorMpPercent, "Oto Vigor MP");
        BotSettings.Interval(errors, VigorMp, VigorMpDelayMs, "Oto Vigor MP");
        BotSettings.Interval(errors, UniversalPill, UniversalPillDelayMs, "Universal pill");
        BotSettings.Interval(errors, PurificationPill, PurificationPillDelayMs, "Purification pill");
        BotSettings.Percent(errors, PetHp, PetHpPercent, "Pet HP");
        BotSettings.Percent(errors, TransportHp, TransportHpPercent, "Kervan HP");
        BotSettings.Percent(errors, AutoHgp, AutoHgpPercent, "Otomatik HGP");

        // A preference is rejected unless the matching grain use is also switched on.
        if (PreferHpGrain && !UseHpGrain)
            errors.Add("HP grain tercih et: önce 'HP grain kullan' seçilmeli.");
        if (PreferMpGrain && !UseMpGrain)
            errors.Add("MP grain tercih et: önce 'MP grain kullan' seçilmeli.");
        // Sitting must trigger below the potion threshold: with AutoHpPercent 50, SitHpPercent 30
        // passes, while 50 or more is reported.
        if (AutoHp && SitHp && SitHpPercent >= AutoHpPercent)
            errors.Add("HP Otur yüzdesi Oto HP yüzdesinden küçük olmalı (çakışan kural).");
    }
}

/// <summary>
/// Pairs an item id and name with a Keep count; Validate does not check these entries.
/// </summary>
public sealed record ItemReserve
{
    public uint ItemId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int Keep { get; set; }
}
