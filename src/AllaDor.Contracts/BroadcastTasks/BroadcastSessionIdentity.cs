/*
 * Classifies session keys: two fixed literals are ephemeral, and any other non-blank key is a task
 * key.
 */
namespace AllaDor.Contracts.BroadcastTasks;

/// <summary>台上展示用的广播会话键，与在播表 <see cref="Models.PlaylogItem.SessionId"/> / <see cref="Models.ActiveBroadcast.SessionId"/> 一致。</summary>
public static class BroadcastSessionIdentity
{
    public static bool IsEphemeralKey(string? sessionId) =>
        string.Equals(sessionId, "__manual__", StringComparison.Ordinal) ||
        string.Equals(sessionId, "__shout__", StringComparison.Ordinal);

    /// <summary>
    /// The key is trimmed before the check, so padded ephemeral keys are not task keys.
    /// </summary>
    public static bool IsTaskKey(string? sessionId) =>
        !string.IsNullOrWhiteSpace(sessionId) && !IsEphemeralKey(sessionId.Trim());
}
