/*
 * Builds a JSON set command that disables DHCP and supplies the static address, mask, gateway and
 * DNS values, then posts it to the device's config endpoint, first without and then with a
 * trailing slash. Each response goes through ParseConfigResponse, and the first attempt the parser
 * marks as supported ends the loop. When the caller expects the device to drop the connection
 * after changing address, PostAsync uses the drop-tolerant sender, and a detected drop counts as
 * success because no reply can arrive.
 */
using System.Net;
using System.Text.Json;
using AllaDor.Contracts.Devices;

namespace AllaDor.Device.Http;

/// <summary>网络设置：仅 POST <c>/api/config</c> JSON。</summary>
internal static class SylaraNetworkOperations
{
    /// <summary>用 <c>POST /api/config</c> 把网络切成静态 IP。设备会立即切换地址。</summary>
    internal static async Task<DeviceCommandResult> ApplyStaticNetworkAsync(
        string ip,
        DeviceCredentials credentials,
        string newIp,
        string subnetMask,
        string gateway,
        string primaryDns,
        string secondaryDns,
        bool expectConnectionDrop,
        CancellationToken cancellationToken)
    {
        // Inputs are trimmed but not otherwise checked, and every value, including the DHCP flag
        // "0", is sent as a string.
        var payload = new Dictionary<string, object?>
        {
            ["type"] = new Dictionary<string, string> { ["cmd"] = "set" },
            ["config"] = new Dictionary<string, string>
            {
                ["net.dhcp.Enabled"] = "0",
                ["net.static.IP"] = newIp.Trim(),
                ["net.static.SubnetMask"] = subnetMask.Trim(),
                ["net.static.Gateway"] = gateway.Trim(),
                ["net.static.PrimaryDNS"] = primaryDns.Trim(),
                ["net.static.SecondaryDNS"] = secondaryDns.Trim()
            }
        };

        var json = JsonSerializer.Serialize(payload);
        // Keeps the latest parsed attempt, so when both paths are unsupported the final return
        // reports the second path's reason.
        SylaraDeviceApiAttempt last = default;

        // The trailing-slash path is tried only when the first path gives an unsupported result,
        // such as a non-JSON body.
        foreach (var path in new[] { "/api/config", "/api/config/" })
        {
            var response = await PostAsync(
                    ip,
                    credentials,
                    path,
                    json,
                    expectConnectionDrop,
                    cancellationToken)
                .ConfigureAwait(false);

            // A drop is possible only when expectConnectionDrop is true, and it is reported as
            // success without parsing anything.
            if (response.ConnectionDropped)
            {
                return DeviceCommandResult.Ok("网络配置已通过 /api/config 下发（设备可能已切换地址，未收到回包）。");
            }

            last = ParseConfigResponse(response.Status, response.Body);
            SylaraDeviceWebLogger.Info($"Network POST {path} cmd=set status={(int)response.Status} supported={last.Supported} ok={last.Result.Success}");
            if (last.Supported)
            {
                return last.Result;
            }
        }

        // Reached only when neither path was supported; the fallback message applies if the last
        // attempt holds no result.
        return last.Result ?? DeviceCommandResult.Fail("设备没有 /api/config。");
    }

    /// <summary>
    /// Gives both senders one result shape: on the plain path ConnectionDropped is always false,
    /// and transport exceptions reach the caller.
    /// </summary>
    private static async Task<SylaraOpenHttpResult> PostAsync(
        string ip,
        DeviceCredentials credentials,
        string path,
        string json,
        bool expectConnectionDrop,
        CancellationToken cancellationToken)
    {
        if (!expectConnectionDrop)
        {
            var (status, body) = await SylaraOpenHttp
                .PostAsync(ip, credentials, path, json, cancellationToken)
                .ConfigureAwait(false);
            return new SylaraOpenHttpResult(false, status, body);
        }

        return await SylaraOpenHttp
            .PostAllowingDropAsync(ip, credentials, path, json, cancellationToken)
            .ConfigureAwait(false);
    }

    private static SylaraDeviceApiAttempt ParseConfigResponse(HttpStatusCode status, string body)
    {
        // Credential errors are sorted out before the body is read, so they are not mistaken for a
        // missing endpoint.
        if (status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            return SylaraDeviceApiAttempt.Failed("设备用户名或密码错误。");
        }

        var trimmed = body.TrimStart();
        // A body that does not start with '{' after leading whitespace, such as an HTML error
        // page, counts as unsupported.
        if (!trimmed.StartsWith('{'))
        {
            return SylaraDeviceApiAttempt.Unsupported("设备没有 /api/config JSON 接口。");
        }

        try
        {
            using var doc = JsonDocument.Parse(trimmed);
            var root = doc.RootElement;
            if (!root.TryGetProperty("code", out var codeEl))
            {
                return SylaraDeviceApiAttempt.Unsupported("响应缺少 code。");
            }

            // Accepts code as a string or a number: {"code":200} reads as raw text "200" and
            // {"code":"0"} as "0", and both count as success.
            var code = codeEl.ValueKind == JsonValueKind.String
                ? (codeEl.GetString() ?? string.Empty).Trim()
                : codeEl.GetRawText().Trim().Trim('"');
            if (code is not ("200" or "0"))
            {
                return SylaraDeviceApiAttempt.Failed($"网络配置失败：code={code}");
            }

            // The type echo is optional, and item and cmd are checked only when present. A value
            // that is neither a string nor a number reads as empty, so it fails the comparison.
            if (root.TryGetProperty("type", out var typeEl) && typeEl.ValueKind == JsonValueKind.Object)
            {
                if (typeEl.TryGetProperty("item", out var itemEl)
                    && !string.Equals(ReadJsonString(itemEl), "config", StringComparison.OrdinalIgnoreCase))
                {
                    return SylaraDeviceApiAttempt.Failed("网络配置失败：item 不是 config");
                }

                if (typeEl.TryGetProperty("cmd", out var cmdEl)
                    && !string.Equals(ReadJsonString(cmdEl), "set", StringComparison.OrdinalIgnoreCase))
                {
                    return SylaraDeviceApiAttempt.Failed("网络配置失败：cmd 不是 set");
                }
            }

            return SylaraDeviceApiAttempt.Ok("网络配置已通过 /api/config 下发。");
        }
        catch (JsonException ex)
        {
            // Malformed JSON counts as unsupported rather than failed, so the other path is still
            // tried.
            return SylaraDeviceApiAttempt.Unsupported($"解析 /api/config 失败：{ex.Message}");
        }
    }

    private static string ReadJsonString(JsonElement value)
    {
        return value.ValueKind switch
        {
            JsonValueKind.String => (value.GetString() ?? string.Empty).Trim(),
            JsonValueKind.Number => value.GetRawText().Trim(),
            _ => string.Empty
        };
    }
}
