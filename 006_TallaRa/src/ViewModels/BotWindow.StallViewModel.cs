/*
 * Backs the bot window's statistics table, its settings import from other accounts, and its stall
 * (vendor) screen. Statistics rows are rebuilt from the current World snapshot and synced into a
 * collection keyed by metric name. Settings import keeps one SettingsImportViewModel, which is
 * either passed to a presenter or shown in a single window, while the ISettingsImportHost members
 * load other accounts' saved settings and apply or undo a result. Stall rules mirror
 * Settings.Stall.Items into row objects. Stall commands are gated by evidence checks, built from
 * bag stacks, and sent through SendStall, which keeps a capped log of sent commands and updates
 * each entry from its result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using Alrorex.GameData;
using TallaRa.Views;
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;
using Alrorex.Shared.Ipc;

namespace TallaRa.ViewModels;

public sealed partial class BotWindowViewModel
{
    public string StatsSummary
    {
        get
        {
            // With no World or no stats there is nothing to format, so a fixed placeholder message
            // is returned.
            var stats = World?.Stats;
            if (stats is null) return "İstatistik yok (oturum dünyada değil).";
            // Session time is formatted as hours:minutes:seconds, while the all-time total is
            // shown in hours with one decimal; for example, 5400 total seconds gives 1.5.
            return $"Oturum başlangıcı {stats.SessionStartUtc.ToLocalTime():dd.MM HH:mm:ss} · süre {TimeSpan.FromSeconds(stats.Session.Seconds):hh\\:mm\\:ss} · toplam süre {TimeSpan.FromSeconds(stats.Total.Seconds).TotalHours:0.0} sa";
        }
    }

    public SnapshotCollection<StatsRow> StatsRows { get; }

    private void SyncStatsRows()
    {
        // Rows are matched by their Metric text, and the outcome of the sync is passed to
        // UiStats.List under this label.
        UiStats.List("istatistik", StatsRows.Sync(BuildStatsRows(World), r => r.Metric, null));
    }

    private static IReadOnlyList<StatsRow> BuildStatsRows(WorldSnapshot? world)
    {
        // Formats with group separators and no decimals, using the current culture.
        static string N(long v) => v.ToString("N0");

        var stats = world?.Stats;
        // An empty list clears the table when there are no stats.
        if (stats is null) return Array.Empty<StatsRow>();
        var session = stats.Session;
        // Under 60 seconds of session time a dash is shown instead of a per-hour figure; at 59 s
        // it is a dash, at 60 s StatsView.PerHour is used.
        string Rate(double v) => session.Seconds < 60d ? "—" : StatsView.PerHour(v, session.Seconds).ToString("N0");
        var total = stats.Total;
        // Thirteen rows of session and total values; only kills, EXP, SP, items, ground gold and
        // net gold get a per-hour rate, and the rest show a dash.
        return
        [
            new StatsRow("Öldürülen canavar", N(session.Kills), N(total.Kills), Rate(session.Kills)),
            new StatsRow("Ölüm", N(session.Deaths), N(total.Deaths), "—"),
            new StatsRow("Kazanılan EXP", N(session.ExpGained), N(total.ExpGained), Rate(session.ExpGained)),
            new StatsRow("Kazanılan SP", N(session.SpGained), N(total.SpGained), Rate(session.SpGained)),
            new StatsRow("Seviye atlama", N(session.LevelUps), N(total.LevelUps), "—"),
            new StatsRow("Toplanan eşya", N(session.ItemsPicked), N(total.ItemsPicked), Rate(session.ItemsPicked)),
            new StatsRow("Yerden altın", N(session.GoldPicked), N(total.GoldPicked), Rate(session.GoldPicked)),
            new StatsRow("Satış geliri", N(session.GoldSales), N(total.GoldSales), "—"),
            new StatsRow("Alışveriş gideri", N(session.GoldShop), N(total.GoldShop), "—"),
            new StatsRow("Onarım gideri", N(session.GoldRepair), N(total.GoldRepair), "—"),
            new StatsRow("Depo ücreti", N(session.GoldStorage), N(total.GoldStorage), "—"),
            new StatsRow("Nedeni bilinmeyen altın değişimi", N(session.GoldOther), N(total.GoldOther), "—"),
            new StatsRow("Net altın", N(session.GoldNet), N(total.GoldNet), Rate(session.GoldNet)),
        ];
    }

    [RelayCommand]
    private Task ResetSessionStats()
    {
        // Sends the reset with Accept false; ResetTotalStats sends the same action with Accept
        // true for the all-time reset.
        return SendGame(GameAction.ResetStats, new GameActionArgs { Accept = false }, "Oturum istatistiklerini sıfırla", null, null);
    }

    [RelayCommand]
    private Task ResetTotalStats()
    {
        // The dialog defaults to No, and any answer other than Yes returns without sending
        // anything.
        if (MessageBox.Show("Bu profilin TÜM istatistik toplamı silinecek (oturum da sıfırlanır). Emin misiniz?", "İstatistikler",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return Task.CompletedTask;
        return SendGame(GameAction.ResetStats, new GameActionArgs { Accept = true }, "Tüm istatistikleri sıfırla", null, null);
    }

    /// <summary>
    /// When set, this callback shows the import view model instead of the separate import window.
    /// </summary>
    internal Action<SettingsImportViewModel>? SettingsImportPresenter { get; set; }

    internal SettingsImportViewModel? SettingsImport => _importVm;

    [RelayCommand]
    private void OpenSettingsImport(string? scope)
    {
        // Any scope other than "town" (case-insensitive), including null, imports everything.
        var importScope = string.Equals(scope, "town", StringComparison.OrdinalIgnoreCase) ? SettingsImportScope.Town : SettingsImportScope.All;
        // The view model is created once and then reused; on reuse its scope is updated, its
        // sources are reloaded and its undo state is refreshed, so it reflects the current saved
        // settings.
        if (_importVm is null)
        {
            _importVm = new SettingsImportViewModel(this, importScope);
        }
        else
        {
            _importVm.Scope = importScope;
            _importVm.ReloadSources();
            _importVm.RefreshUndo();
        }
        if (SettingsImportPresenter is { } presenter)
        {
            presenter(_importVm);
            return;
        }
        ShowImportWindow(_importVm);
    }

    private void ShowImportWindow(SettingsImportViewModel vm)
    {
        // Only one import window is kept: if it is still loaded it is restored from minimized and
        // activated rather than opened again.
        if (_importWindow is { IsLoaded: true } existing)
        {
            if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
            existing.Activate();
            return;
        }
        var window = new SettingsImportWindow(vm)
        {
            Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.DataContext == this),
        };
        // Clearing the field on close lets the next call create a fresh window.
        window.Closed += (_, _) => _importWindow = null;
        _importWindow = window;
        window.Show();
    }

    BotSettings ISettingsImportHost.ImportTarget => Settings;

    RefData ISettingsImportHost.ImportRefs => _refs;

    SettingsImportUndo ISettingsImportHost.ImportUndo => _importUndo;

    (IReadOnlyList<SettingsImportSource>, IReadOnlyList<string>) ISettingsImportHost.LoadImportSources()
    {
        var sources = new List<SettingsImportSource>();
        var skipped = new List<string>();
        // Every account except this window's own is a candidate source; ToList takes a copy of the
        // account list before the loop.
        foreach (var account in _main.Accounts.Where(a => a.Id != Row.Id).ToList())
        {
            var profile = account.Profile;
            // The display name is the trimmed character name, or the profile name when no
            // character name is set.
            var name = string.IsNullOrWhiteSpace(profile.CharacterName) ? profile.Name : profile.CharacterName.Trim();
            var json = _main.Database.GetBotSettingsJson(profile.Id);
            // Accounts with no saved JSON are listed by name alone, and those whose JSON fails to
            // parse are listed with a suffix; only parsed settings become sources, along with any
            // note from parsing.
            if (json is null)
                skipped.Add(name);
            else if (!BotSettings.TryFromJson(json, out var settings, out var note))
                skipped.Add(name + " (okunamadı)");
            else
                sources.Add(new SettingsImportSource(profile.Id, name, profile.ServerName, profile.Name, profile.Group, settings, note));
        }
        return (sources, skipped);
    }

    void ISettingsImportHost.ApplyImported(BotSettings next, SettingsImportUndo undo, string message)
    {
        // The undo snapshot is stored before the new settings are applied so that it can be
        // offered afterwards.
        _importUndo = undo;
        ApplyImportedSettings(next, message);
    }

    void ISettingsImportHost.ApplyImportUndo(BotSettings next, string message)
    {
        // After an undo is applied, no further undo remains.
        _importUndo = null!;
        ApplyImportedSettings(next, message);
    }

    private void ApplyImportedSettings(BotSettings next, string message)
    {
        // Settings is replaced first so that the list, town repair and auto-config refreshes that
        // follow read the new object.
        Settings = next;
        RefreshLists();
        OnPropertyChanged(nameof(TownRepairIndex));
        RefreshAutoConfigSettingsRows();
        // The town preview is rebuilt only when the town section is selected and the window is
        // visible.
        if (SelectedSection?.Key == "town" && ViewState == BotWindowViewState.Visible)
            RefreshTownPreview(true);
        SettingsMessage = message;
        PickupStatus = message;
        TownStatus = message;
    }

    public ObservableCollection<StallRuleRow> StallRules
    {
        // Reading the collection for the first time hooks up syncing, so the rows are built
        // lazily.
        get { EnsureStallInit(); return _stallRules; }
    }

    public SnapshotCollection<StallBagChoice> StallBagItems { get; }

    public SnapshotCollection<StallItemView> StallLiveItems { get; }

    public SnapshotCollection<StallSaleRow> StallSalesRows { get; }

    public SnapshotCollection<StallCommandRow> StallCommandRows { get; }

    public IReadOnlyList<StallEvidenceRow> StallEvidenceRows => StallEvidence.Rows;

    private void EnsureStallInit()
    {
        // The flag keeps the PropertyChanged handler from being added more than once.
        if (_stallInit) return;
        _stallInit = true;
        PropertyChanged += (_, e) =>
        {
            // A change to Settings, or an empty or null name (meaning all properties changed),
            // triggers a resync of the rows.
            if (e.PropertyName is nameof(Settings) or "" or null)
                SyncStallRules();
        };
        SyncStallRules();
    }

    private void SyncStallRules()
    {
        var source = Settings.Stall.Items;
        // Rows are rebuilt only if the list instance changed, the counts differ, or a row at some
        // index wraps a different rule object; otherwise the existing row objects are kept.
        if (!ReferenceEquals(source, _stallRulesSource)
            || _stallRules.Count != source.Count
            || _stallRules.Select(r => r.Rule).Where((r, i) => !ReferenceEquals(r, source[i])).Any())
        {
            _stallRulesSource = source;
            _stallRules.Clear();
            foreach (var rule in source)
                _stallRules.Add(new StallRuleRow(rule, OnStallRuleEdited));
        }
        // Stock text is recomputed on every sync, even when the rows were kept.
        var inventory = World?.Inventory ?? Array.Empty<ItemView>();
        foreach (var row in _stallRules)
        {
            var stacks = inventory.Where(i => i.ItemId == row.ItemId).ToList();
            // Distinct, non-null preview problems are collected across the stacks, and only the
            // first one is shown.
            var problems = stacks.Select(i => StallItemPreview(i)).Where(p => p is not null).Distinct().ToList();
            // For example, stacks of 10 and 5 give a bag total of 15 across 2 stacks; with no
            // character loaded, a no-live-data text is shown instead.
            row.StockText = World?.Character is null
                ? "canlı veri yok"
                : stacks.Count == 0
                    ? "çantada yok"
                    : $"çantada {stacks.Sum(i => i.Amount)} ({stacks.Count} yığın){(problems.Count > 0 ? " · " + problems[0] : string.Empty)}";
        }
        OnPropertyChanged(nameof(StallListTotalText));
        OnPropertyChanged(nameof(StallValidationText));
    }

    /// <summary>
    /// Each StallRuleRow receives this callback and calls it when edited, so the totals, the
    /// validation text and the open command's enabled state stay current.
    /// </summary>
    private void OnStallRuleEdited()
    {
        OnPropertyChanged(nameof(StallListTotalText));
        OnPropertyChanged(nameof(StallValidationText));
        OpenStallCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Any closed evidence item closes the gate, unless a test override is set.
    /// </summary>
    public bool StallGateClosed => StallEvidence.AnyClosed && StallGateOverrideForTests is null;

    public string StallGateBanner =>
        "Kapı kapalı: tezgâh istekleri (kur, eşya ekle/güncelle/çıkar, satışa aç, başlık, kapat) ALROREX'da doğrulanmadı — oyuna hiçbir tezgâh paketi gönderilmez. Satış listesi ve otomatik tezgâh ayarları kaydedilir; ayrıntı: Kanıt sekmesi.";

    public string StallListTotalText => StallTexts.ListTotal(Settings.Stall.Items);

    public string StallValidationText
    {
        get
        {
            var problems = new List<string>();
            Settings.Stall.Validate(problems);
            // Problems are joined by spaces; an empty string means the list is valid.
            return problems.Count != 0 ? string.Join(" ", problems) : string.Empty;
        }
    }

    /// <summary>
    /// Counts the bytes of the trimmed title against a 64-byte limit.
    /// </summary>
    public string StallTitleBytesText => $"{StallMath.TitleBytes(Settings.Stall.Title?.Trim())}/64 bayt";

    public string StallStateText => StallTexts.State(World);

    public string StallLiveTotalText => StallTexts.LiveTotal(World?.Stall);

    public string StallLastEventText
    {
        get
        {
            var stall = World?.Stall;
            if (stall is null) return "Bu oturumda tezgâh etkinliği yok.";
            return StallTexts.LastEvent(stall);
        }
    }

    public string StallAutoText => StallTexts.Auto(Settings.Stall, World?.Stall, Status?.BotRunning ?? false);

    public string StallSalesTotalText => StallTexts.SalesTotal(StallSalesRows);

    /// <summary>
    /// If the history file failed to load, the error and the path are shown; otherwise the path
    /// comes from the loaded history, or is built when none is loaded.
    /// </summary>
    public string StallHistoryNote =>
        _stallHistory?.LoadError is { } err
            ? $"Kalıcı geçmiş okunamadı ({err}); bu oturumda boş başladı. Dosya: {_stallHistory.FilePath}"
            : "Kalıcı geçmiş (bu bilgisayarda): " + (_stallHistory?.FilePath ?? StallSalesHistoryPath());

    /// <summary>
    /// There is one file per account, named with the Guid in N format (32 digits, no hyphens).
    /// </summary>
    private string StallSalesHistoryPath() => Path.Combine(AppPaths.Manager, $"stall-sales-{Row.Id:N}.json");

    public string StallOpenTip => StallCommandTip(StallCommandKind.Open, "Satış listesindeki eşyalarla tezgâhı kur ve satışa aç (Worker her eşyayı yeniden denetler).");

    public string StallCloseTip => StallCommandTip(StallCommandKind.Close, "Tezgâhı kaldır (kullanıcı kapattı olarak kaydedilir; otomatik tezgâh kuralına göre yeniden açılmaz).");

    public string StallPauseTip => StallCommandTip(StallCommandKind.Pause, "Satışı durdur: tezgâh kurulu kalır, düzenleme kipine geçer.");

    public string StallTitleTip => StallCommandTip(StallCommandKind.SetTitle, "Açık tezgâhın başlığını değiştir (kapalıysa başlık açılışta kullanılır).");

    public string StallRemoveTip => StallCommandTip(StallCommandKind.RemoveItem, "Seçili tezgâh yerini kaldır.");

    private string StallCommandTip(StallCommandKind kind, string action)
    {
        // An allowed command shows its action text; a blocked one shows its evidence block reason,
        // falling back to the action text when there is none.
        if (StallCommandAllowed(kind)) return action;
        return StallEvidence.CommandBlock(kind) ?? action;
    }

    internal Func<StallCommandKind, bool>? StallGateOverrideForTests { get; set; }

    internal Func<Guid, GameActionArgs, Task<CommandResultMessage>>? StallTransportForTests { get; set; }

    private bool StallCommandAllowed(StallCommandKind kind)
    {
        // A command is allowed if the evidence verifies it or if a test override returns true for
        // it.
        return StallEvidence.CommandVerified(kind) || StallGateOverrideForTests?.Invoke(kind) == true;
    }

    private bool CanOpenStall()
    {
        if (!IsInGame || !StallCommandAllowed(StallCommandKind.Open)) return false;
        var stall = World?.Stall;
        // Opening is allowed unless the stall is already open and selling, so a paused stall can
        // be reopened; the rule list must also be non-empty and the title must have no problem.
        return stall is not { State: StallState.Open, Selling: true }
            && Settings.Stall.Items.Count > 0
            && StallMath.TitleProblem(Settings.Stall.Title) is null;
    }

    private bool CanCloseStall()
    {
        if (!IsInGame || !StallCommandAllowed(StallCommandKind.Close)) return false;
        // Closing is allowed while the stall is either open or still opening.
        return World?.Stall is { State: StallState.Open or StallState.Opening };
    }

    private bool CanPauseStall()
    {
        if (!IsInGame || !StallCommandAllowed(StallCommandKind.Pause)) return false;
        // Pausing is allowed only while the stall is open and selling.
        return World?.Stall is { State: StallState.Open, Selling: true };
    }

    private bool CanSetStallTitle()
    {
        if (!IsInGame || !StallCommandAllowed(StallCommandKind.SetTitle)) return false;
        return World?.Stall is { State: StallState.Open };
    }

    private bool CanRemoveLiveStallItem(StallItemView? item)
    {
        if (!IsInGame || !StallCommandAllowed(StallCommandKind.RemoveItem) || item is null) return false;
        return World?.Stall is { State: StallState.Open };
    }

    [RelayCommand]
    private void AddStallRule()
    {
        // Checks run in order: an item is selected, it is sellable, it is not already listed, the
        // rule cap is not reached, and the draft has no rule problem.
        var choice = SelectedStallBagItem;
        if (choice is null) { StallMessage = "Önce çantadan bir eşya seçin."; return; }
        if (!choice.Sellable) { StallMessage = $"{choice.Item.Name}: {choice.Problem} — listeye eklenmedi."; return; }
        if (Settings.Stall.Items.Any(r => r.ItemId == choice.Item.ItemId)) { StallMessage = $"{choice.Item.Name} zaten listede; adet/fiyatı tablodan değiştirin."; return; }
        if (Settings.Stall.Items.Count >= StallSettings.MaxRules) { StallMessage = "Satış listesinde en çok 50 eşya olabilir."; return; }
        // Amount and price come from the new-rule input fields.
        var draft = new StallRule { ItemId = choice.Item.ItemId, Code = choice.Item.Code, Name = choice.Item.Name, Icon = choice.Item.Icon, Amount = StallNewAmount, Price = StallNewPrice };
        if (StallSettings.RuleProblem(draft) is { } problem) { StallMessage = $"{choice.Item.Name}: {problem} — eklenmedi."; return; }
        // The rule is added to the live settings only; it is not saved until settings are saved.
        Settings.Stall.Items.Add(draft);
        SyncStallRules();
        OpenStallCommand.NotifyCanExecuteChanged();
        StallMessage = $"{choice.Item.Name} ×{draft.Amount} @ {StallMath.Gold(draft.Price)} listeye eklendi. Kalıcı olması için 'Ayarları Kaydet'.";
    }

    [RelayCommand]
    private void RemoveStallRule(StallRuleRow? row)
    {
        // The command parameter takes priority; without one, the selected row is removed.
        if (row is null) row = SelectedStallRule;
        if (row is null) return;
        Settings.Stall.Items.Remove(row.Rule);
        SyncStallRules();
        OpenStallCommand.NotifyCanExecuteChanged();
        StallMessage = $"{row.Name} listeden çıkarıldı.";
    }

    [RelayCommand]
    private void ClearStallRules()
    {
        Settings.Stall.Items.Clear();
        SyncStallRules();
        OpenStallCommand.NotifyCanExecuteChanged();
        StallMessage = "Satış listesi temizlendi (kaydedilmedi).";
    }

    internal IReadOnlyList<StallCommandItem> StallOpenItems()
    {
        var items = new List<StallCommandItem>();
        var inventory = World?.Inventory ?? Array.Empty<ItemView>();
        // Rules with problems are skipped, and each remaining rule is filled from bag stacks that
        // have no preview problem, largest first and then lowest slot. For example, a rule for 25
        // with stacks of 20 in slot 14 and 10 in slot 13 yields 20 from slot 14 and 5 from slot
        // 13.
        foreach (var rule in Settings.Stall.Items.Where(r => StallSettings.RuleProblem(r) is null))
        {
            var remaining = rule.Amount;
            var stacks = inventory
                .Where(i => i.ItemId == rule.ItemId && i.Slot >= TradeOfferLogic.FirstBagSlot && StallItemPreview(i) is null)
                .OrderByDescending(i => i.Amount)
                .ThenBy(i => i.Slot);
            foreach (var stack in stacks)
            {
                // Once MaxSlots lines exist, every later stack and rule adds nothing.
                if (remaining <= 0 || items.Count >= StallMath.MaxSlots) break;
                // A line's amount is capped by what the rule still needs, by the stack size and by
                // ushort.MaxValue.
                var amount = Math.Min(remaining, Math.Min(stack.Amount, ushort.MaxValue));
                // A stack whose line fails the check is skipped, and the remaining amount carries
                // over to the next stack.
                if (StallMath.LineProblem(amount, rule.Price) is null)
                {
                    items.Add(new StallCommandItem(stack.Slot, stack.ItemId, amount, rule.Price));
                    remaining -= amount;
                }
            }
        }
        return items;
    }

    [RelayCommand(CanExecute = nameof(CanOpenStall))]
    private Task OpenStall()
    {
        var items = StallOpenItems();
        // When no stack qualifies, nothing is sent and the reason is shown.
        if (items.Count == 0)
        {
            StallMessage = "Açılmadı: satış listesindeki eşyalardan çantada satılabilir yığın yok.";
            return Task.CompletedTask;
        }
        // The title is trimmed, and protection settings are derived from the full settings.
        return SendStall(
            new StallCommand(StallCommandKind.Open) { Title = Settings.Stall.Title.Trim(), Items = items, Protection = StallProtection.From(Settings) },
            $"Tezgâhı aç ({items.Count} yer)",
            "Manager › Tezgâh › Tezgâhı aç");
    }

    [RelayCommand(CanExecute = nameof(CanCloseStall))]
    private Task CloseStall()
    {
        return SendStall(new StallCommand(StallCommandKind.Close), "Tezgâhı kapat", "Manager › Tezgâh › Tezgâhı kapat");
    }

    [RelayCommand(CanExecute = nameof(CanPauseStall))]
    private Task PauseStall()
    {
        return SendStall(new StallCommand(StallCommandKind.Pause), "Satışı durdur", "Manager › Tezgâh › Satışı durdur");
    }

    [RelayCommand(CanExecute = nameof(CanSetStallTitle))]
    private Task SetStallTitle()
    {
        return SendStall(
            new StallCommand(StallCommandKind.SetTitle) { Title = Settings.Stall.Title.Trim() },
            "Tezgâh başlığı: '" + Settings.Stall.Title.Trim() + "'",
            "Manager › Tezgâh › Başlığı değiştir");
    }

    [RelayCommand(CanExecute = nameof(CanRemoveLiveStallItem))]
    private Task RemoveLiveStallItem(StallItemView? item)
    {
        // The item is checked again here because the command can be invoked directly with a null
        // parameter.
        if (item is null) return Task.CompletedTask;
        return SendStall(
            new StallCommand(StallCommandKind.RemoveItem) { StallSlot = item.StallSlot },
            $"Tezgâhtan çıkar: {item.Name} (yer {item.StallSlot})",
            "Manager › Tezgâh › Seçili yeri çıkar");
    }

    private async Task SendStall(StallCommand command, string label, string origin)
    {
        // The id links the log entry to the eventual result.
        var id = Guid.NewGuid();
        _stallCommands.Add(new StallCommandRow(id, DateTime.UtcNow, label, "gönderiliyor", "Agent'a iletiliyor (iletildi başarı değildir)."));
        // The log keeps at most 50 entries, dropping the oldest first.
        if (_stallCommands.Count > 50) _stallCommands.RemoveAt(0);
        var args = new GameActionArgs { Stall = command };
        CommandResultMessage result;
        try
        {
            // The test transport receives the origin inside the args; SendGame receives it as a
            // separate argument along with the id.
            result = StallTransportForTests is { } transport
                ? await transport(id, args with { Origin = origin })
                : await SendGame(GameAction.Stall, args, label, origin, id);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or TimeoutException or OperationCanceledException)
        {
            UpdateStallCommand(id, "iletilemedi", ex.Message);
            return;
        }
        var row = _stallCommands.FirstOrDefault(c => c.Id == id);
        // The entry is updated only if it is still in the log and still in its initial sending
        // state; otherwise it is left as it is.
        if (row is not null && row.State == "gönderiliyor")
            UpdateStallCommand(id,
                result.Accepted ? "Worker'a iletildi" : "iletilemedi",
                result.Accepted ? "Sonuç Worker eylem kaydından bekleniyor." : result.Message);
        StallMessage = label + ": " + (result.Accepted ? "Worker'a iletildi; sonuç aşağıda" : "iletilemedi — " + result.Message);
        // The stall section is refreshed only when it is on screen.
        if (SectionOnScreen("stall")) RefreshStallSection(true);
    }
}
