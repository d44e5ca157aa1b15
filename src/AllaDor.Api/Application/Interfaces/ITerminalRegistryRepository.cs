/*
 * Contract for the terminal registry: listing terminals, looking one up by id, creating one from
 * an import row plus its login, port, zone, SIP line and naming details, listing zones, and
 * building a resolver for one zone. In the shown implementation an unknown id, or an unknown zone,
 * yields null.
 */
using AllaDor.Application.Models;
using AllaDor.Contracts.Terminals;
using Zone = AllaDor.Contracts.Models.Zone;

namespace AllaDor.Application.Interfaces;

/// <summary>终端台账：查询、导入新增、分区选项与导入分区上下文。</summary>
public interface ITerminalRegistryRepository
{
    Task<IReadOnlyList<TerminalDto>> GetAllAsync(CancellationToken cancellationToken);

    Task<TerminalDto?> GetByIdAsync(string id, CancellationToken cancellationToken);

    Task<TerminalDto> CreateAsync(
        RuntimeTerminal terminal,
        string username,
        string password,
        int httpPort,
        string? zoneId,
        int sipLineIndex,
        bool isOnline,
        string groupName,
        string deviceNo,
        int terminalSequenceNo,
        string storageLocation,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<Zone>> GetZoneOptionsAsync(CancellationToken cancellationToken);

    Task<TerminalZoneResolver?> CreateZoneResolverAsync(string purpose, string zoneId, CancellationToken cancellationToken);
}
