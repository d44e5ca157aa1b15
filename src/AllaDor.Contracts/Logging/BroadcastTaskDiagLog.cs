/*
 * Writes broadcast diagnostics to the file log under one category: lost playback at Info level,
 * and SIP borrow returns at Detail level, so those follow the trace and console summary switches;
 * the task id is left out of the line when blank.
 */
namespace AllaDor.Contracts.Logging;

/// <summary>广播任务诊断日志：优先级播出丢失 / SIP 借调归还。</summary>
public static class BroadcastTaskDiagLog
{
    private const string Cat = "Broadcast.Diag";

    public static void PriorityPlaybackLost(string sessionId, string? taskId, string reason, string detail) =>
        RenlelinFileLog.Info(
            Cat,
            $"播出中断 session={sessionId}{(string.IsNullOrWhiteSpace(taskId) ? string.Empty : " task=" + taskId)} reason={reason} {detail}");

    public static void SipBorrowReturn(string sessionId, string extension, string origin) =>
        RenlelinFileLog.Detail(Cat, $"SIP 借调归还 session={sessionId} ext={extension} to={origin}");
}
