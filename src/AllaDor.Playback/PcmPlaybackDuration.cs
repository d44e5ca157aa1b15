namespace AllaDor.Playback;

/// <summary>由 8 kHz / 16 bit / 单声道原始 PCM 文件大小推算播放时长。</summary>
public static class PcmPlaybackDuration
{
    /// <summary>
    /// Two bytes per 16-bit mono sample.
    /// </summary>
    public const int BytesPerSecond = PcmAudioCache.SampleRate * 2;

    /// <summary>
    /// Ties round to even: 2.5 s reports 2, 3.5 s reports 4.
    /// </summary>
    public static int SecondsFromPcmRawFile(string pcmPath) =>
        (int)Math.Round(new FileInfo(pcmPath).Length / (double)BytesPerSecond);
}
