/*
 * Holds multi-track playlists keyed by a trimmed session id, so a playback session can step to its
 * next track when one finishes. Register stores a copy of the tracks with the index at 0.
 * TryAdvance moves forward, wrapping or dropping the entry at the end. Remove discards an entry.
 */
namespace AllaDor.Core.Services.BroadcastTasks;

using System.Collections.Concurrent;
using AllaDor.Contracts.Models;

internal sealed class MusicPlaylistSessionRegistry
{
    /// <summary>
    /// The state for one session. Sync guards Index, so that concurrent advances on the same
    /// session cannot both read the same index.
    /// </summary>
    private sealed class PlaylistState
    {
        public required AudioSource[] Tracks { get; init; }

        public int Index { get; set; }

        public bool LoopPlaylist { get; init; }

        public object Sync { get; } = new();
    }

    private readonly ConcurrentDictionary<string, PlaylistState> _states = new(StringComparer.Ordinal);

    public void Register(string sessionId, IReadOnlyList<AudioSource> tracks, bool loopPlaylist)
    {
        // Blank ids and lists of one track or fewer are ignored, so single tracks never get an
        // entry. A new registration under the same id replaces the old state.
        if (string.IsNullOrWhiteSpace(sessionId) || tracks.Count <= 1)
        {
            return;
        }

        _states[sessionId.Trim()] = new PlaylistState
        {
            Tracks = tracks.ToArray(),
            Index = 0,
            LoopPlaylist = loopPlaylist
        };
    }

    /// <summary>
    /// Index 0 is the track assumed already playing, so the first advance returns track 1. With
    /// three tracks at index 2, the next index 3 reaches the end. Without looping, the entry is
    /// removed and false is returned; with looping, index 0 is returned.
    /// </summary>
    public bool TryAdvance(string sessionId, out AudioSource? next)
    {
        next = null;
        if (string.IsNullOrWhiteSpace(sessionId) || !_states.TryGetValue(sessionId.Trim(), out var state))
        {
            return false;
        }

        lock (state.Sync)
        {
            var nextIndex = state.Index + 1;
            if (nextIndex >= state.Tracks.Length)
            {
                if (!state.LoopPlaylist)
                {
                    // Once the entry is removed, later advances for this session return false
                    // until it is registered again.
                    _states.TryRemove(sessionId.Trim(), out _);
                    return false;
                }

                nextIndex = 0;
            }

            state.Index = nextIndex;
            next = state.Tracks[nextIndex];
            return true;
        }
    }

    /// <summary>
    /// Blank ids are ignored. The id is trimmed to match the key used by Register.
    /// </summary>
    public void Remove(string sessionId)
    {
        if (!string.IsNullOrWhiteSpace(sessionId))
        {
            _states.TryRemove(sessionId.Trim(), out _);
        }
    }
}
