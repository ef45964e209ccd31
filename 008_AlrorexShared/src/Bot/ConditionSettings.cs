/*
 * Holds the bot's If/Then rule list together with embedded setting profiles, and checks both.
 * Validate runs ValidateRule on each rule and then ValidateProfiles, adding Turkish messages to a
 * list the caller supplies. Nothing is thrown, so a single pass reports every problem.
 * SwitchProfile actions are resolved against Profiles through FindProfile. Each embedded profile
 * is parsed with BotSettings.TryFromJson and validated with its own conditions cleared.
 * SubjectText, ModeText and ModesText give the Turkish labels used in those messages, and
 * ValidateNewRule is a separate check that Validate does not call.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Serialization;

namespace Alrorex.Shared.Bot;

/// <summary>
/// If/Then rules: while <em>every</em> If holds, the bot runs its Then actions.
/// </summary>
public sealed record ConditionSettings
{
    /// <summary>
    /// MaxParts limits the If list and the Then list of one rule separately, so a rule may hold 20
    /// conditions and 20 actions.
    /// </summary>
    public const int MaxRules = 100;
    public const int MaxParts = 20;
    public const int MaxProfiles = 8;
    /// <summary>
    /// The limit is 262144 bytes (256 KB), measured as UTF-8 bytes of all profile names plus all
    /// profile bodies together.
    /// </summary>
    public const int MaxProfileBytes = 262144;

    /// <summary>Off: no rule is evaluated.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Validate numbers rules by their position in this list, so reordering rules changes the
    /// "Koşul n" numbers in the messages.
    /// </summary>
    public List<ConditionRule> Rules { get; set; } = [];

    /// <summary>
    /// Named setting profiles by name (each value is a full serialized BotSettings, profiles excluded),
    /// embedded into the settings file by "Ayarları Kaydet" when some rule has a SwitchProfile action.
    /// A profile is only switchable if it is embedded: the Then list validates against
    /// the embedded copy.
    /// </summary>
    public Dictionary<string, string> Profiles { get; set; } = [];

    /// <summary>
    /// Returns the matching entry, or null when nothing matches, so callers can test the result
    /// with "is null".
    /// </summary>
    public KeyValuePair<string, string>? FindProfile(string name)
    {
        // Only the argument is trimmed and a null argument becomes empty. Stored keys are compared
        // as they are, so a key with surrounding spaces never matches.
        var key = (name ?? "").Trim();
        // Case-insensitive match on the trimmed name.
        foreach (var kv in Profiles)
        {
            if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                return kv;
            }
        }
        return null;
    }

    /// <summary>Distinct profile names referenced by SwitchProfile actions.</summary>
    public IReadOnlyList<string> ReferencedProfiles() =>
        Rules.SelectMany(r => r.Then)
            .Where(a => a.Kind == ConditionActionKind.SwitchProfile && a.Argument.Trim().Length > 0)
            .Select(a => a.Argument.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Values with no label fall back to ToString, so an undefined numeric value shows as its
    /// number.
    /// </summary>
    public static string SubjectText(ConditionSubject s) => s switch
    {
        ConditionSubject.InTown => "Şehirde",
        ConditionSubject.InTrainingArea => "Kasılma alanında",
        ConditionSubject.BotRunning => "Bot çalışıyor",
        ConditionSubject.Dead => "Karakter ölü",
        ConditionSubject.HpPercent => "HP %",
        ConditionSubject.MpPercent => "MP %",
        ConditionSubject.Level => "Seviye",
        ConditionSubject.InventoryFree => "Boş çanta yeri",
        ConditionSubject.Gold => "Altın",
        ConditionSubject.ItemCount => "Eşya adedi",
        ConditionSubject.BotElapsedSeconds => "Bot süresi (sn)",
        ConditionSubject.InGameSeconds => "Oyunda süre (sn)",
        ConditionSubject.PartyMembers => "Parti üyesi",
        ConditionSubject.NearbyPlayers => "Yakın oyuncu",
        ConditionSubject.NearbyMonsters => "Yakın canavar",
        ConditionSubject.PetSummoned => "Pet çağrılmış",
        ConditionSubject.PetHpPercent => "Pet HP %",
        ConditionSubject.PetHgpPercent => "Pet HGP %",
        ConditionSubject.PartyMinHpPercent => "Parti üyesi en düşük HP %",
        ConditionSubject.DistanceToPoint => "Noktaya uzaklık",
        ConditionSubject.Region => "Bölge",
        ConditionSubject.TimeOfDay => "Saat",
        ConditionSubject.BuffActive => "Buff açık",
        ConditionSubject.InCombat => "Savaşta",
        _ => s.ToString(),
    };

    public static string ModeText(ConditionBotModes m) => m switch
    {
        ConditionBotModes.Stopped => "bot kapalı",
        ConditionBotModes.Running => "bot çalışıyor",
        ConditionBotModes.TownLoop => "şehir turu",
        ConditionBotModes.Trace => "takip",
        _ => m.ToString(),
    };

    /// <summary>
    /// Zero gives "hiçbiri". Otherwise the known flags are listed in a fixed order, for example
    /// Running|Trace gives "bot çalışıyor, takip", and bits outside these four are left out.
    /// </summary>
    public static string ModesText(ConditionBotModes modes) => modes == 0
        ? "hiçbiri"
        : string.Join(", ", new[]
        {
            ConditionBotModes.Stopped,
            ConditionBotModes.Running,
            ConditionBotModes.TownLoop,
            ConditionBotModes.Trace,
        }.Where(m => (modes & m) != 0).Select(ModeText));

    /// <summary>
    /// Rules past MaxRules still get validated one by one, so their own errors are reported next to
    /// the count error.
    /// </summary>
    public void Validate(List<string> errors)
    {
        if (Rules.Count > MaxRules)
        {
            errors.Add($"Koşullar: en çok {MaxRules} kural olabilir.");
        }
        for (var i = 0; i < Rules.Count; i++)
        {
            ValidateRule(Rules[i], i, errors);
        }
        ValidateProfiles(errors);
    }

    /// <summary>A rule that sends commands needs a repeat interval ≥ 5 s (0 = no repeat).
    /// Not part of Validate.</summary>
    public static void ValidateNewRule(ConditionRule r, List<string> errors)
    {
        // A RepeatSeconds of 0 means no repeat and passes. Only positive values below the minimum
        // are rejected, and negative values are left to ValidateRule.
        if (r.SendsCommands && r.RepeatSeconds is > 0 and < ConditionRule.MinCommandRepeatSeconds)
        {
            errors.Add($"Kural: komut gönderen kuralda tekrar 0 ya da en az {ConditionRule.MinCommandRepeatSeconds} sn olmalı (aynı komut sık sık yeniden gönderilmez).");
        }
    }

    public void ValidateRule(ConditionRule r, int index, List<string> errors)
    {
        // The prefix is 1-based, so the rule at index 0 is reported as "Koşul 1".
        var prefix = $"Koşul {index + 1}";
        if (r.If.Count == 0)
        {
            errors.Add($"{prefix}: en az bir 'If' gerekli.");
        }
        if (r.Then.Count == 0)
        {
            errors.Add($"{prefix}: en az bir 'Then' eylemi gerekli.");
        }
        if (r.If.Count > MaxParts || r.Then.Count > MaxParts)
        {
            errors.Add($"{prefix}: en çok {MaxParts} koşul ve {MaxParts} eylem olabilir.");
        }
        // 86400 is one day in seconds, and both ends are allowed.
        if (r.RepeatSeconds is < 0 or > 86400)
        {
            errors.Add($"{prefix}: tekrar süresi 0–86400 sn olmalı.");
        }
        if (r.CooldownSeconds is < 0 or > 86400)
        {
            errors.Add($"{prefix}: soğuma 0–86400 sn olmalı.");
        }
        if (r.MaxFires is < 0 or > 100000)
        {
            errors.Add($"{prefix}: tekrar sınırı 0–100000 olmalı.");
        }
        // A rule must be allowed to run in at least one bot state.
        if ((r.RunWhen & ConditionBotModes.All) == 0)
        {
            errors.Add($"{prefix}: en az bir bot durumu seçilmeli (kapalı / çalışıyor / şehir turu / takip).");
        }
        foreach (var c in r.If)
        {
            // Argument checks run only for defined subjects, but the finite-value check below runs
            // for every condition.
            if (!Enum.IsDefined(c.Subject))
            {
                errors.Add($"{prefix}: bilinmeyen koşul ({c.Subject}).");
            }
            else
            {
                if ((c.Subject is ConditionSubject.ItemCount or ConditionSubject.BuffActive)
                    && string.IsNullOrWhiteSpace(c.Argument))
                {
                    errors.Add($"{prefix}: '{SubjectText(c.Subject)}' için {(c.Subject == ConditionSubject.ItemCount ? "eşya" : "buff")} adı gerekli.");
                }
                if (c.Subject == ConditionSubject.DistanceToPoint && ConditionValues.ParsePoint(c.Argument) is null)
                {
                    errors.Add($"{prefix}: 'Noktaya uzaklık' için nokta \"X,Y\" biçiminde gerekli.");
                }
                // The value is read as minutes since midnight, so 0 to 1439 is allowed. For
                // example, 13:30 is 810, while 1440 is rejected.
                if (c.Subject == ConditionSubject.TimeOfDay && (c.Value < 0d || c.Value >= 1440d))
                {
                    errors.Add($"{prefix}: saat 00:00–23:59 olmalı.");
                }
            }
            // NaN and infinities are rejected for every subject, including those that ignore the
            // value.
            if (!double.IsFinite(c.Value))
            {
                errors.Add($"{prefix}: koşul değeri sayı olmalı.");
            }
        }
        foreach (var a in r.Then)
        {
            if (!Enum.IsDefined(a.Kind))
            {
                errors.Add($"{prefix}: bilinmeyen eylem ({a.Kind}).");
                // An unknown kind gets one message, and the remaining checks are skipped for that
                // action.
                continue;
            }
            // The argument is a plain integer in milliseconds, parsed with the invariant culture
            // and inclusive from 100 to 600000, which is 0.1 s to 10 min. A text such as "1.5"
            // fails to parse and gets the same message.
            if (a.Kind == ConditionActionKind.Wait
                && (!int.TryParse(a.Argument, NumberStyles.Integer, CultureInfo.InvariantCulture, out var wait)
                    || wait is < 100 or > 600000))
            {
                errors.Add($"{prefix}: 'Bekle' süresi 100–600000 ms olmalı.");
            }
            // The "or" alternatives belong to the pattern and bind before "&&", so the blank check
            // covers all four kinds.
            if (a.Kind is ConditionActionKind.Command
                or ConditionActionKind.ChatGeneral or ConditionActionKind.ChatWhisper
                or ConditionActionKind.SwitchProfile
                && string.IsNullOrWhiteSpace(a.Argument))
            {
                errors.Add($"{prefix}: '{a.Describe()}' için değer gerekli.");
            }
            // Party messages have no blank check here, only a cap of 200 UTF-16 characters.
            if (a.Kind == ConditionActionKind.ChatParty && a.Argument.Length > 200)
            {
                errors.Add($"{prefix}: parti iletisi 200 karakteri aşamaz.");
            }
            // A blank SwitchProfile argument is already reported above, so the lookup runs only
            // for non-blank names to avoid a second message.
            if (a.Kind == ConditionActionKind.SwitchProfile && a.Argument.Trim().Length > 0
                && FindProfile(a.Argument) is null)
            {
                errors.Add($"{prefix}: '{a.Describe()}' — profil ayarlara gömülü değil (Otomatik Yapılandırma › Profiller'de kayıtlı olmalı; 'Ayarları Kaydet' gömer).");
            }
        }
    }

    public void ValidateProfiles(List<string> errors)
    {
        if (Profiles.Count == 0)
        {
            return;
        }
        // Going over the count limit does not stop the size check or the per-profile checks.
        if (Profiles.Count > MaxProfiles)
        {
            errors.Add($"Koşullar: en çok {MaxProfiles} profil gömülebilir (şu an {Profiles.Count}).");
        }
        // A null body counts as zero bytes. For example, the name "a" with a 10-character ASCII
        // body adds 11 bytes.
        var bytes = Profiles.Sum(kv => Encoding.UTF8.GetByteCount(kv.Key) + Encoding.UTF8.GetByteCount(kv.Value ?? string.Empty));
        // The KB figures use integer division, so 262145 bytes reads "256 KB" against a 256 KB
        // limit even though it is over.
        if (bytes > MaxProfileBytes)
        {
            // The limit is shown in KB: MaxProfileBytes / 1024 (262144 / 1024 = 256).
            errors.Add($"Koşullar: gömülü profiller toplam {MaxProfileBytes / 1024} KB'ı aşamaz (şu an {bytes / 1024} KB).");
        }
        foreach (var (name, json) in Profiles)
        {
            ValidateProfile(name, json, errors);
        }
    }

    /// <summary>
    /// Static and independent of the owning settings, so one profile can be checked alone. It stops
    /// at the first message when the JSON is blank or cannot be parsed.
    /// </summary>
    public static void ValidateProfile(string name, string json, List<string> errors)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            errors.Add($"Koşullar › profil '{name}': ayar boş.");
            return;
        }
        // The parser's own error text is passed on after the profile name.
        if (!BotSettings.TryFromJson(json, out var profile, out var error))
        {
            errors.Add($"Koşullar › profil '{name}': {error}.");
            return;
        }
        // Nested profiles are reported, but validation goes on so the profile's other errors still
        // appear.
        if (profile.Conditions.Profiles.Count > 0)
        {
            errors.Add($"Koşullar › profil '{name}': gömülü profilin kendi profilleri olamaz.");
        }
        // Depth guard: the profile is validated without its own conditions.
        profile = profile with { Conditions = new ConditionSettings() };
        // Each message from the profile's own Validate is prefixed with the profile name so the
        // user can tell which embedded profile failed.
        foreach (var e in profile.Validate())
        {
            errors.Add($"Koşullar › profil '{name}': {e}");
        }
    }
}
