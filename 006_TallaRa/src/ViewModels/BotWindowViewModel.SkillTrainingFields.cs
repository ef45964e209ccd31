/*
 * Holds one slice of the bot window's view-model state as CommunityToolkit observable fields,
 * covering selections, list statuses, town preview text, and training-area editing. The source
 * generator turns every field here into a public property without the underscore. Setting that
 * property raises PropertyChanged, so bound controls refresh when code assigns the generated
 * property rather than the field. The fields hold values only; no logic or call order lives in
 * this part of the class.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Alrorex.GameData;
using TallaRa.Models;
using TallaRa.Services;
using TallaRa.Services.Local;
using Alrorex.Shared;
using Alrorex.Shared.Bot;
using Alrorex.Shared.Encryption;

namespace TallaRa.ViewModels;

public sealed partial class BotWindowViewModel : ObservableObject, IModuleAvailabilityHost, ISettingsImportHost
{
    /// <summary>
    /// Status and message strings start as empty text rather than null, so bound text shows blank
    /// before any status is written.
    /// </summary>
    [ObservableProperty]
    private string _masteryRowsStatus = "";

    /// <summary>
    /// The selection fields are null until a row or skill is picked, so code reading them must
    /// handle the no-selection case.
    /// </summary>
    [ObservableProperty]
    private StorageRow? _selectedStorageRow;

    [ObservableProperty]
    private AvatarRow? _selectedAvatarRow;

    [ObservableProperty]
    private SkillChoice? _selectedAvailableResurrect;

    [ObservableProperty]
    private SkillRef? _selectedResurrectSkill;

    [ObservableProperty]
    private SkillChoice? _selectedAvailableHeal;

    [ObservableProperty]
    private SkillRef? _selectedHealSkill;

    [ObservableProperty]
    private string _newResurrectPlayer = "";

    /// <summary>
    /// These player selections are nullable yet start as empty text. Readers must therefore treat
    /// both null and empty as "nothing selected".
    /// </summary>
    [ObservableProperty]
    private string? _selectedResurrectPlayer = "";

    [ObservableProperty]
    private string? _selectedNearbyPlayer = "";

    [ObservableProperty]
    private string _resurrectListStatus = "";

    [ObservableProperty]
    private string _healListStatus = "";

    [ObservableProperty]
    private SkillChoice? _selectedAvailablePartyBuff;

    [ObservableProperty]
    private PartyBuffRuleRow? _selectedPartyBuffRule;

    [ObservableProperty]
    private string? _selectedPartyBuffPlayer = "";

    [ObservableProperty]
    private string _newPartyBuffPlayer = "";

    [ObservableProperty]
    private string? _selectedPartyBuffCandidate = "";

    [ObservableProperty]
    private string _newPartyBuffNearbyName = "";

    [ObservableProperty]
    private string? _selectedPartyBuffNearbyName = "";

    [ObservableProperty]
    private string _partyBuffListStatus = "";
    [ObservableProperty]
    private string _townPreviewDetection = "";

    [ObservableProperty]
    private string _townPreviewSummary = "";

    [ObservableProperty]
    private string _townPreviewNotes = "";

    [ObservableProperty]
    private string _trainingMessage = "";

    [ObservableProperty]
    private TrainingAreaRow? _selectedTrainingAreaRow;

    [ObservableProperty]
    private string _trainingNewAreaName = "";

    [ObservableProperty]
    private string _areaEditName = "";

    /// <summary>
    /// The numeric edit fields default to 0 until a value is assigned.
    /// </summary>
    [ObservableProperty]
    private int _areaEditRadius;

    [ObservableProperty]
    private int _areaEditPickupRadius;

    [ObservableProperty]
    private int _areaEditShapeIndex;

    [ObservableProperty]
    private string _areaEditRoute = "";

    /// <summary>
    /// The generated setter only notifies when the new value differs. Assigning the same number
    /// again raises no PropertyChanged.
    /// </summary>
    [ObservableProperty]
    private int _trainingMapRevision;

    [ObservableProperty]
    private int _trainingMapModeIndex;
}
