/*
 * Sorts reference items and skills into Devil's Spirit avatars and skills, reports which of them a
 * character can use, and builds a short effect line for a skill. Avatars must match the spirit
 * type codes and contain the devil code. Skills must carry a required-item parameter that points
 * at the spirit type. Availability uses the same item and skill tests on what the character holds,
 * while Skills and Items apply them to the whole reference data. EffectText builds on
 * DamagePercent.
 */
using Alrorex.Shared.Game;

namespace Alrorex.GameData;

/// <summary>Karakterde kullanılabilir Devil's Spirit avatarı ve becerileri; kullanılamıyorsa nedeni.</summary>
public sealed record DevilSpiritAvailability(RefItem? Avatar, IReadOnlyList<RefSkill> Skills, string? Missing)
{
    public bool Usable => Missing == null;
}

/// <summary>Devil's Spirit için aday ve etki kataloğu.</summary>
public static class DevilSpiritCatalog
{
    /// <summary>Karakterde Devil's Spirit avatarı var mı, hangi beceriler var, kapsam dışı bir şey
    /// varsa nedeni.</summary>
    public static DevilSpiritAvailability Availability(IEnumerable<RefItem> avatars,
        IEnumerable<(RefSkill Skill, bool Owned)> skills)
    {
        // Only the first matching avatar is used, and any further matching avatars are ignored.
        var avatar = avatars.FirstOrDefault(IsDevilSpiritItem);
        // Skills the character does not own are dropped, and the rest are sorted by Id so the list
        // order stays stable between calls.
        var owned = skills.Where(s => s.Owned && IsDevilSpiritSkill(s.Skill))
            .Select(s => s.Skill).OrderBy(s => s.Id).ToList();
        // A missing avatar is reported before a missing skill, and the result is null only when
        // both are present, which is what makes Usable true.
        string? missing = avatar == null
            ? "karakterde Devil's Spirit yok (avatar envanterinde 14/1 NASRUN eşyası kuşanılı değil)"
            : owned.Count == 0
                ? $"{avatar.Name} kuşanılı ama karakterin beceri listesinde Devil's Spirit becerisi yok "
                  + "(sunucu bildirmedi); hangi becerinin kullanılacağı eşyadan türetilmez"
                : null;
        return new DevilSpiritAvailability(avatar, owned, missing);
    }
    public const string Origin = "Bot motoru › Devil's Spirit";
    /// <summary>
    /// In a skill's Params array, this marker value is followed by the T3 and T4 codes of the
    /// required item.
    /// </summary>
    public const int ParamRequiredItem = 1919250793;
    public const byte SpiritT3 = 14, SpiritT4 = 1;
    public const string DevilCode = "_NASRUN";
    public const string AngelCode = "_AMALRUN";

    /// <summary>Spirit avatarı: T1 3, T2 1, T3 14, T4 1.</summary>
    public static bool IsSpiritAvatar(RefItem item) =>
        item is { T1: 3, T2: 1, T3: SpiritT3, T4: SpiritT4 };

    public static bool IsDevilSpiritItem(RefItem item) =>
        IsSpiritAvatar(item) && item.Code.Contains(DevilCode, StringComparison.Ordinal);

    /// <summary>Beceri parametrelerinde requiredItemData(14,1) var mı.</summary>
    public static bool RequiresSpiritAvatar(RefSkill skill)
    {
        // Only the first occurrence of the marker is checked, and the i + 2 bound keeps the read
        // in range: [marker, 14, 1] matches, while [marker, 14] at the end of the array returns
        // false.
        int i = Array.IndexOf(skill.Params, ParamRequiredItem);
        return i >= 0 && i + 2 < skill.Params.Length && skill.Params[i + 1] == SpiritT3 && skill.Params[i + 2] == SpiritT4;
    }

    /// <summary>
    /// Devil skills must be active, must have "_NASRUN_" with underscores on both sides in their
    /// code, must require the spirit avatar, and must have a positive buff duration; a null
    /// duration counts as 0 and excludes the skill.
    /// </summary>
    public static bool IsDevilSpiritSkill(RefSkill skill) =>
        skill is { IsPassive: false } s && s.Code.Contains("_NASRUN_", StringComparison.Ordinal)
        && RequiresSpiritAvatar(s) && (s.BuffDurationMs ?? 0) > 0;

    /// <summary>
    /// Unlike the devil test, angel skills need no buff duration.
    /// </summary>
    public static bool IsAngelSpiritSkill(RefSkill skill) =>
        skill is { IsPassive: false } s && s.Code.Contains("_AMALRUN_", StringComparison.Ordinal)
        && RequiresSpiritAvatar(s);

    /// <summary>Tüm sınıflardan, ID'ye göre sıralı.</summary>
    public static IReadOnlyList<RefSkill> Skills(RefData refs) =>
        refs.Skills.Values.Where(IsDevilSpiritSkill).OrderBy(s => s.Id).ToList();

    public static IReadOnlyList<RefItem> Items(RefData refs) =>
        refs.Items.Values.Where(IsDevilSpiritItem).OrderBy(i => i.Id).ToList();

    public static int? DamagePercent(RefSkill skill)
    {
        // The value after the marker is the percentage; if the marker is missing or is the last
        // element, the result is null.
        int i = Array.IndexOf(skill.Params, 6582901);
        return i < 0 || i + 1 >= skill.Params.Length ? null : skill.Params[i + 1];
    }

    /// <summary>Kısa Türkçe etki satırı.</summary>
    public static string EffectText(RefSkill skill)
    {
        int? pct = DamagePercent(skill);
        // A damage percentage takes precedence over the code check, and "etki" is the fallback
        // when neither applies.
        string effect = pct is { } p ? $"hasar +%{p}"
            : skill.Code.Contains("MOBDEFENCEIGNORE", StringComparison.Ordinal) ? "canavar savunmasını yoksay"
            : "etki";
        string extra = (skill.BuffDurationMs is { } ms ? ", " + Minutes(ms) : "")
            + (skill.ReuseMs > 0 ? "; bekleme " + Minutes(skill.ReuseMs) : "");
        return effect + extra;

        // Integer division truncates, so 59000 gives "59 sn" and 90000 gives "1 dk".
        static string Minutes(long ms) => ms < 60000 ? $"{ms / 1000} sn" : $"{ms / 60000} dk";
    }
}
