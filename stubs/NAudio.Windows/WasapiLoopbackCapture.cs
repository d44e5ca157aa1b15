// Stand-in for NAudio.Wasapi's WasapiLoopbackCapture (WASAPI loopback of what the PC plays, Windows only):
// "plays" the WAV file named by the environment variable ALLADOR_LOOPBACK_WAV in real time, then silence;
// without that variable it delivers silence in a 48 kHz stereo float mix format.
using System.Diagnostics;

namespace NAudio.Wave;

public class WasapiLoopbackCapture : IDisposable
{
    public const string SourceVariable = "ALLADOR_LOOPBACK_WAV";

    private readonly WaveFileReader? _source;
    private Thread? _thread;
    private volatile bool _recording;

    public WasapiLoopbackCapture()
    {
        var path = Environment.GetEnvironmentVariable(SourceVariable);
        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
        {
            _source = new WaveFileReader(path);
        }

        WaveFormat = _source?.WaveFormat ?? WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
    }

    public WaveFormat WaveFormat { get; }

    public event EventHandler<WaveInEventArgs>? DataAvailable;

    public void StartRecording()
    {
        // Calling this again while recording just returns in this stub, whereas NAudio's
        // WasapiCapture throws InvalidOperationException while a previous recording is still in
        // progress.
        if (_recording)
        {
            return;
        }

        _recording = true;
        _thread = new Thread(Run) { IsBackground = true, Name = "LoopbackCaptureStandIn" };
        _thread.Start();
    }

    public void StopRecording()
    {
        _recording = false;
        if (_thread is not null && _thread != Thread.CurrentThread)
        {
            _thread.Join(TimeSpan.FromSeconds(1));
        }

        _thread = null;
    }

    public void Dispose()
    {
        StopRecording();
        _source?.Dispose();
    }

    private void Run()
    {
        var format = WaveFormat;
        var buffer = new byte[format.BlockAlign * Math.Max(1, format.SampleRate / 100)];
        var clock = Stopwatch.StartNew();
        long sent = 0;
        while (_recording)
        {
            Thread.Sleep(10);
            var due = (long)(clock.Elapsed.TotalSeconds * format.AverageBytesPerSecond) / format.BlockAlign * format.BlockAlign;
            while (sent < due && _recording)
            {
                var count = (int)Math.Min(due - sent, buffer.Length);
                var read = _source?.Read(buffer, 0, count) ?? 0;
                Array.Clear(buffer, read, count - read);
                DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, count));
                sent += count;
            }
        }
    }
}
