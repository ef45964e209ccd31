/*
 * Holds the bot window's editable state as fields marked with the CommunityToolkit.Mvvm
 * ObservableProperty attribute, which the toolkit's source generator turns into public properties
 * that raise change notifications when set. The class is partial so that the generated members can
 * join it. No method here links the fields; a bound view and the other parts of the class read and
 * write the generated properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Game;


namespace TallaRa.ViewModels;

public sealed partial class BotWindowViewModel : ObservableObject, IModuleAvailabilityHost, ISettingsImportHost
{
    /// <summary>
    /// The generator names each property by dropping the leading underscore and capitalizing the
    /// next letter, so this field becomes DivisionIndex.
    /// </summary>
    [ObservableProperty] private int _divisionIndex;

    [ObservableProperty]
    private string _proxyHost;

    [ObservableProperty] private int _proxyPort;

    [ObservableProperty]
    private string _proxyUser;

    [ObservableProperty] private bool _useProxy;

    [ObservableProperty] private bool _reloginEnabled;

    [ObservableProperty] private int _reloginBase;

    [ObservableProperty] private int _reloginMax;

    [ObservableProperty] private int _reloginAttempts;

    [ObservableProperty] private int _keepAlive;

    [ObservableProperty]
    private string _saveMessage;


    [ObservableProperty]
    private BotSettings _settings;

    [ObservableProperty]
    private string _settingsMessage;

    [ObservableProperty]
    private string _itemSearch;

    /// <summary>
    /// Starts as an empty string, not null.
    /// </summary>
    [ObservableProperty]
    private string _itemStatus = "";

    /// <summary>
    /// Nullable selections like this one start as null.
    /// </summary>
    [ObservableProperty]
    private ItemChoice? _selectedSearchItem;

    [ObservableProperty] private int _buyAmount;

    [ObservableProperty] private int _buyFromLevel;

    [ObservableProperty] private bool _buyOnce;

    [ObservableProperty] private bool _onlyTownBuyable;

    [ObservableProperty] private int _buyModeIndex;

    [ObservableProperty]
    private string _newAreaName;

    [ObservableProperty] private int _newAreaRadius;

    [ObservableProperty]
    private TrainingArea? _selectedArea;

    [ObservableProperty]
    private string _acceptListText;

    [ObservableProperty]
    private string _inviteListText;

    [ObservableProperty]
    private string _leaderListText;

    [ObservableProperty]
    private SkillView? _selectedAvailableAttack;

    [ObservableProperty]
    private SkillView? _selectedAvailableBuff;

    [ObservableProperty]
    private SkillRef? _selectedAttackSkill;

    [ObservableProperty]
    private SkillRef? _selectedBuffSkill;

    /// <summary>
    /// Both list statuses start as the text IDLE.
    /// </summary>
    [ObservableProperty]
    private string _skillListStatus = "IDLE";

    [ObservableProperty]
    private string _buffListStatus = "IDLE";

    [ObservableProperty]
    private string _skillFilter;

    [ObservableProperty]
    private string _devilSpiritAvatarText;
}
