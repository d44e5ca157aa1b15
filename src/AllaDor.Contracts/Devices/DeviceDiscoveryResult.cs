/*
 * Wraps the devices found by a discovery run plus an optional detail message.
 */
namespace AllaDor.Contracts.Devices;

public sealed class DeviceDiscoveryResult
{
    public IReadOnlyList<DiscoveredDevice> Devices { get; init; } = [];

    public string? DetailMessage { get; init; }
}
