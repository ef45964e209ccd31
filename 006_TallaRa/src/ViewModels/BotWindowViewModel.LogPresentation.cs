/*
 * Stores this profile's log entries, capped at MaxStoredLogs, and feeds them to a LogPresenter
 * that fills Logs. While the window is not visible, new entries are buffered; if the buffer
 * overflows or the filters change, a full rebuild is flagged instead. FlushLogsWhileAway either
 * replays the buffer or rebuilds. LogAppended is raised after a rebuild or when at least one added
 * entry is visible.
 */
using TallaRa.Services;
using Alrorex.Shared;
using Alrorex.Shared.Bot;

namespace TallaRa.ViewModels;

partial class BotWindowViewModel
{
    internal LogPresenterStats? LogStats => _logPresenter?.Stats;
    internal long LogRowsAdded => _logPresenter?.RowsAdded ?? 0;
    internal long LogRowsDropped => _logPresenter?.RowsDropped ?? 0;
    internal int LogGeneration { get; private set; }

    private void RebuildLogs()
    {
        _logsWhileAway.Clear();
        _rebuildLogsWhenShown = false;
        // Session notes from stored entries are replayed once, marked as not live.
        if (!_sessionNotesLoaded)
        {
            _sessionNotesLoaded = true;
            foreach (LogEntry entry in _allLogs)
                ObserveSessionNote(entry, live: false);
        }
        // Each rebuild creates a presenter with the current detail, line limit and filter
        // settings; LogGeneration counts rebuilds.
        _logPresenter = new LogPresenter(Logs, ShowDetails, MaxLogLines, Settings.LogFilters);
        _logPresenter.Rebuild(_allLogs);
        LogGeneration++;
    }

    private void ApplyLogFilters()
    {
        // Unchanged filters skip the rebuild.
        if (_logPresenter is null || Equals(_logPresenter.Filters, Settings.LogFilters))
            return;
        if (ViewState != BotWindowViewState.Visible)
        {
            _logsWhileAway.Clear();
            _rebuildLogsWhenShown = true;
            return;
        }
        RebuildLogs();
        LogAppended?.Invoke();
    }

    private void OnLog(LogEntry entry)
    {
        // Entries from other profiles are dropped.
        if (entry.Profile != Row.ProfileName) return;
        _allLogs.Add(entry);
        // The oldest entries are trimmed; for example, MaxStoredLogs + 3 entries lose the first 3.
        if (_allLogs.Count > MaxStoredLogs)
            _allLogs.RemoveRange(0, _allLogs.Count - MaxStoredLogs);
        ObserveSessionNote(entry, live: true);
        if (ViewState != BotWindowViewState.Visible)
        {
            // Once a rebuild is flagged, buffering is pointless because the rebuild reads
            // _allLogs.
            if (_rebuildLogsWhenShown) return;
            _logsWhileAway.Add(entry);
            if (_logsWhileAway.Count > MaxLogsWhileAway)
            {
                _logsWhileAway.Clear();
                _rebuildLogsWhenShown = true;
            }
            return;
        }
        if (_logPresenter is null)
            RebuildLogs();
        // The null-forgiving operator relies on RebuildLogs having just assigned the presenter.
        if (_logPresenter!.Add(entry) != LogAddResult.NotVisible)
            LogAppended?.Invoke();
    }

    private void FlushLogsWhileAway()
    {
        if (_logsWhileAway.Count == 0 && !_rebuildLogsWhenShown) return;
        if (_rebuildLogsWhenShown || _logPresenter is null)
        {
            RebuildLogs();
        }
        else
        {
            bool visible = false;
            foreach (LogEntry entry in _logsWhileAway)
                visible |= _logPresenter.Add(entry) != LogAddResult.NotVisible;
            _logsWhileAway.Clear();
            if (!visible) return;
        }
        LogAppended?.Invoke();
    }
}
