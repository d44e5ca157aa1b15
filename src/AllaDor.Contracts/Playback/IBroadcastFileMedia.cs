/*
 * Contract for per-session control of file broadcast media: lookups and hold state by session Id,
 * suspension when a higher broadcast takes some terminals, reconnection afterwards, and stopping.
 */
namespace AllaDor.Contracts.Playback;

/// <summary>文件广播媒体会话：按会话 Id 查询、抢占挂起 / 恢复与停止。</summary>
public interface IBroadcastFileMedia
{
    /// <summary>
    /// The coordinator treats this as a real end only when HasSession already returns false for the
    /// Id, and not while a hold stops the media from reaching its end.
    /// </summary>
    event Action<string>? SessionEnded;

    bool HasSession(string playbackSessionId);

    bool IsSessionMediaActive(string playbackSessionId);

    bool IsSessionPreemptSuspended(string playbackSessionId);

    MulticastPreemptHoldKind GetSessionPreemptHoldKind(string playbackSessionId);

    /// <summary>
    /// The coordinator passes true for sipDialogVacate whenever the incoming session is a relay or
    /// capture session rather than a file session.
    /// </summary>
    Task SuspendSessionForPreemptionAsync(
        string playbackSessionId,
        IReadOnlyList<string> terminalIds,
        CancellationToken cancellationToken = default,
        bool sipDialogVacate = false);

    Task<bool> TryReconnectPreemptedSessionAsync(
        string playbackSessionId,
        IReadOnlyList<string> terminalIds,
        CancellationToken cancellationToken = default);

    Task StopSessionAsync(string? playbackSessionId, CancellationToken cancellationToken = default);
}
