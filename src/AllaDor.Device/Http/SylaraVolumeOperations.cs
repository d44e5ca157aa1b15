/*
 * Sets device speaker volume through JSON HTTP calls. A percent is mapped to a 1..9 level and sent
 * as phone.volume.HandFreeVol through SetConfigAsync. SetConfigAsync wraps the keys in a cmd=set
 * envelope, posts to /api/config and then /api/config/, and stops at the first reply that Parse
 * treats as supported. The multicast level goes instead through an existing session to the
 * saveBatch endpoint, using an underscore-style key.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using AllaDor.Contracts.Devices;

namespace AllaDor.Device.Http;

internal static class SylaraVolumeOperations
{
    internal static Task<DeviceCommandResult> SetVolumeAsync(
        string ip,
        DeviceCredentials credentials,
        int volumePercent,
        CancellationToken cancellationToken)
    {
        var level = MapPercentToHandFreeLevel(volumePercent);
        return SetHandFreeLevelAsync(ip, credentials, level, cancellationToken);
    }

    internal static Task<DeviceCommandResult> SetHandFreeLevelAsync(
        string ip,
        DeviceCredentials credentials,
        int level,
        CancellationToken cancellationToken)
    {
        // A level outside 1..9 is clamped, and the label reports the clamped value, such as "5/9".
        var value = Math.Clamp(level, 1, 9).ToString(CultureInfo.InvariantCulture);
        return SetConfigAsync(ip, credentials, new Dictionary<string, string>
            {
                ["phone.volume.HandFreeVol"] = value,
            }, "通话音量 " + value + "/9", cancellationToken);
    }

    internal static async Task<DeviceCommandResult> SetMcastHandFreeLevelAsync(
        SylaraHttpSession session,
        int level,
        CancellationToken cancellationToken)
    {
        var normalized = Math.Clamp(level, 1, 9).ToString(CultureInfo.InvariantCulture);
        var body = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["phone_volume_MCASTHandfreeVol"] = normalized,
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/fdms-main/configItem/saveBatch/")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        // The session supplies both the client and the base URI for the JSON headers. The caller
        // must pass a session that already reaches this device.
        SylaraHttpHelper.ApplyJsonHeaders(request, session.BaseUri);

        // Status is not checked here. The response and its text both go to ParseSaveBatchResult,
        // which produces the result.
        using var response = await session.Client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        return SylaraHttpHelper.ParseSaveBatchResult(response, text, "组播免提音量 " + normalized + "/9");
    }

    /// <summary>
    /// The percent is clamped to 0..100 and mapped linearly onto levels 1..9 by rounding percent ×
    /// 8 / 100. For example, 50% gives 1 + 4 = 5, 6% gives 1 + round(0.48) = 1, and 7% gives 1 +
    /// round(0.56) = 2.
    /// </summary>
    internal static int MapPercentToHandFreeLevel(int volumePercent)
    {
        // 软件 0% = 系统档 1，软件 100% = 系统档 9。
        var clamped = Math.Clamp(volumePercent, 0, 100);
        if (clamped <= 0)
        {
            return 1;
        }

        return Math.Clamp(1 + (int)Math.Round(clamped / 100.0 * 8.0, MidpointRounding.AwayFromZero), 1, 9);
    }

    internal static async Task<DeviceCommandResult> SetConfigAsync(
        string ip,
        DeviceCredentials credentials,
        Dictionary<string, string> config,
        string actionLabel,
        CancellationToken cancellationToken)
    {
        // Produces {"type":{"cmd":"set"},"config":{...}} with the caller's keys inside config.
        var json = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["type"] = new Dictionary<string, string> { ["cmd"] = "set" },
            ["config"] = config,
        });

        SylaraDeviceApiAttempt attempt = default;
        // The trailing-slash path is posted only when the reply from the first path is classed as
        // unsupported.
        foreach (var path in new[] { "/api/config", "/api/config/" })
        {
            System.Net.HttpStatusCode status;
            string body;
            try
            {
                (status, body) = await SylaraOpenHttp.PostAsync(
                    ip, credentials, path, json, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested && SylaraOpenHttp.IsConnectionDrop(ex))
            {
                return DeviceCommandResult.Fail("设备连接失败：" + ex.Message);
            }

            attempt = Parse(status, body, actionLabel);
            SylaraDeviceWebLogger.Info(
                $"Volume POST {path} cmd=set status={(int)status} supported={attempt.Supported} ok={attempt.Result.Success}");
            if (attempt.Supported)
            {
                return attempt.Result;
            }
        }

        // When both paths report unsupported, the second path's result is returned. The fixed
        // message covers an attempt that carries no result.
        return attempt.Result ?? DeviceCommandResult.Fail("设备没有 /api/config。");
    }

    /// <summary>
    /// Sorts a reply into three outcomes. A 401 or 403 is a credential failure. A body not starting
    /// with "{", a missing code or invalid JSON counts as unsupported, so the caller may try
    /// another path. Otherwise code "200" or "0" means success, and any other code is a failure
    /// that carries it.
    /// </summary>
    internal static SylaraDeviceApiAttempt Parse(System.Net.HttpStatusCode status, string body, string actionLabel, string path = "/api/config")
    {
        if (status is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
        {
            return SylaraDeviceApiAttempt.Failed("设备用户名或密码错误。");
        }

        var trimmed = body.TrimStart();
        if (!trimmed.StartsWith("{", StringComparison.Ordinal))
        {
            return SylaraDeviceApiAttempt.Unsupported($"设备没有 {path} JSON 接口。");
        }

        try
        {
            using var document = JsonDocument.Parse(trimmed);
            var root = document.RootElement;
            if (!root.TryGetProperty("code", out var codeProp))
            {
                return SylaraDeviceApiAttempt.Unsupported("响应缺少 code。");
            }

            // String codes are trimmed. Other kinds use their raw JSON text with quotes stripped,
            // so the number 200 and the string "200" both become "200".
            var code = codeProp.ValueKind == JsonValueKind.String
                ? (codeProp.GetString() ?? string.Empty).Trim()
                : codeProp.GetRawText().Trim().Trim('"');
            if (code is not ("200" or "0"))
            {
                return SylaraDeviceApiAttempt.Failed(actionLabel + "失败：code=" + code);
            }

            return SylaraDeviceApiAttempt.Ok($"{actionLabel}已通过 {path} 下发。");
        }
        catch (JsonException ex)
        {
            return SylaraDeviceApiAttempt.Unsupported($"解析 {path} 失败：" + ex.Message);
        }
    }
}
