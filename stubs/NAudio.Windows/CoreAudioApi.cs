// Stand-in for NAudio.Wasapi's Core Audio endpoint API (Windows only): one default render device whose
// mute flag is kept in memory, so that muting the speaker during a relay works without a sound card.
namespace NAudio.CoreAudioApi;

public enum DataFlow
{
    Render,
    Capture,
    All
}

public enum Role
{
    Console,
    Multimedia,
    Communications
}

public sealed class MMDeviceEnumerator : IDisposable
{
    private static readonly MMDevice DefaultRender = new();

    public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) =>
        dataFlow == DataFlow.Render ? DefaultRender : throw new NotSupportedException("Only the render endpoint is simulated.");

    public void Dispose()
    {
    }
}

public sealed class MMDevice : IDisposable
{
    public AudioEndpointVolume AudioEndpointVolume { get; } = new();

    public void Dispose()
    {
    }
}

public sealed class AudioEndpointVolume
{
    public bool Mute { get; set; }
}
