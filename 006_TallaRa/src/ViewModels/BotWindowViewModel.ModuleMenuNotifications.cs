/*
 * Connects the bot window's side menu to the module registry, warns about settings still switched
 * on in hidden sections, and shows navigation and collision status and a navmesh check. It also
 * feeds the notification list and its filter options, and edits the chat block list. A
 * ModuleContext is built from the character's race. When that context changes, SyncMenu edits the
 * bound menu collection in place, and AvailabilityChanged lets the host repair the selection.
 * InitModuleMenu must run first, because it fills _sectionItems, takes the first snapshots and
 * subscribes to this object's own PropertyChanged. New notifications are found against a timestamp
 * watermark, so only arrivals after the first repaint can raise an alert.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TallaRa.Data;
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;
using Alrorex.Shared.Ipc;

namespace TallaRa.ViewModels;

public sealed partial class BotWindowViewModel : ObservableObject, IModuleAvailabilityHost, ISettingsImportHost
{
    // --- Module integration ---------------------------------------

    public bool IsModuleFeatureVisible(string key) => _moduleRegistry.IsFeatureVisible(key, _moduleContext);

    /// <summary>
    /// The nullable answer from the registry is passed through unchanged, so callers see the
    /// registry's null case as it is.
    /// </summary>
    public bool? IsTabVisible(string section, string tab) => _moduleRegistry.IsTabVisible(section, tab, _moduleContext);

    /// <summary>
    /// Raised only from RefreshModuleAvailability, and only when the resolved context differs from
    /// the current one or a refresh is forced.
    /// </summary>
    public event EventHandler AvailabilityChanged;

    /// <summary>
    /// Order matters here. Section items must exist before SyncMenu looks them up by key, and the
    /// context must be set before the registry builds the menu for it. The world and status
    /// snapshots are taken before subscribing, so the first property change does not look like a
    /// world change. The subscription comes last, so nothing during setup triggers a refresh.
    /// </summary>
    private BotSection InitModuleMenu()
    {
        RebuildSectionItems();
        _availabilityWorld = _world;
        _availabilityStatus = Row.Status;
        _moduleContext = ResolveModuleContext();
        SyncMenu();
        _hiddenAutomations = _moduleRegistry.HiddenAutomations(Settings, _moduleContext);
        PropertyChanged += OnAvailabilityPropertyChanged;
        return DefaultSection(_menuSections);
    }

    private void RebuildSectionItems()
    {
        // A copy of the old map is taken before Clear so that live instances can still be found
        // and reused below.
        var previous = new Dictionary<string, BotSection>(_sectionItems, StringComparer.Ordinal);
        _sectionItems.Clear();
        var sections = new List<BotSection>(_moduleRegistry.Sections.Count);
        foreach (var entry in _moduleRegistry.Sections)
        {
            // A section is marked enabled only when it has a view and its registry status passes
            // the check.
            var candidate = new BotSection(
                entry.Key,
                entry.Title,
                entry.Glyph,
                entry.HasView && ModuleRegistry.Passes(entry.Status),
                entry.Evidence);
            // Same section, same evidence, but an equal-looking replacement instance would
            // invalidate BotWindow's cached user control. Keep the live section instance.
            if (previous.TryGetValue(entry.Key, out var live) && live == candidate)
            {
                // Reuse relies on BotSection equality. A candidate equal to the live one is
                // swapped for the live reference.
                candidate = live;
            }

            _sectionItems[entry.Key] = candidate;
            sections.Add(candidate);
        }

        // Holds every registry section in registry order, including those left out of the menu.
        // DefaultSection uses it as its last fallback.
        _allSections = sections;
    }

    /// <summary>
    /// Fallback chain. Example: for the menu [status, connection] it returns connection; for
    /// [status, log] it returns status; for an empty menu it returns the first registry section.
    /// </summary>
    private BotSection DefaultSection(IReadOnlyList<BotSection> menu) =>
        menu.FirstOrDefault(s => s.Key == "connection") ?? menu.FirstOrDefault() ?? _allSections[0];

    /// <summary>
    /// Edits the bound ObservableCollection with removes, moves and inserts instead of Clear and
    /// re-add, so existing items stay in place. When it finishes, _menuSections has the same keys
    /// in the same order as the registry menu.
    /// </summary>
    private void SyncMenu()
    {
        var desired = _moduleRegistry.Menu(_moduleContext)
            .Select(e => _sectionItems[e.Key])
            .ToList();
        var selected = _selectedSection;
        // The selection moves to the default only when the selected section is in the current
        // menu, is about to leave it, and a non-empty menu can replace it. This happens before the
        // removal pass below.
        if (selected is not null && desired.Count > 0 && _menuSections.Any(s => s.Key == selected.Key) && desired.All(s => s.Key != selected.Key))
        {
            SelectedSection = DefaultSection(desired);
        }

        // The loop runs backwards so that RemoveAt does not shift indices that have not been
        // visited yet.
        for (int i = _menuSections.Count - 1; i >= 0; i--)
        {
            if (desired.All(s => s.Key != _menuSections[i].Key))
            {
                _menuSections.RemoveAt(i);
            }
        }

        // Worked example: current [A,B,C], desired [C,A]. The removal pass leaves [A,C]. At target
        // 0, C is found at index 1 and moved, giving [C,A]. At target 1, A already matches.
        for (int target = 0; target < desired.Count; target++)
        {
            var section = desired[target];
            if (target < _menuSections.Count && _menuSections[target].Key == section.Key)
            {
                // Same key but a rebuilt instance: the slot is replaced in place so the list shows
                // the new object.
                if (!ReferenceEquals(_menuSections[target], section))
                {
                    _menuSections[target] = section;
                }

                continue;
            }

            int existing = -1;
            // Only positions after target are searched, because every earlier position already
            // matches the desired order.
            for (int current = target + 1; current < _menuSections.Count; current++)
            {
                if (_menuSections[current].Key == section.Key)
                {
                    existing = current;
                    break;
                }
            }

            if (existing >= 0)
            {
                _menuSections.Move(existing, target);
            }
            else
            {
                _menuSections.Insert(target, section);
            }
        }

        // The visible item can be replaced when its module pack enables a richer view. The
        // selected route must move to that visible instance, not retain the old placeholder.
        if (_selectedSection is { } previousRoute && _sectionItems.TryGetValue(previousRoute.Key, out var routeSection) && !ReferenceEquals(routeSection, previousRoute))
        {
            // Writes the field and raises the notification directly instead of going through the
            // SelectedSection setter.
            _selectedSection = routeSection;
            OnPropertyChanged(nameof(SelectedSection));
        }
    }

    public void RefreshModuleAvailability() => RefreshModuleAvailability(force: false);

    /// <summary>
    /// _availabilityBusy guards against re-entry. The OnPropertyChanged calls below feed back into
    /// OnAvailabilityPropertyChanged, which would otherwise start a nested refresh. The flag is
    /// cleared in finally, so an exception cannot leave refreshes blocked.
    /// </summary>
    private void RefreshModuleAvailability(bool force)
    {
        if (_availabilityBusy)
        {
            return;
        }

        _availabilityBusy = true;
        try
        {
            // The snapshots are refreshed on every pass, so the property handler compares against
            // the latest world and status references.
            _availabilityWorld = _world;
            _availabilityStatus = Row.Status;
            var context = ResolveModuleContext();
            // ResolveModuleContext returns the existing instance when the race is unchanged, so an
            // unchanged race does not count as a change here.
            if (force || context != _moduleContext)
            {
                _moduleContext = context;
                SyncMenu();
                OnPropertyChanged(nameof(ModuleContext));
                OnPropertyChanged(nameof(ImbueFeatureVisible));
                // The list's selected route may no longer be visible; the host recovers it.
                AvailabilityChanged?.Invoke(this, EventArgs.Empty);
            }

            // Runs even when the context is unchanged, because Settings can change the result on
            // its own.
            UpdateHiddenAutomations();
        }
        finally
        {
            _availabilityBusy = false;
        }
    }

    internal ModuleContext ResolveModuleContext()
    {
        // The race comes from the world's character first. If that gives Unknown, it falls back to
        // the status summary, and it can stay Unknown if both are missing.
        var race = ModuleContext.RaceOf(_world?.Character);
        if (race == CharacterRace.Unknown)
        {
            race = ModuleContext.RaceOf(Row.Status?.Summary);
        }

        return race == _moduleContext.Race ? _moduleContext : new ModuleContext(race);
    }

    /// <summary>
    /// Handles every property change of this object, so it does only cheap reference checks. Any
    /// change of the world or status instance runs a full refresh. Otherwise, only a Settings
    /// change or a blanket notification (null or empty property name) recomputes the hidden
    /// automations. After detaching, it does nothing.
    /// </summary>
    private void OnAvailabilityPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (_availabilityBusy || _detached)
        {
            return;
        }

        if (!ReferenceEquals(_world, _availabilityWorld) || !ReferenceEquals(Row.Status, _availabilityStatus))
        {
            RefreshModuleAvailability();
        }
        else if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(Settings))
        {
            UpdateHiddenAutomations();
        }
    }

    /// <summary>Gizli bölümlerde hâlâ açık ayarlar.</summary>
    public IReadOnlyList<HiddenAutomationNotice> HiddenAutomations => _hiddenAutomations;
    /// <summary>
    /// This is also the CanExecute gate of DisableHiddenAutomationsCommand.
    /// </summary>
    public bool HasHiddenAutomation => _hiddenAutomations.Count > 0;

    /// <summary>Tek satır özet (üst şerit): "⚠ Menüde gizli bölmede AÇIK ayar: …".
    /// Menü temizliği bu ayarlara dokunmaz; motor yine uygular.</summary>
    public string HiddenAutomationText => _hiddenAutomations.Count switch
    {
        0 => string.Empty,
        1 => "⚠ Menüde gizli bölümde AÇIK ayar: " + _hiddenAutomations[0].Text + ". Ayar değiştirilmedi.",
        int many => $"⚠ Menüde gizli bölümlerde {many} AÇIK ayar: {string.Join(", ", _hiddenAutomations.Select(h => h.Text))}. Ayarlar değiştirilmedi.",
    };

    /// <summary>Tam açıklama (ayar tooltip'i): motor yine uygular, ne yaptığı ve nasıl kapatılır.</summary>
    public string HiddenAutomationDetail => _hiddenAutomations.Count == 0
        ? string.Empty
        : "Bu bölümler menüde gizli ama kayıtlı ayarda otomasyonu AÇIK. Motor menüyü bilmez; " +
          "bot başlayınca bunları da uygular:" + NL +
          string.Join(NL, _hiddenAutomations.Select(h => $"• {h.Text}: {h.Rule.Effect}. (Gizli: {h.Reason})")) +
          NL +
          "Menü temizliği ayarlarınızı değiştirmedi. 'Botu Başlat' önce sorar; 'Bu ayarı kapat…' " +
          "yalnız onayınızla kapatır (kalıcı olması için 'Ayarları Kaydet').";

    /// <summary>
    /// Change detection relies on HiddenAutomationNotice element equality. An equal sequence raises
    /// nothing. A real change notifies every derived property and the command's CanExecute, because
    /// HasHiddenAutomation is its gate.
    /// </summary>
    private void UpdateHiddenAutomations()
    {
        var next = _moduleRegistry.HiddenAutomations(Settings, _moduleContext);
        if (next.SequenceEqual(_hiddenAutomations))
        {
            return;
        }

        _hiddenAutomations = next;
        OnPropertyChanged(nameof(HiddenAutomations));
        OnPropertyChanged(nameof(HasHiddenAutomation));
        OnPropertyChanged(nameof(HiddenAutomationText));
        OnPropertyChanged(nameof(HiddenAutomationDetail));
        DisableHiddenAutomationsCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Onay penceresi (evet = true).</summary>
    internal Func<string, string, bool> HiddenModuleConfirm { get; set; }

    /// <summary>'Botu Başlat' öncesi: gizli bölümlerde açık ayar varsa bilgilendirir; iptal = false.
    /// Onaylanırsa motor o ayarları yine uygular.</summary>
    internal bool ConfirmHiddenAutomationsBeforeStart()
    {
        // Recomputed from the current Settings rather than read from the cached list, so the
        // prompt matches what the engine would receive at start. With nothing hidden it returns
        // true without prompting.
        var hidden = _moduleRegistry.HiddenAutomations(Settings, _moduleContext);
        if (hidden.Count == 0)
        {
            return true;
        }

        var list = string.Join("; ", hidden.Select(n => n.Text));
        var ask = "Menüde gizlenen bölümlerde kayıtlı ve AÇIK otomasyon var; bot başlarsa motor bunları da uygular:"
            + NL + NL
            + string.Join(NL, hidden.Select(n => $"• {n.Text}: {n.Rule.Effect}."))
            + NL + NL
            + "Menü temizliği bu ayarları değiştirmedi. Bot bu ayarlarla başlatılsın mı?"
            + NL + "(Hayır: bot başlatılmaz. Kapatmak için sol menünün altındaki 'Bu ayarı kapat…'.)";
        // HiddenModuleConfirm is called without a null check, so the host must assign it before
        // start is allowed. Both outcomes leave Settings untouched; only the message and the log
        // differ.
        if (!HiddenModuleConfirm(ask, "Botu Başlat — gizli bölüm ayarı"))
        {
            SettingsMessage = "Bot başlatılmadı: menüde gizli bölümde açık ayar var (" + list + "). Ayar değiştirilmedi.";
            _main.AddManagerLog(LogLevel.Warning, Row.ProfileName, "Botu Başlat: başlatılmadı — menüde gizli bölümde açık ayar (" + list + "); onay verilmedi, ayar değiştirilmedi.");
            return false;
        }

        _main.AddManagerLog(LogLevel.Warning, Row.ProfileName, "Botu Başlat: menüde gizli bölümdeki açık ayar onayla korundu (" + list + "); motor bu ayarı uygular.");
        return true;
    }

    /// <summary>
    /// Enabled only while HasHiddenAutomation is true. UpdateHiddenAutomations refreshes that
    /// state.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasHiddenAutomation))]
    private void DisableHiddenAutomations()
    {
        // Recomputed here as well, so a stale enabled command with nothing left to disable just
        // returns.
        var hidden = _moduleRegistry.HiddenAutomations(Settings, _moduleContext);
        if (hidden.Count == 0)
        {
            return;
        }

        var list = string.Join("; ", hidden.Select(n => n.Text));
        var ask = "Şu gizli bölüm ayarları kapatılsın mı?" + NL + NL
            + string.Join(NL, hidden.Select(n => "• " + n.Text))
            + NL + NL
            + "Yalnız bu ayarlar değişir (bu pencerede); kalıcı olması için 'Ayarları Kaydet'. Diğer ayarlara dokunulmaz.";
        if (!HiddenModuleConfirm(ask, "Gizli bölüm ayarı"))
        {
            SettingsMessage = "Gizli bölüm ayarı değiştirilmedi (" + list + ").";
            return;
        }

        foreach (var notice in hidden)
        {
            // Each rule turns off its own setting in the in-memory Settings only. Nothing is saved
            // here, as the message below tells the user.
            notice.Rule.TurnOff(Settings);
        }

        // Refreshes the banner, tooltip and command state after the change.
        UpdateHiddenAutomations();
        SettingsMessage = "Kapatıldı (kaydedilmedi): " + list + ". Kalıcı olması için 'Ayarları Kaydet'.";
        _main.AddManagerLog(LogLevel.Info, Row.ProfileName, "Gizli bölüm ayarı kullanıcı onayıyla kapatıldı (kaydedilmedi): " + list + ".");
    }

    /// <summary>
    /// Null when there is no World or it has no navigation data. CollisionStatusText treats that
    /// null as its no-engine case.
    /// </summary>
    public NavigationStatusView NavigationStatus => World?.Navigation;

    // Live feed of detected walls; a rebuild against the same walls changes nothing.
    public SnapshotCollection<ObstacleView> ObstacleRows { get; } = new();

    public string CollisionStatusText
    {
        get
        {
            // The property is read once into a local so every part of the text comes from the same
            // status object.
            var nav = NavigationStatus;
            if (nav is null)
            {
                // No gauge: nothing is detecting collisions right now, and the rows below
                // would read as an inventory of live walls.
                return "Motor durumu yok (bot çalışmıyor ya da eski Worker).";
            }

            // Example: Totals {Arrived:3, Blocked:1} gives " · yürüyüşler: varıldı 3, engellendi
            // 1". A non-empty LastWalk adds a second line.
            var totals = nav.Totals.Count == 0
                ? string.Empty
                : " · yürüyüşler: " + string.Join(", ", nav.Totals.Select(t => $"{KindText(t.Key)} {t.Value}"));
            var last = string.IsNullOrEmpty(nav.LastWalk)
                ? string.Empty
                : "\nSon yürüyüş (" + KindText(nav.LastWalkKind) + "): " + nav.LastWalk;
            return $"{nav.MapStatus} · engel belleği {nav.Obstacles} nokta{totals}{last}";
        }
    }

    /// <summary>
    /// Unknown kinds are shown as the raw string.
    /// </summary>
    private static string KindText(string kind) => kind switch
    {
        "Arrived" => "varıldı",
        "Blocked" => "engellendi",
        "TimedOut" => "zaman aşımı",
        "Unreachable" => "erişilemez",
        "Cancelled" => "iptal",
        _ => kind,
    };

    /// <summary>
    /// Raises both derived properties, then syncs ObstacleRows with the recent obstacles keyed by
    /// (X, Y, Dungeon). An empty list is used when there is no navigation status.
    /// </summary>
    internal void RaiseCollisionProperties()
    {
        OnPropertyChanged(nameof(NavigationStatus));
        OnPropertyChanged(nameof(CollisionStatusText));
        UiStats.List("engeller", ObstacleRows.Sync(NavigationStatus?.Recent ?? [], o => (o.X, o.Y, o.Dungeon)));
    }

    /// <summary>Navmesh denetimi kapısı: asset okunur, eksikse NEDEN söylenir (fail-closed + görünür).
    /// Dosya G/Ç'si UI'yı dondurmasın diye arka planda.</summary>
    [RelayCommand]
    private async Task CheckNavMesh()
    {
        // The directory is read on the UI thread before the work moves to the thread pool. The
        // finally block clears NavMeshChecking even if the check throws.
        var dir = Row.Profile.SilkroadDirectory;
        NavMeshChecking = true;
        NavMeshCheckText = "Navmesh denetleniyor…";
        try
        {
            NavMeshCheckText = await Task.Run(() => DescribeNavMesh(dir));
        }
        finally
        {
            NavMeshChecking = false;
        }
    }

    /// <summary>
    /// A blank directory returns a message without touching the disk.
    /// </summary>
    internal static string DescribeNavMesh(string silkroadDirectory)
    {
        if (string.IsNullOrWhiteSpace(silkroadDirectory))
        {
            return "Oyun klasörü tanımlı değil.";
        }

        try
        {
            // The opened navmesh is disposed by using once its Source has been read.
            using var nav = Alrorex.GameData.Navigation.NavMeshCollision.Open(silkroadDirectory, "169841");
            return nav.Source + " (okundu)";
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // Only these three exception types become a message. Any other exception propagates to
            // CheckNavMesh.
            return "Navmesh okunamadı: " + ex.Message;
        }
    }

    // Live notification feed, read off the latest snapshot at repaint.
    public IReadOnlyList<string> NotificationFilters { get; } = NotificationFeed.Filters;
    /// <summary>
    /// Filled by SyncNotifications, where each item acts as its own key.
    /// </summary>
    public SnapshotCollection<NotificationView> NotificationItems { get; } = new();

    private void SyncNotifications()
        => UiStats.List("bildirim", NotificationItems.Sync(VisibleNotifications(), n => n));

    /// <summary>
    /// A missing notification setting is replaced by a fresh default for this call only and is not
    /// stored. With no World, the list of world notifications is empty.
    /// </summary>
    internal IReadOnlyList<NotificationView> VisibleNotifications()
        => NotificationFeed.Visible(World?.Notifications ?? [], SessionNotes.Items, Settings.Notifications ?? new(), Settings.Chat, NotificationFilter);

    // The always-on tab alert. Its sound is only the optional sound-effect toggle.
    public event Action AttentionRequested;
    /// <summary>
    /// Called without a null check whenever PlaySound is on, so the host must assign it.
    /// </summary>
    internal Action PlayAttentionSound { get; set; }

    // Only items that arrived since the last repaint can trigger the alert; everything
    // present at start is history. The watermark is the newest item, not the newest after
    // filtering — a filtered notice must not replay when its filter is turned off later.
    private void CheckNewNotifications()
    {
        // The last item is taken as the newest, so the list is expected in arrival order.
        var items = World?.Notifications ?? [];
        if (items.Count == 0)
        {
            return;
        }

        var newest = items[^1].Utc;
        // First repaint with data: items may carry any age, so re-alerting on them would be
        // noise. Only what arrives afterwards counts.
        if (_lastNotificationUtc == DateTime.MaxValue)
        {
            _lastNotificationUtc = newest;
            return;
        }

        // Example: watermark 10:00 and items at 09:59, 10:01 and 10:02. Two items are fresh and
        // the watermark becomes 10:02. The comparison keeps the watermark from moving backwards if
        // older items appear.
        var fresh = items.Where(n => n.Utc > _lastNotificationUtc).ToList();
        _lastNotificationUtc = newest > _lastNotificationUtc ? newest : _lastNotificationUtc;
        RaiseAttention(fresh);
    }

    /// <summary>
    /// Only items that NotificationFeed marks as flashing count. The banner shows the last of them
    /// with local time. The sound depends on PlaySound, but AttentionRequested is raised whenever
    /// anything flashes.
    /// </summary>
    private void RaiseAttention(IEnumerable<NotificationView> fresh)
    {
        var notifications = Settings.Notifications ?? new NotificationSettings();
        var flashing = NotificationFeed.Flashing(fresh, notifications, Settings.Chat);
        if (flashing.Count == 0)
        {
            return;
        }

        var latest = flashing[^1];
        NotificationAttention = $"Yeni: {latest.Kind} — {latest.Text} ({latest.Utc.ToLocalTime():HH:mm:ss})";
        if (notifications.PlaySound)
        {
            PlayAttentionSound();
        }

        AttentionRequested?.Invoke();
    }

    /// <summary>
    /// Created lazily on first use and seeded with the persisted clear time, so notes cleared
    /// earlier stay cleared.
    /// </summary>
    private SessionNotificationLog SessionNotes => _sessionNotes ??= new(ReadNotesCleared());

    /// <summary>
    /// One stored key per bot row.
    /// </summary>
    private string NotesClearedKey => NotesClearedSettingPrefix + Row.Id.ToString("N");

    private DateTime? ReadNotesCleared()
    {
        // A missing, unparsable, zero or negative value gives null. Parsing uses the invariant
        // culture to match how ClearNotifications writes the value.
        return long.TryParse(_main.Database.GetSetting(NotesClearedKey), NumberStyles.Integer, CultureInfo.InvariantCulture, out long ticks) && ticks > 0
            ? new DateTime(ticks, DateTimeKind.Utc)
            : null;
    }

    private void ObserveSessionNote(LogEntry e, bool live)
    {
        // Log entries that SessionNotifications does not turn into a note are ignored.
        if (SessionNotifications.FromLog(e) is not { } note)
        {
            return;
        }

        // Prefers the non-empty live character name, otherwise the profile's name.
        var character = Status?.CharacterName is { Length: > 0 } name ? name : Row.Profile.CharacterName;
        var merged = new NotificationView(e.TimestampUtc, note.Item1, note.Item2, character);
        // When the log rejects the note, nothing is shown or alerted.
        if (!SessionNotes.Add(merged))
        {
            return;
        }

        // Only a live arrival may flash or play.
        if (live)
        {
            // Non-live entries are stored silently. A live one alerts, and redraws the list only
            // when the notify section is on screen.
            RaiseAttention([merged]);
            if (SectionOnScreen("notify"))
            {
                SyncNotifications();
            }
        }
    }

    [RelayCommand]
    private Task ClearNotifications()
    {
        // The banner is cleared even when there are no session notes to clear.
        NotificationAttention = string.Empty;
        if (SessionNotes.Clear() is { } cleared)
        {
            // The clear time is persisted only when Clear returns one, and it is read back by
            // ReadNotesCleared on the next load.
            _main.Database.SetSetting(NotesClearedKey, cleared.Ticks.ToString(CultureInfo.InvariantCulture));
        }
        SyncNotifications();
        // Mirror to the worker's notification ring.
        return SendGame(GameAction.ClearNotifications, new(), "Bildirimleri temizle");
    }

    public ObservableCollection<NotificationKindOption> NotificationOptions { get; } = new();
    public ObservableCollection<LogFilterOption> LogFilterOptions { get; } = new();

    // Only detected events get rows.
    private void RebuildNotificationOptions()
    {
        // Null lists are normalized first, so the option rows and change handlers below can rely
        // on them.
        var bot = Settings;
        var ns = bot.Notifications ??= new NotificationSettings();
        ns.HiddenKinds ??= [];
        ns.FlashKinds ??= [];
        NotificationOptions.Clear();
        // Only detected events get option rows, and only log filters marked Available are listed.
        foreach (var info in NotificationCatalog.DetectedEvents)
        {
            NotificationOptions.Add(new NotificationKindOption(
                info,
                ns.Shows(info.Kind),
                ns.FlashKinds.Contains(info.Kind, StringComparer.Ordinal),
                OnNotificationOptionChanged));
        }

        bot = Settings;
        var logFilters = bot.LogFilters ??= new();
        LogFilterOptions.Clear();
        foreach (var info in NotificationCatalog.LogFilters.Where(i => i.Available))
        {
            LogFilterOptions.Add(new LogFilterOption(info, logFilters.Hides(info.Category), OnLogFilterOptionChanged));
        }

        // Raised by hand because the getter reads Settings, which the rebuild may have changed,
        // and then the log filters are reapplied.
        OnPropertyChanged(nameof(LogFilterHideFailures));
        ApplyLogFilters();
    }

    /// <summary>
    /// Kinds that have an option row are replaced by the rows' current state, and other kinds
    /// already stored are kept. Example: HiddenKinds [X, A], with row A shown and row B hidden,
    /// becomes [X, B].
    /// </summary>
    private void OnNotificationOptionChanged()
    {
        var bot = Settings;
        var ns = bot.Notifications ??= new NotificationSettings();
        var shown = NotificationOptions.Select(o => o.Kind).ToHashSet(StringComparer.Ordinal);
        ns.HiddenKinds = [.. (ns.HiddenKinds ?? []).Where(k => !shown.Contains(k)),
                          .. NotificationOptions.Where(o => !o.IsShown).Select(o => o.Kind)];
        ns.FlashKinds = [.. (ns.FlashKinds ?? []).Where(k => !shown.Contains(k)),
                        .. NotificationOptions.Where(o => o.IsFlash).Select(o => o.Kind)];
        SyncNotifications();
    }

    private void OnLogFilterOptionChanged(LogFilterOption option)
    {
        var bot = Settings;
        (bot.LogFilters ??= new()).Set(option.Category, option.IsOn);
        ApplyLogFilters();
    }

    public bool LogFilterHideFailures
    {
        // Reads false when LogFilters is missing, without creating it.
        get => Settings.LogFilters?.HideFailures ?? false;
        set
        {
            var bot = Settings;
            var filters = bot.LogFilters ??= new();
            // An unchanged value returns early, so there is no redundant notification or filter
            // pass.
            if (filters.HideFailures == value)
            {
                return;
            }

            filters.HideFailures = value;
            OnPropertyChanged();
            ApplyLogFilters();
        }
    }

    // ---- sohbet engelleme ----------------------

    public ObservableCollection<string> ChatBlockList { get; } = new();

    /// <summary>
    /// Copies the settings list into the bound collection. The chat filter and notifications are
    /// then reapplied, because VisibleNotifications also reads Settings.Chat.
    /// </summary>
    private void RefreshChatBlockList()
    {
        ChatBlockList.Clear();
        foreach (var entry in Settings.Chat.BlockList)
        {
            ChatBlockList.Add(entry);
        }

        ApplyChatBlockFilter();
        SyncNotifications();
    }

    /// <summary>Bir girdiyi listeye ekler (eklendiyse true); hata varsa neden.</summary>
    private bool AddBlockEntry(string entry, string what)
    {
        // The entry is trimmed before validation. The duplicate check compares trimmed entries
        // without regard to case, and the list is capped at AttackLogShown. Each rejection writes
        // its reason to ChatBlockMessage and returns false.
        entry = entry.Trim();
        var problem = ChatSettings.EntryError(entry);
        if (problem is not null)
        {
            ChatBlockMessage = "Eklenmedi: " + problem + ".";
            return false;
        }

        if (Settings.Chat.BlockList.Any(e => string.Equals(e.Trim(), entry, StringComparison.OrdinalIgnoreCase)))
        {
            ChatBlockMessage = "'" + entry + "' zaten listede.";
            return false;
        }

        if (Settings.Chat.BlockList.Count >= AttackLogShown)
        {
            ChatBlockMessage = $"Liste dolu (en çok {AttackLogShown}).";
            return false;
        }

        Settings.Chat.BlockList.Add(entry);
        RefreshChatBlockList();
        ChatBlockMessage = what + " eklendi: '" + entry + "'. Kalıcı olması için 'Ayarları Kaydet'.";
        return true;
    }

    [RelayCommand]
    private void AddChatBlock()
    {
        // The input box is cleared only on success, so rejected text stays there for editing.
        if (AddBlockEntry(NewChatBlock, "Engel"))
        {
            NewChatBlock = string.Empty;
        }
    }

    [RelayCommand]
    private void RemoveChatBlock()
    {
        // Removal goes from the settings list by value, and then the bound list is rebuilt from
        // it.
        var selected = SelectedChatBlock;
        if (selected is null)
        {
            ChatBlockMessage = "Önce listeden bir girdi seçin.";
            return;
        }

        Settings.Chat.BlockList.Remove(selected);
        RefreshChatBlockList();
        ChatBlockMessage = "Kaldırıldı: '" + selected + "'. Kalıcı olması için 'Ayarları Kaydet'.";
    }

    /// <summary>Sohbet ekranında seçili oyuncudan gelen iletiyi tam adıyla engeller.</summary>
    [RelayCommand]
    private void BlockSelectedChatSender() => BlockChatSender(SelectedChat);

    /// <summary>
    /// Rejected when there is no chat, the line is outgoing, the sender is blank, or the type code
    /// is 3 or 7.
    /// </summary>
    private void BlockChatSender(ChatView chat)
    {
        // Only a player's own incoming line names a blockable sender. The kinds that always
        // carry engine or operator text are filtered by TYPE, not by whatever name the frame
        // happened to show: GM lines, notices and the operator's own outgoing lines never
        // become a regex pattern from a click.
        var blockable = chat is not null && !chat.Outgoing && chat.Sender.Trim().Length > 0
            && chat.TypeCode is not (3 or 7);
        if (!blockable)
        {
            GameActionMessage = "Sohbet: önce gelen bir oyuncu iletisi seçin (GM, duyuru ve kendi iletiniz engellenmez).";
            return;
        }

        // The sender is regex-escaped so it matches literally; for example "a.b" is stored as
        // "a\.b". The label shows the untrimmed name.
        AddBlockEntry(System.Text.RegularExpressions.Regex.Escape(chat.Sender.Trim()), "Gönderen (" + chat.Sender + ")");
        // The outcome is copied into GameActionMessage, because the click comes from the chat
        // screen rather than the block list.
        GameActionMessage = ChatBlockMessage;
    }

    // ---- açık ayarlar yedekleri -----------------

    public ObservableCollection<SettingsBackupRow> SettingsBackups { get; } = new();
}
