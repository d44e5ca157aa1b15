/*
 * Starts local relay playback for configured tasks and for follow sessions through the
 * coordinator, then applies the volume and marks the task's state on the host. Each exit path,
 * whether failure or success, records its result through RecordLocal.
 */
using AllaDor.Contracts.Models;
using AllaDor.Contracts.Playback;

namespace AllaDor.Core.Services.BroadcastTasks.Engines;

/// <summary>本机播出与跟随任务（控制台 TTS / 应急跟随）。</summary>
internal sealed class LocalBroadcastTaskEngine
{
    private readonly IBroadcastTaskPlayHost _host;

    public LocalBroadcastTaskEngine(IBroadcastTaskPlayHost host) => _host = host;

    /// <summary>
    /// Configured start: uses the task's own terminals and volume, in non-follow mode.
    /// </summary>
    public Task<BroadcastStartResult> StartConfiguredAsync(
        BroadcastTaskRecord task,
        CancellationToken cancellationToken = default) =>
        StartCoreAsync(task, task.TerminalIds, task.Volume, followMode: false, cancellationToken);

    /// <summary>
    /// Follow start: the caller supplies the terminals and volume, which override the task record,
    /// and the relay is started in follow mode.
    /// </summary>
    public Task<BroadcastStartResult> StartFollowAsync(
        BroadcastTaskRecord task,
        IReadOnlyList<string> terminalIds,
        int volume,
        CancellationToken cancellationToken = default) =>
        StartCoreAsync(task, terminalIds, volume, followMode: true, cancellationToken);

    private async Task<BroadcastStartResult> StartCoreAsync(
        BroadcastTaskRecord task,
        IReadOnlyList<string> terminalIds,
        int volume,
        bool followMode,
        CancellationToken cancellationToken)
    {
        if (terminalIds.Count == 0)
        {
            var missing = BroadcastStartResult.Failed("未选择终端。");
            _host.RecordLocal(task, missing);
            return missing;
        }

        // Filters the chosen terminals down to the ones the host says can play locally. A
        // selection that is all offline or deleted fails here, separately from an empty selection.
        var resolved = _host.ResolveLocalPlayableIds(terminalIds);
        if (resolved.Count == 0)
        {
            var none = BroadcastStartResult.Failed("所选终端均不可用（离线或已删除）。");
            _host.RecordLocal(task, none);
            return none;
        }

        // The relay begins with the task's id, name and priority. If the coordinator refuses, its
        // own result is recorded and returned unchanged.
        var begin = await _host.Coordinator.TryStartLocalRelayAsync(
                task.Id,
                resolved,
                task.Name,
                task.Priority,
                followMode,
                cancellationToken)
            .ConfigureAwait(false);
        if (!begin.Started)
        {
            _host.RecordLocal(task, begin);
            return begin;
        }

        // The loopback volume is set only after the relay has started, so a refused start leaves
        // the current volume as it was.
        _host.LoopbackRelay.SetVolume(volume);

        // In follow mode the task is attached instead of marked running. Both branches then
        // schedule a volume push and record an ok result with a different message.
        if (followMode)
        {
            _host.AttachLocalTask(task.Id);
            _host.SchedulePushTaskVolume(task);
            var follow = BroadcastStartResult.Ok("已跟随电脑声音：" + task.Name);
            _host.RecordLocal(task, follow);
            return follow;
        }

        _host.MarkLocalRunning(task.Id);
        _host.SchedulePushTaskVolume(task);
        var done = BroadcastStartResult.Ok("本机播放：" + task.Name);
        _host.RecordLocal(task, done);
        return done;
    }
}
