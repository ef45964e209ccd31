/*
 * Holds part of the bot window view model's state as private fields marked [ObservableProperty],
 * from which the CommunityToolkit source generator builds public properties that raise change
 * notifications for WPF data binding. The fields cover config profile input, chat and condition
 * tab indexes, the condition-builder form, pending clause and action selections, game action
 * inputs and town tab details. No methods are defined here.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using Alrorex.Shared.Bot;

namespace TallaRa.ViewModels;

public sealed partial class BotWindowViewModel : ObservableObject, IModuleAvailabilityHost, ISettingsImportHost
{
	[ObservableProperty] private string _newConfigProfileName;
	[ObservableProperty] private string _configProfileMessage;
	[ObservableProperty] private int _chatTabIndex;
	[ObservableProperty] private ConditionRuleRow _selectedConditionRow;
	[ObservableProperty] private int _conditionTabIndex;

	/// <summary>
	/// These fields back the condition-builder form; the generated properties drop the leading
	/// underscore and capitalise the name, so _builderJoinIndex becomes BuilderJoinIndex.
	/// </summary>
	[ObservableProperty] private int _builderJoinIndex;
	[ObservableProperty] private Choice<ConditionSubject> _builderSubject;
	[ObservableProperty] private Choice<CompareOp> _builderOp;
	[ObservableProperty] private string _builderValue;
	[ObservableProperty] private string _builderArgument;
	[ObservableProperty] private Choice<ConditionActionKind> _builderAction;
	[ObservableProperty] private string _builderActionArgument;
	[ObservableProperty] private int _builderRepeatSeconds;
	[ObservableProperty] private int _builderCooldownSeconds;
	[ObservableProperty] private int _builderMaxFires;
	[ObservableProperty] private bool _builderCancelWhenFalse;
	[ObservableProperty] private bool _builderExclusive;
	[ObservableProperty] private bool _builderRunStopped;
	[ObservableProperty] private bool _builderRunRunning;
	[ObservableProperty] private bool _builderRunTownLoop;
	[ObservableProperty] private bool _builderRunTrace;
	[ObservableProperty] private string _builderPreview;

	[ObservableProperty] private string _conditionMessage;
	[ObservableProperty] private ConditionPartRow _selectedPendingClause;
	[ObservableProperty] private ConditionPartRow _selectedPendingAction;
	/// <summary>
	/// Point comes from System.Windows; being nullable, the property can be null when no target is
	/// set.
	/// </summary>
	[ObservableProperty] private Point? _pendingTarget;
	[ObservableProperty] private string _gameActionMessage;
	[ObservableProperty] private int _depositAmount;

	// Town tab state.
	[ObservableProperty] private string _townStatus;
	[ObservableProperty] private string _townDetection;
	[ObservableProperty] private string _townNotes;
	[ObservableProperty] private string _username;
	[ObservableProperty] private string _serverName;
	[ObservableProperty] private string _characterName;
	[ObservableProperty] private string _silkroadDirectory;
}
