/*
 * Tracks a market stall, stat points, masteries and the storage tab for one bot row, turning each
 * world snapshot into view state. For the stall, sales from each snapshot are merged into a stored
 * history and the action log is matched back to queued stall commands. Sale and sold-out notices
 * fire only after a first snapshot has set a baseline. Stat presets write the stored STR/INT
 * split. A manual stat send is watched by its command id until the action log shows a result or a
 * timeout passes. The stat and mastery previews rebuild only when a key built from their inputs
 * changes or a refresh is forced.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrorex.GameData;
using TallaRa.Data;
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;
using Alrorex.Shared.Ipc;

namespace TallaRa.ViewModels;

public sealed partial class BotWindowViewModel : ObservableObject, IModuleAvailabilityHost, ISettingsImportHost
{
    /// <summary>
    /// Replaces the matching command with a copy carrying the new State and Detail. An unknown id
    /// is ignored, so a command no longer in the list is never added back.
    /// </summary>
    private void UpdateStallCommand(Guid id, string state, string detail)
    {
        var i = _stallCommands.FindIndex(c => c.Id == id);
        if (i >= 0)
        {
            _stallCommands[i] = _stallCommands[i] with { State = state, Detail = detail };
        }
    }

    /// <summary>
    /// The history for this row's id is created on first use, and every later call reuses the same
    /// instance.
    /// </summary>
    private StallSalesHistory StallHistory() => _stallHistory ??= new StallSalesHistory(Row.Id);

    // Kalıcı satış geçmişi temizle (canlı satışlar Worker'da kalır).
    [RelayCommand]
    private void ClearStallHistory()
    {
        // Only the stored history is cleared. StallSaleRows still adds the current snapshot's
        // sales, so the table need not become empty.
        StallHistory().Clear();
        StallMessage = "Kalıcı satış geçmişi temizlendi (oturumun satışları Worker'da kalır).";
        // The redraw happens only while the stall section is on screen. Passing true also
        // re-raises the tooltip properties.
        if (SectionOnScreen("stall"))
        {
            RefreshStallSection(true);
        }
    }

    private void ObserveStall(WorldSnapshot value)
    {
        if (value.Stall is { Sales.Count: > 0 } stall)
        {
            // The returned list is treated as the sales newly added by this snapshot, and only
            // those can trigger a notice.
            var fresh = StallHistory().Merge(stall.Sales);
            // A notice needs _stallBaseline, which is set only at the end of a call. So sales
            // already present in the first snapshot observed go into the history silently.
            if (fresh.Count > 0 && _stallBaseline && Settings.Stall.NotifyOnSale)
            {
                // Only the last new sale is described and the rest are counted. With 3 new sales
                // the text names the third sale, then adds "+2".
                StallAttention($"Tezgâh satışı: {fresh[^1].Name} ×{fresh[^1].Amount} → {fresh[^1].Buyer}, {StallMath.Gold(fresh[^1].TotalPrice)} altın" + (fresh.Count > 1 ? $" (+{fresh.Count - 1} satış daha)" : string.Empty));
            }
        }
        if (value.Stall?.SoldOutUtc is { } soldOut)
        {
            // Comparing against the last seen timestamp makes one sold-out event notify once,
            // while a new timestamp counts as a new event. The seen value is updated even when
            // notices are off, so turning them on later does not fire for an old event.
            if (soldOut != _stallSoldOutSeen)
            {
                if (_stallBaseline && Settings.Stall.NotifyWhenSoldOut)
                {
                    StallAttention("Tezgâhta satılacak ürün kalmadı.");
                }
                _stallSoldOutSeen = soldOut;
            }
        }
        // This is set after both checks, so the first snapshot only records state.
        _stallBaseline = true;
        if (_stallCommands.Count > 0 && value.RecentActions is { Count: > 0 } sessionActions)
        {
            // The loop walks a copy because UpdateStallCommand assigns into _stallCommands.
            // Assigning through a List<T> indexer during foreach makes the enumerator throw
            // InvalidOperationException.
            foreach (var command in _stallCommands.ToList())
            {
                // The latest entry with this command's id and a Kind starting with "Tezgâh" wins.
                // Commands with no such entry keep their previous state.
                if (sessionActions.LastOrDefault(a => a.CommandId == command.Id && a.Kind.StartsWith("Tezgâh", StringComparison.Ordinal)) is { } tradeAction)
                {
                    // For an open-stall command whose action Kind contains '›', the status shows
                    // that step as still running. Otherwise the correlation text alone is shown.
                    var status = tradeAction.Kind.Contains('›') && command.Label.StartsWith("Tezgâhı aç", StringComparison.Ordinal)
                        ? $"sürüyor ({tradeAction.Kind}: {tradeAction.CorrelationText})"
                        : tradeAction.CorrelationText;
                    UpdateStallCommand(command.Id, status, $"{tradeAction.Result} (eylem kaydı #{tradeAction.Id})");
                }
            }
        }
    }

    private void StallAttention(string text)
    {
        // The local time is stamped in HH:mm:ss, and the event is raised only if something
        // subscribed.
        NotificationAttention = $"Yeni: Tezgâh — {text} ({DateTime.Now:HH:mm:ss})";
        AttentionRequested?.Invoke();
    }

    private void RefreshStallSection(bool force)
    {
        // Each list below is synced using its own key selector. A missing world or stall gives
        // empty lists, which clears those rows.
        EnsureStallInit();
        SyncStallRules();
        var world = World;
        UiStats.List("tezgah-canta", StallBagItems.Sync(StallBagChoices(world), c => c.Item.Slot));
        UiStats.List("tezgah-canli", StallLiveItems.Sync(world?.Stall?.Items ?? [], i => i.StallSlot));
        UiStats.List("tezgah-gecmis", StallSalesRows.Sync(StallSaleRows(world), r => (r.Utc, r.Buyer, r.ItemId, r.Amount)));
        // Commands are handed over in reverse list order, so the most recently appended command
        // comes first.
        UiStats.List("tezgah-komut", StallCommandRows.Sync(_stallCommands.AsEnumerable().Reverse().ToList(), r => r.Id));
        // These properties are derived from World and Settings, so bindings are told to re-read
        // them. The command states are re-queried for the same reason.
        foreach (var p in new[] { nameof(StallStateText), nameof(StallLiveTotalText), nameof(StallLastEventText), nameof(StallAutoText), nameof(StallSalesTotalText), nameof(StallTitleBytesText), nameof(StallHistoryNote), nameof(StallGateClosed) })
        {
            OnPropertyChanged(p);
        }
        OpenStallCommand.NotifyCanExecuteChanged();
        CloseStallCommand.NotifyCanExecuteChanged();
        PauseStallCommand.NotifyCanExecuteChanged();
        SetStallTitleCommand.NotifyCanExecuteChanged();
        RemoveLiveStallItemCommand.NotifyCanExecuteChanged();
        // Tooltips are re-raised only on a forced refresh.
        if (force)
        {
            OnPropertyChanged(nameof(StallOpenTip));
            OnPropertyChanged(nameof(StallCloseTip));
            OnPropertyChanged(nameof(StallPauseTip));
            OnPropertyChanged(nameof(StallTitleTip));
            OnPropertyChanged(nameof(StallRemoveTip));
        }
    }

    /// <summary>
    /// Only bag slots from FirstBagSlot upward are offered, sorted by slot. Each is paired with its
    /// refusal text, or null when it may be sold. A null world gives an empty list.
    /// </summary>
    private IReadOnlyList<StallBagChoice> StallBagChoices(WorldSnapshot? w)
        => w?.Inventory.Where(i => i.Slot >= TradeOfferLogic.FirstBagSlot)
                .OrderBy(i => i.Slot)
                .Select(i => new StallBagChoice(i, StallItemPreview(i))).ToList() ?? [];

    /// <summary>
    /// Returns why an item may not be sold, or null when it may. The equipped and rare checks
    /// always apply. When refs and World are both present, the planner's answer is returned as is,
    /// including null, and the checks below are skipped.
    /// </summary>
    private string? StallItemPreview(ItemView item)
    {
        if (item.Slot < TradeOfferLogic.FirstBagSlot)
        {
            return "kuşanılmış eşya satılmaz (kapatılamaz koruma)";
        }
        if (item.Rare)
        {
            return "SOX/nadir eşya satılmaz (kapatılamaz koruma)";
        }
        var protection = StallProtection.From(Settings);
        var refs = _refs;
        if (refs is not null)
        {
            var world = World;
            if (world is not null)
            {
                // Equipment and inventory are combined so the planner sees the whole character.
                // The first three TownState numbers are zero, and the level is 0 when no character
                // is known.
                var items = world.Equipment.Concat(world.Inventory).ToList();
                var planState = new TownState(0, 0, 0, world.Character?.Level ?? 0, [.. items.Select(i => new TownItem(
                    i.Slot,
                    i.ItemId,
                    i.Amount,
                    i.Durability,
                    i.DurabilityMax,
                    i.Worn,
                    i.DurabilityKnown,
                    i.DurabilitySource,
                    i.OptLevel))], []);
                // Grouping by slot and taking First keeps ToDictionary from throwing on a slot
                // that appears twice. The equipment entry wins because it comes first in the
                // Concat.
                var magicByItemSlot = items.GroupBy(i => i.Slot).ToDictionary(g => g.Key, g => g.First().MagicOptions);
                return StallPlanner.ManualRefusal(refs, protection.ToSettings(), planState, new TownItem(item.Slot, item.ItemId, item.Amount, item.Durability, item.DurabilityMax, item.Worn, item.DurabilityKnown, item.DurabilitySource, item.OptLevel), magicByItemSlot);
            }
        }

        // This fallback runs only without refs or a world, and only for items whose T2 equals 1.
        // With KeepPlusMin 5, an item at +7 is refused. An item at +4 with 2 magic options is
        // refused only when ProtectBlue is set.
        if (item.T2 == 1)
        {
            if (protection.KeepPlusFromSale && item.OptLevel >= protection.KeepPlusMin)
            {
                return $"artısı +{item.OptLevel} ≥ {protection.KeepPlusMin} olan donanım satılmaz (Toplama › Ayarlar artı eşiği)";
            }
            if (protection.ProtectBlue && item.MagicOptions > 0)
            {
                return $"blue'lu donanım ({item.MagicOptions} sihirli seçenek) satılmaz (Blue koruması)";
            }
        }

        return null;
    }

    /// <summary>
    /// Stored and live sales are unioned and deduplicated by (Utc, slot, buyer, item, amount),
    /// keeping the stored copy. A sale present in both sources therefore appears once, and rows are
    /// sorted newest first.
    /// </summary>
    private IReadOnlyList<StallSaleRow> StallSaleRows(WorldSnapshot? w)
        => StallHistory().Items.Concat(w?.Stall?.Sales ?? [])
            .GroupBy(s => (s.Utc, s.StallSlot, s.Buyer, s.ItemId, s.Amount)).Select(g => g.First())
            .OrderByDescending(s => s.Utc)
            .Select(s => new StallSaleRow(s.Utc, s.ItemId, s.Name, s.Amount, s.TotalPrice, s.Buyer, s.Source, s.Icon)).ToList();

    /// <summary>
    /// These act as radio buttons. The getter compares PresetIndex, and setting false is ignored,
    /// so unchecking one option leaves the settings unchanged.
    /// </summary>
    public bool StatPreset3Str { get => Settings.StatPoints.PresetIndex == 0; set { if (value) ApplyStatPreset(0); } }
    public bool StatPreset3Int { get => Settings.StatPoints.PresetIndex == 1; set { if (value) ApplyStatPreset(1); } }
    public bool StatPreset2Str1Int { get => Settings.StatPoints.PresetIndex == 2; set { if (value) ApplyStatPreset(2); } }
    public bool StatPreset1Str2Int { get => Settings.StatPoints.PresetIndex == 3; set { if (value) ApplyStatPreset(3); } }
    public string StatPresetText
    {
        get
        {
            var idx = Settings.StatPoints.PresetIndex;
            // This guard keeps a negative index from being used against Presets below.
            if (idx < 0)
            {
                return $"Kayıtlı dağılım hazır seçeneklerden biri değil (STR {Settings.StatPoints.Str} / INT {Settings.StatPoints.Int}): otomatik dağıtım başlamaz; bir seçenek işaretleyin.";
            }
            return $"Seçili dağılım: {StatPointSettings.Presets[idx].Item3} (STR {Settings.StatPoints.Str} / INT {Settings.StatPoints.Int}).";
        }
    }

    public void ApplyStatPreset(int index)
    {
        // An out-of-range index changes nothing.
        if (index < 0 || index >= StatPointSettings.Presets.Count)
        {
            return;
        }
        var (s, i, _) = StatPointSettings.Presets[index];
        // Only Str and Int are written. The preset flags are then re-raised so they re-read
        // PresetIndex, and the cached cycle text is dropped so StatCycleText is rebuilt.
        Settings.StatPoints.Str = s; Settings.StatPoints.Int = i;
        NotifyStatPresets();
        _statCycleText = null; OnPropertyChanged(nameof(StatCycleText));
        RefreshStatPreview(force: true);
    }

    public void NotifyStatPresets()
    {
        OnPropertyChanged(nameof(StatPreset3Str));
        OnPropertyChanged(nameof(StatPreset3Int));
        OnPropertyChanged(nameof(StatPreset2Str1Int));
        OnPropertyChanged(nameof(StatPreset1Str2Int));
        OnPropertyChanged(nameof(StatPresetText));
    }

    private async Task SendManualStatAsync(bool strength, CharacterView character)
    {
        var label = strength ? "STR +1" : "INT +1";
        var id = Guid.NewGuid();
        // The watch is set before sending, so the action log can be matched by this id. Accept
        // carries the STR/INT choice to the game action.
        _statWatch = (id, label, DateTime.UtcNow);
        StatManualResult = $"{label}: gönderiliyor (boş puan {character.StatPoints}).";
        var result = await SendGame(GameAction.IncreaseStat, new GameActionArgs { Accept = strength },
            label, "Manager › Koruma › Stat Puanları (elle, onaylı)", id);
        // On rejection the watch is cleared at once. On acceptance the text stays pending until
        // ApplyStatResults sees the result or the watch expires.
        if (!result.Accepted)
        {
            _statWatch = null;
            StatManualResult = label + ": gönderilmedi — " + result.Message;
            return;
        }
        StatManualResult = label + ": istek iletildi; sunucu onayı bekleniyor (tamamlanmış sayılmaz).";
        RefreshStatResults();
    }

    public void RefreshStatResults() => ApplyStatResults(World, DateTime.UtcNow);

    /// <summary>
    /// nowUtc is passed in so the timeout can be checked at any chosen time. A matching action
    /// entry or an expired watch both end the watch. The automatic result text is refreshed on
    /// every call.
    /// </summary>
    internal void ApplyStatResults(WorldSnapshot? world, DateTime nowUtc)
    {
        if (_statWatch is { } watch)
        {
            var result = world?.RecentActions.LastOrDefault(a => a.CommandId == watch.Id);
            if (result is not null)
            {
                StatManualResult = StatPointViewLogic.ResultText(result);
                _statWatch = null;
            }
            else if (nowUtc - watch.SentUtc > StatPointViewLogic.ManualWatch)
            {
                StatManualResult = $"{watch.Label}: {StatPointViewLogic.ManualWatch.TotalSeconds:0} sn içinde eylem kaydında sonuç görülmedi; tamamlanmış sayılmadı.";
                _statWatch = null;
            }
        }
        StatAutoResult = StatPointViewLogic.LastAutoText(world);
    }

    internal Guid? WatchedStatCommand => _statWatch?.Id;

    /// <summary>
    /// Sets the watch directly without sending anything.
    /// </summary>
    internal void WatchStatCommandForTests(Guid id, string label, DateTime sentUtc)
    {
        _statWatch = (id, label, sentUtc);
    }

    public ObservableCollection<StatPreviewRow> StatPreviewRows { get; } = [];

    [RelayCommand]
    private void RefreshStatPreviewNow() => RefreshStatPreview(force: true);

    private void RefreshStatPreview(bool force = false)
    {
        var character = World?.Character;
        var cfg = Settings.StatPoints;
        // The path is cached after the first lookup.
        _statCyclePath ??= new StatPointCycleStore(Row.Id).FilePath;
        // The cycle file's write time is part of the key, so a changed stored cycle position
        // triggers a rebuild. A missing file counts as 0.
        var cycleTicks = _statCyclePath is not null && File.Exists(_statCyclePath) ? File.GetLastWriteTimeUtc(_statCyclePath).Ticks : 0L;
        var masteriesView = World?.Masteries ?? [];
        var key = $"{character is null}|{character?.StatPoints}|{character?.Str}|{character?.Int}|{character?.SkillPoints}|{cfg.Str}|{cfg.Int}|{cfg.AutoAdd}|{StatPreviewSample}|{cycleTicks}|" + string.Join(',', masteriesView.Select(m => $"{m.Id}:{m.Level}"));
        // An unchanged key skips the rebuild unless force is set.
        if (!force && key == _statPreviewKey)
        {
            return;
        }
        _statPreviewKey = key;
        // A fresh store is created here so the preview reads the current position, not a cached
        // one.
        var store = new StatPointCycleStore(Row.Id);
        var preview = StatPointPreview.Build(new StatPreviewInput(character, StatPreviewSample, cfg.Str, cfg.Int, cfg.AutoAdd), store.Position);
        StatPreviewRows.Clear();
        foreach (var r in preview.Rows)
        {
            StatPreviewRows.Add(r);
        }
        StatPreviewStatus = preview.Status;
        StatScopeText = StatPointPreview.ScopeText(character, masteriesView);
    }

    public ObservableCollection<MasteryInfoRow> MasteryRows { get; } = [];

    private void RefreshMasteryRows(bool force = false)
    {
        var character = World?.Character;
        var masteriesView = World?.Masteries ?? [];
        var gap = Settings.Mastery.Gap;
        var masterySp = _refs?.MasterySp;
        // Only the count of MasterySp entries is in the key. A change to their contents at the
        // same count rebuilds only when forced.
        var key = $"{character is null}|{character?.Level}|{character?.SkillPoints}|{gap}|{masterySp?.Count}|" + string.Join(',', masteriesView.Select(m => $"{m.Id}:{m.Level}:{m.LearnedSkills}:{m.Name}"));
        if (!force && key == _masteryRowsKey)
        {
            return;
        }
        _masteryRowsKey = key;
        // The selection is restored by Id after the rebuild, and becomes null if that row is gone.
        var selectedId = SelectedMasteryRow?.Id;
        MasteryRows.Clear();
        foreach (var r in MasteryPreview.Rows(masteriesView, character, gap, masterySp))
        {
            MasteryRows.Add(r);
        }
        SelectedMasteryRow = selectedId is { } id ? MasteryRows.FirstOrDefault(r => r.Id == id) : null;
        MasteryRowsStatus = MasteryPreview.Summary(masteriesView, character, gap, masterySp);
    }

    internal StorageCacheTracker StorageCache => _storageCache ??= new StorageCacheTracker(new StorageCacheStore());

    /// <summary>
    /// A key exists only while in game with a known start time. It joins the worker PID ("?" when
    /// absent) and the start ticks, so a new worker or a re-entry gives a new key.
    /// </summary>
    internal static string? StorageSessionKey(SessionStatus? s)
        => s is { State: SessionState.InGame, InGameSinceUtc: { } t }
            ? (s.WorkerPid?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "?") + "|" + t.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : null;

    internal StorageCacheKey? CurrentCharacterKey()
    {
        // The sources are tried in order: the live world character, then the session status, then
        // the stored profile. Each needs both a name and a server, and null means none qualified.
        if (IsInGame && _world?.Character is { Name.Length: > 0 } ch && ch.Server is { Length: > 0 } && InventoryBagLogic.IsLive(_world))
        {
            return new StorageCacheKey(Row.Id, ch.Server, ch.Name);
        }
        if (Status is { CharacterName.Length: > 0 } st && st.ServerName is { Length: > 0 })
        {
            return new StorageCacheKey(Row.Id, st.ServerName, st.CharacterName);
        }
        if (Row.Profile is { CharacterName.Length: > 0 } p && p.ServerName is { Length: > 0 })
        {
            return new StorageCacheKey(Row.Id, p.ServerName, p.CharacterName);
        }
        return null;
    }

    internal InventoryTabContext InventoryTabCtx
        => new(CurrentCharacterKey(), _world, IsInGame, StorageSessionKey(Status), ConnectionText);

    public IReadOnlyList<StorageRow> StorageRows => _storageTab.Rows;
    public string StorageStatusText => _storageView?.Status ?? string.Empty;
    public string StorageDetailText => _storageView?.Detail ?? string.Empty;
    public string StorageTableText => _storageView?.Table ?? string.Empty;
    /// <summary>
    /// With no view yet, the status defaults to a warning and the table to not current.
    /// </summary>
    public bool StorageStatusWarn => _storageView?.StatusWarn ?? true;
    public bool StorageTableCurrent => _storageView?.TableCurrent ?? false;
    public string StorageStatusTooltip => _storageView?.Tooltip ?? string.Empty;
    public string StorageRefreshTooltip => _storageView?.RefreshTooltip ?? string.Empty;
    public string StorageMessage => _storageTab.Message;

    private void RefreshStorageTab(bool force)
    {
        // A detached window skips storage updates entirely.
        if (_detached)
        {
            return;
        }
        var ctx = InventoryTabCtx;
        var entry = ctx.Key is { } key ? StorageCache.EntryFor(key) : null;
        // A cache entry is looked up only when a character key exists. The table is re-raised only
        // when ShowOrUpgrade reports a change, while the state is raised every time with the
        // inverse of force.
        if (_storageTab.ShowOrUpgrade(ctx, entry, DateTime.Now))
        {
            RaiseStorageTable();
        }
        RaiseStorageState(ctx, entry, !force);
    }
}
