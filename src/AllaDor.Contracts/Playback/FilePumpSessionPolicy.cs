namespace AllaDor.Contracts.Playback;

/// <summary>
/// 文件 RTP 推流会话策略（hdhc / wssf 同类 broadcast 类型）：
/// 业务静默窗见 <see cref="AllaDor.Contracts.Audio.TerminalRelayGatePolicy"/> 与路由层中继门控。
/// </summary>
public static class FilePumpSessionPolicy
{
    /// <summary>SIP leg 主动断开后最大传输重建次数（目标终端掉线保护）。</summary>
    public const int DefaultMaxLegReconnectAttempts = 8;

    /// <summary>
    /// 自然播到文件尾（loop=false 且 position≥length）→ 任务可判定完成，不应触发掉线重建。
    /// 注：部分视频（如 avi）头部可声明 duration，但本地播放 profile 会 loop=true；见媒体元数据推断逻辑。
    /// </summary>
    public static bool IsNaturalPlaybackEnd(bool loop, int playbackStarted, long position, long length)
    {
        // If playback never started, the session does not count as ended.
        if (playbackStarted == 0)
            return false;

        if (loop)
            return false;

        // When not looping, an unknown or zero length counts as finished, so no reconnect is
        // attempted.
        if (length <= 0)
            return true;

        return position >= length;
    }

    /// <summary>leg 断开且未自然播毕 → 应重建会话继续推流。</summary>
    public static bool ShouldRecoverDroppedLeg(bool loop, int playbackStarted, long position, long length)
    {
        // A leg that dropped before playback started is not recovered.
        if (playbackStarted == 0)
            return false;

        return !IsNaturalPlaybackEnd(loop, playbackStarted, position, length);
    }
}
