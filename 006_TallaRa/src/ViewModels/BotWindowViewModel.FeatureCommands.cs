/*
 * Wires the bot window's buttons to the bot client, the event-handler service and several feature
 * objects. Each stall command sends one request through _bot and shows its message in
 * StallListingStatus. On failure it logs a warning and stops; on success it updates the service's
 * stall state and redraws with RefreshStallUi. The CanExecute predicates gate these commands on
 * StallOpen. Preview commands recompute the stat or town preview, some on a worker thread that
 * posts the result back to the UI thread. List commands edit the bound collections and keep the
 * selection pointing into them, and trade, training and party-buff commands forward to their
 * feature objects.
 */
using System.Windows.Controls;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TallaRa.Bot.Communication;
using TallaRa.Bot.Input;
using TallaRa.Bot.Vision;
using TallaRa.Models;
using TallaRa.Services;
using Alrorex.Shared;
using Alrorex.Shared.Data;
using Alrorex.Shared.Game;
using Alrorex.Shared.Protocol;

namespace TallaRa.ViewModels;

public sealed partial class BotWindowViewModel : ObservableObject, IModuleAvailabilityHost, ISettingsImportHost
{
    [RelayCommand] private async Task ResetSessionStats()
    {
        // The reset snapshot is applied first, and the preview is recomputed afterwards. The await
        // resumes on the caller's context, so StatPreview is assigned on the UI thread.
        ApplyResetStats(await _bot.ResetSessionStatsAsync(CancellationToken.None));
        StatPreview = await _previewService.EnsureStatAnalysisAsync(true, CancellationToken.None);
        OnPropertyChanged(nameof(StatPreview));
        _diag?.Info("Stats", "Session stats reset.");
    }

    [RelayCommand] private async Task ResetTotalStats()
    {
        // Same sequence as the session reset, but it uses the snapshot returned by the total
        // reset.
        ApplyResetStats(await _bot.ResetTotalStatsAsync(CancellationToken.None));
        StatPreview = await _previewService.EnsureStatAnalysisAsync(true, CancellationToken.None);
        OnPropertyChanged(nameof(StatPreview));
        _diag?.Info("Stats", "Total stats reset.");
    }

    [RelayCommand] private void OpenSettingsImport(string? area)
    {
        // With no import host, nothing happens at all: the tab stays the same and nothing is
        // logged.
        if (SettingsImport is null)
            return;

        SettingsImport.Open(area);
        SelectedLeftTab = 4;
        // A blank or whitespace area is logged as "preview"; any other area is logged trimmed.
        _diag?.Action("SettingsImport", "Open", $"activeArea={(string.IsNullOrWhiteSpace(area) ? "preview" : area.Trim())}");
    }

    [RelayCommand] private void AddStallRule()
    {
        // The new rule is seeded with the first free item id and resource id. ApplyStallRules runs
        // after every add, remove or clear, so the applied rules follow StallRulesView.
        StallRulesView.Add(StallRuleEditor.Create(FirstAvailableStallRuleItemId(), FirstAvailableResourceId()));
        ApplyStallRules();
        _diag?.Info("Stall", $"Auto rule added: {StallRulesView.Count} rules.");
    }

    [RelayCommand] private void RemoveStallRule(StallRuleRow? row)
    {
        if (row is not null)
        {
            // The service is unsubscribed from the row before the row leaves the list.
            // ApplyStallRules still runs when row is null.
            _eventHandlerService.Unsubscribe(row);
            StallRulesView.Remove(row);
        }
        ApplyStallRules();
    }

    /// <summary>
    /// All rows are unsubscribed while the collection still holds them, and only then is it
    /// cleared.
    /// </summary>
    [RelayCommand] private void ClearStallRules() { _eventHandlerService.UnsubscribeAll(StallRulesView); StallRulesView.Clear(); ApplyStallRules(); _diag?.Info("Stall", "Auto rules cleared."); }

    private bool CanOpenStall() => !StallOpen;

    [RelayCommand(CanExecute = nameof(CanOpenStall))] private async Task OpenStall()
    {
        // The StallOpen check is repeated inside the method as well as in CanOpenStall, so a call
        // made after the state changed is ignored.
        if (StallOpen)
            return;
        // The same trimmed title goes to the open request and to ObserveStallOpenResultAsync.
        var title = StallTitle.Trim();
        var listingResult = await _bot.OpenStallAsync(title, CancellationToken.None);
        StallListingStatus = listingResult.Message;
        if (!listingResult.Ok)
        {
            _diag?.Warn("Stall", $"Open failed: {listingResult.Message}");
            return;
        }

        // Only after the bot accepts the request does this wait up to 1.2 seconds for either
        // listed client notice. Whatever the wait returns is handed to the observer together with
        // the title.
        var notice = await _eventHandlerService.WaitForStallClientNoticeAsync(["stall_shop_opened", "stall_alert"], TimeSpan.FromSeconds(1.2));
        await _eventHandlerService.ObserveStallOpenResultAsync(title, notice);
        RefreshStallUi();
    }

    private bool CanCloseStall() => StallOpen;

    [RelayCommand(CanExecute = nameof(CanCloseStall))] private async Task CloseStall()
    {
        if (!StallOpen)
            return;
        var closeResult = await _bot.CloseStallAsync(CancellationToken.None);
        StallListingStatus = closeResult.Message;
        if (!closeResult.Ok)
        {
            _diag?.Warn("Stall", $"Close failed: {closeResult.Message}");
            return;
        }

        // After a successful close, this pauses 250 ms and only then records the stall as closed
        // and redraws.
        await Task.Delay(250);
        await _eventHandlerService.NoteStallClosedAsync();
        RefreshStallUi();
    }

    private bool CanPauseStall() => StallOpen;

    [RelayCommand(CanExecute = nameof(CanPauseStall))] private async Task PauseStall()
    {
        if (!StallOpen)
            return;
        var pauseResult = await _bot.PauseStallAsync(CancellationToken.None);
        StallListingStatus = pauseResult.Message;
        if (!pauseResult.Ok)
        {
            _diag?.Warn("Stall", $"Pause failed: {pauseResult.Message}");
            return;
        }

        // The same command both pauses and resumes. Once the bot accepts, the flag is set to the
        // inverse of the current StallPaused.
        _eventHandlerService.SetStallPaused(!StallPaused);
        RefreshStallUi();
    }

    private bool CanSetStallTitle() => StallOpen;

    [RelayCommand(CanExecute = nameof(CanSetStallTitle))] private async Task SetStallTitle()
    {
        if (!StallOpen)
            return;
        var title = StallTitle.Trim();
        var result = await _bot.SetStallTitleAsync(title, CancellationToken.None);
        StallListingStatus = result.Message;
        if (!result.Ok)
        {
            _diag?.Warn("Stall", $"Title update failed: {result.Message}");
            return;
        }

        // The service stores the title only after the bot confirms it, so a rejected title never
        // replaces the recorded one.
        _eventHandlerService.SetCurrentStallTitle(title);
        RefreshStallUi();
    }

    [RelayCommand(CanExecute = nameof(CanRemoveLiveStallItem))] private async Task RemoveLiveStallItem(StallItemView? item)
    {
        if (item is null)
            return;

        // One timestamp is shared by the decrement and the removal record, so both log the same
        // moment.
        var now = DateTime.Now;
        var changed = LogWindowViewModel.DecrementStallItem(
            item,
            _eventHandlerService.LiveStallStartedAt,
            _eventHandlerService.LiveStallHistory,
            _eventHandlerService.ActivityLog,
            now);
        // When DecrementStallItem reports no change, nothing is recorded and the UI is not
        // redrawn.
        if (!changed)
            return;

        _eventHandlerService.ObserveLiveStallItemRemoved(item.ItemId, item.Qty, now);
        RefreshStallUi();
    }

    /// <summary>
    /// Enabled only for a non-null item while StallItems has at least one entry.
    /// </summary>
    private bool CanRemoveLiveStallItem(StallItemView? item)
        => item is not null && StallItems.Count > 0;

    [RelayCommand] private void ClearStallHistory()
    {
        // The history and its start time are both cleared, and the empty history is re-applied to
        // the view before the activity entry is added.
        _eventHandlerService.LiveStallHistory.Clear();
        _eventHandlerService.LiveStallStartedAt = null;
        ApplyLiveStallHistory();
        _eventHandlerService.AddActivity("stall", "Stall history reset.");
    }

    [RelayCommand] private void RefreshStatPreviewNow()
    {
        // The task is fire-and-forget, so the command returns at once. The preview is computed off
        // the UI thread, and only the assignment is posted back to it.
        _ = Task.Run(async () =>
        {
            var preview = await _previewService.EnsureStatAnalysisAsync(true, CancellationToken.None);
            UiThread.Post(() => StatPreview = preview);
        });
    }

    [RelayCommand] private void AddResurrectSkill()
    {
        // With no skill options there is nothing to add. If CreateSkill returns null, the list and
        // the selection stay unchanged.
        if (ResurrectSkillOptions.Count == 0)
            return;

        var first = ResurrectionSkillEditor.CreateSkill(ResurrectSkillOptions);
        if (first is not null)
        {
            ResurrectionSkillsView.Add(first);
            SelectedResurrectSkill = first;
        }
    }

    [RelayCommand] private void RemoveResurrectSkill()
    {
        if (SelectedResurrectSkill is null)
            return;
        // After a removal, the selection moves to the first remaining skill, or to null when the
        // list is empty.
        var removed = SelectedResurrectSkill;
        ResurrectionSkillsView.Remove(removed);
        SelectedResurrectSkill = ResurrectionSkillsView.FirstOrDefault();
    }

    [RelayCommand] private void AddHealSkill()
    {
        if (HealSkillOptions.Count == 0)
            return;

        var first = ResurrectionSkillEditor.CreateSkill(HealSkillOptions);
        if (first is not null)
        {
            HealSkillsView.Add(first);
            SelectedHealSkill = first;
        }
    }

    [RelayCommand] private void RemoveHealSkill()
    {
        if (SelectedHealSkill is null)
            return;
        var removed = SelectedHealSkill;
        HealSkillsView.Remove(removed);
        SelectedHealSkill = HealSkillsView.FirstOrDefault();
    }

    [RelayCommand] private void MoveHealSkillUp()
    {
        // Moves the selected heal skill one step within the Heal scope: -1 moves it up, and
        // MoveHealSkillDown passes 1 to move it down.
        MoveTargetedSkill(HealSkillsView, SelectedHealSkill, Alrorex.Shared.Play.ResurrectionSkillScope.Heal, -1);
    }

    [RelayCommand] private void MoveHealSkillDown()
    {
        MoveTargetedSkill(HealSkillsView, SelectedHealSkill, Alrorex.Shared.Play.ResurrectionSkillScope.Heal, 1);
    }

    [RelayCommand] private void AddResurrectPlayer()
    {
        // The name comes from the selected option. Only when that is empty does the command fall
        // back to the current target, or else to the entity from GetBySource(1).
        var name = SelectedResurrectPlayerOption?.Name.Trim() ?? "";
        if (name.Length == 0)
        {
            if (Game is null)
                return;
            var target = Game.Targeting.Target ?? Game.Entities.GetBySource(1);
            // The fallback accepts only an allied player with a non-blank name; otherwise the
            // command stops without adding anything.
            if (target is null || !target.IsPlayerAlly)
                return;
            name = target.Name.Trim();
            if (name.Length == 0)
                return;
        }
        // After the row is upserted, the option list is refreshed so the picker reflects the new
        // player list.
        _eventHandlerService.UpsertResurrectionTargetPlayerRow(ResurrectionPlayersView, name, 10000);
        RefreshResurrectionPlayerOptions();
    }

    [RelayCommand] private void RemoveResurrectPlayer()
    {
        if (SelectedResurrectPlayer is null)
            return;
        ResurrectionPlayersView.Remove(SelectedResurrectPlayer);
        SelectedResurrectPlayer = ResurrectionPlayersView.FirstOrDefault();
    }

    [RelayCommand] private void AddPartyBuffRule() => PartyBuffPage.AddPartyBuffRule();
    [RelayCommand] private void RemovePartyBuffRule() => PartyBuffPage.RemoveSelectedPartyBuffRule();
    /// <summary>
    /// The page receives the row factory and the option-refresh callback from here, so it builds
    /// rows through the event-handler service.
    /// </summary>
    [RelayCommand] private void AddPartyBuffPlayer() => PartyBuffPage.AddPartyBuffPlayer(_eventHandlerService.CreatePartyPlayerRow, RefreshPartyBuffPlayerOptions);
    [RelayCommand] private void AddPartyMembersToPartyBuff() => PartyBuffPage.AddPartyMembersToPartyBuff(RefreshPartyMembers, RefreshPartyBuffPlayerOptions, _eventHandlerService.CreatePartyPlayerRow);
    [RelayCommand] private void RemovePartyBuffPlayer() => PartyBuffPage.RemovePartyBuffPlayer();
    [RelayCommand] private void AddPartyBuffNearbyName() => PartyBuffPage.AddPartyBuffNearbyName();
    [RelayCommand] private void RemovePartyBuffNearbyName() => PartyBuffPage.RemovePartyBuffNearbyName();

    [RelayCommand] private void RefreshTownPreviewNow()
    {
        // Uses the same worker-then-post pattern as RefreshStatPreviewNow, but for the town
        // preview.
        _ = Task.Run(async () =>
        {
            var preview = await _previewService.EnsureTownPreviewAsync(true, CancellationToken.None);
            UiThread.Post(() => TownPreview = preview);
        });
    }

    [RelayCommand] private async Task TradeRequest() => await TradeFeature.RequestTradeAsync();
    [RelayCommand] private async Task TradeAccept() => await TradeFeature.AcceptTradeWindowAsync();
    [RelayCommand] private async Task TradeDecline() => await TradeFeature.DeclineTradeWindowAsync();
    [RelayCommand] private async Task TradeDeclineAll() => await TradeFeature.DeclineAllTradeRequestsAsync();
    [RelayCommand] private async Task TradeCancel() => await TradeFeature.CancelTradeAsync();
    [RelayCommand] private async Task TradeAddItem() => await TradeFeature.AddTradeItemAsync();
    [RelayCommand] private async Task TradeRemoveItem() => await TradeFeature.RemoveTradeItemAsync();
    [RelayCommand] private async Task TradeSetGold() => await TradeFeature.SetTradeGoldAsync();
    [RelayCommand] private async Task TradeLock() => await TradeFeature.LockTradeOffersAsync();
    [RelayCommand] private async Task TradeApprove() => await TradeFeature.ApproveTradeAsync();
    /// <summary>
    /// Unlike the other trade commands, this one discards the returned task, so the command
    /// completes before the refresh does.
    /// </summary>
    [RelayCommand] private void RefreshTradePlayers() => _ = TradeFeature.RefreshTradePlayersAsync();

    /// <summary>
    /// These commands are async void, so the generated command does not await them. An exception
    /// from the feature call is raised on the UI synchronization context instead of through the
    /// command.
    /// </summary>
    [RelayCommand] private async void CreateTrainingArea() => await TrainingAreaFeature.CreateAsync();
    [RelayCommand] private async void DeleteTrainingArea() => await TrainingAreaFeature.DeleteAsync();
    [RelayCommand] private async void SetActiveTrainingArea() => await TrainingAreaFeature.SetActiveAsync();
    [RelayCommand] private void CaptureTrainingCenter()
    {
        // The capture may yield no value, and only a captured center is passed on to
        // EnterPlaceCenter.
        var center = TrainingAreaFeature.TryCaptureCenter();
        if (center.HasValue)
            TrainingAreaFeature.EnterPlaceCenter(center.Value);
    }
    [RelayCommand] private void UndoPolygonPoint() => TrainingAreaFeature.UndoPolygonPoint();
    [RelayCommand] private void ClearPolygon() => TrainingAreaFeature.ClearCapturedPolygon();
    [RelayCommand] private void PolygonFromCircle() => TrainingAreaFeature.PolygonFromCircle();
    [RelayCommand] private void CenterFromPolygon() => TrainingAreaFeature.CenterFromPolygon();
    [RelayCommand] private async void AdoptTraining() => await TrainingAreaFeature.AdoptTrainingAsync();

    [RelayCommand] private void CreateTrainingRoute() => TrainingRouteFeature.CreateRoute();
    [RelayCommand] private void DeleteTrainingRoute() => TrainingRouteFeature.DeleteSelectedRoute();
    [RelayCommand] private void ReverseTrainingRoute() => TrainingRouteFeature.ReverseSelectedRoute();

    /// <summary>
    /// A null snapshot leaves the baseline and the tiles untouched. Otherwise the baseline is reset
    /// from the snapshot before the tiles are refreshed from it.
    /// </summary>
    private void ApplyResetStats(BotStatsSnapshot? stats)
    {
        if (stats is null)
            return;

        ResetBotStatsBaseline(stats);
        RefreshStatTiles();
    }

}
