/*
 * Builds one-line key=value messages about scheduled starts, preemption, resume and auto-stop
 * timing under the category "Broadcast.Task", and sends them to RenlelinFileLog through Info (via
 * TaskInfo) or Detail. The class keeps no state, so calls can come in any order. Booleans are
 * written as 1 or 0, and id lists are written as "[a, b]", so an empty list prints "[]". Deadlines
 * go through FormatUtc, so each timestamp shows both the local and the UTC clock time.
 */
using AllaDor.Contracts.Logging;
using AllaDor.Contracts.Playback;

namespace AllaDor.Core.Services;

/// <summary>业务任务与播放会话编排日志（定时 / 抢占 / 推迟 / 恢复）。</summary>
internal static class BroadcastTaskRuntimeLog
{
    private const string Cat = "Broadcast.Task";

    /// <summary>
    /// Prints one instant twice, local time first and then UTC with a Z suffix. For example,
    /// 06:30:00.000 UTC on a UTC+8 machine gives "14:30:00.000 local / 06:30:00.000Z". ToLocalTime
    /// treats an Unspecified Kind as UTC and returns a Local Kind unchanged, so callers should pass
    /// UTC values.
    /// </summary>
    private static string FormatUtc(DateTime utc) =>
        $"{utc.ToLocalTime():HH:mm:ss.fff} local / {utc:HH:mm:ss.fff}Z";

    /// <summary>
    /// Most methods use this Info-level path, but the resume, session-end, deferral, cancel and
    /// snapshot messages call RenlelinFileLog.Detail directly.
    /// </summary>
    private static void TaskInfo(string message) =>
        RenlelinFileLog.Info(Cat, message);

    public static void ScheduledStarted(
        string taskId,
        string name,
        int terminalCount,
        string slotText) =>
        TaskInfo(
            $"定时开播 task={taskId} name={name} slot={slotText} terminals={terminalCount}");

    public static void PlaybackStart(
        string sessionId,
        BroadcastKind kind,
        int priority,
        int terminalCount,
        int preemptSuspendedCount) =>
        TaskInfo(
            $"会话启动 session={sessionId} kind={kind} priority={priority} terminals={terminalCount} " +
            $"preemptSuspendedOthers={preemptSuspendedCount}");

    /// <summary>
    /// Summary line that lists every paused session id for one incoming session;
    /// PreemptSuspendDetail instead carries a single victim's kind, priority and the terminals it
    /// shares with the incoming session.
    /// </summary>
    public static void PreemptSuspend(
        string incomingSessionId,
        int priority,
        IReadOnlyList<string> pausedSessionIds) =>
        TaskInfo(
            $"优先级抢占 新={incomingSessionId} priority={priority} 挂起=[{string.Join(", ", pausedSessionIds)}]");

    public static void PreemptSuspendDetail(
        string incomingSessionId,
        BroadcastKind incomingKind,
        int incomingPriority,
        string victimSessionId,
        BroadcastKind victimKind,
        int victimPriority,
        IReadOnlyList<string> overlapTerminalIds) =>
        TaskInfo(
            $"抢占挂起 victim={victimSessionId} kind={victimKind} priority={victimPriority} " +
            $"incoming={incomingSessionId} kind={incomingKind} priority={incomingPriority} " +
            $"overlapTerminals=[{string.Join(", ", overlapTerminalIds)}]");

    public static void PreemptForceStop(string incomingSessionId, string stoppedSessionId) =>
        TaskInfo($"抢占强停 incoming={incomingSessionId} stopped={stoppedSessionId}");

    /// <summary>
    /// Detail-level record of the session picked for resumption, with planCount and its terminal
    /// list; PreemptResumeResult reports the outcome as ok=1 or ok=0.
    /// </summary>
    public static void PreemptResumePlan(
        int planCount,
        string pickedSessionId,
        int pickedPriority,
        IReadOnlyList<string> terminals) =>
        RenlelinFileLog.Detail(
            Cat,
            $"恢复栈 planCount={planCount} pick={pickedSessionId} priority={pickedPriority} " +
            $"terminals=[{string.Join(", ", terminals)}]");

    public static void PreemptResumeResult(string sessionId, bool ok) =>
        RenlelinFileLog.Detail(Cat, $"恢复栈结果 session={sessionId} ok={(ok ? 1 : 0)}");

    public static void PreemptTerminalsRestored(string sessionId, IReadOnlyList<string> terminalIds) =>
        RenlelinFileLog.Detail(
            Cat,
            $"抢占终端已恢复 session={sessionId} terminals=[{string.Join(", ", terminalIds)}]");

    public static void StalePreemptHoldCleared(string sessionId, int clearedTerminalCount) =>
        TaskInfo($"清理过期抢占标记 session={sessionId} terminals={clearedTerminalCount}");

    public static void PlaybackSessionEnded(
        string sessionId,
        bool keepRegistration,
        int preemptedTerminalCount) =>
        RenlelinFileLog.Detail(
            Cat,
            $"播放会话结束 session={sessionId} keepRegistration={(keepRegistration ? 1 : 0)} " +
            $"preemptedTerminals={preemptedTerminalCount}");

    public static void ResumeStackAfterEnd(string endedSessionId) =>
        RenlelinFileLog.Detail(Cat, $"结束后续恢复栈 ended={endedSessionId}");

    public static void AutoStop(string taskId) =>
        TaskInfo($"自动停止 task={taskId}");

    /// <summary>
    /// A null slot or end time prints as "-". The note is appended with a leading space only when
    /// timingNote has non-whitespace text; otherwise the line ends at the deadline.
    /// </summary>
    public static void AutoStopScheduled(
        string taskId,
        string? slotLocal,
        string? endTime,
        int durationSeconds,
        DateTime deadlineUtc,
        string? timingNote = null)
    {
        var note = string.IsNullOrWhiteSpace(timingNote) ? string.Empty : " note=" + timingNote;
        TaskInfo(
            $"自动停止已排程 task={taskId} slot={slotLocal ?? "-"} endTime={endTime ?? "-"} " +
            $"durationSec={durationSeconds} deadline={FormatUtc(deadlineUtc)}{note}");
    }

    public static void AutoStopNoSchedule(string taskId, string reason) =>
        TaskInfo($"自动停止未排程 task={taskId} reason={reason}");

    /// <summary>
    /// The delay is printed in seconds with one decimal, so 12.34 s shows as delaySec=12.3, next to
    /// the absolute deadline.
    /// </summary>
    public static void AutoStopTimerArmed(string taskId, TimeSpan delay, DateTime deadlineUtc) =>
        TaskInfo(
            $"自动停止计时 task={taskId} delaySec={delay.TotalSeconds:F1} deadline={FormatUtc(deadlineUtc)}");

    public static void AutoStopDeferred(string taskId, string reason) =>
        RenlelinFileLog.Detail(Cat, $"自动停止推迟 task={taskId} reason={reason}");

    public static void AutoStopPark(string taskId, DateTime deadlineUtc) =>
        TaskInfo($"自动停止暂停计时 task={taskId} parkedDeadline={FormatUtc(deadlineUtc)}");

    /// <summary>
    /// Both the old and the new deadline are logged so the shift can be read from a single line;
    /// preemptExtend=1 mirrors extendedForPreemptPause being true.
    /// </summary>
    public static void AutoStopRestore(
        string taskId,
        DateTime previousDeadlineUtc,
        DateTime newDeadlineUtc,
        bool extendedForPreemptPause) =>
        TaskInfo(
            $"自动停止恢复计时 task={taskId} was={FormatUtc(previousDeadlineUtc)} " +
            $"now={FormatUtc(newDeadlineUtc)} preemptExtend={(extendedForPreemptPause ? 1 : 0)}");

    public static void AutoStopCancel(string taskId, string reason) =>
        RenlelinFileLog.Detail(Cat, $"自动停止取消 task={taskId} reason={reason}");

    public static void StopSession(string sessionId, bool resumeStack) =>
        TaskInfo($"停止会话 session={sessionId} resumeStack={(resumeStack ? 1 : 0)}");

    /// <summary>
    /// The blocker= field is added only when blockerDetail has non-whitespace text, so a call
    /// without it logs only the dominant flag.
    /// </summary>
    public static void DominantAudibleSnapshot(
        string sessionId,
        bool dominant,
        string? blockerDetail) =>
        RenlelinFileLog.Detail(
            Cat,
            $"栈顶可听 session={sessionId} dominant={(dominant ? 1 : 0)}" +
            (string.IsNullOrWhiteSpace(blockerDetail) ? string.Empty : " blocker=" + blockerDetail));
}
