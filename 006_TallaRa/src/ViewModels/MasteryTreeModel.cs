/*
 * Turns a skill catalog and a character's state into a tree of mastery, branch, series and skill
 * nodes, and fills each node with its level, state, colour tone, last request result and
 * automation texts. Update is the entry point. It rebuilds the node objects only when the
 * character key, the catalog reference or the race changes. It recomputes the automation plans and
 * node texts when the hierarchy was rebuilt or when a key built from state, costs, request
 * version, settings and observed limit changes. The observed total limit comes from rejected
 * mastery requests in the shared request tracker and is cleared when the character changes.
 */
using Alrorex.GameData;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace TallaRa.ViewModels;

/// <summary>
/// "Uzmanlık ağacı" tabının tüm mantığı — arayüz yok, saf ve test edilebilir.
///
///   <c>MasteryEntry</c> ─ uzmanlık düğümü
///     ├─ <c>MasteryBranch</c> ─ yalnız uzmanlığın alt sayfaları varsa ayrı
///     │     düğümdür; seviyesi uzmanlığınkiyle ortaktır.
///     └─ <c>SkillSeries</c> ─ birden çok beceri zinciri olan gruplar ayrı düğümdür.
///           └─ <c>SkillChain</c> ─ beceri satırı.
///
/// Özet satırı ("— sv öğrenilen/en üst" / "— Lv k" / "— N/M öğrenilmiş")
/// her zaman karakter verisinden gelir: <c>state</c> null ise açıkça
/// "canlı veri yok" gösterilir, hiçbir sayı uydurulmaz.
/// </summary>
public sealed class MasteryTreeModel
{
    /// <summary>
    /// Turkish culture for level and SP numbers; under tr-TR, "N0" formats 1234 as "1.234".
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Change key from the last Update that recomputed plans and texts; empty means nothing has
    /// been computed since the last rebuild or Reset.
    /// </summary>
    private string _stateKey = string.Empty;

    /// <summary>
    /// Value built by CharacterKeyOf; only a different non-null key counts as a character change in
    /// Update.
    /// </summary>
    public string? CharacterKey { get; private set; }
    public SkillRace Race { get; private set; } = SkillRace.Unknown;
    public SkillCharacterState? State { get; private set; }
    /// <summary>
    /// Set by the view; Update clears it whenever Roots is rebuilt, because the previously selected
    /// node object is no longer in the tree.
    /// </summary>
    public MasteryTreeNode? Selected { get; set; }

    /// <summary>Ağacın kurulduğu beceri kataloğu.</summary>
    public SkillTreeCatalog? Catalog => _catalog;
    /// <summary>
    /// Compared by reference in Update, so a new catalog instance with identical contents still
    /// causes a rebuild.
    /// </summary>
    private SkillTreeCatalog? _catalog;
    /// <summary>
    /// Passed to mastery checks; only its Count is part of the change key.
    /// </summary>
    public IReadOnlyDictionary<byte, int>? Costs { get; private set; }
    public MasterySettings? Settings { get; private set; }

    /// <summary>Sunucunun <c>UpgradeMastery</c> 0x0538 reddinden öğrenilen
    /// toplam uzmanlık sınırı.</summary>
    public MasteryLimit? ObservedLimit { get; private set; }

    /// <summary>Bu ağaç ve planın KULLANDIĞI sınır (ayar varsa onun, yoksa
    /// gözlenen).</summary>
    public MasteryLimit? Limit => Settings is null
        ? ObservedLimit
        : SkillTreeRules.LimitOf(Settings, ObservedLimit);

    /// <summary>Seçili otomasyon ayarlarının evreni üstündeki salt plan; böyle
    /// bir ayar yoksa (veya karakter durumu yoksa) null.</summary>
    public SkillUpgradePlan? SkillPlan { get; private set; }

    /// <summary>
    /// Top-level mastery nodes in catalog order; empty when no catalog is set.
    /// </summary>
    public IReadOnlyList<MasteryTreeNode> Roots { get; private set; } = Array.Empty<MasteryTreeNode>();

    /// <summary>Gönderilen harcama isteklerinin ve sonuçlarının kaydı; düğümlerin
    /// sonuç metni buradan okunur.</summary>
    public SpendRequestTracker Requests { get; } = new();

    /// <summary>Otomatik uzmanlık kurallarının salt uygulama planı; ayar yoksa
    /// boş.</summary>
    public IReadOnlyList<AutoMasteryRow> AutoPlan { get; private set; } = Array.Empty<AutoMasteryRow>();

    /// <summary>
    /// A null character gives Unknown; the two known race texts map directly, and any other text
    /// falls back to deriving the race from the model code without a race byte.
    /// </summary>
    public static SkillRace RaceOf(CharacterView? c)
    {
        if (c is null)
            return SkillRace.Unknown;
        if (c.Race == "Çin")
            return SkillRace.Chinese;
        if (c.Race == "Avrupa")
            return SkillRace.European;
        return SkillCharacterState.RaceOf(default(byte?), c.ModelCode);
    }

    public static string RaceText(SkillRace r) => SkillTreeRules.RaceText(r);

    /// <summary>
    /// The profile id in "N" format (32 hex digits, no hyphens), the server and the name are joined
    /// with '|'; an empty name yields null, which Update does not treat as a character change.
    /// </summary>
    public static string? CharacterKeyOf(Guid profileId, CharacterView? c) =>
        c is not null && c.Name.Length != 0 ? $"{profileId:N}|{c.Server}|{c.Name}" : null;

    /// <summary>
    /// When the snapshot holds duplicate mastery ids, the level of the first entry is kept. Learned
    /// skills are summarised per group through the reference data. The flag after Int is true when
    /// either Str or Int is positive.
    /// </summary>
    public static SkillCharacterState StateOf(WorldSnapshot world, RefData refs)
    {
        var c = world.Character;
        return new SkillCharacterState(RaceOf(c), c.Level, c.SkillPoints, c.Str, c.Int, c.Str > 0 || c.Int > 0,
            world.Masteries.GroupBy(m => m.Id).ToDictionary(g => g.Key, g => g.First().Level),
            SkillCharacterState.GroupLevels(world.Skills.Select(s => s.Id), refs));
    }

    /// <summary>
    /// Ağacı verilen damgalarla günceller. Dönüş: hiyerarşi yeniden kuruldu mu
    /// (yalnız durum damgaları değiştiyse false — dokunmayın, seçili düğümü ve
    /// ağacın genleşme durumunu bozmamak için).
    /// </summary>
    public bool Update(SkillTreeCatalog? catalog, string? characterKey, SkillRace race,
        SkillCharacterState? state, IReadOnlyDictionary<byte, int>? costs, MasterySettings? settings = null)
    {
        // Set only when node objects are replaced; the caller uses it to decide whether selection
        // and expansion must be restored.
        var rebuild = false;

        // A null key is never a change, so a snapshot without a character name keeps the previous
        // key, request history and observed limit.
        var changed = characterKey != null && characterKey != CharacterKey;
        if (changed)
        {
            CharacterKey = characterKey;
            // Request history belongs to one character; clearing it also keeps the old character's
            // rejections out of NoteServerLimit.
            Requests.Clear();
            ObservedLimit = null; // sınır karakter başınadır (sunucudan yeniden öğrenilir)
        }
        // A race change alone also rebuilds, because BuildNodes filters tabs by race.
        if (changed || !ReferenceEquals(catalog, _catalog) || race != Race)
        {
            _catalog = catalog;
            Race = race;
            Selected = null;
            Roots = catalog is null ? Array.Empty<MasteryTreeNode>() : BuildNodes(catalog, race);
            // Cleared together with the rebuild flag so the recompute block below always runs
            // after new nodes are created.
            _stateKey = string.Empty;
            rebuild = true;
        }

        // These are replaced on every call, even when nothing else changed, so Limit and the auto
        // helpers read the newest values.
        State = state;
        Costs = costs;
        Settings = settings;
        // This must run before the key is built, because both the key and the auto plan use
        // ObservedLimit.
        NoteServerLimit();

        // Otomatik plan ayarın, state'in ve ObservedLimit'in saf bir fonksiyonu — bunları
        // anahtara katmadan hesaplamak kullanıcıya bayat plan gösterebilirdi.
        string key = (state == null ? "yok" : StateKey(state, costs, Requests.Version))
            + '#' + SettingsKey(settings) + '#' + ObservedLimit?.Value;

        // A new settings object with the same values also changes the key, since SettingsKey
        // includes the object's identity hash.
        if (rebuild || key != _stateKey)
        {
            _stateKey = key;
            // Without a catalog, the plans keep their previous values and Roots is empty, so there
            // are no nodes to fill.
            if (catalog != null)
            {
                // The auto plan gets the reduced planning state from ForPlan and the
                // server-observed limit; a null state is passed on as null.
                AutoPlan = settings is null
                    ? Array.Empty<AutoMasteryRow>()
                    : SkillTreeRules.PlanAutoMastery(settings,
                        state is null ? null : ForPlan(state), costs, ObservedLimit);
                // The skill plan needs both settings and state; with either one missing, skill
                // nodes show their auto text without a plan row.
                SkillPlan = settings is null || state is null ? null
                    : PlanSelectedSkills(
                        catalog,
                        settings,
                        state
                    );
                // Apply runs last because the node auto texts read AutoPlan and SkillPlan.
                Apply(catalog, state, costs);
            }
        }
        return rebuild;
    }

    /// <summary>
    /// Returns every field to its initial empty value and clears the request history. Because
    /// CharacterKey becomes null, the next Update with a non-null key counts as a character change
    /// and rebuilds.
    /// </summary>
    public void Reset()
    {
        CharacterKey = null;
        Race = SkillRace.Unknown;
        Roots = Array.Empty<MasteryTreeNode>();
        Selected = null;
        State = null;
        Costs = null;
        Settings = null;
        ObservedLimit = null;
        AutoPlan = Array.Empty<AutoMasteryRow>();
        SkillPlan = null;
        _catalog = null;
        _stateKey = string.Empty;
        Requests.Clear();
    }

    /// <summary>Planlama girdisi: seviye, puanlar ve uzmanlık seviyeleri; ırk
    /// korunur.</summary>
    public static SkillCharacterState ForPlan(SkillCharacterState s) =>
        SkillCharacterState.ForMastery(s.Level, s.SkillPoints, s.Masteries.Select(m => (m.Key, m.Value))) with { Race = s.Race };

    /// <summary>
    /// The observed limit is only ever set or lowered, never raised, until a character change or
    /// Reset clears it. For example, rejections with totals 300 and 280 leave 280.
    /// </summary>
    private void NoteServerLimit()
    {
        // Sunucunun 0x0538 ile reddettiği uzmanlık yükseltmelerinden en küçük
        // toplam, gözlenen sınır olur.
        foreach (var r in Requests.History)
        {
            // A request is only used if it is a mastery-level request, was rejected with exactly
            // this error code, and recorded a total before the attempt.
            if (r is null || r.Kind != SpendKind.MasteryLevel || r.State != SpendState.Rejected ||
                r.ErrorCode != 0x0538 || r.BeforeTotal is not { } toplam)
                continue;
            if (ObservedLimit is null || toplam < ObservedLimit.Value)
                ObservedLimit = new MasteryLimit(toplam, "sunucu reddi 0x0538 (toplam uzmanlık sınırı)");
        }
    }

    /// <summary>
    /// Entries are ordered by key so the string does not depend on dictionary enumeration order.
    /// The request version is included so that a new request result refreshes the result texts on
    /// the nodes.
    /// </summary>
    private static string StateKey(SkillCharacterState s, IReadOnlyDictionary<byte, int>? costs, int requests) =>
        $"{s.Race}|{s.Level}|{s.SkillPoints}|{s.Str}|{s.Int}|{costs?.Count}|{requests}|" +
        string.Join(',', s.Masteries.OrderBy(m => m.Key).Select(m => $"{m.Key}:{m.Value}")) +
        "|" + string.Join(',', s.LearnedByGroup.OrderBy(m => m.Key).Select(m => $"{m.Key}:{m.Value}"));

    /// <summary>Ayarın modele yansıyan TÜM alanları; nesne kimliği de dahildir.</summary>
    private static string SettingsKey(MasterySettings? s) => s is null ? "-" :
        $"{RuntimeHelpers.GetHashCode(s)}|{s.AutoLevel}|{s.AllowSpSpending}|{s.Gap}|{s.TotalLimit}|" +
        string.Join(',', s.Rules.Select(r => $"{RuntimeHelpers.GetHashCode(r)}:{r.MasteryId}:{r.Enabled}")) + "|" +
        string.Join(',', s.SkillRules.Select(r => $"{r.GroupId}:{r.TargetLevel}:{r.Enabled}"));

    /// <summary>
    /// Açık beceri kurallarının gruplarındaki zincirler üzerinde salt plan;
    /// katalogda grubun zinciri yoksa ya da ırk uymuyorsa kural atlanır,
    /// hiç hedef kalmazsa plan yok.
    /// </summary>
    public static SkillUpgradePlan? PlanSelectedSkills(
        SkillTreeCatalog catalog, MasterySettings settings,
        SkillCharacterState state)
    {
        // A rule with group 0 is skipped before the lookup. Every remaining enabled rule,
        // including duplicates for one group, becomes a target in rule order.
        var targets = settings.SkillRules
            .Where(r => r.Enabled && r.GroupId > 0)
            .Select(r => (Chain: catalog.ChainOfGroup(r.GroupId), r.TargetLevel))
            .Where(t => t.Chain is not null &&
                (state.Race == SkillRace.Unknown || t.Chain!.Race == SkillRace.Unknown ||
                    t.Chain.Race == state.Race))
            .Select(t => (t.Chain!, t.TargetLevel))
            .ToList();
        // PlanSkills is called only when at least one chain survives the filters.
        return targets.Count == 0 ? null : SkillTreeRules.PlanSkills(targets, state, catalog);
    }

    /// <summary>
    /// Builds only the node structure, with no state texts. For example, a tab without sub-branches
    /// that has one series with a single chain becomes a Mastery node whose only child is the Skill
    /// node.
    /// </summary>
    public static IReadOnlyList<MasteryTreeNode> BuildNodes(SkillTreeCatalog catalog, SkillRace race)
    {
        var roots = new List<MasteryTreeNode>();
        foreach (var tab in catalog.For(race))
        {
            // The tab is kept as the node's Mastery entry. Branch, series and skill nodes below it
            // carry the same tab, so they can read the mastery id.
            var masteryNode = new MasteryTreeNode(MasteryTreeNodeKind.Mastery, tab, null, null,
                tab.Name, tab.Icon, null);
            foreach (var branch in tab.Branches)
            {
                // `HasSubBranches=false` ise dal düğümü YOK: seriler doğrudan
                // uzmanlığın altına gelir.
                var branchNode = masteryNode;
                // When this is false, branchNode stays the mastery node, so the series of every
                // branch are added directly under the mastery.
                if (tab.HasSubBranches)
                {
                    branchNode = new MasteryTreeNode(MasteryTreeNodeKind.Branch, tab, branch, null,
                        branch.Name, branch.Icon, null);
                    masteryNode.Children.Add(branchNode);
                }
                foreach (var serie in branch.Series)
                {
                    var serieNode = branchNode;
                    // Birden çok zinciri olan grup ayrı düğümdür; tek zincirli
                    // grubun becerisi doğrudan üst düğüme eklenir.
                    if (serie.Chains.Count > 1)
                    {
                        // Only series nodes carry the series object, which Apply reads for chain
                        // counts and tooltips.
                        serieNode = new MasteryTreeNode(MasteryTreeNodeKind.Series, tab, branch, null,
                            serie.Name, serie.Icon, serie);
                        branchNode.Children.Add(serieNode);
                    }
                    foreach (var chain in serie.Chains)
                        serieNode.Children.Add(new MasteryTreeNode(MasteryTreeNodeKind.Skill, tab, branch, chain,
                            chain.Name, chain.Icon, null));
                }
            }
            roots.Add(masteryNode);
        }
        return roots;
    }

    void Apply(SkillTreeCatalog catalog, SkillCharacterState? state, IReadOnlyDictionary<byte, int>? costs)
    {
        // The flat list is walked by kind rather than by depth. Skill nodes come first, because
        // series, mastery and branch texts count learned skills from the SkillCheck already set on
        // their skill descendants, and series tooltips read the children's labels.
        var nodes = Roots.SelectMany(r => r.SelfAndDescendants()).ToList();
        // Read once, so every mastery node is checked against the same limit in one pass.
        var limit = Limit;
        foreach (var node in nodes.Where(n => n.Kind == MasteryTreeNodeKind.Skill)
                                  .Concat(nodes.Where(n => n.Kind == MasteryTreeNodeKind.Series))
                                  .Concat(nodes.Where(n => n.Kind == MasteryTreeNodeKind.Mastery))
                                  .Concat(nodes.Where(n => n.Kind == MasteryTreeNodeKind.Branch)))
        {
            // Each branch below needs state; without it, every kind falls through to the final
            // branch.
            if (node.Kind == MasteryTreeNodeKind.Skill && state is not null)
            {
                var k = SkillTreeRules.Check(node.Chain!, state, catalog);
                // The last skill-learn request for this chain's group supplies the result text and
                // tone; the group id is cast to the tracker's unsigned id type.
                var skillResult = Requests.Last(SpendKind.SkillLearn, (uint)node.Chain!.GroupId);
                node.SkillCheck = k;
                node.Marker = k.Marker;
                node.LevelText = k.LevelText;
                node.LevelLabel = $"— sv {k.Current}/{k.Max}";
                node.StateText = k.StateText;
                // A maxed skill shows no support note, since nothing is left to send.
                node.SupportText = k.State == SkillLearnState.Maxed ? string.Empty : k.Decision.Support.Short;
                node.Supported = k.Decision.Support.Supported;
                node.ResultText = SpendResultText.Short(skillResult);
                node.ResultTone = SpendResultText.Tone(skillResult);
                node.Tone = ToneOf(k);
                // This must run before the tooltip, because SkillToolTip appends the target and
                // auto texts it sets.
                ApplySkillAuto(node, k.Current);
                node.ToolTip = SkillToolTip(k, node);
            }
            else if (node.Kind == MasteryTreeNodeKind.Mastery && state is not null)
            {
                // The mastery check gets the costs and the limit chosen by Limit, so it can report
                // level, cost and total-limit states.
                var k = SkillTreeRules.CheckMastery(node.Mastery!.Id, state, costs,
                    node.Mastery.Name, limit);
                var masteryResult = Requests.Last(SpendKind.MasteryLevel, node.Mastery.Id);
                node.MasteryCheck = k;
                node.Marker = k.Marker;
                // An unknown level is shown as "?" both in the level text and in the "— Lv" label.
                node.LevelText = k.Level?.ToString(Tr) ?? "?";
                node.LevelLabel = $"— Lv {node.LevelText}";
                node.StateText = k.StateText;
                node.SupportText = k.Decision.Support.Short;
                node.Supported = k.Decision.Support.Supported;
                node.ResultText = SpendResultText.Short(masteryResult);
                node.ResultTone = SpendResultText.Tone(masteryResult);
                node.Tone = ToneOf(k);
                // As with skills, the auto text is set before the tooltip, which appends it when
                // it is not empty.
                ApplyMasteryAuto(node);
                node.ToolTip = $"{node.Mastery.Name} ({node.Mastery.TabName}) · seviye {node.LevelText} · {Learned(node)}" +
                               Environment.NewLine + k.Decision.Headline +
                               (node.AutoText.Length > 0 ? Environment.NewLine + node.AutoText : string.Empty);
            }
            else if (node.Kind == MasteryTreeNodeKind.Branch && state is not null)
            {
                // Alt sayfanın seviyesi uzmanlığınkidir; bu yüzden `Mastery.Id`
                // ile okunur.
                var learnedLevel = state.Masteries.TryGetValue(node.Mastery!.Id, out var l)
                    ? l.ToString(Tr) : "?";
                node.Marker = string.Empty;
                node.LevelText = learnedLevel;
                node.LevelLabel = $"— Lv {learnedLevel}";
                node.StateText = Learned(node);
                node.SupportText = string.Empty;
                node.ResultText = string.Empty;
                node.Tone = MasteryNodeTone.Neutral;
                ApplyMasteryAuto(node);
                node.ToolTip = $"{node.Title}: {node.Mastery.Name} ({node.Mastery.Id}) uzmanlığının alt sayfası — seviye ortaktır (Cold/Lightning/Fire aynı " +
                               $"seviye: {learnedLevel}).{(node.Branch!.Description.Length > 0 ? Environment.NewLine + node.Branch.Description : string.Empty)}";
            }
            else if (node.Kind == MasteryTreeNodeKind.Series && state is not null)
            {
                node.Marker = string.Empty;
                node.LevelText = string.Empty;
                // For example, with 2 of 3 chains at level above 0, the label reads "— 2/3
                // öğrenilmiş".
                node.LevelLabel = $"— {LearnedCount(node)}/{node.Series!.Chains.Count} öğrenilmiş";
                node.StateText = string.Empty;
                node.SupportText = string.Empty;
                node.ResultText = string.Empty;
                node.Tone = MasteryNodeTone.Neutral;
                ApplySeriesAuto(node);
                node.ToolTip = SeriesToolTip(node);
            }
            else
            {
                // Karakter verisi yok: seviyeler bilinmiyor.
                node.Marker = string.Empty;
                // Only skill nodes have a chain, so only they show "?/max"; series labels show the
                // chain count instead.
                node.LevelText = node.Chain is not null ? $"?/{node.Chain.MaxLevel}" : string.Empty;
                node.LevelLabel = node.Kind == MasteryTreeNodeKind.Skill
                    ? $"— sv ?/{node.Chain!.MaxLevel}"
                    : node.Kind == MasteryTreeNodeKind.Series ? $"— {node.Series!.Chains.Count} beceri" : "— Lv ?";
                node.StateText = "canlı veri yok";
                node.SupportText = string.Empty;
                node.ResultText = string.Empty;
                node.Tone = MasteryNodeTone.Unknown;
                // Auto texts depend on settings, not on state, so they are still filled here;
                // Mastery and Branch both go to ApplyMasteryAuto.
                if (node.Kind == MasteryTreeNodeKind.Skill)
                    ApplySkillAuto(node, null);
                else if (node.Kind == MasteryTreeNodeKind.Series)
                    ApplySeriesAuto(node);
                else
                    ApplyMasteryAuto(node);
                node.ToolTip = $"Karakter verisi yok: seviye ve önkoşullar bilinmiyor." +
                               (node.AutoText.Length > 0 ? Environment.NewLine + node.AutoText : string.Empty);
            }
        }
    }

    /// <summary>
    /// Bu uzmanlığa uygulanan otomatik yükseltme kuralı: varsa sırası ve
    /// "Otomatik plan" dizisindeki sonucu; ayarlar kapalıysa bekleme nedeni.
    /// </summary>
    void ApplyMasteryAuto(MasteryTreeNode node)
    {
        // Only the first enabled rule for this mastery id counts. Branch nodes share their
        // mastery's id, so they show the same rule with the mastery name added.
        var s = Settings;
        var index = s?.Rules.FindIndex(r => r.MasteryId == node.Mastery!.Id && r.Enabled) ?? -1;
        if (s is null || index < 0)
        {
            SetAuto(node, MasteryAutoState.None, string.Empty);
            return;
        }
        // Sıra, bu kurala kadar olan açık ve Id'si dolu kuralların sayısıdır.
        var siraNo = s.Rules.Take(index + 1).Count(r => r.Enabled && r.MasteryId != 0);
        // The plan row is matched by rule object identity; when there is no row, the text says
        // there is no live data.
        var gercek = AutoPlan.FirstOrDefault(r => ReferenceEquals(r.Rule, s.Rules[index]));
        var hangisi = node.Kind == MasteryTreeNodeKind.Branch ? $" ({node.Mastery!.Name})" : string.Empty;
        // When AnyEnabled is false, the rule's position is still shown, together with the reason
        // given by WaitReason.
        if (s.AnyEnabled)
        {
            SetAuto(node, MasteryAutoState.Planned,
                $"✓ Otomatik{hangisi} · {siraNo}. sıra · {gercek?.Text ?? "canlı veri yok"}");
        }
        else
        {
            // Kural KAYITLI (sıra + hedef) — yalnız etkin anahtarlardan biri
            // kapalı; sıra bilgisi kaybolmasın ki kullanıcı açınca neyi
            // bekleyeceğini görsün.
            SetAuto(node, MasteryAutoState.Waiting,
                $"✓ Otomatik{hangisi} · {siraNo}. sıra · beklemede: {WaitReason(s)}");
        }
    }

    /// <summary>
    /// Names the switch that is off. When both switches are on, the only explanation left is that
    /// no rule is enabled.
    /// </summary>
    public static string WaitReason(MasterySettings s)
    {
        if (s.AutoLevel && s.AllowSpSpending) return "açık kural yok";
        // Hangisinin kapalı olduğu gerçek ayar adıyla söylenir.
        if (s.AutoLevel) return "SP harcama onayı yok";
        return s.AllowSpSpending ? "'Otomatik uzmanlık yükselt' kapalı" : "'Otomatik uzmanlık yükselt' ve SP onayı kapalı";
    }

    void ApplySkillAuto(MasteryTreeNode node, byte? current)
    {
        // The last rule for the group wins, even a disabled one. A later disabled rule therefore
        // hides an earlier enabled rule for the same group.
        var rule = Settings?.SkillRules.LastOrDefault(r => r.GroupId == node.Chain!.GroupId);
        // Cleared first so that a node whose rule was removed does not keep a plan row from an
        // earlier pass.
        node.SkillPlan = null;
        if (rule is not { Enabled: true })
        {
            node.TargetText = string.Empty;
            SetAuto(node, MasteryAutoState.None, string.Empty);
            return;
        }
        var max = node.Chain!.MaxLevel;
        // A target of 0 or one above the chain maximum is capped to the maximum. For example, with
        // max 10, target 0 gives 10 with "(en üst)", and target 15 gives 10 without it.
        var target = rule.TargetLevel == 0 || rule.TargetLevel > max ? max : rule.TargetLevel;
        node.TargetText = $"→ hedef sv {target}{(rule.TargetLevel == 0 ? " (en üst)" : string.Empty)}";
        // Seçili otomasyon planındaki bu grubun satırı: ulaşılabilen seviye,
        // bedel ve durma nedeni.
        var row = SkillPlan?.Chains.FirstOrDefault(c => c.Chain.GroupId == node.Chain.GroupId);
        node.SkillPlan = row;
        string text;
        // For example, a row at level 3 with target 7, reachable 5, not reaching the target and
        // with 2 steps gives "plan: sv 3 → 5, sonra durur: …". Without steps, only the stop reason
        // is shown. When the target is reached, the summed SP cost is shown.
        if (row != null)
            text = row.Current < target
                ? !row.ReachesTarget
                    ? row.Steps.Count > 0 ? $"plan: sv {row.Current} → {row.Reachable}, sonra durur: {row.StopText}" : $"durur: {row.StopText}"
                    : $"plan: sv {row.Current} → {row.Reachable} ({row.Steps.Sum(x => x.Cost).ToString("N0", Tr)} SP)"
                : $"hedefte (sv {row.Current})";
        else
            text = current is null ? "canlı veri yok" : "plan yok";
        // The state is Planned even without a plan row, because an enabled rule exists; the
        // sending-gate text is always appended.
        SetAuto(node, MasteryAutoState.Planned, $"✓ Otomatik plan · {text} · {SkillGateText}");
    }

    void ApplySeriesAuto(MasteryTreeNode node)
    {
        // A series counts as planned when any skill node under it has an enabled auto rule.
        var skillNodes = node.SkillNodes().ToList();
        var planned = skillNodes.Count(HasAutoRule);
        SetAuto(node, planned > 0 ? MasteryAutoState.Planned : MasteryAutoState.None,
            planned > 0 ? $"✓ Otomatik plan · {planned}/{skillNodes.Count} beceri · {SkillGateText}" : string.Empty);
    }

    /// <summary>
    /// IsAuto is derived from the state, so the three fields never disagree.
    /// </summary>
    static void SetAuto(MasteryTreeNode node, MasteryAutoState state, string text)
    {
        node.AutoState = state;
        node.AutoText = text;
        node.IsAuto = state != MasteryAutoState.None;
    }

    /// <summary>
    /// Depends only on the static support flag for skill learning, not on the character or
    /// settings.
    /// </summary>
    public static string SkillGateText => OperationSupport.SkillLearn.Supported
        ? "gönderim açık"
        : "gönderim kapalı (0x70A1 doğrulanmadı)";

    /// <summary>
    /// Only skill descendants that already have a check with level above 0 count; before Apply has
    /// checked them, SkillCheck is null and they count as not learned.
    /// </summary>
    static string Learned(MasteryTreeNode node)
    {
        var skills = node.SkillNodes().ToList();
        var done = skills.Count(n => n.SkillCheck is { Current: > 0 });
        return $"{done}/{skills.Count} beceri";
    }

    /// <summary>
    /// Same count as Learned, without the total.
    /// </summary>
    static int LearnedCount(MasteryTreeNode node) =>
        node.SkillNodes().Count(n => n.SkillCheck is { Current: > 0 });

    /// <summary>
    /// The column is shown 1-based. The header uses invariant culture, while the child lines reuse
    /// the already formatted Marker, LevelLabel and TargetText of each skill node.
    /// </summary>
    static string SeriesToolTip(MasteryTreeNode node)
    {
        var sb = new StringBuilder();
        sb.Append(CultureInfo.InvariantCulture, $"Beceri grubu (beceri penceresi sütun {node.Series!.Column + 1}): {node.Series.Chains.Count} beceri, satır sırasıyla");
        foreach (var n in node.SkillNodes())
            sb.Append(Environment.NewLine).Append($"  {n.Marker} {n.Title} {n.LevelLabel} {n.TargetText}".TrimEnd());
        if (node.AutoText.Length > 0)
            sb.Append(Environment.NewLine).Append(node.AutoText);
        return sb.ToString();
    }

    /// <summary>Renk, kararın durumundan gelir; gönderim desteği yalnız
    /// öğrenilebilir durumda hazır/işlem gerekli ayrımını belirler.</summary>
    public static MasteryNodeTone ToneOf(SkillLearnCheck k) => k.State switch
    {
        SkillLearnState.Maxed => MasteryNodeTone.Done,
        SkillLearnState.PrerequisitesMet => k.Decision.Support.Supported ? MasteryNodeTone.Learnable : MasteryNodeTone.MetUnsupported,
        SkillLearnState.NotEnoughSp => MasteryNodeTone.Warn,
        SkillLearnState.MissingPrerequisite or SkillLearnState.WrongRace or SkillLearnState.MasteryTooLow
            or SkillLearnState.Unknown => MasteryNodeTone.Blocked,
        _ => MasteryNodeTone.Unknown,
    };

    /// <summary>
    /// LimitUnknown is coloured like Ready, so a missing limit does not block the node; sending
    /// support then decides between learnable and met-but-unsupported.
    /// </summary>
    public static MasteryNodeTone ToneOf(MasteryLevelCheck k) => k.State switch
    {
        MasteryLevelState.AtCharacterLevel or MasteryLevelState.NotEnoughSp
            or MasteryLevelState.ClassLimit => MasteryNodeTone.Blocked,
        MasteryLevelState.TotalLimit => MasteryNodeTone.Warn,
        MasteryLevelState.Ready or MasteryLevelState.LimitUnknown
            => k.Decision.Support.Supported ? MasteryNodeTone.Learnable : MasteryNodeTone.MetUnsupported,
        _ => MasteryNodeTone.Unknown,
    };

    /// <summary>
    /// Maps a bare spend decision: Done, Met and NotMet follow the verdict, and Met depends on
    /// sending support as in the other overloads.
    /// </summary>
    public static MasteryNodeTone ToneOf(SpendDecision d) => d.Verdict switch
    {
        PrereqVerdict.Done => MasteryNodeTone.Done,
        PrereqVerdict.Met => d.Support.Supported ? MasteryNodeTone.Learnable : MasteryNodeTone.MetUnsupported,
        PrereqVerdict.NotMet => MasteryNodeTone.Blocked,
        _ => MasteryNodeTone.Unknown,
    };

    /// <summary>
    /// The lines are, in order: the name and level, the decision headline, the next level with its
    /// cost, the problems, and finally the target and auto texts when an auto text exists.
    /// </summary>
    static string SkillToolTip(SkillLearnCheck k, MasteryTreeNode node)
    {
        var sb = new StringBuilder();
        sb.Append($"{k.Chain.Name} · {k.LevelText}")
          .Append(Environment.NewLine).Append(k.Decision.Headline);
        // An unknown cost is written as unknown instead of as a number.
        if (k.Next is { } n)
            sb.Append(Environment.NewLine)
              .Append($"Sıradaki sv{n.Level}: {(k.Cost is { } c ? c.ToString("N0", Tr) + " SP" : "bedel bilinmiyor")}, uzmanlık ≥ {n.MasteryLevel1}");
        foreach (var p in k.Problems)
            sb.Append(Environment.NewLine).Append(p);
        if (node.AutoText.Length > 0)
            sb.Append(Environment.NewLine).Append(node.TargetText).Append(' ').Append(node.AutoText);
        return sb.ToString();
    }

    /// <summary>Beceri ayrıntısı: (1) seviye, (2) sıradaki seviye ve bedeli,
    /// (3) önkoşullar.</summary>
    public static string SkillDetails(SkillLearnCheck k, SkillCharacterState s, string masteryName)
    {
        // A level of 0 is written as not learned, together with the maximum.
        var lines = new List<string>
        {
            k.Current == 0
                ? $"Seviye: öğrenilmedi (0/{k.Max})"
                : $"Seviye: {k.Current}/{k.Max}",
        };
        // Maxed, missing next-level data and a known next level are told apart here. A null cost
        // is shown as unknown, noting that the data holds 0.
        if (k.State == SkillLearnState.Maxed)
            lines.Add("En üst seviye öğrenilmiş.");
        else if (k.Next is null)
            lines.Add($"Sıradaki seviye ({k.Current + 1}) SkillData'da yok: bedel ve koşullar bilinmiyor.");
        else
            lines.Add(string.Format(Tr, "Sıradaki: sv{0} [{1}] · bedel {2}",
                k.Next.Level, k.Next.Id, k.Cost is { } c ? c.ToString("N0", Tr) + " SP" : "bilinmiyor (veride 0)"));
        // The conditions header is added only when the decision lists at least one condition.
        if (k.Decision.Conditions.Count > 0)
        {
            lines.Add("Önkoşullar (beceri öğrenme · " + masteryName + " · SkillData):");
            lines.AddRange(k.Decision.Conditions.Select(c => "  " + c.Text));
        }
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>Otomatik plan ayrıntısı: bu becerinin planındaki ilk adımlar,
    /// bedelleri ve varsa durma nedeni.</summary>
    public static string SkillPlanDetails(MasteryTreeNode node)
    {
        var plan = node.SkillPlan;
        // Without a plan row, the node's target and auto texts are shown when a rule exists;
        // otherwise a hint about the context-menu actions is shown.
        if (plan is null)
            return node.TargetText.Length > 0
                ? "Otomatik plan: " + node.TargetText + " · " + node.AutoText
                : "Otomatik plan: yok (sağ tık › Seçili beceriyi yükselt / Maksimum mümkün seviyeye yükselt).";
        var sb = new List<string>
        {
            $"Otomatik plan — öğrenilmiş: sv {plan.Current} · hedef: sv {plan.Target} · planla ulaşılabilir: sv {plan.Reachable}",
        };
        // At most six steps are listed, with the remainder counted. For example, 9 steps give 6
        // lines plus "… +3 adım".
        foreach (var step in plan.Steps.Take(6))
            sb.Add(string.Format(Tr, "  sv{0} [{1}] · {2:N0} SP (SP {3:N0} → {4:N0})",
                step.Level.Level, step.Level.Id, step.Cost, step.SpBefore, step.SpAfter));
        if (plan.Steps.Count > 6)
            sb.Add($"  … +{plan.Steps.Count - 6} adım");
        // The stop reason appears only when the plan cannot reach the target.
        if (!plan.ReachesTarget)
            sb.Add("Durur: " + plan.StopText);
        sb.Add("Gönderim: " + (OperationSupport.SkillLearn.Supported ? "açık" : "kapalı — 0x70A1 istek biçimi doğrulanmadı (gerçek örnek yok)") + "; canlı yükseltme ayrıca doğrulanacak.");
        return string.Join(Environment.NewLine, sb);
    }

    /// <summary>
    /// The learned text is passed in by the caller, who can get it from LearnedText.
    /// </summary>
    public static string MasteryDetails(MasteryLevelCheck k, MasteryEntry m, SkillCharacterState s, string learned)
    {
        var lines = new List<string>();
        lines.Add($"Uzmanlık seviyesi: {k.Level?.ToString(Tr) ?? "?"} · karakter Lv{s.Level}");
        // The next level and its cost are shown only when the level is known and below 255.
        if (k.Level is { } l && l < 255)
            lines.Add(string.Format(Tr, "Sıradaki: {0} · bedel {1}", l + 1,
                k.Cost is { } c ? c.ToString("N0", Tr) + " SP (LevelData)" : "bilinmiyor (LevelData'da yok)"));
        lines.Add($"Önkoşullar (Uzmanlık +1 · {m.Name}):");
        lines.AddRange(k.Decision.Conditions.Select(c => "  " + c.Text));
        lines.Add($"Beceriler: {learned} öğrenilmiş");
        if (m.Description.Length > 0)
            lines.Add(m.Description);
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Public access to the learned-skill summary for the detail views.
    /// </summary>
    public static string LearnedText(MasteryTreeNode node) => Learned(node);

    /// <summary>Bu beceri satırının grubunda açık bir otomatik beceri kuralı
    /// var mı.</summary>
    bool HasAutoRule(MasteryTreeNode n)
    {
        // Uses the same last-rule-wins lookup as ApplySkillAuto, so series counts agree with what
        // their skill nodes show.
        return Settings?.SkillRules.LastOrDefault(r => r.GroupId == n.Chain!.GroupId) is { Enabled: true };
    }
}
