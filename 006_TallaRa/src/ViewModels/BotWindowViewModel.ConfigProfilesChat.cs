/*
 * Handles four jobs for the bot window: undoing an automatic configuration or a profile load,
 * managing named settings profiles stored as JSON files in a folder per bot row, wiring up the
 * chat section, and exposing the state of the condition-rule builder. Each profile command
 * validates the name, then reads, writes, moves or deletes a file, and then calls
 * AfterProfileFilesChanged to refresh the list, embed condition profiles and rebuild the condition
 * rows. Loading a profile replaces Settings only in memory and records the previous JSON through
 * RememberUndo; UndoAutoConfig later restores that JSON and saves again only if the applied state
 * had reached the database. InitChat must run before ChatBoard or ChatSender are read, and a
 * dispatcher timer ticks the sender only while it has pending items.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Alrorex.GameData;
using TallaRa.ViewModels.Chat;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;
using Alrorex.Shared.Ipc;
namespace TallaRa.ViewModels
{
    public sealed partial class BotWindowViewModel
    {
        /// <summary>
        /// Returns to the settings captured before the last auto-configuration or profile load. It
        /// needs two snapshots: _undoJson is the state to restore, and _appliedJson is the state
        /// the change produced, which is used both to detect later edits and to tell whether the
        /// change was saved.
        /// </summary>
        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private async Task UndoAutoConfig()
        {
            if (_undoJson is null || _appliedJson is null)
            {
                AutoConfigMessage = "Geri alınacak işlem yok."; return;
            }
            // When the current settings no longer match the applied snapshot, the user has edited
            // them since the change, so undoing would discard those edits too. The user is asked
            // to confirm first, and the comparison goes through Comparable on both sides.
            if (Comparable(Settings.ToJson()) != Comparable(_appliedJson)
                && !ConfigConfirm(_undoWhat + " sonrası yapılan değişiklikler de geri alınacak. Devam edilsin mi?", "Geri al"))
                return;
            // Parsing comes before ClearUndo, so a failed parse leaves both the undo snapshots and
            // the current settings untouched.
            if (!BotSettings.TryFromJson(_undoJson, out var previous, out var reason))
            {
                AutoConfigMessage = $"Geri alınamadı: {reason}."; return;
            }
            // The label is read before ClearUndo runs, and a null label falls back to a generic
            // word.
            var what = _undoWhat ?? "İşlem";
            // If the database JSON for this row equals the applied snapshot, the change had been
            // saved. The restored settings are then saved as well, so the database does not keep
            // the undone state.
            var wasSaved = Comparable(_main.Database.GetBotSettingsJson(Row.Id)) == Comparable(_appliedJson);
            ClearUndo();
            // Everything derived from the old settings is then refreshed or discarded: lists,
            // selection, auto-config rows, the pending change list and the auto plan.
            Settings = previous;
            RefreshLists();
            NotifyAutoConfigSelection();
            RefreshAutoConfigSettingsRows();
            AutoConfigChanges.Clear();
            _autoPlan = null;
            if (wasSaved)
            {
                await SaveSettings();
                AutoConfigMessage = what + " geri alındı ve kaydedildi. " + SettingsMessage;
            }
            else
            {
                AutoConfigMessage = what + " geri alındı (kaydedilmemişti; çalışan oturum etkilenmedi).";
            }
            // The result is mirrored to the profile panel because undo also covers profile loads.
            ConfigProfileMessage = AutoConfigMessage;
        }

        /// <summary>
        /// Holds the profile names found on disk and is refilled by RefreshConfigProfiles.
        /// </summary>
        public ObservableCollection<string> ConfigProfiles { get; } = new();
        /// <summary>Geçerli ayarlarla seçili profilin farkı (önizleme) — yükleme/kaydetmeden önce karar için.</summary>
        public ObservableCollection<string> ConfigProfileDiff { get; } = new();

        /// <summary>
        /// Gives one folder per bot row, named by the row Guid in "N" format (32 hex digits, no
        /// hyphens), under manager/profiles in the application root.
        /// </summary>
        private string ProfilesDir => System.IO.Path.Combine(Alrorex.Shared.AppPaths.Root, "manager", "profiles",
            Row.Id.ToString("N"));

        /// <summary>Diske yazılamayacak ya da aslında başka dosyayı işaret eden bir ad (geçersiz karakter,
        /// baştaki/sondaki boşluk, sondaki nokta — Windows onu atar, aygıt adları CON/NUL/COM…).</summary>
        internal static bool ValidProfileName(string name)
        {
            // An empty name or one longer than 40 characters fails here. The name must then
            // contain no invalid file-name characters, have no surrounding whitespace and no
            // trailing dot, and the part before its first dot must not be in ReservedNames, so
            // "NUL.backup" is checked as "NUL".
            if (name.Length is 0 or > 40) return false;
            return name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0 && name.Trim() == name
                && !name.EndsWith('.') && !ReservedNames.Contains(name.Split('.')[0]);
        }

        /// <summary>
        /// Returns null for an invalid name, and callers treat that null as "no usable profile"; a
        /// valid name such as "farm" maps to farm.json in ProfilesDir.
        /// </summary>
        private string ProfilePath(string name) => ValidProfileName(name)
            ? System.IO.Path.Combine(ProfilesDir, name + ".json") : null;

        /// <summary>Diskteki profil adları.</summary>
        private IEnumerable<string> ProfileNamesOnDisk()
        {
            // A missing folder yields an empty list instead of an exception; the folder is only
            // created when the first profile is saved.
            if (!System.IO.Directory.Exists(ProfilesDir)) return new List<string>();
            // Names are the file names without ".json", sorted case-insensitively in the current
            // culture. A file whose name fails ValidProfileName is still listed, but ProfilePath
            // gives null for it, so commands on it report that no profile is selected.
            return System.IO.Directory.EnumerateFiles(ProfilesDir, "*.json")
                .Select(f => System.IO.Path.GetFileNameWithoutExtension(f))
                .OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>Profil kaydı: taksi kapatılır, yerel canlı deneme ve koşul profilleri çıkarılır.</summary>
        private string ProfileJson()
        {
            // Works on a copy made by round-tripping through JSON, so the live Settings are never
            // altered by saving.
            var s = BotSettings.FromJson(Settings.ToJson());
            // Condition profiles and the live-test settings are left out of the file, and
            // PrepareLoadedProfile puts the current ones back on load; the taxi setting is not
            // restored that way.
            s.Conditions.Profiles = new Dictionary<string, string>();
            s.LiveTest = new LiveTestSettings();
            DisableTaxi(s);
            return s.ToJson();
        }

        /// <summary>Profil dosyaları değişince: liste, koşul profillerinin gömülmesi ve koşul satırları.</summary>
        private void AfterProfileFilesChanged()
        {
            // The list is refreshed first, then condition profiles are embedded, and the rows are
            // built last so they reflect the conditions as they stand after embedding.
            RefreshConfigProfiles();
            var embedded = EmbedConditionProfiles();
            RebuildConditionRows();
            // Appends to the message the caller has just set, so callers must set
            // ConfigProfileMessage before calling this method.
            if (embedded.Count > 0) ConfigProfileMessage += " Koşullar: " + string.Join("; ", embedded) + ".";
        }

        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private void RefreshConfigProfiles()
        {
            // The previous selection is kept only if a profile with that exact name is still
            // listed; otherwise the selection is cleared.
            var selected = SelectedConfigProfile;
            ConfigProfiles.Clear();
            foreach (var name in ProfileNamesOnDisk()) ConfigProfiles.Add(name);
            SelectedConfigProfile = selected is not null && ConfigProfiles.Contains(selected) ? selected : null;
        }

        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private void SaveConfigProfile()
        {
            // The name is trimmed before validation, so " farm " is saved as "farm" instead of
            // being rejected for its surrounding spaces.
            var name = NewConfigProfileName.Trim();
            var path = ProfilePath(name);
            if (path is null)
            {
                ConfigProfileMessage = AutoConfigMessage = "Profil adı 1–40 karakter olmalı; dosya adında geçersiz karakter, sondaki nokta ya da aygıt adı (CON, NUL…) olamaz.";
                return;
            }
            // Never overwrites an existing file; overwriting goes through UpdateConfigProfile,
            // which asks for confirmation.
            if (System.IO.File.Exists(path))
            {
                ConfigProfileMessage = AutoConfigMessage = $"'{name}' adlı profil zaten var: üzerine yazmak için listeden seçip 'Seçiliyi güncelle'.";
                return;
            }
            System.IO.Directory.CreateDirectory(ProfilesDir);
            System.IO.File.WriteAllText(path, ProfileJson());
            ConfigProfileMessage = AutoConfigMessage = $"Geçerli ayarlar '{name}' profiline kaydedildi.";
            AfterProfileFilesChanged();
            // Selected after AfterProfileFilesChanged, once the new name is in ConfigProfiles.
            SelectedConfigProfile = name;
        }

        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private void UpdateConfigProfile()
        {
            // Binds both the selection and its path; a selected name that fails validation is
            // treated the same as having no selection.
            if (SelectedConfigProfile is not { } selected || ProfilePath(selected) is not { } path)
            {
                ConfigProfileMessage = "Önce listeden bir profil seçin."; return;
            }
            if (!ConfigConfirm("'" + selected + "' profilinin üzerine geçerli ayarlar yazılsın mı?", "Profil")) return;
            // Writes the same stripped JSON that SaveConfigProfile produces, so saved and updated
            // profiles have the same shape.
            System.IO.File.WriteAllText(path, ProfileJson());
            ConfigProfileMessage = AutoConfigMessage = $"'{selected}' profili geçerli ayarlarla güncellendi.";
            AfterProfileFilesChanged();
            SelectedConfigProfile = selected;
        }

        /// <summary>Seçili profilin geçerli ayardan farkına bakar (yalnız gösterir; hiçbir şeyi değiştirmez).</summary>
        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private void PreviewConfigProfile()
        {
            // The diff is cleared first, so a failed preview never leaves an older list on screen.
            ConfigProfileDiff.Clear();
            var selected = SelectedConfigProfile;
            var path = selected is null ? null : ProfilePath(selected);
            if (path is null || !System.IO.File.Exists(path))
            {
                ConfigProfileMessage = "Önce listeden bir profil seçin."; return;
            }
            if (!BotSettings.TryFromJson(System.IO.File.ReadAllText(path), out var profile, out var reason))
            {
                ConfigProfileMessage = $"'{selected}' profili okunamadı: {reason}."; return;
            }
            // The current live-test settings and condition profiles are put into the profile
            // before the diff, exactly as a real load does, so they never show up as differences.
            PrepareLoadedProfile(profile);
            // Each entry of the diff is one changed section, and only its title is shown.
            var changes = SettingsSections.Diff(Settings, profile);
            foreach (var change in changes) ConfigProfileDiff.Add(change.Title);
            ConfigProfileMessage = changes.Count == 0
                ? $"'{selected}' profili geçerli ayarlarla aynı."
                : $"'{selected}' yüklenirse {changes.Count} bölüm değişir (ayarlar henüz değişmedi).";
        }

        /// <summary>
        /// Shared by preview and load so that both work on the same adjusted profile.
        /// </summary>
        private void PrepareLoadedProfile(BotSettings profile)
        {
            // Profil dosyasına yerel canlı deneme ve koşul profilleri girmez: geçerli ayarınkiler korunur.
            profile.LiveTest = Settings.LiveTest;
            profile.Conditions.Profiles = Settings.Conditions.Profiles;
        }

        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private void LoadConfigProfile()
        {
            var selected = SelectedConfigProfile;
            var path = selected is null ? null : ProfilePath(selected);
            if (path is null || !System.IO.File.Exists(path))
            {
                ConfigProfileMessage = "Önce listeden bir profil seçin."; return;
            }
            if (!BotSettings.TryFromJson(System.IO.File.ReadAllText(path), out var profile, out var reason))
            {
                ConfigProfileMessage = AutoConfigMessage = $"'{selected}' profili okunamadı: {reason}. Ayarlar değişmedi.";
                return;
            }
            PrepareLoadedProfile(profile);
            // Captured before Settings is replaced, and the diff is also taken against the old
            // settings, before the assignment on the next line but one.
            var before = Settings.ToJson();  // 'Geri al' bunu döndürür (profil yüklemesi de bir değişikliktir)
            var changes = SettingsSections.Diff(Settings, profile);
            Settings = profile;
            // The list of embedded profiles is ignored here, unlike in AfterProfileFilesChanged,
            // which reports it.
            EmbedConditionProfiles();
            // The new Settings is recorded as the applied state, so UndoAutoConfig can later
            // detect edits made after the load and check whether it was saved.
            RememberUndo(before, Settings, $"'{selected}' profili yüklemesi");
            RebuildConditionRows();
            RefreshLists();
            NotifyAutoConfigSelection();
            RefreshAutoConfigSettingsRows();
            AutoConfigChanges.Clear();
            _autoPlan = null;
            ConfigProfileDiff.Clear();
            foreach (var change in changes) ConfigProfileDiff.Add(change.Title);
            // Nothing is written to the database here; the message asks the user to save.
            ConfigProfileMessage = AutoConfigMessage = $"'{selected}' profili yüklendi ({changes.Count} bölüm değişti); " +
                "etkin olması için 'Ayarları Kaydet'. 'Geri al' önceki ayara döner.";
        }

        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private void RenameConfigProfile()
        {
            // Trimmed in the same way as when saving, so names compare the same way.
            var newName = NewConfigProfileName.Trim();
            if (SelectedConfigProfile is not { } oldName || ProfilePath(oldName) is not { } oldPath)
            {
                ConfigProfileMessage = "Önce listeden bir profil seçin."; return;
            }
            var newPath = ProfilePath(newName);
            // Rejects an identical name, while a name that differs only in letter case is allowed
            // to continue.
            if (newPath is null || newName == oldName)
            {
                ConfigProfileMessage = "Yeni ad geçersiz ya da aynı."; return;
            }
            // Kendi başka büyük/küçük harfli durumuna taşıma (Valid↔valid) engellenmez.
            if (System.IO.File.Exists(newPath) && !string.Equals(newName, oldName, StringComparison.OrdinalIgnoreCase))
            {
                ConfigProfileMessage = AutoConfigMessage = $"'{newName}' adlı profil zaten var."; return;
            }
            // The file is moved before the rules are touched, so if Move throws, the condition
            // actions keep the old name.
            System.IO.File.Move(oldPath, newPath);
            // Koşullardaki 'Profil değiştir' eylemleri de yeni adı kullanır.
            var movedActions = 0;
            // Matches switch-profile actions whose trimmed argument equals the old name, ignoring
            // case. The actions are updated only in memory and last only once the settings are
            // saved.
            foreach (var action in Settings.Conditions.Rules.SelectMany(r => r.Then)
                .Where(a => a.Kind == ConditionActionKind.SwitchProfile &&
                            string.Equals(a.Argument.Trim(), oldName, StringComparison.OrdinalIgnoreCase)))
            { action.Argument = newName; movedActions++; }
            ConfigProfileMessage = AutoConfigMessage = $"'{oldName}' → '{newName}'" +
                (movedActions > 0 ? $"; {movedActions} 'Profil değiştir' eylemi yeni adı kullanıyor (kalıcı olması için 'Ayarları Kaydet')." : ".");
            AfterProfileFilesChanged();
            SelectedConfigProfile = newName;
        }

        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private void DeleteConfigProfile()
        {
            // Unlike the other profile commands, this returns silently when nothing is selected.
            if (SelectedConfigProfile is not { } selected || ProfilePath(selected) is not { } path) return;
            // Checks case-insensitively whether any condition refers to this profile. A match only
            // adds a warning to the confirmation and does not block the deletion.
            var referenced = Settings.Conditions.ReferencedProfiles()
                .Contains(selected, StringComparer.OrdinalIgnoreCase);
            if (!ConfigConfirm("'" + selected + "' profili silinsin mi? (Etkin ayarlar etkilenmez.)" + (referenced
                ? " Bu profil bir 'Profil değiştir' koşulunda kullanılıyor: o kural kaydedilemez hâle gelir." : string.Empty), "Profil"))
                return;
            System.IO.File.Delete(path);
            ConfigProfileMessage = AutoConfigMessage = $"'{selected}' profili silindi.";
            AfterProfileFilesChanged();
        }

        /// <summary>Testlerde uzak kitap yüklenmeden verilen kitabı kullanır.</summary>
        internal void UseRefsForTests(RefData refs)
        {
            // Both the field and a completed task are set, so any code awaiting _refsTask receives
            // these refs directly.
            _refs = refs;
            _refsTask = System.Threading.Tasks.Task.FromResult(refs);
        }

        /// <summary>Testlerde canlı dünya olmadan, bağlı bir oyun oturumu varmış gibi davran.</summary>
        internal void UseWorldForTests(WorldSnapshot world)
        {
            _world = world;
        }

        /// <summary>
        /// Kept in place and synced by BuffViewLogic instead of being replaced.
        /// </summary>
        public ObservableCollection<ActiveBuffRow> ActiveBuffRows { get; } = new();

        private void RefreshActiveBuffs()
        {
            var world = World;
            var rows = ActiveBuffRows;
            // When the world is not live, the sync runs against an empty source instead of the
            // snapshot's buffs.
            var source = ScrollViewLogic.IsLive(world) ? world.Buffs : Array.Empty<BuffView>();
            BuffViewLogic.SyncActiveBuffs(rows, source, _refs, DateTime.UtcNow);
        }

        /// <summary>
        /// Throws until InitChat has created the board.
        /// </summary>
        public ChatBoard ChatBoard => _chatBoard
            ?? throw new InvalidOperationException("Sohbet bölümü henüz kurulmadı.");
        public Chat.PrivateMessagesViewModel PrivateMessages { get; private set; }

        public SnapshotCollection<Chat.ChatLine> ChatItems => ChatBoard.All.Items;
        internal Chat.ChatSender ChatSender => _chatSender
            ?? throw new InvalidOperationException("Sohbet bölümü henüz kurulmadı.");
        /// <summary>
        /// An index outside the tab list gives a null tab; each entry in Tabs is a tuple whose
        /// first item is the tab.
        /// </summary>
        public ChatTab? ActiveChatTab => ChatTabIndex >= 0 && ChatTabIndex < Chat.ChatChannels.Tabs.Count
            ? Chat.ChatChannels.Tabs[ChatTabIndex].Item1 : null;
        public Chat.ChatChannelViewModel ActiveChatChannel => _chatBoard?.ChannelOf(ActiveChatTab);
        public ChatView SelectedChat => ActiveChatChannel?.Selected?.View;
        /// <summary>Ekranda gösterilen sohbet sekmesi (sohbet bölümü ekranda değilse null).</summary>
        private ChatTab? ChatViewing => SectionOnScreen("chat") ? ActiveChatTab : null;

        /// <summary>
        /// The getter returns an empty string before the board exists.
        /// </summary>
        public string ChatSearch
        {
            get => _chatBoard?.Search ?? string.Empty;
            set
            {
                // Does nothing before the board exists or when the trimmed value equals the
                // current search; the value is then stored untrimmed. For example, with "abc"
                // stored, setting "abc " changes nothing.
                if (_chatBoard is null || _chatBoard.Search == (value ?? string.Empty).Trim()) return;
                _chatBoard.Search = value ?? string.Empty;
                OnPropertyChanged(nameof(ChatSearch));
                // The list is refreshed only while the chat section is on screen.
                if (SectionOnScreen("chat")) RefreshChatSection();
            }
        }

        /// <summary>
        /// These hooks, when set, replace the connection check, the transport and the clock used by
        /// the chat sender.
        /// </summary>
        internal Func<string> ChatConnectionForTests { get; set; }
        internal Func<Guid, Alrorex.Shared.Ipc.GameActionArgs, System.Threading.Tasks.Task<Alrorex.Shared.Ipc.CommandResultMessage>> ChatTransportForTests { get; set; }
        internal Func<DateTime> ChatClockForTests { get; set; }
        /// <summary>Zaman aşımı kuyruğunun bir turunu elle çalıştırır (CI yavaşlığı zamanlayıcıya bağlı kalmasın).</summary>
        internal void TickChatForTests() => _chatSender?.Tick();
        /// <summary>Sohbet kuyruğunun zamanlayıcısı çalışıyor mu.</summary>
        internal bool ChatTimerRunning => _chatTimer?.IsEnabled == true;

        private void InitChat()
        {
            // The dispatcher is taken from the calling thread, so InitChat has to run on the UI
            // thread for PostChat and the timer to work.
            _chatDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;  // kullanıcı iş parçacığında
            // The sender receives its connection check, its transport, a way to post work to the
            // UI thread, and a clock that prefers the test hook.
            _chatSender = new ChatSender(
                ChatConnectionProblem, ChatTransport, PostChat,
                () => ChatClockForTests?.Invoke() ?? DateTime.UtcNow);
            // Subscribes so the tick timer starts and stops as pending items come and go;
            // DetachChat removes this handler.
            _chatSender.PendingChanged += UpdateChatTimer;

            PrivateMessages = new Chat.PrivateMessagesViewModel(_chatSender, PostChat)
            {
                HostVisible = ViewState == BotWindowViewState.Visible
            };
            _chatBoard = new ChatBoard();
            // The block check reads Settings each time it is called, so later changes to the block
            // list apply without attaching again.
            _chatBoard.Attach(_chatSender, sender => Settings.Chat.IsBlocked(sender), PrivateMessages);
            _chatBoard.BlockRequested = line => BlockChatSender(line?.View);
            // The first observation is made with seed: true.
            ObserveChat(_world, seed: true);
        }

        private void DetachChat()
        {
            // Stops the timer and unsubscribes, so no more ticks reach the sender.
            _chatTimer?.Stop();
            _chatTimer = null;
            if (_chatSender is not null) _chatSender.PendingChanged -= UpdateChatTimer;
        }

        private void PostChat(Action action)
        {
            var dispatcher = _chatDispatcher;
            // Posts asynchronously; the action is dropped when there is no dispatcher or its
            // shutdown has started.
            if (dispatcher is not null && !dispatcher.HasShutdownStarted) dispatcher.BeginInvoke(action);
        }

        private string ChatConnectionProblem()
        {
            if (ChatConnectionForTests is { } probe) return probe();
            // A null result means there is no connection problem; otherwise the returned text
            // explains why chat cannot be sent.
            return IsInGame ? null : "oturum 'Oyunda' değil (bağlantı yok ya da dünyaya girilmedi).";
        }

        private Task<Alrorex.Shared.Ipc.CommandResultMessage> ChatTransport(Guid commandId, Alrorex.Shared.Ipc.GameActionArgs args)
        {
            if (ChatTransportForTests is { } transport) return transport(commandId, args);
            // Known chat types get a fixed label for the origin text, other types use
            // ChatSender.TypeName, and a null type gives "?".
            var reach = args.ChatType switch { (byte)1 => "Genel", (byte)2 => "Özel Mesaj", (byte)4 => "Party", (byte)5 => "Guild", { } o => ChatSender.TypeName(o), null => "?" };
            // For type 2 the receiver is appended to the description.
            var what = $"Sohbet ({ChatSender.TypeName(args.ChatType ?? 0)}{(args.ChatType == 2 ? " → " + args.Receiver : string.Empty)})";
            return SendGame(Alrorex.Shared.Ipc.GameAction.Chat, args, what, "Manager › Sohbet › " + reach,
                commandId);
        }

        private void UpdateChatTimer()
        {
            // The timer is wanted only while the window is attached and the sender has pending
            // items.
            var wanted = !_detached && (_chatSender?.HasPending ?? false);
            if (wanted && _chatTimer is null && _chatDispatcher is { } dispatcher)
            {
                // A one-second timer at background priority, run on the captured dispatcher, calls
                // Tick.
                _chatTimer = new System.Windows.Threading.DispatcherTimer(
                    TimeSpan.FromSeconds(1), System.Windows.Threading.DispatcherPriority.Background,
                    (_, _) => _chatSender?.Tick(), dispatcher);
                _chatTimer.Start();
            }
            else if (!wanted && _chatTimer is not null)
            {
                _chatTimer.Stop();
                _chatTimer = null;
            }
        }

        internal void UseChatSinkForTests(Chat.IPrivateMessageSink sink) => ChatBoard.UseSink(sink);

        private void ObserveChat(WorldSnapshot value, bool seed = false)
        {
            if (_chatBoard is null) return;  // ilk ekran görüntüsü InitChat'ten önce gelirse
            var name = value?.Character?.Name;
            // The last non-empty character name is kept, so the session key does not change when a
            // snapshot lacks the character.
            if (!string.IsNullOrEmpty(name)) _chatCharacter = name;
            // The board takes the chat lines together with the session key and the tab on screen,
            // and the sender takes the recent actions.
            _chatBoard.Observe(value?.Chat, ChatSessionKey(), seed, ChatViewing);
            _chatSender?.Observe(value?.RecentActions);
        }

        /// <summary>Sohbet oturumu anahtarı: hesap kimliği ve karakter adı.</summary>
        internal string ChatSessionKey() => $"{Row.Id:N}+{_chatCharacter ?? Row.Profile.CharacterName}";

        private void RefreshChatSection()
        {
            if (_chatBoard is null) return;
            // Flushes pending changes for the tab on screen and passes the result to UiStats.
            UiStats.List("sohbet", _chatBoard.Flush(ChatViewing));
        }

        private void ApplyChatBlockFilter()
        {
            if (_chatBoard is null) return;
            // The filter is invalidated every time, but the rows are redrawn only while chat is on
            // screen.
            _chatBoard.InvalidateFilter();
            if (SectionOnScreen("chat")) RefreshChatSection();
        }

        public ObservableCollection<ConditionRuleRow> ConditionRows { get; } = new();
        public IReadOnlyList<Choice<ConditionSubject>> ConditionSubjects { get; }
        public IReadOnlyList<Choice<CompareOp>> CompareOps { get; }
        public IReadOnlyList<Choice<ConditionActionKind>> ConditionActions { get; }
        public IReadOnlyList<string> ConditionJoins { get; }
        public ObservableCollection<ConditionPartRow> PendingClauses { get; } = new();
        public ObservableCollection<ConditionPartRow> PendingActions { get; } = new();
        public ObservableCollection<string> BuilderArgumentSuggestions { get; } = new();
        public ObservableCollection<string> BuilderActionSuggestions { get; } = new();

        public bool IsEditingCondition => _editingRule is not null;

        /// <summary>
        /// Shows a 1-based number, so index 2 reads as "Kural 3"; if the edited rule is no longer
        /// in the list, the title falls back to the new-rule text.
        /// </summary>
        public string ConditionBuilderTitle => _editingRule is { } rule && IndexOfRule(rule) is { } index
            ? $"Kural {index + 1} düzenleniyor" : "Yeni kural";

        public string AddConditionRuleText => IsEditingCondition ? "Kuralı güncelle" : "Kuralı listeye ekle";

        /// <summary>
        /// True only when a subject is chosen and that subject needs an argument.
        /// </summary>
        public bool BuilderArgumentEnabled => BuilderSubject is { } subject && ConditionClause.NeedsArgument(subject.Value);

        public string BuilderArgumentHint => BuilderSubject?.Value switch
        {
            ConditionSubject.ItemCount => "Eşya adı ya da kod adı (çantadaki adla)",
            ConditionSubject.BuffActive => "Buff adı, beceri kod adı ya da zincir kodu (Buff listesindeki adla)",
            ConditionSubject.DistanceToPoint => "Nokta: X,Y (dünya koordinatı; Konum satırındaki X ve Y)",
            _ => "Bu koşul ek bilgi istemez",
        };

        public string BuilderValueHint => BuilderSubject?.Value switch
        {
            { } subject when ConditionClause.IsBoolean(subject) => "1 = evet, 0 = hayır (evet/hayır da yazılabilir)",
            ConditionSubject.DistanceToPoint => "Uzaklık (oyun birimi)",
            ConditionSubject.Region => "Bölge kimliği (Konum satırındaki 'bölge N')",
            ConditionSubject.TimeOfDay => "Saat SS:dd (Worker'ın çalıştığı bilgisayarın yerel saati), ör. 14:30",
            _ => "Sayı",
        };

        public bool BuilderActionArgumentEnabled => BuilderAction is { } action && ConditionAction.NeedsArgument(action.Value);

        public string BuilderActionArgumentHint => BuilderAction?.Value switch
        {
            ConditionActionKind.Notify => "Bildirim metni",
            ConditionActionKind.UseItem => "Eşya adı ya da kod adı (çantadaki ilk yığın kullanılır)",
            ConditionActionKind.ChatParty => "Parti sohbetine gidecek metin (en çok 200 karakter)",
            ConditionActionKind.Wait => "Bekleme (ms, 100–600000)",
            ConditionActionKind.SwitchProfile => "Profil adı (Otomatik Yapılandırma › Profiller)",
            _ => "Bu eylem değer istemez",
        };

        /// <summary>
        /// Non-empty only when the status reports a non-empty active profile name;
        /// HasActiveConfigProfile depends on this.
        /// </summary>
        public string ActiveConfigProfileText => Status?.ActiveConfigProfile is { Length: > 0 } active
            ? "Worker'da etkin profil: " + active + " (kayıtlı ayardan farklı; 'Ayarları Kaydet' Worker'ı bu penceredeki ayara döndürür)"
            : string.Empty;

        public bool HasActiveConfigProfile => ActiveConfigProfileText.Length > 0;

        private int? IndexOfRule(ConditionRule rule)
        {
            // Compares by reference, so a rule that is equal but a different object is not found.
            var index = Settings.Conditions.Rules.FindIndex(r => ReferenceEquals(r, rule));
            return index >= 0 ? index : null;
        }

        private void RebuildConditionRows()
        {
            // The selection is remembered by index and restored after the rebuild only if that
            // index is still in range.
            var selected = SelectedConditionRow?.Index;
            ConditionRows.Clear();
            var rules = Settings.Conditions.Rules;
            for (var i = 0; i < rules.Count; i++)
            {
                var problems = new List<string>();
                // Each rule is validated with index 0, and any "Koşul 1: " text is removed from
                // its problems, so a row's text carries no position label.
                Settings.Conditions.ValidateRule(rules[i], 0, problems);
                ConditionRows.Add(new ConditionRuleRow(i, rules[i].Enabled, rules[i].ConditionText(), rules[i].OptionsText(),
                    string.Join(" ", problems.Select(p => p.Replace("Koşul 1: ", string.Empty, StringComparison.Ordinal)))));
            }
            if (selected is { } index && index < ConditionRows.Count) SelectedConditionRow = ConditionRows[index];
            // Raised because rule indexes, and with them the builder title, may have changed.
            OnPropertyChanged(nameof(ConditionBuilderTitle));
        }

        /// <summary>
        /// Combines the four checkboxes into flags; when none is checked the result is the default
        /// value.
        /// </summary>
        private ConditionBotModes BuilderModes() =>
            (BuilderRunStopped ? ConditionBotModes.Stopped : default)
            | (BuilderRunRunning ? ConditionBotModes.Running : default)
            | (BuilderRunTownLoop ? ConditionBotModes.TownLoop : default)
            | (BuilderRunTrace ? ConditionBotModes.Trace : default);
    }
}
