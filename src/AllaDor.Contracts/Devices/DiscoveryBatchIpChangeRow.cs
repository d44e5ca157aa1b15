/*
 * One parsed line of a batch IP change file: the device's current address, its new static network
 * settings and the web credentials to log in with, all defaulting to empty strings.
 */
namespace AllaDor.Contracts.Devices;

/// <summary>批量改 IP 文件中的一行。</summary>
public sealed class DiscoveryBatchIpChangeRow
{
    /// <summary>
    /// Matches the LineNumber field of the preview and apply items.
    /// </summary>
    public int LineNumber { get; set; }

    public string OldIpAddress { get; set; } = string.Empty;

    public string NewIpAddress { get; set; } = string.Empty;

    public string SubnetMask { get; set; } = string.Empty;

    public string Gateway { get; set; } = string.Empty;

    public string PrimaryDns { get; set; } = string.Empty;

    public string SecondaryDns { get; set; } = string.Empty;

    public string Username { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;
}
