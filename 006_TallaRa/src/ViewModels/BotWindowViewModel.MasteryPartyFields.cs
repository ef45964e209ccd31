/*
 * Holds the backing fields for the bot window's mastery, skill, NavMesh check, notification, chat
 * block, settings backup and party panels. Each [ObservableProperty] field makes the
 * CommunityToolkit source generator emit a public property that raises PropertyChanged when it is
 * set to a different value, so bound controls refresh. The property name drops the underscore and
 * capitalizes the first letter. The initializers are what the UI shows until a new value is
 * assigned.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Alrorex.GameData;
using Alrorex.Shared.Game;
using Alrorex.Shared.Navigation;
using Alrorex.Shared.Networking;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfClipboard = System.Windows.Clipboard;
using WpfApplication = System.Windows.Application;
using WpfOpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfSaveFileDialog = Microsoft.Win32.SaveFileDialog;
using WpfMouseButton = System.Windows.Input.MouseButton;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfMouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfTabControl = System.Windows.Controls.TabControl;
using WpfSelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using WpfThickness = System.Windows.Thickness;
using DrawingBrush = System.Drawing.Brush;
using DrawingBrushes = System.Drawing.Brushes;
using DrawingColor = System.Drawing.Color;
using DrawingFont = System.Drawing.Font;
using DrawingBitmap = System.Drawing.Bitmap;
using DrawingGraphics = System.Drawing.Graphics;
using DrawingImage = System.Drawing.Image;
using DrawingPoint = System.Drawing.Point;
using DrawingRectangle = System.Drawing.Rectangle;
using DrawingSize = System.Drawing.Size;
using DrawingStringAlignment = System.Drawing.StringAlignment;
using DrawingStringFormat = System.Drawing.StringFormat;
using DrawingTextRenderingHint = System.Drawing.Text.TextRenderingHint;

namespace TallaRa.ViewModels;

public sealed partial class BotWindowViewModel : ObservableObject, IModuleAvailabilityHost, ISettingsImportHost
{
    /// <summary>
    /// The generated property is MasteryDetailSubtitle, and every field below follows the same
    /// naming pattern.
    /// </summary>
    [ObservableProperty] private string _masteryDetailSubtitle = "START HERE";
    [ObservableProperty] private string _masteryDetailIcon = "1";
    [ObservableProperty] private string _masteryDetailText =
        "Loaded add-ons use the official mastery interface. Pick a tree, then review and adjust the full allocation before release.";
    /// <summary>
    /// The verdict starts as a loading placeholder with a neutral tone. Text and tone are separate
    /// properties, so setting one leaves the other unchanged.
    /// </summary>
    [ObservableProperty] private string _masteryVerdictText = "Loading…";
    [ObservableProperty] private MasteryNodeTone _masteryVerdictTone = MasteryNodeTone.Neutral;
    [ObservableProperty] private string _masteryPrereqLine = "Nodes load from the game data";
    /// <summary>
    /// This is fixed default text and is not computed from tree data in this declaration.
    /// </summary>
    [ObservableProperty] private string _masterySupportLine = "Supported by all 3 trees";
    [ObservableProperty] private string _masterySupportTip =
        "When another tree needs this node, you must rank it here first in the same plan.";
    [ObservableProperty] private string _masteryResultLine = "No changes";
    [ObservableProperty] private string _masteryButtonTip =
        "Apply this loadout. Character loading is automatic when no loadout exists yet.";
    [ObservableProperty] private string _skillButtonTip =
        "Saves your hotbar and active skills into this character's skill loadout for process characters and event runs that use add-on controls.";
    /// <summary>
    /// Button captions are bound strings, so assigning new text relabels the same button without
    /// touching the view.
    /// </summary>
    [ObservableProperty] private string _masteryRequestText = "Add Plan";
    [ObservableProperty] private string _skillRequestText = "Add Hotbar";
    [ObservableProperty] private string _masteryRunText = "Mastery Run";
    /// <summary>
    /// Starts false, the default for bool, until a mastery run sets it.
    /// </summary>
    [ObservableProperty] private bool _masteryRunActive;

    /// <summary>
    /// Null means no mastery is selected. The generator also declares partial
    /// OnSelectedMasteryChanging and OnSelectedMasteryChanged hooks for this property.
    /// </summary>
    [ObservableProperty] private MasteryView? _selectedMastery;

    /// <summary>
    /// The compiler joins these concatenated literals into one constant string.
    /// </summary>
    [ObservableProperty]
    private string _navMeshCheckText = "Select an active server profile, then pick Check NavMesh. " +
                                       "The same out-of-game jump-update repair as installing a profile (when needed) plus the server pre-login " +
                                       "HTTP listing refresh.";

    /// <summary>
    /// Starts false, meaning no check is in progress.
    /// </summary>
    [ObservableProperty] private bool _navMeshChecking;

    /// <summary>
    /// Starts as an empty string rather than null, so bound text boxes and string operations always
    /// get a non-null value.
    /// </summary>
    [ObservableProperty]
    private string _notificationFilter = "";

    [ObservableProperty] private string _notificationAttention = "";
    /// <summary>
    /// Selection fields such as this one are nullable and are null when nothing is chosen, while
    /// the entry and message texts start empty.
    /// </summary>
    [ObservableProperty] private string? _selectedChatBlock;
    [ObservableProperty] private string _newChatBlock = "";
    [ObservableProperty] private string _chatBlockMessage = "";
    /// <summary>
    /// Null until a backup row is selected, so consumers must handle the no-selection case.
    /// </summary>
    [ObservableProperty] private SettingsBackupRow? _selectedSettingsBackup;
    [ObservableProperty] private string _settingsBackupMessage = "";
    /// <summary>
    /// The party row, invite candidate, leader and list-row selections are each independent
    /// nullable properties, and any of them can be null on its own.
    /// </summary>
    [ObservableProperty] private PartyMemberRow? _selectedPartyRow;
    [ObservableProperty] private string _partyOperationText = "";
    [ObservableProperty] private PartyInviteCandidate? _selectedInviteCandidate;
    [ObservableProperty]
    private string? _selectedPartyLeader;
    [ObservableProperty]
    private PartyListRow? _selectedPartyListRow;
    /// <summary>
    /// The party entry, message and test texts start empty and become whatever is typed or
    /// assigned.
    /// </summary>
    [ObservableProperty]
    private string _partyLeaderEntry = "";
    [ObservableProperty]
    private string _partyListEntry = "";
    [ObservableProperty]
    private string _partyListMessage = "";
    [ObservableProperty]
    private string _partyNameTest = "";
}
