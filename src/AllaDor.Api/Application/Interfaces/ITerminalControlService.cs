/*
 * Contract for sending stop and time-sync commands to one terminal. In the shown implementation
 * only the host of the base URL is used, and every call is written to the command history.
 */
using AllaDor.Contracts.Terminals;

namespace AllaDor.Application.Interfaces;

/// <summary>向终端下发控制指令（经设备 HTTP 接口），并记入指令记录。</summary>
public interface ITerminalControlService
{
    bool IsEnabled(TerminalDto terminal);

    Task StopTaskAsync(TerminalDto terminal, Uri baseUrl, CancellationToken cancellationToken);

    Task StopAllTasksAsync(TerminalDto terminal, Uri baseUrl, CancellationToken cancellationToken);

    Task SyncTimeAsync(TerminalDto terminal, Uri baseUrl, CancellationToken cancellationToken);
}
