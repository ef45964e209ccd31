/*
 * Presents the inventory bag held by _bag to the window, building a fresh BagContext from the row,
 * world and connection state for each query. A refresh asks _bag whether it may run, gets an id
 * from Begin, arms a timeout and sends RefreshInventory through the hub. The send result, a world
 * snapshot or the timeout's Expire then settles that id. It also tracks item actions it sent: each
 * is recorded under a new id, and a rejection later seen in the world's recent actions is shown as
 * a message. Old or excess records are pruned.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.IO;
using Alrorex.Shared;
using Alrorex.Shared.Game;
using Alrorex.Shared.Ipc;
using TallaRa.Services;

namespace TallaRa.ViewModels;

partial class BotWindowViewModel
{
    /// <summary>
    /// This is rebuilt on every read, so each bound property sees the current world and connection.
    /// </summary>
    internal BagContext BagCtx => BagContext.Of(Row.Id, World, IsInGame, Status, ConnectionText);

    public IReadOnlyList<BagRow> BagRows => _bag.Rows;
    public string BagStatusText => _bag.StatusText(BagCtx);
    public string BagStatusTooltip => _bag.StatusTooltip(BagCtx);
    public bool BagIsStale => _bag.IsStale(BagCtx);
    public string BagMessage => _bag.Message;
    public bool CanRefreshBag => !_detached && _bag.CanRefresh(BagCtx);
    public string BagRefreshTooltip => _bag.RefreshTooltip(BagCtx);
    public bool BagRefreshing => _bag.IsPending;

    /// <summary>
    /// When no row is selected, the detail text falls back to a usage hint.
    /// </summary>
    public string BagDetailText =>
        SelectedBagRow?.DetailText
        ?? "Eşya seçilmedi. Çift tık: kullan · satırı seçip 'Seçiliden depoya koy'. Teknik ayrıntı satır ipucunda.";

    public void ShowInventoryBag()
    {
        if (_detached) return;
        // The table is raised only when Show returns true, but the status properties are always
        // raised.
        if (_bag.Show(BagCtx, DateTime.Now))
            RaiseBagTable();
        RaiseBagState();
        PublishEquipmentPreview();
    }

    public void CloseInventoryBag()
    {
        // The pending timeout is cancelled before the bag closes, so it cannot expire afterwards.
        StopBagTimeout();
        _bag.Close();
        CloseEquipmentPreview();
        // Dropping the watched actions means rejections that arrive after closing are not
        // reported.
        _watchedItemActions.Clear();
        SelectedBagRow = null;
        OnPropertyChanged(nameof(BagRows));
        RaiseBagState();
    }

    private void OnBagWorld(WorldSnapshot? value)
    {
        if (value is null || _detached) return;
        BagSnapshotResult result = _bag.OnSnapshot(value, BagCtx, DateTime.Now);
        if (result == BagSnapshotResult.Applied)
            RaiseBagTable();
        // The pattern is tested first and the result is then combined with &&. The timeout stops
        // only for these three results, and only when no refresh is still pending.
        if (result is BagSnapshotResult.Applied
            or BagSnapshotResult.NotReady
            or BagSnapshotResult.OtherSession
            && !_bag.IsPending)
            StopBagTimeout();
        // Watched actions are checked on every non-null snapshot, whatever the bag result.
        ApplyWatchedItemActions(value);
        // Ignored and None snapshots raise the seven notifications only if the state tuple
        // actually changed.
        RaiseBagState(onlyIfChanged: result is BagSnapshotResult.Ignored or BagSnapshotResult.None);
    }

    internal Guid? BeginBagRefreshForTests() => _bag.Begin(BagCtx, DateTime.UtcNow);

    /// <summary>
    /// Concurrent runs are allowed, so overlapping clicks are held back only by CanRefresh and
    /// Begin.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task RefreshBag()
    {
        if (_detached) return;
        BagContext context = BagCtx;
        if (!_bag.CanRefresh(context))
        {
            // A refusal message is recorded only when no refresh is in flight, so the pending
            // state's message is not overwritten.
            if (!_bag.IsPending)
                _bag.Refuse("Yenile yapılmadı — " + _bag.RefreshTooltip(context));
            RaiseBagState();
            return;
        }
        // If Begin gives no id, the method stops without raising state or arming a timeout.
        if (_bag.Begin(context, DateTime.UtcNow) is not Guid id) return;
        RaiseBagState();
        StartBagTimeout(id);
        CommandResultMessage result;
        try
        {
            result = await _main.Hub.SendGameAsync(
                Row.Profile,
                GameAction.RefreshInventory,
                new GameActionArgs { Origin = BagRefreshOrigin },
                id);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or OperationCanceledException)
        {
            // Transport failures become a rejected result under the same id, so _bag handles them
            // like any refusal.
            result = new CommandResultMessage(id, false, ex.Message);
        }
        // When SendResult returns false, the timeout stays armed and the state is not raised here.
        if (_bag.SendResult(id, result.Accepted, result.Message))
        {
            StopBagTimeout();
            RaiseBagState();
        }
    }

    private void StartBagTimeout(Guid id)
    {
        // Only one timeout exists at a time, so starting one cancels the previous.
        StopBagTimeout();
        var cancel = new CancellationTokenSource();
        _bagTimeout = cancel;
        _ = BagTimeoutAsync(id, cancel.Token);
    }

    private async Task BagTimeoutAsync(Guid id, CancellationToken ct)
    {
        // Cancellation ends quietly; after the full delay, Expire decides whether this id is still
        // the one that timed out.
        try { await Task.Delay(InventoryBagLogic.Timeout, ct); }
        catch (OperationCanceledException) { return; }
        if (_bag.Expire(id, DateTime.UtcNow))
            RaiseBagState();
    }

    private void StopBagTimeout()
    {
        // The field is cleared before cancelling and disposing, so a repeated call returns early.
        CancellationTokenSource? cancel = _bagTimeout;
        if (cancel is null) return;
        _bagTimeout = null;
        cancel.Cancel();
        cancel.Dispose();
    }

    private void RaiseBagTable()
    {
        // Rows are rebuilt, so the selection is found again by slot and item id; it becomes null
        // if that item is gone or has moved.
        BagRow? keep = SelectedBagRow;
        UiStats.List("canta", ListSync.Rebuilt);
        OnPropertyChanged(nameof(BagRows));
        OnPropertyChanged(nameof(InventorySummary));
        SelectedBagRow = keep is null ? null : _bag.Rows.FirstOrDefault(r => r.Slot == keep.Slot && r.Item.ItemId == keep.Item.ItemId);
    }

    private void RaiseBagState(bool onlyIfChanged = false)
    {
        BagContext context = BagCtx;
        // The six values are compared with the previous set by tuple value equality.
        var next = (_bag.StatusText(context), _bag.StatusTooltip(context),
            _bag.IsStale(context), !_detached && _bag.CanRefresh(context), _bag.Message, _bag.IsPending);
        if (onlyIfChanged && _lastBagState == next) return;
        _lastBagState = next;
        OnPropertyChanged(nameof(BagStatusText));
        OnPropertyChanged(nameof(BagStatusTooltip));
        OnPropertyChanged(nameof(BagIsStale));
        OnPropertyChanged(nameof(BagMessage));
        OnPropertyChanged(nameof(CanRefreshBag));
        OnPropertyChanged(nameof(BagRefreshTooltip));
        OnPropertyChanged(nameof(BagRefreshing));
    }

    private async Task SendItemActionAsync(GameAction action, GameActionArgs args, string label, string origin)
    {
        if (_detached) return;
        // Sending needs an allowed action plus a known slot and expected item id.
        if (!ItemActions.Contains(action) || args.Slot is null || args.ExpectedItemId is null)
        {
            GameActionMessage = label + ": gönderilmedi — eşya yeri ya da kimliği bilinmiyor; Envanter'i yenileyin.";
            return;
        }
        DateTime sentUtc = DateTime.UtcNow;
        PruneWatchedItemActions(sentUtc);
        Guid id = Guid.NewGuid();
        var watch = new WatchedItemAction(label, sentUtc);
        // The record exists before the send and is removed if the hub does not accept it.
        _watchedItemActions[id] = watch;
        if (!(await SendGame(action, args, label, origin, id)).Accepted)
        {
            _watchedItemActions.Remove(id);
            return;
        }
        // Only entries marked Sent are matched against rejections, and the current world is
        // checked right away.
        watch.Sent = true;
        ApplyWatchedItemActions(World);
    }

    private void ApplyWatchedItemActions(WorldSnapshot? world)
    {
        if (_watchedItemActions.Count == 0 || world is null
            || world.RecentActions.Count == 0)
            return;
        // Iterating over a copy allows entries to be removed inside the loop.
        foreach ((Guid id, WatchedItemAction watch) in _watchedItemActions.ToList())
        {
            if (watch.Sent && InventoryBagLogic.FindNotSent(world.RecentActions, id)
                    is { } rejection)
            {
                _watchedItemActions.Remove(id);
                GameActionMessage = watch.Label + ": gönderilmedi — " + rejection.Result;
            }
        }
    }

    private void PruneWatchedItemActions(DateTime nowUtc)
    {
        foreach ((Guid id, WatchedItemAction watch) in _watchedItemActions.ToList())
        {
            if (nowUtc - watch.SentUtc > ItemActionWatch) _watchedItemActions.Remove(id);
        }
        // After pruning by age, the oldest entries go until the count is below
        // MaxWatchedItemActions, which leaves room for the new one. For example, a maximum of 3
        // with 3 entries removes one, and the add brings it back to 3.
        while (_watchedItemActions.Count >= MaxWatchedItemActions)
            _watchedItemActions.Remove(
                _watchedItemActions.MinBy(kv => kv.Value.SentUtc).Key);
    }
}
