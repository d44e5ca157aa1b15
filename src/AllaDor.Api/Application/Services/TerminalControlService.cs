/*
 * Sends stop-task, stop-all-tasks and time-sync commands to a terminal's device HTTP interface.
 * Every attempt is logged into the persisted command list, whether it succeeds or fails. Each
 * public method builds a send delegate and passes it to RunAsync. RunAsync resolves credentials,
 * sends, turns network errors and timeouts into a failed result, and prepends the record.
 * IsEnabled allows a model whose inferred type is null or the broadcast type.
 */
using AllaDor.Api.Services;
using AllaDor.Application.Interfaces;
using AllaDor.Contracts.Devices;
using AllaDor.Contracts.Terminals;
using AllaDor.Core.Services;
using AllaDor.Device.Http;
using AllaDor.Device.Inference;

namespace AllaDor.Application.Services;

/// <summary>终端控制：停止任务/校时经 Device 部分的 POST /api/device 指令下发；每条指令记入配置。</summary>
public sealed class TerminalControlService(
    TerminalService terminals,
    ConfigPersistence persistence) : ITerminalControlService
{
    /// <summary>
    /// Upper limit on stored command records. The list is kept newest first, so trimming removes
    /// the oldest entries.
    /// </summary>
    public const int MaxCommandRecords = 500;

    /// <summary>已知的非广播型号（对讲、网关等）不接收广播任务指令。</summary>
    public bool IsEnabled(TerminalDto terminal) =>
        DeviceModelTypeInference.InferFromModel(terminal.Model) is null or DeviceTypeNormalizer.Broadcast;

    public Task StopTaskAsync(TerminalDto terminal, Uri baseUrl, CancellationToken cancellationToken) =>
        RunAsync(terminal, "stoptask", creds => SylaraDeviceCommandApi.SendAsync(baseUrl.Host, creds, "stoptask", "停止任务", cancellationToken));

    public Task StopAllTasksAsync(TerminalDto terminal, Uri baseUrl, CancellationToken cancellationToken) =>
        RunAsync(terminal, "stopalltask", creds => SylaraDeviceCommandApi.SendAsync(baseUrl.Host, creds, "stopalltask", "停止全部任务", cancellationToken));

    public Task SyncTimeAsync(TerminalDto terminal, Uri baseUrl, CancellationToken cancellationToken)
    {
        // Local wall-clock time with its UTC offset (year-month-dayThour:minute:second±hh:mm). It
        // is passed as the extra argument of the synctime command.
        var now = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
        return RunAsync(terminal, "synctime", creds => SylaraDeviceCommandApi.SendAsync(baseUrl.Host, creds, "synctime", "校准时间", cancellationToken, now));
    }

    private async Task RunAsync(TerminalDto terminal, string command, Func<DeviceCredentials, Task<DeviceCommandResult>> send)
    {
        // Credentials come from the terminal service's stored copy, not from the DTO. An unknown
        // id falls back to a default DeviceCredentials.
        var stored = terminals.GetAll().FirstOrDefault(t => t.Id == terminal.Id);
        DeviceCommandResult result;
        try
        {
            result = await send(stored?.ToDeviceCredentials() ?? new DeviceCredentials()).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            result = DeviceCommandResult.Fail("设备无响应：" + ex.Message);
        }

        persistence.Run(cfg =>
        {
            cfg.TerminalCommands.Insert(0, new CommandExecutionDto(Guid.NewGuid().ToString("N"), terminal.Id, command, result.Success, result.Message, DateTimeOffset.UtcNow));
            if (cfg.TerminalCommands.Count > MaxCommandRecords)
            {
                // Example: with 501 records, RemoveRange(500, 1) drops the single oldest record.
                cfg.TerminalCommands.RemoveRange(MaxCommandRecords, cfg.TerminalCommands.Count - MaxCommandRecords);
            }
        });
    }
}
