/*
 * Stores terminal command records, audit logs, audio bindings and typed accounts in the persisted
 * configuration, writing through persistence.Run and reading from persistence.Config. Also holds
 * the IPv4 check used by DeviceClient.
 */
using System.Net;
using System.Net.Sockets;
using AllaDor.Api.Services;
using AllaDor.Application.Interfaces;
using AllaDor.Contracts.Terminals;

namespace AllaDor.Application.Services;

/// <summary>终端指令记录、审计日志、音频绑定与类型账户：随业务配置一起保存。</summary>
public sealed class TerminalRecordRepository(ConfigPersistence persistence)
    : ICommandExecutionRepository, IAuditLogRepository, IAudioAssetRepository
{
    public const int MaxAuditLogs = 500;

    /// <summary>
    /// Copies the shared list with ToArray before filtering, so the query runs over a snapshot.
    /// Results keep the stored newest-first order.
    /// </summary>
    public Task<IReadOnlyList<CommandExecutionDto>> GetByTerminalIdAsync(string terminalId, CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<CommandExecutionDto>>(
            persistence.Config.TerminalCommands.ToArray().Where(c => c.TerminalId == terminalId).ToList());

    public Task CreateAsync(AuditLogDto entry, CancellationToken cancellationToken)
    {
        persistence.Run(cfg =>
        {
            // The newest entry goes first. Above MaxAuditLogs the tail is cut; for example, 503
            // entries lose the oldest 3.
            cfg.AuditLogs.Insert(0, entry);
            if (cfg.AuditLogs.Count > MaxAuditLogs)
            {
                cfg.AuditLogs.RemoveRange(MaxAuditLogs, cfg.AuditLogs.Count - MaxAuditLogs);
            }
        });
        return Task.CompletedTask;
    }

    public Task CreateBindingAsync(TerminalAudioBindingDto binding, CancellationToken cancellationToken)
    {
        persistence.Run(cfg => cfg.TerminalAudioBindings.Add(binding));
        return Task.CompletedTask;
    }

    public Task CreateTypedAccountAsync(TerminalTypedAccountDto account, CancellationToken cancellationToken)
    {
        persistence.Run(cfg => cfg.TerminalTypedAccounts.Add(account));
        return Task.CompletedTask;
    }
}

/// <summary>终端地址校验。</summary>
public sealed class DeviceClient : IDeviceClient
{
    /// <summary>
    /// Exactly three dots are required before parsing, because IPAddress.TryParse also accepts
    /// shortened forms such as "10.1". The address-family check rejects IPv6 text.
    /// </summary>
    public bool IsValidIpv4Address(string ipAddress) =>
        ipAddress.Count(c => c == '.') == 3
        && IPAddress.TryParse(ipAddress, out var address)
        && address.AddressFamily == AddressFamily.InterNetwork;
}
