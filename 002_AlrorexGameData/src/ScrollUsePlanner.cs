using Alrorex.Shared.Game;

namespace Alrorex.GameData;

/// <summary>Scroll/aura usage decisions — pure, no I/O.
///
/// <para>Decision order: reference data → unmapped → structurally unsupported / indeterminate
/// group → disabled → no bag data → not in bag → memory (pending/blocked) → conflict → cooldown
/// → ready. The planner never invents a level/duration and never treats accepted ≠ effective;
/// in-flight reservations belong to the executor (Worker's <c>ScrollUseCoordinator</c>) and are
/// NOT visible here — that invisibility is stated, not guessed around.</para></summary>
public sealed record ScrollUseInput
{
    /// <summary>
    /// Kept apart from Item so the unmapped message can still cite the id when the join found
    /// nothing.
    /// </summary>
    public required uint ItemId { get; init; }

    /// <summary>Join result: null <c>Item</c> = unmapped item id.</summary>
    public ScrollItem? Item { get; init; }

    /// <summary>References are still loading — no mapping claims yet.</summary>
    public bool RefsLoaded { get; init; } = true;

    public bool Enabled { get; init; } = true;

    /// <summary>Live bag quantity for <see cref="ItemId"/>; null = no live data (ended character /
    /// pre-Bag socket client). Independent of applicability — add uses it too.</summary>
    public int? BagAmount { get; init; }

    /// <summary>The complete active-buff basis — unmodelled actives were filtered out UPSTREAM
    /// (<see cref="ScrollCompatibility.Modelled"/>), and a basis that needed them is Unverified,
    /// never evaluated over this list.</summary>
    public IReadOnlyList<ActiveBuffRef> ActiveBuffs { get; init; } = Array.Empty<ActiveBuffRef>();

    /// <summary>The executor's memory, or null = not available in this view (stale Worker).</summary>
    public IReadOnlyList<ScrollUseView>? Memory { get; init; }

    /// <summary>
    /// Supplied by the caller so Evaluate stays free of clock reads; it is only compared with the
    /// executor's RetryAfterUtc, so both must be UTC.
    /// </summary>
    public DateTime NowUtc { get; init; }
}

public sealed record ScrollUseDecision(ScrollUseStatus Status, string Short, string Detail)
{
    /// <summary>
    /// True only for Ready; Pending, Waiting, Conflict and every other status mean no use on this
    /// pass.
    /// </summary>
    public bool WillUse => Status == ScrollUseStatus.Ready;

    /// <summary>The rule that produced this decision — explicit, never inferred from the prose.</summary>
    public ScrollBasis Basis { get; init; }

    /// <summary>Evidence citations: buff <i>names</i> (not count) — the one string the UI shows.</summary>
    public IReadOnlyList<string> Buffs { get; init; } = Array.Empty<string>();
}

public static class ScrollUsePlanner
{
    public const string StateRefsLoading = "referans verisi yükleniyor";
    public const string StateUnmapped = "eşleme yok — kullanılmaz";
    public const string StateDisabled = "kapalı";
    public const string StateNoLiveData = "canlı veri yok";
    public const string StateNotInBag = "çantada yok";
    public const string StateWillUse = "kullanılacak";

    /// <summary>
    /// Invariant culture keeps the 24-hour digits, e.g. 14:05:09, the same whatever the UI culture
    /// is.
    /// </summary>
    static string Local(DateTime utc) => utc.ToLocalTime().ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The executor's unacknowledged-send reason starts with this prefix; strip it for
    /// the planner's own reason prefixes.</summary>
    static string ReasonCore(string reason) =>
        reason.StartsWith("yanıt belirsiz: ", StringComparison.Ordinal)
            ? reason["yanıt belirsiz: ".Length..]
            : reason;

    /// <summary>
    /// The first matching rule wins and every return is final, so reordering the checks changes
    /// which status a player sees.
    /// </summary>
    public static ScrollUseDecision Evaluate(ScrollUseInput input)
    {
        // Must come before the Item check: a null Item during loading would otherwise be reported
        // as unmapped.
        if (!input.RefsLoaded)
            return new(ScrollUseStatus.RefsLoading, StateRefsLoading, "Referans verisi (Media.pk2) henüz yüklenmedi; eşleme yapılmadı.");

        var item = input.Item;
        if (item is null)
            return new(ScrollUseStatus.Unmapped, StateUnmapped,
                $"Eşya {input.ItemId} → buff becerisi eşlemesi Media.pk2'de yok; motor bu ürünü hiç kullanmaz.");

        var support = item.Support;
        var baseText =
            $"{item.Name} (eşya {item.ItemId}, {item.ItemCode}) → beceri {item.SkillId} {item.SkillCode}; " +
            $"Basic_Group {item.SkillGroup}; " +
            $"Action_Overlap {ScrollCompatibility.Ov(item.Overlap)}; etki {item.EffectText}; " +
            $"aile {support.Family}" + (item.ConsumableNbuf
                ? "; \"nbuf\" parametresi var (anlamı doğrulanmadı)."
                : ".");

        // Registry support gate — unsupported families are catalogued as data but NEVER
        // considered for use.
        if (!support.Supported)
            return new(ScrollUseStatus.Unsupported, $"desteklenmiyor: {support.Family} — kullanılmaz",
                $"{baseText}\nDesteklenmiyor: {support.Reason}. " +
                "Katalogda görünmesi otomatik kullanım için yeterli değildir." +
                (ScrollCompatibility.ItemLevel(item.Identity) is { } lc ? $"\nAyrıca {lc.Short}: {lc.Detail}" : string.Empty))
            {
                // Earlier returns leave Basis at its default; only the support, group and
                // compatibility paths set it.
                Basis = ScrollBasis.Insufficient
            };

        // Indeterminate group: unusable but shown with the exact inspected fact.
        if (ScrollCompatibility.ItemLevel(item.Identity) is { } levelBlocked)
            return new(ScrollUseStatus.NoGroupData, $"{levelBlocked.Short} — kullanılmaz",
                baseText + "\n" + levelBlocked.Detail)
            {
                Basis = ScrollBasis.Insufficient
            };

        // Sits after the support gates, so a disabled item that is also unsupported still reports
        // the support reason.
        if (!input.Enabled) return new(ScrollUseStatus.Disabled, StateDisabled, baseText);

        // A null amount is not treated as zero: no live data and an empty bag get different
        // statuses.
        if (input.BagAmount is not int bag)
            return new(ScrollUseStatus.NoLiveData, StateNoLiveData, baseText + "\nCanlı çanta verisi yok.");
        // A zero or negative amount both count as not in the bag.
        if (bag <= 0) return new(ScrollUseStatus.NotInBag, StateNotInBag, baseText);

        // Memory is the executor's state — unavailable in this view (null), never "empty".
        var staleNote = input.Memory is null
            ? "\nMotorun kullanım belleği bu görüntüde yok (eski Worker): bekleyen/engellenen kullanım ekranda görünmez."
            : "";
        // An absent memory is read as empty only for matching; staleNote still marks Conflict,
        // Unverified and Ready details.
        var mem = input.Memory ?? Array.Empty<ScrollUseView>();

        // This exact product's own memory first.
        var self = mem.FirstOrDefault(m => m.ItemId == item.ItemId);
        // Only the first memory entry for this item id is read; with no entry, all three checks
        // fall through.
        if (self?.State == ScrollUseState.Failed)
            return new(ScrollUseStatus.Blocked, $"bu oturumda kullanılmaz: {self.Reason}",
                baseText + "\n" + self.Detail);
        if (self?.State == ScrollUseState.RequestAttempted)
            return new(ScrollUseStatus.Pending, "bekliyor: kullanım sürüyor",
                $"{baseText}\nKullanım isteği {Local(self.AttemptUtc)}: {self.Detail}") { Buffs = [self.Name] };
        if (self?.State == ScrollUseState.Ambiguous)
            return new(ScrollUseStatus.Pending,
                $"bekliyor: belirsiz kullanım ({ReasonCore(self.Reason)})",
                $"{baseText}\nSon kullanım {Local(self.AttemptUtc)}: {self.Detail}") { Buffs = [self.Name] };

        // A DIFFERENT in-flight/indeterminate product with the same exclusivity group may be the
        // very buff we need — never start a second exclusive cast against it.
        var sibling = mem.FirstOrDefault(m => m.ItemId != item.ItemId
            && (m.State is ScrollUseState.RequestAttempted or ScrollUseState.Ambiguous)
            && ((m.SkillId == item.SkillId) // the same buff skill ALWAYS excludes itself
                || (ScrollUsePlanner.Defined(item.SkillGroup) && m.SkillGroup == item.SkillGroup)
                || (item.Overlap != 0 && m.Overlap == item.Overlap)));
        if (sibling is not null)
        {
            // Same priority as the filter: same skill first, then a defined group, then a non-zero
            // overlap. Overlap 0 never matches.
            var basis = sibling.SkillId == item.SkillId ? "buff"
                : ScrollUsePlanner.Defined(item.SkillGroup) && sibling.SkillGroup == item.SkillGroup ? "grup"
                : "çakışma grubu";
            return new(ScrollUseStatus.Pending, $"bekliyor: {sibling.Name} belirsiz (aynı {basis})",
                $"{baseText}\n{sibling.Name} (eşya {sibling.ItemId}; aynı {basis}) kullanımı {Local(sibling.AttemptUtc)} " +
                $"itibarıyla belirsiz ({sibling.Reason}); o buff açılmış olabilir, bu ürün beklenir.") { Buffs = [sibling.Name] };
        }

        // Compatibility against present effects — possibly usable after stated verification.
        var compat = ScrollCompatibility.Decide(item, input.ActiveBuffs);
        // Only Conflict and Unverified stop here; every other verdict goes on to the retry check
        // and keeps compat's Basis and Buffs.
        switch (compat.Verdict)
        {
            case ScrollVerdict.Conflict:
                return new(ScrollUseStatus.Conflict, $"{compat.Short} — bekler",
                    $"{baseText}\n{compat.Detail}{staleNote}") { Basis = compat.Basis, Buffs = compat.Buffs };
            case ScrollVerdict.Unverified:
                return new(ScrollUseStatus.Unverified, $"{compat.Short} — kullanılmaz",
                    $"{baseText}\n{compat.Detail}{staleNote}") { Basis = compat.Basis, Buffs = compat.Buffs };
        }

        // Confirmed use (or refused) with a deadline: the executor's retry timer, shown when
        // Worker supplies it.
        if (self?.RetryAfterUtc is { } retry && retry > input.NowUtc)
        {
            // Confirmed → cooldown; refused/indeterminate → the executor's retry timer
            // (real, but not a cooldown claim).
            if (self.State != ScrollUseState.Confirmed)
                return new(ScrollUseStatus.Waiting, $"bekliyor: {self.Reason}; yeniden {Local(retry)}",
                    $"{baseText}\n{self.Detail}\nYeniden deneme {Local(retry)}.")
                {
                    Basis = compat.Basis, Buffs = compat.Buffs
                };
            // An acknowledged use turns the deadline into a usage interval. The comparison is
            // strict, so a deadline equal to NowUtc has already passed.
            return new(ScrollUseStatus.Waiting, $"kullanıldı {Local(self.AttemptUtc)}; aralık {Local(retry)}'e kadar",
                $"{baseText}\n{self.Detail}\nKullanım aralığı {Local(retry)}'de dolar.")
            {
                Basis = compat.Basis, Buffs = compat.Buffs
            };
        }

        // An empty compat.Short gives the plain label. Otherwise it is appended, e.g.
        // "kullanılacak (X)".
        var extra = compat.Short.Length == 0 ? StateWillUse : $"kullanılacak ({compat.Short})";
        return new(ScrollUseStatus.Ready, extra, $"{baseText}\n{compat.Detail}{staleNote}")
        {
            Basis = compat.Basis, Buffs = compat.Buffs
        };
    }

    /// <summary>A skill group counts only when it is non-empty and not the "xxx" placeholder.</summary>
    internal static bool Defined(string group) => group.Length > 0 && group != "xxx";
}
