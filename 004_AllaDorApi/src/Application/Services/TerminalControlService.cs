using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using AllaDor.Api.Services;
using AllaDor.Application.Interfaces;
using AllaDor.Contracts.Devices;
using AllaDor.Contracts.Terminals;
using AllaDor.Core.Services;
using AllaDor.Device.Inference;

namespace AllaDor.Application.Services;

/// <summary>终端控制：停止任务/校时经设备 POST /api/device（与 Device 部分同一 JSON 接口）；每条指令记入配置。</summary>
public sealed class TerminalControlService(
    TerminalService terminals,
    ConfigPersistence persistence) : ITerminalControlService
{
    public const int MaxCommandRecords = 500;

    private static readonly HttpClient Http = new(new HttpClientHandler
    {
        UseCookies = false,
        ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
    })
    {
        Timeout = TimeSpan.FromSeconds(10)
    };

    /// <summary>已知的非广播型号（对讲、网关等）不接收广播任务指令。</summary>
    public bool IsEnabled(TerminalDto terminal) =>
        DeviceModelTypeInference.InferFromModel(terminal.Model) is null or DeviceTypeNormalizer.Broadcast;

    public Task StopTaskAsync(TerminalDto terminal, Uri baseUrl, CancellationToken cancellationToken) =>
        RunAsync(terminal, "stoptask", creds => PostCommandAsync(baseUrl, creds, "stoptask", "停止任务", null, cancellationToken));

    public Task StopAllTasksAsync(TerminalDto terminal, Uri baseUrl, CancellationToken cancellationToken) =>
        RunAsync(terminal, "stopalltask", creds => PostCommandAsync(baseUrl, creds, "stopalltask", "停止全部任务", null, cancellationToken));

    public Task SyncTimeAsync(TerminalDto terminal, Uri baseUrl, CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
        return RunAsync(terminal, "synctime", creds => PostCommandAsync(baseUrl, creds, "synctime", "校准时间", now, cancellationToken));
    }

    private async Task RunAsync(TerminalDto terminal, string command, Func<DeviceCredentials, Task<DeviceCommandResult>> send)
    {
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
                cfg.TerminalCommands.RemoveRange(MaxCommandRecords, cfg.TerminalCommands.Count - MaxCommandRecords);
            }
        });
    }

    private static async Task<DeviceCommandResult> PostCommandAsync(Uri baseUrl, DeviceCredentials credentials, string command, string actionLabel, string? time, CancellationToken cancellationToken)
    {
        var body = new JsonObject { ["type"] = new JsonObject { ["cmd"] = command } };
        if (time is not null)
        {
            body["time"] = time;
        }

        var uri = new UriBuilder(baseUrl) { Scheme = credentials.UseTls ? "https" : "http", Port = credentials.HttpPort, Path = "/api/device" }.Uri;
        using var request = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new AuthenticationHeaderValue(
            "Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes($"{credentials.Username}:{credentials.Password}")));
        using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            return DeviceCommandResult.Fail("设备用户名或密码错误。");
        }

        try
        {
            var code = JsonNode.Parse(text)?["code"]?.ToString();
            return code is "200" or "0"
                ? DeviceCommandResult.Ok(actionLabel + "成功")
                : DeviceCommandResult.Fail($"{actionLabel}失败：code={code}");
        }
        catch (JsonException)
        {
            return DeviceCommandResult.Fail($"{actionLabel}失败：HTTP {(int)response.StatusCode}");
        }
    }
}
