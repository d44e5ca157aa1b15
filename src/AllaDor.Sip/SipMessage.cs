/*
 * Parses a SIP request or response from UTF-8 bytes into a start line, a case-insensitive header
 * map and a body, and writes such a message back to bytes with ToBytes. Parse fills either Method
 * and RequestUri or StatusCode and StatusText. IsRequest tells the two apart only by StatusCode
 * being zero, so a response needs a non-zero code to be written back as a status line.
 */
using System.Text;

namespace AllaDor.Sip;

internal sealed class SipMessage
{
    public string Method { get; set; } = string.Empty;

    public string RequestUri { get; set; } = string.Empty;

    public int StatusCode { get; set; }

    public string StatusText { get; set; } = string.Empty;

    /// <summary>
    /// Header names compare case-insensitively, so "expires" and "Expires" share one entry, and
    /// only one value is kept per name.
    /// </summary>
    public Dictionary<string, string> Headers { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    public string Body { get; set; } = string.Empty;

    public bool IsRequest => StatusCode == 0;

    public static SipMessage? Parse(ReadOnlySpan<byte> data)
    {
        var text = Encoding.UTF8.GetString(data);
        var lines = text.Split("\r\n");
        if (lines.Length == 0)
        {
            return null;
        }

        var msg = new SipMessage();
        var start = lines[0];
        if (start.StartsWith("SIP/2.0 ", StringComparison.OrdinalIgnoreCase))
        {
            // The limit of 3 keeps a multi-word reason phrase whole: "SIP/2.0 183 Session
            // Progress" gives code 183 and text "Session Progress".
            var parts = start.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2 || !int.TryParse(parts[1], out var code))
            {
                return null;
            }

            msg.StatusCode = code;
            msg.StatusText = parts.Length > 2 ? parts[2] : string.Empty;
        }
        else
        {
            // A start line with no space, or one that begins with a space, yields null.
            var firstSpace = start.IndexOf(' ');
            if (firstSpace <= 0)
            {
                return null;
            }

            msg.Method = start[..firstSpace];
            // RequestUri takes everything after the first space, trimmed.
            msg.RequestUri = start[(firstSpace + 1)..].Trim();
        }

        var bodyStart = -1;
        for (var i = 1; i < lines.Length; i++)
        {
            var line = lines[i];
            // The first empty line ends the headers, and the body starts on the next line.
            if (line.Length == 0)
            {
                bodyStart = i + 1;
                break;
            }

            var colon = line.IndexOf(':');
            // Lines with no colon, or with a colon in the first position, are skipped rather than
            // failing the parse.
            if (colon <= 0)
            {
                continue;
            }

            var name = line[..colon].Trim();
            var value = line[(colon + 1)..].Trim();
            // A repeated header overwrites the earlier value, so the last one wins.
            msg.Headers[name] = value;
        }

        // When the blank line is the last element, bodyStart equals lines.Length and Body stays
        // empty.
        if (bodyStart >= 0 && bodyStart < lines.Length)
        {
            msg.Body = string.Join("\r\n", lines[bodyStart..]);
        }

        return msg;
    }

    public byte[] ToBytes()
    {
        var sb = new StringBuilder();
        if (IsRequest)
        {
            sb.Append(Method).Append(' ').Append(RequestUri).Append(" SIP/2.0\r\n");
        }
        else
        {
            sb.Append("SIP/2.0 ").Append(StatusCode).Append(' ').Append(StatusText).Append("\r\n");
        }

        foreach (var (name, value) in Headers)
        {
            sb.Append(name).Append(": ").Append(value).Append("\r\n");
        }

        // The blank line between headers and body is always written, even when there is no body.
        sb.Append("\r\n");
        if (!string.IsNullOrEmpty(Body))
        {
            sb.Append(Body);
        }

        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    public string? GetHeader(string name)
    {
        return Headers.TryGetValue(name, out var value) ? value : null;
    }

    /// <summary>
    /// SIP REGISTER 等の <c>Expires</c> ヘッダ（秒）。未指定・不正は <paramref name="fallback"/> を返す。
    /// </summary>
    public int GetExpiresOrDefault(int fallback)
    {
        // A missing header gives null, which fails TryParse. Negative values also fall back.
        // "3600" returns 3600.
        if (!int.TryParse(GetHeader("Expires"), out var v) || v < 0)
        {
            return fallback;
        }

        return v;
    }

    /// <summary>
    /// <c>To</c> ヘッダの <c>sip:ユーザー@ホスト</c> から宛先ユーザー（内線番号）を抽出する。
    /// </summary>
    public string? GetToUser()
    {
        var to = GetHeader("To");
        if (string.IsNullOrWhiteSpace(to))
        {
            return null;
        }

        var start = to.IndexOf("sip:", StringComparison.OrdinalIgnoreCase);
        if (start < 0)
        {
            return null;
        }

        start += 4;
        var end = to.IndexOf('@', start);
        if (end < 0)
        {
            end = to.IndexOf('>', start);
        }

        if (end < 0)
        {
            end = to.Length;
        }

        return to[start..end].Trim();
    }
}
