/*
 * Sends mastery level-ups and skill learning from the mastery tree. Each send is guarded by a gate
 * method that returns a block reason, or null when sending is allowed. Commands ask the user to
 * confirm, run the gate again and compare the confirmed level or cost, and only then hand a
 * SpendRequest to _masteryTree.Requests, which performs the send and records its outcome. The
 * max-level plan keeps its progress in _masteryRun: MaxMasteryAsync sends the first step,
 * ContinueMasteryRun sends each next step once nothing is pending and the last step succeeded, and
 * every exit goes through FinishMasteryRun. The file also builds and dispatches the right-click
 * menu, seeds a local screenshot sample, and exposes the section and module properties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrorex.GameData;
using TallaRa.Services;
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Ipc;

namespace TallaRa.ViewModels;

/// <summary>
/// Bot penceresi: solda bölüm listesi, sağda seçilen bölümün ayarları.
/// </summary>
public sealed partial class BotWindowViewModel : ObservableObject, IModuleAvailabilityHost, ISettingsImportHost
{
    /// <summary>
    /// Returns the first block reason in a fixed order: unsupported command, sample tree, no skill
    /// selected, no live world state, busy request queue, a repeated rejected request, and finally
    /// the check's own decision. The out values are set even when a reason is returned, so callers
    /// can still read node and check.
    /// </summary>
    private string? SkillGate(out MasteryTreeNode? node, out SkillLearnCheck? check)
    {
        var selected = SelectedTreeNode;
        // The node is kept only when the selected tree node is a skill, so selecting a mastery row
        // leaves both out values null.
        node = selected is { Kind: MasteryTreeNodeKind.Skill } ? selected : null;
        check = node?.SkillCheck;
        var support = OperationSupport.SkillLearn;
        // Support is checked first. This means the sample tree and an empty selection still show
        // why the command is unavailable, combined with the skill's block reason when a check
        // exists.
        if (!support.Supported)
            return check is not null
                ? $"{check.Decision.BlockReason}. {support.Reason}"
                : $"öğrenme komutu desteklenmiyor — {support.Reason}";
        // A non-null _treeSample means the tree shows the local screenshot sample, so nothing can
        // be sent from it.
        if (_treeSample is not null) return "ekran görüntüsü örneği (canlı değil)";
        if (node is null || check is null) return "önce ağaçta bir beceri seçin";
        if (!IsInGame || _masteryTree.State is null) return "oturum dünyada değil (canlı veri yok)";
        // CanBegin reports a reason through busy while another request is still being tracked.
        if (!_masteryTree.Requests.CanBegin(out var busy)) return busy;
        // A rejected request is matched by kind, skill group, current level and SP. For example, a
        // request rejected at level 3 with 1000 SP stays blocked while both values are unchanged,
        // but it passes once SP becomes 1200.
        var repeated = _masteryTree.Requests.RejectedBefore(SpendKind.SkillLearn, (uint)check.Chain.GroupId,
            check.Current, _masteryTree.State.SkillPoints);
        if (repeated is not null)
            return $"aynı istek ({repeated.Label}) reddedildi ({repeated.StateText}); seviye ya da SP değişmeden tekrar gönderilmez";
        return check.Decision.CanSend ? null : check.Decision.BlockReason;
    }

    /// <summary>
    /// This and CanLearnSkill serve as CanExecute for the generated commands; both reduce to
    /// whether the gate returns null.
    /// </summary>
    private bool CanLevelMastery() => MasteryGate(out _, out _) is null;

    private bool CanLearnSkill() => SkillGate(out _, out _) is null;

    [RelayCommand(CanExecute = nameof(CanLevelMastery))]
    private async Task LevelMastery()
    {
        // The gate is checked again at run time, because CanExecute may be stale. The pattern also
        // extracts the current level and cost, and if either is null the message falls back to
        // generic text.
        if (MasteryGate(out var node, out var check) is not null || node is null || check is not { Level: { } from, Cost: { } bedel })
        { GameActionMessage = $"Uzmanlık +1 gönderilmedi: {MasteryGate(out _, out _) ?? "koşullar tutmuyor"}."; return; }
        var sp = _masteryTree.State!.SkillPoints;
        // Turkish culture formats N0 with a dot as the group separator, so 12345 SP is shown as
        // 12.345.
        var tr = CultureInfo.GetCultureInfo("tr-TR");
        // If the last recorded request for this mastery ended Uncertain, a warning is put in front
        // of the prompt through placeholder {8}.
        var shownSpend = _masteryTree.Requests.Last(SpendKind.MasteryLevel, node.Mastery.Id);
        var spendNotice = shownSpend is { State: SpendState.Uncertain }
            ? $"Önceki istek belirsiz sonuçlandı ({shownSpend.Label}): oyunda kontrol edin.{Environment.NewLine}"
            : string.Empty;
        var limit = _masteryTree.Limit;
        var limitNotice = limit is not null
            ? $"Toplam uzmanlık sınırı: {limit.Value} ({limit.Source})."
            : "Toplam uzmanlık sınırı bilinmiyor: sunucu reddedebilir.";
        // {4} is the line break and is reused. For example, level 5, cost 300 and 1000 SP give
        // "seviye 5 → 6" and "SP 1.000 → 700".
        var ask = string.Format(tr,
            "{8}{0} (kimlik {1}) seviye {2} → {3}.{4}Bedel {5:N0} SP (Media.pk2 LevelData); SP {6:N0} → {7:N0}.{4}{9}{4}SP harcanır ve geri alınamaz. Gönderilsin mi?",
            node.Mastery.Name, node.Mastery.Id, from, from + 1, Environment.NewLine, bedel, sp, sp - (uint)bedel, spendNotice, limitNotice);
        // If the user declines, MasteryAsk returns false and nothing is sent or recorded.
        if (!MasteryAsk(ask, "Uzmanlık +1")) return;
        // Onay beklerken sunucu SP'si değişmiş olabilir; gönderilen değer tıklanan
        // değil, onayın hemen sonrasındaki gate'in verdiği değerdir.
        if (MasteryGate(out var node2, out var check2) is not null || node2 is null || check2?.Level != from || check2.Cost != bedel)
        { GameActionMessage = $"Uzmanlık +1 gönderilmedi: veri onay sırasında değişti ({MasteryGate(out _, out _) ?? "seviye/bedel farklı"})."; return; }
        // The fresh node2 and check2 are sent, not the values shown in the dialog.
        var ack = await SendMasteryStepAsync(node2, check2, "Manager › Uzmanlık ağacı (Uzmanlık +1, onaylı)");
        GameActionMessage = $"Uzmanlık +1: {ack}";
        RefreshMasteryTree();
    }

    /// <summary>0x70A2 tek adımı: komuta RequestId (=kimlik) ve beklenen seviye eklenir.
    /// created: otomatik maksimum yükseltme sonucu eşleştirsin diye komut nesnesini
    /// kurulur kurulmaz bildirir.</summary>
    private async Task<string> SendMasteryStepAsync(MasteryTreeNode node, MasteryLevelCheck check, string origin, Action<SpendRequest>? created = null)
    {
        // The caller has already matched Level; from becomes both the label start and BeforeLevel.
        var from = check.Level!.Value;
        // The before-state (level, SP, mastery total, expected cost) is stored so the request
        // tracker can compare it with the state after the reply. The new CommandId ties the game
        // command to this record.
        var request = new SpendRequest
        {
            CommandId = Guid.NewGuid(), Kind = SpendKind.MasteryLevel,
            TargetId = node.Mastery.Id, RequestId = node.Mastery.Id,
            Label = $"{node.Mastery.Name} {from} → {from + 1}",
            CharacterKey = _masteryTree.CharacterKey!,
            BeforeLevel = from, BeforeSp = _masteryTree.State!.SkillPoints,
            ExpectedCost = check.Cost, BeforeTotal = _masteryTree.State.MasteryTotal,
            StartedUtc = DateTime.UtcNow
        };
        // The callback runs before anything is sent, so a max run's LastCommand already holds this
        // CommandId when the result is recorded.
        created?.Invoke(request);
        // SendAsync receives the record and a delegate that performs the actual game send and
        // returns its accepted flag and message. Item2 of the outcome is the text shown to the
        // user.
        var outcome = await _masteryTree.Requests.SendAsync(request, async r =>
        {
            // The current level is sent as ExpectedLevel next to the mastery id.
            var ack = await SendGame(GameAction.LevelMastery,
                new GameActionArgs { SkillId = r.RequestId, ExpectedLevel = r.BeforeLevel },
                $"Uzmanlık +1: {r.Label}", origin, r.CommandId);
            return (ack.Accepted, ack.Message);
        });
        return outcome.Item2;
    }

    [RelayCommand(CanExecute = nameof(CanLearnSkill))]
    private async Task LearnSkill()
    {
        // Same pattern as LevelMastery, but this extracts the next skill in the chain and its
        // cost.
        if (SkillGate(out var node, out var check) is not null || node is null || check is not { Next: { } next, Cost: { } bedel })
        { GameActionMessage = $"Beceri öğrenme gönderilmedi: {SkillGate(out _, out _) ?? "koşullar tutmuyor"}."; return; }
        var sp = _masteryTree.State!.SkillPoints;
        var tr = CultureInfo.GetCultureInfo("tr-TR");
        var ask = string.Format(tr,
            "{0}: sv{1} → sv{2} [{3}].{4}Bedel {5:N0} SP (SkillData); SP {6:N0} → {7:N0}.{4}SP harcanır ve geri alınamaz. Gönderilsin mi?",
            check.Chain.Name, check.Current, next.Level, next.Id, Environment.NewLine, bedel, sp, sp - (uint)bedel);
        if (!MasteryAsk(ask, "Beceri öğren")) return;
        // After confirmation only the next skill id is compared; a different id means the learned
        // level moved during the dialog.
        if (SkillGate(out var node2, out var check2) is not null || node2 is null || check2?.Next?.Id != next.Id)
        { GameActionMessage = "Beceri öğrenme gönderilmedi: veri onay sırasında değişti."; return; }
        // TargetId is the chain group id, which is the same key SkillGate uses for RejectedBefore;
        // RequestId is the id of the next skill to learn.
        var request = new SpendRequest
        {
            CommandId = Guid.NewGuid(), Kind = SpendKind.SkillLearn,
            TargetId = (uint)check.Chain.GroupId, RequestId = next.Id,
            Label = $"{check.Chain.Name} sv{check.Current} → sv{next.Level}",
            CharacterKey = _masteryTree.CharacterKey!,
            BeforeLevel = check.Current, BeforeSp = sp,
            ExpectedCost = bedel, StartedUtc = DateTime.UtcNow
        };
        // No created callback is passed, because skill learning has no multi-step run to follow.
        var ack = (await _masteryTree.Requests.SendAsync(request, async r =>
        {
            var result = await SendGame(GameAction.LearnSkill, new GameActionArgs { SkillId = r.RequestId },
                $"Beceri öğren: {r.Label}", "Manager › Uzmanlık ağacı (Beceri öğren, onaylı)", r.CommandId);
            return (result.Accepted, result.Message);
        })).Item2;
        GameActionMessage = $"Beceri öğren: {ack}";
        RefreshMasteryTree();
    }

    /// <summary>Aynı gate'lerle birebir: düğüm sağ tıklanınca açılan submenu (saf model).</summary>
    internal MasteryMenu? BuildMasteryMenu(MasteryTreeNode node)
    {
        // Returns null until a catalog is loaded. The context carries live state, costs, settings,
        // limit, the current menu block and the request tracker.
        if (_masteryTree.Catalog is not { } catalog) return null;
        var context = new MasteryMenuContext(_masteryTree.State, catalog, _masteryTree.Costs, Settings!.Mastery,
            _masteryTree.Limit, MasteryMenuBlock(), _masteryTree.Requests);
        return MasteryTreeMenu.Build(node, context);
    }

    internal async Task RunMasteryMenuAsync(MasteryMenuItem item)
    {
        // Disabled items and items with no action report their tooltip instead of acting.
        if (!item.Enabled || item.Action == MasteryMenuAction.None)
        {
            GameActionMessage = $"{item.Header}: yapılmadı — {item.ToolTip}";
            return;
        }
        switch (item.Action)
        {
            case MasteryMenuAction.MasteryMax:
                await MaxMasteryAsync(item.MasteryId);
                break;
            case MasteryMenuAction.MasteryAutoOn:
                SetMasteryAuto(item.MasteryId, item.MasteryName, true);
                break;
            case MasteryMenuAction.MasteryAutoOff:
                SetMasteryAuto(item.MasteryId, item.MasteryName, false);
                break;
            // All three skill upgrade actions go to SelectSkillUpgrades, which receives the whole
            // item.
            case MasteryMenuAction.SkillNext:
            case MasteryMenuAction.SkillMax:
            case MasteryMenuAction.SkillAll:
                SelectSkillUpgrades(item);
                break;
            case MasteryMenuAction.SkillAutoOff:
                DeselectSkillUpgrades(item.Chains);
                break;
        }
    }

    internal async Task MaxMasteryAsync(uint masteryId)
    {
        // Only one max run may exist at a time; the user must wait for it to finish or stop it.
        if (_masteryRun is { } running)
        { GameActionMessage = $"Maksimum seviyeye yükseltme başlatılmadı: '{running.Name}' için süren plan var (önce bitmeli ya da 'Durdur')."; return; }
        // The block is checked by mastery id, not by the current selection, since the menu can
        // target any row.
        var block = MasterySendBlock(masteryId, out var node, out var check);
        if (block is not null || node is null || check is null)
        { GameActionMessage = $"Maksimum seviyeye yükseltme başlatılmadı: {block ?? "koşullar tutmuyor"}."; return; }
        // The plan gives the current level (Current), the reachable target (Reachable) and the
        // steps between them, bounded by costs, SP and the known limit.
        var plan = SkillTreeRules.PlanMasteryMax(masteryId, _masteryTree.State!, _masteryTree.Costs, node.Mastery.Name, _masteryTree.Limit);
        // Zero steps or a missing bound cancels the run, and the plan's StopText explains why.
        if (plan.Steps.Count == 0 || plan.Reachable is not { } target || plan.Current is not { } start)
        { GameActionMessage = $"Maksimum seviyeye yükseltme başlatılmadı: {plan.StopText}."; return; }
        var limitNotice = _masteryTree.Limit is { } limit
            ? $"Toplam uzmanlık sınırı: {limit.Value} ({limit.Source})."
            : "Toplam uzmanlık sınırı bilinmiyor: sunucu reddedebilir.";
        var ask = $"{MasteryTreeMenu.Describe(plan)}{Environment.NewLine}" +
                  "Adımlar tek tek gönderilir (0x70A2); her adım sunucu onayı ve tam SP düşüşüyle doğrulanmadan sonraki " +
                  $"gönderilmez. Ret, belirsiz sonuç, SP yetersizliği ya da karakter değişiminde durur; tekrar denenmez.{Environment.NewLine}" +
                  $"{limitNotice}{Environment.NewLine}" +
                  "SP harcanır ve geri alınamaz. Başlatılsın mı?";
        if (!MasteryAsk(ask, "Maksimum seviyeye yükselt"))
        {
            GameActionMessage = $"Maksimum seviyeye yükselt ({node.Mastery.Name}): kullanıcı vazgeçti (SP harcanmadı).";
            return;
        }
        // After confirmation only the level is compared with the planned start.
        var changed = MasterySendBlock(masteryId, out var node2, out var check2);
        if (changed is not null || node2 is null || check2?.Level != start)
        { GameActionMessage = $"Maksimum seviyeye yükseltme başlatılmadı: veri onay sırasında değişti ({changed ?? "seviye farklı"})."; return; }
        // CharacterKey is stored so ContinueMasteryRun can stop if another character becomes
        // active; End is the planned target.
        var run = new MasteryRun { MasteryId = masteryId, Name = node2.Mastery.Name, Start = start, End = target, CharacterKey = _masteryTree.CharacterKey };
        _masteryRun = run;
        MasteryRunActive = true;
        // The step count is target minus start, for example 5 → 9 gives 4 steps.
        UpdateMasteryRunText($"başladı: {run.Name} {start} → {target} ({target - start} adım)");
        // Only the first step is sent here; later steps come from ContinueMasteryRun, and the
        // callback records each step's CommandId.
        var first = await SendMasteryStepAsync(node2, check2!, "Manager › Uzmanlık ağacı (sağ tık: Maksimum seviyeye yükselt, onaylı)", r => run.LastCommand = r.CommandId);
        GameActionMessage = $"Maksimum seviyeye yükselt ({run.Name}): {first}";
        RefreshMasteryTree();
    }

    /// <summary>Bekleyen istek kalmadığında planı tek adım ilerletir ya da planı sebepli durdurur.</summary>
    private void ContinueMasteryRun()
    {
        // Does nothing while a request is pending, so at most one step of the run is in flight at
        // any time.
        if (_masteryRun is not { } run || _masteryTree.Requests.Pending is not null) return;
        if (_masteryTree.CharacterKey != run.CharacterKey)
        { FinishMasteryRun("durdu: karakter değişti"); return; }
        var shown = _masteryTree.Requests.Last(SpendKind.MasteryLevel, run.MasteryId);
        // The last recorded request must be the step this run sent; if anything else was recorded
        // in between, the run stops instead of guessing.
        if (shown is null || shown.CommandId != run.LastCommand)
        { FinishMasteryRun("durdu: adımın sonucu izlenemedi"); return; }
        if (shown.State != SpendState.Succeeded)
        { FinishMasteryRun($"durdu: {shown.Label} {shown.StateText} — {shown.Message} (tekrar denenmedi)"); return; }
        // Levels gained are read from state, with a fallback to Start when the mastery is missing,
        // which gives 0. Start 5 and current 7 give Done 2.
        run.Done = (_masteryTree.State?.Masteries.GetValueOrDefault(run.MasteryId) ?? run.Start) - run.Start;
        // The run ends once the current level reaches or passes End.
        if (_masteryTree.State?.Masteries.GetValueOrDefault(run.MasteryId) is { } now && now >= run.End)
        { FinishMasteryRun($"tamamlandı: {run.Name} {run.Start} → {now} ({run.Done} adım, sunucu onaylı)"); return; }
        var blocked = MasterySendBlock(run.MasteryId, out var node2, out var check2);
        if (blocked is not null || node2 is null || check2 is null)
        { FinishMasteryRun($"durdu: {blocked ?? "koşullar tutmuyor"}"); return; }
        UpdateMasteryRunText($"sürüyor: {run.Name} {check2.Level} → {check2.Level + 1} ({run.Done}/{run.End - run.Start} adım tamam)");
        // The send is not awaited; its result is picked up by the next ContinueMasteryRun call
        // through LastCommand.
        _ = SendMasteryStepAsync(node2, check2, "Manager › Uzmanlık ağacı (sağ tık: Maksimum seviyeye yükselt, onaylı)", r => run.LastCommand = r.CommandId);
    }

    /// <summary>Maksimum planının tek bitiş yolu: kullanıcı durdurması, başarı, ret ya da
    /// belirsiz sonuç aynı çıkışı kullanır.</summary>
    private void FinishMasteryRun(string text)
    {
        // Clearing _masteryRun makes ContinueMasteryRun return early, while the tracker still
        // records any pending request.
        _masteryRun = null;
        MasteryRunActive = false;
        UpdateMasteryRunText(text);
        GameActionMessage = $"Maksimum seviyeye yükselt: {text}";
    }

    private void UpdateMasteryRunText(string text) =>
        MasteryRunText = $"Maksimum seviye: {text}";

    [RelayCommand]
    private void StopMasteryRun()
    {
        // Does nothing when no run is active.
        if (_masteryRun is not { } run) return;
        // Yerel plan iptal edilir; gönderilmiş isteğin sonucu yine izlenir, yeni adım gönderilmez.
        FinishMasteryRun($"kullanıcı durdurdu ({run.Name}; bekleyen adım varsa sonucu yine izlenir, yeni adım gönderilmez)");
    }

    /// <summary>
    /// Ekran görüntüsü için yerel bir Çin ağacı örneği kurar; yalnız yerel Media.pk2'den
    /// okunan referans verisi kullanılır, canlı veriyle karıştırılmaz ve gönderim yapılmaz.
    /// realClientDirectory verilmezse ya da Media.pk2 yoksa profildeki client dizini kullanılır.
    /// </summary>
    internal async Task<string> SeedMasteryScreenshotAsync(string? realClientDirectory = null)
    {
        RefData? refs;
        string origin;
        // The given directory is used only if it contains Media.pk2; the load runs on the thread
        // pool, and the same directory is used for item icons.
        if (realClientDirectory is not null && File.Exists(Path.Combine(realClientDirectory, "Media.pk2")))
        {
            refs = await Task.Run(() => RefDataLoader.Load(realClientDirectory, AppPaths.Cache));
            ItemIcons.Use(realClientDirectory);
            origin = "gerçek Media.pk2";
        }
        else
        {
            // Otherwise the reference data comes from RefsAsync, and may be null.
            refs = await RefsAsync();
            origin = "profil Media.pk2";
        }
        if (refs is null) return "örnek yok: referans verisi yüklenemedi";
        var catalog = SkillTreeCatalog.Of(refs);
        // Setting _treeSample makes both gates block every send while the sample is shown.
        _treeRefs = refs;
        _treeSample = MasteryTreeSample.Build(catalog, SkillRace.Chinese);
        // Live tree state is cleared before the refresh, so the sample is not mixed with live
        // data.
        _masteryTree.Reset();
        RefreshMasteryTree();
        // Örnekte 259 kimlikli uzmanlık satırı (yoksa ilk satır) genişletilir ve bir beceri seçilir.
        var expandedRoot = _masteryTree.Roots.FirstOrDefault(r => r.Mastery.Id == 259u) ?? _masteryTree.Roots.FirstOrDefault();
        MasteryTreeNode? firstSkill = null;
        if (expandedRoot is not null)
        {
            expandedRoot.IsExpanded = true;
            var skills = expandedRoot.SkillNodes().ToList();
            // Preference order: learned, then available, then any skill.
            firstSkill = skills.FirstOrDefault(n => n.SkillCheck?.Current > 0)
                         ?? skills.FirstOrDefault(n => n.SkillCheck?.State == SkillLearnState.PrerequisitesMet)
                         ?? skills.FirstOrDefault();
            if (firstSkill is not null) { firstSkill.IsSelected = true; SelectedTreeNode = firstSkill; }
        }
        // The European catalog is read only to list it in the returned text; it is not displayed
        // in the tree.
        var chinese = catalog.For(SkillRace.Chinese);
        var european = catalog.For(SkillRace.European);
        // Counts skill nodes per learn state across all rows, giving text such as
        // "PrerequisitesMet 4".
        var states = _masteryTree.Roots.SelectMany(r => r.SelfAndDescendants())
            .Where(n => n.SkillCheck is not null).GroupBy(n => n.SkillCheck!.State)
            .Select(g => $"{g.Key} {g.Count()}");
        var ozet = _masteryTree.Roots.Select(r => $"{r.HeaderText}: {r.Marker} {r.StateText} · {r.SupportText}");
        // Returns a text summary only; nothing is saved or sent.
        return $"örnek — Çin ağacı ({origin}; ÖRNEK (yerel, canlı değil)): " +
               $"{string.Join(", ", chinese.Select(m => $"{m.Name} [{m.Id}] {m.Chains.Count()} zincir{(m.HasSubBranches ? " (" + string.Join("/", m.Branches.Select(b => b.Name)) + ")" : string.Empty)}"))}; " +
               $"uzmanlık satırları: {string.Join(" | ", ozet)}; " +
               $"beceri durumları: {string.Join(", ", states)}; " +
               $"seçili: {firstSkill?.Title} ({firstSkill?.Marker} {firstSkill?.StateText} · {firstSkill?.SupportText}) — " +
               $"karar: {MasteryVerdictText} " +
               $"Yerel doğrulama — Avrupa kataloğu (aynı veri, ekranda değil): " +
               $"{string.Join(", ", european.Select(m => $"{m.Name} [{m.Id}] {m.Chains.Count()} zincir"))}. " +
               $"Kaydedilmedi, gönderilmedi; düğmeler örnekte kapalı.";
    }

    public IReadOnlyList<BotSection> Sections => _menuSections;

    public IReadOnlyList<BotSection> AllSections => _allSections;

    public BotSection SelectedSection
    {
        get => _selectedSection;
        set
        {
            // Null and the same value are ignored, so OnSectionSelected runs only on a real
            // change.
            if (value is null || EqualityComparer<BotSection>.Default.Equals(_selectedSection, value)) return;
            OnPropertyChanging(nameof(SelectedSection));
            _selectedSection = value;
            // OnSectionSelected runs between the Changing and Changed notifications, so listeners
            // see a selection that has already been handled.
            OnSectionSelected(value.Key);
            OnPropertyChanged(nameof(SelectedSection));
        }
    }

    internal ModuleRegistry ModuleRegistry
    {
        get => _moduleRegistry;
        set
        {
            // Null falls back to ModuleRegistry.Default; section items are then rebuilt before
            // availability is refreshed.
            _moduleRegistry = value ?? ModuleRegistry.Default;
            RebuildSectionItems();
            RefreshModuleAvailability(true);
        }
    }

    public ModuleContext ModuleContext => _moduleContext;

    /// <summary>
    /// Evaluated on each read against the current module context.
    /// </summary>
    public bool ImbueFeatureVisible => _moduleRegistry.IsFeatureVisible("attack.imbue", _moduleContext);
}
