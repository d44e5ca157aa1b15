/*
 * Maps a schedule engine start outcome onto the start result that task callers use, choosing an
 * ok, denied or failed result by the outcome kind.
 */
using AllaDor.Contracts.BroadcastTasks;
using AllaDor.Contracts.Playback;

namespace AllaDor.Core.Services.BroadcastTasks;

/// <summary>将调度引擎结果转换为任务编排结果。</summary>
internal static class BroadcastTaskStartResults
{
    /// <summary>
    /// Only Started carries the task id. Blocked becomes a Schedule denial and uses Detail whenever
    /// it is non-null, even if it is blank. The failure kinds, including any unlisted kind, fall
    /// back to Label when Detail is null or whitespace.
    /// </summary>
    public static BroadcastStartResult FromScheduleOutcome(ScheduledPlanStartOutcome outcome, string taskId) =>
        outcome.Kind switch
        {
            ScheduledPlanStartOutcomeKind.Started => BroadcastStartResult.Ok($"已启动：{outcome.Label}", taskId),
            ScheduledPlanStartOutcomeKind.Blocked => BroadcastStartResult.Denied(
                BroadcastKind.Schedule,
                outcome.Detail ?? outcome.Label),
            ScheduledPlanStartOutcomeKind.ConfigurationInvalid or ScheduledPlanStartOutcomeKind.CoordinatorRejected =>
                BroadcastStartResult.Failed(string.IsNullOrWhiteSpace(outcome.Detail) ? outcome.Label : outcome.Detail),
            _ => BroadcastStartResult.Failed(string.IsNullOrWhiteSpace(outcome.Detail) ? outcome.Label : outcome.Detail)
        };
}
