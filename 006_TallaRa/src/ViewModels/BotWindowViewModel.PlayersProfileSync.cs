/*
 * Builds what the bot window shows and sends for three areas: pickup-filter rows with ground-item
 * sound alerts, the nearby-players list with its trace and party-invite commands, and syncing the
 * connection fields with an account profile changed elsewhere. Pickup rows and sounds are derived
 * from each WorldSnapshot, and sounds diff item ids against the set kept in _pickupSoundSeen.
 * Player state lives in a lazily created NearbyPlayersModel that is refreshed explicitly, and
 * every invite re-checks the latest snapshot through PlayerAbsentNow first. Profile sync is a
 * subscribe/unsubscribe pair; outside changes reload the fields only when the tab has no unsaved
 * edits, and saving merges through MergeConnectionFields.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SW = System.Windows;
using Alrorex.GameData;
using TallaRa.Data;
using TallaRa.Services;
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;
using Alrorex.Shared.Ipc;

namespace TallaRa.ViewModels;

public sealed partial class BotWindowViewModel : ObservableObject, IModuleAvailabilityHost, ISettingsImportHost
{
    /// <summary>
    /// Has two paths. When the snapshot carries PickupGround entries (which include owner ids),
    /// each one gets a full PickupFilter verdict. Otherwise it falls back to plain Item entities,
    /// which have no owner, so those rows never report Wanted. w.Character must be set. Distance is
    /// Euclidean from the character, e.g. character (10,10) and item (13,14) gives sqrt(9+16)=5,
    /// shown as "5".
    /// </summary>
    internal static IReadOnlyList<PickupGroundRow> PickupGroundRowsOf(
        PickupSettings settings, RefData refs, WorldSnapshot w)
    {
        var c = w.Character!;
        // The bag is built from inventory capacity and occupied slots, so the filter can judge
        // whether the item still fits.
        var bag = PickupBag.From(
            (int)w.InventoryCapacity,
            w.Inventory.Select(i => (i.Slot, i.ItemId, i.Amount)),
            refs.Item);
        // A missing player id becomes 0 before it is compared with owner ids.
        uint jid = w.PlayerJid ?? 0;
        var rows = new List<PickupGroundRow>();
        if (w.PickupGround.Count > 0)
        {
            // Sort order: rows with no skip reason come first (an empty or null Skip counts as
            // length 0), then higher priority, then the nearer item.
            foreach (var d in w.PickupGround.Select(v => PickupFilter.Evaluate(settings, refs.Item, bag, jid,
                    new PickupGroundItem(v.UniqueId, v.RefId, v.OwnerJid, v.Rarity, Math.Sqrt(Math.Pow(v.X - c.X, 2) + Math.Pow(v.Y - c.Y, 2)))))
                .OrderBy(x => x.Skip?.Length ?? 0).ThenByDescending(x => x.Priority).ThenBy(x => x.Item.Distance))
                rows.Add(new PickupGroundRow(d.Item.UniqueId, d.Name, d.Ref?.Icon ?? string.Empty,
                    $"{d.Item.Distance:0}", d.OwnershipText, DecisionText(d), d.Wanted));
            return rows;
        }
        // Fallback path: without ownership data only the rule status can be told, not a real
        // decision.
        foreach (var e in w.Entities.Where(e => e.Kind == "Item"))
        {
            var item = refs.Item(e.RefId);
            var rule = PickupFilter.RuleFor(settings, e.RefId, item);
            // Gold depends only on the PickupGold switch; other items depend on whether a rule
            // exists. Neither branch promises a pickup.
            string decision = item is { IsGold: true } ? (settings.PickupGold
                ? "altın: sahiplik bilinmeden karar verilmez" : "alınmaz: altın toplama kapalı")
                : rule.Wanted ? $"kural var ({rule.SourceText}); sahiplik bilinmeden karar verilmez" : "alınmaz: kuralı yok";
            rows.Add(new PickupGroundRow(e.UniqueId, item?.Name ?? e.Name, item?.Icon ?? string.Empty,
                $"{Math.Sqrt(Math.Pow(e.X - c.X, 2) + Math.Pow(e.Y - c.Y, 2)):0}",
                "bilinmiyor (görüntüde sahip kimliği yok)", decision, false));
        }
        return rows;
    }

    /// <summary>
    /// Formats one verdict. A skipped item shows its Skip reason. A wanted item shows who takes it,
    /// the priority only when above 0, and the source (gold or the rule's SourceText), plus any
    /// character block. Example: not pet, priority 2, source "X", no block gives "alınır:
    /// karakterle, öncelik 2 (X)".
    /// </summary>
    internal static string DecisionText(PickupVerdict d)
    {
        if (!d.Wanted)
            return $"alınmaz: {d.Skip}";
        string side = d.WantsPet
            ? (d.CharacterAllowed ? "pet tercihli, pet alamazsa karakter" : "pet ile (pet alamazsa Pet › Toplama 'pet yokken karakterle topla'ya göre)")
            : "karakterle";
        string block = d.CharacterBlock is { } b ? $"; karakter şimdi alamaz: {b}" : string.Empty;
        return $"alınır: {side}{(d.Priority > 0 ? $", öncelik {d.Priority}" : string.Empty)} ({(d.IsGold ? "altın" : d.Rule.SourceText)}){block}";
    }

    /// <summary>
    /// Sends one sound request per newly appeared item that has a Sound rule. The monitor may
    /// return null, which leaves SoundMessage untouched. With several hits the last non-null
    /// verdict is what stays shown.
    /// </summary>
    private void ObservePickupSounds(WorldSnapshot world)
    {
        if (world == null)
            return;
        foreach (string name in PickupSoundItems(world))
        {
            string? verdict = _soundMonitor.Play(Settings.Sound, new SoundHit(SoundEvent.ItemOnGround,
                $"Toplama Filtresi 'Ses': {name} yerde", name));
            if (verdict != null)
                SoundMessage = $"{DateTime.Now:HH:mm:ss} {verdict}";
        }
    }

    /// <summary>
    /// Diffs item ids against the previous call. While no character is present the seen set is
    /// cleared. The first call after a character appears only seeds the set, so items already on
    /// the ground stay silent. Example: seen {1,2}, current {2,3}: only 3 is checked, and the set
    /// becomes {2,3}.
    /// </summary>
    internal IReadOnlyList<string> PickupSoundItems(WorldSnapshot world)
    {
        var items = world.Entities.Where(e => e.Kind == "Item").ToList();
        var current = items.Select(e => e.UniqueId).ToHashSet();
        if (_pickupSoundSeen == null || world.Character == null)
        {
            _pickupSoundSeen = world.Character == null ? null : current;
            return Array.Empty<string>();
        }
        var sounds = new List<string>();
        foreach (var e in items.Where(e => !_pickupSoundSeen.Contains(e.UniqueId)))
        {
            // The first rule whose ItemId equals the entity's RefId decides. The rule's name is
            // used unless it is empty.
            var rule = Settings.Pickup.Rules.FirstOrDefault(r => r.ItemId == e.RefId);
            if (rule is { Sound: true })
                sounds.Add(rule.Name.Length > 0 ? rule.Name : e.Name);
        }
        // The set is replaced, not merged, so an item that leaves and comes back counts as new and
        // sounds again.
        _pickupSoundSeen = current;
        return sounds;
    }

    // ONLINE OYUNCU: listenin satırı, seçili panel, "seçili olanı izle" tümü bu
    // tek gene bakar (NearbyPlayersModel).
    private NearbyPlayersModel Nearby
    {
        get
        {
            // Created on first use. Without a running Application (for example under tests) the
            // current thread's dispatcher is used instead.
            if (_nearby == null)
            {
                var dispatcher = SW.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
                // Icons load on the thread pool and UI updates go through BeginInvoke. The tooltip
                // lambdas read the sample refs and directory at call time, so seeding a sample
                // later still redirects tooltips.
                _nearby = new NearbyPlayersModel(
                    new PlayerEquipmentPanel(
                        path => Task.Run<System.Windows.Media.ImageSource?>(() => ItemIcons.Get(path)),
                        action => dispatcher.BeginInvoke(action),
                        new ItemTooltipSourceProvider(
                            () => _sampleTooltipRefs ?? _refs,
                            () => _sampleTooltipRefs is { } r ? Task.FromResult(r) : RefsAsync(),
                            () => _sampleTooltipDirectory ?? SilkroadDirectory)));
            }
            return _nearby;
        }
    }

    /// <summary>
    /// Reading any of these properties creates the model if it does not exist yet.
    /// </summary>
    public SnapshotCollection<PlayerRow> PlayerItems => Nearby.Rows;
    public PlayerEquipmentPanel PlayerPanel => Nearby.Panel;
    internal NearbyPlayersModel PlayersModelForTests => Nearby;

    // Davet penceresindeki SW.MessageBox'a bağlıdır; test bunu yerine takar.
    internal Func<string, bool>? PlayerInviteAskForTests { get; set; }

    public PlayerRow? SelectedPlayer
    {
        get => Nearby.SelectedRow;
        set
        {
            // Seçilen satırlar yeniden kurulduğunda Nearby bunu çağırıyor; o
            // durumda zaten seçiliyiz, setter'ı yeniden çalıştırmak geri döngü.
            var list = Nearby;
            // ReferenceEquals also skips reselecting the same row, which avoids a redundant change
            // notification.
            if (list.Syncing || ReferenceEquals(list.SelectedRow, value))
                return;
            list.Select(value);
            OnPropertyChanged(nameof(SelectedPlayer));
        }
    }

    // Takip edilen oyuncunun konumu; görünmüyorsa "—".
    public string TracePositionText
    {
        get
        {
            // The first Player entity whose name matches the trace name, ignoring case, wins. With
            // no match and a non-empty name, that name is quoted as not visible.
            var entity = World?.Entities.FirstOrDefault(e => e.Kind == "Player"
                && string.Equals(e.Name, Settings.Trace.Name, StringComparison.OrdinalIgnoreCase));
            return entity == null
                ? $"Takip X: —  Y: — {(Settings.Trace.Name.Length > 0 ? $"('{Settings.Trace.Name}' görünmüyor)" : string.Empty)}"
                : $"Takip X: {entity.X:0.0}  Y: {entity.Y:0.0}";
        }
    }

    [RelayCommand]
    private void UseSelectedForTrace()
    {
        // The trace name is changed in place inside Settings, so both dependent properties are
        // raised by hand.
        if (SelectedPlayer is { } p) { Settings.Trace.Name = p.Name; OnPropertyChanged(nameof(Settings)); OnPropertyChanged(nameof(TracePositionText)); }
        else GameActionMessage = "Önce listeden görünen bir oyuncu seçin.";
    }
    [RelayCommand]
    private async Task StartTrace()
    {
        // A whitespace-only name counts as empty.
        if (Settings.Trace.Name.Trim().Length == 0)
        {
            GameActionMessage = "Takip: önce listeden oyuncu seçip 'Takip edilecek yap'.";
            return;
        }
        // Follow is sent with the whole Settings. Acceptance only means the command went out; the
        // outcome shows up in the bot status.
        var ack = await _main.Hub.SendBotAsync(Row.Profile, BotAction.Follow, Settings,
            CommandOrigin.BotButton("Oyuncular › Takip Başlat"));
        GameActionMessage = ack.Accepted ? $"Takip başlatma gönderildi ({Settings.Trace.Name}); sonuç bot durumunda." : $"Takip: {ack.Message}";
    }
    [RelayCommand]
    private async Task StopTrace()
    {
        // Stop needs no settings payload, so null is sent.
        var ack = await _main.Hub.SendBotAsync(Row.Profile, BotAction.Stop, null,
            CommandOrigin.BotButton("Oyuncular › Takip Durdur"));
        GameActionMessage = ack.Accepted ? "Takip durdurma gönderildi." : $"Takip durdurulamadı: {ack.Message}";
    }
    [RelayCommand]
    private Task InviteSelectedPlayer()
    {
        // Checks run in order: a selection exists, the player is still present in the latest
        // snapshot, the user confirms, and only then is anything sent.
        if (SelectedPlayer is not { } player)
        {
            GameActionMessage = "Önce listeden görünen bir oyuncu seçin.";
            return Task.CompletedTask;
        }
        if (PlayerAbsentNow(player) is { } problem)
        {
            // The reason goes to both messages, so it also shows in the players section.
            GameActionMessage = PlayersNotice = $"Davet gönderilmedi: {problem}.";
            return Task.CompletedTask;
        }
        string text = $"'{player.Name}' partiye davet edilecek (oyuncuya davet penceresi gider). Gönderilsin mi?";
        // The test hook replaces the MessageBox. The dialog's default button is No.
        bool confirmed = PlayerInviteAskForTests is not { } ask
            ? SW.MessageBox.Show(text, "Parti daveti", SW.MessageBoxButton.YesNo, SW.MessageBoxImage.Question, SW.MessageBoxResult.No) == SW.MessageBoxResult.Yes
            : ask(text);
        if (!confirmed)
            return Task.CompletedTask;
        // Party options are packed as bits, exp 1, item 2, invite 4. Example: exp shared plus
        // anyone-can-invite gives 1|4 = 5.
        var party = (byte)(
            (Settings.Party.ExpShared ? 1 : 0)
            | (Settings.Party.ItemShared ? 2 : 0)
            | (Settings.Party.AnyoneCanInvite ? 4 : 0));
        return SendGame(GameAction.InviteParty,
            new GameActionArgs { TargetId = player.UniqueId, PartyType = party },
            $"Parti daveti: {player.Name}");
    }

    // Kimlik son görüntüde yoksa ya da artık başka bir adı taşıyorsa oyuncu
    // "burada yok" sayılır.
    internal string? PlayerAbsentNow(PlayerRow p)
    {
        // Returns null when the player is present; otherwise returns the first problem found. The
        // session key is compared with the one Nearby recorded at its last refresh. Matching by
        // UniqueId and then by exact name catches an id that now belongs to someone else.
        var world = World;
        if (NearbyPlayersModel.SnapshotProblem(world) is { } problem)
            return problem;
        var now = world!;
        if (!string.Equals(NearbyPlayersModel.SessionKeyOf(now.Character), Nearby.SessionKey, StringComparison.Ordinal))
            return "oturum değişti; listeyi Yenile ile güncelleyin";
        return now.Entities.FirstOrDefault(e => e.UniqueId == p.UniqueId && e.Kind == "Player") is not { } entity
            ? $"'{p.Name}' son Worker görüntüsünde görünmüyor (liste {PlayersClock(_playersRefreshedUtc)} verisi); listeyi Yenile ile güncelleyin"
            : !string.Equals(entity.Name, p.Name, StringComparison.Ordinal)
                ? $"bu kimlikte artık '{entity.Name}' var (listede '{p.Name}'); listeyi Yenile ile güncelleyin"
                : null;
    }

    [RelayCommand]
    private void RefreshPlayers()
    {
        RefreshPlayerList();
    }

    private void RefreshPlayerList()
    {
        // Sample mode reads the seeded sample world instead of the live one.
        var world = _playersSample ? _playersSampleWorld! : World!;
        var outcome = Nearby.Refresh(world);
        // On a problem the previous list stays, and the notice gives the age of the data shown, or
        // says no list was ever built.
        if (outcome.Problem is { } problem)
        {
            PlayersNotice = $"Yenile: {problem} — " + (_playersRefreshedUtc is { } stale
                ? $"liste güncellenmedi (gösterilen liste {PlayersClock(stale)} verisi)."
                : "liste kurulamadı.");
            OnPropertyChanged(nameof(PlayersSummary));
            return;
        }
        // The refresh time is the snapshot's own Utc, not the moment of the click.
        _playersRefreshedUtc = world.Utc;
        UiStats.List("oyuncular", outcome.Sync);
        // The notice is cleared when the selection survived the refresh.
        PlayersNotice = outcome.Selection switch
        {
            PlayerSelectionChange.Missing => $"Seçili oyuncu '{outcome.PreviousName}' yeni listede yok; seçim kaldırıldı.",
            PlayerSelectionChange.Session => $"Oturum değişti: liste yeni oturumdan kuruldu; önceki seçim ('{outcome.PreviousName}') kaldırıldı.",
            _ => string.Empty,
        };
        OnPropertyChanged(nameof(SelectedPlayer));
        OnPropertyChanged(nameof(PlayersSummary));
    }
    /// <summary>
    /// Shows local time as HH:mm:ss in invariant culture; null gives "—".
    /// </summary>
    private static string PlayersClock(DateTime? utc) => utc?.ToLocalTime()
        .ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) ?? "—";
    /// <summary>
    /// Precedence: sample mode first, then the last refresh, then why no list exists yet.
    /// </summary>
    public string PlayersSummary
    {
        get
        {
            if (_playersSample)
                return $"Görünen oyuncu: {PlayerItems.Count} (örnek)";
            if (_playersRefreshedUtc is { } refreshed)
                return $"Son yenileme: {PlayersClock(refreshed)} · {PlayerItems.Count} oyuncu";
            return NearbyPlayersModel.SnapshotProblem(World) is { } problem
                ? $"Liste henüz kurulmadı: {problem}."
                : "Liste henüz kurulmadı.";
        }
    }

    public string? PlayersNotice { get => _playersNotice; private set => SetProperty(ref _playersNotice, value); }
    internal async Task<string> SeedPlayersScreenshotAsync(string? realClientDirectory = null)
    {
        // A real client directory containing Media.pk2 is required; without it nothing changes.
        if (realClientDirectory == null || !File.Exists(Path.Combine(realClientDirectory, "Media.pk2")))
            return "örnek yok (gerçek Media.pk2 bulunamadı)";
        var refs = await Task.Run(() => RefData.LoadFrom(realClientDirectory));
        ItemIcons.Use(realClientDirectory);
        // These fields are what the tooltip provider lambdas in Nearby prefer over the live refs
        // and directory.
        _sampleTooltipRefs = refs;
        _sampleTooltipDirectory = realClientDirectory;
        await ItemDetails.LoadAsync(realClientDirectory);
        var sample = PlayerEquipmentSample.Build(refs);
        // Sample mode makes RefreshPlayerList and PlayersSummary use the sample world.
        _playersSample = true;
        _playersSampleWorld = sample.World;
        var list = Nearby;
        RefreshPlayerList();
        // Selects the first row with equipment so the panel has slots to fill; with none, the
        // selection becomes null.
        list.Select(list.Rows.FirstOrDefault(row => row.Entity.EquipmentItems.Count > 0));
        OnPropertyChanged(nameof(SelectedPlayer));
        OnPropertyChanged(nameof(PlayersSummary));
        // Simge çözümü arka planda sürüyor; çekim anında "bekliyor" gibi
        // geçici bir durum görünmesin diye sabit bekleme yerine gelmesini bekle.
        await Task.WhenAny(list.Panel.IconsSettled(), Task.Delay(TimeSpan.FromSeconds(5)));
        // Yielding at Background priority lets queued dispatcher work, such as icon updates posted
        // via BeginInvoke, run before the slots are counted.
        await Dispatcher.Yield(DispatcherPriority.Background);
        var slots = list.Panel.Slots;
        // The result summarizes the list size and the counts of slot and icon states for the
        // selected player, plus any item codes not found in Media.pk2.
        return $"örnek (kaydedilmez, oyuna gönderilmez; eşyalar gerçek Media.pk2 kimlikleri): {list.Rows.Count} oyuncu; seçili '{list.SelectedRow?.Name}': "
            + $"dolu {slots.Count(x => x.State == PlayerSlotState.Filled)}, boş {slots.Count(x => x.State == PlayerSlotState.Empty)}, bilgi gelmedi {slots.Count(x => x.State == PlayerSlotState.NotSent)}, "
            + $"belirsiz {slots.Count(x => x.State == PlayerSlotState.Uncertain)}, yuvasız {list.Panel.Others.Count}; simge yüklendi {slots.Count(x => x.Image != null)}, "
            + $"bulunamadı {slots.Count(x => x.IconMissing)}, bekliyor {slots.Count(x => x.IconLoading)}"
            + (sample.MissingCodes.Count > 0 ? $"; Media.pk2'de olmayan kod: {string.Join(", ", sample.MissingCodes)}" : string.Empty);
    }
    /// <summary>
    /// Only in sample mode, and only the weapon slot's tooltip.
    /// </summary>
    internal ItemTooltipModel? PlayersTooltipSample() => _playersSample
        ? Nearby.Panel.Weapon.Tooltip
        : null;
    private void RaisePlayersSection()
    {
        // The list builds itself once, on the first visit with a usable snapshot; after that it
        // changes only through RefreshPlayers.
        if (!_playersSample && _playersRefreshedUtc == null)
        {
            if (NearbyPlayersModel.SnapshotProblem(World) == null)
                RefreshPlayerList();
            else
                OnPropertyChanged(nameof(PlayersSummary));
        }
        OnPropertyChanged(nameof(TracePositionText));
    }

    /// <summary>
    /// Computed lazily once; RefreshStatCycle recomputes it and raises the change only when the
    /// text actually differs.
    /// </summary>
    public string StatCycleText => _statCycleText ??= ComputeStatCycleText();

    private void RefreshStatCycle()
    {
        string next = ComputeStatCycleText();
        if (next == _statCycleText)
            return;
        _statCycleText = next;
        OnPropertyChanged(nameof(StatCycleText));
    }

    // Sekmedeki bağlantı alanları yüklenen profilden farklıysa ya da bir parola
    // girildiyse kaydedilmemiş değişiklik vardır.
    internal bool ConnectionFieldsDirty => _fieldsFrom is { } loaded
        && (WindowFields != FieldsOf(loaded) || !string.IsNullOrEmpty(NewPassword)
            || !string.IsNullOrEmpty(NewSecondaryPassword) || !string.IsNullOrEmpty(NewProxyPassword));

    /// <summary>
    /// The proxy counts as enabled whenever its kind is not None. The result is compared with
    /// WindowFields using != to detect edits.
    /// </summary>
    internal static ConnectionFields FieldsOf(ProfileRecord p) => new(p.Username, p.ServerName,
        p.CharacterName, p.SilkroadDirectory, p.DivisionIndex,
        ProxyFields.Of(p.ProxyKind != ProxyKind.None, p.ProxyHost, p.ProxyPort, p.ProxyUser),
        p.ReloginEnabled, p.ReloginBaseSeconds, p.ReloginMaxDelaySeconds,
        p.ReloginMaxAttempts, p.KeepAliveSeconds);

    /// <summary>
    /// Built from the tab's bound properties in the same field order as FieldsOf, so the two can be
    /// compared directly.
    /// </summary>
    private ConnectionFields WindowFields => new(Username, ServerName, CharacterName,
        SilkroadDirectory, DivisionIndex,
        ProxyFields.Of(UseProxy, ProxyHost, ProxyPort, ProxyUser),
        ReloginEnabled, ReloginBase, ReloginMax, ReloginAttempts, KeepAlive);

    // Profil bu sekme açıkken başka yerden değiştirilirse alanlar, kaydedilmemiş
    // değişiklik yoksa kendiliğinden yenilenir; varsa yalnız uyarı gösterilir.
    private void OnRowProfileChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // _savingProfile: kendi kaydımızın Row.Profile değişikliği buraya geri
        // gelir; onu dışarıdan gelmiş saymayız.
        if (_detached || _savingProfile || e.PropertyName is not (null or "" or nameof(AccountRowViewModel.Profile))
            || ReferenceEquals(Row.Profile, _fieldsFrom) || _fieldsFrom is not { } loaded)
            return;
        // Reaching this point means a Profile or all-properties notification arrived, the tab is
        // attached and not saving, and the profile reference differs from the loaded baseline.
        var incoming = Row.Profile;
        // When neither the connection fields nor the proxy differ, only the baseline reference is
        // replaced (else branch). Later ReferenceEquals checks and merges then use the newest
        // record.
        if (FieldsOf(incoming) != FieldsOf(loaded) || ProxyChangedElsewhere(loaded, incoming))
        {
            if (ConnectionFieldsDirty)
            {
                SaveMessage = "Not: hesap profili başka yerden (hesap paneli) güncellendi. Bu sekmede kaydedilmemiş değişiklik olduğu için alanlar yenilenmedi; kaydederken yalnız burada değiştirdiğiniz alanlar yazılır.";
                return;
            }
            LoadProfileFields(incoming);
            SaveMessage = $"Profil başka yerden güncellendi; alanlar yenilendi ({DateTime.Now:HH:mm:ss}).";
        }
        else _fieldsFrom = incoming; // bağlantı alanları aynı: yeni başvuru, aynı içerik
    }

    /// <summary>
    /// True when the tab's proxy fields differ from the loaded profile, or when a proxy is enabled
    /// and a new proxy password was typed.
    /// </summary>
    private bool ProxyEditedHere(ProfileRecord loaded)
        => ProxyFields.Of(UseProxy, ProxyHost, ProxyPort, ProxyUser) != FieldsOf(loaded).Proxy
            || UseProxy && !string.IsNullOrEmpty(NewProxyPassword);

    // Proxy türü, alanları ya da korunan parolası başka yerde değiştiyse true.
    private static bool ProxyChangedElsewhere(ProfileRecord loaded, ProfileRecord current)
        => loaded.ProxyKind != current.ProxyKind
            || FieldsOf(loaded).Proxy != FieldsOf(current).Proxy
            || !(loaded.ProxyPasswordProtected ?? []).AsSpan().SequenceEqual(current.ProxyPasswordProtected ?? []);

    // Sekmedeki alanlar yüklenen profile göre güncel profille birleştirilir;
    // proxy yalnız bu sekmede düzenlendiyse yazılır.
    internal ProfileRecord MergeConnectionFields(ProfileRecord loaded, ProfileRecord current)
    {
        // Each field goes through MergeField with the tab value, the loaded value and the current
        // value.
        var baseF = FieldsOf(loaded);
        // Computed once because it sets both the clamped base and the floor of the max delay.
        // Example: with a clamped base of 30 and a larger ReloginMaxMax, a max delay of 10 becomes
        // 30.
        int relBase = MergeField(ReloginBase, baseF.ReloginBase, current.ReloginBaseSeconds);
        var merged = current with
        {
            Username = MergeField(Username, baseF.Username, current.Username).Trim(),
            ServerName = MergeField(ServerName, baseF.ServerName, current.ServerName).Trim(),
            CharacterName = MergeField(CharacterName, baseF.CharacterName, current.CharacterName).Trim(),
            SilkroadDirectory = MergeField(SilkroadDirectory, baseF.SilkroadDirectory, current.SilkroadDirectory).Trim(),
            DivisionIndex = Math.Max(0, MergeField(DivisionIndex, baseF.DivisionIndex, current.DivisionIndex)),
            ReloginEnabled = MergeField(ReloginEnabled, baseF.ReloginEnabled, current.ReloginEnabled),
            ReloginBaseSeconds = Math.Clamp(relBase, AccountFormLogic.ReloginBaseMin, AccountFormLogic.ReloginBaseMax),
            ReloginMaxDelaySeconds = Math.Clamp(MergeField(ReloginMax, baseF.ReloginMax, current.ReloginMaxDelaySeconds),
                Math.Max(1, Math.Clamp(relBase, AccountFormLogic.ReloginBaseMin, AccountFormLogic.ReloginBaseMax)), AccountFormLogic.ReloginMaxMax),
            ReloginMaxAttempts = Math.Clamp(MergeField(ReloginAttempts, baseF.ReloginAttempts, current.ReloginMaxAttempts), AccountFormLogic.AttemptsMin, AccountFormLogic.AttemptsMax),
            KeepAliveSeconds = Math.Clamp(MergeField(KeepAlive, baseF.KeepAlive, current.KeepAliveSeconds), AccountFormLogic.KeepAliveMin, DiagnosticsSeconds),
        };
        // When the proxy was not edited here, the current profile's proxy is kept as is, including
        // changes made elsewhere. When enabled, the kind is always Socks5, and a blank user
        // becomes null.
        if (ProxyEditedHere(loaded))
        {
            merged = merged with
            {
                ProxyKind = UseProxy ? ProxyKind.Socks5 : ProxyKind.None,
                ProxyHost = UseProxy ? ProxyHost.Trim() : string.Empty,
                ProxyPort = UseProxy ? ProxyPort : 0,
                ProxyUser = UseProxy && !string.IsNullOrWhiteSpace(ProxyUser) ? ProxyUser.Trim() : null,
            };
            // Disabling the proxy drops the stored protected password. Enabling it keeps the
            // current one, because a new password is not written here.
            if (!UseProxy)
                merged = merged with { ProxyPasswordProtected = null };
        }
        return merged;
    }

    private void AttachProfileSync()
    {
        // Must be paired with DetachProfileSync. LoginAutomationSaved is static, so a remaining
        // handler keeps this instance reachable and still reacting.
        Row.PropertyChanged += OnRowProfileChanged;
        AccountEditViewModel.LoginAutomationSaved += OnPanelLoginAutomationSaved;
    }

    private void DetachProfileSync()
    {
        Row.PropertyChanged -= OnRowProfileChanged;
        AccountEditViewModel.LoginAutomationSaved -= OnPanelLoginAutomationSaved;
    }

    // Hesap panelinde kaydedilen giriş sonrası seçenekler bu sekmenin
    // ayarlarına da alınır.
    private void OnPanelLoginAutomationSaved(Guid profileId, LoginAutomation login)
    {
        // Ignores other profiles, a detached tab, and settings that are already equal.
        if (_detached || profileId != Row.Id || Settings.Login == login)
            return;
        // An empty with copies the record, so this tab holds its own instance rather than the
        // panel's.
        Settings.Login = login with { };
        OnPropertyChanged(nameof(Settings));
        SettingsMessage = $"Giriş sonrası seçenekler hesap panelinden güncellendi ({DateTime.Now:HH:mm:ss}); kayıtlı ayara zaten yazıldı.";
    }
}
