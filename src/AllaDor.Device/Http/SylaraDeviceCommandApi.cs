/*
 * Sends control commands such as factory reset and reboot to a device as a JSON POST, optionally
 * with a time value, and turns the HTTP reply into a DeviceCommandResult. SendAsync builds the
 * body and tries the endpoint without and then with a trailing slash. PostOnceAsync posts and logs
 * one attempt, Parse classifies the status and body, and ParseJson checks the returned code and
 * echoed item. Each attempt is marked supported when the device gave a definite answer (success,
 * rejected credentials, error code) and unsupported when the reply suggests the endpoint is
 * absent; only unsupported attempts let SendAsync move on to the next path.
 */
using System.Net;
using System.Text.Json;
using AllaDor.Contracts.Devices;

namespace AllaDor.Device.Http;

internal static class SylaraDeviceCommandApi
{
    internal static Task<DeviceCommandResult> ResetAsync(
        string ip,
        DeviceCredentials credentials,
        CancellationToken cancellationToken)
    {
        // The action label is not sent to the device; it only prefixes result messages and log
        // lines.
        return SendAsync(ip, credentials, "reset", "恢复出厂", cancellationToken);
    }

    internal static Task<DeviceCommandResult> RebootAsync(
        string ip,
        DeviceCredentials credentials,
        CancellationToken cancellationToken)
    {
        return SendAsync(ip, credentials, "reboot", "重启", cancellationToken);
    }

    /// <summary>POST /api/device 指令；<paramref name="time"/> 非空时一并下发（校时）。</summary>
    internal static async Task<DeviceCommandResult> SendAsync(
        string ip,
        DeviceCredentials credentials,
        string command,
        string actionLabel,
        CancellationToken cancellationToken,
        string? time = null)
    {
        // The body has the shape {"type":{"cmd":command}}, plus a top-level "time" string when one
        // is given; a reboot sends {"type":{"cmd":"reboot"}}.
        var body = new Dictionary<string, object>
        {
            ["type"] = new Dictionary<string, string>
            {
                ["cmd"] = command
            }
        };
        if (time is not null)
            body["time"] = time;
        string json = JsonSerializer.Serialize(body);

        SylaraDeviceApiAttempt last = default;
        // The first supported attempt ends the loop, so an auth failure or error code on the first
        // path is returned without trying the second. If both paths are unsupported, the second
        // path's message is returned.
        foreach (string path in new[] { "/api/device", "/api/device/" })
        {
            last = await PostOnceAsync(ip, credentials, path, command, actionLabel, json, cancellationToken).ConfigureAwait(false);
            if (last.Supported)
                return last.Result;
        }

        return last.Result ?? DeviceCommandResult.Fail("设备没有 /api/device。");
    }

    private static async Task<SylaraDeviceApiAttempt> PostOnceAsync(
        string ip,
        DeviceCredentials credentials,
        string path,
        string command,
        string actionLabel,
        string json,
        CancellationToken cancellationToken)
    {
        (HttpStatusCode status, string body) = await SylaraOpenHttp
            .PostAsync(ip, credentials, path, json, cancellationToken)
            .ConfigureAwait(false);

        // Parse runs before logging so the log line records the classification as well as up to
        // 200 characters of the raw body.
        SylaraDeviceApiAttempt attempt = Parse(status, body, command, actionLabel);
        SylaraDeviceWebLogger.Info(
            $"{actionLabel} POST {path} cmd={command} status={(int)status} supported={attempt.Supported} ok={attempt.Result.Success} body={SylaraDeviceWebLogger.TrimBody(body, 200)}");
        return attempt;
    }

    private static SylaraDeviceApiAttempt Parse(
        HttpStatusCode status,
        string body,
        string command,
        string actionLabel)
    {
        // Rejected credentials count as supported, which stops SendAsync instead of retrying the
        // other path with the same credentials.
        if (status == HttpStatusCode.Unauthorized || status == HttpStatusCode.Forbidden)
            return SylaraDeviceApiAttempt.Failed("设备用户名或密码错误。");

        // A body starting with a brace is parsed as JSON before the status code is looked at, so a
        // 404 carrying a JSON body is still judged by its code.
        string trimmed = body.TrimStart();
        if (trimmed.StartsWith('{'))
            return ParseJson(trimmed, command, actionLabel);

        // A 404, an empty body, HTML or a login page all mark the path unsupported, so SendAsync
        // falls through to the next spelling.
        if (status == HttpStatusCode.NotFound
            || string.IsNullOrWhiteSpace(body)
            || trimmed.StartsWith('<')
            || SylaraHttpHelper.LooksLikeLoginPage(body))
        {
            return SylaraDeviceApiAttempt.Unsupported("设备没有 /api/device JSON 接口。");
        }

        // Any other non-JSON reply is also unsupported; its message carries the status and up to
        // 120 characters of the body.
        return SylaraDeviceApiAttempt.Unsupported($"响应不是 JSON：HTTP {(int)status} {SylaraHttpHelper.Trim(body, 120)}");
    }

    private static SylaraDeviceApiAttempt ParseJson(string json, string command, string actionLabel)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            // A missing or blank code counts as unsupported rather than failed, so the other path
            // still gets a try.
            if (!TryReadCode(root, out string code))
                return SylaraDeviceApiAttempt.Unsupported("响应缺少 code。");

            // Only "200" and "0" mean success; a code such as "500" gives a supported failure,
            // which ends SendAsync.
            if (code != "200" && code != "0")
                return SylaraDeviceApiAttempt.Failed(actionLabel + "失败：code=" + code);

            // The echoed item is checked only when the reply has a type object with an item; for
            // command "reboot" an item of "Reboot" passes, while any other value fails.
            if (root.TryGetProperty("type", out JsonElement type)
                && type.ValueKind == JsonValueKind.Object
                && type.TryGetProperty("item", out JsonElement item))
            {
                string? itemValue = item.ValueKind == JsonValueKind.String
                    ? item.GetString()
                    : item.GetRawText().Trim('"');
                if (!string.Equals(itemValue, command, StringComparison.OrdinalIgnoreCase))
                    return SylaraDeviceApiAttempt.Failed(actionLabel + "失败：item=" + itemValue);
            }

            return SylaraDeviceApiAttempt.Ok(actionLabel + "成功");
        }
        catch (JsonException ex)
        {
            // Malformed JSON is treated as unsupported so the next path is tried.
            return SylaraDeviceApiAttempt.Unsupported("解析 /api/device 失败：" + ex.Message);
        }
    }

    private static bool TryReadCode(JsonElement root, out string code)
    {
        code = string.Empty;
        if (!root.TryGetProperty("code", out JsonElement codeEl))
            return false;

        // Codes arrive as strings or as raw JSON numbers; a numeric 200 becomes "200", and
        // surrounding quotes and spaces are stripped.
        code = codeEl.ValueKind == JsonValueKind.String
            ? (codeEl.GetString() ?? string.Empty).Trim()
            : codeEl.GetRawText().Trim().Trim('"');
        return code.Length > 0;
    }
}

/// <summary>
/// Supported decides whether SendAsync stops. Ok and Failed both set it, so only Unsupported allows
/// a fallback to the next path.
/// </summary>
internal readonly record struct SylaraDeviceApiAttempt(bool Supported, DeviceCommandResult Result)
{
    internal static SylaraDeviceApiAttempt Ok(string message) =>
        new(true, DeviceCommandResult.Ok(message));

    internal static SylaraDeviceApiAttempt Failed(string message) =>
        new(true, DeviceCommandResult.Fail(message));

    internal static SylaraDeviceApiAttempt Unsupported(string message) =>
        new(false, DeviceCommandResult.Fail(message));
}
