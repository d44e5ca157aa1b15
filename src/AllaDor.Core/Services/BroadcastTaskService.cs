/*
 * Keeps broadcast task records in the shared AppState configuration list and validates them as
 * they arrive. Add and Update share one pipeline: Normalize cleans and fills in fields in place,
 * EnsureNoScheduledConflict throws ArgumentException when BroadcastScheduledTaskConflictPolicy
 * reports a clash, and ClaimExclusiveEmergencySlot takes a shortcut slot away from any other
 * emergency task. The conflict check runs before the slot claim, so a rejected task leaves other
 * tasks' slots untouched. Scheduled tasks also rebuild their start times and derive their duration
 * from the time range.
 */
using System.Diagnostics.CodeAnalysis;
using AllaDor.Contracts.BroadcastTasks;
using AllaDor.Contracts.Models;
using AllaDor.Contracts.Playback;

namespace AllaDor.Core.Services;

public sealed class BroadcastTaskService
{
    private static readonly HashSet<string> AllowedCategories = new(StringComparer.OrdinalIgnoreCase)
    {
        "shout", "text", "capture", "offline", "scheduled", "emergency", "local", "music"
    };

    private readonly AppState _appState;

    public BroadcastTaskService(AppState appState)
    {
        _appState = appState;
    }

    public IReadOnlyList<BroadcastTaskRecord> GetAll(string? category = null)
    {
        // With no filter, or with "all", the live configuration list itself is returned rather
        // than a copy. Otherwise a new list of case-insensitive category matches is returned.
        var list = _appState.Config.BroadcastTasks;
        if (string.IsNullOrWhiteSpace(category) ||
            category.Equals("all", StringComparison.OrdinalIgnoreCase))
            return list;

        return list
            .Where(t => string.Equals(t.Category, category.Trim(), StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    public BroadcastTaskRecord? GetById(string id) =>
        _appState.Config.BroadcastTasks.FirstOrDefault(t => t.Id == id);

    public BroadcastTaskRecord Add(BroadcastTaskRecord task)
    {
        Normalize(task);
        EnsureNoScheduledConflict(task);
        ClaimExclusiveEmergencySlot(task);
        _appState.Config.BroadcastTasks.Add(task);
        return task;
    }

    public bool Update(BroadcastTaskRecord task)
    {
        // Records are matched by exact Id. An unknown Id returns false before anything is
        // normalized; a known one is replaced at the same index, so list order is kept.
        var idx = _appState.Config.BroadcastTasks.FindIndex(t => t.Id == task.Id);
        if (idx < 0)
            return false;

        Normalize(task);
        EnsureNoScheduledConflict(task);
        ClaimExclusiveEmergencySlot(task);
        _appState.Config.BroadcastTasks[idx] = task;
        return true;
    }

    private void EnsureNoScheduledConflict(BroadcastTaskRecord task)
    {
        if (BroadcastScheduledTaskConflictPolicy.TryFindConflict(
                task,
                _appState.Config.BroadcastTasks,
                out var conflict))
        {
            // The other task is looked up by the conflict's OtherTaskId and may be null if no
            // record has that id.
            var other = _appState.Config.BroadcastTasks.FirstOrDefault(t => t.Id == conflict.OtherTaskId);
            throw new ArgumentException(
                BroadcastScheduledTaskConflictPolicy.FormatUserMessage(
                    conflict,
                    _appState.Config.Terminals,
                    task,
                    other));
        }
    }

    public bool Remove(string id)
    {
        var idx = _appState.Config.BroadcastTasks.FindIndex(t => t.Id == id);
        if (idx < 0)
            return false;

        _appState.Config.BroadcastTasks.RemoveAt(idx);
        return true;
    }

    private static void Normalize(BroadcastTaskRecord task)
    {
        task.Name = task.Name.Trim();
        // A blank Id gets a new GUID in 32-digit "N" form, so Add accepts records that have no id.
        if (string.IsNullOrWhiteSpace(task.Id))
            task.Id = Guid.NewGuid().ToString("N");

        task.Category = task.Category.Trim().ToLowerInvariant();
        if (!AllowedCategories.Contains(task.Category))
            throw new ArgumentException("不支持的任务类型：" + task.Category);

        task.Mode = string.IsNullOrWhiteSpace(task.Mode)
            ? task.Category == "scheduled" ? "scheduled" : "instant"
            : task.Mode.Trim().ToLowerInvariant();

        task.Status = string.IsNullOrWhiteSpace(task.Status) ? "idle" : task.Status.Trim().ToLowerInvariant();
        // Priority is clamped to the range 0..EmergencyTask, and emergency tasks are then forced
        // to EmergencyTask.
        task.Priority = Math.Clamp(task.Priority, 0, BroadcastPriorityPolicy.EmergencyTask);
        if (task.Category == "emergency")
            task.Priority = BroadcastPriorityPolicy.EmergencyTask;

        task.Volume = NormalizeTaskVolume(task.Volume);
        task.Progress = Math.Clamp(task.Progress, 0, 100);
        task.TerminalIds = task.TerminalIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().ToList();

        if (task.Category == "emergency")
        {
            // Only a non-null slot outside 1–3 throws; null is accepted. Any EmergencyType other
            // than "shout" becomes "music", and shout tasks lose their SourceId.
            if (task.EmergencySlot is > 0 and <= 3 == false && task.EmergencySlot is not null)
                throw new ArgumentException("紧急广播快捷位必须为 1、2 或 3。");

            task.EmergencyType = string.Equals(task.EmergencyType, "shout", StringComparison.OrdinalIgnoreCase)
                ? "shout"
                : "music";
            if (task.EmergencyType == "shout")
                task.SourceId = null;
        }

        if (task.Category == "scheduled")
        {
            NormalizeScheduled(task);
        }
        else
        {
            // Non-scheduled tasks keep weekdays 0–6, sorted and deduplicated, but a full set of
            // seven is not emptied.
            task.DaysOfWeek = task.DaysOfWeek.Where(d => d is >= 0 and <= 6).Distinct().OrderBy(d => d).ToList();
        }

        // An existing UpdatedAt is kept; only a blank one gets the current UTC time.
        task.UpdatedAt = string.IsNullOrWhiteSpace(task.UpdatedAt)
            ? DateTime.UtcNow.ToString("O")
            : task.UpdatedAt;
    }

    private void ClaimExclusiveEmergencySlot(BroadcastTaskRecord task)
    {
        if (!string.Equals(task.Category, "emergency", StringComparison.OrdinalIgnoreCase))
            return;

        if (task.EmergencySlot is not (1 or 2 or 3))
            return;

        // Each other emergency task holding the same slot loses it and gets this timestamp, so
        // afterwards no other task in the list holds the slot.
        var now = DateTime.UtcNow.ToString("O");
        foreach (var other in _appState.Config.BroadcastTasks)
        {
            if (string.Equals(other.Id, task.Id, StringComparison.Ordinal))
                continue;
            if (!string.Equals(other.Category, "emergency", StringComparison.OrdinalIgnoreCase))
                continue;
            if (other.EmergencySlot != task.EmergencySlot)
                continue;

            other.EmergencySlot = null;
            other.UpdatedAt = now;
        }
    }

    private static void NormalizeScheduled(BroadcastTaskRecord task)
    {
        task.StartTimes = BroadcastTaskScheduleMapper.GetStartTimes(task).ToList();
        task.StartTime = task.StartTimes.FirstOrDefault() ?? "08:00";
        task.PlayAt = task.StartTime;

        // PlayTime is rewritten only when EndTime is non-blank; otherwise the previous value
        // stays.
        if (!string.IsNullOrWhiteSpace(task.EndTime) && !string.IsNullOrWhiteSpace(task.StartTime))
            task.PlayTime = task.StartTime + "-" + task.EndTime!.Trim();
        BroadcastTaskScheduleMapper.NormalizeDaysAndScheduleType(task);
        // Negative values become 0 first; SyncDurationFromTimeRange may then overwrite the
        // duration using the start and end times.
        task.DurationSeconds = Math.Max(0, task.DurationSeconds);
        SyncDurationFromTimeRange(task);
    }

    private static void SyncDurationFromTimeRange(BroadcastTaskRecord task)
    {
        if (string.IsNullOrWhiteSpace(task.EndTime))
            return;

        var startText = task.StartTime;
        if (string.IsNullOrWhiteSpace(startText))
            return;

        if (!TimeOnly.TryParse(startText, out var start) ||
            !TimeOnly.TryParse(task.EndTime.Trim(), out var end))
            return;

        // Equal, blank or unparseable times leave DurationSeconds unchanged. An end time before
        // the start is read as crossing midnight: 23:00 to 01:00 gives 24 h − 22 h = 7200 s, while
        // 08:00 to 08:30 gives 1800 s.
        if (end == start)
            return;

        var dayDuration = TimeSpan.FromDays(1);
        task.DurationSeconds = end < start
            ? (int)(dayDuration - (start.ToTimeSpan() - end.ToTimeSpan())).TotalSeconds
            : (int)(end.ToTimeSpan() - start.ToTimeSpan()).TotalSeconds;
    }

    private static int NormalizeTaskVolume(int volume)
    {
        // Values above MaxLevel are treated as a 0–100 percentage and mapped to 1 + round(p/100 ×
        // 8, away from zero). If 75 is above MaxLevel, it gives 1 + 6 = 7; 100 gives 9. The result
        // is then clamped to MinLevel..MaxLevel.
        if (volume > BroadcastPlaybackGain.MaxLevel)
            volume = 1 + (int)Math.Round(
                Math.Clamp(volume, 0, 100) / 100.0 * 8,
                MidpointRounding.AwayFromZero);

        return Math.Clamp(volume, BroadcastPlaybackGain.MinLevel, BroadcastPlaybackGain.MaxLevel);
    }
}
