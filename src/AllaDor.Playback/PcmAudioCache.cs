using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using AllaDor.Contracts.Logging;
using NAudio.Wave;
using NLayer;

namespace AllaDor.Playback;

/// <summary>
/// 音频文件 → 8 kHz / 16 bit / 单声道原始 PCM（小端）缓存文件，供 SIP 推流与组播扇出按 20 ms 读取。
/// 缓存键含源路径、大小与修改时间；同一文件并发请求只转码一次。
/// </summary>
public static class PcmAudioCache
{
    public const int SampleRate = 8000;

    private static readonly ConcurrentDictionary<string, object> Locks = new(StringComparer.Ordinal);

    /// <summary>缓存目录（系统临时目录下 <c>AllaDor/pcm8k</c>）。</summary>
    public static string CacheDirectory { get; } = Path.Combine(Path.GetTempPath(), "AllaDor", "pcm8k");

    /// <summary>返回缓存的原始 PCM 路径；不存在时同步转码生成。</summary>
    public static string GetOrCreate(string sourcePath, CancellationToken cancellationToken)
    {
        var info = new FileInfo(sourcePath);
        if (!info.Exists)
        {
            throw new FileNotFoundException("找不到音频文件。", sourcePath);
        }

        // A file that is replaced with a new size or timestamp gets a new key and a fresh cache
        // file.
        var key = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(
            $"{info.FullName}|{info.Length}|{info.LastWriteTimeUtc.Ticks}")));
        var pcmPath = Path.Combine(CacheDirectory, key + ".pcm");
        // Callers for the same file wait here, and later ones find the finished .pcm and return
        // it.
        lock (Locks.GetOrAdd(key, _ => new object()))
        {
            if (File.Exists(pcmPath))
            {
                return pcmPath;
            }

            Directory.CreateDirectory(CacheDirectory);
            // Decoding into .tmp and then renaming means a failed or cancelled decode never leaves
            // a partial .pcm for a later call to return.
            var tempPath = pcmPath + ".tmp";
            try
            {
                using (var output = File.Create(tempPath))
                {
                    Decode(info.FullName, output, cancellationToken);
                }

                File.Move(tempPath, pcmPath, overwrite: true);
            }
            catch
            {
                // Drops the partial temp file, then rethrows the original exception.
                File.Delete(tempPath);
                throw;
            }

            RenlelinFileLog.Info("Playback", $"PCM 缓存已生成 {info.Name} -> {Path.GetFileName(pcmPath)} bytes={new FileInfo(pcmPath).Length}");
            return pcmPath;
        }
    }

    /// <summary>上传后后台预转码，首次播放无需等待。</summary>
    public static void ScheduleWarmUp(string sourcePath)
    {
        // Fire-and-forget: failures, including unsupported formats, are only logged.
        _ = Task.Run(() =>
        {
            try
            {
                GetOrCreate(sourcePath, CancellationToken.None);
            }
            catch (Exception ex)
            {
                RenlelinFileLog.Warn("Playback", $"PCM 预转码失败 {sourcePath}: {ex.Message}");
            }
        });
    }

    private static void Decode(string path, Stream output, CancellationToken cancellationToken)
    {
        using var reader = OpenReader(path);
        ISampleProvider samples = reader.Samples;
        // Stereo is downmixed, and any other count except mono is rejected.
        if (samples.WaveFormat.Channels == 2)
        {
            samples = samples.ToMono();
        }
        else if (samples.WaveFormat.Channels != 1)
        {
            throw new NotSupportedException($"不支持 {samples.WaveFormat.Channels} 声道音频。");
        }

        if (samples.WaveFormat.SampleRate != SampleRate)
        {
            samples = new NAudio.Wave.SampleProviders.WdlResamplingSampleProvider(samples, SampleRate);
        }

        // Each read takes up to one second of output: 8000 floats become 16000 bytes.
        var floats = new float[SampleRate];
        var bytes = new byte[floats.Length * 2];
        int read;
        while ((read = samples.Read(floats, 0, floats.Length)) > 0)
        {
            // Checked once per chunk, so cancellation takes effect within about one second of
            // audio.
            cancellationToken.ThrowIfCancellationRequested();
            for (var i = 0; i < read; i++)
            {
                // Scales and clamps to 16 bit, e.g. 0.5 → 16384 and 1.2 → 32767.
                var value = (short)Math.Clamp((int)Math.Round(floats[i] * short.MaxValue), short.MinValue, short.MaxValue);
                // Low byte first (little-endian).
                bytes[2 * i] = (byte)value;
                bytes[2 * i + 1] = (byte)(value >> 8);
            }

            output.Write(bytes, 0, read * 2);
        }
    }

    /// <summary>按扩展名打开解码器：wav → NAudio.Core，mp3 → NLayer（纯托管），wma/m4a/aac → Media Foundation（仅 Windows）。</summary>
    internal static DecodedAudio OpenReader(string path)
    {
        // Picks the decoder by extension only, case-insensitively.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        switch (ext)
        {
            case ".wav":
                var wav = new WaveFileReader(path);
                return new DecodedAudio(wav.ToSampleProvider(), wav.TotalTime, wav);
            case ".mp3":
                var mpeg = new MpegFile(path);
                return new DecodedAudio(new MpegSampleProvider(mpeg), mpeg.Duration, mpeg);
            case ".wma" or ".m4a" or ".aac":
                if (!OperatingSystem.IsWindows())
                {
                    throw new NotSupportedException(
                        $"{ext} 须由 Windows Media Foundation 解码，当前系统不支持；请改用 mp3 或 wav。");
                }

                var mf = new MediaFoundationReader(path);
                return new DecodedAudio(mf.ToSampleProvider(), mf.TotalTime, mf);
            default:
                throw new NotSupportedException($"不支持的音频格式：{ext}");
        }
    }

    internal sealed record DecodedAudio(ISampleProvider Samples, TimeSpan Duration, IDisposable Owner) : IDisposable
    {
        /// <summary>
        /// Releases the reader or MpegFile that backs Samples.
        /// </summary>
        public void Dispose() => Owner.Dispose();
    }

    private sealed class MpegSampleProvider(MpegFile file) : ISampleProvider
    {
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(file.SampleRate, file.Channels);

        public int Read(float[] buffer, int offset, int count) => file.ReadSamples(buffer, offset, count);
    }
}
