using System.Text.Json;
using AllaDor.Contracts.Devices;

namespace AllaDor.Device.Http;

internal static partial class SylaraSipConfigApi
{
    /// <summary>关闭并清空指定 SIP 线路的注册（删除设备时清除平台下发的分机）。</summary>
    internal static async Task<DeviceCommandResult> ClearLinesAsync(
        string ip,
        DeviceCredentials credentials,
        IReadOnlyList<int> lineIndexes,
        CancellationToken cancellationToken)
    {
        var lines = lineIndexes.Select(static n => Math.Clamp(n, 1, 16)).Distinct().OrderBy(static n => n).ToList();
        var config = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (int line in lines)
        {
            string prefix = $"sip.line.{line}";
            config[prefix + ".RegEnabled"] = "0";
            config[prefix + ".PhoneNumber"] = string.Empty;
            config[prefix + ".RegUser"] = string.Empty;
            config[prefix + ".RegPswd"] = string.Empty;
        }

        string json = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["type"] = new Dictionary<string, string> { ["cmd"] = "set" },
            ["config"] = config
        });
        SylaraDeviceApiAttempt attempt = await PostOpenAsync(ip, credentials, json, "set", cancellationToken)
            .ConfigureAwait(false);

        return attempt.Supported && attempt.Result.Success
            ? DeviceCommandResult.Ok($"SIP 线路 {string.Join('、', lines)} 注册已关闭并清空。")
            : attempt.Result ?? DeviceCommandResult.Fail("设备没有 /api/config。");
    }
}
