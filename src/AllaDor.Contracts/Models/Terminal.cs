namespace AllaDor.Contracts.Models;

/// <summary>广播终端（Sylara IP 音柱）。</summary>
public sealed class Terminal
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Name { get; set; } = string.Empty;

    public string? IpAddress { get; set; }

    public string? MacAddress { get; set; }

    public string? Model { get; set; }

    public string? FirmwareVersion { get; set; }

    /// <summary>设备 Web 登录账号。</summary>
    public string Username { get; set; } = "admin";

    /// <summary>
    /// Null by default, unlike DeviceCredentials.Password, which starts as an empty string.
    /// </summary>
    public string? Password { get; set; }

    public int HttpPort { get; set; } = 80;

    /// <summary>音量：1～9 为免提档位，其余为 0～100 百分比。</summary>
    public int Volume { get; set; }

    public bool Online { get; set; }

    public bool SipRegistered { get; set; }

    public DateTimeOffset? LastSeenAt { get; set; }

    public string? SipExtension { get; set; }

    public string? SipPassword { get; set; }

    /// <summary>平台使用的设备 SIP 线路（1 或 2）。</summary>
    public int SipLineIndex { get; set; } = 1;

    /// <summary>上次成功下发 SIP 配置的线路；0 表示从未下发。</summary>
    public int LastPushedSipLineIndex { get; set; }

    public string? SipConfigFingerprint { get; set; }

    /// <summary>设备两条 SIP 线路均被外部占用。</summary>
    public bool SipLinesOccupied { get; set; }
}
