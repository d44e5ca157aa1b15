/*
 * Five outcome categories for a console pause or resume.
 */
namespace AllaDor.Contracts.BroadcastTasks;

/// <summary>控制台暂停 / 继续的结果类别。</summary>
public enum ConsolePlaybackControlKind
{
    Success,
    NoOp,
    NotSupported,
    InvalidState,
    SendFailed
}
