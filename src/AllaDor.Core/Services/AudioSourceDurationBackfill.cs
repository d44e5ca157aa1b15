/*
 * Fills in missing durations for file-type audio sources by reading each file. Sources that
 * already have a duration, or are not files, are skipped. A read that yields no value leaves the
 * entry unset, so it is tried again on a later call.
 */
using AllaDor.Contracts.Models;
using AllaDor.Playback;

namespace AllaDor.Core.Services;

/// <summary>补全旧配置中音频源 <see cref="AudioSource.DurationSeconds"/>（仅内存，Save 调用方负责落盘）。</summary>
public static class AudioSourceDurationBackfill
{
    /// <returns>是否有任一条被补全（需 Save）</returns>
    public static bool Apply(AppConfig config)
    {
        var changed = false;
        foreach (var src in config.Sources)
        {
            if (src.DurationSeconds.HasValue || src.SourceType != SourceType.File)
                continue;
            var sec = AudioDurationReader.TryGetDurationSeconds(src.ConnectionInfo);
            if (sec.HasValue)
            {
                src.DurationSeconds = sec;
                changed = true;
            }
        }

        return changed;
    }
}
