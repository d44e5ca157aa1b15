namespace AllaDor.Contracts.Terminals;

/// <summary>终端台账条目（台账接口视图）。</summary>
public sealed record TerminalDto(
    string Id,
    string Name,
    string IpAddress,
    string Model,
    string MacAddress,
    string FirmwareVersion,
    string? ZoneId,
    bool Online);
