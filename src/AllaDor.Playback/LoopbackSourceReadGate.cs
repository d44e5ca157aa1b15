namespace AllaDor.Playback;

/// <summary>
/// Loopback 采集缓冲读取闸门：缓冲先蓄到 <see cref="PrimeThreshold"/> 才开始读重采样器，
/// 低于 <see cref="ReadThreshold"/> 即停读重新蓄水，避免从半空缓冲读出补零帧。
/// </summary>
public static class LoopbackSourceReadGate
{
    public static readonly TimeSpan PrimeThreshold = TimeSpan.FromMilliseconds(60);
    public static readonly TimeSpan ReadThreshold = TimeSpan.FromMilliseconds(25);

    /// <summary>
    /// Hysteresis: an unprimed buffer must reach 60 ms, but a primed one keeps reading down to 25
    /// ms.
    /// </summary>
    public static bool ShouldPrime(bool primed, TimeSpan buffered) =>
        buffered >= (primed ? ReadThreshold : PrimeThreshold);

    public static bool CanReadResampler(bool primed, TimeSpan buffered) =>
        primed && buffered >= ReadThreshold;
}
