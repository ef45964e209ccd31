/*
 * Live world snapshots for one profile are batched by a coalescer and applied on the UI thread,
 * and only the section on screen is refreshed, and only when the world version has moved since
 * that section last refreshed. OnWorld drops messages for other profiles and posts the rest to the
 * coalescer. The coalescer hands batches to ApplySnapshots, which replays the intermediate
 * snapshots only for bag replies and sounds. ApplyWorld then stores the newest snapshot, bumps
 * _worldVersion and runs every event observer before the visible-only refresh. The same class
 * edits monster preference rules and scroll rules in place in Settings and rebuilds their
 * observable rows, restoring the selection afterwards.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrorex.GameData;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;
using Alrorex.Shared.Ipc;

namespace TallaRa.ViewModels;

/// <summary>
/// View-model for the standalone, non-modal bot window — the phBot-style main
/// window (live player info + session log + left navigation + content panel),
/// shown INSTEAD of the Edit panel while the bot runs. It streams live
/// <see cref="WorldSnapshot"/> values, projects them into the section view models
/// and keeps the local <see cref="BotSettings"/> editor state.
/// </summary>
public sealed partial class BotWindowViewModel : ObservableObject, IModuleAvailabilityHost, ISettingsImportHost
{
    /// <summary>
    /// Builds the auto-distribution hint. With a valid split, the saved cycle position for this
    /// profile picks the next stat: STR while position &lt; Str. For example, Str 2 and Int 1 give
    /// STR at position 1 and INT at position 2.
    /// </summary>
    private string ComputeStatCycleText()
    {
        var sp = Settings.StatPoints;
        if (!sp.IsValidSplit)
        {
            return sp.AutoAdd
                ? $"Dağılım geçersiz (STR {sp.Str} + INT {sp.Int} ≠ 3): otomatik dağıtım başlamaz."
                : "Otomatik dağıtım kapalı: puan harcanmaz.";
        }

        // The store is created per call and keyed by the profile id, so the text shows the
        // persisted position rather than a cached one.
        var pos = new StatPointCycleStore(Row.Id).Position(sp.Str, sp.Int);
        var next = pos < sp.Str ? "STR" : "INT";
        return $"Döngü: STR {sp.Str} / INT {sp.Int}; kayıtlı konum {pos}/3, sıradaki puan {next}.{(sp.AutoAdd ? string.Empty : " (kapalı: puan harcanmaz)")}";
    }

    public static string PreferenceText(MonsterPreference p) => MonsterPreferenceText.Label(p);

    public ObservableCollection<MonsterPreferenceRow> MonsterPreferenceRows { get; }
    public ObservableCollection<MonsterChoice> MonsterResults { get; }

    /// <summary>
    /// Read only when the protection section refreshes, which raises its change notification; with
    /// no snapshot or character it shows the "no live data" text.
    /// </summary>
    public string StatInfoText
    {
        get
        {
            var c = World?.Character;
            return c is null
                ? "Canlı karakter verisi yok."
                : $"Boş stat puanı: {c.StatPoints} · STR {c.Str} · INT {c.Int} · berserk göstergesi {c.BerserkPoints}/5 · PK durumu {PvpText(c.PvpState)}";
        }
    }

    /// <summary>
    /// Known PK states 0–2 get labels; any other byte is shown as its number so unexpected values
    /// stay visible.
    /// </summary>
    private static string PvpText(byte state) => state switch { 0 => "yok", 1 => "mor (pembe)", 2 => "kırmızı (katil)", _ => state.ToString() };

    // ---- Scroll sectioning -----------------------------------------------------

    /// <summary>Neyi otomatik kullanacağı — her ürün ya da kategori ayrı işaretlenebilir.</summary>
    public ObservableCollection<ScrollRuleRow> ScrollRows { get; }
    /// <summary>
    /// Rebuilt from bag contents by RefreshScrollTypeRows and not saved as rules; each row carries
    /// its type label in Source.
    /// </summary>
    public ObservableCollection<ScrollRuleRow> ScrollTypeRows { get; }
    public ObservableCollection<ScrollCatalogRow> ScrollCatalogItems { get; }
    /// <summary>
    /// Bag items the scroll catalog cannot map; they are listed for information and are never added
    /// as rules.
    /// </summary>
    public ObservableCollection<UnmappedBagRow> UnmappedBagRows { get; }

    public IReadOnlyList<string> ScrollCategories { get; }

    /// <summary>
    /// Rows are new wrapper objects after each rebuild, so the selection is restored by index. If
    /// the list shrank past that index, for example from index 4 to a count of 3, nothing stays
    /// selected.
    /// </summary>
    private void RefreshPreferenceRows()
    {
        var selectedIndex = SelectedPreferenceRow?.Index;
        MonsterPreferenceRows.Clear();
        var rules = Settings.MonsterPreferences.Rules;
        for (var i = 0; i < rules.Count; i++) MonsterPreferenceRows.Add(new MonsterPreferenceRow(i, rules[i]));
        SelectedPreferenceRow = selectedIndex is { } s && s < MonsterPreferenceRows.Count ? MonsterPreferenceRows[s] : null;
    }

    /// <summary>Yeni kuralın önceliği — combobox indeksi; dışı değerler <see cref="MonsterPreference.Ignore"/> sayılır.</summary>
    public MonsterPreference NewPreference => NewPreferenceIndex is >= 0 and <= 3 ? (MonsterPreference)NewPreferenceIndex : MonsterPreference.Ignore;

    [RelayCommand]
    private void AddTypePreference()
    {
        // Needs a chosen monster type; otherwise only the hint message changes.
        if (SelectedRarity is not { } type) { ProtectionMessage = "Önce canavar türünü seçin."; return; }
        AddTypeRule(type);
    }

    /// <summary>Tür kuralını ekler; bağlı pencere (ör. bilgi penceresi) bu girişi de kullanır.</summary>
    public void AddTypeRule(RarityChoice type)
    {
        // The logic returns a null rule when nothing was added, for example a duplicate. Its
        // message is still shown, but the rows are not rebuilt.
        var (rule, message) = MonsterPreferenceLogic.AddType(Settings.MonsterPreferences.Rules, type, NewPreference);
        SelectAdded(rule);
        ProtectionMessage = message;
    }

    /// <summary>Canavar kuralını ekler; bilgi penceresi bu girişi de kullanır.</summary>
    public string AddMonsterRule(uint id, string name, MonsterPreference preference)
    {
        // Returns the message as well as showing it, so the info window that calls this can
        // display the same result.
        var (rule, message) = MonsterPreferenceLogic.AddMonster(Settings.MonsterPreferences.Rules, id, name, preference);
        SelectAdded(rule);
        ProtectionMessage = message;
        return message;
    }

    /// <summary>Verilen kuralı kaldırır; bilgi penceresi kendi kuralını bu yoldan kaldırır.</summary>
    public void RemovePreferenceFor(MonsterPreferenceRow? row)
    {
        var message = MonsterPreferenceLogic.Remove(Settings.MonsterPreferences.Rules, row);
        // Success is detected by the message's closing save reminder; only then are the rows
        // rebuilt and the selection moved.
        if (row is not null && message.EndsWith("Kaydetmeyi unutmayın.", StringComparison.Ordinal))
        {
            var index = row.Index;
            RefreshPreferenceRows();
            // Keeps the cursor at the removed position, clamped to the list end: removing index 2
            // of 3 rules leaves 2 rows and selects index 1.
            SelectedPreferenceRow = MonsterPreferenceRows.Count == 0
                ? null
                : MonsterPreferenceRows[Math.Min(index, MonsterPreferenceRows.Count - 1)];
        }

        ProtectionMessage = message;
    }

    private void SelectAdded(MonsterPreferenceRule? added)
    {
        if (added is null) return;
        RefreshPreferenceRows();
        // Matches by reference because rows wrap the same rule objects that sit in Settings.
        SelectedPreferenceRow = MonsterPreferenceRows.FirstOrDefault(r => ReferenceEquals(r.Rule, added));
    }

    [RelayCommand]
    private async Task SearchMonsters()
    {
        // Terms shorter than two characters after trimming are rejected before reference data is
        // loaded.
        var term = MonsterSearch.Trim();
        if (term.Length < 2) { ProtectionMessage = "En az 2 harf yazın."; return; }
        // Stays on the UI context so the observable collections below are changed on the
        // dispatcher thread.
        var refs = await RefsAsync().ConfigureAwait(true);
        if (refs is null) { ProtectionMessage = "Media.pk2 referans verisi yüklenemedi."; return; }

        var (rows, message) = MonsterSearchLogic.Search(refs, term, World, Settings.MonsterPreferences.Rules);
        // Each search replaces the previous results.
        MonsterResults.Clear();
        foreach (var row in rows) MonsterResults.Add(new MonsterChoice(row.Id, row.Code, row.Name, row.Level, row.Rarity));
        ProtectionMessage = message;
    }

    /// <summary>Tür/Önce/Seç/Unut işlemleri paylaşılsın diye canavar arama akışı bilgi penceresinde de kullanılır.</summary>
    public MonsterSearchViewModel CreateMonsterSearch()
    {
        // Starts loading reference data without awaiting it; the lambdas below read _refs, World
        // and the rules at call time, so the search window sees data that arrives later.
        if (_refs is null) _ = RefsAsync();
        // NewPreference is passed as its value at creation time, so later combobox changes here do
        // not reach the returned search view-model.
        return new MonsterSearchViewModel(() => _refs, () => World, () => Settings.MonsterPreferences.Rules, AddMonsterRule, NewPreference);
    }

    [RelayCommand]
    private void AddMonsterPreference()
    {
        if (SelectedMonster is not { } monster) { ProtectionMessage = "Önce arama sonucundan bir canavar seçin."; return; }
        AddMonsterRule(monster.Id, monster.Name, NewPreference);
    }

    [RelayCommand]
    private void SetPreference(string index)
    {
        // The command parameter must parse to 0–3; anything else is ignored without a message.
        if (!int.TryParse(index, out var value) || value is < 0 or > 3) return;
        SetPreferenceFor(SelectedPreferenceRow, (MonsterPreference)value);
    }

    /// <summary>Önceliği verilen kurala uygular; bilgiden aynı listeyi iki pencerede de değiştirmeyi sağlar.</summary>
    public void SetPreferenceFor(MonsterPreferenceRow? row, MonsterPreference preference)
    {
        ProtectionMessage = MonsterPreferenceLogic.Apply(Settings.MonsterPreferences.Rules, row, preference);
        // Reselects only if the row belongs to this window's current list, since the row may come
        // from another window's copy.
        if (row is not null && MonsterPreferenceRows.Contains(row)) SelectedPreferenceRow = row;
    }

    [RelayCommand]
    private void MovePreference(string direction)
    {
        var row = SelectedPreferenceRow;
        if (row is null) return;
        var rules = Settings.MonsterPreferences.Rules;
        // Any direction other than "up" moves the rule down.
        var target = row.Index + (direction == "up" ? -1 : 1);
        // Moving past either end is a no-op.
        if (target < 0 || target >= rules.Count) return;
        (rules[row.Index], rules[target]) = (rules[target], rules[row.Index]);
        RefreshPreferenceRows();
        // After the rebuild, the moved rule sits at the target index, so selecting by index
        // follows it.
        SelectedPreferenceRow = MonsterPreferenceRows[target];
    }

    [RelayCommand]
    private void RemovePreference() => RemovePreferenceFor(SelectedPreferenceRow);

    [RelayCommand]
    private async Task IncreaseStat(string which)
    {
        var isStr = which == "str";
        // Requires an in-game session and a live character snapshot; the character captured here
        // is the one passed to the send.
        if (!IsInGame || World?.Character is not { } c)
        {
            ProtectionMessage = "Oturum 'Oyunda' değil.";
            return;
        }

        if (c.StatPoints == 0)
        {
            ProtectionMessage = "Boş stat puanı yok.";
            return;
        }

        // The dialog defaults to No, so dismissing it never spends a point.
        var answer = MessageBox.Show($"{(isStr ? "STR" : "INT")} 1 artırılacak (boş stat puanı {c.StatPoints} → {c.StatPoints - 1}). Stat puanı geri alınamaz. Gönderilsin mi?", "Stat puanı", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (answer != MessageBoxResult.Yes) return;

        await SendManualStatAsync(isStr, c).ConfigureAwait(true);
    }

    internal SnapshotUiStats UiStats { get; }
    internal SnapshotCoalescer? Snapshots => _snapshots;
    /// <summary>
    /// When set, it replaces the dispatcher as the way coalesced batches reach the UI.
    /// </summary>
    internal Action<Action>? PostToUi { get; set; }

    private void InitSnapshotPipeline()
    {
        // Captures the dispatcher of the calling thread, so this must run on the UI thread. Until
        // it runs, _snapshots is null and OnWorld drops every snapshot.
        var dispatcher = Dispatcher.CurrentDispatcher;
        _snapshots = new SnapshotCoalescer(
            action =>
            {
                if (PostToUi is { } post) post(action);
                else dispatcher.BeginInvoke(action);
            },
            ApplySnapshots,
            UiStats);
    }

    private void OnWorld(WorldSnapshotMessage message)
    {
        if (message.ProfileId == Row.Id) _snapshots?.Post(message.Snapshot);
    }

    private void ApplySnapshots(IReadOnlyList<WorldSnapshot> batch)
    {
        // A detached window or an empty batch does nothing, not even the timing counters.
        if (_detached || batch.Count == 0) return;
        var frameT0 = Stopwatch.GetTimestamp();
        _phaseT0 = frameT0;

        // Every snapshot except the last is replayed only partially; the full apply happens once,
        // on the newest snapshot.
        for (var i = 0; i < batch.Count - 1; i++)
        {
            var world = batch[i];
            // A snapshot answering an inventory request is applied on its own so the reply is not
            // lost when later snapshots replace it.
            if (world.InventoryRequestId is not null)
            {
                // İsteği yanıtlanmış bir çanta kesiti, sistem iletisi gibi ondan sonrakilerle birleştirilemez.
                OnBagWorld(world);
                UiStats.Kept();
            }

            // Sounds are observed for every intermediate snapshot so that events inside a
            // coalesced batch still play.
            ObserveSounds(world);
        }

        // This timing phase is recorded only when intermediate snapshots existed.
        if (batch.Count > 1) UiStats.Phase("ara-goruntuler", ref _phaseT0);
        ApplyWorld(batch[^1]);
        // Records the whole frame duration and whether the window was hidden when the frame was
        // applied.
        UiStats.Applied(Stopwatch.GetTimestamp() - frameT0, ViewState != BotWindowViewState.Visible);
    }

    private void ApplyWorld(WorldSnapshot value)
    {
        _world = value;
        // Each applied snapshot bumps the version that RefreshSection and RefreshOnScreen compare
        // against.
        _worldVersion++;
        // The bag, arrival, training, sound, notification, chat, tab and teleport observers run
        // even while the window is hidden, so their events are not missed.
        OnBagWorld(value);
        UiStats.Phase("canta", ref _phaseT0);
        CheckArrival(value);
        ObserveTrainingWorld(value);
        ObserveSounds(value);
        CheckNewNotifications();
        ObserveChat(value, false);
        ObserveInventoryTabs(value);

        ObserveTeleport(value);
        // A pending mastery request raises the mastery section even when it is not displayed.
        if (MasteryRequestPending && !SectionOnScreen("mastery")) RaiseMasterySection();
        UiStats.Phase("olaylar", ref _phaseT0);

        // While hidden, section refresh is skipped; OnShown catches up when the window returns.
        if (ViewState != BotWindowViewState.Visible) return;

        RefreshOnScreen();
        UiStats.Phase(SelectedSection?.Key ?? "-", ref _phaseT0);
    }

    /// <summary>
    /// True only when the window is visible and that section is the selected one.
    /// </summary>
    private bool SectionOnScreen(string key) => ViewState == BotWindowViewState.Visible && SelectedSection?.Key == key;

    private bool MasteryRequestPending => _masteryTree.Requests.Pending is not null;

    private void RefreshOnScreen()
    {
        // CanReturnToTown is raised at most once per world version, even if this runs repeatedly.
        if (_globalVersion != _worldVersion)
        {
            _globalVersion = _worldVersion;
            OnPropertyChanged(nameof(CanReturnToTown));
        }

        if (SelectedSection is { Key: var key }) RefreshSection(key);
    }

    private void OnSectionSelected(string key)
    {
        if (_detached || ViewState != BotWindowViewState.Visible) return;
        // Town and map are always rebuilt on selection, bypassing the version check; other
        // sections refresh only if the world changed since they were last shown.
        RefreshSection(key, force: key is "town" or "map");
    }

    /// <summary>Pencere ön plana gelince ara değişen değerleri tazeler.</summary>
    private void OnShown()
    {
        if (_detached) return;

        // Catches up status and logs deferred while hidden before refreshing the visible section.
        if (_statusDirty) RefreshStatus();
        FlushLogsWhileAway();
        RefreshOnScreen();
    }

    private void RefreshSection(string key, bool force = false)
    {
        // Skips the work when this section already saw the current version: seen 7 against version
        // 7 returns at once, while version 8 refreshes.
        if (!force && _sectionVersion.TryGetValue(key, out var seen) && seen == _worldVersion) return;

        // Recorded before the switch, so unknown keys are also marked as seen and simply refresh
        // nothing.
        _sectionVersion[key] = _worldVersion;

        switch (key)
        {
            case "protection":
                OnPropertyChanged(nameof(StatInfoText));
                RefreshStatCycle();
                RefreshScrollLive();
                RefreshStatPreview(false);
                break;

            case "town":
                RefreshTownPlan(force);
                RefreshTownPreview(force);
                break;

            case "attack":
                // Raising World makes every binding on the snapshot re-read its values for this
                // section.
                OnPropertyChanged(nameof(World));
                RefreshSkillChoicesIfChanged();
                RefreshAttackLog(false);
                RefreshNearbyPlayersIfChanged();
                break;

            case "party":
                RefreshPartySection();
                break;

            case "map":
                // The map refreshes World and the derived HP, MP and position texts together, then
                // the town plan that is drawn on it.
                OnPropertyChanged(nameof(World));
                OnPropertyChanged(nameof(HpText));
                OnPropertyChanged(nameof(MpText));
                OnPropertyChanged(nameof(HpPercent));
                OnPropertyChanged(nameof(MpPercent));
                OnPropertyChanged(nameof(PositionText));
                RefreshTownPlan(force);
                break;

            case "inventory":
                RefreshInventoryTabs(force);
                break;

            case "stall":
                RefreshStallSection(force);
                break;

            case "stats":
                OnPropertyChanged(nameof(StatsSummary));
                SyncStatsRows();
                break;

            case "notify":
                SyncNotifications();
                break;

            case "players":
                RaisePlayersSection();
                break;

            case "mastery":
                RaiseMasterySection();
                RefreshMasteryLive();
                RefreshMasteryRows(false);
                break;

            case "chat":
                RefreshChatSection();
                break;

            case "pet":
                RaisePetProperties();
                break;

            case "training":
                RaiseCollisionProperties();
                RefreshTrainingSection();
                break;

            case "guildparty" or "guild" or "academy":
                RefreshSocialSection(key);
                break;
        }
    }

    private static string SummaryOfCommands()
    {
        // Counts only the commands listed in the guide, split by support level.
        var guide = ScriptCommands.All.Where(c => ScriptCommands.GuideNames.Contains(c.Name)).ToList();
        return $"phBot kılavuzundaki {guide.Count} komut: {guide.Count(c => c.Support == ScriptSupport.Supported)} destekli, " +
            $"{guide.Count(c => c.Support == ScriptSupport.Partial)} kısmen, {guide.Count(c => c.Support == ScriptSupport.NoEvidence)} kanıt yok, " +
            $"{guide.Count(c => c.Support == ScriptSupport.OutOfScope)} kapsam dışı. Kanıtı olmayan komutun paketi tahmin edilmez.";
    }

    /// <summary>Bölümü bilgi verilerinden kurar; çanta içeriği gelince <see cref="RefreshScrollLive"/> doldurur.</summary>
    private void RefreshScrollRows()
    {
        // Ensures the type settings exist before rows and the status text read them.
        Settings.Scrolls.Types ??= new ScrollTypeSettings();
        ScrollRows.Clear();
        var refs = _refs;
        foreach (var rule in Settings.Scrolls.Rules)
        {
            // Without reference data, a row is built with no resolved item and marked as not
            // loaded.
            ScrollRows.Add(new ScrollRuleRow(rule, refs is null ? null : ScrollCatalog.Resolve(refs, refs.Item(rule.ItemId)), refs is not null));
        }

        // The catalog is rebuilt from scratch, then the live bag and buff states are applied to
        // the fresh rows.
        RefreshScrollCatalog(rebuild: true);
        RefreshScrollLive();
    }

    /// <summary>Seçili tür listesi yenilenir (mevcut/yok satırı).</summary>
    public void OnScrollTypesChanged() => RefreshScrollLive();

    private void RefreshScrollTypeRows(IReadOnlyDictionary<uint, int>? bag)
    {
        var refs = _refs;
        // Candidates come only from bag items with a positive amount; with no refs or no live bag
        // the list is empty.
        var types = refs is not null && bag is not null
            ? ScrollCatalog.TypeCandidates(refs, Settings.Scrolls, bag.Where(kv => kv.Value > 0).Select(kv => kv.Key))
            : (IReadOnlyList<(ScrollItem Item, ScrollType Type)>)Array.Empty<(ScrollItem, ScrollType)>();

        // Rows are rebuilt only when the (item, type label) sequence changes, so unchanged rows
        // keep their identity across snapshots.
        if (!ScrollTypeRows.Select(r => (r.Rule.ItemId, r.Source)).SequenceEqual(types.Select(c => (c.Item.ItemId, ScrollCatalog.TypeLabel(c.Type)))))
        {
            ScrollTypeRows.Clear();
            foreach (var (item, type) in types)
            {
                ScrollTypeRows.Add(new ScrollRuleRow(
                    new ScrollRule { ItemId = item.ItemId, Name = item.Name, Enabled = true },
                    item,
                    refsLoaded: true) { Source = ScrollCatalog.TypeLabel(type) });
            }
        }

        // Status checks in order: no type selected, no live bag, no matching items, then the count
        // of candidates.
        ScrollTypeStatus = Settings.Scrolls.Types is not { AnySelected: true } ? "Basit tür seçilmedi: yalnız listedeki işaretli ürünler kullanılır."
            : bag is null ? "Seçili türler: çanta bilinmiyor (canlı veri yok)."
            : types.Count == 0 ? "Seçili türlerden çantada (listede olmayan) desteklenen ürün yok."
            : $"Seçili türlerden çantada {types.Count} ürün (listedekilerden sonra denenir).";
    }

    private void RefreshScrollLive()
    {
        var world = World;
        var refs = _refs;
        var live = ScrollViewLogic.IsLive(world);
        // A null bag means "unknown", which downstream logic treats differently from an empty bag.
        var bag = live ? ScrollViewLogic.BagAmounts(world!.Inventory) : null;

        // Uses the snapshot's clock so timing states match the data; with no snapshot it falls
        // back to now.
        var nowUtc = world?.Utc ?? DateTime.UtcNow;
        var memory = ScrollViewLogic.EngineMemory(world);

        IReadOnlyList<ActiveBuffRef> buffs = live && refs is not null ? ScrollViewLogic.ActiveBuffs(world!.Buffs, refs) : ScrollViewLogic.NoBuffs;

        ScrollViewLogic.ApplyRuleStates(ScrollRows, bag, buffs, memory, nowUtc);
        // Type rows are rebuilt before their states are applied; swapping these steps would apply
        // states to stale rows.
        RefreshScrollTypeRows(bag);
        ScrollViewLogic.ApplyRuleStates(ScrollTypeRows, bag, buffs, memory, nowUtc);
        RefreshScrollCatalog(rebuild: false, bag: bag);
        RefreshActiveBuffs();
        ScrollViewLogic.SyncList(UnmappedBagRows, live && refs is not null ? ScrollViewLogic.UnmappedBagRows(world!.Inventory, refs) : []);

        // Summarises the catalog, bag, unmapped items and active buffs; with no refs the catalog
        // is passed as null.
        ScrollBagStatus = ScrollViewLogic.BagStatus(refs is null ? null : ScrollCatalog.All(refs), bag, UnmappedBagRows, ActiveBuffRows);
    }

    private void RefreshScrollCatalog(bool rebuild, IReadOnlyDictionary<uint, int>? bag = null)
    {
        // Without reference data there is no catalog, so the list is emptied.
        if (_refs is null)
        {
            ScrollCatalogItems.Clear();
            return;
        }

        // When the caller did not pass a bag, it is read from the current snapshot.
        bag ??= ScrollViewLogic.IsLive(World) ? ScrollViewLogic.BagAmounts(World!.Inventory) : null;
        var selectedItem = SelectedScrollCatalogItem?.ItemId;
        if (rebuild) ScrollCatalogItems.Clear();

        // When the sync changed the list and an item was selected, the selection is found again by
        // item id, since rows may be new objects.
        if (ScrollViewLogic.SyncCatalog(ScrollCatalogItems, ScrollCatalog.All(_refs), ScrollCategory, bag) &&
            selectedItem is { } id)
        {
            SelectedScrollCatalogItem = ScrollCatalogItems.FirstOrDefault(r => r.ItemId == id);
        }
    }

    [RelayCommand]
    private void AddScrollRule()
    {
        if (SelectedScrollCatalogItem is not { } row)
        {
            ScrollMessage = "Önce katalogdan bir ürün seçin.";
            return;
        }

        var item = row.Item;
        // Items the catalog marks as unsupported are refused, with the reason shown.
        if (item.Support is { Supported: false } unsupported)
        {
            ScrollMessage = $"'{item.Name}' eklenmedi: {unsupported.Reason}.";
            return;
        }

        // A rule per item id is allowed only once.
        if (Settings.Scrolls.Rules.Any(r => r.ItemId == item.ItemId))
        {
            ScrollMessage = $"'{item.Name}' zaten listede.";
            return;
        }

        // Read before RefreshScrollRows rebuilds the catalog, which may replace this row.
        var bagText = row.BagText;
        Settings.Scrolls.Rules.Add(new ScrollRule { ItemId = item.ItemId, Name = item.Name, Enabled = true });
        RefreshScrollRows();
        ScrollMessage = $"'{item.Name}' eklendi ({item.Category}; {bagText}). Kalıcı olması için 'Ayarları Kaydet'.";
    }

    /// <summary>
    /// Canlı çantadaki ve kataloğa eşlenen her ürünü listeye işaretli ekler; desteklenmeyen ürünler
    /// atlanır. Eşlenmeyen ürünler EKLENEMEZ (<see cref="UnmappedBagRows"/>).
    /// </summary>
    [RelayCommand]
    private void AddBagScrolls()
    {
        // Needs both reference data and a live bag.
        if (_refs is null || !ScrollViewLogic.IsLive(World))
        {
            ScrollMessage = "Canlı çanta ya da referans verisi yok.";
            return;
        }

        var added = 0;
        var skippedDestekYok = 0;
        // Each distinct item id with a positive amount is checked once.
        foreach (var id in World!.Inventory.Where(i => i.Amount > 0).Select(i => i.ItemId).Distinct())
        {
            var item = ScrollCatalog.Resolve(_refs, _refs.Item(id));
            // Unmapped items and items already listed are skipped silently; only unsupported items
            // are counted.
            if (item is null || Settings.Scrolls.Rules.Any(r => r.ItemId == id)) continue;
            if (!item.Support.Supported) { skippedDestekYok++; continue; }
            Settings.Scrolls.Rules.Add(new ScrollRule { ItemId = id, Name = item.Name, Enabled = true });
            added++;
        }

        RefreshScrollRows();
        var özet = skippedDestekYok == 0 ? string.Empty : $"; desteklenmeyen {skippedDestekYok} ürün eklenmedi";
        // With nothing added, the message reports how many bag items cannot be mapped.
        ScrollMessage = added == 0
            ? $"Çantada listeye eklenecek (eşlenmiş) yeni ürün yok; eşlenmemiş {UnmappedBagRows.Count} ürün eklenemez{özet}."
            : $"{added} ürün eklendi{özet}. Kalıcı olması için 'Ayarları Kaydet'.";
    }

    [RelayCommand]
    private void RemoveScrollRule()
    {
        if (SelectedScrollRow is not { } row) return;
        // Removes by rule reference from the saved list; the change persists only when settings
        // are saved.
        Settings.Scrolls.Rules.Remove(row.Rule);
        RefreshScrollRows();
        ScrollMessage = $"'{row.Name}' kaldırıldı. Kalıcı olması için 'Ayarları Kaydet'.";
    }

    /// <summary>up/down: listedeki sırayı değiştirir.</summary>
    [RelayCommand]
    private void MoveScrollRule(string direction)
    {
        if (SelectedScrollRow is not { } row) return;
        var rules = Settings.Scrolls.Rules;
        // The rule's position is looked up by reference, and -1 means it is no longer in the list.
        var index = rules.IndexOf(row.Rule);
        var target = direction == "up" ? index - 1 : index + 1;
        if (index < 0 || target < 0 || target >= rules.Count) return;
        (rules[index], rules[target]) = (rules[target], rules[index]);
        RefreshScrollRows();
        // Reselects the moved rule by reference after the rows are rebuilt.
        SelectedScrollRow = ScrollRows.FirstOrDefault(r => ReferenceEquals(r.Rule, row.Rule));
    }
}
