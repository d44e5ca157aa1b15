/*
 * Kinds of audio source; PlaylistAudio is the default for new AudioSource entries.
 */
namespace AllaDor.Contracts.Models;

/// <summary>音源类型：均为本地音频文件（上传音源、点播列表音乐、内置音乐）。</summary>
public enum SourceType
{
    PlaylistAudio,
    AudioFile,
    Music,
    File
}
