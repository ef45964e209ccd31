/*
 * Builds display text and rows for the monster lure screen from settings, skill lists, the attack
 * log and a world snapshot, without touching UI or IO. IsLureSkillKind is the filter behind
 * Candidates, and SkillStatus counts both its results and the selected skills. CenterText and
 * Summary read BotSettings, and Summary defers to Validate before describing anything. Decisions
 * and Nearby turn the log and the snapshot into newest-first and nearest-first rows. The only
 * shared state is the static Priorities list.
 */
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

/// <summary>Monster Lure ekranının saf kuralları (UI/IO yok).</summary>
public static class LureViewLogic
{
    /// <summary>Karar günlüğü için çekme kararını Lure olarak etiketleyen ön ek.</summary>
    public const string DecisionPrefix = "Lure";

    /// <summary>Beceri listesinde gösterilen türler: etkin saldırı ya da tahrik becerileri; pasif ve ölümden dönüş ELENİR.</summary>
    public static bool IsLureSkillKind(SkillView s) =>
        !s.Passive && !s.Resurrect && (s.Attack || LureSettings.IsTaunt(s.Group, s.Code));

    /// <summary>Seçilebilir liste sırası.</summary>
    public static List<SkillView> Candidates(IReadOnlyList<SkillView> skills, IEnumerable<SkillRef> selected) =>
        SkillListLogic.Candidates(skills, IsLureSkillKind, selected.Select(r => r.SkillId));

    /// <summary>Liste satırının geçerlilik özeti.</summary>
    public static string SkillStatus(IReadOnlyList<SkillView> skills,
                                     IReadOnlyList<SkillRef> selected,
                                     bool normalAttack)
    {
        // With no live skill data, the shared no-data text replaces every count below, and only
        // the selected count is passed to it.
        if (skills.Count == 0) return SkillListLogic.NoLiveDataText(selected.Count, "beceri");
        // Distinct ids keep one skill listed twice from being counted twice as a lure skill.
        var lure = skills.Where(IsLureSkillKind).DistinctBy(s => s.Id).Count();
        var candidates = Candidates(skills, selected).Count;
        var text = $"Karakterde {skills.Count} beceri · seçilebilir Lure becerisi {candidates} · " +
                   $"Lure sırasında {selected.Count} beceri.";
        // If lure skills exist but candidates is zero, the text says all of them are queued. For
        // example, lure 3 and candidates 0 gives "Karakterin 3 Lure becerisinin hepsi sırada."
        if (lure == 0)
            text += " Soldaki liste boş: karakterde Lure becerisi yok (Lure becerisi = Media.pk2 SkillData'da "
                    + "'att' parametresi olan ya da Howling Shout ailesinden (…_TOUNT_…) etkin beceri).";
        else if (candidates == 0) text += $" Karakterin {lure} Lure becerisinin hepsi sırada.";
        // Selected refs the character does not know are counted and described, with 6 passed as
        // the limit to DescribeRefs.
        var missing = SkillListLogic.MissingFromCharacter(selected, skills);
        if (missing.Count > 0)
            text += $" Karakterin bilmediği {missing.Count} kayıtlı beceri atlanır: {SkillListLogic.DescribeRefs(missing, 6)}.";
        // An empty selection is only reported as workable when normal attack is on. Otherwise the
        // text says the lure cannot be saved.
        if (selected.Count == 0)
            text += normalAttack
                ? " Beceri yok: normal saldırıyla çekilir."
                : " Beceri yok ve normal saldırı kapalı: Lure kaydedilemez.";
        return text;
    }

    /// <summary>Merkez satırının etkin duruma göre gerçek metni.</summary>
    public static string CenterText(LureSettings c, BotSettings root)
    {
        // HasCustomCenter guards the null-forgiving reads of X, Y and Region. A region with bit
        // 0x8000 set, such as 0x8001, appends ", zindan".
        if (c.CenterMode == LureCenterMode.Custom)
            return c.HasCustomCenter
                ? $"Özel merkez: X:{c.X!.Value:0.0} Y:{c.Y!.Value:0.0} (bölge {c.Region}" +
                  $"{((c.Region!.Value & 0x8000) != 0 ? ", zindan" : string.Empty)})"
                : "Özel merkez seçili ama konum alınmadı: oyundayken 'Pozisyonu Al'.";
        var tr = root.Training;
        // An out-of-range ActiveIndex, such as -1 or one equal to Areas.Count, returns the
        // not-selected text instead of indexing the list.
        if (tr.ActiveIndex < 0 || tr.ActiveIndex >= tr.Areas.Count)
            return "Kasılma alanı merkezi: etkin alan seçili değil (Kasılma sekmesi).";
        var a = tr.Areas[tr.ActiveIndex];
        // Region, X and Y must all be set before the area center is shown. Region is only checked
        // and never printed.
        return a.Region is { } r && a.X is { } x && a.Y is { } y
            ? $"Kasılma alanı merkezi: '{a.Name}' X:{x:0.0} Y:{y:0.0} (alan menzili {a.Radius})"
            : $"Kasılma alanı '{a.Name}' merkezi alınmamış (Kasılma › Pozisyonu Al).";
    }

    /// <summary>Üstteki özet kartı — tam olarak neyin yapılacağını / neyin yapılmayacağını anlatır.</summary>
    public static string Summary(BotSettings root)
    {
        var c = root.Lure;
        // The disabled check runs before validation, so a disabled lure never reports its issues.
        if (!c.Enabled) return "Lure kapalı: çekme yapılmaz; saldırı eskisi gibi sürer.";
        var issues = new List<string>();
        // Validate collects problems using the root settings. Any collected issue replaces the
        // whole summary with the joined issue texts.
        c.Validate(issues, root);
        if (issues.Count > 0) return "Kaydedilemez — " + string.Join(" ", issues);
        var monsters = c.Monsters.Count;
        // The MP clause appears only when DangerMpPercent is above zero, and normal attack appears
        // only when UseNormalAttack is set.
        return $"Hazır (kaydedince): yarıçap {c.Radius}, merkez bölgesi {c.CenterRadius} birim · " +
               $"{monsters} tür/canavar · {c.Skills.Count} beceri" +
               $"{(c.UseNormalAttack ? " + normal saldırı" : string.Empty)} · bir turda {c.PullsPerTrip}, " +
               $"merkezde en çok {c.MaxAtCenter} · " +
               $"HP < %{c.DangerHpPercent}{(c.DangerMpPercent > 0 ? $" ya da MP < %{c.DangerMpPercent}" : string.Empty)} " +
               $"iken çekme yok · art arda {c.MaxFailures} başarısızlıkta durur.";
    }

    /// <summary>Son LURE karar satırları (yeniden → eskiye).</summary>
    public static List<LureDecisionRow> Decisions(IReadOnlyList<AttackLogView> log, int max = 12)
    {
        // A null log yields an empty list rather than an exception.
        if (log == null) return new List<LureDecisionRow>();
        var rows = new List<LureDecisionRow>();
        // The loop walks from the newest entry backward and stops after max matching rows. With
        // max 12, it returns the 12 newest lure decisions however long the log is.
        for (var i = log.Count - 1; i >= 0 && rows.Count < max; i--)
        {
            var e = log[i];
            // Only Decision entries whose Request starts with "Lure" under an ordinal comparison
            // are kept.
            if (e.Kind != AttackLogKind.Decision || !e.Request.StartsWith(DecisionPrefix, StringComparison.Ordinal)) continue;
            // Empty reason, note or origin and a missing target id are passed as null. The closing
            // note is always passed.
            var tip = ActionTraceText.Join(
                e.Reason.Length > 0 ? "kural: " + e.Reason : null,
                e.Note.Length > 0 ? e.Note : null,
                e.TargetId is { } id ? $"hedef kimliği {id}" : null,
                e.Origin.Length > 0 ? "kaynak: " + e.Origin : null,
                "karar satırı: oyuna istek değildir");
            // The row's Result column is filled from the entry's Server field.
            rows.Add(new LureDecisionRow(e.Id, e.Local, e.Request, e.Target, e.Server, tip));
        }
        return rows;
    }

    /// <summary>Çevredeki canlı canavarlar (karakterden uzaklığa göre).</summary>
    public static List<LureNearbyMonster> Nearby(WorldSnapshot w)
    {
        // A null snapshot or a missing character yields an empty list.
        var me = w?.Character;
        if (me is null) return new List<LureNearbyMonster>();
        // Distance is measured on X and Y only. Each RefId keeps its nearest living instance, so
        // two 1234s at 80 and 300 give one row at 80. Ties in distance are ordered by RefId.
        return w!.Entities
            .Where(e => e.Kind == "Monster" && !e.Dead && e.RefId != 0)
            .Select(e => new LureNearbyMonster(
                e.RefId, e.Name, e.Rarity, e.Level,
                Math.Sqrt(Math.Pow(e.X - me.X, 2) + Math.Pow(e.Y - me.Y, 2))))
            .GroupBy(m => m.RefId)
            .Select(g => g.OrderBy(m => m.Distance).First())
            .OrderBy(m => m.Distance).ThenBy(m => m.RefId)
            .ToList();
    }

    /// <summary>Satır aynı mı — seçim yeniden atandığında TextBox'ın elindeki metin silinmesin diye.</summary>
    public static bool SameRow(LureMonsterRow a, LureMonsterRow b) =>
        a.Index == b.Index && ReferenceEquals(a.Rule, b.Rule) && a.Name == b.Name;

    /// <summary>Hedef seçimi seçenekleri.</summary>
    public static IReadOnlyList<LurePriorityChoice> Priorities { get; } = new[]
    {
        new LurePriorityChoice(LurePriority.NearestCenter, "Merkeze en yakın",
            "Merkeze en yakın uygun canavar: kısa yürüyüş, hızlı dönüş."),
        new LurePriorityChoice(LurePriority.ClosestToCharacter, "Bana en yakın", "Karaktere en yakın uygun canavar."),
        new LurePriorityChoice(LurePriority.FarthestFromCenter, "Merkeze en uzak",
            "Yarıçapın dış halkasındaki uygun canavar önce."),
        new LurePriorityChoice(LurePriority.ListOrder, "Listedeki sıra",
            "Çekme listesinde üstteki tür/canavar önce; eşitlikte karaktere en yakın."),
    };
}
