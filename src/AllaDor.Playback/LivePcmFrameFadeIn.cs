namespace AllaDor.Playback;

/// <summary>接通后首帧线性淡入，避免起播爆音。</summary>
public static class LivePcmFrameFadeIn
{
    public static void Apply(short[] samples)
    {
        for (var i = 0; i < samples.Length; i++)
        {
            // Gain rises from 0 to (n-1)/n. For 160 samples the last one is scaled by 159/160. The
            // product is computed in int, so it cannot overflow before the cast.
            samples[i] = (short)(samples[i] * i / samples.Length);
        }
    }
}
