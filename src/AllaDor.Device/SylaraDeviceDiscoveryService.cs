/*
 * Exposes device discovery by wrapping a discovery orchestrator and a single-address UDP probe,
 * and turns raw probe results into DiscoveredDevice records. ScanAsync is a quick-mode shortcut
 * over DiscoverAsync. DiscoverAsync reads the orchestrator's LastDetailMessage after awaiting it,
 * so the message comes from the latest run on this instance. GetInterfaces and GetCapabilities
 * describe the local adapters and whether layer-2 discovery is available, which callers can use to
 * choose how to scan.
 */
using AllaDor.Contracts.Devices;
using AllaDor.Contracts.Network;
using AllaDor.Device.Discovery;
using AllaDor.Device.Inference;

namespace AllaDor.Device;

public sealed class SylaraDeviceDiscoveryService : IDeviceDiscoveryService
{
    /// <summary>
    /// One orchestrator lives for the whole service instance, and its detail message is read after
    /// each run, so this service keeps state between calls.
    /// </summary>
    private readonly DeviceDiscoveryOrchestrator _orchestrator = new();

    public async Task<IReadOnlyList<DiscoveredDevice>> ScanAsync(CancellationToken cancellationToken = default)
    {
        // Only the device list is returned; the detail message from this run is dropped.
        var result = await DiscoverAsync(new DeviceDiscoveryRequest { Mode = "quick" }, cancellationToken)
            .ConfigureAwait(false);
        return result.Devices;
    }

    public async Task<DeviceDiscoveryResult> DiscoverAsync(DeviceDiscoveryRequest request, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<DiscoveryProbeResult> probes = await _orchestrator.DiscoverAsync(request, cancellationToken).ConfigureAwait(false);
        return new DeviceDiscoveryResult
        {
            Devices = Map(probes),
            DetailMessage = _orchestrator.LastDetailMessage
        };
    }

    public IReadOnlyList<DeviceDiscoveryInterface> GetInterfaces()
    {
        // The scanner's default bind address and the configured preference are read once, before
        // the interface loop, and then compared against each interface.
        string? scannerDefaultIp = DiscoveryNetworkExtensions.ResolveScannerBindLocalIp();
        string configured = PlatformNetworkPreference.PreferredLocalIp;
        return DiscoveryNetworkExtensions.ListInterfaces()
            .Select(item =>
            {
                string? start = null;
                string? end = null;
                // An InvalidOperationException from the range calculation is swallowed, leaving
                // both range ends null for that interface; other exceptions still propagate.
                try
                {
                    (start, end) = DiscoveryNetworkExtensions.DefaultUnicastRangeForInterface(item.LocalIp);
                }
                catch (InvalidOperationException)
                {
                }

                // An interface is preferred only when a non-blank address is configured and it
                // equals the interface address, ignoring case.
                bool isPreferred = !string.IsNullOrWhiteSpace(configured) &&
                                   string.Equals(item.LocalIp, configured, StringComparison.OrdinalIgnoreCase);
                return new DeviceDiscoveryInterface
                {
                    LocalIp = item.LocalIp,
                    InterfaceName = item.InterfaceName,
                    InterfaceType = item.InterfaceType,
                    HasGateway = item.HasGateway,
                    IsPreferred = isPreferred,
                    SubnetCidr = item.SubnetCidr,
                    DefaultUnicastStartIp = start,
                    DefaultUnicastEndIp = end,
                    IsDeviceScannerDefault = !string.IsNullOrWhiteSpace(scannerDefaultIp) &&
                                             string.Equals(item.LocalIp, scannerDefaultIp, StringComparison.OrdinalIgnoreCase)
                };
            })
            .ToArray();
    }

    public DeviceDiscoveryCapabilities GetCapabilities()
    {
        return new DeviceDiscoveryCapabilities
        {
            L2Available = NpcapAvailability.IsAvailable,
            L2StatusMessage = NpcapAvailability.StatusMessage
        };
    }

    public async Task<DiscoveredDevice?> ProbeIdentityAsync(string ipAddress, CancellationToken cancellationToken = default)
    {
        DiscoveryProbeResult? probe = await SylaraUdpDiscovery.TryProbeIpAsync(ipAddress, 1500, true, cancellationToken)
            .ConfigureAwait(false);
        // A probe with no answer gives null instead of a device.
        return probe == null ? null : ToDevice(probe);
    }

    private static IReadOnlyList<DiscoveredDevice> Map(IEnumerable<DiscoveryProbeResult> probes)
    {
        return probes
            .Select(ToDevice)
            .OrderBy(d => d.IpAddress, StringComparer.Ordinal)
            .ToArray();
    }

    private static DiscoveredDevice ToDevice(DiscoveryProbeResult probe)
    {
        // IsBroadcastTerminal comes from the model string alone through DeviceModelTypeInference,
        // so a probe with model "A201" is flagged while an unknown or missing model is not.
        return new DiscoveredDevice
        {
            IpAddress = probe.IpAddress,
            MacAddress = probe.MacAddress,
            Model = probe.Model,
            FirmwareVersion = probe.Version,
            IsBroadcastTerminal = DeviceModelTypeInference.IsBroadcastModel(probe.Model)
        };
    }
}
