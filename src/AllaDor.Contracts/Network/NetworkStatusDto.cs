/*
 * Network status: the configured and effective local IPs, the adapter list with subnet and gateway
 * details, the physical adapter count and an optional attention hint.
 */
namespace AllaDor.Contracts.Network;

public sealed class NetworkStatusDto
{
    public string PreferredLocalIp { get; init; } = string.Empty;

    /// <summary>
    /// Kept separately from PreferredLocalIp, so the two can differ.
    /// </summary>
    public string EffectiveLocalIp { get; init; } = string.Empty;

    public IReadOnlyList<NetworkInterfaceDto> Interfaces { get; init; } = [];

    public int PhysicalNicCount { get; init; }

    public string? AttentionHint { get; init; }
}

public sealed class NetworkInterfaceDto
{
    public string LocalIp { get; init; } = string.Empty;

    public string InterfaceName { get; init; } = string.Empty;

    public string InterfaceType { get; init; } = string.Empty;

    public bool HasGateway { get; init; }

    public bool IsPreferred { get; init; }

    public string SubnetCidr { get; init; } = string.Empty;
}
