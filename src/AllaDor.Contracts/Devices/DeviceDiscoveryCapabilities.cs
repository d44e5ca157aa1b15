/*
 * Tells whether L2 discovery is available, with an optional status message.
 */
namespace AllaDor.Contracts.Devices;

public sealed class DeviceDiscoveryCapabilities
{
    public bool L2Available { get; init; }

    public string? L2StatusMessage { get; init; }
}
