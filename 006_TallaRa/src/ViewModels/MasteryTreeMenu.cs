/*
 * Builds the right-click menu for a mastery tree node as plain data, with no UI types. Build picks
 * sections by node kind: a mastery node gets the mastery section, a skill or group node gets the
 * skill section, and a branch node gets both with a separator between them. Each item's enabled
 * state, check mark, label and tooltip come from the context: live character state, saved rules,
 * send blocks, earlier rejections, and plans from SkillTreeRules. Describe and PlanText turn those
 * plans into the tooltip summaries.
 */
using Alrorex.GameData;
using Alrorex.Shared.Bot;

namespace TallaRa.ViewModels;

/// <summary>
/// Sağ tık menüsünün içeriği — PURE (WPF yok): ağaçtaki bir düğüm + bağlam → menü
/// kalemleri. Menü mevcut SP, seviye, ön koşullar ve kurallara göre üretilir.
/// </summary>
public static class MasteryTreeMenu
{
    /// <summary>
    /// Used for every number in the menu text, so N0 uses Turkish group separators (12345 shows as
    /// "12.345").
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Beceri öğrenme isteği (0x70A1): ALROREX paketiyle DOĞRULANMADI. Üretim kapısı
    /// kapalıyken bunu menüdeki her beceri eylemi AÇIKÇA söyler.
    /// </summary>
    public static string SkillGateNote => OperationSupport.SkillLearn.Supported
        ? "Yalnız seçim ve plan: menü beceri isteği göndermez (otomatik beceri gönderimi bu " +
          "sürümde yok). SP harcanmaz."
        : "Yalnız seçim ve plan: beceri öğrenme isteği (0x70A1) ALROREX'da doğrulanmadığı için " +
          "gönderilmez (üretim kapısı kapalı; canlı yükseltme ayrıca doğrulanacak). SP harcanmaz.";

    /// <summary>Düğüm + bağlam → menü (kalemler + sağ panel metni).</summary>
    public static MasteryMenu Build(MasteryTreeNode node, MasteryMenuContext ctx)
    {
        // Items keep the order they are added, so the section order below is the menu order.
        List<MasteryMenuItem> items = new();
        switch (node.Kind)
        {
            case MasteryTreeNodeKind.Mastery:
                AddMastery(items, node, ctx);
                break;
            case MasteryTreeNodeKind.Branch:
                // A branch shows its mastery rows first, then its pooled skills after a separator.
                AddMastery(items, node, ctx);
                items.Add(MasteryMenuItem.Separator());
                AddSkills(items, node, ctx);
                break;
            default: // Skill veya Group
                AddSkills(items, node, ctx);
                break;
        }

        // The node travels with the items so the caller knows which node the menu belongs to.
        return new MasteryMenu(node, items);
    }

    /// <summary>
    /// Uzmanlık menüsü — Lv başlıkta; ardından maksimum seviyeye yükseltme kalemi ve
    /// otomatik yükseltmeyi aç/kapat kalemleri.
    /// </summary>
    private static void AddMastery(List<MasteryMenuItem> items, MasteryTreeNode node, MasteryMenuContext ctx)
    {
        MasteryEntry m = node.Mastery;
        // The level stays null, not 0, when there is no live state or the mastery is missing from
        // it; the title then shows "?" and MaxItem explains which case applies.
        byte? lv = ctx.State is { } s && s.Masteries.TryGetValue(m.Id, out byte v) ? v : null;
        string ls = lv?.ToString(Tr) ?? "?";
        // A branch's mastery rows add the mastery name in brackets, because the branch title alone
        // does not name the mastery they change.
        string suffix = node.Kind == MasteryTreeNodeKind.Branch ? $" ({m.Name})" : string.Empty;
        // The first rule for this mastery decides the state; a mastery counts as on only when that
        // rule exists and is enabled.
        MasteryRule? rule = ctx.Settings.Rules.FirstOrDefault(r => r.MasteryId == m.Id);
        bool isOn = rule is { Enabled: true };

        items.Add(MasteryMenuItem.Title(
            node.Kind == MasteryTreeNodeKind.Branch ? $"{node.Title} — Lv {ls} ({m.Name} ortak seviye)" : $"{m.Name} — Lv {ls}",
            isOn ? node.AutoText : "Otomatik yükseltme kapalı."));

        // MaxItem builds the full row; only its header gets the branch suffix added.
        items.Add(MaxItem(m, ctx, lv) with { Header = MaxItem(m, ctx, lv).Header + suffix });

        // A wait reason is added only when this rule is on but no rule is enabled overall. For
        // example, if isOn is true and AnyEnabled is false, the tooltip adds
        // MasteryTreeModel.WaitReason.
        string extra = ctx.Settings.AnyEnabled || !isOn ? string.Empty : " Şu an beklemede: " + MasteryTreeModel.WaitReason(ctx.Settings) + ".";
        // The "on" row is always enabled and is checked when the rule is already on. MasteryId and
        // MasteryName tell the handler which rule to add or enable.
        items.Add(new(MasteryMenuAction.MasteryAutoOn,
                "Otomatik yükseltmeyi aç" + suffix, true,
                isOn
                    ? "Açık (✓): " + node.AutoText + "." + extra
                    : m.Name + " otomatik yükseltme listesine eklenir (sıranın sonuna). Bot çalışırken, üstteki 'Otomatik uzmanlık yükselt' ve 'SP harcamasına izin veriyorum' açıksa uzmanlık seviyesi + Gap karakter seviyesinin altında kaldıkça birer seviye yükseltilir (motor: aynı plan). Kalıcı olması için 'Ayarları Kaydet'.",
                isOn)
            { MasteryId = m.Id, MasteryName = m.Name });

        // The "off" row is enabled only while the rule is on.
        items.Add(new(MasteryMenuAction.MasteryAutoOff,
                "Otomatik yükseltmeyi kapat" + suffix, isOn,
                isOn ? m.Name + " otomatik yükseltmeden çıkarılır (kural kapatılır; sıradaki yeri korunur). Kalıcı olması için 'Ayarları Kaydet'." : "Otomatik yükseltme zaten kapalı.")
            { MasteryId = m.Id, MasteryName = m.Name });
    }

    /// <summary>
    /// Checks run in this order: no live state, mastery missing from the state, a send block, an
    /// earlier rejection of the same request, and an empty plan. The row is enabled only when every
    /// check passes.
    /// </summary>
    private static MasteryMenuItem MaxItem(MasteryEntry m, MasteryMenuContext ctx, byte? level)
    {
        // Every disabled case shares the same header and ids; only the tooltip reason differs.
        MasteryMenuItem Off(string why) => new(MasteryMenuAction.MasteryMax, "Maksimum seviyeye yükselt", Enabled: false, ToolTip: why)
        { MasteryId = m.Id, MasteryName = m.Name };

        if (ctx.State is not { } s)
            return Off("Canlı karakter verisi yok: seviye, SP ve sınırlar bilinmiyor.");
        if (level is null)
            return Off(m.Name + " karakter verisinde yok (0x3013).");

        // The plan is computed before the send-block check, so even a blocked row's tooltip shows
        // what the upgrade would do.
        MasteryMaxPlan plan = SkillTreeRules.PlanMasteryMax(m.Id, s, ctx.Costs, m.Name, ctx.Limit);

        string limitText = ctx.Limit is { } lim
            ? $"Toplam uzmanlık sınırı: {lim.Value} ({lim.Source})."
            : "Toplam uzmanlık sınırı: bilinmiyor (oyun verisinde sayı yok); sunucu yine reddedebilir.";

        // When SendBlock is set, the row stays disabled even if the plan has steps.
        if (ctx.SendBlock is { } block)
            return Off($"Kapalı: {block}. Plan: {Describe(plan)} {limitText}");

        // The lookup is keyed on the current level and SP. The same request stays disabled after a
        // rejection until one of those values changes.
        if (ctx.Requests.RejectedBefore(SpendKind.MasteryLevel, m.Id, level.Value, s.SkillPoints) is { } same)
            return Off($"Kapalı: aynı istek ({same.Label}) sunucu tarafından reddedildi ({same.StateText}); seviye ya da SP değişmeden tekrar gönderilmez.");

        // A plan with no steps disables the row and shows the plan's stop reason.
        if (plan.Steps.Count == 0)
            return Off("Yükseltilemez: " + plan.StopText + ". " + limitText);

        // The header shows the range and total cost. For example, a current level of 10, reachable
        // 14 and total cost 2500 show as "(10 → 14, 2.500 SP)".
        return new MasteryMenuItem(MasteryMenuAction.MasteryMax,
            string.Create(Tr, $"Maksimum seviyeye yükselt ({plan.Current} → {plan.Reachable}, {plan.TotalCost:N0} SP)"), Enabled: true,
            ToolTip: Describe(plan) + " Onay sorulur; adımlar tek tek gönderilir, her adım " +
                       "sunucu onayı ve tam SP düşüşüyle doğrulanır; ret ya da belirsizlikte durur (tekrar denenmez). " + limitText)
        { MasteryId = m.Id, MasteryName = m.Name };
    }

    /// <summary>Uzmanlık yükseltme planı özeti.</summary>
    public static string Describe(MasteryMaxPlan p) => p.Steps.Count == 0
        ? p.Name + ": yükseltme yok — " + p.StopText + "."
        : string.Create(Tr, $"{p.Name}: {p.Current} → {p.Reachable} ({p.Steps.Count} seviye, toplam {p.TotalCost:N0} SP; ") +
          string.Create(Tr, $"SP {p.Steps[0].SpBefore:N0} → {p.Steps[^1].SpAfter:N0}). Hedef {p.Target} (karakter seviyesi)") +
          (p.ReachesTarget ? "." : $"; {p.Reachable} seviyesinde durur: {p.StopText}.");

    /// <summary>Beceri bölümü: düğüm — tek beceri, grup ya da dal beceri havuzu.</summary>
    private static void AddSkills(List<MasteryMenuItem> items, MasteryTreeNode node, MasteryMenuContext ctx)
    {
        // Each skill node below this node contributes its chain: one chain for a skill node,
        // several for a group or branch.
        List<SkillChain> chains = node.SkillNodes().Select(n => n.Chain!).ToList();
        bool single = node.Kind == MasteryTreeNodeKind.Skill;

        string title;
        if (!single)
        {
            title = $"{node.Title} — beceri grubu ({chains.Count} beceri)";
        }
        else
        {
            // With no live state, the learned level shows "?" instead of the 0 that LearnedLevel
            // would return.
            string sv = ctx.State is { } s1 ? LearnedLevel(chains[0]).ToString(Tr) : "?";
            title = $"{node.Title} — sv {sv}/{chains[0].MaxLevel}";
        }

        // Counts the chains that have an enabled rule, so the title can show, for example, "✓
        // otomatik plan 2/5".
        int autoCount = chains.Count(c => AutoEnabled(c));
        items.Add(MasteryMenuItem.Title(title + (autoCount > 0 ? $" · ✓ otomatik plan {autoCount}/{chains.Count}" : string.Empty), SkillGateNote));

        // İşlemler hangi beceriye uygulanıyor? Tek beceri → kendisi; grup → en üst seviyede
        // olmayan ilk beceri; yoksa işlem satırları açıklamalı olarak kapalıdır.
        SkillChain? target = single ? chains[0] : chains.FirstOrDefault(c => LearnedLevel(c) < c.MaxLevel);
        // Every Plan call below is reached only when this is false, which is why Plan can use
        // State with the null-forgiving operator.
        bool noData = ctx.State is not { };

        if (target is null || noData)
        {
            items.Add(new(MasteryMenuAction.SkillNext, "Seçili beceriyi yükselt", false,
                noData ? "Canlı karakter verisi yok: öğrenilmiş seviye bilinmiyor." : "Grubun bütün becerileri en üst seviyede."));
        }
        else
        {
            byte cur = LearnedLevel(target);
            // The next level is capped at MaxLevel. With cur 3 and MaxLevel 5 the target is 4 and
            // the row is enabled; with cur 5 the target stays 5 and the row is disabled. The row
            // is checked only when an enabled rule targets exactly cur + 1.
            SkillUpgradePlan nextPlan = Plan(ctx, new[] { (target, (byte)Math.Min(cur + 1, target.MaxLevel)) });
            SkillAutoRule? r = RuleFor(target);
            items.Add(new(MasteryMenuAction.SkillNext,
                    cur >= target.MaxLevel ? "Seçili beceriyi yükselt (en üst seviyede)" : $"Seçili beceriyi yükselt ({target.Name} sv {cur} → {cur + 1})",
                    cur < target.MaxLevel, PlanText(nextPlan) + " " + SkillGateNote, r is { Enabled: true } && r.TargetLevel > 0 && r.TargetLevel == cur + 1)
            { Chains = new[] { target }, TargetLevel = (byte)Math.Min(cur + 1, target.MaxLevel) });
        }

        // Maksimum yükselt: hedef 0 — becerinin kendi en üst seviyesi; plan şu an SP ile
        // ulaşılabilen seviyeyi gösterir.
        if (target is null || noData)
        {
            items.Add(new(MasteryMenuAction.SkillMax, "Maksimum mümkün seviyeye yükselt", false,
                noData ? "Canlı karakter verisi yok." : "Grubun bütün becerileri en üst seviyede."));
        }
        else
        {
            SkillUpgradePlan maxPlan = Plan(ctx, new[] { (target, (byte)0) });
            // The first chain entry of the one-target plan gives the level reachable now, shown
            // next to the skill's top level.
            byte max = maxPlan.Chains[0].Reachable;
            items.Add(new(MasteryMenuAction.SkillMax,
                    $"Maksimum mümkün seviyeye yükselt ({target.Name}: şimdi sv {max} / en üst {target.MaxLevel})",
                    Enabled: LearnedLevel(target) < target.MaxLevel, ToolTip: PlanText(maxPlan) + " " + SkillGateNote,
                    IsChecked: RuleFor(target) is { Enabled: true } u && u.TargetLevel == 0)
            { Chains = new[] { target }, TargetLevel = 0 });
        }

        // Tümünü yükselt: bir beceri ve ona bağlı (onu ön koşul olarak isteyen) aynı ırktaki
        // ya da ırktan bağımsız beceriler en üst seviyeye.
        List<SkillChain> group = single ? ([chains[0], .. ctx.Catalog.Dependents(chains[0]).Where(d => d.Race == chains[0].Race || d.Race == SkillRace.Unknown)]) : chains;
        // Without live data every chain stays in the list; that case is handled before the list is
        // used.
        List<SkillChain> unlocked = group.Where(c => noData || LearnedLevel(c) < c.MaxLevel).ToList();
        // A single skill with no dependents of the same race, or of SkillRace.Unknown, leaves the
        // group holding only itself.
        if (single && group.Count == 1)
        {
            items.Add(new(MasteryMenuAction.SkillAll, "Alt becerilerin tamamını yükselt", Enabled: false,
                ToolTip: chains[0].Name + " becerisine bağlı (onu ön koşul olarak isteyen) beceri yok."));
        }
        else if (noData || unlocked.Count == 0)
        {
            items.Add(new(MasteryMenuAction.SkillAll, $"Alt becerilerin tamamını yükselt ({group.Count} beceri)", false,
                noData ? "Canlı karakter verisi yok." : "Hepsi en üst seviyede."));
        }
        else
        {
            // All group chains are planned together with target 0. The row is checked only when
            // every chain has an enabled rule targeting 0.
            SkillUpgradePlan allPlan = Plan(ctx, group.Select(c => (c, (byte)0)));
            items.Add(new(MasteryMenuAction.SkillAll,
                $"Alt becerilerin tamamını yükselt ({group.Count} beceri)", true,
                (single ? $"{chains[0].Name} ve ona bağlı {group.Count - 1} beceri" : $"{node.Title} grubunun {group.Count} becerisi") +
                $", en üst seviyeye (ön koşul sırasıyla). {PlanText(allPlan)} {SkillGateNote}",
                IsChecked: group.All(c => RuleFor(c) is { Enabled: true, TargetLevel: 0 }))
            { Chains = group, TargetLevel = 0 });
        }

        // Otomatik planı açık beceriler için kapatma kalemi.
        var selected = chains.Where(c => RuleFor(c) is { Enabled: true }).ToList();
        // The count appears only for multi-skill nodes with at least one enabled rule, and the row
        // is enabled only then. Chains holds just the skills whose rules get turned off.
        items.Add(new(MasteryMenuAction.SkillAutoOff, single || selected.Count == 0 ? "Otomatik yükseltmeyi kapat" : $"Otomatik yükseltmeyi kapat ({selected.Count} beceri)",
            selected.Count > 0,
            ToolTip: selected.Count > 0 ? "Seçim kaldırılır: " + string.Join(", ", selected.Select(c => c.Name)) + ". Kalıcı olması için 'Ayarları Kaydet'." : "Otomatik yükseltme (plan) zaten kapalı.")
        { Chains = selected });

        // Returns 0 both when there is no live state and when the group is missing from
        // LearnedByGroup.
        byte LearnedLevel(SkillChain c) => ctx.State is { } s ? s.LearnedByGroup.GetValueOrDefault(c.GroupId) : (byte)0;
        // The last matching rule wins, unlike the mastery lookup, which takes the first.
        SkillAutoRule? RuleFor(SkillChain c) => ctx.Settings.SkillRules.LastOrDefault(r => r.GroupId == c.GroupId);
        bool AutoEnabled(SkillChain c) => RuleFor(c) is { Enabled: true };
    }

    /// <summary>
    /// Sends the chain/target pairs to SkillTreeRules.PlanSkills with the current state and
    /// catalog.
    /// </summary>
    private static SkillUpgradePlan Plan(MasteryMenuContext ctx, IEnumerable<(SkillChain Chain, byte TargetLevel)> targets)
        => SkillTreeRules.PlanSkills(targets, ctx.State!, ctx.Catalog);

    public static string PlanText(SkillUpgradePlan plan)
    {
        List<string> parts = new();
        // With no steps, the plan line only says nothing can be learned now; any blocked-chain
        // lines below are still added.
        if (plan.StepCount == 0) parts.Add("Plan: şu an öğrenilebilecek seviye yok.");
        else
        {
            SkillPlanStep first = plan.Steps.First();
            // Shows the total, the SP before and after, and the first step's chain, level, level
            // id and cost.
            parts.Add(string.Create(Tr, $"Plan: {plan.StepCount} adım, toplam {plan.TotalCost:N0} SP (SP {plan.SpBefore:N0} → {plan.SpAfter:N0}); ilk adım ") +
                      string.Create(Tr, $"{first.Chain.Name} sv{first.Level.Level} [{first.Level.Id}] {first.Cost:N0} SP."));
        }

        // Hedefe ulaşamayan ilk üç zincir.
        foreach (var blocked in plan.Chains.Where(c => !c.ReachesTarget).Take(3))
            parts.Add($"{blocked.Chain.Name}: öğrenilmiş sv {blocked.Current}, hedef sv {blocked.Target}, ulaşılabilir sv {blocked.Reachable} — {blocked.StopText}.");
        // The parts are joined with spaces so they read as one tooltip paragraph.
        return string.Join(" ", parts);
    }
}
