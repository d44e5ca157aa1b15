using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using AllaDor.Contracts.Devices;

namespace AllaDor.Device.Http;

internal static class SylaraHttpHelper
{
    internal static Uri BuildBaseUri(string ip, bool useTls, int httpPort)
    {
        var port = httpPort > 0 ? httpPort : useTls ? 443 : 80;
        return new UriBuilder(useTls ? Uri.UriSchemeHttps : Uri.UriSchemeHttp, ip.Trim(), port, "/").Uri;
    }

    /// <summary>是否像设备 Web 登录页（未走 JSON 接口而被重定向到登录）。</summary>
    internal static bool LooksLikeLoginPage(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return false;
        }

        return body.Contains("type=\"password\"", StringComparison.OrdinalIgnoreCase)
               || body.Contains("type='password'", StringComparison.OrdinalIgnoreCase)
               || (body.Contains("<form", StringComparison.OrdinalIgnoreCase)
                   && body.Contains("login", StringComparison.OrdinalIgnoreCase));
    }

    internal static string Trim(string text, int max)
    {
        text ??= string.Empty;
        return text.Length <= max ? text : text[..Math.Max(0, max)] + "…";
    }

    internal static void ApplyJsonHeaders(HttpRequestMessage request, Uri baseUri)
    {
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.TryAddWithoutValidation("X-Requested-With", "XMLHttpRequest");
        request.Headers.TryAddWithoutValidation("Origin", baseUri.GetLeftPart(UriPartial.Authority));
        request.Headers.Referrer = baseUri;
    }

    /// <summary>解析 fdms-main saveBatch 响应：JSON 的 code/success，或无 JSON 时的 HTTP 状态。</summary>
    internal static DeviceCommandResult ParseSaveBatchResult(HttpResponseMessage response, string text, string actionLabel)
    {
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            return DeviceCommandResult.Fail("设备用户名或密码错误。");
        }

        if (!response.IsSuccessStatusCode)
        {
            return DeviceCommandResult.Fail($"{actionLabel}失败：HTTP {(int)response.StatusCode}");
        }

        var trimmed = (text ?? string.Empty).TrimStart();
        if (!trimmed.StartsWith('{'))
        {
            return LooksLikeLoginPage(trimmed)
                ? DeviceCommandResult.Fail("设备 Web 会话已失效，请重新登录。")
                : DeviceCommandResult.Ok(actionLabel + "已保存。");
        }

        try
        {
            using var doc = JsonDocument.Parse(trimmed);
            var root = doc.RootElement;
            if (root.TryGetProperty("success", out var success) && success.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                return success.GetBoolean()
                    ? DeviceCommandResult.Ok(actionLabel + "已保存。")
                    : DeviceCommandResult.Fail(actionLabel + "失败：" + Trim(trimmed, 120));
            }

            if (root.TryGetProperty("code", out var codeEl))
            {
                var code = codeEl.ValueKind == JsonValueKind.String ? (codeEl.GetString() ?? string.Empty).Trim() : codeEl.GetRawText();
                return code is "200" or "0"
                    ? DeviceCommandResult.Ok(actionLabel + "已保存。")
                    : DeviceCommandResult.Fail(actionLabel + "失败：code=" + code);
            }

            return DeviceCommandResult.Ok(actionLabel + "已保存。");
        }
        catch (JsonException ex)
        {
            return DeviceCommandResult.Fail(actionLabel + "失败：" + ex.Message);
        }
    }
}
