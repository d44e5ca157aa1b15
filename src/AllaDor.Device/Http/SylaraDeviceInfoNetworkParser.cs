/*
 * Builds the request for a device's network settings and reads those settings out of the JSON
 * reply. The request lists six network keys with empty values under "info", and the parser expects
 * the reply to return the same keys filled in under an "info" object. Callers send the request to
 * DeviceInfoPath themselves. Empty bodies, HTML pages, error codes and malformed JSON are reported
 * through the error out parameter instead of being thrown.
 */
using System.Text.Json;

namespace AllaDor.Device.Http;

/// <summary>
/// Parser for device_info network fields.
/// </summary>
internal static class SylaraDeviceInfoNetworkParser
{
    internal const string DeviceInfoPath = "/api/device_info";

    internal static string BuildGetNetworkInfoRequestJson()
    {
        return "{\"type\":{\"item\":\"device_info\",\"cmd\":\"get\"},\"info\":{"
            + "\"info.net.NetworkType\":\"\",\"info.net.IPAddress\":\"\",\"info.net.SubnetMask\":\"\","
            + "\"info.net.Gateway\":\"\",\"info.net.DNS1\":\"\",\"info.net.DNS2\":\"\"}}";
    }

    internal static bool TryParseNetworkInfo(string body, out SylaraDeviceNetworkInfo info, out string error)
    {
        // info is filled with empty strings first, so callers get a non-null value on every false
        // return.
        info = new SylaraDeviceNetworkInfo(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(body))
        {
            error = "设备返回空响应。";
            return false;
        }

        string trimmed = body.TrimStart();
        // HTML is recognised only by a leading doctype or html tag; any other non-JSON text falls
        // through to the JSON parser and fails there.
        if (trimmed.StartsWith("<!DOCTYPE", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("<html", StringComparison.OrdinalIgnoreCase))
        {
            error = "device_info 返回了登录页/网页（本机型可能不支持该 JSON 接口）。";
            return false;
        }

        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            JsonElement root = doc.RootElement;
            // Unlike the command replies, the code is optional here: a missing or blank code is
            // accepted, and only a non-empty value other than "200" or "0" fails.
            if (root.TryGetProperty("code", out JsonElement codeEl))
            {
                string? code = codeEl.ValueKind == JsonValueKind.String
                    ? codeEl.GetString()
                    : codeEl.GetRawText().Trim('"');
                if (!string.IsNullOrWhiteSpace(code)
                    && !string.Equals(code, "200", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(code, "0", StringComparison.OrdinalIgnoreCase))
                {
                    error = "device_info code=" + code;
                    return false;
                }
            }

            if (!root.TryGetProperty("info", out JsonElement infoEl) || infoEl.ValueKind != JsonValueKind.Object)
            {
                error = "设备响应缺少 info。";
                return false;
            }

            // Keys absent from info become empty strings, so a true result does not guarantee that
            // every field is filled.
            info = new SylaraDeviceNetworkInfo(
                ReadInfoString(infoEl, "info.net.NetworkType"),
                ReadInfoString(infoEl, "info.net.IPAddress"),
                ReadInfoString(infoEl, "info.net.SubnetMask"),
                ReadInfoString(infoEl, "info.net.Gateway"),
                ReadInfoString(infoEl, "info.net.DNS1"),
                ReadInfoString(infoEl, "info.net.DNS2"));
            return true;
        }
        catch (JsonException ex)
        {
            error = "解析 device_info 失败：" + ex.Message;
            return false;
        }
    }

    private static string ReadInfoString(JsonElement infoEl, string key)
    {
        if (!infoEl.TryGetProperty(key, out JsonElement value))
            return string.Empty;

        // Numbers keep their raw JSON text, booleans become "true" or "false", and null, object or
        // array values become empty.
        return value.ValueKind switch
        {
            JsonValueKind.String => (value.GetString() ?? string.Empty).Trim(),
            JsonValueKind.Number => value.GetRawText().Trim(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => string.Empty
        };
    }
}
