/*
 * Describes one local network adapter offered for discovery: its address, name, type, subnet,
 * whether it has a gateway, and flags for the preferred and scanner-default choice.
 */
namespace AllaDor.Contracts.Devices;

/// <summary>可用于发现的本机网卡。</summary>
public sealed class DeviceDiscoveryInterface
{
    public string LocalIp { get; init; } = string.Empty;

    public string InterfaceName { get; init; } = string.Empty;

    public string InterfaceType { get; init; } = string.Empty;

    public bool HasGateway { get; init; }

    public bool IsPreferred { get; init; }

    public string SubnetCidr { get; init; } = string.Empty;

    /// <summary>
    /// Suggested start and end of a unicast scan range on this adapter; both are null when no
    /// default is given.
    /// </summary>
    public string? DefaultUnicastStartIp { get; init; }

    public string? DefaultUnicastEndIp { get; init; }

    public bool IsDeviceScannerDefault { get; init; }
}
