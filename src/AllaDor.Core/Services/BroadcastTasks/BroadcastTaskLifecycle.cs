/*
 * Groups the auto-stop, live-state and broadcast-record services so a finished configured task is
 * closed in one fixed order: its stop timer is cancelled, the active record is completed with the
 * given result, and then its persisted status returns to idle.
 */
namespace AllaDor.Core.Services.BroadcastTasks;

/// <summary>任务生命周期收尾（定时器、播音记录、运行态）。由 <see cref="BroadcastTaskPlayService"/> 编排调用。</summary>
internal sealed class BroadcastTaskLifecycle
{
    private readonly BroadcastTaskAutoStopService _autoStop;
    private readonly BroadcastTaskLiveStateService _live;
    private readonly BroadcastRecordService _records;

    public BroadcastTaskLifecycle(
        BroadcastTaskAutoStopService autoStop,
        BroadcastTaskLiveStateService live,
        BroadcastRecordService records)
    {
        _autoStop = autoStop;
        _live = live;
        _records = records;
    }

    /// <summary>配置化播出自结束或定时停止后：取消定时结束、完成播音记录并重置为 idle。</summary>
    public void FinalizeConfiguredTask(string taskId, string recordResult = "success", string? recordMessage = null)
    {
        if (string.IsNullOrWhiteSpace(taskId))
        {
            return;
        }

        _autoStop.CancelForTask(taskId.Trim());
        _records.CompleteActive(recordResult, recordMessage);
        // The auto-stop timer was already cancelled above, so a no-op is passed as the cancel
        // callback.
        _live.FinalizeTask(taskId.Trim(), () => { });
    }

    public void CancelAutoStopForTask(string taskId) => _autoStop.CancelForTask(taskId);

    public void CancelAllAutoStop() => _autoStop.CancelAll();
}
