/*
 * Keeps a newest-first playback history of at most 500 rows in the configuration and tracks the
 * one row still running. Begin closes that row as stopped before inserting the new one, Append
 * adds rows that have already finished, and CompleteActive closes the running row. Each of these
 * changes runs under one lock and saves the configuration before the lock is released.
 */
using AllaDor.Contracts.Models;

namespace AllaDor.Core.Services;

public sealed class BroadcastRecordService
{
    public const int MaxRecords = 500;

    private readonly AppState _appState;
    private readonly Action _saveConfig;
    private readonly object _sync = new();
    /// <summary>
    /// Holds the id of the row started by Begin and not yet completed; it is null when no row is
    /// active.
    /// </summary>
    private string? _activeId;

    public BroadcastRecordService(AppState appState, Action saveConfig)
    {
        _appState = appState;
        _saveConfig = saveConfig;
    }

    public void Begin(BroadcastPlaybackRecord record)
    {
        NormalizeNew(record, "running", ended: false);
        lock (_sync)
        {
            // Closing the previous run first keeps at most one row marked as running through this
            // service.
            CompleteActiveNoLock("stopped", "被后续任务中断");
            Insert(record);
            _activeId = record.Id;
            _saveConfig();
        }
    }

    public void Append(BroadcastPlaybackRecord record)
    {
        NormalizeNew(record, record.Result, ended: true);
        lock (_sync)
        {
            Insert(record);
            _saveConfig();
        }
    }

    public void CompleteActive(string result, string? message = null)
    {
        lock (_sync)
        {
            CompleteActiveNoLock(result, message);
            _saveConfig();
        }
    }

    public IReadOnlyList<BroadcastPlaybackRecord> List(string? category, string? result, string? keyword, int limit)
    {
        // A limit of zero or less means 200, and larger values are capped, so a limit of 1000
        // returns at most 500 rows.
        var cap = Math.Clamp(limit <= 0 ? 200 : limit, 1, MaxRecords);
        IEnumerable<BroadcastPlaybackRecord> list = _appState.Config.BroadcastRecords;

        if (!string.IsNullOrWhiteSpace(category) && !string.Equals(category, "all", StringComparison.OrdinalIgnoreCase))
            list = list.Where(row => string.Equals(row.Category, category, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(result) && !string.Equals(result, "all", StringComparison.OrdinalIgnoreCase))
            list = list.Where(row => string.Equals(row.Result, result, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(keyword))
        {
            var kw = keyword.Trim();
            list = list.Where(row =>
                row.TaskName.Contains(kw, StringComparison.OrdinalIgnoreCase)
                || (row.SourceName?.Contains(kw, StringComparison.OrdinalIgnoreCase) ?? false)
                || (row.Message?.Contains(kw, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        // The filters are deferred, so the list is enumerated only here, under the lock, where
        // writers cannot change it.
        lock (_sync)
        {
            return list.Take(cap).ToList();
        }
    }

    private void Insert(BroadcastPlaybackRecord record)
    {
        var list = _appState.Config.BroadcastRecords;
        // Inserting at index 0 keeps the newest row first, and rows past 500 are dropped from the
        // oldest end.
        list.Insert(0, record);
        if (list.Count > MaxRecords)
            list.RemoveRange(MaxRecords, list.Count - MaxRecords);
    }

    private void CompleteActiveNoLock(string result, string? message)
    {
        if (string.IsNullOrWhiteSpace(_activeId))
            return;

        var row = _appState.Config.BroadcastRecords.FirstOrDefault(item => item.Id == _activeId);
        // The active id is cleared even when the row is gone or already ended, so a repeat call
        // does nothing; only rows still running get a result and an end time.
        _activeId = null;
        if (row is null || !string.Equals(row.Result, "running", StringComparison.OrdinalIgnoreCase))
            return;

        row.Result = result;
        row.EndedAt = DateTime.UtcNow.ToString("O");
        if (!string.IsNullOrWhiteSpace(message))
            row.Message = message;
    }

    private static void NormalizeNew(BroadcastPlaybackRecord record, string result, bool ended)
    {
        if (string.IsNullOrWhiteSpace(record.Id))
            record.Id = Guid.NewGuid().ToString("N");
        if (string.IsNullOrWhiteSpace(record.StartedAt))
            record.StartedAt = DateTime.UtcNow.ToString("O");
        // Begin forces "running", while Append keeps the given result, turns a blank one into
        // "running" and also stamps an end time if none is set.
        record.Result = string.IsNullOrWhiteSpace(result) ? "running" : result;
        if (ended && string.IsNullOrWhiteSpace(record.EndedAt))
            record.EndedAt = DateTime.UtcNow.ToString("O");
    }
}
