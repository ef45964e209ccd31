/*
 * Drives the per-account bot window by reading the shared account row's status and the latest
 * world snapshot, turning them into display text and sending game and bot commands through the
 * main model's hub. Each command's outcome is written to GameActionMessage or TownStatus. The pet,
 * caravan and guild inventory tabs are rebuilt or synced from an evaluation and raise a property
 * change only when their shown state changes. Reference data loads once through a cached task and,
 * when ready, feeds icon resolvers and refreshes the skill, scroll, mastery and town views. The
 * town plan is recomputed from live position, items and settings, at most once a second unless
 * forced. Detach unhooks main-model events and releases timers and tiles once, after which tab
 * refreshes do nothing.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrorex.GameData;
using TallaRa.Services;
using TallaRa.Views;
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;
using Alrorex.Shared.Ipc;

namespace TallaRa.ViewModels;

/// <summary>
/// Her hesabın bağlantı ana ekranı: KVMLauncher'daki gibi ayrı pencere. Veri ana (Supervisor)
/// penceresiyle aynı canlı durum satırından gelir; pencere açıkken de anında güncellenir çünkü
/// ana model aynı satırın güncellediği gözlenebilir koleksiyonları doldurur.
/// </summary>
public sealed partial class BotWindowViewModel : ObservableObject, IModuleAvailabilityHost, ISettingsImportHost
{
    /// <summary>
    /// The account row behind this window; Status and most connection texts read from it, so they
    /// change together when the row updates.
    /// </summary>
    public AccountRowViewModel Row { get; }
    public SessionStatus? Status => Row.Status;
    public ObservableCollection<LogLine> Logs { get; }
    public event Action? LogAppended;

    /// <summary>
    /// Runs only once because of the _detached flag. Unsubscribing from the main model stops a
    /// closed window from receiving further log, row and world events.
    /// </summary>
    public void Detach()
    {
        if (_detached) return;
        _detached = true;
        _main.LogEntryAdded -= OnLog;
        _main.RowChanged -= OnRowChanged;
        _main.Hub.WorldReceived -= OnWorld;
        _snapshots?.Close();
        StopDiagnostics();
        _masteryTimer?.Stop();
        DetachChat();
        DetachProfileSync();
        _tiles?.Dispose();
    }

    /// <summary>
    /// Evaluates a tab and writes its rows into the matching collection. Any tab other than Pet or
    /// Caravan goes to the guild rows. With rebuild the list is reset; otherwise Sync keeps
    /// existing rows matched by Slot. The tab's state is then raised, forced when rebuilding.
    /// </summary>
    private void RefreshCosTab(InventoryTab tab, bool rebuild)
    {
        if (_detached) return;
        // Takes _world into a local once, so the null check and the call see the same snapshot.
        var old = _world;
        if (old is not null) ObserveCosInventory(old);
        var result = EvaluateCosTab(tab);
        var (target, section) = tab switch
        {
            InventoryTab.Pet => (PetTabRows, "envanter-pet"),
            InventoryTab.Caravan => (CaravanTabRows, "envanter-kervan"),
            _ => (GuildTabRows, "envanter-guild"),
        };
        // Records the section name together with the outcome of Reset or Sync.
        UiStats.List(
            section,
            rebuild ? target.Reset(result.Rows) : target.Sync(result.Rows, static row => row.Slot));
        RaiseCosTab(tab, result.State, rebuild);
    }

    /// <summary>
    /// Remembers the last shown state per tab in _cosShown and notifies only when it differs. For
    /// example, the same state raised twice without force sends one notification. Force always
    /// notifies.
    /// </summary>
    private void RaiseCosTab(InventoryTab tab, CosTabState state, bool force = false)
    {
        if (!force && _cosShown.TryGetValue(tab, out var current) && current == state) return;
        _cosShown[tab] = state;
        OnPropertyChanged(tab switch
        {
            InventoryTab.Pet => nameof(PetTab),
            InventoryTab.Caravan => nameof(CaravanTab),
            _ => nameof(GuildTab)
        });
    }

    /// <summary>
    /// The three buttons share RefreshCosTabNow and differ only in the tab they pass.
    /// </summary>
    [RelayCommand] private void RefreshPetTabNow() => RefreshCosTabNow(InventoryTab.Pet);
    [RelayCommand] private void RefreshCaravanTabNow() => RefreshCosTabNow(InventoryTab.Caravan);
    [RelayCommand] private void RefreshGuildTabNow() => RefreshCosTabNow(InventoryTab.Guild);

    private void RefreshCosTabNow(InventoryTab tab)
    {
        // Ignored unless the inventory section is on screen and this tab is the selected one.
        if (_detached || !SectionOnScreen("inventory") || InventoryTabSelected != tab) return;
        var old = _world;
        if (old is not null) ObserveCosInventory(old);
        var state = EvaluateCosTab(tab).State;
        // When refresh is not allowed or there is no world, the tab is only re-raised so the UI
        // shows its current state, and no refresh time is stored.
        if (!state.CanRefresh || _world is not { } world)
        {
            RaiseCosTab(tab, state, true);
            return;
        }
        // Stores both the local time and the snapshot's Utc for this tab before a full rebuild.
        _cosRefreshed[tab] = (DateTime.Now, world.Utc);
        RefreshCosTab(tab, true);
    }

    // ------------------------------------------------------------------
    // Gelen dünya verisi ve komutlar

    public WorldSnapshot? World => _world;

    /// <summary>
    /// Built lazily on first read. _tilesTried limits this to one attempt, so a missing Media.pk2
    /// or a read error leaves the value null for the rest of the window's life.
    /// </summary>
    public MinimapTiles? Tiles
    {
        get
        {
            if (_tiles is null && !_tilesTried)
            {
                _tilesTried = true;
                try
                {
                    if (File.Exists(Path.Combine(Row.Profile.SilkroadDirectory, "Media.pk2")))
                    {
                        _tiles = new MinimapTiles(Row.Profile.SilkroadDirectory);
                    }
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
                {
                    // Eskiden sessizdi — kilitli/bozuk Media.pk2'de
                    // harita boş kalıyordu ve logda neden yoktu.
                    GameActionMessage = "Minimap karoları okunamadı: " + ex.Message;
                }
            }
            return _tiles;
        }
    }

    /// <summary>
    /// Arrival needs both a distance under 2 units on X/Y from the pending target and a stopped
    /// character. For example, a character at (100, 100) with target (101, 101) is about 1.41 away,
    /// so arrival counts once Moving is false.
    /// </summary>
    private void CheckArrival(WorldSnapshot value)
    {
        // Hedefe varış yalnız sunucu konumundan anlaşılır (karakter sunucuya göre hareket ediyor).
        if (PendingTarget is { } pending && value.Character is { } c
            && Math.Sqrt(Math.Pow(c.X - pending.X, 2) + Math.Pow(c.Y - pending.Y, 2)) < 2 && !c.Moving)
        {
            GameActionMessage = $"Hedefe varıldı: X:{c.X:0.0} Y:{c.Y:0.0} (sunucu konumu).";
            PendingTarget = null;
        }
    }

    /// <summary>
    /// An unknown maximum shows "?", and a missing character shows a dash.
    /// </summary>
    public string HpText => World?.Character is { } c ? $"HP {c.Hp:N0} / {c.MaxHp?.ToString("N0") ?? "?"}" : "HP —";
    public string MpText => World?.Character is { } c ? $"MP {c.Mp:N0} / {c.MaxMp?.ToString("N0") ?? "?"}" : "MP —";
    /// <summary>
    /// Computed only when the maximum is above zero, which avoids dividing by zero, and clamped to
    /// 0–100. For example, 750 of 1000 gives 75.
    /// </summary>
    public double HpPercent => World?.Character is { MaxHp: > 0 } c ? Math.Clamp(100.0 * c.Hp / c.MaxHp!.Value, 0, 100) : 0;
    public double MpPercent => World?.Character is { MaxMp: > 0 } c ? Math.Clamp(100.0 * c.Mp / c.MaxMp!.Value, 0, 100) : 0;
    public string PositionText => World?.Character is { } c
        ? $"{c.RegionName} (bölge {c.Region}) X:{c.X:0.0} Y:{c.Y:0.0} Z:{c.Z:0.0}{(c.Moving ? " → yürüyor" : string.Empty)}"
        : "Konum —";
    /// <summary>Üzerindeki eşya.</summary>
    public SnapshotCollection<ItemView> EquipmentItems { get; } = [];
    /// <summary>
    /// Text comes straight from _bag.
    /// </summary>
    public string InventorySummary => _bag.SummaryText;
    /// <summary>
    /// Each member appears as "Name LvN", joined by commas after the count and setting.
    /// </summary>
    public string PartyText => World?.Party is { } p
        ? $"Parti: {p.Members.Count} üye — {p.Setting}: {string.Join(", ", p.Members.Select(m => $"{m.Name} Lv{m.Level}"))}"
        : "Parti: yok";
    /// <summary>
    /// True only in a verified game with an inventory item whose Kind exactly matches the return
    /// scroll text.
    /// </summary>
    public bool CanReturnToTown => IsInGame && World?.Inventory.Any(i => i.Kind == "Dönüş parşömeni") == true;

    /// <summary>
    /// Sends CancelAction with empty arguments.
    /// </summary>
    [RelayCommand] private Task CancelGameAction() => SendGame(GameAction.CancelAction, new GameActionArgs(), "Süren eylemi iptal et", "Manager › Süren eylemi iptal et (düğme)");

    /// <summary>
    /// Stamps Origin with the given origin, or with "Manager › " plus the label when none is given.
    /// Acceptance only means the request was delivered; a rejection shows the hub's message. The
    /// result is returned so callers can inspect it.
    /// </summary>
    private async Task<CommandResultMessage> SendGame(GameAction action, GameActionArgs args, string label, string? origin = null, Guid? commandId = null)
    {
        var result = await _main.Hub.SendGameAsync(Row.Profile, action, args with { Origin = origin ?? "Manager › " + label }, commandId);
        // Motor bilmediğini açıkça söyler; istek iletiminin hedeflenen eylemin başarısı olmadığı da yazılır.
        GameActionMessage = result.Accepted ? label + ": istek iletildi (başarı değil); sunucu sonucu eylem kaydında." : label + ": " + result.Message;
        return result;
    }

    /// <summary>
    /// Needs a live character position. Targets farther than MapView.SingleMoveLimit go to
    /// LongMapWalkAsync; nearer ones are sent as a single walk.
    /// </summary>
    public Task MoveToAsync(double x, double y, string origin = "Manager › Harita (tıklama)")
    {
        if (World?.Character is not { } me)
        {
            GameActionMessage = "Yürüme gönderilmedi: canlı konum yok.";
            return Task.CompletedTask;
        }
        // Uzak hedef için sunucu tarafında yolun yarısına kadar gidiyordu (40003'te ölçüldü).
        var distance = Math.Sqrt(Math.Pow(x - me.X, 2) + Math.Pow(y - me.Y, 2));
        if (distance > MapView.SingleMoveLimit)
        {
            return LongMapWalkAsync(x, y, distance, origin);
        }
        // Set before sending, so CheckArrival on later snapshots compares against this point.
        PendingTarget = new System.Windows.Point(x, y);
        return SendGame(GameAction.Walk, new GameActionArgs { X = (float)x, Y = (float)y },
            $"Yürü → X:{x:0.0} Y:{y:0.0} ({distance:0} birim)", origin);
    }

    /// <summary>
    /// The slot is sent together with ExpectedItemId, tying the request to the item shown in that
    /// slot.
    /// </summary>
    public Task UseItemAsync(ItemView item, string origin = "Manager › Envanter › Çanta (çift tık)") =>
        SendItemActionAsync(GameAction.UseItem,
            new GameActionArgs { Slot = item.Slot, ExpectedItemId = item.ItemId },
            $"Kullan: {item.Name} (yer {item.Slot})", origin);

    public Task DepositAsync(ItemView item)
    {
        // Keeps the amount between 1 and the stack size, and at least 1. For example, on a stack
        // of 50, DepositAmount 0 becomes 1 and 80 becomes 50; a stack of 0 still sends 1.
        var amount = Math.Clamp(DepositAmount, 1, Math.Max(1, item.Amount));
        return SendItemActionAsync(GameAction.StorageDeposit,
            new GameActionArgs { Slot = item.Slot, Amount = amount, ExpectedItemId = item.ItemId },
            $"Depola: {item.Name} ×{amount} (yer {item.Slot})",
            "Manager › Envanter › Çanta (Seçiliden depoya koy)");
    }

    /// <summary>
    /// Sends no Amount; the label shows the full stack count.
    /// </summary>
    public Task WithdrawAsync(ItemView item) =>
        SendItemActionAsync(GameAction.StorageWithdraw,
            new GameActionArgs { Slot = item.Slot, ExpectedItemId = item.ItemId },
            $"Depodan al: {item.Name} ×{item.Amount} (depo yeri {item.Slot})",
            "Manager › Envanter › Depo (Depodan al)");

    /// <summary>
    /// Targets the entity by UniqueId, and the label uses the action's enum name.
    /// </summary>
    public Task EntityActionAsync(EntityView e, GameAction action) =>
        SendGame(action, new GameActionArgs { TargetId = e.UniqueId }, $"{action}: {e.Name}", $"Manager › Harita (sağ tık: {action})");

    /// <summary>
    /// The target may be null, and it is passed as given.
    /// </summary>
    public Task CastSkillAsync(SkillView s, uint? target) =>
        SendGame(GameAction.Cast, new GameActionArgs { SkillId = s.Id, TargetId = target }, "Beceri: " + s.Name, "Manager › Beceri kullan");

    [RelayCommand] private Task ToggleSit() => SendGame(GameAction.ToggleSit, new GameActionArgs(), "Otur/kalk", "Manager › Otur/kalk (düğme)");

    // ------------------------------------------------------------------
    // Bot > Şehir ve Satış (dizi sırasıyla motorun kendi yerleşik şehir yönetimi)
    public int TownRepairIndex
    {
        // The index maps directly onto RepairMode. The setter clamps it to 0–2 before storing it.
        get => (int)Settings.Town.Repair;
        set
        {
            Settings.Town.Repair = (RepairMode)Math.Clamp(value, 0, 2);
            OnPropertyChanged(nameof(TownRepairIndex));
        }
    }
    /// <summary>
    /// Filled in place by RefreshTownPlan through SyncList.
    /// </summary>
    public ObservableCollection<TownStopRow> TownStops { get; } = [];

    public static string TownRoutesText =>
        $"Yerleşik şehir rotaları ({TownScripts.BuiltIn.Count}): {string.Join(", ", TownScripts.BuiltIn.Select(s => s.Name))}. " +
        "Şehir, karakterin canlı konumundan (bölge + X/Y, rotanın en yakın noktası) kendiliğinden algılanır; klasör seçmeniz ya da karakteri yürütmeniz gerekmez.";

    /// <summary>
    /// Caches the load task in _refsTask so every caller shares one load. On failure the field is
    /// cleared to allow a retry.
    /// </summary>
    private Task<RefData?> RefsAsync() => _refsTask ??= LoadRefsAsync();

    private async Task<RefData?> LoadRefsAsync()
    {
        // Reads the directory once, before the background work starts.
        var dir = SilkroadDirectory;
        // İlk başarısız deneme görev hâlâ çalışırken kilitleneceği için her erişim bu tek görevi kullanır.
        try
        {
            // The PK2/cache load runs on the thread pool.
            var refs = await Task.Run(() => RefDataLoader.Load(dir, AppPaths.Cache));
            // _refs is set before the refreshes below, because RefreshTownPlan returns early while
            // _refs is null.
            _refs = refs;
            // These are static hooks, so they resolve through whichever reference data loaded
            // last.
            IconLoader.SkillIconResolver = id => refs.Skill(id)?.Icon;
            SkillInfoConverter.Resolver = id => refs.Skill(id) is { } s ? (s.Level, s.ConsumeMp) : null;
            FillIcons();
            RefreshSkillLists();
            RefreshScrollRows(); // iksir/parşömen/pet/taş hücre ipuçları da bu sözlükten gelir
            RefreshMasteryRules(); // ustalık kuralı da art plan sürecinden (PK2 okuma) gelir
            RefreshTownPlan(force: true);
            return refs;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // Only IO, invalid-data and access errors are caught; any other exception faults the
            // shared task.
            ItemStatus = "Eşya verisi okunamadı: " + ex.Message;
            TownDetection = "Referans verisi okunamadı: " + ex.Message;
            _refsTask = null; // sonraki yenilemede yeniden denensin
            return null;
        }
    }

    /// <summary>Bulunduğu sayfadaki plan (mali plan bunun pahalı olan yarısı) — önbellekle.</summary>
    private void RefreshTownPlan(bool force = false)
    {
        // Çağrı nedeni (Ayarlar'a/manuelden gidiş): önbellek dikkate alınmaz.
        if (!force && (SelectedSection?.Key is not ("town" or "map") || DateTime.UtcNow - _lastPlanUtc < TimeSpan.FromSeconds(1))) return;
        // The timestamp is updated even when a later step returns early, so those runs also count
        // toward the one-second throttle. Unless forced, the plan runs only on the town or map
        // section and only after a second has passed.
        _lastPlanUtc = DateTime.UtcNow;
        // Starts or joins the load; LoadRefsAsync ends with a forced RefreshTownPlan.
        if (_refs is null)
        {
            TownDetection = "Şehir: referans verisi yükleniyor…";
            _ = RefsAsync(); // yüklenince manuelden çağrılır
            return;
        }
        // Without a character, the stop list and notes are cleared.
        if (World?.Character is not { } character)
        {
            TownDetection = "Şehir: canlı konum yok (oturum dünyada değil).";
            // SyncList reports whether anything changed, which is logged as InPlace or Unchanged.
            UiStats.List("sehir", ScrollViewLogic.SyncList(TownStops, Array.Empty<TownStopRow>()) ? ListSync.InPlace : ListSync.Unchanged);
            TownNotes = string.Empty;
            return;
        }
        // Equipment comes first, then inventory, each mapped to a TownItem.
        var items = World.Equipment.Concat(World.Inventory)
            .Select(i => new TownItem(i.Slot, i.ItemId, i.Amount, i.Durability, i.DurabilityMax, i.Worn, i.DurabilityKnown, i.DurabilitySource, i.OptLevel))
            .ToList();
        // Loads the once-collected ids stored for this row's id.
        var once = new Alrorex.Shared.Bot.TownOnceStore(Row.Id).Ids; // Bir Kez Toplanan Ganimetler (kalıcı)
        var state = new TownState(character.X, character.Y, character.Region, character.Level,
            items, once, World.InventoryFree);
        // Plans from the reference data, the built-in routes, the current settings and the state
        // built above.
        var plan = TownPlanner.Plan(_refs, TownScripts.BuiltIn, Settings, state);
        // A null Location means no route is close enough. StepIndex is zero-based, so one is added
        // for display.
        TownDetection = plan.Location is { } loc
            ? $"Konum: {plan.Place} → şehir: {loc.Script.Name} (rotanın en yakın noktası {loc.Distance:0} birim, {loc.StepIndex + 1}. adım)"
            : $"Konum: {plan.Place} → şehirde değil ({TownScripts.BuiltIn.Count} şehir rotasının hiçbiri {80:0} birim içinde değil)";
        // Each stop is paired with its Needed flag and a description from TownPlanner.
        var rows = plan.Stops.Select(stop => new TownStopRow(stop.Needed, TownPlanner.Describe(_refs, stop))).ToList();
        // SyncList insert/move/remove + alan güncellemesiyle eşzamanlar: satır bloğu her planda yok edilip
        // yeniden üretilmiyordu (keşfedilen sınır 5). Tıkla-geç (VirtualizingStackPanel) sürer.
        UiStats.List("sehir", ScrollViewLogic.SyncList(TownStops, rows) ? ListSync.InPlace : ListSync.Unchanged);
        // Notes become bullet lines under a header, or empty text when there are none.
        TownNotes = plan.Notes.Count == 0 ? string.Empty : "Notlar:" + Environment.NewLine + string.Join(Environment.NewLine, plan.Notes.Select(n => "• " + n));
    }

    /// <summary>
    /// Settings are saved to the database before RunTown is sent, so the stored settings match the
    /// ones sent to the engine.
    /// </summary>
    [RelayCommand] private async Task RunTownLoop()
    {
        _main.Database.SaveBotSettingsJson(Row.Id, Settings.ToJson());
        var result = await _main.Hub.SendBotAsync(Row.Profile, BotAction.RunTown, Settings,
            "Manager › Bot penceresi › Şehir › Şehir turunu şimdi çalıştır (düğme)");
        TownStatus = result.Accepted ? "Şehir turu başlatıldı; adımlar eylem kaydında ve logda." : "Şehir turu başlatılamadı: " + result.Message;
    }

    [RelayCommand] private async Task ReturnToTown()
    {
        // Sends ReturnTown without settings.
        var result = await _main.Hub.SendBotAsync(Row.Profile, BotAction.ReturnTown, null, CommandOrigin.BotButton("Şehre Dön"));
        GameActionMessage = result.Accepted ? "Şehre dön: gönderildi; dönüş parşömeni sonucu ve ışınlanma logda." : "Şehre dön: " + result.Message;
    }

    // ------------------------------------------------------------------
    // Kısayol komutları
    // ------------------------------------------------------------------

    public static string OutOfScopeNote =>
        "Kod eksik: bu bölümün motoru ve ekranı henüz yazılmadı, bu yüzden devre dışı. Davranış tahminle üretilmedi. phBot karşılığı ve durumu: docs\\REFERANS-PHBOT.md.";

    // ------------------------------------------------------------------

    public string Title => $"ALROREX Login Manager — {ServerText} — {CharacterText} — {ConnectionText}";
    /// <summary>
    /// Falls back to the profile's name when the status has no name or an empty one.
    /// </summary>
    public string ServerText => Status?.ServerName is { Length: > 0 } s ? s : Row.Profile.ServerName;
    public string CharacterText => Status?.CharacterName is { Length: > 0 } c ? c : Row.Profile.CharacterName;
    /// <summary>
    /// Checks run in order: an unreachable computer first, then a missing or Stopped status, then a
    /// stale row, which overrides the live state.
    /// </summary>
    public string ConnectionText
    {
        get
        {
            if (!Row.ComputerReachable) return "Bilgisayara erişilemiyor";
            if (Status is not { State: not SessionState.Stopped } s) return "Bağlantı yok";
            // Kaybolmuş pencere yeniden denenmeden "Oturum başlatılıyor (ana oyun)" yazmaya devam ediyordu.
            return Row.IsStale ? SessionStateText.ToTurkish(SessionState.Stale) : SessionStateText.ToTurkish(s.State);
        }
    }
    /// <summary>
    /// Mirrors the row's own status text.
    /// </summary>
    public string StateDetailText => Row.StatusText;
    public bool IsConnectedOrConnecting => Row.IsActive;
    public bool IsInGame => Row.IsInGameVerified;
    public bool CanConnect => Row.ComputerReachable && !Row.IsActive;
    public bool CanStop => Row.IsActive;
    /// <summary>
    /// A null status counts as not running, so only the verified in-game condition matters then.
    /// </summary>
    public bool CanStartBot => IsInGame && Status?.BotRunning != true;
    public bool CanStopBot => Status?.BotRunning == true;
    public string StartBotTooltip => IsInGame
        ? "Yalnız etkinleştirdiğiniz modülleri başlatır; motor gerekli oyun verisini sağlamıyorsa nedenini yazar ve başlatmaz."
        : "Önce oturum doğrulanmış 'Oyunda' olmalı.";
    public static string ClientUnsupportedTooltip =>
        "Henüz yok (bkz. docs/ISTEMCI-MODLARI.md). Referans yol (dsound.dll yükleyici + XIGNCODE yaması) hile korumasını atlattığı için reddedildi. Seçilen yol istemciye dokunmayan hosts yönlendirmesi + iki yönlü yerel vekil; hosts değişikliği için kullanıcı kararı bekleniyor. Bugün clientless giriş kullanılır.";
    public static string ReturnTownTooltip =>
        "Dünyaya girişten sonra çantadaki normal dönüş parşömeni kullanılır (ışınlanma sunucu yanıtıyla doğrulanır). Karakter zaten bir şehirdeyse parşömen harcanmaz.";
    public string BotStateText => Status?.BotState ?? "Bot kapalı (yalnız giriş).";
    /// <summary>
    /// ToString(3) gives major.minor.build; a null version leaves only the prefix.
    /// </summary>
    public string VersionText => "ALROREX Login Manager v" + typeof(BotWindowViewModel).Assembly.GetName().Version?.ToString(3);
    public string ShortVersionText => "v" + typeof(BotWindowViewModel).Assembly.GetName().Version?.ToString(3);
    /// <summary>
    /// Describes EngineCapability.None when there is no status.
    /// </summary>
    public string EngineCapabilityText => "Motorun sağladığı oyun verisi: " + Alrorex.Shared.Bot.EngineCapabilityText.Describe(Status?.EngineCapabilities ?? EngineCapability.None);

    // ------------------------------------------------------------------
    // Sunucular (gerçek liste; phBot GetServers ile aynı gateway yanıtından)

    public IReadOnlyList<ServerEntry> Servers => Status?.Servers ?? [];
    /// <summary>
    /// The stored UTC time is shown in local time.
    /// </summary>
    public string ServersInfo => Status?.ServersUtc is { } at
        ? $"Sunucudan alındı: {at.ToLocalTime():HH:mm:ss}. ALROREX kapasite sayısı göndermiyor; durum kodu gösterilir."
        : "Sunucu listesi henüz alınmadı (Bağlan ile gateway'den gerçek liste gelir).";

    // ------------------------------------------------------------------
    // Etap zaman ölçümü (GS-henüz-yanıtsız ölçüde 124-127 s)

    public IReadOnlyList<StageTiming> Timings => Status?.Timings ?? [];
    /// <summary>
    /// With a NetworkTotal entry, shows that total, plus the CharacterList time in seconds when
    /// present; otherwise sums every non-total stage. For example, a CharacterList of 125400 ms
    /// shows as 125 seconds, and stages of 300 and 1200 ms with no total add up to 1,500 ms.
    /// </summary>
    public string TimingsInfo
    {
        get
        {
            var list = Timings;
            if (list.Count == 0) return "Henüz ölçüm yok. Bağlan'a basınca her aşama monotonik saatle ölçülür.";
            var total = list.FirstOrDefault(x => x.Stage == LoginStage.NetworkTotal);
            var charList = list.FirstOrDefault(x => x.Stage == LoginStage.CharacterList);
            return total is null
                ? $"Deneme sürüyor veya başarısız oldu; ölçülen aşamaların toplamı {list.Where(x => x.Stage != LoginStage.NetworkTotal).Sum(x => x.DurationMs):N0} ms."
                : $"Toplam (ağ): {total.DurationMs:N0} ms{(charList is null ? string.Empty : $"; sunucu sırası ayrıca {charList.DurationMs / 1000.0:N0} sn")}.";
        }
    }
}
