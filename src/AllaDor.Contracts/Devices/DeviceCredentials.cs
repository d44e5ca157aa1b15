/*
 * Holds login settings for a device's web interface, defaulting to user admin on port 80 without
 * TLS.
 */
namespace AllaDor.Contracts.Devices;

/// <summary>设备 Web/HTTP 接口凭据。</summary>
public sealed class DeviceCredentials
{
    public string Username { get; set; } = "admin";

    public string? Password { get; set; } = string.Empty;

    public int HttpPort { get; set; } = 80;

    public bool UseTls { get; set; }
}
