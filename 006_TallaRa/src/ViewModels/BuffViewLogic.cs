using System.Collections.ObjectModel;
using System.Globalization;
using Alrorex.GameData;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

/// <summary>Aktif buff sayfasının katmansız karar ve metin yardımcıları.</summary>
/// <remarks>
/// <para>
/// Anlam: <see cref="BuffClock"/>'u ve süreyi <b>gösterime</b> çevirir; zaman
/// kararı <see cref="BuffTiming"/>, süre kuralı <see cref="BuffDuration"/>
/// içindedir.
/// </para>
/// </remarks>
public static class BuffViewLogic
{
    public const string UnknownDuration = "bilinmiyor";
    public const string NoMappedEffect = "eşlenen etki yok";
    public const string UnknownSkill = "beceri referans verisinde yok";
    public const string Overdue = "dolmuş olmalı";
    /// <summary>
    /// Expired is the same text as Overdue, so a row past its end shows one message whichever name
    /// is used.
    /// </summary>
    public const string Expired = Overdue;

    /// <summary>
    /// tr-TR groups thousands with dots in N0 formatting: 1234567 becomes "1.234.567".
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr =
        CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Ham süreyi çözümlenmiş milisaniyeye indirger; süre bilinmiyorsa
    /// <c>null</c> döner.
    /// </summary>
    public static long? DurationMs(long? raw)
    {
        // A duration that is not Known becomes null, so callers cannot tell an unknown duration
        // from a missing raw value.
        var d = BuffDuration.FromWire(raw, null);
        return d.Known ? d.Ms : null;
    }

    /// <summary>
    /// İnsan metni: bilinen süre yalın, alt sınır olan süre <c>en az …</c>,
    /// bilinmeyen süre <see cref="UnknownDuration"/>.
    /// </summary>
    public static string DurationText(BuffDuration d) => !d.Known
        ? UnknownDuration
        : d.Kind == BuffDurationKind.AtLeast
            ? "en az " + FormatSpan(TimeSpan.FromMilliseconds(d.Ms!.Value))
            : FormatSpan(TimeSpan.FromMilliseconds(d.Ms!.Value));

    /// <summary>
    /// İnsan metni; değer, anlam etiketiyle gelir: kesin bilinene yalın süre,
    /// alt sınır <c>en az …</c>, üst sınır <c>en çok …</c>, geçmiş
    /// <see cref="Expired"/>.
    /// </summary>
    public static string RemainingText(BuffClock c) => c.Kind switch
    {
        BuffRemainingKind.Exact => FormatSpan(c.Remaining!.Value),
        BuffRemainingKind.AtMost => "en çok " + FormatSpan(c.Remaining!.Value),
        BuffRemainingKind.AtLeast => "en az " + FormatSpan(c.Remaining!.Value),
        BuffRemainingKind.Overdue => Expired,
        _ => UnknownDuration,
    };

    /// <summary>
    /// Ham süreyle sarmalayıcı: başlangıç bilinmiyor sayılır, an çağırandan
    /// UTC <see cref="DateTime"/> olarak gelir.
    /// </summary>
    public static string RemainingText(
        DateTime startedUtc, long? rawDurationMs, DateTime nowUtc) =>
        RemainingText(
            BuffTiming.Evaluate(
                startedUtc, startKnown: false,
                BuffDuration.FromWire(rawDurationMs, null), nowUtc));

    /// <summary>
    /// Sayacın bittiği an, yerelde <c>gg.AA SS:dd</c>; üst sınırsa
    /// <c>en geç …</c>, alt sınırsa <c>en erken …</c>, aksi halde "—".
    /// </summary>
    public static string EndText(BuffClock c)
    {
        // A clock without an end time gets a dash whatever its kind; an Expired or unknown kind
        // also falls to the dash below.
        if (c.EndUtc is not DateTime u) return "—";
        return c.Kind switch
        {
            BuffRemainingKind.Exact => When(u),
            BuffRemainingKind.AtMost => "en geç " + When(u),
            BuffRemainingKind.AtLeast => "en erken " + When(u),
            _ => "—",
        };
    }

    /// <summary>Mutlak UTC → yerel tarih-saat metni.</summary>
    private static string When(DateTime utc) =>
        utc.ToLocalTime().ToString("dd.MM HH:mm", CultureInfo.InvariantCulture);

    /// <summary>İnsan okur süre: sn/dk/sa/g, ardışık en fazla iki birim.</summary>
    public static string FormatSpan(TimeSpan t)
    {
        // A negative span, such as one already past its end, shows as "0 sn" rather than a minus
        // sign.
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        // Only the two largest units are shown, so smaller ones are dropped: 1 day 2 h 30 min
        // shows as "1 g 2 sa", and 2 days 0 h 45 min as "2 g".
        if (t.TotalDays >= 1)
            return t.Hours == 0
                ? $"{(int)t.TotalDays} g"
                : $"{(int)t.TotalDays} g {t.Hours} sa";
        if (t.TotalHours >= 1)
            return t.Minutes == 0
                ? $"{t.Hours} sa"
                : $"{t.Hours} sa {t.Minutes} dk";
        if (t.TotalMinutes >= 1)
            return t.Seconds == 0
                ? $"{t.Minutes} dk"
                : $"{t.Minutes} dk {t.Seconds} sn";
        return $"{t.Seconds} sn";
    }

    /// <summary>
    /// Süre seçimi: buffın kendi süresi biliniyorsa o, bilinmiyorsa ve beceri
    /// referansı varsa becerinin ham buff süresi.
    /// </summary>
    public static BuffDuration DurationOf(BuffView b, RefSkill? skill)
    {
        // The buff's own known duration wins; the skill's raw value is used only when the buff's
        // is unknown.
        var d = b.ResolveDuration();
        if (!d.Known && skill is not null)
            return BuffDuration.FromRaw(skill.BuffDurationRaw);
        return d;
    }

    /// <summary>
    /// Aktif buff listesinden ekran satırlarını kurar: ad, etki, süre, ilk
    /// görülme, bitiş, not ve kalan süre metinleri.
    /// </summary>
    public static System.Collections.Generic.List<ActiveBuffRow> ActiveBuffRows(
        System.Collections.Generic.IEnumerable<BuffView> buffs,
        RefData? refs, DateTime nowUtc)
    {
        var rows = new System.Collections.Generic.List<ActiveBuffRow>();
        foreach (var b in buffs)
        {
            // With refs null, skill is null too, so the effect text reports that reference data is
            // still loading rather than an unknown skill.
            var skill = refs?.Skill(b.SkillId);
            var effects = skill is not null
                ? ScrollCatalog.EffectsOf(skill)
                : System.Array.Empty<string>();
            var d = DurationOf(b, skill);
            var clock = BuffTiming.Evaluate(b.StartedUtc, b.StartKnown, d, nowUtc);
            rows.Add(new ActiveBuffRow
            {
                SkillId = b.SkillId,
                Token = b.Token,
                Name = BuffName(b, skill),
                EffectText = refs is null
                    ? "referans verisi yükleniyor"
                    : skill is null
                        ? UnknownSkill
                        : effects.Count == 0
                            ? NoMappedEffect
                            : string.Join(", ",
                                effects.Select(ScrollCatalog.EffectLabel)),
                Icon = skill?.Icon ?? string.Empty,
                DurationText = DurationText(d),
                SeenText = b.StartedUtc == default
                    ? "—"
                    : b.StartedUtc.ToLocalTime().ToString(
                        "HH:mm:ss", CultureInfo.InvariantCulture),
                EndText = EndText(BuffTiming.Evaluate(
                    b.StartedUtc, b.StartKnown, d,
                    b.StartedUtc == default ? nowUtc : b.StartedUtc)),
                Note = BuffNote(b, d),
                RemainingText = RemainingText(clock),
            });
        }
        return rows;
    }

    /// <summary>
    /// Aktif buff listesini kalıcı satır koleksiyonuna uygular. Satır sayısı
    /// aynıysa, her satır sırasıyla aynı buffa aitse ve ad, etki, simge ve süre
    /// metinleri değişmemişse yerinde yalnız
    /// <c>RemainingText</c> güncellenir ve <c>false</c> döner; aksi halde
    /// koleksiyon baştan kurulur ve <c>true</c> döner.
    /// </summary>
    public static bool SyncActiveBuffs(
        ObservableCollection<ActiveBuffRow> rows,
        System.Collections.Generic.IEnumerable<BuffView> buffs,
        RefData? refs, DateTime nowUtc)
    {
        var next = ActiveBuffRows(buffs, refs, nowUtc);
        // Rows are compared pairwise in order, so the same buffs in a new order force a rebuild.
        if (rows.Count == next.Count && rows.Zip(next).All(p => p.First.SameBuff(p.Second)
                && p.First.Name == p.Second.Name
                && p.First.EffectText == p.Second.EffectText
                && p.First.Icon == p.Second.Icon
                && p.First.DurationText == p.Second.DurationText))
        {
            // Only the remaining time is refreshed here; names, effects and notes keep the values
            // from when the rows were built.
            for (int i = 0; i < rows.Count; i++)
                rows[i].RemainingText = next[i].RemainingText;
            return false;
        }
        // Clearing and refilling replaces every row object, so per-row UI state such as selection
        // does not survive a rebuild.
        rows.Clear();
        foreach (var item in next)
            rows.Add(item);
        return true;
    }

    /// <summary>
    /// Ekranda gösterilecek buff adı. Sunucunun verdiği <see cref="BuffView.Name"/>
    /// boşsa ya da yalnız beceri kimliğiyse, beceri adı (<c>RefSkill.Name</c>)
    /// veya referans yoksa beceri kimliği gösterilir.
    /// </summary>
    public static string BuffName(BuffView b, RefSkill? skill)
    {
        // A name equal to the skill id in invariant digits counts as missing: for skill 42, the
        // name "42" falls through.
        if (!string.IsNullOrWhiteSpace(b.Name)
            && b.Name != b.SkillId.ToString(CultureInfo.InvariantCulture))
            return b.Name;
        // Without reference data the fallback reads "beceri 42".
        return skill?.Name ?? $"beceri {b.SkillId}";
    }

    private static string BuffNote(BuffView b, BuffDuration d)
    {
        List<string> notes = [];
        // A default start time leaves out the start note entirely; only the duration and closing
        // notes remain.
        if (b.StartedUtc != default)
            notes.Add(
                b.StartKnown
                    ? $"Başladı: {b.StartedUtc.ToLocalTime():dd.MM HH:mm:ss} "
                      + "(bu oturumda sunucu ekleme olayı görüldü)."
                    : $"İlk görülme: {b.StartedUtc.ToLocalTime():dd.MM HH:mm:ss}. "
                      + "Başlangıç bilinmiyor (giriş/ışınlanma eşitlemesi): buff "
                      + "daha önce başlamış olabilir, kalan süre ve bitiş üst sınırdır.");

        // The signed label exists only for an int raw value; only the Resolved case has a "?"
        // fallback for it.
        string? signedLabel = d.Raw is int s ? s.ToString("N0", Tr) : null;
        switch (d.Kind)
        {
            case BuffDurationKind.Exact:
                if (d.Wrapped)
                    notes.Add(
                        $"Süre verisi (SkillData \"dura\") işaretli 32 bitte taşmış: ham {signedLabel}, "
                        + $"işaretsiz {d.Ms!.Value.ToString("N0", Tr)} ms okundu.");
                break;
            case BuffDurationKind.Reconstructed:
                notes.Add(
                    $"Süre 32 bite sığmıyor (ham {signedLabel ?? "?"}): "
                    + $"{d.Ms!.Value.ToString("N0", Tr)} ms = {FormatSpan(TimeSpan.FromMilliseconds(d.Ms!.Value))} "
                    + "olarak çözüldü (tam saat kuralı; veride doğrudan yazmaz).");
                break;
            case BuffDurationKind.AtLeast:
                notes.Add(
                    $"Süre 32 bite sığmıyor (ham {signedLabel}), çözülemedi: "
                    + $"en az {d.Ms!.Value.ToString("N0", Tr)} ms.");
                break;
            case BuffDurationKind.Unknown:
                notes.Add(
                    "Süre verisi yok: kalan süre hesaplanmaz.");
                break;
        }
        // This closing sentence is always appended last, even when no other note applies.
        notes.Add("Buff'ın varlığı sunucudan gelir; süre yalnız gösterimdir.");
        return string.Join(" ", notes);
    }
}
