using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrorex.GameData;
using TallaRa.Data;
using TallaRa.Services;
using TallaRa.ViewModels.Chat;
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;

namespace TallaRa.ViewModels;

/// <summary>Profile data + bot controls, hosted in its own window.</summary>
public sealed partial class BotWindowViewModel : ObservableObject, IModuleAvailabilityHost, ISettingsImportHost
{
    // Attack Log: newest-first shown excerpt, the in-memory capacity and
    // the missing-result note.
    public const int  AttackLogShown    = 200;
    /// <summary>
    /// The log keeps twice what it shows. With 400 entries in memory, only the 200 newest are
    /// displayed.
    /// </summary>
    public const int  AttackLogCapacity = 400;
    /// <summary>
    /// This text tells the user that a sent request is not a success and that each death is written
    /// once. If the attack log stops working that way, change the text too.
    /// </summary>
    public const string AttackLogNote =
        "'İstek gönderildi' başarı değildir: sonucu 'Sunucu' sütunu gösterir ('kabul etti (başlamadı)': sunucu onayladı ama eylem süresinde başlamadı; 'başlattı (geç)': süre dolduktan sonra başladı). Bilinmeyen ret kodunun nedeni yazılmaz. Aynı ölüm bir kez yazılır. Başka oyuncuların yalnız bize ya da bizim saldırdığımız/seçtiğimiz hedefe yaptıkları kaydedilir. 'Kaynak' eylemin geldiği yoldur; düğmeye kimin bastığını göstermez. Teknik ayrıntı satırın ipucundadır.";
    public const string AttackFilterAll = "Tümü";

    /// <summary>Raw activity text filter; empty shows every line.</summary>
    [ObservableProperty] private string _attackLogFilter = string.Empty;
    [ObservableProperty] private string _attackLogStatus = string.Empty;
    /// <summary>
    /// Starts at -1, before any key has been stored. _lureDecisionKey below starts the same way.
    /// </summary>
    private int _attackLogKey = -1;
    /// <summary>
    /// The user is told nothing here is applied on its own. Apply touches only the rows that are
    /// ticked.
    /// </summary>
    public const string AutoConfigNote =
        "Karakter bölüm açılınca okunur (ayar değişmez). 'Öneriyi kullan' seçimleri doldurur, 'Farkları göster' şimdiki → yeni gösterir; 'Yapılandır' yalnız işaretli satırları uygular, elle değiştirdiğiniz bölümler işaretsiz gelir. Hiçbir şey kendiliğinden uygulanmaz.";
    /// <summary>
    /// This text states fixed numbers: auto HP 50%, auto MP 40%, and return to town at 10 potions
    /// or fewer. If the planner's values change, this text must change with them.
    /// </summary>
    public const string AutoConfigHelp =
        "Seçim kuralı (phBot'un iç kuralı belgelenmediği için açık yazılır): yalnız karakterin öğrendiği, oyunda açık ve kendi ırkına ait, pasif olmayan beceriler; zincirin en yüksek seviyesi; silah türü isteyen beceri yalnız seçilen silahla (Çin: silah dalının silahları, Avrupa: birincil silah; 'reqi' silah/kalkan gereksinimi dahil; motor silah değiştirmez); saldırı güçlüden zayıfa (Çin türü STR ise silah, INT ise Güç becerileri önce; seçilen Güç öğesi önce; Avrupa birincil uzmanlığı önce); el yakmalar saldırı sırasına girmez, Saldırı › El yakma'ya seçilen öğenin öğrenilmiş en güçlüsü yazılır; buff = süreli ve hedefsiz ya da kendine atılabilen (gizlenme, biçim değiştirme, tuzak ve şifa değil), aynı çakışma grubundan (Overlap) yalnız en güçlüsü; Oto HP %50, Oto MP %40; isteğe bağlı Dönüş: HP/MP iksiri ≤ 10 → şehre dön. Kasılma Alanı'na dokunulmaz; Toplama Filtresi ve Şehir 'Hazır Karakter Kaydından Seç' ile. 'Her şehir turundan önce' yalnız daha önce 'Yapılandır'la yazılmış ve sonra elle değiştirilmemiş bölümleri yeniler.";

    [ObservableProperty] private string _autoConfigMessage = string.Empty;

    /// <summary>Top strip, kept in view while the tab sections scroll.</summary>
    [ObservableProperty] private string _autoConfigCharacterText = "Karakter: yok";
    [ObservableProperty] private string _autoConfigSuggestion = "Öneri yok (önce 'Önizle').";
    /// <summary>
    /// Undo has one level. _undoJson holds a single snapshot, so a second Apply leaves only the
    /// state from just before that Apply to return to.
    /// </summary>
    [ObservableProperty] private bool _canUndoAutoConfig;
    [ObservableProperty] private string _undoAutoConfigText = string.Empty;

    /// <summary>The last read analysis and why it can/cannot be applied.</summary>
    private Alrorex.GameData.AutoConfigAnalysis? _autoAnalysis;
    private long _autoAnalysisRevision;

    /// <summary>The recommendation computed from _autoAnalysis with
    /// _autoOptions, and the serialized settings it was based on.</summary>
    private Alrorex.GameData.AutoConfigPlan? _autoPlan;
    private Alrorex.GameData.AutoConfigOptions? _autoOptions;
    /// <summary>
    /// Empty until a plan has been computed. It holds the serialized settings the plan in _autoPlan
    /// was built from.
    /// </summary>
    private string _autoPreviewBase = string.Empty;

    // The plain single-level undo (this section's own save, taken before
    // Apply). Distinct from the named profiles in the section below.
    private string? _undoJson;
    /// <summary>
    /// Serialized settings as written by the last Apply. Empty until an Apply has run.
    /// </summary>
    private string _appliedJson = string.Empty;
    private string _undoWhat = string.Empty;
    private int _autoChoiceSync;

    // Named profiles.
    [ObservableProperty] private string? _selectedConfigProfile;
    [ObservableProperty] private string _newConfigProfileName = string.Empty;
    [ObservableProperty] private string _configProfileMessage = string.Empty;

    // Active Buffs: Worker-reported live period buffs with the remaining
    // time and how long we have been seen (session-start based maximum).
    public const string ActiveBuffNote =
        "“en çok”: buff bu oturumdan önce başlamış, kalan süre üst sınırdır. Ayrıntı için satırın üzerine gelin.";

    /// <summary>
    /// This text promises at most 1000 messages per channel and says the history ends when the
    /// window closes. If the chat store changes either rule, this text must change too.
    /// </summary>
    public const string ChatNote =
        "Gelen iletiler 0x3026 (ALROREX: 2 bayt uzunluk + UTF-8, canlı kayıtla doğrulandı). Canlı oyun kayıtlarında görülen türler: 1 Genel, 2 Fısıltı, 6 Global ve 19 (anlamı bilinmiyor, yalnız Tümü'de). 3 GM, 4 Parti, 5 Guild, 7 Duyuru, 11 Birlik kaynak koddan eşlenir; canlı görülmedi. Sekmesi olmayan ya da bilinmeyen tür yalnız Tümü'de gösterilir. Gönderim yalnız sizin yazıp Gönder/Enter'a bastığınız ileti için (motor kendiliğinden ileti göndermez): Genel, Party, Guild ve Özel Mesaj sekmelerinden. Durum: sırada → Agent'a iletildi (başarı değil) → sunucu kabul etti / reddetti / yanıt alınamadı (Worker eylem kaydındaki komut kimliğiyle eşlenir; eşlenemezse kabul sayılmaz). Gönderim biçimi (0x7025) ALROREX'da canlı doğrulanmadı. Geçmiş bu pencerede tutulur (kanal başına en çok 1000 ileti); pencere kapanınca silinir, Worker yeniden başlayınca korunur.";

    private ChatBoard? _chatBoard;
    private ChatSender? _chatSender;
    private DispatcherTimer? _chatTimer;
    // Built with the window's own dispatcher (Dispatcher.CurrentDispatcher
    // inside the ctor) so its timers run even when this VM is constructed
    // off the UI thread.
    private Dispatcher? _chatDispatcher;
    private string? _chatCharacter;

    [ObservableProperty] private int _chatTabIndex;

    // Conditions: rule list and rule builder.

    public const string ConditionsNote =
        "Kurallar bot çalışsa da çalışmasa da 500 ms'de bir gerçek oyun verisiyle değerlendirilir. Koşul doğru kaldıkça aynı eylemler yeniden gönderilmez. Kaydetmek için 'Ayarları Kaydet'.";

    [ObservableProperty] private ConditionRuleRow? _selectedConditionRow;
    [ObservableProperty] private int _conditionTabIndex;

    [ObservableProperty] private int _builderJoinIndex;
    [ObservableProperty] private Choice<ConditionSubject>? _builderSubject;
    [ObservableProperty] private Choice<CompareOp>? _builderOp;
    [ObservableProperty] private string _builderValue = string.Empty;
    [ObservableProperty] private string _builderArgument = string.Empty;
    [ObservableProperty] private Choice<ConditionActionKind>? _builderAction;
    [ObservableProperty] private string _builderActionArgument = string.Empty;
    [ObservableProperty] private int _builderRepeatSeconds = 2;
    [ObservableProperty] private int _builderCooldownSeconds = 1;
    [ObservableProperty] private int _builderMaxFires;
    [ObservableProperty] private bool _builderCancelWhenFalse = true;
    [ObservableProperty] private bool _builderExclusive;
    /// <summary>
    /// Defaults to true. That matches ConditionsNote, which says rules are evaluated whether or not
    /// the bot is running.
    /// </summary>
    [ObservableProperty] private bool _builderRunStopped = true;
    [ObservableProperty] private bool _builderRunRunning;
    [ObservableProperty] private bool _builderRunTownLoop;
    [ObservableProperty] private bool _builderRunTrace;
    [ObservableProperty] private string _builderPreview = string.Empty;
    [ObservableProperty] private string _conditionMessage = string.Empty;
    [ObservableProperty] private ConditionPartRow? _selectedPendingClause;
    [ObservableProperty] private ConditionPartRow? _selectedPendingAction;

    private readonly List<ConditionClause> _pendingIf = new();
    private readonly List<ConditionAction> _pendingThen = new();
    private ConditionRule? _editingRule;

    // Inventory tabs (pets, caravan, guild): each re-renders on its own clock.

    private readonly ContentClock _petTabClock;
    private readonly ContentClock _caravanTabClock;
    private readonly GuildStorageBook _guildTabBook;

    /// <summary>
    /// Holds two times per tab: when the live data last changed and when the tab was last drawn.
    /// </summary>
    private readonly Dictionary<InventoryTab, (DateTime Live, DateTime Ui)> _cosRefreshed = new();
    private readonly Dictionary<InventoryTab, CosTabState> _cosShown = new();
    private long _cosObservedVersion;
    private bool _cosObserverGap;
    private readonly MainViewModel _main;
    /// <summary>
    /// Starts as an empty array, not null. Reads before the item catalog is loaded see no items.
    /// </summary>
    private IReadOnlyList<ItemChoice> _items = Array.Empty<ItemChoice>();
    private RefData? _refs;
    private Task<RefData>? _refsTask;
    private WorldSnapshot? _world;

    // Game actions: picked map target and the last action message.
    [ObservableProperty] private Point? _pendingTarget;
    [ObservableProperty] private string _gameActionMessage = string.Empty;

    // Minimap: cached decoded tiles, one load attempt per session.
    private MinimapTiles? _tiles;
    private bool _tilesTried;

    // Town section: deposit amount and status lines.
    [ObservableProperty] private int _depositAmount;
    [ObservableProperty] private string _townStatus = "-";
    [ObservableProperty] private string _townDetection = string.Empty;
    [ObservableProperty] private string _townNotes = string.Empty;
    /// <summary>
    /// default(DateTime) is DateTime.MinValue, so the first elapsed-time check against this field
    /// always counts as overdue. _diagnosticsSinceUtc and _lastNotificationUtc start the same way.
    /// </summary>
    private DateTime _lastPlanUtc;
    private string _statusKey = string.Empty;
    private bool _statusDirty;

    // Profile tab.
    [ObservableProperty] private string _username = string.Empty;
    [ObservableProperty] private string _serverName = string.Empty;
    [ObservableProperty] private string _characterName = string.Empty;
    [ObservableProperty] private string _silkroadDirectory = string.Empty;
    [ObservableProperty] private int _divisionIndex;
    /// <summary>
    /// The loopback default means a new profile expects the proxy on the same computer, at port
    /// 2080 with the user name "alrorex".
    /// </summary>
    [ObservableProperty] private string _proxyHost = "127.0.0.1";
    [ObservableProperty] private int _proxyPort = 2080;
    [ObservableProperty] private string _proxyUser = "alrorex";
    [ObservableProperty] private bool _useProxy = true;
    [ObservableProperty] private bool _reloginEnabled;
    [ObservableProperty] private int _reloginBase = 30;
    [ObservableProperty] private int _reloginMax;
    [ObservableProperty] private int _reloginAttempts = 3;
    [ObservableProperty] private int _keepAlive = 60;
    [ObservableProperty] private string _saveMessage = string.Empty;

    // Settings tab.
    [ObservableProperty] private BotSettings _settings = new();
    [ObservableProperty] private string _settingsMessage = string.Empty;

    // Item search.
    [ObservableProperty] private string _itemSearch = string.Empty;
    [ObservableProperty] private string _itemStatus = string.Empty;
    [ObservableProperty] private ItemChoice? _selectedSearchItem;

    // Buy list.
    [ObservableProperty] private int _buyAmount = 1;
    [ObservableProperty] private int _buyFromLevel;
    [ObservableProperty] private bool _buyOnce;
    [ObservableProperty] private bool _onlyTownBuyable;
    [ObservableProperty] private int _buyModeIndex;
    [ObservableProperty] private BuyItem? _selectedBuyItem;

    // New training area form.
    [ObservableProperty] private string _newAreaName = "yeni alan";
    [ObservableProperty] private int _newAreaRadius = 50;
    [ObservableProperty] private TrainingArea? _selectedArea;

    // Party name lists, one name per line.
    [ObservableProperty] private string _acceptListText = string.Empty;
    [ObservableProperty] private string _inviteListText = string.Empty;
    [ObservableProperty] private string _leaderListText = string.Empty;

    // Attack and buff skill lists.
    [ObservableProperty] private SkillView? _selectedAvailableAttack;
    [ObservableProperty] private SkillView? _selectedAvailableBuff;
    [ObservableProperty] private SkillRef? _selectedAttackSkill;
    [ObservableProperty] private SkillRef? _selectedBuffSkill;
    [ObservableProperty] private string _skillListStatus = string.Empty;
    [ObservableProperty] private string _buffListStatus = string.Empty;
    [ObservableProperty] private string _skillFilter = string.Empty;
    private string _skillSignature = string.Empty;
    private int _skillListSync;
    private uint? _attackPickId;
    private uint? _buffPickId;
    private object? _skillRowsResolver;

    // Devil's Spirit status lines.
    public const string DevilSpiritNote =
        "Devil's Spirit bir avatar eşyasıdır (tür 3/1/14/1); kullanımı bir beceridir (SKILL_*_NASRUN_*, Media.pk2 'reqi 14 1': yalnız DS kuşanılıyken). İstek mevcut beceri yoludur (0x7074 hedefsiz, El yakma ile aynı); eşya kullanımı değildir. Karakterde DS yoksa (avatar + beceri listesinde DS becerisi) otomasyon çalışmaz. Sonuç yalnız sunucu yanıtıyla yazılır: eylem başladı (0xB070) ve buff açıldı (0xB0BD); eylem başlayıp buff görülmezse 'belirsiz' (başarı sayılmaz). Bekleme süresi (30/20 dk) dolmadan ve buff açıkken yeniden gönderilmez; ret/yanıtsızlıkta 1–10 dk beklenir. Canlı ALROREX'da denenmedi (karakterde DS yok); başka oyuncuların DS kullanımı eski kayıtlarda aynı biçimde görüldü.";

    [ObservableProperty] private string _devilSpiritAvatarText = DevilSpiritData.StatusEquipHint;
    [ObservableProperty] private string _devilSpiritSkillsText = DevilSpiritData.StatusNoSkill;
    [ObservableProperty] private string _devilSpiritBuffText = DevilSpiritData.StatusBuffClosed;
    [ObservableProperty] private string _devilSpiritStatusText = DevilSpiritData.StatusNotChecked;
    [ObservableProperty] private string _devilSpiritLastText = DevilSpiritData.ResultUnknown;
    [ObservableProperty] private bool _devilSpiritUsable;

    /// <summary>
    /// Length of the diagnostics window in seconds: 60 covers the last minute from
    /// _diagnosticsSinceUtc.
    /// </summary>
    public const int DiagnosticsSeconds = 60;

    // Diagnostics panel timer and window start.
    private DispatcherTimer? _diagnosticsTimer;
    private DateTime _diagnosticsSinceUtc;

    public const string EquipmentPreviewNoDataReason =
        "Çanta tablosu henüz kurulmadı. Tablo ilk gösterimde (oturum oyundayken) ya da Yenile ile kurulunca kuşanılmış ekipman da aynı Worker görüntüsünden gösterilir; neden için Çanta durum satırına bakın.";
    /// <summary>
    /// Starts as EquipmentPreviewModel.Empty() rather than null. The preview always has a model to
    /// show.
    /// </summary>
    private EquipmentPreviewModel _equipmentPreview = EquipmentPreviewModel.Empty();
    private long _equipmentPreviewVersion;

    /// <summary>
    /// Short form of GuildNote. Keep both stating that no guild request is sent. AcademyShortNote
    /// and AcademyNote pair up the same way.
    /// </summary>
    public const string GuildShortNote =
        "Yalnız sunucu verisi; guild isteği (davet, kabul, ret, duyuru, çıkarma) gönderilmez.";

    public const string GuildNote =
        "Guild listesi girişte (ve ışınlanmadan sonra) sunucunun gönderdiği guild verisinden (0x34B3–0x3101–0x34B4) okunur; üye konumu 0x38F5 ile güncellenir; kendi guild adınız, lakabınız ve guild birliği kimliği 0x30FF'ten gelir. Biçim SilkroadDoc + eski ALROREX kayıtlarındaki 39 gerçek örnekle doğrulandı. Çevrimiçi/çevrimdışı, verinin geldiği andaki durumdur (oturum içi giriş/çıkış güncellemesi çözülmedi). Guild davetini kabul/ret, oyuncu davet etme, duyuru yazma, üye çıkarma ve yetki değiştirme isteklerinin biçimi OasisBot/RSBot'ta yok ve ALROREX kaydında örneği yok: bu yüzden kapalıdır (deneme paketi gönderilmez). Ayrıntı: 'Kanıt' sekmesi.";

    public const string AcademyShortNote =
        "Akademi bilgi paketi okunamıyor (biçim kaynağı yok); akademi isteği gönderilmez.";

    public const string AcademyNote =
        "Sunucu her girişte akademi bilgi paketi (0x3C81) gönderiyor; yapısı OasisBot/RSBot'ta ve SilkroadDoc'ta yok. Tahmin edilmediği için üyeler, rol, seviye ve onur gösterilmez — bu bir kanıt eksikliğidir, akademi üyeliğinin olmadığı anlamına gelmez. Davetler (0x3080 tür 9) listelenir; kabul/ret, davet etme, mezuniyet, eşleştirme ve parola kuralı kapalıdır (istek biçimi doğrulanmadı).";

    // Tooltip shown on the disabled controls whose request is closed.
    public const string ClosedOptionTip =
        "Kapalı — kanıt yok: bu işlemin istek biçimi OasisBot/RSBot kaynağında ve ALROREX kayıtlarında bulunmadı; deneme paketi gönderilmez.";

    /// <summary>
    /// Readonly, so a binding to this collection instance stays valid. Refresh the list by changing
    /// its items, not by replacing the collection.
    /// </summary>
    private readonly ObservableCollection<ImbueChoiceRow> _imbueChoices = new();
    private bool _imbueHooked;
    private bool _imbueDirty;
    private int _imbueSync;
    private bool _imbueRefsRequested;

    [ObservableProperty] private ImbueChoiceRow? _selectedImbueChoice;
    [ObservableProperty] private string _imbueStatus = string.Empty;
    private bool _imbueDropDownOpen;

    public const string BagRefreshOrigin = "Manager › Envanter › Çanta (Yenile)";

    // Cap on item actions watched for a server result.
    private const int MaxWatchedItemActions = 16;

    // Bag table logic.
    private readonly InventoryBagLogic _bag;

    private CancellationTokenSource? _bagTimeout;
    /// <summary>
    /// Null until the first bag state is recorded. A null never equals a recorded six-value tuple,
    /// so the first comparison always counts as a change.
    /// </summary>
    private (string, string, bool, bool, string, bool)? _lastBagState;
    private readonly Dictionary<Guid, WatchedItemAction> _watchedItemActions = new();
    [ObservableProperty] private BagRow? _selectedBagRow;
    [ObservableProperty] private int _inventoryTabIndex;

    public const string SoundNote =
        "Sesler bu bilgisayarda, bot penceresi açıkken çalınır (.wav; dosya seçilmezse Windows uyarı sesi). Olaylar canlı veriden: bildirimler (ölüm, fısıltı, nadir eşya, unique duyurusu, şehre dönüş, oyuncu saldırısı) ve yeni görünen varlıklar (GM, avcı, hırsız, titan, unique), binek/kervanın ölmesi. Oyuncu saldırısı: Media.pk2 beceri verisinde saldırı parametresi olan ya da yalnız düşmana atılan beceri; buff/iyileştirme sayılmaz. phBot'un sabit unique listesi yerine burada ad ile serbest liste vardır. Gri satırlar phBot'ta olup bu botta oluşamayan olaylardır.";

    public const string KeyBindingNote =
        "Kısayollar Windows genelinde geçerlidir (oyun penceresi öndeyken de); yalnız bu hesabın bot penceresi açıkken. Biçim: Ctrl+Shift+F5, Alt+F1, F9. Gri satırlar phBot'ta olup bu botta karşılığı olmayan kısayollardır (gerekçe ipucunda).";

    private readonly SoundMonitor _soundMonitor = new();

    [ObservableProperty] private string _soundMessage = string.Empty;
    [ObservableProperty] private string _newUniqueSoundName = string.Empty;
    [ObservableProperty] private UniqueSoundRule? _selectedUniqueSound;
    [ObservableProperty] private string _hotkeyStatus = string.Empty;

    // Log viewer cap (oldest lines are dropped from the view, not the run).
    private const int MaxLogLines = 5000;

    private readonly List<LogEntry> _allLogs = new();

    // Store cap for session log lines.
    private const int MaxStoredLogs = 20000;

    /// <summary>Session log pipeline: publish and repaint of the log view.</summary>
    private LogPresenter? _logPresenter;
    [ObservableProperty] private bool _showDetails;

    // Session notes: loaded once per opened window; lines that arrive
    // while the log is not shown are buffered.
    private bool _sessionNotesLoaded;
    private readonly List<LogEntry> _logsWhileAway = new();
    private bool _rebuildLogsWhenShown;
    /// <summary>
    /// Upper bound, in lines, for _logsWhileAway. That is a tenth of what the log view can show.
    /// </summary>
    private const int MaxLogsWhileAway = 500;

    // Log area height and collapsed state, stored with the profile's
    // settings; null means not set yet.
    internal const string LogHeightSetting = "bot_log_height";
    /// <summary>
    /// Both names are keys in the profile's stored settings. Renaming one makes any value already
    /// saved under the old name unreadable.
    /// </summary>
    internal const string LogCollapsedSetting = "bot_log_collapsed";
    /// <summary>
    /// The 305 default lies inside the stored range of 122 to 2000. A default height passes the
    /// same bounds a stored one must.
    /// </summary>
    public const double DefaultLogAreaHeight = 305;
    internal const double MinStoredLogAreaHeight = 122;
    internal const double MaxStoredLogAreaHeight = 2000;

    private double? _logAreaHeight;
    private bool? _logCollapsed;

    public const string LureNote =
        "Lure, merkezden yarıçap içindeki listedeki canavarlara yaklaşıp sıradaki beceriyle çeker ve merkeze döner. Yoksay/Uzaklaş canavarları hiç seçilmez. Kararlar aşağıda ve Saldırı Kaydı'nda (Tür: Karar). Ayrıntı: üzerine gelin.";

    /// <summary>
    /// The numbers here (range is the radius plus 15, and a dropped target is blocked for 60 s) are
    /// user-facing promises. Change them only together with the lure logic.
    /// </summary>
    public const string LureDetail =
        "Tur: uygun hedef seçilir → seçim isteği (0x7045) → gezginle beceri menziline yaklaşılır → listedeki sıradaki kullanılabilir beceri (öğrenilmiş, MP yeter, bekleme dolmuş) ya da açıksa normal saldırı → bir turda N canavar → merkeze dönülür → merkezde beklenir (bu sırada saldırı modülü merkezdekilere saldırır).\nHedef: canlı; listede (kimlik kuralı tür kuralından önce); merkez bölgesinin dışında, yarıçapın içinde; Canavar Tercihleri'nde Yoksay/Uzaklaş değil; Uzaklaş canavarının mesafesinde değil ve yolu o mesafeden geçmiyor; başka oyuncunun canavarı değil; zaten size saldırmıyor. Sıra: önce Canavar Tercihleri 'Tercih et' sırası, sonra seçilen öncelik.\nKayıt: seçim, gönderilen istek + sunucu sonucu (eylem izi) ve hedefin hareketi (sunucunun bildirdiği konum/saldırı) ayrı satırlardır; hedef seçmek becerinin kullanıldığı ya da canavarın çekildiği anlamına gelmez.\nBırakma: hedef öldü/görünmez; Yoksay/Uzaklaş oldu; menzil dışına (yarıçap + 15) çıktı; ulaşılamadı (gezgin: engel/zaman aşımı, ya da sunucu 'engel arkasında/geçersiz hedef'); HP/MP tehlike eşiği ya da parti koşulu (merkeze dönülür). Bırakılan hedef 60 sn seçilmez.\nDurma: art arda N başarısız çekmede (tepki yok, ulaşılamadı, ret) önce merkeze dönülür, Lure bu bot çalışmasında durur; ayarları kaydedince ya da botu yeniden başlatınca sıfırlanır. Merkezde 'en çok' sayısı kadar canavar varken (ya da size saldırırken) yeni tura çıkılmaz.\nLure saldırı döngüsünün parçasıdır: Saldırı açık olmalı. Özel merkez kasılma alanından farklıysa saldırı yine kasılma alanında yapılır. Canlı testte her yeni Lure hedefi test bütçesine sayılır.";

    [ObservableProperty] private SkillView? _selectedAvailableLureSkill;
    [ObservableProperty] private SkillRef? _selectedLureSkill;
    [ObservableProperty] private LureMonsterRow? _selectedLureMonster;
    [ObservableProperty] private RarityChoice? _selectedLureRarity;
    [ObservableProperty] private MonsterChoice? _selectedLureSearchResult;
    [ObservableProperty] private LureNearbyMonster? _selectedLureNearby;
    [ObservableProperty] private string _lureMonsterSearch = string.Empty;
    [ObservableProperty] private string _lureMessage = string.Empty;
    [ObservableProperty] private string _lureSkillStatus = string.Empty;
    [ObservableProperty] private string _lureStatus = "Harten: ön koşullar sağlanmadı";
    [ObservableProperty] private string _lureDecisionStatus = string.Empty;
    private string _lureSkillSignature = string.Empty;
    private object? _lureRowsResolver;
    private int _lureDecisionKey = -1;

    // Masteries.
    public const string AutoMasteryNote =
        "Otomatik uzmanlık (phBot Masteries; OasisBot SkillsManager.UpdateMastery): ağaçta sağ tık › 'Otomatik yükseltmeyi aç' ile ✓ işaretlenen uzmanlıklar sırayla, uzmanlık seviyesi + Gap karakter seviyesinin altında kaldıkça birer seviye yükseltilir (0x70A2 [kimlik][1]). Bir sonraki seviyenin SP bedeli Media.pk2 LevelData'dan okunur; SP yetmiyorsa istek gönderilmez ve alttaki uzmanlığa SP harcanmaz. Her yükseltme sunucu onayı (0xB0A2), yeni seviye ve SP'nin tam bedel kadar düşmesiyle doğrulanır; ret ya da tutarsızlıkta otomatik yükseltme durur. Toplam sınır girilmişse aşılmaz; Avrupa karakterinde üçüncü sınıf açılmaz. SP harcar ve geri alınamaz: 'SP harcamasına izin veriyorum' işaretlenmeden hiçbir şey yapılmaz. Yalnız bot çalışırken uygulanır. Beceri seçimleri (✓ mor) yalnız plandır: beceri öğrenme isteği (0x70A1) ALROREX'da doğrulanmadı, gönderilmez.";

    [ObservableProperty] private string _masteryMessage = string.Empty;
    [ObservableProperty] private string _masteryAutoOrderText = string.Empty;
    [ObservableProperty] private string _masteryAutoStatus = "Otomatik yükseltme: kapalı";
    /// <summary>
    /// Starts as Inactive to match the "kapalı" text on the line above. Set these two together so
    /// they never disagree.
    /// </summary>
    [ObservableProperty] private MasteryAutoState _masteryAutoStatusState = MasteryAutoState.None;
    // The attack-skill block's compact line (rule count + live status);
    // kept separate from _masteryAutoStatus.
    [ObservableProperty] private string _skillAutoStatus = string.Empty;
    private string _masteryLiveKey = string.Empty;

    // Plan-contradiction detector, cached by the settings signature.
    private string _masteryProblemsKey = string.Empty;
    /// <summary>
    /// Starts empty with an empty key. No plan contradiction is reported until the first check
    /// computes a signature.
    /// </summary>
    private IReadOnlyList<string> _masteryProblems = Array.Empty<string>();

    public const string MasteryNote =
        "Açmak/seçmek SP harcamaz. Sağ tık: yükselt / otomatik aç-kapat. ✓ yeşil: otomatik etkin · ✓ turuncu: beklemede · ✓ mor: beceri planı (0x70A1 doğrulanmadı: beceri isteği gönderilmez).";

    // Full detail on hover.
    public const string MasteryNoteTip =
        "Ağaç, karakterin ırkına göre (karakter verisindeki model: Çin/Avrupa) Media.pk2 uzmanlık tablosundan (skillmasterydata) ve SkillData'dan kurulur; karakterde seviyesi 0 olan uzmanlıklar da listelenir. Gerçek seviye her düğümün yanında yazılır (Cold/Lightning/Fire, Güç uzmanlığının alt sayfalarıdır: seviyeleri ortaktır). Beceriler beceri penceresindeki sütunlara (beceri grubu) ayrılır. Seviyeler 0x3013 karakter verisinden ve 0xB0A2 güncellemesinden gelir. Her satırda üç ayrı bilgi: (a) oyunun bilinen önkoşulları (✔ tamam, ▲ önkoşul uygun ve komut destekli, △ önkoşul uygun ama komut desteklenmiyor, ◇ SP yetersiz, ✖ eksik, ? bilinmiyor), (b) komutun uygulamada desteklenip desteklenmediği, (c) gönderilen isteğin sunucu sonucu. Uzmanlık +1 koşulları: karakter seviyesi sınırı, Avrupa sınıf kısıtı (en çok 2 sınıf; SRO kuralı, ALROREX'da canlı doğrulanmadı), LevelData bedeli, SP, toplam uzmanlık sınırı (oyun verisinde sayı yok: ayardan ya da sunucu reddinden; yoksa bilinmiyor — sınırsız sayılmaz). Beceri öğrenme koşulları: ırk, önceki seviye, gerekli uzmanlık seviyesi, ön koşul beceriler, STR/INT (ALROREX verisinde yok), SkillData bedeli, SP. Bulunmayan bedel 'bilinmiyor' yazılır, 0 sayılmaz. 'Uzmanlık +1' ve 'Maksimum seviyeye yükselt' (0x70A2) onay sorusuyla gönderilir; aynı anda tek istek bekler; sonuç ancak sunucu onayı VE beklenen seviye/SP değişimi görülünce 'başarılı' olur (ret: 'reddedildi', yanıt/değişim yok: 'belirsiz'); otomatik yeniden deneme yoktur. Beceri yükseltme yalnız seçim ve plandır: Beceri öğrenme isteği (0x70A1) doğrulanmadı: OasisBot kaynağında istek kurucusu yok (yalnız 0xB0A1 yanıt işleyicisi var); oyun kayıtlarında (reports\\oyun-kayitlari) ve phBot köprü kayıtlarında (phbot-paket) 0x70A1/0xB0A1 örneği yok. Tahmini paket gönderilmez; hiçbir SP harcanmadı. Gereken kabul örneği: docs\\referans\\BECERI-OGRENME-KABUL.md.";

    private readonly MasteryTreeModel _masteryTree = new();
    private RefData? _treeRefs;
    private bool _treeRefsRequested;
    private SkillCharacterState? _treeSample;
    private DispatcherTimer? _masteryTimer;

    /// <summary>
    /// Same starting text as _masteryDetailTitle. Edit both to keep the summary and the detail pane
    /// consistent before the tree is built.
    /// </summary>
    [ObservableProperty] private string _masteryTreeSummary = "Ağaç hazır değil: karakter bölümü açıldığında kurulur.";
    [ObservableProperty] private string _masteryTreeSummaryTip = string.Empty;
    [ObservableProperty] private MasteryTreeNode? _selectedTreeNode;
    [ObservableProperty] private string _masteryDetailTitle = "Ağaç hazır değil: karakter bölümü açıldığında kurulur.";
    [ObservableProperty] private string _masteryDetailSubtitle = string.Empty;
    [ObservableProperty] private string _masteryDetailIcon = string.Empty;
    [ObservableProperty] private string _masteryDetailText = string.Empty;
    [ObservableProperty] private string _masteryVerdictText = string.Empty;
    [ObservableProperty] private MasteryNodeTone _masteryVerdictTone = MasteryNodeTone.Unknown;
    [ObservableProperty] private string _masteryPrereqLine = string.Empty;
    [ObservableProperty] private string _masterySupportLine = string.Empty;
    [ObservableProperty] private string _masterySupportTip = string.Empty;
    [ObservableProperty] private string _masteryResultLine = string.Empty;
    [ObservableProperty] private string _masteryButtonTip = string.Empty;
    [ObservableProperty] private string _skillButtonTip = string.Empty;
    [ObservableProperty] private string _masteryRequestText = string.Empty;
    [ObservableProperty] private string _skillRequestText = string.Empty;
    [ObservableProperty] private string _masteryRunText = "Yönetilen çalıştırma kapalı.";
    /// <summary>
    /// False by default, in line with the "Yönetilen çalıştırma kapalı." text above.
    /// </summary>
    [ObservableProperty] private bool _masteryRunActive;
    [ObservableProperty] private MasteryView? _selectedMastery;

    // Non-null while a managed scenario is in progress. At most one
    // scenario exists, so there is no run list to grow: the same one is
    // replaced by the next request.
    private MasteryRun? _masteryRun;

    // Module availability page. Items and grouping are derived once from
    // ModuleCatalog; the ViewModel never lists modules by hand here.
    private readonly ObservableCollection<BotSection> _menuSections = new();
    private readonly Dictionary<string, BotSection> _sectionItems = new();
    private IReadOnlyList<BotSection> _allSections = Array.Empty<BotSection>();
    /// <summary>
    /// "null!" only silences the nullable warning. Both fields stay null until assigned, and any
    /// use before that throws NullReferenceException.
    /// </summary>
    private ModuleRegistry _moduleRegistry = null!;
    private ModuleContext _moduleContext = null!;
    private BotSection? _selectedSection;

    // Last values handed to ModuleContext.
    private object? _availabilityWorld;
    private object? _availabilityStatus;
    private bool _availabilityBusy;

    private IReadOnlyList<HiddenAutomationNotice> _hiddenAutomations = Array.Empty<HiddenAutomationNotice>();

    public const bool CollisionTargetFilterWired = true;

    // Engel mekaniği Movement bölümünde (phBot Preferences.Movement düzeni).
    public const string CollisionNote =
        "Engelde sunucu karakteri durdurur (0xB023); gezgin durulan yeri hatırlar, yandan ara nokta dener, aynı engele ikinci kez yürümez.";

    public const string CollisionTooltip =
        "Tek hareket yürütücüsü GameActions.MoveToAsync (0x7021). Her motor turunda en çok bir yürüme isteği gider; koruma/iksir arada çalışır. Varış: sunucu son adımı kabul etti (0xB021) ve beklenen sürede durdurma (0xB023) gelmedi; sunucu konumu sapmışsa yankıyla doğrulanır. Eski kayıt (23 dosya): 118 yankının hepsinde varış noktası istekle aynı; engelde 0xB023 engel noktasında geldi (Donwhang, 01.12 01:39 ve 01:41). Navmesh: Data.pk2 navmesh\\nv_*.nvm + nesne çarpışma ağları (salt okuma); zindan navmesh'i okunmaz.";

    public const string NavigateObstaclesTooltip =
        "phBot: Navigate around obstacles. Kapalıysa ilk engelde yürüyüş 'engellendi' gerekçesiyle biter.";

    public const string UseNavMeshTooltip =
        "Yürümeden önce düz yolun engelden geçip geçmediği Data.pk2 navmesh'iyle denetlenir; geçiyorsa ara noktalı yol planlanır. Harita yalnız tavsiyedir: harita 'yol yok' dese de son kararı sunucu verir.";

    public const string CollisionDetectionTooltip =
        "phBot: Enable collision detection in the training area (engel arkasındaki canavar ve eşyayı atla). Gezgin tarafı hazır (Navigator.LineOfSight); saldırı/toplama hedef seçimine bağlantı ana ajan yamasını bekliyor.";

    public const string NavigateDropsTooltip =
        "phBot: Navigate to item drops. Toplama yürüyüşüne bağlantı yamayı bekliyor.";

    // Manual navmesh check.
    [ObservableProperty] private string? _navMeshCheckText;
    [ObservableProperty] private bool _navMeshChecking;

    // Notifications.
    public const string NotificationListNote =
        "Bildirimler gerçek oyun ve oturum olaylarıdır. Aynı tür ve metin 30 sn içinde tekrar yazılmaz. Karakter seçimi, oyuna giriş ve bağlantı kesilmesi Worker'ın kullanıcı günlüğü satırından bu pencerede üretilir; diğerleri Worker'ın oyun verisinden. Seçenekler'de kapatılan tür burada görünmez (motor olayı yine işler).";

    public const string NotificationOptionsNote =
        "Yalnız motorun gerçekten algıladığı olaylar listelenir; algılanmayanlar (simya, görev, GM görünmesi, kendi tezgâh satışı) gösterilmez. Kapatılan bildirim listede görünmez, pencereyi yakıp söndürmez ve uyarı sesi çalmaz; motor olayı yine işler (sayaçlar, koruma, koşullar, Ses bölümü etkilenmez). Günlük süzgeçleri yalnız kullanıcı günlüğünü (özet görünüm) süzer; ret/hata satırları ayrıca seçilmedikçe görünür kalır, Ayrıntılı log ve dosya değişmez. Kalıcı olması için 'Ayarları Kaydet'.";

    [ObservableProperty] private string _notificationFilter = NotificationFeed.AllKinds;
    [ObservableProperty] private string _notificationAttention = string.Empty;
    private DateTime _lastNotificationUtc;
    private SessionNotificationLog? _sessionNotes;
    /// <summary>
    /// Prefix of per-key entries in the stored settings. Renaming it orphans every entry already
    /// saved under the old prefix.
    /// </summary>
    internal const string NotesClearedSettingPrefix = "bildirim_temizlendi_";

    public const string ChatBlockNote =
        "phBot 'Engelle' karşılığı. Her girdi oyuncu adının TAMAMIYLA eşleşen düzenli ifadedir (büyük/küçük harf duyarsız): 'Spam.*' Spam ile başlayan bütün adları, düz bir ad yalnız o oyuncuyu engeller. Bu bot oyun istemcisi açmadığı için engel bu pencerede uygulanır: engellenen oyuncunun iletisi sohbet kaydında görünmez; fısıltısı bildirim, pencere uyarısı ve ses üretmez. Oyuna hiçbir şey gönderilmez (oyunun kendi engel listesi değildir). GM ve duyuru iletileri gizlenmez. phBot'un 'gold spam'ı otomatik engelleme' özelliği eklenmedi (tahmine dayalı süzgeç olurdu). Kalıcı olması için 'Ayarları Kaydet'.";

    [ObservableProperty] private string? _selectedChatBlock;
    /// <summary>
    /// Prefilled with the note's own example. As a whole-name, case-insensitive pattern, "Spam.*"
    /// matches "Spam", "spammer1" and "SPAMBOT", but not "NoSpam".
    /// </summary>
    [ObservableProperty] private string _newChatBlock = "Spam.*";
    [ObservableProperty] private string _chatBlockMessage = string.Empty;
    [ObservableProperty] private SettingsBackupRow? _selectedSettingsBackup;
    [ObservableProperty] private string _settingsBackupMessage = "Ayar yedeği listesi henüz alınmadı.";

    public const string TownOptionsNote =
        "Fazlalık satışı: alım listesinde 'hedef stoka tamamla' kipindeki satırın eşyası çantada + kuşanılmış olarak hedeften fazlaysa fazlası rotadaki ilk dükkân NPC'sine satılır (yığının yalnız fazla kısmı). Hesap varlığını değiştirir: Toplama Filtresi'ndeki 'satış/depo/guild aktarımına izin ver' de açık olmalı. Rastgele sapma: şehir rotasının her yürüme noktasına her eksende ± bu kadar birim eklenir (1–10). Yere atma (v0.4.24): Toplama Filtresi'nde 'Yere at' seçili eşyalar şehir turunun başında atılır; geri dönüşsüzdür, kuşanılmış/SOX/elle atılamaz eşya atılmaz.";

    public const string PickupOptionsNote =
        "Önce topla açıkken her döngüde önce yerdeki eşya, sonra saldırı (phBot varsayılanı; önceki sürümlerde de böyleydi). Çanta dolu iken (kutu kapalı): altın toplanır; çantada dolmamış yığını olan yığınlanabilir eşya toplanır; yeni yer gerektiren eşya toplanmaz (yerdeki adet o yığına sığmazsa sunucunun davranışı canlı doğrulanmadı). Artı eşikleri yalnız donanım eşyalarına (silah, zırh, aksesuar) uygulanır.";

    public const string PartyMembersG11Note =
        "Üyeler sunucunun parti paketlerinden (0x3065, 0x3864); HP/MP onluk yüzdedir. ★ lider. 'Görünmüyor': üye görüş alanında değil — uzakta ya da çevrimdışı olabilir; ALROREX'da çevrimdışı bilgisini taşıyan alan doğrulanmadı. 'Partiden at' yalnız liderken (0x7063, OasisBot); sonuç eylem kaydında.";

    public const string PartyMatchingNote =
        "Parti eşleştirme biçimleri OasisBot'un ALROREX dalından (ilan 0x7069, güncelle 0x706A, kaldır 0x706B, liste 0x706C, katıl 0x706D, istek yanıtı 0x308D); ALROREX eski kayıtlarında örnek yok, canlı denenmedi. Otomatik ilan bot çalışırken verilir, süresi dolunca kaldırılıp yeniden verilir; katılım isteğini yapan oyuncunun adı pakette ayrıştırılmıyor (kanıt yok).";
    public const string PartyMatchingGateText =
        "Parti Arama gönderimleri kapalı: OasisBot ALROREX dalındaki biçimler kaynakta var, ancak gerçek ALROREX istek ve yanıt kaydıyla doğrulanmadı.";

    public const string PartyTableNote =
        "Tablo sunucunun parti verisinden (0x3065 kuruluş, 0x3864 katılma/ayrılma/HP-MP/konum/lider). HP / MP sunucunun bildirdiği onluk yüzde. Konum: üye görünüyorsa varlık konumu, değilse parti verisindeki son konum; sunucu konum göndermediyse 'bilinmiyor' (tahmin yok). Davet sütunu: katılma durumu ya da gönderdiğimiz davetin sunucu sonucu. Kendi satırınız kalın; lider ★.";

    public const string PartyMatchingHiddenNote =
        "phBot'taki 'Şifre' kutusu yok: ALROREX istemcisinin parti arama metinlerinde ve kayıt penceresinde parola alanı yok (Media.pk2 textuisystem_3000/3100, resinfo\\IFPartyMatchRegister.txt). 'Listede olmayan oyuncuları engelle (en çok 20)' yok: oyundaki sunucu kayıtlı 'Parti Eşleştirme Engellemesi' (textuisystem_4900) vardır ama engelleme isteğinin paket biçimi kaynakta yok.";

    [ObservableProperty] private PartyMemberRow? _selectedPartyRow;
    [ObservableProperty] private string _partyOperationText = "Onaylanan parti (sunucu verisi)";
    private (uint, DateTime)? _answeredPartyInvite;

    // Party invite candidates and the local party name lists.
    [ObservableProperty] private PartyInviteCandidate? _selectedInviteCandidate;

    // Party request in flight.
    /// <summary>
    /// A single field: only one party request can be marked as in flight, and assigning a new one
    /// overwrites the previous mark.
    /// </summary>
    private PartyOp? _partyOp;

    [ObservableProperty] private string _selectedPartyLeader;
    [ObservableProperty] private PartyListRow? _selectedPartyListRow;
    [ObservableProperty] private string _partyLeaderEntry = "name";
    [ObservableProperty] private string _partyListEntry = string.Empty;
    [ObservableProperty] private string _partyListMessage = string.Empty;

    private bool _syncingPartyLists;
    [ObservableProperty] private string _partyNameTest = string.Empty;

    // Party matching.
    [ObservableProperty] private PartyMatchingEntryView? _selectedMatchingRow;
    [ObservableProperty] private string _matchingJoinNumber = "1";
    [ObservableProperty] private string _matchingTitleFilter = string.Empty;

    // Pet section.
    public const string PetNote =
        "Çağırma pet eşyasını kullanır (0x704C); canlandırma canlandırma iksirini ölü pet eşyasına uygular; geri gönderme 0x7116 (binek/kervan 0x70C6); HGP iksiri pete verilir. Kaynak: phBot Pet kılavuzu + OasisBot COS kodu. 'Saldırma' (pet pasif modu) ve 'Fellow SP recall' için paket kaynağı bulunamadı: uygulanmadı.";

    public const string PickPetShortNote =
        "Pet ile toplama isteği: desteklenmiyor — kanıt yok · ayarlar karar ve karakter yedeğini yönetir";

    public const string PickPetNote =
        "desteklenmiyor — kanıt yok: ALROREX'da pet ile toplama isteğinin örneği yok (23 oyun kaydında 0x70C5/0xB0C5/0x705C ve toplama peti verisi 0x30C8 tür 4 hiç görülmedi); OasisBot Cos.PickupAsync 0x70C5 [pet UID][8][eşya UID] gönderir ama aynı kaynak istemcinin pet toplamasını 0x705C [UID][8] olarak yakalar (CosActionRequestHook) — opcode çelişkili, istek kurulmadı. Bu sekmedeki ayarlar yalnız karar katmanını (hangi eşya, menzil, sahiplik, şehir, pet çantası) ve pet alamazken karakterin toplamasını yönetir; istek kapısı kapalıyken pet hiçbir eşyaya gönderilmez. Toplama peti çağırma (pet eşyası 0x704C) ve geri gönderme (0x7116) mevcut işlevlerdir. Pet envanteri çağırma anındaki 0x30C8 verisidir (OasisBot biçimi, ALROREX'da doğrulanmadı).";

    public const string PetListNote =
        "Çağrılmış pet ve binekler (0x30C8). 'Görünmüyor': pet kaydı sürüyor ama varlığı görüş alanında değil (0x3016). Ölüm 0x30BF, sona erme (geri gönderme/süre dolumu) 0x30C9 tür 1 ile işlenir. Sağ tık: geri gönder.";

    [ObservableProperty] private PetItemView? _selectedPetItem;
    [ObservableProperty] private PetStatusView? _selectedActivePet;

    public const string PickupGuildStoreNote =
        "Guilde aktar: karar işlevi hazır (PickupFilterPlan.GuildStores: kalsın adedi ve korumalarla). Guild deposu yürütücüsü (G10-C: DoGuildStorage, OasisBot 0x7034 [0x1E]; ALROREX'da canlı kabulü henüz görülmedi) yalnız rotasında DoGuildStorage adımı ve 'Guild deposunu kullan' seçeneği olan şehir turunda çalışır. Bu kutuyu işaretlemek tek başına oyun eylemi göndermez.";
    public const string PickupGuildTakeNote =
        "Guild'den Al: guild deposundan alma isteği kanıtsız (OasisBot'ta yalnız yanıtı var); bu botta yok.";

    public const string PickupSoxNote =
        "* SOX eşyalar ve kuşanılmış silah/zırh hiçbir kuralla satılmaz, depolanmaz, aktarılmaz, atılmaz. Kurallar ItemData kimliğiyle tutulur.";

    public const string PickupPetColumnNote =
        "Pet: toplama peti kullanılabiliyorsa (Pet › Toplama) bu eşyayı pet toplar. Pet ile toplama isteği: desteklenmiyor — kanıt yok: şu an pet hiçbir eşyayı toplamaz. 'Pet' işaretli eşya, Pet › Toplama 'pet yokken karakterle topla' açıksa karakterle toplanır; Topla da işaretliyse her durumda karakter toplar.";

    public const string PickupUsePickPetNote =
        "phBot 'Toplama peti kullan' = Pet › Toplama 'Toplama petini kullan' (aynı ayar). Devre dışı: Pet ile toplama isteği: desteklenmiyor — kanıt yok (G10-A). Kanıt gelince Pet › Toplama ile birlikte tek yerden açılır. 'Pet' işaretli eşyalar bu sürede aşağıdaki 'pet yoksa karakter ile topla'ya göre karaktere düşer.";

    public const string PickupOptionsSummary =
        "Toplama sırası: öncelik (büyük önce), eşitlikte en yakın. Önce topla açıkken her döngüde önce yerdeki eşya, sonra saldırı. Çanta dolu iken (kutu kapalı): altın toplanır; dolmamış yığını olan yığınlanabilir eşya toplanır; yeni yer gerektiren eşya toplanmaz. Toplama isteği sürerken eşya yerden kaybolursa 2 sn içinde envantere gelmezse hedef bırakılır. Artı ve Blue korumaları yalnız donanıma uygulanır. Satış/depolama/atma isteği gönderilmeden hemen önce Worker'da SOX ve kuşanılmış eşya yeniden denetlenir.";

    public const string PickupOwnershipNote =
        "Açıkken yalnız sahipsiz eşya ve sahip kimliği karakterin Jid'i olan eşya toplanır (phBot 'Diğer oyuncuların eşyalarını topla' kapalı). Başka bir sahip kimliği 'sahiplik doğrulanamadı' sayılır: kendi düşüşümüzün sahip kimliği canlıda hiç görülmediği için başkasına ait olduğu kesin değildir; toplanmaz ama 'başkasının' diye yazılmaz. Kapalıyken her eşya denenir, sahibi olmayan eşyayı sunucu reddeder.";

    /// <summary>
    /// Readonly, like _pickupEzRows: bindings keep this instance, and refreshing means replacing
    /// its items.
    /// </summary>
    private readonly ObservableCollection<PickupRuleRow> _pickupRuleRows = new();
    private bool _pickupMirror;
    /// <summary>
    /// The settings object the pickup rule rows were last built from. Null until the first build.
    /// </summary>
    private BotSettings? _pickupRowsFor;
    [ObservableProperty] private string _pickupStatus = string.Empty;
    [ObservableProperty] private string _pickupSearchText = string.Empty;
    [ObservableProperty] private int _pickupSearchDegree = 7;
    private PickupSearchKind? _pickupSearchType;
    private readonly ObservableCollection<PickupEzRow> _pickupEzRows = new();
    private bool _ezLoaded;
    private int _ezSync;
    [ObservableProperty] private string _pickupEzStatus = string.Empty;
    [ObservableProperty] private string _pickupGroundStatus = string.Empty;

    private HashSet<uint>? _pickupSoundSeen;
    public const string PlayersNote =
        "Yakındaki oyuncular görünme paketinden (0x3015, grup 0x3017/0x3019/0x3018): ad, guild ve guild lakabı, iş türü/GM, açık tezgâh başlığı ve kuşanılmış eşyalar (+artı). Seviye pakette yok, gösterilmez. Tabloda ad ve guild; iş, tezgâh, lakap ve uzaklık satırın ipucunda. Liste elle yenilenir: bölüm ilk açıldığında bir kez ve 'Yenile' ile Worker'ın son anlık görüntüsünden kurulur (oyuna paket gitmez), uzaklığa göre sıralanır; arada gelen çevre paketleri tabloyu değiştirmez. Son yenileme saati listenin üstünde yazar. Seçili oyuncu yeni listede varsa seçili kalır, yoksa seçim kaldırılır ve not düşülür. Eşyalar seçili oyuncunun son yenilemedeki verisidir. Listeden oyuncu seçmek yalnız sağda eşyalarını gösterir: davet ya da takip başlatmaz. Davet yalnız seçtiğiniz oyuncuya onayınızla gider; oyuncu son görüntüde görünmüyorsa davet sorulmaz. Takip: oyuncunun sunucu konumuna en çok 100 birimlik adımlarla yürünür; hedef görünmezse yürünmez, süre dolunca takip durur. Takip 'Başlat' botu takip modunda başlatır (canlı test bütçesi açıksa saldırılar bütçeye sayılır).";
    public const string PlayersShortNote =
        "Seçim yalnız eşyaları gösterir.";
    public const string PlayersRefreshTip =
        "Listeyi Worker'ın son anlık görüntüsünden yeniden kurar ve uzaklığa göre sıralar (oyuna paket gitmez). Liste yalnız bölüm ilk açıldığında ve bu düğmeyle güncellenir; seçili oyuncu yeni listede varsa seçili kalır, eşyaları bu yenilemenin verisiyle gösterilir.";
    public const string PlayerPanelNote =
        "Eşyalar oyuncunun görünme paketinden gelir (yer numarası yok; yuva eşyanın Media.pk2 türünden). Düz çerçeve: liste tam, bu yuvada eşya yok. '?': bilgi gelmedi — sunucu bu yuvayı göndermiyor (küpe, kolye, yüzük hiç gelmez) ya da liste eksik. '!': belirsiz — listede referansta olmayan eşya var. '▣': eşya var ama simgesi bulunamadı. Simgenin üzerine gelince ayrıntılı eşya ipucu: ad, +artı, tür, derece, şartlar ve Media.pk2 temel (+0) değerleri ayrı başlıkta; sunucunun başka oyuncu için göndermediği değerler (güncel dayanıklılık, beyaz %, blue, soket, advanced elixir) 'Bilgi alınamadı'. İpucu açıkken fare tekerleği ipucunu kaydırır.";
    public const string PlayerAvatarBoxNote =
        "Aksesuarlar: oyuncunun AVATAR eşyaları — şapka, elbise, aksesuar (avatar eki), bayrak ve ruh. Küpe, kolye ve yüzükler bu kutuda değildir: çerçevede sol ve sağ sütunun altındadır (sunucu bunları göndermez, '?' görünür).";

    // Nearby players (Players tab) state; settings refs live here so the
    // live PlayersView can resolve item icons with the same refs instance
    // the equipment preview uses.
    private NearbyPlayersModel _nearby;
    private bool _playersSample;
    private WorldSnapshot? _playersSampleWorld;
    private RefData? _sampleTooltipRefs;
    private string? _sampleTooltipDirectory;
    // Last rebuild (UTC), null while empty.
    private DateTime? _playersRefreshedUtc;
    private string? _playersNotice;

    // Profile record the profile fields were filled from.
    private ProfileRecord? _fieldsFrom;
    private bool _savingProfile;

    public const string BerserkNote =
        "Berserk 0x70A7 [1] ile açılır (OasisBot); yalnız gösterge 5/5 ve karakter berserk durumunda değilken. Türler sunucunun görünme paketindeki nadirlik baytından okunur. 'Pillars' (rehberde açıklanmıyor) ve 'Script' (bu botta script yürütme yok) uygulanmadı.";

    public const string MonsterPreferenceNote =
        "Sağ tık: Ekle › Tür / Canavar…, Tercih Et, Yoksay, Uzak Dur, Normal, Kaldır. Kimlik kuralı tür kuralından önce; Tercih Et'ler arasında üstteki önce seçilir. Ayrıntı: üzerine gelin.";

    public const string MonsterPreferenceDetail =
        "Öncelik: kimlik (model) kuralı → tür kuralı → normal; tercih satır silinmeden değişir. Kararlar Saldırı Kaydı'nda (Tür: Karar).\nNormal: standart hedef seçimi.\nTercih Et: uygun hedefler arasında listede üstte olan önce seçilir (▲▼ ile sıra değişir); size o anda saldıran uygun canavarlar güvenlik için yine önce gelir.\nYoksay: saldırı hedefi seçilmez; size saldırsa da savunmada vurulmaz (Saldırı Kaydı'na 'Karar' yazılır). İksir, HP/MP koruması ve dönüş kuralları sürer.\nUzak Dur: hedef seçilmez; canavar uzaklaşma mesafesinden yakına gelince karakter ondan uzağa yürür. Mesafe +10 birimi geçince ya da canavar ölünce/görünmez olunca bırakılır. Mesafe 3 adımda büyümezse ya da 8 adımda yetmezse durur ve o canavar için 60 sn yeniden denenmez. Uzak Dur canavarının yakınındaki hedeflere, eşyalara ve alana dönüş adımlarına gidilmez.\nMevcut hedef Yoksay/Uzak Dur yapılırsa yeni saldırı gönderilmez; süren eylem için bir kez iptal istenir. Gönderilmiş istekler geri alınmaz.\nÜst sıradakine geç: açıkken yalnız önceliği gerçekten yüksek, uygun bir hedefe geçilir (en çok 4 sn'de bir); kapalıyken mevcut uygun hedef korunur.\nGörev canavarları (Media.pk2 tür 1/2/1/4, MOB_QT_*): 'Görev canavarlarına saldır' kapalıyken hedef seçilmez; size saldırırsa savunmada hedef olur, kimlik kuralı Tercih Et ise seçilir.";

    public const string QuestMonsterNote =
        "phBot 'Attack Quest Monster' karşılığı (varsayılan kapalı). Görev canavarı: Media.pk2 CharacterData tür 1/2/1/4 ve kod adı MOB_ (ALROREX'da 68 tür, hepsi MOB_QT_*; aynı adı taşıyan normal canavar ayrı kimliktir, ör. Tomb General Hyun 14825 unique / 22640 görev). Kapalıyken saldırı hedefi seçilmez; size saldırırsa kendini savunma için hedef olur; kimlik kuralı 'Tercih Et' ise seçilir.";

    /// <summary>
    /// By the rule this text states, every 3 points give the STR share to STR and the INT share to
    /// INT. Example: 6 points with 2/1 give 4 STR and 2 INT.
    /// </summary>
    public const string StatPointNote =
        "Otomatik dağıtım bot çalışırken yapılır: yeni kazanılan ve önceden birikmiş bütün boş puanlar orana göre (her 3 puanda STR payı kadar STR, INT payı kadar INT) dağıtılır; ör. 12 puan ve 0/3 → 12 INT. Döngüdeki konum profil başına saklanır, yarım kalan dağıtım yeniden girişte oranı bozmaz. Her puan için tek istek (0x7050 / 0x7051, OasisBot); sunucu onayı ve boş puanın azalması görülmeden sıradaki istek gönderilmez, ret ya da yanıtsızlıkta otomatik dağıtım durur (tekrar denenmez). Geçersiz dağılımda (toplam ≠ 3) hiç başlamaz. Stat puanı geri alınamaz; elle '+' her basışta onay ister. Bu ayar uzmanlık/beceri SP'sini harcamaz.";

    // Stat points: saved cycle position text.
    private string? _statCycleText;

    public const string MiscNote =
        "Uygulanmayanlar: 'Statue of Justice' (rehbere göre artık gereksiz), %50/%0 EXP (yalnız SilkroadR), oyundan berserk/görünmezlik kaldırma (istemci modu; motor clientless), iş bineğini yeniden çağırma (iş/kervan sistemi yok). Bağlantı kesme düzgün çıkışla (0x7005) yapılır; yeniden giriş yapılmaz.";

    // ---------------- Monsters tab ----------------

    // Monsters tab: shared picker state (the same catalog)
    [ObservableProperty] private RarityChoice? _selectedRarity;
    [ObservableProperty] private MonsterChoice? _selectedMonster;
    [ObservableProperty] private MonsterPreferenceRow? _selectedPreferenceRow;
    [ObservableProperty] private int _newPreferenceIndex;
    [ObservableProperty] private string _monsterSearch = "";
    [ObservableProperty] private string _protectionMessage = string.Empty;

    private SnapshotCoalescer? _snapshots;
    private bool _detached;
    private long _phaseT0;

    // Change signal: counts published snapshots; per-section versions.
    private long _worldVersion;
    /// <summary>
    /// The version counters are long. Even at one snapshot per millisecond, 2^63 takes about 290
    /// million years to wrap.
    /// </summary>
    private readonly Dictionary<string, long> _sectionVersion = new();
    private long _globalVersion;
    public const string ScriptOptionsNote =
        "Bu seçenekler şehir rotasının (gömülü phBot şehir komutları) yürünmesine uygulanır: dönüş kuralından sonraki şehir turu, bot şehirde başlatılınca yapılan tur ve 'Şehir turunu şimdi çalıştır'. Takılma: bir yürüme denemesi hedefe en az 2 birim yaklaştırmadıysa ilerleme yok sayılır. Dönüş parşömeni seçenekleri parşömenle şehrin dönüş noktasına ışınlanıp turu bir kez yeniden başlatır (ikinci kez denemez); karakter bir şehir rotasında değilse parşömen kullanılmaz. İkisi de kapalıyken eski davranış: art arda 3 ilerlemesiz denemede tur durur.";

    public const string ScriptCommandsNote =
        "Şehir rotaları uygulamaya gömülüdür (kullanıcının phBot Town dosyaları); komut dosyası seçilmez. Rota yürüme/ışınlanma/NPC adımları şehir turu yürütücüsünde, diğer komutlar (wait, cast, use, stop, disconnect, profile, terminate) komut yürütücüsünde çalışır. DoScript yalnız şehir rotasının sonudur; ışınlanma ya da NPC adımı yerine kullanılmaz. Desteklenmeyen komut satırı planda not edilir ve gerekçesiyle atlanır.";

    public const string ScrollNote =
        "Eşleme Media.pk2'den: tür 3/3/13/1 eşyanın Desc1 alanı uyguladığı buff becerisinin kodudur; o becerinin parametreleri etkiyi verir (hste hız, stri STR, inti INT, hr isabet, er kaçınma, hpi/mpi azami HP/MP, dru/odar hasar). Yalnız bu etkilerin aileleri desteklenir; fener, premium paket, EXP/SP ve etkisi tanımsız ürünler katalogda görünse de kullanılmaz. Kullanım sunucu yanıtı + ürünün buff'ının yeni jetonla görünmesi + çantadaki adedin azalmasıyla doğrulanır. Yanıt belirsizse ürün (ve aynı grup) en az 5 dk kullanılmaz; buff görünürse kullanılmış sayılır, adet azalıp buff görünmezse ya da art arda iki belirsiz yanıtta o oyun oturumunda kullanılmaz. Bu bellek motor yeniden başlasa da sürer. Scrollar yalnız bot çalışırken kullanılır.";

    public const string ScrollDecisionNote =
        "Karar (motor ve ekran aynı değerlendirme, GameData ScrollUsePlanner): eşleme → aile desteği → çakışma grubu verisi → kutucuk → çanta → kullanım belleği (oturum engeli, bekleyen kullanım) → açık buff'lar → yeniden deneme. Açık buff'la: aynı beceri / aynı Basic_Group / aynı Action_Overlap → çakışıyor (bekler; sunucunun ret mi değiştirme mi yaptığı kayıtlarda görülmedi). Birlikte kullanım dayanağı üç türdür: (1) birlikte gözlendi — bu ürün çifti eski kayıtta aynı oyuncuda görüldü (kayıt ve saat ipucunda); (2) genel veri kuralı — R1: aynı Overlap sınıfları kayıtta birlikte görüldü, R2: Overlap'lar farklı, sıfırdan farklı, ortak baytsız ve kanıt sınıflarında; (3) yetersiz → doğrulanmadı, kullanılmaz (Overlap 0, kısmen ortak, kapsam dışı, referansta yok). Kaynak: 23 eski oyun kaydının çevrimdışı yeniden oynatılması (29.11–01.12; çevredeki oyuncular dahil); OasisBot ItemSkillInUse (kaynakta 'Overlap bit eşlemi olabilir' notu). Canlı tüketim kanıtı değildir: kayıtlarda kendi scroll kullanımımız yok.";

    public const string ScrollShortNote =
        "İşaretli ürün yalnız dayanağı varsa kullanılır: açık buff'la birlikte görülmüş ya da genel kuralın kapsamında. Dayanağı yetersizse 'doğrulanmadı' yazar ve kullanılmaz; aynı buff/grup açıksa bekler. Durumun ayrıntısı (kimlikler, kayıt ve saat) satırın ipucundadır.";

    public const string ScrollAlwaysChecksShort =
        "Her zaman denetlenir: çantada bulunma, açık buff, çakışma grubu (Action_Overlap), birlikte kullanım dayanağı. Ayrıntı: üzerine gelin.";

    public const string ScrollAlwaysChecksNote =
        "Her zaman denetlenir (kapatılamaz): çantada bulunma; aynı buff açıksa kullanılmaz; aynı beceri grubu ya da çakışma grubu (Action_Overlap) açıksa bekler; açık buff'larla birlikte kullanım dayanağı yoksa 'doğrulanmadı' (kullanılmaz); belirsiz sonuçtan sonra bekler. Kullanım aralığı aynı ürünün iki doğrulanan kullanımı arasındaki en kısa süredir.";

    public const string ScrollExpSpNote =
        "EXP/SP güçlendiricileri (ör. Exp Booster %100, tür 3/3/13/21) kullanılmaz: Media.pk2'de buff becerisine bağları yok, kullanım sonucu sunucu yanıtıyla doğrulanamaz ve açık olup olmadığı görülemez (tekrar tekrar harcanabilir).";

    [ObservableProperty] private string _scrollTypeStatus = string.Format(CultureInfo.InvariantCulture, "Tür kataloğu: {0} tür (GameData.RefData.ItemTypes; seçtiğiniz ad/izinle kuralı kendiniz eklersiniz)", 163);
    [ObservableProperty] private ScrollRuleRow? _selectedScrollRow;
    [ObservableProperty] private ScrollCatalogRow? _selectedScrollCatalogItem;
    [ObservableProperty] private string? _scrollCategory;
    [ObservableProperty] private string _scrollMessage = string.Empty;
    [ObservableProperty] private string _scrollBagStatus = string.Empty;

    public const string StatsNote =
        "Sayaçlar yalnız sunucu paketlerinden: öldürme = bu oturumda saldırdığımız ve ölen canavar (0xB070 → 0x30BF); EXP 0x3056; SP 0x304E tür 2 artışı; altın 0x304E değişimi, 2 sn içinde gelen başarılı işlem yanıtına göre (alım/satış/depo 0xB034, onarım 0xB03E, yerden altın) ayrılır; yanıt gelmeyen, geç gelen ya da başarısız işlemin değişimi zorla bir kaleme yazılmaz, 'nedeni bilinmeyen' sayılır. Toplam profil başına kaydedilir (30 sn'de bir ve çıkışta). Saatlik oran 1 dakikadan kısa sürede gösterilmez.";

    // Settings import window.
    private SettingsImportUndo? _importUndo;
    private SettingsImportViewModel? _importVm;
    private Window? _importWindow;

    // Stall: sale list, live stall (server data only) and sales history.
    public const string StallShortNote =
        "Satış listesi, canlı tezgâh (yalnız sunucu verisi) ve satış geçmişi (yalnız sunucu satış bildirimi) ayrıdır.";

    /// <summary>
    /// The slot price is amount times unit price. For example, 100 × 15,000,000 = 1,500,000,000,
    /// which is over the 1,000,000,000 limit this text cites.
    /// </summary>
    public const string StallListNote =
        "Yalnız bu listedeki eşyalar, burada yazdığınız birim fiyatla satılır (varsayılan fiyat yok; bütün çanta taranmaz). Liste eşya türüne göredir: açılışta çantadaki uygun yığınlar (en çok 10 tezgâh yeri) kullanılır. SOX/nadir, kuşanılmış ve korumalı eşya (Toplama Filtresi › artı eşiği, Blue koruması, yedek silah) listeye eklenmez ve Worker'da gönderimden hemen önce yeniden denetlenir. Tezgâh yeri fiyatı adet × birim fiyattır (SilkroadDoc sınırı 1.000.000.000; ALROREX'da doğrulanmadı). Kalıcı olması için 'Ayarları Kaydet'.";

    public const string StallAutoNote =
        "Otomatik tezgâh bot çalışırken uygulanır: bot tezgâh kipine geçer (av, toplama ve yürüyüş yapılmaz; koruma sürer). Yalnız satış listesindeki eşyalar, listedeki fiyatla; kural adedi bu bot çalışmasında satılan kadar azalır. Tezgâh kapanınca (ürün kaldıysa) gecikmeden sonra yeniden açılır; ürün kalmayınca açılmaz; elle kapattıysanız 'elle kapatmaya saygı' açıkken açılmaz; yeniden açma sınırı döngüyü keser. Kapı kapalıyken açma denemesi 'gönderilmedi' olarak kaydedilir (10 dk arayla).";
    /// <summary>
    /// Readonly for the same reason as _imbueChoices: the bound collection instance never changes.
    /// </summary>
    private readonly ObservableCollection<StallRuleRow> _stallRules = new();
    private System.Collections.Generic.List<StallRule>? _stallRulesSource;

    private bool _stallInit;

    [ObservableProperty] private StallBagChoice? _selectedStallBagItem;
    [ObservableProperty] private StallRuleRow? _selectedStallRule;
    [ObservableProperty] private StallItemView? _selectedStallLiveItem;
    [ObservableProperty] private int _stallNewAmount = 1;
    /// <summary>
    /// ulong allows unit prices above int's 2,147,483,647. The amount times price product in
    /// StallListNote also fits easily.
    /// </summary>
    [ObservableProperty] private ulong _stallNewPrice = 1;
    [ObservableProperty] private string _stallMessage = string.Empty;
    private readonly List<StallCommandRow> _stallCommands = new();
    private StallSalesHistory? _stallHistory;
    private bool _stallBaseline;
    private DateTime? _stallSoldOutSeen;

    public const string StatPresetNote =
        "Hazır dağılım her 3 puanın nereye gideceğini seçer (kayıt STR/INT payı olarak saklanır). Otomatik dağıtım bot çalışırken her puan için tek istek gönderir; sıradaki istek ancak sunucu onayı (0xB050/0xB051) ve boş puanın azaldığı görülünce gider. Ret ya da yanıtsızlıkta durur. Elle '+1' de ancak sunucu onayıyla 'tamamlandı' yazar. Stat puanı geri alınamaz; bu sürümde canlı harcama testi yapılmadı.";

    [ObservableProperty] private string _statManualResult = "—";
    [ObservableProperty] private string _statAutoResult = "—";
    /// <summary>
    /// A single nullable tuple, so at most one stat request is watched at a time. That matches the
    /// rule that the next point waits for the previous confirmation.
    /// </summary>
    private (Guid Id, string Label, DateTime SentUtc)? _statWatch;

    /// <summary>
    /// Each listed split sums to 3, and STR is filled before INT within a cycle. Example: 7 points
    /// with 1/2 give 2 STR and 4 INT from two full cycles, then the leftover point goes to STR, for
    /// 3 STR and 4 INT.
    /// </summary>
    public const string StatPreviewNote =
        "Önizleme: biriken bütün boş puanlar dört dağılımla (3/0, 0/3, 1/2, 2/1) hesaplanır; sıra motorun kuralıyla aynıdır (her 3 puanda önce STR payı kadar STR, sonra INT). Kayıtlı döngü konumu yalnız kayıtlı dağılıma uygulanır ve pencere yeniden açılınca dosyadan okunur. Örnek puan yalnız bu ekranda tutulur (kaydedilmez) ve canlı sonuç değildir.";

    [ObservableProperty] private string _statPreviewSample = "0";
    [ObservableProperty] private string _statPreviewStatus = "—";
    [ObservableProperty] private string _statScopeText = StatPointPreview.ScopeText(null, null);
    private string _statPreviewKey = string.Empty;
    private string _statCyclePath = string.Empty;

    [ObservableProperty] private MasteryInfoRow? _selectedMasteryRow;
    [ObservableProperty] private string _masteryRowsStatus = string.Empty;
    private string _masteryRowsKey = false.ToString();
    private StorageCacheTracker? _storageCache;
    private readonly StorageTabState _storageTab = new();
    private readonly AvatarTabState _avatarTab = new();
    private StorageView? _storageView;
    private string _storageViewMessage = "-";
    private AvatarView? _avatarView;
    private string _avatarViewMessage = "-";

    [ObservableProperty] private StorageRow? _selectedStorageRow;
    [ObservableProperty] private AvatarRow? _selectedAvatarRow;

    // ---- Diriltme sekmesi ----

    public const string ResurrectNote =
        "Diriltme becerisi listesi karakterin bildiği ve Media.pk2'de diriltme olarak tanınan becerilerden gelir ('resu' parametresi, ölü bedene atılır). Bot, yarıçap içindeki ölü oyunculardan (tüm parti üyeleri ve/veya listedeki adlar) en yakınına beceriyi atar (0x7074). Aynı oyuncuya en çok 'deneme aralığı'nda bir; 'deneme sınırı' açıksa bu kadar denemeden sonra o oyuncudan vazgeçilir, oyuncu dirilince sayaç sıfırlanır. Ad tam eşleşir; düzenli ifade kullanılabilir (ör. Ali.*). Diriltme kabulü: karakter ölüyken gelen istek (0x3080) [1][1] ile kabul edilir (OasisBot biçimi).";

    /// <summary>
    /// Here a threshold of 0 turns that threshold off. It does not mean "heal at 0%".
    /// </summary>
    public const string HealingNote =
        "İyileştirme becerileri karakterin bildiği ve Media.pk2'de 'heal' parametresi olan becerilerden gelir (HP / MP / alan etiketi beceri verisinden). Sıra: kendi HP → partinin ortalaması (yalnız hedefsiz alan becerisi) → en düşük HP'li parti üyesi (yalnız hedefli beceri; üye görünür ve yaşıyor olmalı). Parti üyesi HP/MP'si parti verisinden %10 adımlarla gelir. Eşik 0 = o eşik kapalı. Kaydetmeyi unutmayın.";

    [ObservableProperty] private SkillChoice? _selectedAvailableResurrect;
    [ObservableProperty] private SkillRef? _selectedResurrectSkill;
    [ObservableProperty] private SkillChoice? _selectedAvailableHeal;
    [ObservableProperty] private SkillRef? _selectedHealSkill;
    [ObservableProperty] private string _newResurrectPlayer = string.Empty;
    /// <summary>
    /// These selections start empty but are declared nullable, so code reading them has to handle
    /// both null and empty for "nothing chosen". The party buff selections below start the same way.
    /// </summary>
    [ObservableProperty] private string? _selectedResurrectPlayer = string.Empty;
    [ObservableProperty] private string? _selectedNearbyPlayer = string.Empty;
    [ObservableProperty] private string _resurrectListStatus = string.Empty;
    [ObservableProperty] private string _healListStatus = string.Empty;

    // ---- Parti buff sekmesi ----

    public const string PartyBuffNote =
        "Soldaki liste karakterin bildiği, başka oyuncuya hedeflenebilen ve süreli (Media.pk2 'dura') buff becerileridir. Her buff için oyuncu ekleyin: bot, yarıçap içindeki, görünen ve yaşayan oyuncuda o buff (ya da aynı gruptan biri) yoksa beceriyi atar (0x7074 hedefli); aynı oyuncuya aynı buff en çok 8 sn'de bir denenir. Kendi buff'larınız Buff sekmesindedir. Alan (hedefsiz) buff'lar burada değil, Buff sekmesinde kullanılır.";

    [ObservableProperty] private SkillChoice? _selectedAvailablePartyBuff;
    [ObservableProperty] private PartyBuffRuleRow? _selectedPartyBuffRule;
    [ObservableProperty] private string? _selectedPartyBuffPlayer = string.Empty;
    [ObservableProperty] private string _newPartyBuffPlayer = string.Empty;
    [ObservableProperty] private string? _selectedPartyBuffCandidate = string.Empty;
    [ObservableProperty] private string _newPartyBuffNearbyName = string.Empty;
    [ObservableProperty] private string? _selectedPartyBuffNearbyName = string.Empty;
    [ObservableProperty] private string _partyBuffListStatus = string.Empty;
    private PartyBuffRule? _shownPlayersRule;
    private (Guid Id, string Label)? _teleportPending;

    // Town preview.
    [ObservableProperty] private string _townPreviewDetection = string.Empty;
    [ObservableProperty] private string _townPreviewSummary = string.Empty;
    /// <summary>
    /// Empty until the first town preview is built.
    /// </summary>
    [ObservableProperty] private string _townPreviewNotes = string.Empty;

    // Last town preview read.
    private DateTime _lastTownPreviewUtc;
    public const string TownGuildNote =
        "Guild deposu (DoGuildStorage): istek biçimi OasisBot kaynağından; ALROREX'da canlı görülmedi. Yalnız şehir rotasında DoGuildStorage/DoGuildStorageStore adımı varsa ve Toplama Filtresi'nde 'Guilde aktar' seçiliyse yapılır (gömülü phBot rotalarında bu adım yok). Guild deposundan alma kanıt olmadığı için yok. Karakterin guild adı bilinmiyorsa 'yakında üye varsa girme' açıkken girilmez.";

    // Trade section.
    private uint? _tradeSelectedRequestUid;
    private byte? _tradeSelectedMySlot;
    private byte? _tradeSelectedBagSlot;
    private bool _tradeSyncing;
    private (uint Uid, string Name)? _tradePicked;
    private TradeView? _tradeShown;
    private TradeView? _tradeLast;
    private TradeView? _tradeLost;
    private TradeOfferChange? _tradeTheirChange;
    private TradeOfferChange? _tradeMyChange;
    private string _tradeResult = string.Empty;

    /// <summary>
    /// Each pending trade request is kept with its id, key and send time, and there can be several
    /// at once.
    /// </summary>
    private readonly List<(Guid CommandId, string Gesture, DateTime Utc)> _tradePending = new();
    /// <summary>
    /// ValueTuple equality compares both values. The same player id with a new spawn time is a
    /// separate entry, so a player who reappears counts as new.
    /// </summary>
    private readonly HashSet<(uint PlayerUid, DateTime Utc)> _tradeRequestsSeen = new();
    private (DateTime SpawnedUtc, TradeState State)? _tradeLogged;
    private bool _tradeObserved;
    private string _tradeGoldInput = "1000000";
    private string _tradeBagSearch = string.Empty;
    public const string TradePlayersRefreshTip =
        "Liste yalnız Takas sekmesi ilk açıldığında ve 'Yenile' ile Worker'ın son anlık görüntüsünden kurulur (oyuna paket gitmez); arada gelen çevre paketleri listeyi değiştirmez. Sıra: yenileme anındaki uzaklık (en yakın üstte), eşitlikte ad. Sütunlar: Nick ve Guild (bilinmiyorsa —). ✉: bu oyuncudan bekleyen takas isteği (canlı). Takas isteği gönderilmeden önce Worker oyuncunun hâlâ görüşte, aynı adla ve yaşıyor olduğunu yeniden denetler; değilse göndermez.";

    // Trade players list.
    private uint? _tradeSelectedUid;
    private DateTime? _tradePlayersRefreshedUtc;
    private string _tradePlayersSession = string.Empty;
    private string _tradePlayersNote = "Yenilenmiş değil.";
    private HashSet<uint>? _tradeRequestMarks;

    [ObservableProperty] private string _trainingNewAreaName = "yeni alan";

    // Training areas and routes.
    public const string AnyArea = "(her alan)";
    public const string NoRoute = "(rota yok)";

    public const double RecordGap = 20;

    [ObservableProperty] private string? _trainingMessage = string.Empty;
    private bool _trainingSync;
    [ObservableProperty] private TrainingAreaRow? _selectedTrainingAreaRow;
    [ObservableProperty] private string _areaEditName = string.Empty;
    [ObservableProperty] private int _areaEditRadius = 50;
    [ObservableProperty] private int _areaEditPickupRadius = TrainingPickup.None;
    [ObservableProperty] private int _areaEditShapeIndex;
    [ObservableProperty] private string? _areaEditRoute = string.Empty;
    [ObservableProperty] private int _trainingMapRevision;
    [ObservableProperty] private int _trainingMapModeIndex;

    private int _selectedAreaIndex = -1;
    private bool _loadingAreaEditor;
    [ObservableProperty] private string? _selectedTrainingRouteName = string.Empty;
    [ObservableProperty] private RoutePointRow? _selectedRoutePointRow;
    [ObservableProperty] private string _trainingNewRouteName = string.Empty;
    [ObservableProperty] private int _routeWaitMs = 1000;
    [ObservableProperty] private bool _routeRecording;
    [ObservableProperty] private string? _routeCheckText = string.Empty;
    [ObservableProperty] private string _trainingShareText = string.Empty;
    [ObservableProperty] private TrainingConditionRow? _selectedTrainingCondition;
    [ObservableProperty] private int _conditionKindIndex;
    [ObservableProperty] private int _conditionValue = 3;

    [ObservableProperty] private string? _conditionFromArea = null;
    [ObservableProperty] private string? _conditionToArea = null;
    // Union Party.
    public const string UnionPartyShortNote =
        "Birlik Partisi: parti liderleri biletle partilerini birleştirir (guild birliği değil). Paket biçimi bilinmiyor: istek gönderilmez.";

    public const string UnionPartyNote =
        "Birlik Partisi (ALROREX Media.pk2 'UNION_PARTY'; phBot Union Party): bir parti lideri Birlik Partisi Bileti ile başka partilerin liderlerini davet eder ve partiler birleşir (phBot rehberi: mevcut partiye en çok 3 parti). Guild birliğinden (union) ayrıdır. Sunucunun birlik partisi paketleri (üyeler, davet, kabul/ret, tür, dağıt/ayrıl) OasisBot/RSBot'ta ve SilkroadDoc paket listesinde yok, 26 eski ALROREX kaydında örnek yok: bu yüzden üyeler gösterilemez ve hiçbir istek gönderilmez. Davet et / Kabul listeleri profilde saklanır ve ad sınamasıyla denenebilir. Ayrıntı: 'Kanıt' sekmesi.";

    public const string UnionClosedShortNote =
        "Oyuna gönderim kapalı. Birlik partisi protokolü doğrulanmadı.";

    public const string UnionClosedNote =
        "ALROREX'da davet, kabul, ret, tür değiştirme, ayrılma ve dağıtma istekleri doğrulanmadı. Listeler ve tercihler bu karakterin profilinde saklanır. Kanıt sekmesi işlem bazında kaynakları gösterir.";

    public const string UnionGroupsShortNote =
        "Listelerde yalnız üyeliği ve kaynağı doğrulanmış birlik oyuncuları gösterilir.";

    public const string UnionGroupsNote =
        "phBot'un başlıksız üç büyük listesi rehberde 'Union Party #1/#2/#3' olarak geçer: her biri birlikteki bir partinin bütün oyuncularını gösterir. Sunucunun birlik partisi üye paketi ALROREX'da çözülmediği için (OasisBot/SilkroadDoc'ta yok, kayıtlarda örnek yok) bu listeler doldurulamaz; tahminle veri üretilmez. Kendi partiniz Parti bölümündedir.";

    /// <summary>
    /// Unlike ChatBlockNote, where every entry is a regex, here only entries starting with "re:"
    /// are. A plain "Ali" matches only a player named Ali, in any letter case.
    /// </summary>
    public const string UnionListsNote =
        "Her girdi bir karakter adı (tam ad, büyük/küçük harf duyarsız) ya da 're:' ile düzenli ifade. E ekler, D seçili girdiyi kutudaki yazıyla değiştirir, S siler (Enter/Delete de çalışır). Kalıcı olması için 'Ayarları Kaydet'. Normal Parti listelerinden ayrıdır.";

    private readonly SnapshotCollection<UnionNameRow> _unionInviteRows = new();
    private readonly SnapshotCollection<UnionNameRow> _unionAcceptRows = new();
    private bool _unionHooked;
    private Alrorex.Shared.Bot.UnionPartySettings? _unionSettingsSeen;

    [ObservableProperty] private UnionNameRow? _selectedUnionInvite;
    [ObservableProperty] private UnionNameRow? _selectedUnionAccept;
    [ObservableProperty] private string _unionInviteInput = string.Empty;
    [ObservableProperty] private string _unionAcceptInput = string.Empty;
    [ObservableProperty] private string _unionMessage = string.Empty;
    [ObservableProperty] private string _unionNameTest = string.Empty;
}
