using Alrorex.GameData;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

/// <summary>The manager's read-only Devil's Spirit screen model. The same points
/// the automation uses (availability, activeness, remaining) are all here, so the screen is a
/// real mirror, not a separate opinion of the same fact.
/// The manager never sends a Devil's Spirit packet from this screen; the status reports
/// that truthfully.
/// Notice: the avatar item is 14/1 NASRUN; the Devil's Spirit skills and buffs are recognised
/// through the reference data.</summary>
public sealed record DevilSpiritView(
    string AvatarText,
    string SkillsText,
    string BuffText,
    string StatusText,
    string LastText,
    bool Usable,
    bool Live);

public static class DevilSpiritViewLogic
{
    public const string NoLive = "Canlı karakter verisi yok.";

    /// <summary>The configured conditions, in plain words (empty list → "no condition chosen").</summary>
    public static string ConditionsText(DevilSpiritSettings s)
    {
        var list = new List<string>();
        // The shown count is clamped to 1–50, so a stored 0 reads as 1 and 80 reads as 50. The
        // text can differ from the raw setting.
        if (s.Attacking) list.Add($"saldıran > {Math.Clamp(s.AttackingAmount, 1, 50)}");
        if (s.Ready) list.Add(s.ReadyEvenIfNotAttacked ? "hazırsa (saldırmasa da)" : "hazırsa (saldıran varken)");
        var types = TypeNames(s);
        if (types.Count > 0) list.Add("tür: " + string.Join(", ", types));
        return list.Count == 0 ? "koşul seçilmedi" : string.Join(" · ", list);
    }

    public static List<string> TypeNames(DevilSpiritSettings s)
    {
        var list = new List<string>();
        // A name is added only when its flag is on, so the list order follows the calls below.
        void Add(bool on, string name) { if (on) list.Add(name); }
        Add(s.Champion, "Şampiyon"); Add(s.Giant, "Dev"); Add(s.Titan, "Titan"); Add(s.Elite, "Elit");
        Add(s.Strong, "Güçlü elit"); Add(s.Unique, "Unique");
        Add(s.PartyGeneral, "Parti genel"); Add(s.PartyChampion, "Parti şampiyon"); Add(s.PartyGiant, "Parti dev");
        Add(s.PartyTitan, "Parti titan"); Add(s.PartyElite, "Parti elit"); Add(s.Event, "Olay canavarı");
        return list;
    }

    public static DevilSpiritView Build(RefData? refs, WorldSnapshot? world, DevilSpiritSettings? settings, DateTime nowUtc)
    {
        // Null settings fall back to defaults, so the status line still renders without a saved
        // configuration.
        var s = settings ?? new DevilSpiritSettings();
        var conditions = ConditionsText(s);
        // With no character, the view is neither live nor usable, and the status is built without
        // availability.
        if (world?.Character == null)
            return new DevilSpiritView(NoLive, string.Empty, string.Empty, Status(s, null, conditions), string.Empty, false, false);
        // A character without reference data is live but not usable. The last-decision text still
        // shows because it needs only the world.
        if (refs == null)
            return new DevilSpiritView("Media.pk2 referans verisi yükleniyor: Devil's Spirit eşyası ve becerisi tanınamadı.",
                string.Empty, string.Empty, Status(s, null, conditions), LastText(world), false, true);

        var availability = DevilSpiritCatalog.Availability(world.Avatars.Select(a => refs.Item(a.ItemId)),
            world.Skills.Select(k => (refs.Skill(k.Id), k.Enabled)));
        var avatar = availability.Avatar;
        // Three cases: a matched avatar, an empty avatar inventory, or avatars present with none
        // matching.
        var avatarText = avatar != null
            ? $"Kuşanılı: {avatar.Name} [{avatar.Id}] (avatar 14/1)"
            : world.Avatars.Count == 0
                ? "Karakterde Devil's Spirit yok: avatar envanteri boş (karakter verisi 0x3013)."
                : $"Karakterde Devil's Spirit yok: avatar envanterinde {world.Avatars.Count} eşya, 14/1 NASRUN yok.";
        var skillsText = availability.Skills.Count > 0
            ? "Beceri listesinde: " + string.Join("; ", availability.Skills.Select(k => $"{k.Name} [{k.Id}] — {DevilSpiritCatalog.EffectText(k)}"))
            : "Beceri listesinde Devil's Spirit becerisi yok.";

        var buffs = world.Buffs
            .Where(b => DevilSpiritCatalog.IsDevilSpiritSkill(refs.Skill(b.SkillId))).ToList();
        // Angel's Spirit is reported only when no Devil's Spirit buff is listed, and only the
        // first match is named.
        var anglePresent = world.Buffs.FirstOrDefault(b => DevilSpiritCatalog.IsAngelSpiritSkill(refs.Skill(b.SkillId)));
        var buffText = buffs.Count > 0
            ? "Açık: " + string.Join("; ", buffs.Select(b => $"{b.Name} [{b.SkillId}]{Remaining(b, nowUtc)}"))
            : anglePresent != null
                ? $"Devil's Spirit buff'ı açık değil; aynı çakışma grubundaki Angel's Spirit açık: {anglePresent.Name} (DS bekler)."
                : "Devil's Spirit buff'ı açık değil.";

        return new DevilSpiritView(avatarText, skillsText, buffText, Status(s, availability, conditions),
            LastText(world), availability.Usable, true);
    }

    /// <summary>Remaining computed from the header's own millisecond value, labelled gently: a
    /// start inferred from the form byte is a bound, and the label says so.</summary>
    private static string Remaining(BuffView b, DateTime nowUtc)
    {
        var duration = b.ResolveDuration();
        // Without a resolvable duration the remaining-time suffix is omitted entirely.
        if (duration.Ms is null) return string.Empty;
        // For example, a start at 10:00 with 1,800,000 ms, read at 10:12:48, leaves 17.2 min,
        // which is shown as 18.
        var remaining = b.StartedUtc.AddMilliseconds(duration.Ms.Value) - nowUtc;
        // Zero or negative remaining time gives an "expired" note instead of a negative figure.
        if (remaining <= TimeSpan.Zero) return " (süresi dolmuş olmalı)";
        // Invariant culture keeps the minute figure independent of the UI culture.
        var minutes = Math.Ceiling(remaining.TotalMinutes).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The applied instant moment is the header's own time; inferred it is only
        // an intake bound, so the label says "about" instead of a bare figure.
        return b.StartKnown ? $" (kalan ~{minutes} dk)" : $" (kalan en çok {minutes} dk)";
    }

    /// <summary>Exactly the planner verdict's words, plus the configured-off case and the
    /// no-data case.</summary>
    private static string Status(DevilSpiritSettings s, DevilSpiritAvailability? availability, string conditions)
    {
        // The order matters: off first, then no condition, then no data, then a missing
        // prerequisite.
        if (!s.Enabled) return "Otomasyon kapalı: istek gönderilmez.";
        if (!s.AnyCondition) return "Açık ama hiçbir kullanım koşulu seçilmedi: istek gönderilmez.";
        if (availability == null) return "Açık (" + conditions + "); karakter verisi gelince denetlenir.";
        var missing = availability.Missing;
        return missing == null
            ? "Açık (" + conditions + "); bot saldırırken koşul tutunca hedefsiz beceri isteği gider, sonuç yalnız sunucu yanıtıyla (0xB070 + buff) yazılır."
            : $"Açık ({conditions}) ama çalışmaz: {missing}.";
    }

    public static string LastText(WorldSnapshot world)
    {
        var lines = new List<string>();
        // The attack log needs an exact origin, while actions match by ordinal prefix so
        // sub-origins count. Each takes the last entry in its list.
        var attack = world.AttackLog.LastOrDefault(e => e.Origin == "Bot motoru › Devil's Spirit");
        if (attack != null) lines.Add($"Son karar {attack.Utc.ToLocalTime():HH:mm:ss}: {attack.Request} — {attack.Server}");
        var action = world.RecentActions.LastOrDefault(a => a.Origin.StartsWith("Bot motoru › Devil's Spirit", StringComparison.Ordinal));
        if (action != null) lines.Add($"Son istek {action.Utc.ToLocalTime():HH:mm:ss}: {action.Detail} → {(action.Success ? "sunucu eylemi başlattı" : "başarısız")}: {action.Result}");
        return lines.Count > 0 ? string.Join("\n", lines) : "Bu oturumda Devil's Spirit kararı ya da isteği yok.";
    }

}
