/*
 * Backs the bot window's mastery and skill tab. It edits the in-memory auto-upgrade lists in
 * Settings.Mastery, builds and describes the mastery tree, and works out whether the level-up and
 * learn commands may run. Every rule edit calls OnMasteryOptionsChanged and tells the user to
 * press 'Ayarları Kaydet' to keep it. A refresh runs through RaiseMasterySection or
 * OnMasteryTreeShown into RefreshMasteryTree. That method loads reference data first if needed,
 * then observes requests, updates _masteryTree, rewrites the texts, continues any running level-up
 * and manages the one-second timer. The state shared across these methods is _masteryTree,
 * _treeSample, _masteryRun and SelectedTreeNode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using Alrorex.GameData;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

public sealed partial class BotWindowViewModel
{
    // ---------- 'Otomatik yükselt' ----------

    /// Uzmanlığı otomatik yükseltme kurallarına ekler ya da kuralını pasif yapar.
    private void SetMasteryAuto(uint masteryId, string name, bool on)
    {
        // The settings list is changed in place, so changes live only in memory until the settings
        // are saved.
        var rules = this.Settings.Mastery.Rules;
        // Only the first rule with this mastery id is looked at; any later duplicates are left as
        // they are.
        var rule = rules.FirstOrDefault(r => r.MasteryId == masteryId);

        // On → kurala ekle (yoksa) ve etkinleştir; Off → yalnız pasif.
        var remembered = on && rule is { Enabled: true };
        if (on)
        {
            if (rule == null)
            {
                // A new rule is added at the end of the list, so it has the lowest priority in the
                // top-down order.
                rules.Add(new MasteryRule { MasteryId = masteryId, Name = name, Enabled = true });
            }
            else
            {
                rule.Enabled = true;
            }
        }
        else if (rule != null)
        {
            // Turning a rule off keeps it in the list, so its place in the order survives when it
            // is turned on again.
            rule.Enabled = false;
        }

        this.OnMasteryOptionsChanged();

        var m = this.Settings.Mastery;
        // When the rule is on, the message says whether it applies now (any rule enabled) or why
        // it is waiting, using MasteryTreeModel.WaitReason.
        this.MasteryMessage = !on
            ? $"'{name}' otomatik yükseltmeden çıkarıldı. Kalıcı olması için 'Ayarları Kaydet'."
            : $"'{name}' {(remembered ? "zaten " : string.Empty)}otomatik yükseltmede (✓). " +
              (m.AnyEnabled ? "Bot çalışırken uygulanır." : "Şu an beklemede: " + MasteryTreeModel.WaitReason(m) + ".")
              + " Kalıcı olması için 'Ayarları Kaydet'.";
        // The same text also goes to the general action message line.
        this.GameActionMessage = this.MasteryMessage;
    }

    /// <summary>
    /// CanExecute for MoveMasteryRule. It is false when nothing is selected, when the selected
    /// mastery has no rule, or when the rule is already at the edge. With three rules and the
    /// selection at index 0, "up" is false and "down" is true. Any direction other than "up" counts
    /// as down.
    /// </summary>
    private bool CanMoveMasteryRule(string direction)
    {
        var node = this.SelectedTreeNode;
        if (node is null)
        {
            return false;
        }

        var rules = this.Settings.Mastery.Rules;
        var index = rules.FindIndex(r => r.MasteryId == node.Mastery.Id);
        // FindIndex gives -1 when there is no rule, which fails the index >= 0 test.
        return index >= 0 && (direction == "up" ? index > 0 : index < rules.Count - 1);
    }

    /// Oynama sırasını değiştirir: sıra üstten aşağı yürür, uygulanan ilk kural kazanır.
    [RelayCommand(CanExecute = nameof(CanMoveMasteryRule))]
    private void MoveMasteryRule(string direction)
    {
        var node = this.SelectedTreeNode;
        if (node is null)
        {
            return;
        }

        var rules = this.Settings.Mastery.Rules;
        // Gives -1 if the selected mastery has no rule; the guard below catches that as well as
        // moves past either end.
        var from = rules.FindIndex(r => r.MasteryId == node.Mastery.Id);
        var to = direction == "up" ? from - 1 : from + 1;
        if (from < 0 || to < 0 || to >= rules.Count)
        {
            return;
        }

        (rules[from], rules[to]) = (rules[to], rules[from]);
        // After the swap, rules[to] is the rule that moved, so the message below names it and
        // shows its 1-based position.
        this.OnMasteryOptionsChanged();
        // Example: moving the rule at index 2 up gives to = 1, so the message shows position 2.
        this.MasteryMessage = $"'{this.NameOf(rules[to])}' otomatik sırada {to + 1}. Kalıcı olması için 'Ayarları Kaydet'.";
    }

    /// 'Otomatik uzmanlık sırası' kartındaki Temizle: her şeyi otomatikten çıkarır.
    [RelayCommand]
    private void ClearMasteryRules()
    {
        // Clear removes the rules entirely rather than disabling them, so their order is lost too.
        this.Settings.Mastery.Rules.Clear();
        this.OnMasteryOptionsChanged();
        this.MasteryMessage = "Otomatik uzmanlık listesi temizlendi. Kalıcı olması için 'Ayarları Kaydet'.";
    }

    /// 'Otomatik beceri sırası' kartındaki Temizle: komut hiç gönderilmez.
    [RelayCommand]
    private void ClearSkillRules()
    {
        // Skill rules are removed entirely here, unlike DeselectSkillUpgrades, which only disables
        // them.
        this.Settings.Mastery.SkillRules.Clear();
        this.OnMasteryOptionsChanged();
        this.MasteryMessage = "Otomatik beceri seçimleri temizlendi. Kalıcı olması için 'Ayarları Kaydet'.";
    }

    /// 'Tüm alt becerileri yükselt': verilen beceri zincirlerini hedef seviyeyle otomatik plana alır.
    /// Komut GÖNDERİLMEZ: 0x70A1 istek biçimi doğrulanmadı.
    private void SelectSkillUpgrades(MasteryMenuItem item)
    {
        // Skill rules are matched by GroupId, not by mastery id.
        var rules = this.Settings.Mastery.SkillRules;
        foreach (var chain in item.Chains)
        {
            // If the same group appears more than once, the last rule is the one updated.
            var rule = rules.LastOrDefault(r => r.GroupId == chain.GroupId);
            if (rule is null)
            {
                // A chain with no rule gets a new enabled rule at the item's target level.
                rules.Add(new SkillAutoRule
                {
                    GroupId = chain.GroupId, MasteryId = chain.MasteryId, Name = chain.Name,
                    TargetLevel = item.TargetLevel, Enabled = true,
                });
            }
            else
            {
                // An existing rule is enabled again and takes the current target level, mastery id
                // and name, replacing its old values.
                rule.Enabled = true;
                rule.TargetLevel = item.TargetLevel;
                rule.MasteryId = chain.MasteryId;
                rule.Name = chain.Name;
            }
        }

        this.OnMasteryOptionsChanged();
        // A plan can only be made when both the live state and the catalog are present; otherwise
        // plan stays null and the message says it is unknown.
        var plan = this._masteryTree.State is { } s && this._masteryTree.Catalog is { } cat
            ? SkillTreeRules.PlanSkills(item.Chains.Select(c => (c, item.TargetLevel)), s, cat)
            : null;
        // At most four chain names are listed. With six chains the message shows four names
        // followed by " … +2".
        this.MasteryMessage = $"{item.Chains.Count} beceri otomatik plana alındı (✓): " +
                              $"{string.Join(", ", item.Chains.Take(4).Select(c => c.Name))}" +
                              $"{(item.Chains.Count > 4 ? $" … +{item.Chains.Count - 4}" : string.Empty)}. " +
                              $"{(plan is null ? "Canlı veri yok: plan bilinmiyor. " : MasteryTreeMenu.PlanText(plan) + " ")}" +
                              "Gönderilmedi: 0x70A1 istek biçimi doğrulanmadı (gerçek örnek yok) — yalnız seçim ve plan, SP harcanmadı. "
                              + "Kalıcı olması için 'Ayarları Kaydet'.";
        this.GameActionMessage = this.MasteryMessage;
    }

    /// Verilen becerileri otomatik seçimden çıkarır (hiçbir şey göndermez).
    private void DeselectSkillUpgrades(IReadOnlyList<SkillChain> chains)
    {
        // A hash set of the given group ids. Rules in the set are disabled but stay in the list;
        // ids with no rule are ignored.
        var ids = chains.Select(c => c.GroupId).ToHashSet();
        foreach (var rule in this.Settings.Mastery.SkillRules.Where(r => ids.Contains(r.GroupId)))
        {
            rule.Enabled = false;
        }

        this.OnMasteryOptionsChanged();
        this.MasteryMessage = $"{chains.Count} beceri otomatik plandan çıkarıldı. Kalıcı olması için 'Ayarları Kaydet'.";
        this.GameActionMessage = this.MasteryMessage;
    }

    /// Kullanıcıya onay sorusu soran, görünümün verdiği geri çağrı.
    internal Func<string, string, bool>? MasteryAsk { get; set; }

    /// <summary>
    /// Roots of the current tree; a change notification for this is raised whenever
    /// _masteryTree.Update reports a rebuild.
    /// </summary>
    public IReadOnlyList<MasteryTreeNode> MasteryTreeNodes => this._masteryTree.Roots;

    /// Düğüm menüsü ağaç durumunu sınıfın dışında tutmadan okur.
    internal MasteryTreeModel MasteryTreeState => this._masteryTree;

    /// Liste sekmesi için ham karakter uzmanlıkları.
    public IReadOnlyList<MasteryView> MasteryItems => this.World?.Masteries ?? Array.Empty<MasteryView>();
    /// <summary>
    /// Returns "Canlı veri yok." when there is no character. Otherwise it gives SP, counts and the
    /// sum of all mastery levels.
    /// </summary>
    public string MasterySummary =>
        this.World?.Character is not { } c ? "Canlı veri yok."
            : $"SP {c.SkillPoints:N0} · uzmanlık {this.World.Masteries.Count} · beceri {this.World.Skills.Count} · seviye toplamı {this.World.Masteries.Sum(m => m.Level)}";

    /// <summary>
    /// Called when world data changes. The list and summary are always notified.
    /// </summary>
    private void RaiseMasterySection()
    {
        // Liste ve özet her zaman; ağaç yalnız gösterilirken ya da bir istek sürerken.
        this.OnPropertyChanged(nameof(this.MasteryItems));
        this.OnPropertyChanged(nameof(this.MasterySummary));
        // The tree is rebuilt only when the mastery section is showing, a request is pending, a
        // max-level run is active or a sample is loaded. This keeps pending requests and runs
        // moving while another tab is open.
        if (this.SelectedSection?.Key == "mastery" || this._masteryTree.Requests.Pending != null || this._masteryRun != null || this._treeSample != null)
        {
            this.RefreshMasteryTree();
        }
    }

    /// Sekme ilk gösterildiğinde: Media.pk2’den ağaç, gerekirse önce referanslar.
    internal void OnMasteryTreeShown() => this.RefreshMasteryTree();

    /// Ağaçtaki seçimi görünümden aktarır; aynı düğüm yeniden atanmaz.
    internal void SelectMasteryTreeNode(MasteryTreeNode node)
    {
        // The reference check means the setter runs only for a different node instance.
        if (!ReferenceEquals(node, this.SelectedTreeNode))
        {
            this.SelectedTreeNode = node;
        }
    }

    /// <summary>
    /// Loads reference data in the background; on success it calls RefreshMasteryTree again to
    /// build the tree.
    /// </summary>
    private async Task LoadTreeRefsAsync()
    {
        if (await this.RefsAsync() is null)
        {
            this._treeRefsRequested = false; // Yeniden deneme yolu kapalı kalmasın.
            this.MasteryTreeSummary = "Media.pk2 okunamadı: uzmanlık ağacı kurulamadı (profilin oyun klasörünü denetleyin).";
            return;
        }

        this.RefreshMasteryTree();
    }

    /// Ağacı kurar, özetini yazar ve bekleyen istekleri gözler; seçimi yeniden çözümler.
    private void RefreshMasteryTree()
    {
        // Tree-specific references are used first, then the general ones; with neither, loading is
        // started.
        if ((this._treeRefs ?? this._refs) is not { } refs)
        {
            // The flag makes sure only one background load starts while the first one is still
            // running.
            if (!this._treeRefsRequested)
            {
                this._treeRefsRequested = true;
                _ = this.LoadTreeRefsAsync(); // Bitince ağacı kendiliğinden kurar.
            }

            this.MasteryTreeSummary = "Uzmanlık ağacı: Media.pk2 referans verisi yükleniyor…";
            return;
        }

        // Key, race and state come from the sample if there is one; otherwise they come from the
        // live character.
        var catalog = SkillTreeCatalog.Of(refs);
        var c = this.World?.Character;
        var sample = this._treeSample;
        var key = sample is not null ? "örnek" : MasteryTreeModel.CharacterKeyOf(this.Row.Id, c);
        // With no sample and no character, the race the tree already had is kept rather than set
        // to unknown.
        var race = sample?.Race ?? (c is null ? this._masteryTree.Race : MasteryTreeModel.RaceOf(c));
        var state = sample ?? (c is not null && this.World is not null ? MasteryTreeModel.StateOf(this.World, refs) : null);

        if (sample is null)
        {
            // Requests are only observed against live data; a sample never updates request state.
            this._masteryTree.Requests.Observe(this.World, key, r => this.LevelOfRequest(r, refs), DateTime.UtcNow);
        }

        // Update returns true when it rebuilt the tree, for example after a change of character
        // key or race.
        if (this._masteryTree.Update(catalog, key, race, state, refs.MasterySp, this.Settings.Mastery))
        {
            this.OnPropertyChanged(nameof(this.MasteryTreeNodes));
            this.SelectedTreeNode = null; // Yeni karakterin ağacı; eskiden kalan seçim yeni ağaçta anlamsız.
        }

        this.UpdateMasterySummary(catalog, c, race, state);
        this.UpdateMasteryDetails();
        this.UpdateRequestTexts();
        this.UpdateMasteryAutoTexts();
        // This runs after the texts are refreshed, so a run step sees the newly observed request
        // state.
        this.ContinueMasteryRun(); // Beklenen 0xB0A2 gelmiş olabilir.
        // The timer is checked last, so it reflects whether a request is still pending after this
        // refresh.
        this.EnsureMasteryTimer();
    }

    /// İsteğin hedefinin (uzmanlık ya da beceri grubu) şimdiki seviyesi; bilinmiyorsa null.
    private byte? LevelOfRequest(SpendRequest r, RefData refs) => this.World is null ? null
        : r.Kind != SpendKind.MasteryLevel ? SkillCharacterState.GroupLevels(this.World.Skills.Select(s => s.Id), refs).GetValueOrDefault((int)r.TargetId)
        : this.World.Masteries.FirstOrDefault(m => m.Id == r.TargetId)?.Level;

    /// <summary>
    /// Writes MasteryTreeSummary and its tooltip. The tooltip carries the data-source and limit
    /// policy text, which stays empty when the catalog has no masteries for the race.
    /// </summary>
    private void UpdateMasterySummary(
        SkillTreeCatalog catalog, Alrorex.Shared.Game.CharacterView? c, SkillRace race, SkillCharacterState? state)
    {
        var entries = catalog.For(race);
        // The limit text shows the known total mastery limit and its source, or warns that the
        // server may still refuse.
        var limit = this._masteryTree.Limit is { } l ? $"Toplam uzmanlık sınırı: {l.Value} ({l.Source})."
            : "Toplam uzmanlık sınırı: bilinmiyor (oyun verisinde sayı yok); sunucu yine reddedebilir.";
        var policy = entries.Count == 0 ? string.Empty
            : $"Ağaç: {MasteryTreeModel.RaceText(race)} uzmanlıkları Media.pk2'den ({entries.Count} uzmanlık, {entries.Sum(m => m.Chains.Count())} beceri zinciri: {string.Join(", ", entries.Select(m => $"{m.Name} {m.Id}"))}). " +
              $"Seviyeler karakter verisinden (0x3013) ve 0xB0A2 güncellemesinden. {limit}" +
              (race == SkillRace.European
                  ? " Avrupa sınıf kısıtı: en çok 2 sınıf (SRO Avrupa kuralı; ALROREX'da canlı Avrupa karakteriyle doğrulanmadı)." : string.Empty);
        // Example: a state total of 120 with a limit of 300 gives "120/300". Without a limit it
        // gives "120 (sınır ?)", and with no state the number part is empty.
        var total = this._masteryTree.Limit is { } max
            ? $"{state?.MasteryTotal}/{max.Value}"
            : $"{state?.MasteryTotal} (sınır ?)";

        // The sample summary is returned first, because a sample has no live character.
        if (this._treeSample is { } sample)
        {
            this.MasteryTreeSummary = string.Format(CultureInfo.GetCultureInfo("tr-TR"),
                "{0} · {1} · Lv{2} · SP {3:N0} · uzmanlık toplamı {4}",
                "ÖRNEK (yerel, canlı değil)", MasteryTreeModel.RaceText(sample.Race), sample.Level, sample.SkillPoints,
                total);
            this.MasteryTreeSummaryTip = "Ekran görüntüsü örneği: ağaç gerçek Media.pk2 verisinden, seviyeler ve öğrenilen beceriler örnektir (canlı değil, kaydedilmez). " + policy;
            return;
        }

        if (c is null || state is null)
        {
            this.MasteryTreeSummary = "Canlı karakter verisi yok: ırk bilinmiyor; ağaç karakter dünyaya girince kurulur.";
            this.MasteryTreeSummaryTip = policy;
            return;
        }

        // An unknown race gets no tree at all, so the wrong race's tree is never shown.
        if (race == SkillRace.Unknown)
        {
            this.MasteryTreeSummary = $"{c.Name}: ırk bilinmiyor (model {c.ModelCode}); yanlış ırkın ağacı gösterilmez.";
            this.MasteryTreeSummaryTip = policy;
            return;
        }

        // Formatted with the tr-TR culture, so SP 12345 is shown as "12.345".
        this.MasteryTreeSummary = string.Format(CultureInfo.GetCultureInfo("tr-TR"),
            "{0} · {1} · Lv{2} · SP {3:N0} · uzmanlık toplamı {4}",
            c.Name, MasteryTreeModel.RaceText(race), c.Level, c.SkillPoints,
            total);
        this.MasteryTreeSummaryTip = policy;
    }

    /// <summary>
    /// Fills the detail panel for the selected node, then recomputes the gates and button tooltips
    /// and re-queries both commands.
    /// </summary>
    private void UpdateMasteryDetails()
    {
        var node = this.SelectedTreeNode;
        var state = this._masteryTree.State;
        if (node is null)
        {
            this.MasteryDetailTitle = "Bir uzmanlık ya da beceri seçin";
            this.MasteryDetailSubtitle = string.Empty;
            this.MasteryDetailIcon = string.Empty;
            this.MasteryDetailText = "Ağaçta bir düğüm seçin. Açmak ve seçmek hiçbir şey göndermez. Sağ tık: yükseltme ve otomatik yükseltme seçenekleri.";
            // Passing null clears the verdict, prerequisite, support and result lines.
            this.SetDecisionLines(null, null);
        }
        else
        {
            this.MasteryDetailIcon = node.Icon;
            switch (node.Kind)
            {
                case MasteryTreeNodeKind.Skill:
                    this.MasteryDetailTitle = $"{node.Chain.Name} {node.LevelLabel}".TrimEnd();
                    // The sub-page name is added only when the node has a branch with Sub of 0 or
                    // more.
                    this.MasteryDetailSubtitle = node.Mastery.Name + (node.Branch is { Sub: >= 0 } b ? $" › {b.Name}" : string.Empty) + $" · {node.Chain.Code}";
                    this.MasteryDetailText = state is null || node.SkillCheck is null
                        ? "Canlı karakter verisi yok: seviye ve önkoşullar bilinmiyor."
                        : MasteryTreeModel.SkillDetails(node.SkillCheck, state, node.Mastery.Name) + Environment.NewLine + MasteryTreeModel.SkillPlanDetails(node);
                    // The decision is left out when there is no live state. The result line shows
                    // the last learn request for this skill group.
                    this.SetDecisionLines(
                        state is null ? null : node.SkillCheck?.Decision,
                        this._masteryTree.Requests.Last(SpendKind.SkillLearn, (uint)node.Chain.GroupId));
                    break;
                case MasteryTreeNodeKind.Series:
                    this.MasteryDetailTitle = $"{node.Title} {node.LevelLabel}".TrimEnd();
                    this.MasteryDetailSubtitle = $"{node.Mastery.Name} · beceri grubu (beceri penceresi sütun {node.Series.Column + 1})";
                    this.MasteryDetailText = string.Join(Environment.NewLine, node.SkillNodes().Select(n =>
                        $"{n.Marker} {n.Title} {n.LevelLabel} {n.TargetText} {n.StateText}".Replace("  ", " ", StringComparison.Ordinal).Trim()));
                    this.SetDecisionLines(null, null);
                    // Set after SetDecisionLines, because that call overwrites MasteryVerdictText.
                    this.MasteryVerdictText = node.AutoText.Length > 0
                        ? node.AutoText
                        : "Beceri grubu: sağ tık › Alt becerilerin tamamını yükselt (yalnız seçim ve plan).";
                    break;
                case MasteryTreeNodeKind.Branch:
                    this.MasteryDetailTitle = $"{node.Branch.Name} {node.LevelLabel}".TrimEnd();
                    this.MasteryDetailSubtitle = $"{node.Mastery.Name} alt sayfası (uzmanlık seviyesi ortak, kimlik {node.Mastery.Id})";
                    this.MasteryDetailText = $"Beceriler: {MasteryTreeModel.LearnedText(node)} öğrenilmiş.{Environment.NewLine}{node.Branch.Description}";
                    this.SetDecisionLines(null, null);
                    // Also set after SetDecisionLines, so this hint is the one that stays.
                    this.MasteryVerdictText = "Alt sayfa: uzmanlık +1 için " + node.Mastery.Name + "'ı, beceri için bir beceriyi seçin.";
                    break;
                default:
                    this.MasteryDetailTitle = $"{node.Mastery.Name} {node.LevelLabel}".TrimEnd();
                    this.MasteryDetailSubtitle = $"{node.Mastery.TabName} · kimlik {node.Mastery.Id}";
                    this.MasteryDetailText = state is null || node.MasteryCheck is null
                        ? "Canlı karakter verisi yok: seviye bilinmiyor."
                        : MasteryTreeModel.MasteryDetails(node.MasteryCheck, node.Mastery, state, MasteryTreeModel.LearnedText(node))
                          + (node.AutoText.Length > 0 ? Environment.NewLine + node.AutoText : string.Empty);
                    // The result line shows the last level request for this node's mastery.
                    this.SetDecisionLines(
                        state is null ? null : node.MasteryCheck?.Decision,
                        this._masteryTree.Requests.Last(SpendKind.MasteryLevel, node.Mastery.Id));
                    break;
            }
        }

        Alrorex.GameData.MasteryLevelCheck? check;
        // MasteryGate covers both the send checks and a running max-level job; null means the
        // button is open.
        var gate = this.MasteryGate(out var gateNode, out check);
        this.MasteryButtonTip = gate is null ? MasteryButtonReady() : $"Kapalı: {gate}";
        Alrorex.GameData.SkillLearnCheck skill;
        var skillGate = this.SkillGate(out var skillNode, out skill);
        this.SkillButtonTip = skillGate is null ? "Seçili becerinin sıradaki seviyesi onay kutusuyla istenir."
            : $"Kapalı: {skillGate}";
        // Both commands are re-queried so their buttons follow the new selection and state.
        this.LevelMasteryCommand.NotifyCanExecuteChanged();
        this.LearnSkillCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Fills the verdict and support lines from a decision, plus the result line for the most
    /// recent matching request.
    /// </summary>
    private void SetDecisionLines(SpendDecision? d, SpendRequest? request)
    {
        if (d is null)
        {
            // With no selection the verdict is empty; with a selection but no decision it says
            // there is no live data.
            this.MasteryVerdictText = this.SelectedTreeNode is null ? string.Empty : "Canlı karakter verisi yok: önkoşullar bilinmiyor.";
            this.MasteryVerdictTone = MasteryNodeTone.Unknown;
            this.MasteryPrereqLine = string.Empty;
            this.MasterySupportLine = string.Empty;
            this.MasterySupportTip = string.Empty;
            this.MasteryResultLine = string.Empty;
            return;
        }

        this.MasteryVerdictText = d.Headline;
        this.MasteryVerdictTone = MasteryTreeModel.ToneOf(d);
        this.MasteryPrereqLine = "Önkoşul (oyun verisi): " + d.PrereqLine;
        this.MasterySupportLine = "Komut (uygulama): " + d.SupportLine;
        this.MasterySupportTip = d.Support.Reason;
        this.MasteryResultLine = SpendResultText.Line(request);
    }

    /// <summary>
    /// Tooltip for an open level-up button, e.g. "Name 5 → 6; bedel 1.200 SP". It is empty whenever
    /// the gate is closed or the node or check is missing.
    /// </summary>
    private string MasteryButtonReady()
    {
        var g = this.MasteryGate(out var node, out var check);
        return g is not null || node is null || check is null ? string.Empty
            : string.Format(CultureInfo.GetCultureInfo("tr-TR"),
                "{0} {1} → {2}; bedel {3:N0} SP. Onay kutusu açılır; {4}",
                node.Mastery.Name, check.Level, check.Level + 1, check.Cost,
                this._masteryTree.Limit is null
                    ? "toplam sınır bilinmediği için sunucu reddedebilir." : "toplam sınır hesaba katıldı.");
    }

    /// <summary>
    /// Shows the latest request of each kind regardless of selection, or "yok" when there is none.
    /// </summary>
    private void UpdateRequestTexts()
    {
        var mastery = this._masteryTree.Requests.Last(SpendKind.MasteryLevel);
        this.MasteryRequestText = mastery is null ? "Uzmanlık isteği: yok" : "Uzmanlık isteği · " + mastery.Text;
        var skill = this._masteryTree.Requests.Last(SpendKind.SkillLearn);
        this.SkillRequestText = skill is null ? "Beceri isteği: yok (komut desteklenmiyor)" : "Beceri isteği · " + skill.Text;
    }

    /// Bir istek beklerken ağacı her saniye yeniler; bekleyen istek yoksa sayacı durdurur.
    private void EnsureMasteryTimer()
    {
        // With nothing pending the timer stops but is kept for later use.
        if (this._masteryTree.Requests.Pending is null)
        {
            this._masteryTimer?.Stop();
            return;
        }

        if (this._masteryTimer is null)
        {
            // Created once, so the Tick handler is attached only once. Each tick runs a full
            // RefreshMasteryTree.
            this._masteryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            this._masteryTimer.Tick += (_, _) => this.RefreshMasteryTree();
        }

        // Start only when stopped, since repeated refreshes call this.
        if (!this._masteryTimer.IsEnabled)
        {
            this._masteryTimer.Start();
        }
    }

    /// Uzmanlık yükseltmenin kapalı olma nedeni; açıksa null.
    private string? MasteryGate(out MasteryTreeNode? node, out Alrorex.GameData.MasteryLevelCheck? check)
    {
        // With no selection the reason depends on whether a sample is showing.
        if (this.SelectedTreeNode is not { } selected)
        {
            node = null;
            check = null;
            return this._treeSample is null ? "önce ağaçta bir uzmanlık ya da becerisini seçin" : "ekran görüntüsü örneği (canlı değil)";
        }

        // Send checks come first; only when they pass can a running max-level job still close the
        // button.
        return this.MasterySendBlock(selected.Mastery.Id, out node, out check) ?? (this._masteryRun is { } run ? "'Maksimum seviyeye yükselt' sürüyor (" + run.Name + ")" : null);
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure is returned. The out values are set before
    /// any check, so callers get them even when blocked.
    /// </summary>
    private string? MasterySendBlock(uint masteryId, out MasteryTreeNode? node, out Alrorex.GameData.MasteryLevelCheck? check)
    {
        // Looked up among the roots by mastery id, so a selected skill or branch resolves to its
        // mastery's root node.
        node = this._masteryTree.Roots.FirstOrDefault(r => r.Mastery.Id == masteryId);
        check = node?.MasteryCheck;
        if (this._treeSample is not null)
        {
            return "ekran görüntüsü örneği (canlı değil)";
        }

        if (node is null)
        {
            return "önce ağaçta bir uzmanlık ya da becerisini seçin";
        }

        if (!this.IsInGame || this._masteryTree.State is null)
        {
            return "oturum dünyada değil (canlı veri yok)";
        }

        // The request tracker can refuse a new request, for example while another one is still
        // pending, and gives its own reason.
        if (!this._masteryTree.Requests.CanBegin(out var gate))
        {
            return gate;
        }

        if (check is null)
        {
            return "uzmanlık seviyesi bilinmiyor";
        }

        // Only when the current level is known: a request that was refused at the same level and
        // SP is not sent again.
        if (check.Level is { } expectedLevel)
        {
            var old = this._masteryTree.Requests.RejectedBefore(SpendKind.MasteryLevel, masteryId, expectedLevel, check.SkillPoints);
            if (old is not null)
            {
                return $"aynı istek ({old.Label}) reddedildi ({old.StateText}); seviye ya da SP değişmeden tekrar gönderilmez";
            }
        }

        // Last, the game-data decision for this check decides the result.
        return check.Decision.CanSend ? null : check.Decision.BlockReason;
    }

    /// <summary>
    /// Block reason for the context menu. It has no node check, and a running max-level job is
    /// checked before the request tracker.
    /// </summary>
    private string? MasteryMenuBlock()
    {
        if (this._treeSample is not null)
        {
            return "ekran görüntüsü örneği (canlı değil)";
        }

        if (!this.IsInGame || this._masteryTree.State is null)
        {
            return "oturum dünyada değil (canlı veri yok)";
        }

        if (this._masteryRun is { } run)
        {
            return "'Maksimum seviyeye yükselt' sürüyor (" + run.Name + ")";
        }

        return !this._masteryTree.Requests.CanBegin(out var gate) ? gate : null;
    }
}
