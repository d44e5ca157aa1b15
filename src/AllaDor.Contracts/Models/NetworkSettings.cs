/*
 * Persisted network choice holding the preferred local IP address, if any.
 */
namespace AllaDor.Contracts.Models;

/// <summary>平台网络设置：运维指定的本机局域网 IP（为空则自动选择）。</summary>
public sealed class NetworkSettings
{
    public string? PreferredLocalIp { get; set; }
}
