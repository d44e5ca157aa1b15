/*
 * Flags describing local playback state: playing, paused, silent, following and call active.
 */
namespace AllaDor.Contracts.BroadcastTasks;

public readonly record struct LocalPlaybackSnapshot(
    bool IsPlaying,
    bool IsPaused,
    bool IsSilent,
    bool IsFollowing,
    bool IsCallActive);
