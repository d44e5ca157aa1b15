/*
 * Per-line SIP state read from a device: registration code, configured extension and server,
 * whether registration is enabled, and a free-text detail.
 */
namespace AllaDor.Contracts.Devices;

/// <summary>从设备读回的 SIP 线路状态；<see cref="RegisterCode"/> 为 -1 表示读取失败。</summary>
public sealed class SipLineRegistrationStatus
{
    public int LineIndex { get; init; }

    public int RegisterCode { get; init; }

    public string? Extension { get; init; }

    public bool RegEnabled { get; init; }

    public string? ServerHost { get; init; }

    public string Detail { get; init; } = string.Empty;
}
