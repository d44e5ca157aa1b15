// Stand-in for NAudio.Wasapi's Media Foundation transform base (mfplat.dll, Windows only).
using NAudio.Wave;

namespace NAudio.MediaFoundation;

public abstract class MediaFoundationTransform : IWaveProvider, IDisposable
{
    protected MediaFoundationTransform(WaveFormat outputFormat) => WaveFormat = outputFormat;

    public WaveFormat WaveFormat { get; }

    public abstract int Read(byte[] buffer, int offset, int count);

    public void Dispose()
    {
    }
}
