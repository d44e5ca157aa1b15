/*
 * Persisted broadcast task row shared by every category; which fields apply depends on Category
 * and Mode, with schedule fields for scheduled rows and slot and type for emergency rows. Times
 * and dates are plain strings with no parsing in this type. Priority defaults to
 * BroadcastPriorityPolicy.Default and Status to idle.
 */
using AllaDor.Contracts.Playback;

namespace AllaDor.Contracts.Models;

/// <summary>广播任务（定时 / 音乐 / 紧急 / 喊话 / 本机）。</summary>
public sealed class BroadcastTaskRecord
{
    /// <summary>
    /// Empty by default, unlike models that generate a Guid, so ids must be assigned when a row is
    /// created.
    /// </summary>
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    /// <summary>scheduled / music / emergency / shout / local。</summary>
    public string Category { get; set; } = string.Empty;

    /// <summary>scheduled / instant。</summary>
    public string? Mode { get; set; }

    /// <summary>idle / running / paused / preempted。</summary>
    public string Status { get; set; } = "idle";

    public bool Enabled { get; set; } = true;

    public List<string> TerminalIds { get; set; } = new();

    public string? SourceId { get; set; }

    public int Priority { get; set; } = BroadcastPriorityPolicy.Default;

    /// <summary>音量 1～9。</summary>
    public int Volume { get; set; } = 5;

    public int Progress { get; set; }

    public bool LoopFilePlayback { get; set; }

    /// <summary>daily（按月日）/ weekly（按星期）。</summary>
    public string? ScheduleType { get; set; }

    public string? StartTime { get; set; }

    /// <summary>
    /// Same pairing as in SchedulePlan: the list holds several start times, StartTime a single one.
    /// </summary>
    public List<string> StartTimes { get; set; } = new();

    public string? EndTime { get; set; }

    public string? PlayAt { get; set; }

    public string? PlayTime { get; set; }

    /// <summary>星期 0～6（0 = 周日）；空表示每天。</summary>
    public List<int> DaysOfWeek { get; set; } = new();

    /// <summary>每月日期 1～31；空表示每天。</summary>
    public List<int> DaysOfMonth { get; set; } = new();

    public int DurationSeconds { get; set; }

    public string? ValidFrom { get; set; }

    public string? ValidTo { get; set; }

    public string? Remark { get; set; }

    public int? EmergencySlot { get; set; }

    /// <summary>紧急任务类型：music / shout。</summary>
    public string? EmergencyType { get; set; }

    /// <summary>
    /// Nullable, so an unset value stays distinct from false.
    /// </summary>
    public bool? ScheduleTriggeredToday { get; set; }

    public string? LastPlayedAt { get; set; }

    public string? UpdatedAt { get; set; }
}
