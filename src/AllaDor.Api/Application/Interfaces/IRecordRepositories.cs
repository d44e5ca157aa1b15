/*
 * Declares four small contracts for terminal data: reading command history for one terminal,
 * adding audit entries, adding audio bindings and typed accounts, and checking an IPv4 address
 * string. TerminalRecordRepository implements the first three, and DeviceClient implements the
 * address check.
 */
using AllaDor.Contracts.Terminals;

namespace AllaDor.Application.Interfaces;

public interface ICommandExecutionRepository
{
    Task<IReadOnlyList<CommandExecutionDto>> GetByTerminalIdAsync(string terminalId, CancellationToken cancellationToken);
}

public interface IAuditLogRepository
{
    Task CreateAsync(AuditLogDto entry, CancellationToken cancellationToken);
}

public interface IAudioAssetRepository
{
    Task CreateBindingAsync(TerminalAudioBindingDto binding, CancellationToken cancellationToken);

    Task CreateTypedAccountAsync(TerminalTypedAccountDto account, CancellationToken cancellationToken);
}

public interface IDeviceClient
{
    bool IsValidIpv4Address(string ipAddress);
}
