/*
 * Point-in-time console playback state: status flags, current source, terminals, kind and label,
 * paused sessions, schedule notifications and a task runtime fingerprint.
 */
namespace AllaDor.Contracts.BroadcastTasks;

public readonly record struct ConsolePlaybackSnapshot(
    bool IsPlaying,
    bool IsBusy,
    bool IsPaused,
    string CurrentSourceId,
    IReadOnlyList<string> CurrentTerminalIds,
    string CurrentKind,
    string CurrentLabel,
    IReadOnlyList<string> PausedSessionIds,
    IReadOnlyList<ScheduleNotificationItem> ScheduleNotifications,
    string TaskRuntimeFingerprint);
