/*
 * Audio source entry pointing at a file through ConnectionInfo, with a generated id, PlaylistAudio
 * as its default type, and optional duration and music scope.
 */
namespace AllaDor.Contracts.Models;

/// <summary>音源（音频文件）。</summary>
public sealed class AudioSource
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Name { get; set; } = string.Empty;

    public SourceType SourceType { get; set; } = SourceType.PlaylistAudio;

    public string Description { get; set; } = string.Empty;

    /// <summary>音频文件完整路径。</summary>
    public string? ConnectionInfo { get; set; }

    public int? DurationSeconds { get; set; }

    /// <summary>音乐范围："list"（点播列表）/ "library"（音乐库）。</summary>
    public string? MusicScope { get; set; }
}
