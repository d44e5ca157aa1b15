/*
 * Keeps audio sources in the shared AppState config list and edits that list in place, with lookup
 * by id or type, add and remove. TryResolvePlayQueue turns a source id into an ordered play queue.
 * A music-folder id expands to the folder's playable tracks, and any other id yields a single-item
 * queue, with a user-facing error string on failure.
 */
using AllaDor.Contracts.Models;
using AllaDor.Contracts.Playback;

namespace AllaDor.Core.Services;

public sealed class SourceService
{
    private readonly AppState _appState;

    public SourceService(AppState appState)
    {
        _appState = appState;
    }

    /// <summary>
    /// Returns the live config list, not a copy, so callers see later Add and Remove changes.
    /// </summary>
    public IReadOnlyList<AudioSource> GetAll() => _appState.Config.Sources;

    /// <summary>
    /// ToArray takes a snapshot, unlike GetAll.
    /// </summary>
    public IReadOnlyList<AudioSource> GetByType(SourceType type) =>
        _appState.Config.Sources
            .Where(s => s.SourceType == type)
            .ToArray();

    /// <summary>
    /// Name and description are trimmed, and a null connectionInfo stays null; no duplicate check
    /// is made.
    /// </summary>
    public AudioSource Add(string name, SourceType type, string description = "", string? connectionInfo = null)
    {
        var source = new AudioSource
        {
            Name = name.Trim(),
            SourceType = type,
            Description = description.Trim(),
            ConnectionInfo = connectionInfo?.Trim()
        };
        _appState.Config.Sources.Add(source);
        return source;
    }

    public bool Remove(string id)
    {
        // Only the first source with a matching id is removed.
        var idx = _appState.Config.Sources.FindIndex(s => s.Id == id);
        if (idx < 0) return false;
        _appState.Config.Sources.RemoveAt(idx);
        return true;
    }

    public AudioSource? GetById(string id) =>
        _appState.Config.Sources.FirstOrDefault(s => s.Id == id);

    /// <summary>解析普通广播可用的播放列表；文件夹 ID 展开为有序曲目（便于下一曲）。</summary>
    public bool TryResolvePlayQueue(
        string? sourceId,
        out IReadOnlyList<AudioSource> tracks,
        out string error)
    {
        tracks = Array.Empty<AudioSource>();
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(sourceId))
        {
            error = "未配置音源。";
            return false;
        }

        // Folder ids are tried first, and anything that does not parse as one is treated as a
        // plain source id.
        if (MusicLibrarySourceIds.TryParseFolderId(sourceId, out var folderId))
        {
            var folder = _appState.Config.MusicFolders.FirstOrDefault(item =>
                string.Equals(item.Id, folderId, StringComparison.Ordinal));
            if (folder is null)
            {
                error = "音乐库不存在。";
                return false;
            }

            var list = new List<AudioSource>();
            // Track order follows TrackIds. Ids that resolve to nothing, to a type other than
            // Music or File, or to a file path missing on disk are silently skipped, while
            // repeated ids are kept.
            foreach (var id in folder.TrackIds)
            {
                var track = GetById(id);
                if (track is not null
                    && track.SourceType is (SourceType.Music or SourceType.File)
                    && !string.IsNullOrWhiteSpace(track.ConnectionInfo)
                    && File.Exists(track.ConnectionInfo))
                {
                    list.Add(track);
                }
            }

            if (list.Count == 0)
            {
                error = "音乐库中没有可播放的曲目。";
                return false;
            }

            tracks = list;
            return true;
        }

        // A plain id is trimmed and returned as is, with no check on its type or file.
        var single = GetById(sourceId.Trim());
        if (single is null)
        {
            error = "音源不存在。";
            return false;
        }

        tracks = new[] { single };
        return true;
    }
}
