/*
 * Carries the outcome of starting a broadcast, built through three factories. Ok sets Started and
 * an optional session id, and Denied sets Rejected and the blocking kind. Failed sets neither
 * flag, so a failure shows as both flags false with only a message.
 */
namespace AllaDor.Contracts.Playback;

public sealed class BroadcastStartResult
{
    public bool Started { get; private init; }

    public bool Rejected { get; private init; }

    public BroadcastKind? BlockingKind { get; private init; }

    public string Message { get; private init; } = string.Empty;

    public string? SessionId { get; private init; }

    public static BroadcastStartResult Ok(string message = "已开始", string? sessionId = null) =>
        new()
        {
            Started = true,
            Message = message,
            SessionId = sessionId
        };

    public static BroadcastStartResult Denied(BroadcastKind blockingKind, string message) =>
        new()
        {
            Rejected = true,
            BlockingKind = blockingKind,
            Message = message
        };

    public static BroadcastStartResult Failed(string message) =>
        new()
        {
            Message = message
        };
}
