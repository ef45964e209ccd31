/*
 * Reacts to bound property changes on the bot window view model, through the partial change hooks
 * generated by the MVVM toolkit. Each hook refreshes dependent lists, defaults or previews and
 * raises change notifications for the computed properties the view binds to. Several hooks write
 * the edited value straight into Settings, which gets saved elsewhere. Sync counters and null
 * checks keep the hooks from acting on selections changed by code or cleared to nothing.
 */
using System;
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Alrorex.GameData;
using TallaRa.Services;
using Alrorex.Shared.Game;
using Alrorex.Shared.Bot;

namespace TallaRa.ViewModels;

public sealed partial class BotWindowViewModel
{
    partial void OnAttackLogFilterChanged(string value) => RefreshAttackLog(true);

    partial void OnChatTabIndexChanged(int value)
    {
        // Pushes the viewing state to the chat board only while the chat section is on screen, and
        // only if a board exists.
        if (SectionOnScreen("chat"))
            _chatBoard?.SetViewing(ChatViewing);
    }

    /// <summary>
    /// Picking a subject seeds sensible defaults and then re-raises the argument and value hints. A
    /// null subject skips the defaults but still refreshes suggestions and hints.
    /// </summary>
    partial void OnBuilderSubjectChanged(Choice<ConditionSubject>? value)
    {
        if (value != null)
        {
            // A boolean subject gets the first compare op and "1". TimeOfDay gets Ge and the
            // current clock time, so at 14:05 it reads "14:05". HpPercent gets Lt and "50".
            if (ConditionClause.IsBoolean(value.Value))
            {
                BuilderOp = CompareOps[0];
                BuilderValue = "1";
            }
            else if (value.Value == ConditionSubject.TimeOfDay)
            {
                BuilderOp = CompareOps.First(o => o.Value == CompareOp.Ge);
                BuilderValue = DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture);
            }
            else if (value.Value == ConditionSubject.HpPercent)
            {
                BuilderOp = CompareOps.First(o => o.Value == CompareOp.Lt);
                BuilderValue = "50";
            }
            // Clears any stale argument when the newly chosen subject takes none.
            if (!ConditionClause.NeedsArgument(value.Value))
                BuilderArgument = string.Empty;
        }
        RefreshArgumentSuggestions();
        OnPropertyChanged("BuilderArgumentEnabled");
        OnPropertyChanged("BuilderArgumentHint");
        OnPropertyChanged("BuilderValueHint");
    }

    partial void OnBuilderActionChanged(Choice<ConditionActionKind>? value)
    {
        // Wait needs a whole number of milliseconds. A non-numeric argument such as "abc" becomes
        // "1000", while a numeric one is kept.
        if (value != null && value.Value == ConditionActionKind.Wait && !int.TryParse(BuilderActionArgument, out _))
            BuilderActionArgument = "1000";
        else if (value != null && !ConditionAction.NeedsArgument(value.Value))
            BuilderActionArgument = string.Empty;
        RefreshActionSuggestions();
        OnPropertyChanged("BuilderActionArgumentEnabled");
        OnPropertyChanged("BuilderActionArgumentHint");
    }

    /// <summary>
    /// Every scheduling and run-state option of the builder changes the rule text, so each one
    /// re-renders the preview.
    /// </summary>
    partial void OnBuilderRepeatSecondsChanged(int value) => UpdateBuilderPreview();
    partial void OnBuilderCooldownSecondsChanged(int value) => UpdateBuilderPreview();
    partial void OnBuilderMaxFiresChanged(int value) => UpdateBuilderPreview();
    partial void OnBuilderCancelWhenFalseChanged(bool value) => UpdateBuilderPreview();
    partial void OnBuilderExclusiveChanged(bool value) => UpdateBuilderPreview();
    partial void OnBuilderRunStoppedChanged(bool value) => UpdateBuilderPreview();
    partial void OnBuilderRunRunningChanged(bool value) => UpdateBuilderPreview();
    partial void OnBuilderRunTownLoopChanged(bool value) => UpdateBuilderPreview();
    partial void OnBuilderRunTraceChanged(bool value) => UpdateBuilderPreview();

    partial void OnSilkroadDirectoryChanged(string value)
    {
        // Divisions and item icons both come from the game directory, so they reload whenever it
        // changes.
        LoadDivisions();
        ItemIcons.Use(value);
    }

    partial void OnSettingsChanged(BotSettings value)
    {
        // Drops the stored stat cycle text before raising the change, so bindings read it afresh
        // from the new settings.
        _statCycleText = null;
        OnPropertyChanged("StatCycleText");
        RefreshAreas();
        LoadPartyLists();
        RefreshSkillLists();
        RebuildNotificationOptions();
        RebuildConditionRows();
        RefreshChatBlockList();
        RefreshSettingsBackups();
        RefreshScrollRows();
        RefreshMasteryRules();
        RefreshStatPreview(true);
        RefreshMasteryRows(true);
        OnPropertyChanged("AcceptPolicyIndex");
        OnPropertyChanged("InvitePolicyIndex");
        OnPropertyChanged("PartyRefuseUnlisted");
    }

    /// <summary>
    /// The toolkit calls this overload right after the single-value one, once the new settings
    /// object is in place.
    /// </summary>
    partial void OnSettingsChanged(BotSettings oldValue, BotSettings newValue)
    {
        DisableTaxi(newValue);
        RaisePartyOptions();
        RebuildPartyLists();
        RefreshPartySection();
    }

    /// <summary>
    /// Writes the split lines into the party settings. The two-value overload that runs next then
    /// rebuilds the lists and the name test from them.
    /// </summary>
    partial void OnAcceptListTextChanged(string value) => Settings.Party.AcceptList = Lines(value);
    partial void OnAcceptListTextChanged(string oldValue, string newValue)
    {
        RebuildPartyLists();
        OnPropertyChanged("PartyNameTestResult");
    }

    partial void OnInviteListTextChanged(string value) => Settings.Party.InviteList = Lines(value);
    partial void OnInviteListTextChanged(string oldValue, string newValue)
    {
        RebuildPartyLists();
        OnPropertyChanged("PartyNameTestResult");
    }

    partial void OnLeaderListTextChanged(string value) => Settings.Party.LeaderList = Lines(value);
    partial void OnLeaderListTextChanged(string oldValue, string newValue)
    {
        RebuildPartyLists();
        OnPropertyChanged("PartyNameTestResult");
    }

    partial void OnSelectedAvailableAttackChanged(SkillView? value)
    {
        // The pick is only recorded while _skillListSync is zero. Selection changes raised while
        // that counter is nonzero leave _attackPickId as it was.
        if (_skillListSync == 0)
            _attackPickId = value?.Id;
    }

    partial void OnSelectedAvailableBuffChanged(SkillView? value)
    {
        // Same guard as for attacks, keeping _buffPickId unchanged while _buffPickId's list is
        // being synced.
        if (_skillListSync == 0)
            _buffPickId = value?.Id;
    }

    partial void OnSkillFilterChanged(string value) => RefreshAttackBuffChoices();

    partial void OnSelectedImbueChoiceChanged(ImbueChoiceRow? value)
    {
        // Ignores changes made while _imbueSync is raised, cleared selections, and saved rows that
        // show the current setting.
        if (_imbueSync > 0 || value == null)
            return;
        if (value.Kind == ImbueRowKind.Saved)
            return;
        var picked = ImbueListLogic.ToSetting(value.Choice);
        // Choosing the skill that is already set returns early, so no message appears and the
        // choices are not rebuilt. A null pick turns the imbue off.
        if (picked?.SkillId == Settings.Attack.Imbue?.SkillId)
            return;
        Settings.Attack.Imbue = picked;
        SettingsMessage = picked == null
            ? "El yakma kapatıldı. Kaydetmeyi unutmayın."
            : $"El yakma: {picked.Name} sv{value.Choice.Level} seçildi ({ImbueCatalog.ElementShort(value.Choice.Element)}, MP {value.Choice.Mp}). Kaydetmeyi unutmayın.";
        // Rebuilds the rows so the list reflects the newly stored imbue.
        RefreshImbueChoices();
    }

    partial void OnSelectedBagRowChanged(BagRow? value) => OnPropertyChanged("BagDetailText");

    partial void OnInventoryTabIndexChanged(int value)
    {
        // Refreshes the inventory tabs only while that section is visible.
        if (SectionOnScreen("inventory"))
            RefreshInventoryTabs(true);
    }

    partial void OnShowDetailsChanged(bool value)
    {
        // Detail mode changes which entries show, so the logs are rebuilt before listeners hear of
        // the append.
        RebuildLogs();
        LogAppended?.Invoke();
    }

    partial void OnSelectedTreeNodeChanged(MasteryTreeNode? value)
    {
        _masteryTree.Selected = value;
        // Follows the tree into SelectedMastery only when no _treeSample is set, matching the
        // mastery by Id in the world data.
        if (_treeSample == null && value != null)
        {
            var mastery = World?.Masteries.FirstOrDefault(m => m.Id == value.Mastery.Id);
            if (mastery != null)
                SelectedMastery = mastery;
        }
        UpdateMasteryDetails();
        // The move command's availability depends on the selected node.
        MoveMasteryRuleCommand.NotifyCanExecuteChanged();
    }

    partial void OnNotificationFilterChanged(string value) => SyncNotifications();

    partial void OnSelectedPartyLeaderChanged(string? value)
    {
        // Copies the picked leader into the entry box. Clearing the selection leaves the entry
        // text as it is.
        if (value != null)
            PartyLeaderEntry = value;
    }

    partial void OnSelectedPartyListRowChanged(PartyListRow? value)
    {
        // Copies the selected row's text into the entry box for editing.
        if (value != null)
            PartyListEntry = value.Text;
    }

    partial void OnPartyNameTestChanged(string value) => OnPropertyChanged("PartyNameTestResult");

    partial void OnMatchingTitleFilterChanged(string value) => SyncMatchingRows();
}
