/*
 * The status enum and the record that carries a terminal's identity and device fields during an
 * import.
 */
namespace AllaDor.Application.Models;

public enum TerminalStatus
{
    Offline,
    Online
}

/// <summary>批量导入时即将上线的终端。</summary>
public sealed record RuntimeTerminal(
    string Id,
    string Name,
    string IpAddress,
    string Model,
    string MacAddress,
    string FirmwareVersion,
    TerminalStatus Status);
