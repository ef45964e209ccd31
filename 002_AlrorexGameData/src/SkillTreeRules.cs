/*
 * Decides whether a character can learn the next level of a skill chain or raise a mastery, and
 * builds step-by-step plans from those decisions. Check and CheckMastery each collect labelled
 * SpendCondition entries (Met, NotMet or Unknown), wrap them in a SpendDecision, and derive one
 * state value from which labels failed. PlanSkills, PlanMasteryMax and PlanAutoMastery call those
 * checks again and again. PlanSkills and PlanMasteryMax run them against a copied character state,
 * taking away SP and raising the level after each accepted step so that later checks see the
 * simulated result. The caller's state is never changed: each simulated step uses a `with` copy
 * and a fresh dictionary.
 */
using System.Globalization;
using Alrorex.Shared.Bot;

namespace Alrorex.GameData;

/// <summary>Beceri/uzmanlık öğrenme-yükseltme kararları — refdata'dan saf hesap. UI ve botlar aynı
/// fonksiyonları çağırır (planlama motoru). Tüm koşullar <see cref="SpendCondition"/> üretir.</summary>
public static class SkillTreeRules
{
    /// <summary>Toplam uzmanlık üst sınırı. Şema/oyun söyleyene kadar BİLİNMİYOR — sınırsız sayılmaz.</summary>
    public const string TotalLimitText = "Toplam uzmanlık sınırı: bilinmiyor (oyun verisinde sayı yok); sunucu yine reddedebilir.";

    /// <summary>Avrupa ırkında en çok kaç FARKLI sınıf uzmanlığı açılabilir (raporlanan kural — resmî sabit değil).</summary>
    public const int EuropeanClassLimit = 2;
    /// <summary>
    /// This source text is placed in every European class-rule condition detail, both Met and
    /// NotMet, so the user sees how reliable the limit is.
    /// </summary>
    public const string EuropeanClassSource = "SRO Avrupa kuralı; ALROREX'da canlı Avrupa karakteriyle doğrulanmadı";

    /// <summary>
    /// All N0 SP formatting uses this Turkish culture, so thousands are grouped with a dot; for
    /// example, 12345 prints as 12.345.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

  /// <summary>
  /// Unknown and any other enum value fall through to "bilinmiyor".
  /// </summary>
  public static string RaceText(SkillRace r) => r switch { SkillRace.Chinese => "Çin", SkillRace.European => "Avrupa", _ => "bilinmiyor" };
    /// <summary>
    /// Tuples compare field by field from the left, so chains sort by mastery, then page, column
    /// and row, with the group id as the final tiebreaker; OrderByPrerequisites uses this as its
    /// base order.
    /// </summary>
    internal static System.ValueTuple<uint, byte, byte, byte, int> SortKey(SkillChain ch) => (ch.MasteryId, ch.Page, ch.Column, ch.Row, ch.GroupId);

    private static SpendCondition Met(string label, string detail) => new(label, ConditionState.Met, detail, detail, true);

    /// <summary>Bir becerinin zincirde bir SONRAKİ seviyesini öğrenip öğrenemediği. <paramref name="requested"/> verilmezse
    /// zincirin <c>LearnedByGroup+1</c> seviyesi denenir (maksimumun üstünde istenirse Maxed koşulu var — sessizce geçilmez).</summary>
  public static SkillLearnCheck Check(SkillChain chain, SkillCharacterState c, SkillTreeCatalog catalog, RefSkill requested = null)
    {
        // GetValueOrDefault gives 0 for a group never learned, so a fresh chain starts at 0 and
        // its default next level is sv1.
        var cur = c.LearnedByGroup.GetValueOrDefault(chain.GroupId);
        // Null means the live data did not include this mastery; MasteryCondition then reports
        // Unknown instead of treating it as level 0.
        byte? masteryLevel = c.Masteries.TryGetValue(chain.MasteryId, out var level) ? level : null;
        var op = OperationSupport.SkillLearn;
        // The early Maxed return applies only to the implicit next level. An explicit request
        // skips it and is judged by the order conditions below; for example, asking for sv3 when
        // cur is 5 gives a NotMet "zaten sv5".
        if (requested == null && cur >= chain.MaxLevel)
        {
            return new SkillLearnCheck(chain, cur, null, null, masteryLevel, Array.Empty<PrerequisiteCheck>(), SkillLearnState.Maxed, Array.Empty<string>())
            { Decision = new SpendDecision(SpendOperation.SkillLearn, Array.Empty<SpendCondition>(), op, true) };
        }
        // A null level here is treated as a gap in the chain's level data, and the gap branch
        // below handles it.
        var next = requested ?? chain.Level(cur + 1);
        if (next == null)
        {
            // This Unknown condition is the only one in the returned decision; race, mastery,
            // prerequisite, stat and cost checks are not run for a gapped level.
            var gap = new SpendCondition("Seviye verisi", ConditionState.Unknown, $"Seviye {cur + 1} SkillData'da yok (zincir boşluklu): bedel ve koşullar bilinmiyor.", $"sv{cur + 1} verisi yok", Decisive: true);
            return new SkillLearnCheck(chain, cur, null, null, masteryLevel, Array.Empty<PrerequisiteCheck>(), SkillLearnState.Unknown, [gap.Detail])
            { Decision = new SpendDecision(SpendOperation.SkillLearn, new[] { gap }, op, false) };
        }

        // Failures are found later by the exact label strings, so changing a label here also means
        // changing the matching Failed call.
        var conditions = new List<SpendCondition>();
        // A chain with Unknown race is open to every character. Otherwise an unknown character
        // race stays Unknown, a match is Met, and a different race is NotMet.
        var raceCond = chain.Race == SkillRace.Unknown ? Met("Irk", "ırka bağlı değil")
            : c.Race == SkillRace.Unknown ? new SpendCondition("Irk", ConditionState.Unknown, "Karakterin ırkı bilinmiyor.", "ırk bilinmiyor", Decisive: true)
            : c.Race == chain.Race ? Met("Irk", RaceText(chain.Race))
            : new SpendCondition("Irk", ConditionState.NotMet, $"Beceri {RaceText(chain.Race)} ırkına ait; karakter {RaceText(c.Race)}.", "başka ırk", Decisive: true);
        conditions.Add(raceCond);

        // Sıra: sv(n) yalnız sv(n-1) öğrenilmişse gider.
        if (next.Level <= cur)
            conditions.Add(new SpendCondition("Önceki seviye", ConditionState.NotMet, $"Karakter bu zincirde zaten sv{cur}: sv{next.Level} yeniden öğrenilmez (yinelenen istek).", $"zaten sv{cur}", Decisive: true));
        else if (next.Level != cur + 1)
            conditions.Add(new SpendCondition("Önceki seviye", ConditionState.NotMet, $"Önce sv{cur + 1} öğrenilmeli (istenen sv{next.Level}).", $"önce sv{cur + 1}", Decisive: true));
        else
            conditions.Add(Met("Önceki seviye", next.Level == 1 ? "ilk seviye (sv1)" : $"sv{cur} öğrenilmiş"));

        // Uzmanlık: zincirin kapısı; Mastery2 varsa ikinci kapı. Canlı uzmanlık seviyeleri (0x3013).
        conditions.Add(MasteryCondition(chain.MasteryId, masteryLevel, next.MasteryLevel1, c.Level, catalog));
        // Mastery2 is checked only when it is positive. Its live level is looked up on its own,
        // and a missing entry again produces Unknown.
        if (next.Mastery2 > 0)
            conditions.Add(MasteryCondition((uint)next.Mastery2, c.Masteries.TryGetValue((uint)next.Mastery2, out var secondMasteryLevel) ? secondMasteryLevel : null, next.MasteryLevel2, c.Level, catalog));

        // Beceri ön koşul: LearnPrerequisites → grup → canlı öğrenim derecesi (LearnedByGroup).
        var prereq = next.LearnPrerequisites.Select(p => { var l = c.LearnedByGroup.GetValueOrDefault(p.Skill); return new PrerequisiteCheck(p.Skill, catalog.ChainOfGroup(p.Skill)?.Name ?? $"grup {p.Skill}", p.Level, l, l >= p.Level); }).ToList();
        // An empty prerequisite list still adds a Met row, so the output always contains a
        // prerequisite line.
        if (prereq.Count == 0) conditions.Add(Met("Ön koşul beceri", "yok"));
        // Each prerequisite compares the live learned level of its group with the required level,
        // and a group never learned counts as 0. For example, required sv3 with current 1 gives
        // NotMet "Name 1/3".
        foreach (var p in prereq)
            conditions.Add(p.Met ? Met("Ön koşul beceri", $"{p.Name} sv{p.Required} (şu an {p.Current})")
                : new SpendCondition("Ön koşul beceri", ConditionState.NotMet, $"{p.Name} sv{p.Required} gerekli (şu an {p.Current}).", $"{p.Name} {p.Current}/{p.Required}", Decisive: true));

        // STR/INT — canlı değer (0x303D): değer bilinmiyorsa Unknown.
        if (next.ReqStr > 0 || next.ReqInt > 0)
        {
            var pair = $"STR {next.ReqStr} / INT {next.ReqInt}";
            // A requirement of 0 on either stat is skipped, so STR 40 / INT 0 tests only Str.
            // Unknown stats give Unknown, whatever the stat values are.
            conditions.Add(!c.StatsKnown
                ? new SpendCondition("STR/INT", ConditionState.Unknown, pair + " gerekli; karakterin STR/INT değeri henüz gelmedi (0x303D).", "STR/INT bilinmiyor", Decisive: true)
                : (next.ReqStr <= 0 || c.Str >= next.ReqStr) && (next.ReqInt <= 0 || c.Int >= next.ReqInt)
                    ? Met("STR/INT", $"{pair} (şu an {c.Str} / {c.Int})")
                    : new SpendCondition("STR/INT", ConditionState.NotMet, $"{pair} gerekli (şu an {c.Str} / {c.Int}).", $"STR/INT {c.Str}/{c.Int}", Decisive: true));
        }
        else conditions.Add(Met("STR/INT", "şart yok"));

        // Bedel/SP — SkillData öğrenme bedeli. Bilinmiyorsa 0 sayılmaz.
        var cost = next.LearnSpCost;
        // A null cost gives Unknown, and no SP row is added, because SP sufficiency cannot be
        // judged.
        if (cost == null)
            conditions.Add(new SpendCondition("Bedel", ConditionState.Unknown, "SP bedeli SkillData'da yok (0): bilinmiyor, 0 sayılmaz; SP yeterliliği söylenemez.", "bedel bilinmiyor", Decisive: true));
        else
        {
            conditions.Add(Met("Bedel", string.Format(Tr, "{0:N0} SP (SkillData)", cost)));
            // The subtraction runs only in the NotMet branch, where the cost is above SkillPoints,
            // so the uint shortfall is positive. For example, 800 SP against a cost of 1200
            // reports eksik 400.
            conditions.Add(c.SkillPoints >= (uint)cost.Value
                ? Met("SP", string.Format(Tr, "{0:N0} ≥ {1:N0}", c.SkillPoints, cost))
                : new SpendCondition("SP", ConditionState.NotMet, string.Format(Tr, "yetersiz — {0:N0} / {1:N0} (eksik {2:N0}).", c.SkillPoints, cost, (uint)cost.Value - c.SkillPoints), string.Format(Tr, "SP {0:N0}/{1:N0}", c.SkillPoints, cost), Decisive: true));
        }
        // This decision's Verdict is read below only after every NotMet label has been ranked.
        var decision = new SpendDecision(SpendOperation.SkillLearn, conditions, op);

        // State: ırk NotMet→WrongRace; sıra/ön koşul/STR-INT NotMet→MissingPrerequisite; uzmanlık NotMet→MasteryTooLow; yalnız yetersiz SP→NotEnoughSp; Unknown varsa→Unknown; diğer hepsi geçerse PrerequisitesMet.
        bool Failed(string label) => conditions.Any(k => k.Label == label && k.State == ConditionState.NotMet);
        // The order sets the priority when several conditions fail: race first, then order,
        // prerequisite or stats, then mastery, then SP. Unknown is returned only when none of
        // those labels failed and the verdict is Unknown.
        var state = Failed("Irk") ? SkillLearnState.WrongRace
            : Failed("Önceki seviye") || Failed("Ön koşul beceri") || Failed("STR/INT") ? SkillLearnState.MissingPrerequisite
            : Failed("Uzmanlık") ? SkillLearnState.MasteryTooLow
            : Failed("SP") ? SkillLearnState.NotEnoughSp
            : decision.Verdict == PrereqVerdict.Unknown ? SkillLearnState.Unknown
            : SkillLearnState.PrerequisitesMet;
        // Reasons hold only decisive conditions that are not Met, so both NotMet and Unknown
        // entries appear, in the order they were added.
        var reasons = conditions.Where(k => k.Decisive && k.State != ConditionState.Met).Select(k => k.Detail).ToList();
        // next and cost are the resolved level row and its nullable SP cost; the planners read
        // them back as check.Next and check.Cost.
        return new SkillLearnCheck(chain, cur, next, cost, masteryLevel, prereq, state, reasons) { Decision = decision };
    }

    /// <summary>
    /// Compares a live mastery level with the level a skill row needs. A missing live level gives
    /// Unknown, and the level never defaults to 0.
    /// </summary>
    private static SpendCondition MasteryCondition(uint masteryId, byte? have, byte need, byte characterLevel, SkillTreeCatalog catalog)
    {
        // If the catalog has no entry for the mastery, the numeric id is used as its display name.
        var name = catalog.Mastery(masteryId)?.Name ?? $"uzmanlık {masteryId}";
        if (have == null) return new SpendCondition("Uzmanlık", ConditionState.Unknown, name + " seviyesi karakter verisinde yok (0x3013): bilinmiyor.", name + " seviyesi bilinmiyor", Decisive: true);
        if (have >= need) return Met("Uzmanlık", $"{name} {have} ≥ {need}");
        // The hint is added only when the needed level is above the character's level. For
        // example, need 40, have 30 at character Lv35 adds a note that the character must first
        // reach Lv40.
        var extra = need > characterLevel ? $" {need} > karakter Lv{characterLevel}: önce karakter seviyesi {need} olmalı (uzmanlık karakter seviyesini aşamaz)." : string.Empty;
        return new SpendCondition("Uzmanlık", ConditionState.NotMet, $"{name} {need} gerekli (şu an {have}).{extra}", $"{name} {have}/{need}", Decisive: true);
    }

    /// <summary>Uzmanlık bir Avrupa sınıf uzmanlığı mı (513–518) — yeni sınıf açılırken <see cref="EuropeanClassLimit"/> ile sınanır.</summary>
    public static bool IsEuropeanClass(uint masteryId) => masteryId is >= 513 and <= 518;

    /// <summary>Bir uzmanlığın SONRAKİ seviyesi bugün açılır mı (kullanıcı denetimi) — SP + Avrupa sınıf kuralı + TOPLAM UZMANLIK SINIRI (sunucu seviyesi).</summary>
    public static MasteryLevelCheck CheckMastery(uint id, SkillCharacterState c, IReadOnlyDictionary<byte, int> costs, string name = null, MasteryLimit limit = null)
    {
        // An empty or null name falls back to the numeric id for display.
        var displayName = string.IsNullOrEmpty(name) ? $"uzmanlık {id}" : name;
        byte? lvl = c.Masteries.TryGetValue(id, out var v) ? v : null;
        // Looks up the cost for level lvl+1; for example, lvl 12 reads key 13. Level 255 is
        // excluded so the byte cannot wrap. A null table, a missing key or a non-positive cost all
        // become null, meaning unknown, not free.
        int? cost = lvl is < 255 && costs != null && costs.TryGetValue((byte)(lvl.Value + 1), out var nextCost) && nextCost > 0 ? nextCost : null;
        var conditions = new List<SpendCondition>();
        // Set only in the European class branch, and read when the state is chosen.
        var classLimitBlocked = false;
        if (lvl == null)
        {
            // With no live level, no further per-level conditions are added; only the total-limit
            // row follows.
            conditions.Add(new SpendCondition("Uzmanlık seviyesi", ConditionState.Unknown, displayName + " karakter verisinde yok (0x3013): seviye bilinmiyor.", displayName + " seviyesi bilinmiyor", Decisive: true));
        }
        else
        {
            var target = lvl.Value + 1;
            conditions.Add(Met("Uzmanlık seviyesi", $"{displayName} {lvl} (0x3013)"));
            // A mastery may not go above the character level: lvl 29 at Lv30 is Met with target
            // 30, while lvl 30 at Lv30 is NotMet.
            conditions.Add((int?)lvl < c.Level ? Met("Karakter seviyesi", $"{displayName} {target} ≤ karakter Lv{c.Level}")
                : new SpendCondition("Karakter seviyesi", ConditionState.NotMet, $"{displayName} {lvl} = karakter Lv{c.Level}: uzmanlık karakter seviyesini aşamaz; {target} için karakter Lv{target} gerekli.", $"karakter Lv {c.Level}/{target}", Decisive: true));
            if (c.Race == SkillRace.European && IsEuropeanClass(id))
            {
                // Counts the other European class masteries that already have a level above zero,
                // leaving this one out.
                var otherClasses = c.Masteries.Count(m => m.Value > 0 && m.Key != id && IsEuropeanClass(m.Key));
                // Avrupa sınıf limiti yalnız yeni sınıf açılırken (seviye 0) uygulanır; seçili sınıfın yükseltilmesi bu kuraldan etkilenmez.
                classLimitBlocked = lvl == 0 && otherClasses >= EuropeanClassLimit;
                // Only opening a new class can be blocked. For example, with two other classes
                // above zero, a class still at 0 is refused, but one already above 0 is Met.
                conditions.Add(!classLimitBlocked
                    ? Met("Sınıf", lvl > 0 ? $"{displayName} seçili sınıf ({otherClasses + 1}/{EuropeanClassLimit}; {EuropeanClassSource})" : $"yeni sınıf ({otherClasses + 1}/{EuropeanClassLimit}; {EuropeanClassSource})")
                    : new SpendCondition("Sınıf", ConditionState.NotMet, $"Avrupa karakteri en çok {EuropeanClassLimit} sınıf seçer; seçili sınıf {otherClasses}/{EuropeanClassLimit}: {displayName} açılamaz ({EuropeanClassSource}).", $"sınıf {otherClasses}/{EuropeanClassLimit}", Decisive: true));
            }
            // The detail tells apart a cost table that was not loaded from one that lacks this
            // level's entry.
            if (cost == null)
                conditions.Add(new SpendCondition("Bedel", ConditionState.Unknown, costs == null ? "Media.pk2 LevelData yüklenmedi: bedel bilinmiyor; SP yeterliliği söylenemez." : $"Sv{target} SP bedeli LevelData'da yok: bilinmiyor, 0 sayılmaz; SP yeterliliği söylenemez.", "bedel bilinmiyor", Decisive: true));
            else
            {
                conditions.Add(Met("Bedel", string.Format(Tr, "{0:N0} SP (LevelData sv{1})", cost, target)));
                conditions.Add(c.SkillPoints >= (uint)cost.Value
                    ? Met("SP", string.Format(Tr, "{0:N0} ≥ {1:N0}", c.SkillPoints, cost))
                    : new SpendCondition("SP", ConditionState.NotMet, string.Format(Tr, "yetersiz — {0:N0} / {1:N0} (eksik {2:N0}).", c.SkillPoints, cost, (uint)cost.Value - c.SkillPoints), string.Format(Tr, "SP {0:N0}/{1:N0}", c.SkillPoints, cost), Decisive: true));
            }
        }
        // The check blocks as soon as the total reaches the limit; for example, a total of 300
        // with a limit of 300 is blocked.
        var capBlocked = limit != null && c.MasteryTotal >= limit.Value;
        // An unknown limit is recorded with Decisive: false, unlike the known-and-exceeded case.
        conditions.Add(limit == null
            ? new SpendCondition("Toplam uzmanlık sınırı", ConditionState.Unknown, "bilinmiyor — oyun verisinde sayı yok (leveldata, gameworldconfigdata, skillmasterydata); şu an toplam " + c.MasteryTotal + ". Sınırsız sayılmaz; sunucu reddedebilir.", "sınır ?", Decisive: false)
            : !capBlocked ? Met("Toplam uzmanlık sınırı", $"toplam {c.MasteryTotal} + 1 ≤ {limit.Value} ({limit.Source})")
            : new SpendCondition("Toplam uzmanlık sınırı", ConditionState.NotMet, $"toplam {c.MasteryTotal} / sınır {limit.Value} ({limit.Source}): yeni seviye sunucu sınırını aşar.", $"toplam {c.MasteryTotal}/{limit.Value}", Decisive: true));
        // Priority: unknown level, then the character-level cap, the class limit, the total limit,
        // an unknown cost, then too little SP. LimitUnknown is returned only when everything else
        // passes but no limit is known; otherwise the result is Ready.
        var state = lvl == null ? MasteryLevelState.Unknown
            : ((int?)lvl >= c.Level) ? MasteryLevelState.AtCharacterLevel
            : classLimitBlocked ? MasteryLevelState.ClassLimit
            : capBlocked ? MasteryLevelState.TotalLimit
            : cost == null ? MasteryLevelState.CostUnknown
            : c.SkillPoints < (uint)cost.Value ? MasteryLevelState.NotEnoughSp
            : limit == null ? MasteryLevelState.LimitUnknown : MasteryLevelState.Ready;
        // This decision carries every condition, including the non-decisive unknown limit; the
        // auto planner reads its Failing and CanSend values.
        var decision = new SpendDecision(SpendOperation.MasteryLevelUp, conditions, OperationSupport.MasteryLevelUp);
        return new MasteryLevelCheck(id, lvl, c.Level, cost, c.SkillPoints, c.MasteryTotal, state) { Decision = decision };
    }

    /// <summary>Öğrenme isteğini hazırlar: beceriyi SkillData'dan bul, zincire çıkar, <see cref="Check"/> et.</summary>
  public static (SkillLearnCheck Check, string Error) CheckLearnRequest(uint skillId, SkillCharacterState c, RefData refs)
    {
        // A skill id missing from SkillData returns an error string with a null check.
        var skill = refs.Skill(skillId);
        if (skill == null) return (null, $"SkillData'da {skillId} kimlikli beceri yok.");
        var catalog = SkillTreeCatalog.Of(refs);
        var chain = catalog.ChainOfSkill(skillId);
        // A skill that exists but belongs to no learnable chain is reported separately from an
        // unknown id.
        if (chain == null) return (null, $"{skill.Name} [{skillId}] beceri penceresinde öğrenilebilir bir seviye satırı değil.");
        // The resolved skill is passed as requested, so Check judges exactly that level instead of
        // the chain's next level.
        return (Check(chain, c, catalog, skill), null);
    }

    /// <summary>Toplam uzmanlık sınırı: ayar (&gt;0) ve gözlenen sınır ikisi de varsa küçüğü; yalnız biri varsa o;
    /// ikisi de yoksa null (bilinmiyor).</summary>
    public static MasteryLimit LimitOf(MasterySettings settings, MasteryLimit observed = null)
    {
        // A TotalLimit of zero or below counts as not configured.
        MasteryLimit configuredLimit = settings.TotalLimit > 0 ? new MasteryLimit(settings.TotalLimit, "ayar: sunucu toplam sınırı") : null;
        // For example, configured 330 and observed 300 gives the observed limit; configured 300
        // and observed 330 gives the configured one. With only one, that one is used; with
        // neither, the result is null.
        return configuredLimit != null && observed != null && configuredLimit.Value > observed.Value ? observed : configuredLimit ?? observed;
    }

    /// <summary>Otomatik yükseltme planı (bot modülü ve UI önizleme aynı fonksiyon). Kurallar dizisinde yukarıdan aşağı,
    /// yalnız bir kez adım: ilk yükseltilebilen (seviye + Gap &lt; karakter ve <see cref="CheckMastery"/> sonucu) seçilir; o uygulanana kadar
    /// alttakiler sırada bekler. Tipli, eyleme dönüştürülebilir sebepli satırlar.</summary>
  public static IReadOnlyList<AutoMasteryRow> PlanAutoMastery(MasterySettings settings, SkillCharacterState state, IReadOnlyDictionary<byte, int> costs, MasteryLimit observed = null)
    {
        // One row is produced for each rule, in the rule order, whatever its outcome.
        var rows = new List<AutoMasteryRow>(settings.Rules.Count);
        // A negative Gap is clamped to 0.
        var gap = Math.Max(0, settings.Gap);
        // The limit is worked out once and shared by every rule's check.
        var limit = LimitOf(settings, observed);
        // After one rule has taken the single next step, later eligible rules are marked Behind.
        var picked = false;
        foreach (var r in settings.Rules)
        {
            // Disabled rules still get a check when live data exists and the id is nonzero, so the
            // row can show the current level.
            if (!r.Enabled || r.MasteryId == 0) { rows.Add(new AutoMasteryRow(r, state == null || r.MasteryId == 0 ? null : CheckMastery(r.MasteryId, state, costs, r.Name, limit), AutoMasteryStep.Disabled, "kapalı")); continue; }
            if (state == null) { rows.Add(new AutoMasteryRow(r, null, AutoMasteryStep.NoData, "canlı veri yok")); continue; }
            var check = CheckMastery(r.MasteryId, state, costs, r.Name, limit);
            var cur = check.Level;
            if (cur == null) { rows.Add(new AutoMasteryRow(r, check, AutoMasteryStep.Missing, "karakterde yok")); continue; }
            // For example, gap 5, mastery 36 and character Lv40 gives 41 ≥ 40, so the rule is
            // AtGap. Because it does not set picked, the next rule can still be chosen.
            if (cur + gap >= state.Level) { rows.Add(new AutoMasteryRow(r, check, AutoMasteryStep.AtGap, gap == 0 ? $"karakter seviyesinde ({cur}/{state.Level})" : $"Gap sınırında ({cur} + {gap} ≥ {state.Level})")); continue; }
            // Sınıf sınırı: bu uzmanlık sebebiyle atlanır, alttakilere geçilir.
            if (check.State == MasteryLevelState.ClassLimit) { rows.Add(new AutoMasteryRow(r, check, AutoMasteryStep.NotAllowed, "sınıf kısıtı: " + check.Decision.Failing.First().Short + " (alttaki uzmanlıklara geçilir)")); continue; }
            // Rules are checked for Missing, AtGap and ClassLimit before this point, so only the
            // first rule that gets past those skips takes the step.
            if (picked) { rows.Add(new AutoMasteryRow(r, check, AutoMasteryStep.Behind, "sırada: üstteki uzmanlık önce")); continue; }
            // picked is set before the state is examined, so a rule stuck on SP or an unknown cost
            // still holds back every rule below it.
            picked = true;
            // Each state not named here goes to CanSend. The default branch labels the row
            // "otomatik kapalı" when no rule is enabled, even though it is still marked Next.
            rows.Add(check.State switch
            {
                MasteryLevelState.CostUnknown => new AutoMasteryRow(r, check, AutoMasteryStep.CostUnknown, "SP bedeli bilinmiyor: yükseltilmez"),
                MasteryLevelState.NotEnoughSp => new AutoMasteryRow(r, check, AutoMasteryStep.WaitingSp, string.Format(Tr, "SP bekleniyor ({0:N0} / {1:N0})", check.SkillPoints, check.Cost)),
                MasteryLevelState.TotalLimit => new AutoMasteryRow(r, check, AutoMasteryStep.Blocked, "toplam sınır doldu (" + check.Decision.Failing.First().Short + ")"),
                _ => check.Decision.CanSend ? new AutoMasteryRow(r, check, AutoMasteryStep.Next, !settings.AnyEnabled ? "otomatik kapalı" : limit == null ? "yükseltilecek (sınır ?)" : "yükseltilecek")
                    : new AutoMasteryRow(r, check, AutoMasteryStep.Blocked, check.Decision.PrereqText),
            });
        }
        // The caller gets every row, including skipped and waiting ones, not just the chosen step.
        return rows;
    }

    /// <summary>Bir uzmanlığı hedef seviyeye (varsayılan karakter seviyesi) kadar, SP bedeli ve toplam sınırla planlar. Adım
    /// gönderilemezse <see cref="MasteryMaxPlan.Blocker"/> sebebiyle durur.</summary>
    public static MasteryMaxPlan PlanMasteryMax(uint id, SkillCharacterState c, IReadOnlyDictionary<byte, int> costs, string name = null, MasteryLimit limit = null, byte? target = null)
    {
        var displayName = string.IsNullOrEmpty(name) ? $"uzmanlık {id}" : name;
        // If the mastery is absent, start stays null, the loop never runs and no blocker is
        // recorded.
        byte? start = c.Masteries.TryGetValue(id, out var s) ? s : null;
        // The target defaults to the character level.
        var targetLevel = target ?? c.Level;
        var steps = new List<UpgradeStep>();
        // cs is the simulated state; each accepted step replaces it with an updated copy.
        var cs = c;
        MasteryLevelCheck blocker = null;
        // The loop ends at the target level, or at once if the mastery is missing from the state.
        while (cs.Masteries.TryGetValue(id, out var lv) && lv < targetLevel)
        {
            var check = CheckMastery(id, cs, costs, displayName, limit);
            // The plan stops at the first step whose decision cannot be sent or whose cost is
            // unknown, and that check is kept as the blocker.
            if (!check.Decision.CanSend || check.Cost is not { } cost) { blocker = check; break; }
            var to = (byte)(lv + 1);
            steps.Add(new UpgradeStep(lv, to, cost, cs.SkillPoints, cs.SkillPoints - (uint)cost));
            // A fresh dictionary leaves the caller's Masteries untouched. The next CheckMastery
            // sees the reduced SP and raised level; for example, 5000 SP minus a cost of 1200
            // leaves 3800 for the next step.
            cs = cs with { SkillPoints = cs.SkillPoints - (uint)cost, Masteries = new Dictionary<uint, byte>(cs.Masteries) { [id] = to } };
        }
        return new MasteryMaxPlan(id, displayName, start, targetLevel, steps, blocker, limit);
    }

    /// <summary>İstek listesi (zincir → hedef sv) için tam YÜKSELTME PLANI. Aynı zincir birden çok istenirse en yüksek hedef
    /// alınır; zincirler ön koşul sırasıyla tek tek bitirilir, her adım <see cref="Check"/> ile sınanır ve geçmezse sebebiyle durur.
    /// Hedef 0 ya da maksimumun üstündeyse zincirin maksimumu kullanılır.</summary>
    public static SkillUpgradePlan PlanSkills(IEnumerable<(SkillChain Chain, byte Level)> targets, SkillCharacterState c, SkillTreeCatalog catalog)
    {
        // Duplicate chains merge into one entry, using the first chain instance and the highest
        // level; for example, (A,3) and (A,7) become (A,7).
        var reqs = targets.GroupBy(t => t.Chain.GroupId).Select(g => (g.First().Chain, Level: g.Max(x => x.Level))).ToList();
        var cs = c;
        var chains = new List<SkillChainPlan>(reqs.Count);
        // Chains are handled one at a time in prerequisite order, and each starts from the state
        // the previous chains left.
        foreach (var (chain, request) in OrderByPrerequisites(reqs))
        {
            var start = cs.LearnedByGroup.GetValueOrDefault(chain.GroupId);
            // For example, a request of 0, or 12 on a chain whose maximum is 10, targets 10.
            var target = request == 0 || request > chain.MaxLevel ? chain.MaxLevel : request;
            var steps = new List<SkillPlanStep>();
            SkillLearnCheck blocker = null;
            while (cs.LearnedByGroup.GetValueOrDefault(chain.GroupId) < target)
            {
                // No level is passed, so Check tests the chain's next level in the simulated
                // state.
                var check = Check(chain, cs, catalog);
                // A step is taken only on a Met verdict with a known next level and cost; any
                // NotMet or Unknown condition stops the chain and keeps that check as its blocker.
                if (check.Decision.Verdict != PrereqVerdict.Met || check.Next == null || check.Cost is not { } cost) { blocker = check; break; }
                var next = check.Next;
                steps.Add(new SkillPlanStep(chain, next, cost, cs.SkillPoints, cs.SkillPoints - (uint)cost));
                // A copied LearnedByGroup records the new level, so later prerequisite checks on
                // other chains see it.
                cs = cs with { SkillPoints = cs.SkillPoints - (uint)cost, LearnedByGroup = new Dictionary<int, byte>(cs.LearnedByGroup) { [chain.GroupId] = next.Level } };
            }
            chains.Add(new SkillChainPlan(chain, start, target, steps, blocker));
        }
        // SP before planning and SP left after every simulated step, across all chains.
        return new SkillUpgradePlan(chains, c.SkillPoints, cs.SkillPoints);
    }

    /// <summary>Zincirleri ön koşul sırasına diz: bir zincirin herhangi bir seviyesi İSTENEN başka bir zinciri ön koşul olarak
    /// kullanıyorsa o zincir önce gelir; aksi hâlde uzmanlık/sayfa/sütun/satır/grup sırası korunur.</summary>
    private static IEnumerable<(SkillChain Chain, byte Level)> OrderByPrerequisites(List<(SkillChain Chain, byte Level)> items)
    {
        var ids = items.Select(i => i.Chain.GroupId).ToHashSet();
        // Each chain's needs list only other requested groups named as prerequisites by any of its
        // levels; self-references and groups that were not requested are left out.
        var needs = items.ToDictionary(i => i.Chain.GroupId, i => i.Chain.Levels.SelectMany(l => l.LearnPrerequisites.Select(p => p.Skill)).Where(g => g != i.Chain.GroupId && ids.Contains(g)).ToHashSet());
        // The base order is the SortKey order, so among chains that are ready, the earliest by
        // mastery, page, column, row and group is picked first.
        var pending = items.OrderBy(i => SortKey(i.Chain)).ToList();
        var done = new HashSet<int>();
        while (pending.Count > 0)
        {
            // Picks the first pending chain whose needed groups have all been yielded already.
            var pick = pending.FirstOrDefault(i => needs[i.Chain.GroupId].All(done.Contains));
            if (pick.Chain == null) pick = pending[0];   // döngü: ilkini al (ön koşul yine de Check ile denetlenir)
            // Each pass removes exactly one item, so the loop ends after items.Count passes even
            // when there is a cycle.
            pending.Remove(pick);
            done.Add(pick.Chain.GroupId);
            yield return pick;
        }
    }
}
