/*
 * Decides whether a timed stop may run for a session. A stop is held back while the coordinator
 * awaits a preempt resume, while the media layer is preempt-suspended, or while the user has
 * paused it.
 */
using AllaDor.Contracts.Playback;

namespace AllaDor.Core.Services.BroadcastTasks;

/// <summary>定时结束的执行判定：抢占挂起或用户暂停中的会话不立即停播。</summary>
internal static class BroadcastTaskAutoStopPolicy
{
    /// <summary>会话是否因高优先级插播而挂起（调度层或媒体层任一）。</summary>
    public static bool IsPreemptPausing(IBroadcastTaskCoordinator coordinator, IPlaybackService playback, string taskId) =>
        coordinator.IsSessionAwaitingPreemptResume(taskId) || playback.IsSessionPreemptSuspended(taskId);

    /// <summary>
    /// A stop is allowed only when no blocking reason is found, that is, when the reason is "none".
    /// </summary>
    public static bool ShouldExecuteScheduledStop(IBroadcastTaskCoordinator coordinator, IPlaybackService playback, string taskId) =>
        DescribeScheduledStopBlockReason(coordinator, playback, taskId) == "none";

    /// <summary>
    /// The check order decides which reason is reported when several apply. A session both paused
    /// and media-suspended reports "media_preempt_suspended".
    /// </summary>
    public static string DescribeScheduledStopBlockReason(IBroadcastTaskCoordinator coordinator, IPlaybackService playback, string taskId)
    {
        if (coordinator.IsSessionAwaitingPreemptResume(taskId))
            return "awaiting_preempt_resume";
        if (playback.IsSessionPreemptSuspended(taskId))
            return "media_preempt_suspended";
        return playback.IsSessionPaused(taskId) ? "user_paused" : "none";
    }
}
