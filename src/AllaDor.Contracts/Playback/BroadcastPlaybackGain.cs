/*
 * Turns a task volume level into a linear gain and applies it in place to 16-bit PCM samples.
 */
namespace AllaDor.Contracts.Playback;

/// <summary>播放任务音量 1～9（9 档：原声 / 10～90%）；SIP 文件推流在源端按线性缩放 PCM 样本。</summary>
public static class BroadcastPlaybackGain
{
    public const int MinLevel = 1;
    public const int MaxLevel = 9;
    public const float SipSourcePassthroughScale = 1f;

    public static int ClampLevel(int level) =>
        Math.Clamp(level, MinLevel, MaxLevel);

    /// <summary>
    /// The level is clamped to 1..9 and then divided by 10: level 5 gives 0.5, 0 gives 0.1, and 12
    /// gives 0.9.
    /// </summary>
    public static float LevelToScale(int level)
    {
        var clamped = ClampLevel(level);
        return clamped / 10f;
    }

    public static void ApplyToSamples(short[] samples, float scale)
    {
        // Empty arrays are left untouched, and so is any scale within 0.0001 of 1.
        if (samples.Length == 0 || Math.Abs(scale - 1f) < 0.0001f)
            return;

        for (var i = 0; i < samples.Length; i++)
        {
            var value = (int)Math.Round(samples[i] * scale);
            // Values are rounded and then saturated, so 30000 at scale 1.5 becomes 32767 instead
            // of wrapping.
            samples[i] = (short)Math.Clamp(value, short.MinValue, short.MaxValue);
        }
    }
}
