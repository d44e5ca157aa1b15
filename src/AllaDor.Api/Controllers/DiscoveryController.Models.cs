/*
 * Request and response shapes for the device discovery endpoints. Bulk command and password-change
 * requests address devices by a list of IP strings, the import request carries discovered items,
 * and a scan result pairs device rows with a readable detail message. Username, passwords and port
 * all have defaults, so a caller can send just the list.
 */
using AllaDor.Contracts.Devices;

namespace AllaDor.Api.Controllers;

/// <summary>
/// Only Ips has no default; System.Text.Json fills any omitted constructor parameter from its
/// default, e.g. no HttpPort gives 80.
/// </summary>
public sealed record DiscoveryBulkCommandRequest(
    IReadOnlyList<string> Ips,
    string Username = "admin",
    string Password = "",
    int HttpPort = 80);

public sealed record DiscoveryBulkPasswordChangeRequest(
    IReadOnlyList<string> Ips,
    string Username = "admin",
    string OldPassword = "",
    string NewPassword = "",
    int HttpPort = 80);

public sealed record ImportDiscoveredRequest(
    IReadOnlyList<DiscoveredImportItem> Items,
    string Username = "admin",
    string Password = "admin",
    int HttpPort = 80);

/// <summary>设备发现扫描结果：设备列表 + 人类可读的发现详情（用于区分"网络无广播"和"已广播但被忽略"）。</summary>
public sealed record DiscoveryScanResultDto
{
    /// <summary>
    /// Starting as an empty array means a scan that finds no devices still returns a list, not
    /// null.
    /// </summary>
    public IReadOnlyList<DiscoveredDeviceDto> Devices { get; set; } = Array.Empty<DiscoveredDeviceDto>();
    public string DetailMessage { get; set; } = string.Empty;
}

public sealed record DiscoveredDeviceDto
{
    public string IpAddress { get; set; } = string.Empty;
    public string MacAddress { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string FirmwareVersion { get; set; } = string.Empty;
    public bool IsBroadcastTerminal { get; set; }
    public bool AlreadyExists { get; set; }
}
