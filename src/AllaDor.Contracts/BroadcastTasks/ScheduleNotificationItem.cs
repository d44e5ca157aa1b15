namespace AllaDor.Contracts.BroadcastTasks;

/// <summary>
/// 定时任务通知项的轻量投影。
/// </summary>
public readonly record struct ScheduleNotificationItem(
    string Id,
    string Kind,
    string Message,
    string CreatedAtUtc);
