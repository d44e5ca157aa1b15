using AllaDor.Contracts.Logging;
using NAudio.CoreAudioApi;

namespace AllaDor.Playback;

/// <summary>转播期间静音本机默认播放设备，结束后恢复原静音状态（Core Audio 端点音量）。</summary>
internal sealed class WindowsPlaybackMute
{
    private readonly object _sync = new();
    private bool _muted;
    private bool _wasMuted;

    public void EnsureMuted()
    {
        lock (_sync)
        {
            // Repeat calls keep the state saved by the first call, so Restore returns to the
            // pre-broadcast setting.
            if (_muted)
            {
                return;
            }

            try
            {
                using var enumerator = new MMDeviceEnumerator();
                using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                _wasMuted = device.AudioEndpointVolume.Mute;
                device.AudioEndpointVolume.Mute = true;
                // Set only after the mute succeeded. If muting failed, Restore does nothing.
                _muted = true;
            }
            catch (Exception ex)
            {
                RenlelinFileLog.Warn("Playback.Loopback", $"本机扬声器静音失败: {ex.Message}");
            }
        }
    }

    public void Restore()
    {
        lock (_sync)
        {
            if (!_muted)
            {
                return;
            }

            // Cleared before the device call, so a failed restore is not retried.
            _muted = false;
            try
            {
                using var enumerator = new MMDeviceEnumerator();
                // The default device is looked up again. If it changed meanwhile, the saved state
                // is applied to the new device.
                using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                device.AudioEndpointVolume.Mute = _wasMuted;
            }
            catch (Exception ex)
            {
                RenlelinFileLog.Warn("Playback.Loopback", $"本机扬声器恢复失败: {ex.Message}");
            }
        }
    }
}
