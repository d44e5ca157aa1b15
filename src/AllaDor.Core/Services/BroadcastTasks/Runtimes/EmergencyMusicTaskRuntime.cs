/*
 * Starts an emergency music task. It checks the source, the terminals, terminal availability and
 * the play queue, in that order, and records each failure as a play. It then starts the first
 * track at the fixed emergency priority, whatever the task's own priority is. After a successful
 * start it registers any further tracks as a playlist, marks the task running, applies and
 * schedules its volume, and records the play.
 */
using AllaDor.Contracts.Models;
using AllaDor.Contracts.Playback;
using AllaDor.Core.Services.BroadcastTasks.Runtimes;

namespace AllaDor.Core.Services.BroadcastTasks.Runtimes;

/// <summary>优先级 100 的紧急音乐播放运行时。</summary>
internal sealed class EmergencyMusicTaskRuntime
{
    private readonly IBroadcastTaskPlayHost _host;

    public EmergencyMusicTaskRuntime(IBroadcastTaskPlayHost host) => _host = host;

    public async Task<BroadcastStartResult> StartConfiguredAsync(
        BroadcastTaskRecord task,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(task.SourceId))
        {
            var failMsg = BroadcastStartResult.Failed("未配置音源。");
            _host.RecordPlay(task, failMsg);
            return failMsg;
        }

        if (task.TerminalIds.Count == 0)
        {
            var failMsg = BroadcastStartResult.Failed("未选择终端。");
            _host.RecordPlay(task, failMsg);
            return failMsg;
        }

        var terminalIds = _host.ResolvePlayableTerminalIds(task.TerminalIds);
        if (terminalIds.Count == 0)
        {
            var failMsg = BroadcastStartResult.Failed("所选终端均不可用（离线或已删除）。");
            _host.RecordPlay(task, failMsg);
            return failMsg;
        }

        if (!_host.Sources.TryResolvePlayQueue(task.SourceId, out var queue, out var playbackError))
        {
            var failMsg = BroadcastStartResult.Failed(playbackError);
            _host.RecordPlay(task, failMsg);
            return failMsg;
        }

        var source = queue[0];
        var multi = queue.Count > 1;
        // File-level looping is used only for a single track. For a queue of several tracks,
        // task.LoopFilePlayback is passed to the playlist registry instead, so the whole list
        // wraps rather than its first file repeating.
        var loop = task.LoopFilePlayback && !multi;
        var label = task.Name;
        const int effectivePriority = BroadcastPriorityPolicy.EmergencyTask;

        // Hotspot volume and the forced priority are prepared before the coordinator start, so
        // they are in place when playback begins.
        _host.PrepareHotspotNotifyVolume(task);
        _host.PrepareHotspotNotifyPriority(task.Id, effectivePriority);
        var outcome = await _host.Coordinator
            .TryStartPlaybackAsync(BroadcastKind.EmergencyMusic, source, terminalIds, label, effectivePriority, task.Id, loop, cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        // A refused start is recorded and returned as is. No playlist is registered and nothing is
        // marked running.
        if (!outcome.Started)
        {
            _host.RecordPlay(task, outcome);
            return outcome;
        }

        if (multi)
        {
            _host.RegisterMusicPlaylist(task.Id, queue, task.LoopFilePlayback);
        }

        _host.MarkRunning(task.Id);
        _host.ApplyTaskPlaybackVolume(task);
        _host.SchedulePushTaskVolume(task);
        _host.RecordPlay(task, outcome);
        return outcome;
    }
}
