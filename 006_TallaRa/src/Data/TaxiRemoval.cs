using Alrorex.Shared.Bot;

namespace TallaRa.Data;

/// <summary>Removes the legacy Taxi capability from persisted settings: an enabled Taxi is switched off and
/// an invalid Taxi section is reset to defaults, including in the settings held under the conditions profiles.</summary>
public static class TaxiRemoval
{
    /// <summary>
    /// Used when Taxi was only switched off and nothing invalid was reset.
    /// </summary>
    public const string LogText =
        "Taxi kaldırıldı: profilde açık kalmış Taxi kapatıldı (party.taxi.enabled=false); "
        + "diğer Taxi ayarları yalnız uyumluluk için saklanır, kullanılmaz.";

    public const string InvalidResetLogText =
        "Taxi kaldırıldı: profildeki geçersiz Taxi ayarı varsayılana döndürüldü "
        + "(Taxi ekranı olmadığı için kaydetmeyi ve başlatmayı engellemesin).";

    /// <summary>Fully normalizes Taxi in <paramref name="settings"/>; true if anything changed.</summary>
    public static bool Sanitize(BotSettings? settings) => Sanitize(settings, out _);

    /// <summary>Same as <see cref="Sanitize(BotSettings)"/>; <paramref name="invalidReset"/> is true when Taxi
    /// held a value that failed settings validation and was reset to defaults.</summary>
    public static bool Sanitize(BotSettings? settings, out bool invalidReset)
    {
        invalidReset = false;
        if (settings is null) return false;
        var changed = false;
        var taxi = settings.Party?.Taxi;
        // Switched off first. An invalid section is then replaced by defaults below.
        if (taxi is { Enabled: true })
        {
            taxi.Enabled = false;
            changed = true;
        }

        // An invalid Taxi section would block saving and starting although there is no screen to fix it.
        if (taxi is not null && HasTaxiErrors(settings))
        {
            // Party is non-null here because taxi came from it. The reset drops every other stored
            // Taxi value.
            settings.Party!.Taxi = new TaxiSettings();
            changed = true;
            invalidReset = true;
        }

        // The settings kept per conditions profile are sanitized the same way.
        var profiles = settings.Conditions?.Profiles;
        if (profiles is not null && profiles.Count > 0)
        {
            // The keys are copied so the loop can replace values while iterating.
            foreach (var path in profiles.Keys.ToList())
            {
                var sanitized = SanitizeJson(profiles[path], out var hadTaxi, out var taxiReset);
                // "hadTaxi" is SanitizeJson's changed flag. A profile that needed no change keeps
                // its original JSON text.
                if (!hadTaxi) continue;
                profiles[path] = sanitized;
                changed = true;
                invalidReset |= taxiReset;
            }
        }

        return changed;
    }

    /// <summary>True when settings validation reports any Taxi error.</summary>
    private static bool HasTaxiErrors(BotSettings settings)
        => settings.Validate().Any(e => e.StartsWith("Taxi", StringComparison.Ordinal));

    /// <summary>Same as <see cref="Sanitize(BotSettings)"/> for a raw settings JSON file; the input is
    /// returned untouched when it cannot be parsed (validation owns the complaints).</summary>
    public static string SanitizeJson(string? json, out bool changed) => SanitizeJson(json, out changed, out _);

    /// <summary>Same as <see cref="SanitizeJson(string?,out bool)"/>, additionally reporting whether an
    /// invalid Taxi value was reset to defaults.</summary>
    public static string SanitizeJson(string? json, out bool changed, out bool invalidReset)
    {
        changed = false;
        invalidReset = false;
        // Blank, unparsable or unchanged JSON is returned exactly as given, and null comes back as
        // null.
        if (string.IsNullOrWhiteSpace(json)
            || !BotSettings.TryFromJson(json, out var settings, out _)
            || !Sanitize(settings, out invalidReset)) return json!;
        changed = true;
        // Re-serialized only when something changed.
        return settings!.ToJson();
    }

    /// <summary>Taxi log text for the action a save/start performed.</summary>
    public static string LogFor(bool invalidReset) => invalidReset ? InvalidResetLogText : LogText;
}
