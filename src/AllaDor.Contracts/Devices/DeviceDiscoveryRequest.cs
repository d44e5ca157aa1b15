namespace AllaDor.Contracts.Devices;

/// <summary>发现扫描参数：Mode 为 quick / full / unicast。</summary>
public sealed class DeviceDiscoveryRequest
{
    /// <summary>
    /// Null Mode or TimeoutMilliseconds means unspecified.
    /// </summary>
    public string? Mode { get; set; }

    public int? TimeoutMilliseconds { get; set; }

    public string? BindLocalIp { get; set; }

    /// <summary>起始 IP，或 CIDR（如 192.168.1.0/24）。</summary>
    public string? UnicastStartIp { get; set; }

    public string? UnicastEndIp { get; set; }
}
