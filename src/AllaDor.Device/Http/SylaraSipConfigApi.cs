/*
 * Pushes SIP line settings to a device and reads them back over a JSON /api/config endpoint. Both
 * directions post to "/api/config" first and retry "/api/config/" only while the reply looks
 * unsupported, meaning it is not JSON, fails to parse or has no code. Replies are parsed by shared
 * helpers, and a code of "200" or "0" counts as success. A read turns the flat "sip.line.N.Field"
 * keys into one record per line, and ToRegistrationStatus maps that record list to contract status
 * objects.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using AllaDor.Contracts.Devices;

namespace AllaDor.Device.Http;

internal static partial class SylaraSipConfigApi
{
    internal static async Task<DeviceCommandResult> SetRegistrationAsync(
        string ip,
        DeviceCredentials credentials,
        SipLineRegistration registration,
        CancellationToken cancellationToken)
    {
        // These checks run in order and return before any network call, so only the first missing
        // field is reported.
        if (string.IsNullOrWhiteSpace(registration.Extension))
        {
            return DeviceCommandResult.Fail("SIP 分机号为空。");
        }

        if (string.IsNullOrWhiteSpace(registration.Password))
        {
            return DeviceCommandResult.Fail("SIP 密码为空。");
        }

        if (string.IsNullOrWhiteSpace(registration.ServerHost))
        {
            return DeviceCommandResult.Fail("SIP 服务器地址为空。");
        }

        // The builder supplies the flat key/value map, which is wrapped as
        // {"type":{"cmd":"set"},"config":{...}}.
        Dictionary<string, string> config = SylaraSipConfigBuilder.BuildConfigApiBody(registration);
        string json = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["type"] = new Dictionary<string, string>
            {
                ["cmd"] = "set"
            },
            ["config"] = config
        });

        SylaraDeviceApiAttempt attempt = await PostOpenAsync(ip, credentials, json, "set", cancellationToken)
            .ConfigureAwait(false);

        // The attempt is returned unchanged when both paths were unsupported or when a supported
        // reply was rejected, for example on bad credentials or a non-success code.
        if (!attempt.Supported || !attempt.Result.Success)
        {
            return attempt.Result ?? DeviceCommandResult.Fail("设备没有 /api/config。");
        }

        // Disabled line numbers are sorted ascending and joined with '、'. For example, {2,1}
        // becomes "1、2".
        string disabled = registration.LinesToDisable.Count > 0
            ? $"，已关闭线路 {string.Join('、', registration.LinesToDisable.OrderBy(static n => n))} 注册"
            : string.Empty;

        return DeviceCommandResult.Ok(
            $"SIP 线路 {registration.LineIndex} 配置已通过 /api/config 下发{disabled}，设备将向 {registration.ServerHost}:{registration.ServerPort} 发起 REGISTER。");
    }

    internal static async Task<SylaraSipConfigRead> GetLinesAsync(
        string ip,
        DeviceCredentials credentials,
        CancellationToken cancellationToken)
    {
        string json = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["type"] = new Dictionary<string, string>
            {
                ["cmd"] = "get"
            },
            ["config"] = new Dictionary<string, string>
            {
                ["sip.line.1."] = string.Empty,
                ["sip.line.2."] = string.Empty
            }
        });

        SylaraSipConfigRead last = default;
        foreach (string path in new[] { "/api/config", "/api/config/" })
        {
            HttpStatusCode status;
            string body;
            try
            {
                (status, body) = await SylaraOpenHttp.PostAsync(
                        ip,
                        credentials,
                        path,
                        json,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested && SylaraOpenHttp.IsConnectionDrop(ex))
            {
                return SylaraSipConfigRead.Failed("设备连接失败：" + ex.Message);
            }

            last = ParseRead(status, body);
            SylaraDeviceWebLogger.Info(
                $"SIP config POST {path} cmd=get status={(int)status} supported={last.Supported} lines={last.Lines.Count}");

            // A Failed read, such as a 401, also has Supported true and ends the loop. Only an
            // Unsupported read moves on to the trailing-slash path.
            if (last.Supported)
            {
                return last;
            }
        }

        // When both paths are unsupported, the reply from "/api/config/" is returned.
        return last;
    }

    internal static IReadOnlyList<SipLineRegistrationStatus> ToRegistrationStatus(SylaraSipConfigRead read)
    {
        if (!read.Supported || read.Message.Length > 0)
        {
            return
            [
                new SipLineRegistrationStatus
                {
                    LineIndex = 0,
                    RegisterCode = -1,
                    Detail = read.Message.Length > 0 ? read.Message : "读取 SIP 配置失败"
                }
            ];
        }

        return read.Lines
            .Where(static line => line.LineIndex is >= 1 and <= 2)
            .Select(static line =>
            {
                string number = line.PhoneNumber.Trim();
                bool enabled = line.RegEnabled == "1";
                string host = line.RegAddr.Trim();
                return new SipLineRegistrationStatus
                {
                    LineIndex = line.LineIndex,
                    Extension = number.Length > 0 ? number : null,
                    RegEnabled = enabled,
                    ServerHost = host.Length > 0 ? host : null,
                    Detail = enabled ? "线路已启用" : "线路未启用"
                };
            })
            .ToList();
    }

    private static async Task<SylaraDeviceApiAttempt> PostOpenAsync(
        string ip,
        DeviceCredentials credentials,
        string json,
        string command,
        CancellationToken cancellationToken)
    {
        // Uses the same two-path loop as GetLinesAsync but parses with ParseCommand. Exceptions
        // from the post are not caught here.
        SylaraDeviceApiAttempt last = default;
        foreach (string path in new[] { "/api/config", "/api/config/" })
        {
            (HttpStatusCode status, string body) = await SylaraOpenHttp.PostAsync(
                    ip,
                    credentials,
                    path,
                    json,
                    cancellationToken)
                .ConfigureAwait(false);

            last = ParseCommand(status, body, command);
            SylaraDeviceWebLogger.Info(
                $"SIP config POST {path} cmd={command} status={(int)status} supported={last.Supported} ok={last.Result.Success}");

            if (last.Supported)
            {
                return last;
            }
        }

        return last;
    }

    private static SylaraDeviceApiAttempt ParseCommand(HttpStatusCode status, string body, string command)
    {
        // Auth errors return Failed rather than Unsupported, so the second path is not tried with
        // the same credentials.
        if (status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            return SylaraDeviceApiAttempt.Failed("设备用户名或密码错误。");
        }

        if (!TryReadRoot(status, body, out JsonElement root, out string error))
        {
            return SylaraDeviceApiAttempt.Unsupported(error);
        }

        // A missing or empty code means the endpoint is not treated as this API.
        if (!TryReadCode(root, out string code))
        {
            return SylaraDeviceApiAttempt.Unsupported("响应缺少 code。");
        }

        // A reply echoing a different cmd, or a type.item other than "config", is a supported but
        // failed call.
        if (!IsExpectedCommand(root, command))
        {
            return SylaraDeviceApiAttempt.Failed(
                $"SIP 配置失败：cmd 不是 {command}");
        }

        // Numeric codes arrive as raw text, so both 200 and "200" are accepted.
        if (code is not ("200" or "0"))
        {
            return SylaraDeviceApiAttempt.Failed($"SIP 配置失败：code={code}");
        }

        return SylaraDeviceApiAttempt.Ok("SIP 配置已下发");
    }

    private static SylaraSipConfigRead ParseRead(HttpStatusCode status, string body)
    {
        // Follows the same order as ParseCommand but does not check the echoed cmd.
        if (status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            return SylaraSipConfigRead.Failed("设备用户名或密码错误。");
        }

        if (!TryReadRoot(status, body, out JsonElement root, out string error))
        {
            return SylaraSipConfigRead.Unsupported(error);
        }

        if (!TryReadCode(root, out string code))
        {
            return SylaraSipConfigRead.Unsupported("响应缺少 code。");
        }

        if (code is not ("200" or "0"))
        {
            return SylaraSipConfigRead.Failed($"读取 SIP 配置失败：code={code}");
        }

        // A success reply without a "data" object yields zero lines, and ToRegistrationStatus then
        // returns an empty list.
        if (!root.TryGetProperty("data", out JsonElement data) || data.ValueKind != JsonValueKind.Object)
        {
            return SylaraSipConfigRead.Ok([]);
        }

        return SylaraSipConfigRead.Ok(ParseLines(data));
    }

    private static bool TryReadRoot(HttpStatusCode status, string body, out JsonElement root, out string error)
    {
        root = default;
        string trimmed = body.TrimStart();
        // Only a body starting with '{' after leading whitespace is parsed, so a JSON array is
        // also rejected. The error is generic for 404, blank, HTML or login-page bodies; otherwise
        // it includes the status and part of the body.
        if (!trimmed.StartsWith('{'))
        {
            error = status == HttpStatusCode.NotFound ||
                    string.IsNullOrWhiteSpace(body) ||
                    trimmed.StartsWith('<') ||
                    SylaraHttpHelper.LooksLikeLoginPage(body)
                ? "设备没有 /api/config JSON 接口。"
                : $"响应不是 JSON：HTTP {(int)status} {SylaraHttpHelper.Trim(body, 120)}";
            return false;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(trimmed);
            // The clone is needed because the document is disposed when the using scope ends,
            // which would invalidate its RootElement.
            root = document.RootElement.Clone();
            error = string.Empty;
            return true;
        }
        catch (JsonException ex)
        {
            error = $"解析 /api/config 失败：{ex.Message}";
            return false;
        }
    }

    private static bool IsExpectedCommand(JsonElement root, string command)
    {
        // The check is lenient: a missing type object or a missing cmd is accepted. For example,
        // {"type":{"item":"config","cmd":"SET"}} matches "set" because the comparison ignores
        // case.
        if (!root.TryGetProperty("type", out JsonElement type) || type.ValueKind != JsonValueKind.Object)
        {
            return true;
        }

        if (type.TryGetProperty("item", out JsonElement item) &&
            !string.Equals(ReadJsonString(item), "config", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!type.TryGetProperty("cmd", out JsonElement cmd))
        {
            return true;
        }

        return string.Equals(ReadJsonString(cmd), command, StringComparison.OrdinalIgnoreCase);
    }

    private static List<SylaraSipLineConfig> ParseLines(JsonElement data)
    {
        Dictionary<int, MutableLine> lines = new();
        foreach (JsonProperty property in data.EnumerateObject())
        {
            Match match = LineFieldPattern().Match(property.Name);
            // Keys that do not match are skipped, and TryParse also skips indexes too large for an
            // int.
            if (!match.Success || !int.TryParse(match.Groups[1].Value, out int index))
            {
                continue;
            }

            if (!lines.TryGetValue(index, out MutableLine? line))
            {
                line = new MutableLine();
                lines[index] = line;
            }

            // When a key repeats, the later value overwrites the earlier one.
            string value = ReadJsonString(property.Value);
            switch (match.Groups[2].Value)
            {
                case "PhoneNumber":
                    line.PhoneNumber = value;
                    break;
                case "DisplayName":
                    line.DisplayName = value;
                    break;
                case "RegAddr":
                    line.RegAddr = value;
                    break;
                case "RegUser":
                    line.RegUser = value;
                    break;
                case "RegEnabled":
                    line.RegEnabled = value;
                    break;
            }
        }

        // Results are ordered by line index regardless of the order of keys in the reply.
        return lines
            .OrderBy(static pair => pair.Key)
            .Select(static pair => new SylaraSipLineConfig(
                pair.Key,
                pair.Value.PhoneNumber,
                pair.Value.DisplayName,
                pair.Value.RegAddr,
                pair.Value.RegUser,
                pair.Value.RegEnabled))
            .ToList();
    }

    private static bool TryReadCode(JsonElement root, out string code)
    {
        code = string.Empty;
        if (!root.TryGetProperty("code", out JsonElement value))
        {
            return false;
        }

        code = ReadJsonString(value);
        // A code that reads as empty, such as null or an object, counts as missing.
        return code.Length > 0;
    }

    /// <summary>
    /// Strings are trimmed, numbers keep their raw text, booleans become "1" or "0", and null,
    /// arrays and objects become empty strings.
    /// </summary>
    private static string ReadJsonString(JsonElement value) =>
        value.ValueKind switch
        {
            JsonValueKind.String => (value.GetString() ?? string.Empty).Trim(),
            JsonValueKind.Number => value.GetRawText().Trim(),
            JsonValueKind.True => "1",
            JsonValueKind.False => "0",
            _ => string.Empty
        };

    /// <summary>
    /// The pattern anchors the whole key and allows only letters and digits in the field name, so
    /// deeper dotted keys never match.
    /// </summary>
    [GeneratedRegex(@"^sip\.line\.(\d+)\.([A-Za-z0-9]+)$", RegexOptions.CultureInvariant)]
    private static partial Regex LineFieldPattern();

    /// <summary>
    /// Accumulates one line's fields while keys arrive in any order. Empty defaults stand in for
    /// fields the reply omits.
    /// </summary>
    private sealed class MutableLine
    {
        internal string PhoneNumber { get; set; } = string.Empty;
        internal string DisplayName { get; set; } = string.Empty;
        internal string RegAddr { get; set; } = string.Empty;
        internal string RegUser { get; set; } = string.Empty;
        internal string RegEnabled { get; set; } = string.Empty;
    }
}

/// <summary>
/// Holds the line fields as the strings read from the device, without trimming or interpretation
/// beyond ReadJsonString.
/// </summary>
internal readonly record struct SylaraSipLineConfig(
    int LineIndex,
    string PhoneNumber,
    string DisplayName,
    string RegAddr,
    string RegUser,
    string RegEnabled);

/// <summary>
/// Supported is false only for Unsupported. Failed keeps Supported true and sets Message, so
/// consumers check Message to tell success from failure.
/// </summary>
internal readonly record struct SylaraSipConfigRead(
    bool Supported,
    string Message,
    IReadOnlyList<SylaraSipLineConfig> Lines)
{
    internal static SylaraSipConfigRead Ok(IReadOnlyList<SylaraSipLineConfig> lines) =>
        new(true, string.Empty, lines);

    internal static SylaraSipConfigRead Failed(string message) =>
        new(true, message, []);

    internal static SylaraSipConfigRead Unsupported(string message) =>
        new(false, message, []);
}
