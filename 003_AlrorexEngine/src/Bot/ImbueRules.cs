/*
 * Decides whether the selected imbue should be cast now, and tracks failures in a shared
 * ImbueState. Decide resolves the selection through ImbueCatalog and then tests in a fixed order:
 * a same-family buff already active, a foreign buff in the same overlap group, suspension,
 * backoff, per-family cooldown, weapon, maximum MP and current MP. The first match returns Skip or
 * Active with a reason and rule tag; otherwise the result is Cast. OnResult writes the counters
 * and timestamps these checks read, so it must get every cast result with the same state.
 */
using Alrorex.GameData;
using Alrorex.Shared.Bot;

namespace Alrorex.Engine.Bot;

/// <summary>
/// El yakma kuralları: oyunun kendi SkillDataEx.txt'indeki verilerden türer,
/// elle listelenmez. Etki = GroupID + Param1.
/// </summary>
internal static class ImbueRules {
    /// <summary>
    /// Consecutive failures that start the SuspendMs pause, after which the failure counter
    /// restarts at zero.
    /// </summary>
    public const int MaxFailures = 5;
    public const int SuspendMs = 60_000;
    public const int BaseBackoffMs = 2_000;
    /// <summary>
    /// Fixed backoff used in place of the exponential one when the error code is 12.
    /// </summary>
    public const int BusyBackoffMs = 800;
    public const int MaxBackoffMs = 30_000;
    public const int MinIntervalMs = 1_500;

    /// <summary>
    /// Aynı etkiyi tekrar atmadan önce geçmesi gereken zaman. Süre yerel tabloda
    /// (ReuseDelay / BuffDuration) durur.
    /// </summary>
    public static long IntervalMs(RefSkill s) => Math.Max(MinIntervalMs, s.ReuseMs > 0 ? s.ReuseMs : s.BuffDurationMs ?? 0);

    /// <summary>Seçim olduğu gibi SEÇİMİNE uygulanır; bir şey bulmaz, kimsesiz bıraktırmaz.</summary>
    public static ImbueDecision Decide(RefData refs, SkillRef? selected, ImbueInputs input, ImbueState state, long now) {
        var off = (skill: (RefSkill?)null, rule: "off", why: "el yakma kapalı");
        if (selected == null) return new(ImbueStep.Off, null, off.why, off.rule);
        var res = ImbueCatalog.Resolve(refs, selected.SkillId, input.Learned);
        switch (res.Kind) {
            case ImbueResolutionKind.UnknownSkill:
                return new(ImbueStep.Skip, null, $"kayıtlı el yakma Media.pk2'de yok ({selected.Name}, kimlik {selected.SkillId})", "unknown");
            case ImbueResolutionKind.NotImbue:
                return new(ImbueStep.Skip, res.Selected, $"kayıtlı beceri el yakma değil ({res.Selected.Name}, kimlik {selected.SkillId})", "not-imbue");
            case ImbueResolutionKind.NotLearned:
                return new(ImbueStep.Skip, res.Selected, $"karakter bu el yakma ailesini bilmiyor ({res.Selected.Name}, aile {res.Selected.GroupId})", "not-learned");
            case ImbueResolutionKind.Disabled:
                return new(ImbueStep.Skip, res.Effective, $"el yakma oyunda kapalı ({res.Effective.Name} sv{res.Effective.Level})", "disabled");
        }
        var eff = res.Effective;

        // Buff ids with no table entry are dropped by OfType, so they never count as active or
        // foreign.
        var buffs = input.BuffSkillIds.Select(refs.Skill).OfType<RefSkill>().ToList();
        // Etki denetimi, başka ailesinin etkisine de uyar; etki SEVİYESİ tablodan
        // gelir, yan beceri çeviriminden değil.
        if (buffs.FirstOrDefault(b => ImbueCatalog.SameFamily(eff, b)) is { } same) {
            return new(ImbueStep.Active, eff, $"etkin ({same.Name} sv{same.Level} buff listesinde)", "active");
        }
        // Karakterin öğrenmediği bir ailenin aynı çakışma grubundaki etkisi
        // üzerine atılmaz.
        var learnedFamilies = input.Learned.Select(l => refs.Skill(l.SkillId)).OfType<RefSkill>()
            .Where(s => s.IsImbueBuff).Select(s => s.GroupId).ToHashSet();
        // Overlap 0 skips this check. A buff blocks only if it is an imbue in the same overlap
        // group whose family matches none of the learned imbue skills.
        if (eff.Overlap != 0 && buffs.FirstOrDefault(b => b.IsImbueBuff && b.Overlap == eff.Overlap && !learnedFamilies.Contains(b.GroupId)) is { } foreign) {
            return new(ImbueStep.Skip, eff, $"başka kaynaklı el yakma etkin ({foreign.Name}, öğrenilmemiş aile {foreign.GroupId}); üzerine atılmadı", "foreign");
        }
        // Remaining time is rounded up to whole seconds, so 1 ms left shows 1 and 1001 ms shows 2.
        if (now < state.SuspendedUntil) return new(ImbueStep.Skip, eff, $"art arda {MaxFailures} başarısızlık: {(state.SuspendedUntil - now + 999) / 1000} sn ara", "suspended");
        if (now < state.BlockedUntil) return new(ImbueStep.Skip, eff, $"başarısızlık sonrası bekleme ({state.BlockedUntil - now} ms)", "backoff");
        // Cooldown is per family. With ReuseMs 0 and BuffDurationMs 20000, a recast waits 20000 ms
        // after the last success; with neither value set, the 1500 ms floor applies.
        if (state.LastSuccessTick.TryGetValue(eff.GroupId, out long last) && now - last < IntervalMs(eff)) {
            return new(ImbueStep.Skip, eff, $"bekleme süresi dolmadı ({IntervalMs(eff) - (now - last)} ms)", "cooldown");
        }
        if (!ImbueCatalog.WeaponFits(eff, input.WeaponType, out var fits)) {
            return new(ImbueStep.Skip, eff, $"kuşanılmış silah uymuyor (silah türü {input.WeaponType}; ister: {string.Join("/", fits)})", "weapon");
        }
        // En çok MP bile el yakmanın MP'sine yetmiyorsa atılmaz.
        if (input.MaxMp is { } cap && cap < eff.ConsumeMp) return new(ImbueStep.Skip, eff, $"en çok MP bile yetmiyor ({cap} < {eff.ConsumeMp})", "max-mp");
        if (input.Mp < eff.ConsumeMp) return new(ImbueStep.Skip, eff, $"MP yetersiz ({input.Mp} < {eff.ConsumeMp})", "mp");
        return new(ImbueStep.Cast, eff, res.LevelChanged ? $"kayıtlı sv{res.Selected.Level} yerine öğrenilmiş sv{eff.Level}" : "etkin değil", "cast");
    }

    /// <summary>Sonuçta false: uzun ara yok. true: art arda başarısızlık eşiği aşıldı, uzun ara başladı.</summary>
    public static bool OnResult(ImbueState state, RefSkill skill, bool success, int? errorCode, long now) {
        if (success) {
            state.Successes++;
            state.Failures = 0;
            state.BlockedUntil = 0;
            // Keyed by GroupId, so every level of a family shares one cooldown in Decide.
            state.LastSuccessTick[skill.GroupId] = now;
            return false;
        }
        state.Failures++;
        // The shift is capped at 10 to avoid overflow. Failures 1 to 4 give 2000, 4000, 8000 and
        // 16000 ms; a fifth would give 32000, clamped to 30000.
        int backoff = errorCode == 12 ? BusyBackoffMs : Math.Min(MaxBackoffMs, BaseBackoffMs << Math.Min(state.Failures - 1, 10));
        state.BlockedUntil = now + backoff;
        // At MaxFailures the 60 s suspension is set on top of BlockedUntil, and Failures resets so
        // a new streak is counted afterwards.
        if (state.Failures < MaxFailures) return false;
        state.SuspendedUntil = now + SuspendMs;
        state.Failures = 0;
        return true;
    }
}
