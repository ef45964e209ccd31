using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.Input;
using Alrorex.GameData;
using TallaRa.Services;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

/// <summary>
/// Beceri listeleri: Saldırı, Buff, Canlandır, Şifa, Parti buff ve Lure seçicileri; Devil's Spirit
/// durum satırları; uzmanlık seçeneklerinin yenilenmesi. Listeler ayardaki listelerin kendisidir
/// (yalnız bellekte değişir, kalıcı olması için 'Ayarları Kaydet').
/// </summary>
partial class BotWindowViewModel
{
    public ObservableCollection<SkillView> AvailableAttackSkills { get; } = [];
    public ObservableCollection<SkillRef> AttackSkillList { get; } = [];
    public ObservableCollection<SkillView> AvailableBuffSkills { get; } = [];
    public ObservableCollection<SkillRef> BuffSkillList { get; } = [];
    public ObservableCollection<SkillChoice> ResurrectSkillChoices { get; } = [];
    public ObservableCollection<SkillRef> ResurrectSkillList { get; } = [];
    public ObservableCollection<string> ResurrectPlayers { get; } = [];
    public ObservableCollection<string> NearbyPlayerNames { get; } = [];
    public ObservableCollection<SkillChoice> HealSkillChoices { get; } = [];
    public ObservableCollection<SkillRef> HealSkillList { get; } = [];
    public ObservableCollection<SkillChoice> PartyBuffSkillChoices { get; } = [];
    public ObservableCollection<PartyBuffRuleRow> PartyBuffRuleRows { get; } = [];
    public ObservableCollection<string> PartyBuffPlayers { get; } = [];
    public ObservableCollection<string> PartyBuffCandidates { get; } = [];
    public ObservableCollection<string> PartyBuffNearbyNames { get; } = [];
    public ObservableCollection<SkillView> AvailableLureSkills { get; } = [];
    public ObservableCollection<SkillRef> LureSkillList { get; } = [];
    public ObservableCollection<LureMonsterRow> LureMonsterRows { get; } = [];
    public ObservableCollection<MonsterChoice> LureSearchResults { get; } = [];
    public ObservableCollection<LureNearbyMonster> LureNearbyMonsters { get; } = [];
    public ObservableCollection<LureDecisionRow> LureDecisionRows { get; } = [];
    public IReadOnlyList<RarityChoice> RarityChoices { get; }
    public IReadOnlyList<LurePriorityChoice> LurePriorities => LureViewLogic.Priorities;

    /// <summary>
    /// Empty when there is no live world, so every list builds from no skills.
    /// </summary>
    private IReadOnlyList<SkillView> LiveSkills => World?.Skills ?? [];

    /// <summary>Bir beceri el yakma mı (referans verisinden); veri yoksa hiçbiri sayılmaz.</summary>
    private Func<uint, bool>? IsImbueSkill => _refs is { } refs ? id => refs.Skill(id)?.IsImbue == true : null;

    private void RefreshSkillLists()
    {
        // A counter rather than a flag, because the nested RefreshAttackBuffChoices raises and
        // lowers it again. It stays above zero until this method's finally runs.
        _skillListSync++;
        try
        {
            RefreshAttackBuffChoices();
            var skills = LiveSkills;
            SyncChoices(ResurrectSkillChoices, SkillListLogic.ResurrectCandidates(skills, Settings.Resurrect.Skills).Select(SkillListLogic.Choice).ToList());
            SyncMirror(ResurrectSkillList, Settings.Resurrect.Skills);
            SkillListLogic.Sync(ResurrectPlayers, Settings.Resurrect.Players, string.Equals);
            SkillListLogic.Sync(NearbyPlayerNames, NearbyNames(), string.Equals);
            ResurrectListStatus = SkillListLogic.ResurrectStatus(skills, Settings.Resurrect.Skills);
            SyncChoices(HealSkillChoices, SkillListLogic.HealCandidates(skills, Settings.Healing.Skills).Select(SkillListLogic.HealChoice).ToList());
            SyncMirror(HealSkillList, Settings.Healing.Skills);
            HealListStatus = SkillListLogic.HealStatus(skills, Settings.Healing.Skills);
        }
        finally { _skillListSync--; }
        // Runs after the counter drops. RefreshPartyBuffLists raises its own counter around its
        // syncs.
        RefreshPartyBuffLists();
        RefreshImbueChoices();
    }

    private static void SyncChoices(ObservableCollection<SkillChoice> target, IReadOnlyList<SkillChoice> rows) =>
        SkillListLogic.Sync(target, rows, SkillListLogic.SameChoiceRow);

    private List<string> NearbyNames() =>
        (World?.Entities ?? []).Where(e => e.Kind == "Player" && e.Name.Length > 0).Select(e => e.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, SkillListLogic.NameOrder).ToList();

    /// <summary>Saldırı ve buff seçicileri: soldaki liste karakterin bilip listede olmayan becerileri
    /// (süzgeçle), sağdaki ayarın listesi. Seçim kimlikle korunur.</summary>
    private void RefreshAttackBuffChoices()
    {
        var skills = LiveSkills;
        var isImbue = IsImbueSkill;
        _skillListSync++;
        try
        {
            SkillListLogic.Sync(AvailableAttackSkills,
                SkillListLogic.ApplyFilter(SkillListLogic.AttackCandidates(skills, Settings.Attack.AttackSkills, isImbue), SkillFilter),
                SkillListLogic.SameSkillRow);
            SkillListLogic.Sync(AvailableBuffSkills,
                SkillListLogic.ApplyFilter(SkillListLogic.BuffCandidates(skills, Settings.Attack.BuffSkills), SkillFilter),
                SkillListLogic.SameSkillRow);
            SyncMirror(AttackSkillList, Settings.Attack.AttackSkills);
            SyncMirror(BuffSkillList, Settings.Attack.BuffSkills);
            // After the sync, the selection is looked up again by the remembered id.
            SelectedAvailableAttack = SkillListLogic.FindById(AvailableAttackSkills, _attackPickId, s => s.Id);
            SelectedAvailableBuff = SkillListLogic.FindById(AvailableBuffSkills, _buffPickId, s => s.Id);
        }
        finally { _skillListSync--; }
        SkillListStatus = SkillListLogic.AttackStatus(skills, Settings.Attack.AttackSkills, SkillFilter, isImbue);
        BuffListStatus = SkillListLogic.BuffStatus(skills, Settings.Attack.BuffSkills, SkillFilter);
        // Stored last so RefreshSkillChoicesIfChanged does nothing until the signature changes.
        _skillSignature = SkillSignature();
    }

    /// <summary>
    /// Covers every skill's id, level and enabled state, whether reference data is loaded, and the
    /// player count. For example, "101:3:True,102:1:False|False|2".
    /// </summary>
    private string SkillSignature() =>
        string.Join(',', LiveSkills.Select(s => $"{s.Id}:{s.Level}:{s.Enabled}")) + "|" + (_refs is null) + "|" + World?.Entities.Count(e => e.Kind == "Player");

    /// <summary>Saldırı bölümü ekrandayken: karakterin beceri listesi değiştiyse seçiciler yenilenir.</summary>
    private void RefreshSkillChoicesIfChanged()
    {
        if (SkillSignature() != _skillSignature) RefreshSkillLists();
    }

    [RelayCommand]
    private void AddAttackSkill() => AddSkill(Settings.Attack.AttackSkills, SelectedAvailableAttack, "saldırı sırasına");

    [RelayCommand]
    private void RemoveAttackSkill() => RemoveSkill(Settings.Attack.AttackSkills, SelectedAttackSkill, "saldırı sırasından");

    [RelayCommand]
    private void MoveAttackSkill(string direction) => MoveSkill(Settings.Attack.AttackSkills, SelectedAttackSkill, direction);

    [RelayCommand]
    private void AddBuffSkill() => AddSkill(Settings.Attack.BuffSkills, SelectedAvailableBuff, "buff düzenine");

    [RelayCommand]
    private void RemoveBuffSkill() => RemoveSkill(Settings.Attack.BuffSkills, SelectedBuffSkill, "buff düzeninden");

    [RelayCommand]
    private void MoveBuffSkill(string direction) => MoveSkill(Settings.Attack.BuffSkills, SelectedBuffSkill, direction);

    private void AddSkill(List<SkillRef> list, SkillView? skill, string where)
    {
        if (skill is null) { SettingsMessage = "Önce soldaki listeden bir beceri seçin."; return; }
        // No duplicate check here. The candidate lists leave out skills already in the setting
        // list.
        list.Add(new SkillRef(skill.Id, skill.Name));
        RefreshSkillLists();
        SettingsMessage = $"{skill.Name} {where} eklendi. Kaydetmeyi unutmayın.";
    }

    private void RemoveSkill(List<SkillRef> list, SkillRef? skill, string where)
    {
        // A false result from RemoveSame shows the same "select first" message as having no
        // selection.
        if (skill is null || !SkillListLogic.RemoveSame(list, skill)) { SettingsMessage = "Önce sağdaki listeden bir beceri seçin."; return; }
        RefreshSkillLists();
        SettingsMessage = $"{skill.Name} {where} çıkarıldı. Kaydetmeyi unutmayın.";
    }

    private void MoveSkill(List<SkillRef> list, SkillRef? skill, string direction)
    {
        if (skill is null) return;
        // A negative result means nothing moved, for example at the list edge, so nothing is
        // refreshed.
        if (SkillListLogic.MoveSame(list, skill, direction == "up" ? -1 : 1) < 0) return;
        RefreshSkillLists();
        // Taşınan satır seçili kalır.
        if (ReferenceEquals(list, Settings.Attack.AttackSkills)) SelectedAttackSkill = skill;
        else if (ReferenceEquals(list, Settings.Attack.BuffSkills)) SelectedBuffSkill = skill;
        else if (ReferenceEquals(list, Settings.Healing.Skills)) SelectedHealSkill = skill;
        else if (ReferenceEquals(list, Settings.Lure.Skills)) SelectedLureSkill = skill;
    }

    /// <summary>Ekran görüntüsü kipi: saldırı sırası gerçek Media.pk2 becerileriyle (simgeleriyle)
    /// doldurulur; yalnız bu pencerede, kaydedilmez ve oyuna gönderilmez.</summary>
    internal async Task<string> SeedSkillIconSampleAsync(string? realClientDirectory = null)
    {
        // With no directory or no Media.pk2, the settings are left untouched.
        if (realClientDirectory == null || !File.Exists(Path.Combine(realClientDirectory, "Media.pk2")))
            return "örnek yok (gerçek Media.pk2 bulunamadı)";
        // Loaded off the calling thread. The await resumes on the captured context before the
        // lists are touched.
        var refs = await Task.Run(() => RefData.LoadFrom(realClientDirectory));
        ItemIcons.Use(realClientDirectory);
        IconLoader.SkillIconResolver = id => refs.Skill(id)?.Icon;
        // Takes the first six by ascending id among attack, non-passive skills with an icon path;
        // fewer if there are not six.
        var picks = refs.Skills.Values.Where(s => s.IsAttack && !s.IsPassive && IconLoader.IsIconPath(s.Icon))
            .OrderBy(s => s.Id).Take(6).ToList();
        // Replaces the in-memory attack order only. Stored settings change only through a save.
        Settings.Attack.AttackSkills.Clear();
        Settings.Attack.AttackSkills.AddRange(picks.Select(s => new SkillRef(s.Id, s.Name)));
        RefreshAttackBuffChoices();
        return $"{picks.Count} (örnek, kaydedilmez)";
    }

    // ------------------------------------------------------------------ parti buff

    private void RefreshPartyBuffLists()
    {
        var skills = LiveSkills;
        var rules = Settings.PartyBuffs.Rules;
        _skillListSync++;
        try
        {
            SyncChoices(PartyBuffSkillChoices, SkillListLogic.PartyBuffCandidates(skills, rules).Select(SkillListLogic.Choice).ToList());
            // The selected rule is captured by reference before the sync and found again by
            // reference afterwards.
            var selected = SelectedPartyBuffRule?.Rule;
            var rows = rules.Select(SkillListLogic.RuleRow).ToList();
            // Rows match by rule reference and text, so an edited rule produces a new row.
            SkillListLogic.Sync(PartyBuffRuleRows, rows, (a, b) => ReferenceEquals(a.Rule, b.Rule) && a.Text == b.Text);
            SelectedPartyBuffRule = PartyBuffRuleRows.FirstOrDefault(r => ReferenceEquals(r.Rule, selected));
            var party = World?.Party?.Members.Select(m => m.Name) ?? [];
            SkillListLogic.Sync(PartyBuffCandidates,
                party.Concat(NearbyNames()).Where(n => n.Length > 0 && !string.Equals(n, World?.Character?.Name, StringComparison.OrdinalIgnoreCase))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList(), string.Equals);
            SkillListLogic.Sync(PartyBuffNearbyNames, Settings.PartyBuffs.NearbyNames, string.Equals);
        }
        finally { _skillListSync--; }
        ShowPartyBuffPlayers();
        PartyBuffListStatus = SkillListLogic.PartyBuffStatus(skills, rules);
    }

    /// <summary>Seçili kuralın oyuncuları.</summary>
    private void ShowPartyBuffPlayers()
    {
        // Remembers which rule's players are shown in PartyBuffPlayers.
        _shownPlayersRule = SelectedPartyBuffRule?.Rule;
        SkillListLogic.Sync(PartyBuffPlayers, _shownPlayersRule?.Players ?? [], string.Equals);
    }

    // ------------------------------------------------------------------ Lure

    /// <summary>Lure sekmesinin tamamı: beceri ve canavar listeleri, durum satırları ve canlı kısım.
    /// <paramref name="refreshCatalog"/> referans verisini de (yüklenmediyse) ister.</summary>
    public void RefreshLure(bool refreshCatalog = true)
    {
        // The load is started but not awaited. This pass still uses whatever _refs holds now.
        if (refreshCatalog && _refs is null) _ = RefsAsync();
        var skills = LiveSkills;
        var lure = Settings.Lure;
        _skillListSync++;
        try
        {
            SkillListLogic.Sync(AvailableLureSkills, LureViewLogic.Candidates(skills, lure.Skills), SkillListLogic.SameSkillRow);
            SyncMirror(LureSkillList, lure.Skills);
            SkillListLogic.Sync(LureMonsterRows, lure.Monsters.Select((r, i) => new LureMonsterRow(i, r)).ToList(), LureViewLogic.SameRow);
        }
        finally { _skillListSync--; }
        LureSkillStatus = LureViewLogic.SkillStatus(skills, lure.Skills, lure.UseNormalAttack);
        RefreshLureStatus();
        RefreshLureLive();
    }

    /// <summary>Özet ve merkez satırı (ayar düzenlenince).</summary>
    public void RefreshLureStatus() =>
        LureStatus = LureViewLogic.Summary(Settings) + " " + LureViewLogic.CenterText(Settings.Lure, Settings);

    /// <summary>Canlı kısım: yakındaki canavarlar ve son Lure kararları.</summary>
    public void RefreshLureLive()
    {
        var world = World;
        SkillListLogic.Sync(LureNearbyMonsters, world is null ? [] : LureViewLogic.Nearby(world),
            (a, b) => a.RefId == b.RefId && a.Distance == b.Distance);
        var decisions = LureViewLogic.Decisions(world?.AttackLog ?? []);
        SkillListLogic.Sync(LureDecisionRows, decisions, (a, b) => a.Id == b.Id);
        LureDecisionStatus = world is null ? "Canlı veri yok." : decisions.Count == 0 ? "Henüz Lure kararı yok." : $"Son {decisions.Count} Lure kararı (en yeni üstte).";
    }

    [RelayCommand]
    private void AddLureSkill()
    {
        if (SelectedAvailableLureSkill is not { } skill) { LureMessage = "Önce soldaki listeden bir beceri seçin."; return; }
        Settings.Lure.Skills.Add(new SkillRef(skill.Id, skill.Name));
        // False skips the catalog request, because in-list edits do not need reference data.
        RefreshLure(false);
        LureMessage = $"{skill.Name} Lure sırasına eklendi. Kaydetmeyi unutmayın.";
    }

    [RelayCommand]
    private void RemoveLureSkill()
    {
        if (SelectedLureSkill is not { } skill || !SkillListLogic.RemoveSame(Settings.Lure.Skills, skill)) return;
        RefreshLure(false);
        LureMessage = $"{skill.Name} Lure sırasından çıkarıldı. Kaydetmeyi unutmayın.";
    }

    [RelayCommand]
    private void MoveLureSkill(string direction)
    {
        MoveSkill(Settings.Lure.Skills, SelectedLureSkill, direction);
        // RefreshLure runs even when MoveSkill moved nothing. It rebuilds the Lure rows and status
        // that MoveSkill does not touch.
        RefreshLure(false);
    }

    [RelayCommand]
    private void RemoveLureMonster()
    {
        if (SelectedLureMonster is not { } row || !SkillListLogic.RemoveSame(Settings.Lure.Monsters, row.Rule)) return;
        RefreshLure(false);
        LureMessage = $"{row.Name} çekme listesinden çıkarıldı. Kaydetmeyi unutmayın.";
    }

    [RelayCommand]
    private void MoveLureMonster(string direction)
    {
        if (SelectedLureMonster is not { } row) return;
        var to = SkillListLogic.MoveSame(Settings.Lure.Monsters, row.Rule, direction == "up" ? -1 : 1);
        if (to < 0) return;
        RefreshLure(false);
        // Rows are rebuilt with their indexes, so the moved rule is reselected by its new index.
        SelectedLureMonster = LureMonsterRows.ElementAtOrDefault(to);
    }

    [RelayCommand]
    private void AddLureRarity()
    {
        if (SelectedLureRarity is not { } type) { LureMessage = "Önce canavar türünü seçin."; return; }
        AddLureRule(new LureMonsterRule { Kind = MonsterRuleKind.Rarity, Rarity = type.Rarity, Name = type.Name });
    }

    [RelayCommand]
    private async Task SearchLureMonsters()
    {
        var term = LureMonsterSearch.Trim();
        // Counts characters after trimming, so " a " is rejected.
        if (term.Length < 2) { LureMessage = "En az 2 harf yazın."; return; }
        var refs = await RefsAsync().ConfigureAwait(true);
        if (refs is null) { LureMessage = "Media.pk2 referans verisi yüklenemedi."; return; }
        var (rows, message) = MonsterSearchLogic.Search(refs, term, World, Settings.MonsterPreferences.Rules);
        // Each search replaces all earlier results.
        LureSearchResults.Clear();
        foreach (var row in rows) LureSearchResults.Add(new MonsterChoice(row.Id, row.Code, row.Name, row.Level, row.Rarity));
        LureMessage = message;
    }

    [RelayCommand]
    private void AddLureSearchResult()
    {
        if (SelectedLureSearchResult is not { } m) { LureMessage = "Önce arama sonucundan bir canavar seçin."; return; }
        AddLureRule(new LureMonsterRule { Kind = MonsterRuleKind.Monster, MonsterId = m.Id, Name = m.Name });
    }

    [RelayCommand]
    private void AddLureNearby()
    {
        if (SelectedLureNearby is not { } m) { LureMessage = "Önce yakındaki canavarlardan birini seçin."; return; }
        AddLureRule(new LureMonsterRule { Kind = MonsterRuleKind.Monster, MonsterId = m.RefId, Name = m.Name });
    }

    private void AddLureRule(LureMonsterRule rule)
    {
        // Aynı canavar (kimlik) ya da aynı tür bir kez listelenir.
        if (Settings.Lure.Monsters.Any(r => r.Kind == rule.Kind && (rule.Kind == MonsterRuleKind.Monster ? r.MonsterId == rule.MonsterId : r.Rarity == rule.Rarity)))
        {
            LureMessage = $"{rule.Name} zaten çekme listesinde.";
            return;
        }
        Settings.Lure.Monsters.Add(rule);
        RefreshLure(false);
        LureMessage = $"{rule.Name} çekme listesine eklendi. Kaydetmeyi unutmayın.";
    }

    // ------------------------------------------------------------------ Devil's Spirit

    /// <summary>Devil's Spirit sekmesinin satırları: aynı kaynaktan (referans verisi + canlı dünya + ayar).</summary>
    public void RefreshDevilSpirit()
    {
        // The load is not awaited, so Build works with null reference data until it arrives.
        if (_refs is null) _ = RefsAsync();
        // One UtcNow is passed in so all timing in the view is measured against the same instant.
        var view = DevilSpiritViewLogic.Build(_refs, World, Settings.DevilSpirit, DateTime.UtcNow);
        DevilSpiritAvatarText = view.AvatarText;
        DevilSpiritSkillsText = view.SkillsText;
        DevilSpiritBuffText = view.BuffText;
        DevilSpiritStatusText = view.StatusText;
        DevilSpiritLastText = view.LastText;
        DevilSpiritUsable = view.Usable;
    }

    // ------------------------------------------------------------------ uzmanlık

    /// <summary>Uzmanlık ayarı (kurallar, Gap, anahtarlar) değişti: ağaç, kural satırları ve otomatik metinler yenilenir.</summary>
    internal void OnMasteryOptionsChanged()
    {
        // Rules are refreshed first so the tree and the rows are built after the auto texts
        // update.
        RefreshMasteryRules();
        RefreshMasteryTree();
        RefreshMasteryRows(true);
    }

    public ObservableCollection<MasteryRuleRow> MasteryRuleRows { get; } = [];

    private void RefreshMasteryRules()
    {
        var rows = MasteryPreview.AutoRows(Settings.Mastery, World?.Character, World?.Masteries ?? [], _refs?.MasterySp);
        SkillListLogic.Sync(MasteryRuleRows, rows, (a, b) => a == b);
        UpdateMasteryAutoTexts();
    }

    /// <summary>Canlı karakter değişince yalnız kural satırları ve metinler (ağaç RaiseMasterySection'da).</summary>
    private void RefreshMasteryLive()
    {
        // The key is the level, skill points and each mastery id:level. If it is unchanged,
        // nothing is rebuilt.
        var key = $"{World?.Character?.Level}|{World?.Character?.SkillPoints}|" + string.Join(',', (World?.Masteries ?? []).Select(m => $"{m.Id}:{m.Level}"));
        if (key == _masteryLiveKey) return;
        _masteryLiveKey = key;
        RefreshMasteryRules();
    }

    private void UpdateMasteryAutoTexts()
    {
        var m = Settings.Mastery;
        // Rules with MasteryId 0 never count as enabled.
        var enabled = m.Rules.Where(r => r.Enabled && r.MasteryId != 0).ToList();
        // No enabled rule gives None. Otherwise AnyEnabled decides between Active and Waiting.
        MasteryAutoStatusState = enabled.Count == 0 ? MasteryAutoState.None : m.AnyEnabled ? MasteryAutoState.Active : MasteryAutoState.Waiting;
        MasteryAutoStatus = MasteryAutoStatusState switch
        {
            MasteryAutoState.None => "Otomatik yükseltme: kapalı",
            MasteryAutoState.Active => $"Otomatik yükseltme: açık ({enabled.Count} uzmanlık; bot çalışırken uygulanır)",
            _ => "Otomatik yükseltme: beklemede — " + MasteryTreeModel.WaitReason(m),
        };
        MasteryAutoOrderText = enabled.Count == 0
            ? "Otomatik sırada uzmanlık yok (ağaçta sağ tık › 'Otomatik yükseltmeyi aç')."
            : "Sıra: " + string.Join(" → ", enabled.Select((r, i) => $"{i + 1}. {NameOf(r)}"));
        var skillRules = m.SkillRules.Count(r => r.Enabled);
        // Empty when no skill rule is enabled, so the line disappears.
        SkillAutoStatus = skillRules == 0 ? string.Empty : $"Beceri planı: {skillRules} beceri (yalnız plan; beceri öğrenme isteği gönderilmez).";
    }

    /// <summary>Kuralın uzmanlık adı: canlı karakterdeki ad, yoksa referans tablosundaki, yoksa kimlik.</summary>
    private string NameOf(MasteryRule rule) =>
        World?.Masteries.FirstOrDefault(v => v.Id == rule.MasteryId)?.Name
        ?? _refs?.MasteryTable.FirstOrDefault(t => t.Id == rule.MasteryId)?.Name
        ?? $"uzmanlık {rule.MasteryId}";
}
