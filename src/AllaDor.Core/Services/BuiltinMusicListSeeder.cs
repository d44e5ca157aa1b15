/*
 * Scans the built-in music directory, derives an id for each audio file from its file name, and
 * merges each file into the configuration's source list. New files are added as list-scope file
 * sources. Existing entries have their path, type and scope corrected and a missing duration
 * filled in. Apply reports whether anything changed so the caller can persist, and entries whose
 * files have left the directory are not removed.
 */
using AllaDor.Contracts.Models;
using AllaDor.Playback;

namespace AllaDor.Core.Services;

/// <summary>
/// 将安装目录 <c>Content/builtin-music</c> 中的音频登记为点播音乐列表（<see cref="AudioSource"/>），
/// 与终端/sinks 无关。已有同 id 配置项则刷新路径、类型、范围，并补齐缺失的时长。
/// </summary>
public static class BuiltinMusicListSeeder
{
    public const string IdPrefix = "builtin-";

    /// <summary>点播列表里的内置项（以 <c>builtin-</c> 开头的 id）。</summary>
    public static bool IsBuiltinTrackId(string? id) =>
        !string.IsNullOrWhiteSpace(id) &&
        id.StartsWith(IdPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>内置音乐目录；合入配置请调用 <see cref="Apply"/>。</summary>
    public static string ResolveDirectory(string contentRoot)
    {
        return Path.Combine(contentRoot, "Content", "builtin-music");
    }

    public static IEnumerable<string> EnumerateAudioFiles(string contentRoot)
    {
        var dir = ResolveDirectory(contentRoot);
        if (!Directory.Exists(dir))
            yield break;

        // Sorting names case-insensitively gives a stable order for newly added sources from run
        // to run.
        foreach (var path in Directory.EnumerateFiles(dir).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            // The set uses a case-insensitive comparer, so ".MP3" is accepted as well as ".mp3".
            if (!AudioExtensions.Contains(Path.GetExtension(path)))
                continue;
            yield return Path.GetFullPath(path);
        }
    }

    /// <returns>内存配置是否有变更（需 <c>PersistConfig</c>）。</returns>
    public static bool Apply(AppConfig config, string contentRoot)
    {
        var changed = false;
        foreach (var full in EnumerateAudioFiles(contentRoot))
        {
            var fileName = Path.GetFileName(full);
            var id = BuildId(fileName);
            // The id lookup ignores case, so a stored id in different casing still matches
            // BuildId's lowercase output.
            var existing = config.Sources.FirstOrDefault(
                s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
            {
                // Using |= keeps changed true once any earlier file has altered the config.
                changed |= RefreshExisting(existing, full);
                continue;
            }

            config.Sources.Add(new AudioSource
            {
                Id = id,
                Name = FormatDisplayName(Path.GetFileNameWithoutExtension(fileName)),
                SourceType = SourceType.File,
                Description = "内置",
                ConnectionInfo = full,
                MusicScope = "list",
                DurationSeconds = AudioDurationReader.TryGetDurationSeconds(full)
            });
            changed = true;
        }
        return changed;
    }

    private static bool RefreshExisting(AudioSource existing, string fullPath)
    {
        var changed = false;
        // Each field is corrected independently, and the method returns true if any of them was
        // rewritten.
        if (!string.Equals(existing.ConnectionInfo, fullPath, StringComparison.OrdinalIgnoreCase))
        {
            existing.ConnectionInfo = fullPath;
            changed = true;
        }

        if (existing.SourceType != SourceType.File)
        {
            existing.SourceType = SourceType.File;
            changed = true;
        }

        if (!string.Equals(existing.MusicScope, "list", StringComparison.OrdinalIgnoreCase))
        {
            existing.MusicScope = "list";
            changed = true;
        }

        // An existing duration is never overwritten; it is only filled in when absent and readable
        // from the file.
        if (!existing.DurationSeconds.HasValue)
        {
            var fromFile = AudioDurationReader.TryGetDurationSeconds(fullPath);
            if (fromFile.HasValue)
            {
                existing.DurationSeconds = fromFile;
                changed = true;
            }
        }

        return changed;
    }

    internal static string BuildId(string fileName)
    {
        // Example: "Morning_Bell.MP3" gives "builtin-morning_bell". Two files that differ only by
        // extension share one id, so the later one in sort order refreshes the earlier one's entry
        // instead of adding a new entry.
        var stem = Path.GetFileNameWithoutExtension(fileName).Trim().ToLowerInvariant();
        return IdPrefix + stem;
    }

    internal static string FormatDisplayName(string stem)
    {
        var spaced = stem.Replace('_', ' ').Trim();
        // Repeats until no double spaces remain. Example: "Morning__Bell" becomes "Morning  Bell"
        // and then "Morning Bell".
        while (spaced.Contains("  ", StringComparison.Ordinal))
            spaced = spaced.Replace("  ", " ", StringComparison.Ordinal);
        return spaced;
    }

    private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".wav", ".wma", ".m4a", ".aac"
    };
}
