/*
 * Identity data gathered for one device found during discovery, including whether it was
 * recognized as a broadcast terminal.
 */
namespace AllaDor.Contracts.Devices;

public sealed class DiscoveredDevice
{
    public string IpAddress { get; set; } = string.Empty;

    public string? MacAddress { get; set; }

    public string? Model { get; set; }

    public string? FirmwareVersion { get; set; }

    public bool IsBroadcastTerminal { get; set; }
}
