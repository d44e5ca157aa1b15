/*
 * Input row for importing one scanned device; every identity field is nullable, and AlreadyExists
 * marks a device already known.
 */
namespace AllaDor.Contracts.Devices;

/// <summary>扫描结果中选中导入的一台设备。</summary>
public sealed class DiscoveredImportItem
{
    public string? IpAddress { get; set; }

    public string? MacAddress { get; set; }

    public string? Model { get; set; }

    public string? FirmwareVersion { get; set; }

    public bool AlreadyExists { get; set; }
}
