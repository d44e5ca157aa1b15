/*
 * Exercises PcmAudioCache.GetOrCreate, which decodes an audio file to a raw 16-bit 8 kHz mono PCM
 * file and returns its path. The duration helpers are checked on the same files. WAV input is
 * checked for one conversion under parallel calls, for output length and for level. MP3 goes
 * through the managed decoder. Off Windows, formats that need Media Foundation throw
 * NotSupportedException and report no duration.
 */
using AllaDor.Playback;
using NAudio.Wave;

namespace AllaDor.Tests.Playback;

public sealed class PcmAudioCacheTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp directory, deleted recursively in Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("allador-pcm-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Wav_DecodesTo8kMonoPcm_OncePerFileUnderConcurrentCalls()
    {
        var wav = Path.Combine(_dir, "tone.wav");
        using (var writer = new WaveFileWriter(wav, new WaveFormat(44100, 16, 2)))
        {
            // Two seconds of 44.1 kHz stereo: 44100 frames × 2 channels × 2 s.
            var samples = new short[44100 * 2 * 2];
            for (var i = 0; i < samples.Length; i++)
            {
                // i / 2 is integer division, so both channels of a frame get the same sample of a
                // 440 Hz tone at amplitude 8000.
                samples[i] = (short)(8000 * Math.Sin(i / 2 * 2 * Math.PI * 440 / 44100));
            }

            writer.WriteSamples(samples, 0, samples.Length);
        }

        // Four parallel calls; Distinct leaving one path shows they all got the same cache file.
        var paths = Enumerable.Range(0, 4).AsParallel()
            .Select(_ => PcmAudioCache.GetOrCreate(wav, CancellationToken.None))
            .Distinct()
            .ToArray();

        var pcm = Assert.Single(paths);
        // 2 s × 8000 samples × 2 bytes = 32000 bytes, with one 20 ms frame (320 bytes) of slack
        // either way.
        Assert.InRange(new FileInfo(pcm).Length, 2 * 16000 - 320, 2 * 16000 + 320);
        Assert.Equal(2, PcmPlaybackDuration.SecondsFromPcmRawFile(pcm));
        Assert.Equal(2, AudioDurationReader.TryGetDurationSeconds(wav));
        var peak = File.ReadAllBytes(pcm).Chunk(2).Max(b => Math.Abs((int)BitConverter.ToInt16(b)));
        // Resampling and mixing down to mono must keep the peak near the written 8000.
        Assert.InRange(peak, 7000, 8500);
    }

    [Fact]
    public void Mp3_DecodesThroughManagedDecoder()
    {
        var mp3 = Path.Combine(_dir, "tone-2s.mp3");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Playback", "tone-2s.mp3"), mp3);

        var pcm = PcmAudioCache.GetOrCreate(mp3, CancellationToken.None);

        // MP3 output may run longer than 32000 bytes but never shorter.
        Assert.InRange(new FileInfo(pcm).Length, 2 * 16000, 2 * 16000 + 4 * 1152);
        Assert.Equal(2, PcmPlaybackDuration.SecondsFromPcmRawFile(pcm));
        Assert.Equal(2, AudioDurationReader.TryGetDurationSeconds(mp3));
    }

    [Fact]
    public void MediaFoundationFormats_FailClearlyOffWindows()
    {
        // On Windows these formats decode, so the check applies only elsewhere.
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        var m4a = Path.Combine(_dir, "song.m4a");
        File.WriteAllBytes(m4a, new byte[64]);

        var ex = Assert.Throws<NotSupportedException>(() => PcmAudioCache.GetOrCreate(m4a, CancellationToken.None));
        Assert.Contains("Media Foundation", ex.Message);
        Assert.Null(AudioDurationReader.TryGetDurationSeconds(m4a));
    }
}
