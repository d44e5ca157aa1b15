/*
 * Immutable record describing one local network interface: its address, name, type, gateway flag,
 * preference and subnet.
 */
namespace AllaDor.Device.Discovery;

internal sealed record DiscoveryNetworkInterfaceInfo(
    string LocalIp,
    string InterfaceName,
    string InterfaceType,
    bool HasGateway,
    bool IsPreferred,
    string SubnetCidr);
