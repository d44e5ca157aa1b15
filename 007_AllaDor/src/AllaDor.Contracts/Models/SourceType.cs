namespace AllaDor.Contracts.Models;

/// <summary>
/// 音源类型：统一为可播放的音频文件。AudioFile / Music / File 为旧名称，与 PlaylistAudio 同值
/// （上传、点播列表、音乐库曲目、内置音乐均由同一播放链路播出）。
/// </summary>
public enum SourceType
{
    PlaylistAudio = 0,
    AudioFile = PlaylistAudio,
    Music = PlaylistAudio,
    File = PlaylistAudio
}
