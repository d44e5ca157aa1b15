/*
 * Records whether a device answered an online check, which method was used, how long it took and a
 * detail text.
 */
namespace AllaDor.Contracts.Devices;

/// <summary>设备在线检测结果。</summary>
public sealed class DeviceOnlineCheckResult
{
    public bool Online { get; init; }

    public string Method { get; init; } = string.Empty;

    public int ElapsedMilliseconds { get; init; }

    public string Detail { get; init; } = string.Empty;
}
