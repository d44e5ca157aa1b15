/*
 * Builds the bodies that write one SIP line registration to the device in three shapes:
 * underscore-keyed form fields, a dotted-key XML document with cmd="set", and a dotted-key
 * dictionary. Each builder normalises the registration the same way. Each first disables every
 * line in LinesToDisable, then writes the target line and makes it the default extension line.
 * Because the target line is written last, a target that is also listed for disabling ends up with
 * the target values in both dictionary builders. The XML builder instead emits both sets of items,
 * in that order.
 */
using System.Globalization;
using System.Linq;
using System.Security;
using AllaDor.Contracts.Devices;

namespace AllaDor.Device.Http;

/// <summary>构建 Sylara 保存配置 POST 体。</summary>
internal static class SylaraSipConfigBuilder
{
    internal static Dictionary<string, string> BuildSaveBatchBody(SipLineRegistration registration)
    {
        // The line index is clamped to 1..16, so 0 becomes 1 and 20 becomes 16, and the prefix
        // always runs from sip_line_1 to sip_line_16.
        var lineIndex = Math.Clamp(registration.LineIndex, 1, 16);
        var prefix = $"sip_line_{lineIndex}";
        // The trimmed extension also stands in for a blank AuthUser or DisplayName.
        var ext = registration.Extension.Trim();
        var authUser = string.IsNullOrWhiteSpace(registration.AuthUser) ? ext : registration.AuthUser.Trim();
        var displayName = string.IsNullOrWhiteSpace(registration.DisplayName) ? ext : registration.DisplayName.Trim();
        var host = registration.ServerHost.Trim();
        // Port is clamped to 1..65535 and TTL to 60..86400 seconds, then formatted
        // culture-independently. For example, a TTL of 30 is sent as "60".
        var port = Math.Clamp(registration.ServerPort, 1, 65535).ToString(CultureInfo.InvariantCulture);
        var ttl = Math.Clamp(registration.RegisterTtlSeconds, 60, 86400).ToString(CultureInfo.InvariantCulture);

        // Keys are ordinal, and assigning to an existing key replaces its value, so each field
        // appears once in the body.
        var body = new Dictionary<string, string>(StringComparer.Ordinal);

        // Distinct runs on the raw numbers before clamping, so 0 and 1 both reach sip_line_1. The
        // dictionary absorbs the repeat.
        foreach (var disableLine in registration.LinesToDisable.Distinct())
        {
            AppendDisabledLineFields(body, disableLine);
        }

        // Global SIP settings are written on every call, whichever line is being registered.
        body["sip_CSTAEnabled"] = "0";
        body["sip_CheckMagicCookie"] = "0";
        body["sip_RFC4475Enabled"] = "0";
        body["sip_RegFailedRetryInterval"] = "32";
        body["sip_SIPGroupEnabled"] = "0";
        body["sip_SIPLocalPort"] = "5060";
        body["sip_StrictTagMatch"] = "1";
        body["sip_StrictUAMatch"] = "0";

        body[$"{prefix}_PhoneNumber"] = ext;
        body[$"{prefix}_DisplayName"] = displayName;
        // SipName and ProxyAddr are sent empty. LocalDomain and RegAddr both take the trimmed
        // server host.
        body[$"{prefix}_SipName"] = string.Empty;
        body[$"{prefix}_LocalDomain"] = host;
        body[$"{prefix}_RegAddr"] = host;
        body[$"{prefix}_RegPort"] = port;
        body[$"{prefix}_ProxyAddr"] = string.Empty;
        body[$"{prefix}_ProxyPort"] = "5060";
        body[$"{prefix}_RegUser"] = authUser;
        // The password is sent untrimmed, unlike the other text fields.
        body[$"{prefix}_RegPswd"] = registration.Password;
        body[$"{prefix}_RegTTL"] = ttl;
        body[$"{prefix}_RegEnabled"] = "1";
        body[$"{prefix}_AutoAnswer"] = "1";
        body[$"{prefix}_TransportType"] = "0";
        body[$"{prefix}_ReqWithPort"] = "1";
        body[$"{prefix}_Rport"] = "1";
        body[$"{prefix}_StrictProxy"] = "0";
        body[$"{prefix}_StrictRFC3311"] = "0";
        body[$"{prefix}_UseVPN"] = "0";
        body[$"{prefix}_UseServerExpireValue"] = "1";
        body[$"{prefix}_ServerType"] = "0";
        body[$"{prefix}_SIPLocalPort"] = "5060";
        body[$"{prefix}_AudioCodecSet"] = "G722,PCMU,PCMA,G729,opus,iLBC";
        body[$"{prefix}_EnableDeal180"] = "1";
        body[$"{prefix}_CallerIdType"] = "4";
        body[$"{prefix}_Call-IDFormat"] = "$id@$ip";
        body[$"{prefix}_FailoverRetryPrimaryEnabled"] = "1";
        body[$"{prefix}_FailbackInterval"] = "1800";
        body[$"{prefix}_SignalRetryCounts"] = "3";
        body[$"{prefix}_SIPKeepAliveMode"] = "2";
        body[$"{prefix}_SIPKeepAliveTTL"] = "30";

        // Points the default extension line at the clamped line index, so an out-of-range
        // LineIndex still names a valid line.
        body["phone_feature_EnableDefaultLine"] = "1";
        body["phone_feature_DefaultExtLine"] = lineIndex.ToString(CultureInfo.InvariantCulture);

        return body;
    }

    /// <summary>
    /// Carries fewer fields than the form body: number, display name, registration address and
    /// port, proxy, user, password, TTL and enable. It has no LocalDomain and no global sip
    /// settings.
    /// </summary>
    internal static string BuildXmlServiceBody(SipLineRegistration registration)
    {
        var lineIndex = Math.Clamp(registration.LineIndex, 1, 16);
        var prefix = $"sip.line.{lineIndex}";
        var ext = registration.Extension.Trim();
        var authUser = string.IsNullOrWhiteSpace(registration.AuthUser) ? ext : registration.AuthUser.Trim();
        var displayName = string.IsNullOrWhiteSpace(registration.DisplayName) ? ext : registration.DisplayName.Trim();
        var host = registration.ServerHost.Trim();
        var port = Math.Clamp(registration.ServerPort, 1, 65535).ToString(CultureInfo.InvariantCulture);
        var ttl = Math.Clamp(registration.RegisterTtlSeconds, 60, 86400).ToString(CultureInfo.InvariantCulture);

        var items = new List<string>();
        // Each disabled line adds four items. Unlike the dictionary builders, indexes that clamp
        // to the same line, such as 0 and 1, repeat their items.
        foreach (var disableLine in registration.LinesToDisable.Distinct())
        {
            var disablePrefix = $"sip.line.{Math.Clamp(disableLine, 1, 16)}";
            items.Add($"<Item>{disablePrefix}.RegEnabled = 0</Item>");
            items.Add($"<Item>{disablePrefix}.PhoneNumber = </Item>");
            items.Add($"<Item>{disablePrefix}.RegUser = </Item>");
            items.Add($"<Item>{disablePrefix}.RegPswd = </Item>");
        }

        // Text values pass through SecurityElement.Escape so characters such as & or < cannot
        // break the XML. Port, TTL and line index are formatted integers and are inserted
        // unescaped.
        items.Add($"<Item>{prefix}.PhoneNumber = {SecurityElement.Escape(ext)}</Item>");
        items.Add($"<Item>{prefix}.DisplayName = {SecurityElement.Escape(displayName)}</Item>");
        items.Add($"<Item>{prefix}.RegAddr = {SecurityElement.Escape(host)}</Item>");
        items.Add($"<Item>{prefix}.RegPort = {port}</Item>");
        items.Add($"<Item>{prefix}.ProxyAddr = </Item>");
        items.Add($"<Item>{prefix}.ProxyPort = 5060</Item>");
        items.Add($"<Item>{prefix}.RegUser = {SecurityElement.Escape(authUser)}</Item>");
        items.Add($"<Item>{prefix}.RegPswd = {SecurityElement.Escape(registration.Password)}</Item>");
        items.Add($"<Item>{prefix}.RegTTL = {ttl}</Item>");
        items.Add($"<Item>{prefix}.RegEnabled = 1</Item>");

        items.Add($"<Item>phone.feature.EnableDefaultLine = 1</Item>");
        items.Add($"<Item>phone.feature.DefaultExtLine = {lineIndex}</Item>");

        // Items are joined with a bare newline, while the declaration, the opening tag and the
        // closing tag are separated by CRLF.
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<SylaraConfiguration cmd=\"set\">\r\n" +
               string.Join('\n', items) + "\r\n</SylaraConfiguration>";
    }

    /// <summary>
    /// Uses the same dotted keys as the XML body, and adds LocalDomain, AutoAnswer, StrictProxy,
    /// StrictRFC3311 and one global sip.RFC4475Enabled flag.
    /// </summary>
    internal static Dictionary<string, string> BuildConfigApiBody(SipLineRegistration registration)
    {
        var lineIndex = Math.Clamp(registration.LineIndex, 1, 16);
        var prefix = $"sip.line.{lineIndex}";
        var ext = registration.Extension.Trim();
        var authUser = string.IsNullOrWhiteSpace(registration.AuthUser) ? ext : registration.AuthUser.Trim();
        var displayName = string.IsNullOrWhiteSpace(registration.DisplayName) ? ext : registration.DisplayName.Trim();
        var host = registration.ServerHost.Trim();
        var port = Math.Clamp(registration.ServerPort, 1, 65535).ToString(CultureInfo.InvariantCulture);
        var ttl = Math.Clamp(registration.RegisterTtlSeconds, 60, 86400).ToString(CultureInfo.InvariantCulture);

        var body = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var disableLine in registration.LinesToDisable.Distinct())
        {
            var disablePrefix = $"sip.line.{Math.Clamp(disableLine, 1, 16)}";
            body[disablePrefix + ".RegEnabled"] = "0";
            body[disablePrefix + ".PhoneNumber"] = string.Empty;
            body[disablePrefix + ".RegUser"] = string.Empty;
            body[disablePrefix + ".RegPswd"] = string.Empty;
        }

        body[prefix + ".PhoneNumber"] = ext;
        body[prefix + ".DisplayName"] = displayName;
        body[prefix + ".RegAddr"] = host;
        body[prefix + ".RegPort"] = port;
        body[prefix + ".LocalDomain"] = host;
        body[prefix + ".ProxyAddr"] = string.Empty;
        body[prefix + ".ProxyPort"] = "5060";
        body[prefix + ".RegUser"] = authUser;
        body[prefix + ".RegPswd"] = registration.Password;
        body[prefix + ".RegTTL"] = ttl;
        body[prefix + ".RegEnabled"] = "1";
        body[prefix + ".AutoAnswer"] = "1";
        body[prefix + ".StrictProxy"] = "0";
        body[prefix + ".StrictRFC3311"] = "0";
        // This key has no line prefix, so it applies regardless of which line is registered.
        body["sip.RFC4475Enabled"] = "0";

        body["phone.feature.EnableDefaultLine"] = "1";
        body["phone.feature.DefaultExtLine"] = lineIndex.ToString(CultureInfo.InvariantCulture);

        return body;
    }

    /// <summary>
    /// Disables a line and blanks its number, user and password. The index is clamped to 1..16,
    /// like the main line.
    /// </summary>
    private static void AppendDisabledLineFields(Dictionary<string, string> body, int disableLine)
    {
        var prefix = $"sip_line_{Math.Clamp(disableLine, 1, 16)}";
        body[prefix + "_RegEnabled"] = "0";
        body[prefix + "_PhoneNumber"] = string.Empty;
        body[prefix + "_RegUser"] = string.Empty;
        body[prefix + "_RegPswd"] = string.Empty;
    }
}
