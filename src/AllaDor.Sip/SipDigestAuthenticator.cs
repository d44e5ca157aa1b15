/*
 * Handles server-side SIP digest authentication. CreateNonce issues the challenge value, and
 * ParseAuthorizationHeader splits a client's Authorization header into its parameters.
 * ValidateResponse then recomputes the expected digest from the stored password and compares it
 * with the client's, using lowercase hex MD5 throughout.
 */
using System.Security.Cryptography;
using System.Text;

namespace AllaDor.Sip;

internal static class SipDigestAuthenticator
{
    /// <summary>
    /// Format "N" gives 32 hex digits with no hyphens.
    /// </summary>
    internal static string CreateNonce() => Guid.NewGuid().ToString("N");

    internal static bool ValidateResponse(
        string username,
        string realm,
        string password,
        string nonce,
        string method,
        string uri,
        string response,
        string qop,
        string nc,
        string cnonce)
    {
        var expected = ComputeResponse(username, realm, password, nonce, method, uri, qop, nc, cnonce);
        // Case is ignored so that a digest sent in uppercase hex still matches.
        return string.Equals(expected, response, StringComparison.OrdinalIgnoreCase);
    }

    internal static string ComputeResponse(
        string username,
        string realm,
        string password,
        string nonce,
        string method,
        string uri,
        string qop,
        string nc,
        string cnonce)
    {
        var ha1 = Md5Hex($"{username}:{realm}:{password}");
        var ha2 = Md5Hex($"{method}:{uri}");
        // With qop present, nc and cnonce are mixed into the final hash; without it, only HA1,
        // nonce and HA2 are hashed.
        if (!string.IsNullOrWhiteSpace(qop))
            return Md5Hex($"{ha1}:{nonce}:{nc}:{cnonce}:{qop}:{ha2}");
        return Md5Hex($"{ha1}:{nonce}:{ha2}");
    }

    internal static Dictionary<string, string> ParseAuthorizationHeader(string headerValue)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var trimmed = headerValue.Trim();
        var spaceIdx = trimmed.IndexOf(' ');
        // Drops the scheme word before the first space, such as Digest; with no space, the whole
        // string is parsed as parameters. Segments with no '=' or a leading '=' are skipped,
        // surrounding quotes are stripped from values, and a repeated key keeps its last value.
        var payload = spaceIdx < 0 ? trimmed : trimmed[(spaceIdx + 1)..];
        foreach (var segment in SplitAuthSegments(payload))
        {
            var eqIdx = segment.IndexOf('=');
            if (eqIdx <= 0)
                continue;
            var key = segment[..eqIdx].Trim();
            var val = segment[(eqIdx + 1)..].Trim().Trim('"');
            result[key] = val;
        }

        return result;
    }

    private static IEnumerable<string> SplitAuthSegments(string input)
    {
        var current = new StringBuilder();
        var inQuote = false;
        foreach (var ch in input)
        {
            // Commas inside quotes do not split, so uri="sip:a,b" stays one segment; quotes are
            // kept here and removed by the caller.
            if (ch == '"')
            {
                inQuote = !inQuote;
                current.Append(ch);
                continue;
            }

            if (ch == ',' && !inQuote)
            {
                // Consecutive commas produce no empty segments.
                if (current.Length > 0)
                {
                    yield return current.ToString();
                    current.Clear();
                }

                continue;
            }

            current.Append(ch);
        }

        if (current.Length > 0)
            yield return current.ToString();
    }

    private static string Md5Hex(string value)
    {
        var bytes = MD5.HashData(Encoding.UTF8.GetBytes(value));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
