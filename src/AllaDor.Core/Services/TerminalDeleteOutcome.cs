/*
 * Reports, for one terminal deletion, whether it was removed, whether the device was cleared, and
 * a message.
 */
using AllaDor.Contracts.Models;

namespace AllaDor.Core.Services;

/// <summary>按用户选择删除设备的结果。</summary>
public sealed class TerminalDeleteOutcome
{
    public required Terminal Terminal { get; init; }
    public bool Removed { get; init; }
    public bool DeviceCleared { get; init; }
    public string Message { get; init; } = string.Empty;
}
