// Stand-in for NAudio.Wasapi's Media Foundation classes (mfplat.dll, Windows only): the resampler hands the
// conversion on to NAudio.Core's managed WDL resampler; the file reader is not available off Windows.
using NAudio.Wave.SampleProviders;

namespace NAudio.Wave;

public class MediaFoundationResampler : MediaFoundation.MediaFoundationTransform
{
    private readonly IWaveProvider _output;

    /// <summary>Converts to the sample rate and channel count (mono or stereo source) of a 16-bit output format.</summary>
    public MediaFoundationResampler(IWaveProvider sourceProvider, WaveFormat outputFormat) : base(outputFormat)
    {
        var samples = sourceProvider.ToSampleProvider();
        if (samples.WaveFormat.Channels == 2 && outputFormat.Channels == 1)
        {
            samples = samples.ToMono();
        }

        if (samples.WaveFormat.SampleRate != outputFormat.SampleRate)
        {
            samples = new WdlResamplingSampleProvider(samples, outputFormat.SampleRate);
        }

        _output = samples.ToWaveProvider16();
    }

    public int ResamplerQuality { get; set; } = 60;

    public override int Read(byte[] buffer, int offset, int count) => _output.Read(buffer, offset, count);
}

public class MediaFoundationReader : WaveStream
{
    public MediaFoundationReader(string file) =>
        throw new PlatformNotSupportedException($"Media Foundation is Windows-only; cannot decode {file}.");

    public override WaveFormat WaveFormat => throw new PlatformNotSupportedException();

    public override long Length => throw new PlatformNotSupportedException();

    public override long Position
    {
        get => throw new PlatformNotSupportedException();
        set => throw new PlatformNotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count) => throw new PlatformNotSupportedException();
}
