/*
 * Contract for finding devices on the LAN: a default scan, a parameterized discovery, listing
 * usable local adapters and capabilities, and probing a single address.
 */
namespace AllaDor.Contracts.Devices;

/// <summary>局域网设备发现。</summary>
public interface IDeviceDiscoveryService
{
    Task<IReadOnlyList<DiscoveredDevice>> ScanAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike ScanAsync, takes mode, timeout, bind address and unicast range options and returns a
    /// detail message alongside the devices.
    /// </summary>
    Task<DeviceDiscoveryResult> DiscoverAsync(DeviceDiscoveryRequest request, CancellationToken cancellationToken = default);

    IReadOnlyList<DeviceDiscoveryInterface> GetInterfaces();

    DeviceDiscoveryCapabilities GetCapabilities();

    /// <summary>单播探测一台设备的 MAC/型号/版本；无应答返回 null。</summary>
    Task<DiscoveredDevice?> ProbeIdentityAsync(string ipAddress, CancellationToken cancellationToken = default);
}
