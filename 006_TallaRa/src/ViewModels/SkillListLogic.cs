using System.Collections.ObjectModel;
using System.Text;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

/// <summary>
/// Pure logic behind the attack/buff(heal) pickers (no WPF, no session).
///
/// The pickers hold ONE shared collection per page instance and keep it in place: population,
/// filtering and status are idempotent and identity-preserving (<see cref="Sync{T}"/>, reference
/// compares — two records with equal fields must never be confused, and a deliberately repeated
/// skill id must stay two rows).
/// </summary>
public static class SkillListLogic
{
    // Skill names are ordered with the Turkish collation (tr-TR) instead of ordinal order: ordinally
    // "Şifa" lands after "Zehir". Culture missing (a trimmed install) → invariant: deterministic.
    private static System.Globalization.CultureInfo CreateTurkish()
    {
        try
        {
            return System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        }
        catch (System.Globalization.CultureNotFoundException)
        {
            return System.Globalization.CultureInfo.InvariantCulture;
        }
    }
    private static readonly System.Globalization.CultureInfo Turkish = CreateTurkish();
    /// <summary>
    /// Culture-aware but case-sensitive: with the invariant fallback the order is still fixed, just
    /// not Turkish.
    /// </summary>
    public static readonly StringComparer NameOrder = StringComparer.Create(Turkish, ignoreCase: false);

    /// <summary>
    /// Passive skills never appear in any picker. Resurrect skills are kept out of the attack, buff
    /// and heal pools, so a skill flagged both ways shows up only under resurrect.
    /// </summary>
    public static bool IsAttackKind(SkillView s) => s.Attack && !s.Passive && !s.Resurrect;

    public static bool IsBuffKind(SkillView s) => s.Buff && !s.Passive && !s.Resurrect;

    public static bool IsResurrectKind(SkillView s) => s.Resurrect && !s.Passive;

    public static bool IsHealKind(SkillView s)
        => (s.HealHp || s.HealMp) && !s.Passive && !s.Resurrect;

    /// <summary>
    /// A party buff: cast on party members rather than only on the caster or an area. What such a skill
    /// hits is a per-player rule list, not the buff list. Attack skills are excluded.
    /// </summary>
    public static bool IsPartyBuffKind(SkillView s)
        => s.PartyBuff && !s.Passive && !s.Attack && !s.Resurrect;

    /// <summary>
    /// Selected ids are removed by id, so a skill already in the list never appears as a choice.
    /// With an empty selection, every skill of the kind is offered. DistinctBy keeps the first row
    /// per id. The Level and then Id tie-breaks keep equal names in a fixed order whatever the
    /// input order.
    /// </summary>
    public static List<SkillView> Candidates(
        IReadOnlyList<SkillView> skills, Func<SkillView, bool> kind, IEnumerable<uint> selectedIds)
    {
        // Enumerated once into a set, so each skill costs one lookup.
        var taken = selectedIds.ToHashSet();
        return skills
            .Where(s => kind(s) && !taken.Contains(s.Id))
            .DistinctBy(s => s.Id)
            .OrderBy(s => s.Name, NameOrder).ThenBy(s => s.Level).ThenBy(s => s.Id)
            .ToList();
    }

    /// <summary>
    /// This overload keeps item imbues in the pool. The isImbue overload below drops them, and a
    /// null predicate there treats nothing as an imbue.
    /// </summary>
    public static List<SkillView> AttackCandidates(IReadOnlyList<SkillView> skills, IEnumerable<SkillRef> attackList)
        => Candidates(skills, IsAttackKind, attackList.Select(r => r.SkillId));

    /// <summary>
    /// The attack pool without the item imbues: those are picked in their own row, not in the attack list.
    /// </summary>
    public static List<SkillView> AttackCandidates(
        IReadOnlyList<SkillView> skills, IEnumerable<SkillRef> attackList, Func<uint, bool>? isImbue)
        => Candidates(skills, s => IsAttackKind(s) && !(isImbue?.Invoke(s.Id) ?? false), attackList.Select(r => r.SkillId));

    public static List<SkillView> BuffCandidates(IReadOnlyList<SkillView> skills, IEnumerable<SkillRef> buffList)
        => Candidates(skills, IsBuffKind, buffList.Select(r => r.SkillId));

    public static List<SkillView> ResurrectCandidates(
        IReadOnlyList<SkillView> skills, IEnumerable<SkillRef> selected)
        => Candidates(skills, IsResurrectKind, selected.Select(r => r.SkillId));

    /// <summary>Self/party heal pool (<see cref="IsHealKind"/>).</summary>
    public static List<SkillView> HealCandidates(IReadOnlyList<SkillView> skills, IEnumerable<SkillRef> selected)
        => Candidates(skills, IsHealKind, selected.Select(r => r.SkillId));

    /// <summary>The party-support pool (<see cref="IsPartyBuffKind"/>), without the skills the rules
    /// already use.</summary>
    public static List<SkillView> PartyBuffCandidates(
        IReadOnlyList<SkillView> skills, IEnumerable<PartyBuffRule> rules)
        => Candidates(skills, IsPartyBuffKind, rules.Select(r => r.Skill.SkillId));

    // A picker row, not the manager's display name: one skill name can occur at several levels, and two
    // bare rows with the same name are indistinguishable. Level + MP cost make such a pair distinguishable.
    public static SkillChoice Choice(SkillView s)
        => new(s, $"{s.Name} · Sv {s.Level} · MP {s.Mp}");

    /// <summary>
    /// Example: "X · Sv 5 · HP/alan · MP 30".
    /// </summary>
    public static SkillChoice HealChoice(SkillView s)
        => new(s, $"{s.Name} · Sv {s.Level} · {HealTags(s)} · MP {s.Mp}");

    /// <summary>
    /// Never empty, because the target tag is always appended last. Example: an HP and MP heal that
    /// needs a target gives "HP/MP/hedefli".
    /// </summary>
    public static string HealTags(SkillView s)
    {
        var tags = new List<string>();
        if (s.HealHp) tags.Add("HP");
        if (s.HealMp) tags.Add("MP");
        tags.Add(s.NoTarget ? "alan" : "hedefli");
        return string.Join("/", tags);
    }

    /// <summary>A party-support rule as its picker row: the skill and how many players it targets.</summary>
    public static PartyBuffRuleRow RuleRow(PartyBuffRule r)
        => new(r, $"{r.Skill.Name} · {r.Players.Count} oyuncu");

    /// <summary>Skill rows compare by every shown field, so a renewed SkillView with new values for the
    /// same id counts as a change.</summary>
    public static bool SameSkillRow(SkillView a, SkillView b)
        => a.Id == b.Id && a.Name == b.Name && a.Level == b.Level && a.Mp == b.Mp && a.Icon == b.Icon;

    /// <summary>Picker rows compare by skill PLUS their display text — a status-only repaint can change
    /// either one (e.g. a level-up's "Sv 103"→"Sv 104" or a new MP cost), and the option must then show the
    /// new figure.</summary>
    public static bool SameChoiceRow(SkillChoice a, SkillChoice b)
        => SameSkillRow(a.Skill, b.Skill) && a.Text == b.Text;

    /// <summary>
    /// Every whitespace-separated token must occur somewhere in the folded name, in any order. A
    /// null, empty or blank filter matches everything.
    /// </summary>
    public static bool MatchesFilter(string name, string filter)
    {
        if (string.IsNullOrWhiteSpace(filter)) return true;
        var haystack = Fold(name);
        // A null separator array splits on any whitespace, and RemoveEmptyEntries drops runs of
        // spaces.
        foreach (var token in filter.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            if (!haystack.Contains(Fold(token), StringComparison.Ordinal)) return false;
        return true;
    }

    public static List<SkillView> ApplyFilter(IEnumerable<SkillView> list, string filter)
        => list.Where(s => MatchesFilter(s.Name, filter)).ToList();

    /// <summary>Ordinal case-insensitive search with Turkish I/ı/İ/i folded together: "miğfer"
    /// finds "miğferi" and "Bela" finds "Bela" regardless of case.</summary>
    internal static string Fold(string text)
    {
        // Works char by char, so the length never changes. 'ı' is already lowercase and would
        // survive ToLowerInvariant unchanged, so it is mapped explicitly. "Işık" and "ışık" both
        // fold to "işik".
        var chars = text.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
            chars[i] = chars[i] is 'I' or 'İ' or 'ı' ? 'i' : char.ToLowerInvariant(chars[i]);
        return new string(chars);
    }

    /// <summary>
    /// A null id finds nothing. When ids repeat, the first item wins.
    /// </summary>
    public static T? FindById<T>(IEnumerable<T> items, uint? id, Func<T, uint> idOf) where T : class
    {
        if (id is not { } wanted) return null;
        return items.FirstOrDefault(i => idOf(i) == wanted);
    }

    // Delete/move must act on the EXACT list item the caller holds, never on a fresh equal-by-value copy
    // (SkillRef is a record — `Remove` would otherwise drop the wrong of several equal rows)
    public static T? FindSame<T>(IEnumerable<T> items, T item) where T : class
        => item is null ? null : items.FirstOrDefault(i => ReferenceEquals(i, item));

    /// <summary>
    /// Returns the first slot holding this exact instance, or -1. An equal-by-value copy is never
    /// matched.
    /// </summary>
    public static int IndexOfSame<T>(IList<T> list, T item) where T : class
    {
        for (var i = 0; i < list.Count; i++)
            if (ReferenceEquals(list[i], item)) return i;
        return -1;
    }

    /// <summary>Swaps one item with its neighbour in place; returns its new index, or -1 when it cannot
    /// move that way (not in the list / already at the edge).</summary>
    public static int MoveSame<T>(IList<T> list, T item, int delta) where T : class
    {
        var from = IndexOfSame(list, item);
        var to = from + delta;
        // The bound uses Count before removal, so `to` is also the final index after RemoveAt and
        // Insert. Example: [A,B,C] with A moved by +2 gives [B,C,A] and returns 2. A delta of 0 is
        // refused, which keeps a no-op from reporting success.
        if (from < 0 || delta == 0 || to < 0 || to >= list.Count) return -1;
        list.RemoveAt(from);
        list.Insert(to, item);
        return to;
    }

    /// <summary>Removes the item the caller holds by identity; <see langword="false"/> if it is not there.</summary>
    public static bool RemoveSame<T>(IList<T> list, T item) where T : class
    {
        var at = IndexOfSame(list, item);
        if (at < 0) return false;
        list.RemoveAt(at);
        return true;
    }

    /// <summary>Makes <paramref name="target"/> contain exactly the desired items, in the desired order
    /// (identity/equality per <paramref name="same"/>) — and only moves the rows that differ instead of
    /// rebuilding. Keeping row identity across re-renders is what lets WPF keep a picker's keyboard
    /// selection (and its dropdown, if open) when a skill is added/removed. Never
    /// `Clear()` + `Add()`.</summary>
    public static void Sync<T>(
        System.Collections.ObjectModel.ObservableCollection<T> target,
        IReadOnlyList<T> desired, Func<T, T, bool> same)
    {
        // Drop rows that are gone (iterate from the end so removal doesn't shift the indices ahead of it)
        for (var i = target.Count - 1; i >= 0; i--)
            if (!desired.Any(d => same(target[i], d))) target.RemoveAt(i);

        // Invariant: target[0..i) already equals desired[0..i) under `same`. After the drop pass,
        // every remaining row matches some desired item.
        for (var i = 0; i < desired.Count; i++)
        {
            // The i < Count guard matters because target may be shorter than desired while rows
            // are still being inserted.
            if (i < target.Count && same(target[i], desired[i])) continue;   // already in place

            // Reuse an existing row that just needs to move here (keeps its identity and selection),
            // else insert the desired item.
            var match = -1;
            // The search starts after i because earlier slots are settled. Move raises a single
            // move notification instead of a remove plus an add. If two target rows match one
            // desired item, both survive the drop pass and the extra one ends up past
            // desired.Count.
            for (var j = i + 1; j < target.Count; j++)
                if (same(target[j], desired[i])) { match = j; break; }
            if (match >= 0) target.Move(match, i);
            else target.Insert(i, desired[i]);
        }

        // Anything the loop above didn't reach (shouldn't happen, but is cheap to guarantee)
        while (target.Count > desired.Count) target.RemoveAt(target.Count - 1);
    }

    /// <summary>
    /// Selected skills the connected character does not know (empty list when not connected) — the bot
    /// skips exactly these. The character's skill list is sent at login and not kept live, so a
    /// leveled-up skill legitimately has a NEW id here until the user lets the manager re-read the
    /// character (which resends the list).
    /// </summary>
    public static List<SkillRef> MissingFromCharacter(IEnumerable<SkillRef> selected, IReadOnlyList<SkillView> skills)
    {
        // No live skills means nothing can be judged missing, the same rule IsMissing uses. This
        // keeps saved selections from being flagged while offline.
        if (skills.Count == 0) return [];
        var known = skills.Select(s => s.Id).ToHashSet();
        return selected.Where(r => !known.Contains(r.SkillId)).ToList();
    }

    /// <summary>
    /// Whether a stored skill id is absent from the character's live skill list. No live character →
    /// always <see langword="false"/>: without a list nothing can be judged missing.
    /// </summary>
    public static bool IsMissing(uint skillId, IReadOnlyList<SkillView>? skills)
    {
        // A null or empty list returns false.
        if (skills is not { Count: > 0 }) return false;
        for (var i = 0; i < skills.Count; i++)
            if (skills[i].Id == skillId) return false;
        return true;
    }

    /// <summary>Suffix shown on a stored skill the live character does not know.</summary>
    public const string MissingMark = " · karakterde yok";

    public static string PresenceText(uint skillId, WorldSnapshot? world)
    {
        // A null world gives null skills and so an empty suffix.
        if (!IsMissing(skillId, world?.Skills)) return string.Empty;
        return MissingMark;
    }

    /// <summary>Lists up to <paramref name="max"/> skill refs by name and id, with a count of the rest.</summary>
    public static string DescribeRefs(IReadOnlyList<SkillRef> refs, int max = 6)
    {
        // Example: eight refs with max 6 list six entries, then " ve 2 beceri daha". A blank name
        // shows as "adsız".
        var text = string.Join(", ", refs.Take(max)
            .Select(r => $"{(string.IsNullOrWhiteSpace(r.Name) ? "adsız" : r.Name)} (kimlik {r.SkillId})"));
        return refs.Count <= max ? text : $"{text} ve {refs.Count - max} beceri daha";
    }

    public static string AttackStatus(
        IReadOnlyList<SkillView> skills, IReadOnlyList<SkillRef> attackList, string filter)
    => Status(skills, attackList, IsAttackKind, filter, AttackText);

    // The attack status with the item imbues kept out of the count, plus a note on imbues that are
    // still in the attack list (the bot skips those).
    public static string AttackStatus(
        IReadOnlyList<SkillView> skills, IReadOnlyList<SkillRef> attackList, string filter,
        Func<uint, bool>? isImbue)
    {
        // A null predicate falls back to the plain line, with no imbue notes.
        if (isImbue is null) return AttackStatus(skills, attackList, filter);
        var status = Status(skills, attackList, s => IsAttackKind(s) && !isImbue(s.Id), filter, AttackText);
        // Counts distinct imbue ids the character has. The skipped list below comes from saved
        // refs, so a repeated ref is named twice.
        var imbueCount = skills.Where(s => IsAttackKind(s) && isImbue(s.Id)).DistinctBy(s => s.Id).Count();
        var skipped = attackList.Where(r => isImbue(r.SkillId)).Select(r => r.Name).ToList();
        if (imbueCount > 0) status +=
            $" El yakmalar ({imbueCount}) bu listede değil: Saldırı sekmesinin altındaki \"El yakma\" satırından seçilir.";
        if (skipped.Count > 0) status +=
            " Saldırı sırasında kayıtlı el yakma (" + string.Join(", ", skipped) +
            ") motorca atlanır: listeden çıkarıp \"El yakma\" satırına taşıyın.";
        return status;
    }

    public static string BuffStatus(
        IReadOnlyList<SkillView> skills, IReadOnlyList<SkillRef> buffList, string filter)
    => Status(skills, buffList, IsBuffKind, filter, BuffText);

    /// <summary>
    /// No filter is passed, so resurrect and heal lines never carry search counts.
    /// </summary>
    public static string ResurrectStatus(
        IReadOnlyList<SkillView> skills, IReadOnlyList<SkillRef> selected)
        => Status(skills, selected, IsResurrectKind, null, ResurrectText);

    public static string HealStatus(
        IReadOnlyList<SkillView> skills, IReadOnlyList<SkillRef> selected)
        => Status(skills, selected, IsHealKind, null, HealText);

    /// <summary>The party-support pool's own line: the shared status, a hint on targeted buffs that are
    /// not party buffs, and a note on rules without players.</summary>
    public static string PartyBuffStatus(
        IReadOnlyList<SkillView> skills, IReadOnlyList<PartyBuffRule> rules)
    {
        // Built only with live skills. Status appends it only when the character has no party buff
        // at all.
        string? meleeHint = null;
        if (skills.Count > 0)
        {
            var meleeBuffs = skills
                .Where(s => IsBuffKind(s) && !s.NoTarget && !IsPartyBuffKind(s))
                .DistinctBy(s => s.Id).OrderBy(s => s.Name, NameOrder).ThenBy(s => s.Id).ToList();
            // Names at most three examples but counts them all.
            meleeHint = meleeBuffs.Count > 0
                ? $" Karakterin hedef gerektiren {meleeBuffs.Count} buff türü becerisi (ör. {string.Join(", ", meleeBuffs.Take(3).Select(s => s.Name))}) bu koşulları taşımıyor; kendine ve alana atılan buff'lar Buff sekmesinde kullanılır."
                : " Kendine ve alana atılan buff'lar Buff sekmesinde kullanılır.";
        }
        // Rules are reduced to their skill refs. A skill used by two rules counts twice in the
        // selected count.
        var line = Status(skills, rules.Select(r => r.Skill).ToList(), IsPartyBuffKind, null, PartyText, meleeHint);
        // Counted even without live data, so the no-players note also follows the no-live-data
        // line.
        var empty = rules.Count(r => r.Players.Count == 0);
        return empty == 0 ? line : $"{line} {empty} kuralda oyuncu yok: oyuncu eklenmeden (ya da Parti Ayarları'nda 'yakındaki tüm oyunculara' açılmadan) bu kurallar kullanılmaz.";
    }

    /// <summary>
    /// AllSelected holds a {0} slot, filled with the kind's distinct total.
    /// </summary>
    private sealed record KindText(string Choosable, string SelectedLabel, string Unit, string None, string AllSelected);

    // Unified phrasing: "seçilebilir ... becerisi" for the skill sections; only the empty-list lines
    // below differ between them.
    private static readonly KindText AttackText = new(
        Choosable: "seçilebilir saldırı becerisi",
        SelectedLabel: "saldırı sırasında",
        Unit: "beceri",
        None: "Soldaki liste boş: karakterde saldırı becerisi yok (saldırı becerisi = Media.pk2 SkillData'da 'att' parametresi olan, pasif ve diriltme olmayan beceri).",
        AllSelected: "Soldaki liste boş: karakterin {0} saldırı becerisinin hepsi saldırı sırasında.");

    private static readonly KindText BuffText = new(
        Choosable: "seçilebilir buff becerisi",
        SelectedLabel: "buff düzeninde",
        Unit: "beceri",
        None: "Soldaki liste boş: karakterde buff becerisi yok (buff becerisi = Media.pk2 SkillData'da 'att' parametresi olmayan, pasif ve diriltme olmayan etkin beceri).",
        AllSelected: "Soldaki liste boş: karakterin {0} buff becerisinin hepsi buff düzeninde.");

    private static readonly KindText ResurrectText = new(
        Choosable: "seçilebilir diriltme becerisi",
        SelectedLabel: "kullanılacak",
        Unit: "beceri",
        None: "Soldaki liste boş: karakterde diriltme becerisi yok (diriltme becerisi = Media.pk2 SkillData'da 'resu' parametresi taşıyan ve ölü bedene atılan beceri; ör. Su uzmanlığının CH_WATER_RESURRECTION becerisi).",
        AllSelected: "Soldaki liste boş: karakterin {0} diriltme becerisinin hepsi 'Kullanılacak' listesinde.");

    private static readonly KindText HealText = new(
        Choosable: "seçilebilir iyileştirme becerisi",
        SelectedLabel: "kullanılacak",
        Unit: "beceri",
        None: "Soldaki liste boş: karakterde iyileştirme becerisi yok (iyileştirme becerisi = Media.pk2 SkillData'da 'heal' parametresinde HP ya da MP değeri olan, diriltme olmayan beceri; ör. Su uzmanlığının CH_WATER_HEAL becerisi).",
        AllSelected: "Soldaki liste boş: karakterin {0} iyileştirme becerisinin hepsi 'Kullanılacak' listesinde.");

    private static readonly KindText PartyText = new(
        Choosable: "seçilebilir parti buff'ı",
        SelectedLabel: "listede",
        Unit: "kural",
        None: "Soldaki liste boş: karakterde parti buff'ı olabilecek beceri yok (parti buff'ı = hedef gerektiren, parti üyesine ya da dosta atılabilen, süreli (Media.pk2 'dura') ve saldırı/diriltme olmayan etkin beceri).",
        AllSelected: "Soldaki liste boş: karakterin {0} parti buff becerisinin hepsi listede.");

    /// <summary>
    /// Example: NoLiveDataText(4, "kural") says "(4 kural)".
    /// </summary>
    public static string NoLiveDataText(int savedCount, string unit = "beceri")
        => $"Canlı beceri verisi yok (oturum dünyada değil); kayıtlı seçim gösteriliyor ({savedCount} {unit}). " +
           "Soldaki liste karakter dünyaya girince dolar.";

    private static string Status(
        IReadOnlyList<SkillView> skills, IReadOnlyList<SkillRef> selected, Func<SkillView, bool> kind,
        string? filter, KindText t, string? extraWhenNone = null)
    {
        // The character's skills arrive at login and are not kept live, so an empty list means "no
        // LIVE data" — not "the character has none". Whatever is currently selected stays.
        if (skills.Count == 0)
            return NoLiveDataText(selected.Count, t.Unit);

        // Distinct ids of this kind, regardless of selection. It decides between the None and
        // AllSelected texts.
        var knownTotal = skills.Where(kind).DistinctBy(s => s.Id).Count();
        var candidates = Candidates(skills, kind, selected.Select(r => r.SkillId));
        // skills.Count counts every row, including passive and non-matching skills, so it can
        // exceed every kind total.
        var line = new StringBuilder($"Karakterde {skills.Count} beceri · {t.Choosable} {candidates.Count}");
        // The filter counts appear only when there is something to filter.
        if (candidates.Count > 0 && !string.IsNullOrWhiteSpace(filter))
        {
            // An empty match list reads like the page has nothing — the filter counts say what happened.
            var shown = ApplyFilter(candidates, filter!).Count;
            // Example: filter " ok " over 12 candidates with 3 matches gives (arama "ok": 3/12
            // gösteriliyor).
            line.Append($" (arama \"{filter!.Trim()}\": {shown}/{candidates.Count} gösteriliyor{(shown == 0 ? ", eşleşen yok" : string.Empty)})");
        }
        line.Append($" · {t.SelectedLabel} {selected.Count} {t.Unit}.");
        // None wins over AllSelected. When the character has no skill of this kind, the empty list
        // is explained by that, not by the selection.
        if (knownTotal == 0) line.Append(' ').Append(t.None).Append(extraWhenNone);
        else if (candidates.Count == 0) line.Append(' ').Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, t.AllSelected, knownTotal));

        // Missing refs are reported in addition to the empty-list text, since stale ids can
        // coexist with either.
        var missing = MissingFromCharacter(selected, skills);
        if (missing.Count > 0)
            line.Append($" Karakterin bilmediği {missing.Count} kayıtlı beceri (bot bunları atlar; beceri yükseltildiyse yeni seviye ayrı kimliktir, eskisini çıkarıp yenisini ekleyin): {DescribeRefs(missing, 6)}.");
        return line.ToString();
    }
}
