namespace AllaDor.Playback;

/// <summary>把任意长度的 8 kHz 16 bit PCM 片段拼成 20 ms（160 采样/声道）整帧。</summary>
public sealed class LivePcm8kFrameAssembler
{
    private readonly byte[] _pending;
    private int _count;

    public LivePcm8kFrameAssembler(int channels)
    {
        // 160 samples × 2 bytes × channels. Mono is 320 bytes, stereo 640. A count below 1 is
        // treated as mono.
        FrameBytes = 160 * 2 * Math.Max(1, channels);
        // The backlog holds at most 8 frames (160 ms). For mono that is 2560 bytes.
        _pending = new byte[FrameBytes * 8];
    }

    public int FrameBytes { get; }

    public void Reset() => _count = 0;

    /// <summary>追加 PCM；积压超过 8 帧时丢弃最旧数据。</summary>
    public void Append(ReadOnlySpan<byte> pcm)
    {
        // A chunk at least as large as the whole buffer replaces everything and keeps only its
        // newest bytes.
        if (pcm.Length >= _pending.Length)
        {
            pcm[^_pending.Length..].CopyTo(_pending);
            _count = _pending.Length;
            return;
        }

        // Example for mono: 2500 bytes pending plus 100 incoming gives overflow 40, so the oldest
        // 40 bytes are dropped.
        var overflow = _count + pcm.Length - _pending.Length;
        if (overflow > 0)
        {
            Consume(overflow);
        }

        pcm.CopyTo(_pending.AsSpan(_count));
        _count += pcm.Length;
    }

    /// <summary>按帧大小分段追加，每段后取出凑满的整帧（单次大片段不丢数据）。</summary>
    public void AppendFrames(ReadOnlySpan<byte> pcm, byte[] frame, Action<byte[]> onFrame)
    {
        // Appending in frame-sized slices and draining after each one means a large chunk never
        // trips the overflow path, so no data is lost.
        for (var offset = 0; offset < pcm.Length; offset += FrameBytes)
        {
            Append(pcm.Slice(offset, Math.Min(FrameBytes, pcm.Length - offset)));
            while (TryTakeFrame(frame))
            {
                onFrame(frame);
            }
        }
    }

    /// <summary>凑满一整帧时取出。</summary>
    public bool TryTakeFrame(byte[] frame)
    {
        if (_count < FrameBytes)
        {
            return false;
        }

        _pending.AsSpan(0, FrameBytes).CopyTo(frame);
        Consume(FrameBytes);
        return true;
    }

    /// <summary>有残余数据时取出并以静音补齐一帧；无数据返回 false。</summary>
    public bool TryTakeOrPadSilence(byte[] frame)
    {
        if (TryTakeFrame(frame))
        {
            return true;
        }

        if (_count == 0)
        {
            return false;
        }

        _pending.AsSpan(0, _count).CopyTo(frame);
        // Example: with 100 bytes left, bytes 100–319 are zeroed.
        frame.AsSpan(_count, FrameBytes - _count).Clear();
        _count = 0;
        return true;
    }

    private void Consume(int bytes)
    {
        // Shifts the remaining bytes down to index 0. The cost grows with the size of the backlog.
        _pending.AsSpan(bytes, _count - bytes).CopyTo(_pending);
        _count -= bytes;
    }
}
