// RO-S scroll / active buff compatibility model. Every verdict carries its
// evidentiary basis. Conflicts come from an identical skill, a shared
// Basic_Group or an equal non-zero Action_Overlap. Otherwise verdicts come
// from one of three sources, most preferred first:
//
//   1. DIRECT observation — the exact scroll↔active pair was observed
//      together in the recorded game traffic;
//   2. DERIVED DATA RULE — R1: the pair's overlap classes were observed
//      together with no early drop; R2: distinct non-zero overlaps with no
//      shared byte, both within the rule's scope classes. These verdicts are
//      data-derived reasoning, stated as such and never labelled as observed;
//   3. INSUFFICIENT data — no observation, no applicable derived rule:
//      verdict Unverified, with a reason naming what is missing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alrorex.GameData;

/// <summary>Verdict for an item against a set of active buffs, with the buffs
/// the verdict names and its <see cref="Basis"/>.</summary>
public sealed record ScrollDecision(
    ScrollVerdict Verdict, string Short, string Detail, IReadOnlyList<string> Buffs)
{
    public ScrollBasis Basis { get; init; }
}

public static class ScrollCompatibility
{
    /// <summary>Note on the same buff being added again, from the observed records.</summary>
    public const string SameSkillNote =
        "Kayıt: beceri buff'larında aynı beceri yeniden eklenince eski " +
        "jeton 2.212 olayın 2.211'inde aynı anda kalktı (değiştirme); " +
        "tüketilebilir ürünlerde aynı buff'ın yeniden kullanımı kayıtlarda yok.";

    /// <summary>Note on a shared Basic_Group or Overlap, from the observed records.</summary>
    public const string SameGroupNote =
        "Kayıtlarda aynı Basic_Group'tan ya da aynı Overlap'tan farklı iki beceri hiç birlikte " +
        "görülmedi ve biri açıkken diğerinin eklendiği olay yok: sunucunun reddettiği mi, " +
        "değiştirdiği mi görülmedi. Ürün harcanmasın diye beklenir.";

    /// <summary>
    /// True when any non-zero byte of a appears in any byte position of b. Position is ignored:
    /// 0x0201 and 0x0105 share 0x01. Zero bytes never match, so 0x0102 and 0x0300 share nothing,
    /// and an a of 0 always gives false.
    /// </summary>
    public static bool ShareByte(int a, int b)
    {
        for (var i = 0; i < 4; i++)
        {
            // The mask keeps one byte even when a is negative and >> sign-extends.
            int v = (a >> (8 * i)) & 0xFF;
            // A zero byte is unused space, not a class. Counting it would make almost any two
            // small values look related.
            if (v == 0) continue;
            for (var j = 0; j < 4; j++)
                if (((b >> (8 * j)) & 0xFF) == v) return true;
        }
        return false;
    }

    /// <summary>Decimal with the raw byte written out when it lies outside 0..255
    /// (a 4-byte value is not always an overlap class).</summary>
    public static string Ov(int v)
        => v is >= 0 and <= 255 ? v.ToString(System.Globalization.CultureInfo.InvariantCulture) : $"{v} (0x{v:X})";

    /// <summary>
    /// An empty group and "xxx" mean no group, so two such skills never conflict here. Matching is
    /// ordinal and case-sensitive.
    /// </summary>
    static bool SameGroup(string a, string b)
        => a.Length > 0 && a != "xxx" && string.Equals(a, b, StringComparison.Ordinal);

    /// <summary>Item-level verdict: Unverified when the scroll's buff skill has no
    /// conflict group (Action_Overlap 0); otherwise null, and the verdicts against
    /// the active buffs decide.</summary>
    public static ScrollDecision? ItemLevel(BuffIdentity scroll)
    {
        // Because Combine checks this first, a scroll with Overlap 0 is Unverified even when
        // nothing is active, not compatible.
        if (scroll.Overlap == 0)
        {
            return new ScrollDecision(ScrollVerdict.Unverified,
                "doğrulanmadı: çakışma grubu yok",
                $"{scroll.Name}: buff becerisi {scroll.SkillId} için Action_Overlap 0 " +
                "(çakışma grubu verisi yok); hangi buff'la çakıştığı bilinmiyor.",
                Array.Empty<string>())
            { Basis = ScrollBasis.Insufficient };
        }
        return null;
    }

    /// <summary>Verdict for one scroll against ONE active buff resolved through the
    /// reference data; a buff whose skill is missing from the reference is
    /// Unverified.</summary>
    public static ScrollPairDecision Pair(BuffIdentity scroll, ActiveBuffRef active)
    {
        var skill = active.Ref;
        // A skill missing from the reference has no group or overlap to compare. It is reported as
        // Unverified rather than treated as having Overlap 0.
        if (skill is null)  // the partner is missing from media.pk2
            return new(ScrollVerdict.Unverified, ScrollBasis.Insufficient,
                "referansta yok",
                $"Açık buff'ın becerisi {active.SkillId} referans verisinde (Media.pk2) yok; " +
                $"çakışma grubu bilinmiyor.");
        return Pair(scroll, BuffIdentity.Of(skill));
    }

    /// <summary>Verdict for one scroll against ONE active buff: an identical skill id,
    /// a shared Basic_Group or an equal non-zero overlap conflicts; then observed
    /// records decide; and only then the derived data rules. Overlap 0 is never a
    /// basis by itself, and a pair lacking the evidence carries Unverified with
    /// its reason.</summary>
    public static ScrollPairDecision Pair(BuffIdentity s, BuffIdentity b)
    {
        // Ov prints values outside 0..255 with their hex form, so a multi-byte overlap stays
        // readable in the text.
        string pair = $"scroll {s.Name} (beceri {s.SkillId}, Overlap {Ov(s.Overlap)}) / " +
                      $"açık {b.Name} (beceri {b.SkillId}, Overlap {Ov(b.Overlap)})";
        // The identity and group checks run before any evidence lookup. An observed or rule-based
        // pairing can never override a conflict.
        if (b.SkillId == s.SkillId)
            return new(ScrollVerdict.Conflict, ScrollBasis.SameGroup, "aynı buff",
                $"Aynı buff açık ({pair}); süresi bitince kullanılır. {SameSkillNote}");
        if (SameGroup(b.Group, s.Group))
            return new(ScrollVerdict.Conflict, ScrollBasis.SameGroup, "aynı grup",
                $"Aynı Basic_Group ({b.Group}; aynı buff'ın başka seviyesi) açık ({pair}). {SameGroupNote}");
        // Both overlaps at 0 would otherwise match. 0 means no conflict group, so it must not
        // create a conflict.
        if (s.Overlap != 0 && b.Overlap == s.Overlap)
            return new(ScrollVerdict.Conflict, ScrollBasis.SameGroup, "aynı çakışma grubu",
                $"Aynı çakışma grubu (Action_Overlap {Ov(b.Overlap)}) açık ({pair}). " +
                $"Kaynak: OasisBot ItemSkillInUse eşitlik kuralı. {SameGroupNote}");
        // The scroll's skill id comes first and the active buff's second.
        var observation = ScrollEvidence.Exact(s.SkillId, b.SkillId);
        if (observation is not null)
            return new(ScrollVerdict.Compatible, ScrollBasis.ObservedTogether,
                "birlikte görüldü",
                $"Birlikte gözlendi: bu çift eski kayıtta aynı oyuncuda görüldü — {observation.Where} " +
                $"({observation.KindText}; toplam {observation.Count:N0} kez). {pair}. " +
                "Kanıt türü: 23 eski oyun kaydı (29.11.2026 16:44 – 01.12.2026 04:58), ürünün kendi " +
                "ayrıştırıcısıyla çevrimdışı yeniden oynatıldı (çevredeki oyuncular dahil; canlı tüketim değildir).");
        // R1: both overlap classes were observed together without an early drop.
        // The class is Action_Overlap; the skill id stands in when it is 0.
        var cls = ScrollEvidence.Class(ScrollEvidence.ClassOf(s), ScrollEvidence.ClassOf(b));
        if (cls is not null)
        {
            // A class pair with an early drop stops here as Unverified. It does not fall through
            // to R2, even if R2 would accept the overlaps.
            if (!cls.Early)
                return new(ScrollVerdict.Compatible, ScrollBasis.DataRule, "genel kural",
                    $"Genel veri kuralı R1 (sınıf çifti): {ScrollEvidence.ClassText(s)} ile " +
                    $"{ScrollEvidence.ClassText(b)} sınıfları kayıtta birlikte görüldü — {cls.Seen.Where}, " +
                    $"ilk çift beceri {cls.SkillA} + {cls.SkillB} ({cls.Seen.KindText}; sınıf çiftinde " +
                    $"toplam {cls.Seen.Count:N0} kez); bu ürün çifti doğrudan görülmedi. {pair}. " +
                    "R1 kapsamı: kayıtta birlikte görülen ve erken kalkma işareti olmayan sınıf çiftleri " +
                    "(sınıf = Action_Overlap; 0 ise beceri kimliği). Temel: kayıtlarda aynı ≠0 Overlap'lı " +
                    "farklı iki beceri hiç birlikte görülmedi (çakışmanın anahtarı sınıftır); Premium PLUS " +
                    "(Overlap 0) açıkken 56.190 ekleme olayında Premium erken kalkmadı.");
            return new(ScrollVerdict.Unverified, ScrollBasis.Insufficient,
                "kayıtta çelişkili",
                $"Bu sınıf çiftinde ({ScrollEvidence.ClassText(s)} / {ScrollEvidence.ClassText(b)}) kayıtta " +
                $"açık buff'ın erken kalktığı görüldü; genel kural uygulanmaz ({pair}).");
        }
        // An active buff without a conflict group has no rule beyond observation.
        if (b.Overlap == 0)
            return new(ScrollVerdict.Unverified, ScrollBasis.Insufficient,
                "birlikte görülmedi",
                $"Açık buff'ın Action_Overlap'ı 0 (çakışma grubu verisi yok) ve bu çift/sınıf " +
                $"kayıtta birlikte görülmedi ({pair}); genel kural yok.");
        // Overlaps sharing any byte fall outside the general rule.
        if (ShareByte(b.Overlap, s.Overlap))
            return new(ScrollVerdict.Unverified, ScrollBasis.Insufficient,
                "kısmen ortak grup",
                $"Çakışma grupları kısmen ortak (Overlap {Ov(s.Overlap)} / {Ov(b.Overlap)}: ortak bayt) ve kayıtta birlikte görülmedi ({pair}). " +
                "OasisBot kaynağı Overlap'ın bit eşlemi olabileceğini not eder: genel kural kapsamı dışında.");
        // Here b.Overlap is non-zero and the two values share no non-zero byte, so they are
        // distinct classes. Both must still lie in R2's scope.
        if (ScrollEvidence.InRule2(s.Overlap) && ScrollEvidence.InRule2(b.Overlap))
        {
            return new(ScrollVerdict.Compatible, ScrollBasis.DataRule, "genel kural",
                $"Genel veri kuralı R2 (farklı sınıf): Overlap {Ov(s.Overlap)} / {Ov(b.Overlap)} " +
                $"farklı, ortak baytsız; ikisi de kapsam sınıflarında. " +
                $"Bu çift ve sınıf çifti kayıtta doğrudan görülmedi. {pair}. {ScrollEvidence.Rule2Scope}");
        }
        return new(ScrollVerdict.Unverified, ScrollBasis.Insufficient,
            "birlikte görülmedi",
            $"Genel kuralın kapsamı dışında: Overlap {Ov(s.Overlap)} ile {Ov(b.Overlap)} kayıtta " +
            $"birlikte görülmedi ve en az biri R2 kapsam sınıflarında değil ({pair}).");
    }

    /// <summary>Verdict of one item against the FULL active set, each active buff
    /// resolved through the reference data: the item conflicts if ANY active buff
    /// conflicts, is Unverified if any pair lacks sufficient data, and with no buff
    /// the item is compatible. Every detail line pairs one buff with its own basis
    /// and reason.</summary>
    public static ScrollDecision Decide(BuffIdentity scroll,
        IEnumerable<ActiveBuffRef> active)
        => Combine(scroll, active.Select(a => (
            name: a.Ref?.Name ?? $"beceri {a.SkillId}",
            pair: Pair(scroll, a))));

    /// <summary>Decision against already decoded identities. Shares Pair/Combine with
    /// the reference-resolved Decide, so the verdict cannot differ from a direct
    /// pair check.</summary>
    public static ScrollDecision DecideAgainst(BuffIdentity scroll,
        IEnumerable<BuffIdentity> active)
        => Combine(scroll, active.Select(b => (name: b.Name, pair: Pair(scroll, b))));

    /// <summary>Decide for the item's buff identity.</summary>
    public static ScrollDecision Decide(ScrollItem item,
        IEnumerable<ActiveBuffRef> active)
        => Decide(item.Identity, active);

    /// <summary>
    /// Precedence is conflict, then Unverified, then compatible. One conflicting buff outweighs any
    /// number of compatible or unverified ones.
    /// </summary>
    static ScrollDecision Combine(BuffIdentity scroll,
        IEnumerable<(string name, ScrollPairDecision pair)> pairs)
    {
        // A scroll without a conflict group is Unverified whatever is active.
        if (ItemLevel(scroll) is { } itemNone) return itemNone;
        // The Select passed in is lazy. Materialising once runs Pair exactly once per active buff,
        // and only after the item-level check, so a scroll with Overlap 0 never reaches Pair.
        var list = pairs.ToList();

        // ① Any conflicting pair ⇒ the item conflicts.
        var conflicts = list.Where(p => p.pair.Verdict == ScrollVerdict.Conflict).ToList();
        // The short text names only the first conflict; the detail lists all of them. Names are
        // deduplicated because two buffs can resolve to the same name.
        if (conflicts.Count > 0)
            return new ScrollDecision(ScrollVerdict.Conflict,
                $"çakışıyor: {conflicts[0].name} ({conflicts[0].pair.Reason})",
                string.Join("\n", conflicts.Select(c => "• " + c.name + ": " + c.pair.Detail)),
                conflicts.Select(c => c.name).Distinct().ToList())
            { Basis = ScrollBasis.SameGroup };

        // ② No conflict, but at least one buff's pair lacks sufficient data ⇒ Unverified.
        var unverified = list.Where(p => p.pair.Verdict == ScrollVerdict.Unverified).ToList();
        if (unverified.Count > 0)
            return new ScrollDecision(ScrollVerdict.Unverified,
                $"doğrulanmadı: {unverified[0].name} ({unverified[0].pair.Reason})",
                string.Join("\n", unverified.Select(c => "• " + c.name + ": " + c.pair.Detail)),
                unverified.Select(c => c.name).Distinct().ToList())
            { Basis = ScrollBasis.Insufficient };

        // ③ Remaining possibilities: no buff at all ⇒ compatible with no basis;
        //    every buff compatible ⇒ compatible with the strongest basis present.
        if (list.Count == 0)
            return new(ScrollVerdict.Compatible, "",
                "Açık buff yok: birlikte kullanım dayanağı gerekmez.",
                Array.Empty<string>()) { Basis = ScrollBasis.None };
        // One entry per buff name, with its highest basis.
        var byBuff = list
            .GroupBy(p => p.name)
            .Select(g => g.OrderByDescending(x => x.pair.Basis).First())
            .ToList();
        // If even one buff rests only on a derived rule, the whole decision is labelled DataRule.
        // A mixed set is therefore never reported as observed. ObservedTogether is used only when
        // no pair relied on a rule.
        var top = list.Any(p => p.pair.Basis == ScrollBasis.DataRule)
            ? ScrollBasis.DataRule : ScrollBasis.ObservedTogether;
        // The detail pairs every buff with its OWN basis and reason.
        string Part(string label, List<string> names)
            => names.Count == 0 ? "" : label + ": " + string.Join(", ", names.Take(2)) + (names.Count > 2 ? $" +{names.Count - 2}" : "");
        // Each group shows at most two names, then a count: four names give "a, b +2". Empty
        // groups are dropped so no stray separator appears.
        var shortText = string.Join("; ", new[]
        {
            Part("kural", byBuff.Where(p => p.pair.Basis == ScrollBasis.DataRule).Select(p => p.name).ToList()),
            Part("gözlem", byBuff.Where(p => p.pair.Basis == ScrollBasis.ObservedTogether).Select(p => p.name).ToList()),
        }.Where(s => s.Length > 0));
        // The name list holds one entry per buff name. The detail keeps every pair, so repeated
        // names still each show their own reason.
        return new ScrollDecision(ScrollVerdict.Compatible, shortText, DetailLines(list), byBuff.Select(p => p.name).ToList())
        { Basis = top };
    }

    /// <summary>The per-buff detail: one "• name: detail" line per pair.</summary>
    internal static string DetailLines(IEnumerable<(string name, ScrollPairDecision pair)> l)
        => string.Join("\n", l.Select(x => "• " + x.name + ": " + x.pair.Detail));
}
