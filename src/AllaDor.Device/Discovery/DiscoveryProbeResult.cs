namespace AllaDor.Device.Discovery;

/// <summary>单个发现通道的一条结果；Source 标明通道（L2 / udp-8002 / sip-…）。</summary>
internal sealed record DiscoveryProbeResult(
    string? IpAddress,
    string? MacAddress,
    string? Model,
    string? Version,
    string Source);
