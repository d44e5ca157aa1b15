// Stand-in for SIPSorcery (not served here): SIP URIs, headers, requests and responses, parsed and written.
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace SIPSorcery.SIP;

public enum SIPMethodsEnum { UNKNOWN, REGISTER, INVITE, ACK, BYE, CANCEL, NOTIFY }

public enum SIPCallDirection { Out }

/// <summary>
/// This stub's enum holds only ten status codes, where SIPSorcery's lists the standard SIP response
/// codes, such as 401 and 503.
/// </summary>
public enum SIPResponseStatusCodesEnum
{
    Trying = 100, Ringing = 180, Ok = 200, NotFound = 404, CallLegTransactionDoesNotExist = 481, BusyHere = 486,
    RequestTerminated = 487, NotAcceptableHere = 488, InternalServerError = 500, Decline = 603
}

public sealed class SIPEndPoint(IPEndPoint endPoint)
{
    public IPAddress Address { get; } = endPoint.Address;
    public int Port { get; } = endPoint.Port;
    public IPEndPoint GetIPEndPoint() => new(Address, Port);
    public override string ToString() => $"udp:{Address}:{Port}";
}

public sealed class SIPURI
{
    internal string Scheme = "sip", Host = "", Params = "";
    public string? User { get; set; }

    public static SIPURI ParseSIPURI(string uri)
    {
        var s = uri.Trim();
        var colon = s.IndexOf(':');
        // A URI without a scheme throws FormatException in this stub, whereas SIPSorcery's parser
        // reports bad URIs with SIPValidationException.
        if (colon <= 0) throw new FormatException("Invalid SIP URI: " + uri);
        var result = new SIPURI { Scheme = s[..colon].ToLowerInvariant() };
        var rest = s[(colon + 1)..];
        var at = rest.IndexOf('@');
        if (at >= 0) { result.User = rest[..at]; rest = rest[(at + 1)..]; }
        var p = rest.IndexOfAny([';', '?']);
        result.Host = p < 0 ? rest : rest[..p];
        result.Params = p < 0 ? "" : rest[p..];
        return result;
    }

    internal IPEndPoint ToIPEndPoint()
    {
        var host = Host;
        var port = 5060;
        var colon = host.LastIndexOf(':');
        if (colon > 0 && int.TryParse(host[(colon + 1)..], out var p)) { port = p; host = host[..colon]; }
        var address = IPAddress.TryParse(host, out var ip)
            ? ip
            : Dns.GetHostAddresses(host).First(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
        return new IPEndPoint(address, port);
    }

    public override string ToString() => $"{Scheme}:{(User is null ? "" : User + "@")}{Host}{Params}";
}

/// <summary>From/To: display name, URI, tag and other parameters.</summary>
public abstract class SIPUserHeader
{
    internal string? Name, Tag;
    internal SIPURI URI = new();
    internal string Params = "";

    internal void Parse(string value)
    {
        var s = value.Trim();
        var lt = s.IndexOf('<');
        string rest;
        if (lt >= 0)
        {
            var gt = s.IndexOf('>', lt);
            var name = s[..lt].Trim().Trim('"');
            Name = name.Length == 0 ? null : name;
            URI = SIPURI.ParseSIPURI(s[(lt + 1)..gt]);
            rest = s[(gt + 1)..];
        }
        else
        {
            var semi = s.IndexOf(';');
            URI = SIPURI.ParseSIPURI(semi < 0 ? s : s[..semi]);
            rest = semi < 0 ? "" : s[semi..];
        }

        foreach (var p in rest.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (p.StartsWith("tag=", StringComparison.OrdinalIgnoreCase)) Tag = p[4..];
            else Params += ";" + p;
        }
    }

    public override string ToString() =>
        $"{(Name is null ? "" : $"\"{Name}\" ")}<{URI}>{(Tag is null ? "" : ";tag=" + Tag)}{Params}";
}

public sealed class SIPFromHeader : SIPUserHeader
{
    public string? FromName => Name;
    public SIPURI FromURI => URI;
    public static SIPFromHeader ParseFromHeader(string value) { var h = new SIPFromHeader(); h.Parse(value); return h; }
}

public sealed class SIPToHeader : SIPUserHeader
{
    public SIPURI ToURI => URI;
    public static SIPToHeader ParseToHeader(string value) { var h = new SIPToHeader(); h.Parse(value); return h; }
}

public sealed class SIPViaHeader
{
    internal string SentBy = "", Transport = "UDP";
    internal readonly List<(string Key, string? Value)> Params = [];

    internal string? Branch => Get("branch");

    internal string? Get(string key) => Params.FirstOrDefault(p => p.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value;

    internal bool Has(string key) => Params.Any(p => p.Key.Equals(key, StringComparison.OrdinalIgnoreCase));

    internal void Set(string key, string? value)
    {
        var i = Params.FindIndex(p => p.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        if (i >= 0) Params[i] = (key, value); else Params.Add((key, value));
    }

    internal static SIPViaHeader Create(IPEndPoint local) =>
        new() { SentBy = local.ToString(), Params = { ("branch", "z9hG4bK" + Guid.NewGuid().ToString("N")[..16]), ("rport", null) } };

    internal static SIPViaHeader Parse(string value)
    {
        var s = value.Trim();
        var sp = s.IndexOf(' ');
        var via = new SIPViaHeader { Transport = s[..sp].Split('/').Last().Trim() };
        var parts = s[(sp + 1)..].Split(';', StringSplitOptions.TrimEntries);
        via.SentBy = parts[0];
        foreach (var p in parts.Skip(1).Where(p => p.Length > 0))
        {
            var eq = p.IndexOf('=');
            via.Params.Add(eq < 0 ? (p, null) : (p[..eq], p[(eq + 1)..]));
        }
        return via;
    }

    /// <summary>Where a response to this hop goes: received/rport when stamped, else the sent-by address.</summary>
    internal IPEndPoint ResponseTarget()
    {
        var sentBy = SIPURI.ParseSIPURI("sip:" + SentBy).ToIPEndPoint();
        var host = IPAddress.TryParse(Get("received"), out var received) ? received : sentBy.Address;
        return new IPEndPoint(host, int.TryParse(Get("rport"), out var rport) ? rport : sentBy.Port);
    }

    public override string ToString() =>
        $"SIP/2.0/{Transport} {SentBy}" + string.Concat(Params.Select(p => p.Value is null ? ";" + p.Key : $";{p.Key}={p.Value}"));
}

public sealed class SIPViaSet
{
    internal List<SIPViaHeader> Via = [];
    public SIPViaHeader? TopViaHeader => Via.Count > 0 ? Via[0] : null;
}

public sealed class SIPHeader
{
    public SIPViaSet Vias { get; set; } = new();
    public SIPFromHeader From { get; set; } = new();
    public SIPToHeader To { get; set; } = new();
    public string CallId { get; set; } = "";
    public int Expires { get; set; } = -1;
    public int ContentLength { get; set; }
    public string? UserAgent { get; set; }
    internal int CSeq;
    internal string CSeqMethod = "";
    internal string? Contact, ContentType;
    internal readonly List<string> Unknown = [];

    internal static SIPURI? ContactURI(string? contact)
    {
        if (string.IsNullOrWhiteSpace(contact)) return null;
        var lt = contact.IndexOf('<');
        var s = lt >= 0 ? contact[(lt + 1)..contact.IndexOf('>', lt)] : contact.Split(';')[0];
        return SIPURI.ParseSIPURI(s);
    }

    private static readonly Dictionary<string, string> Compact = new()
    {
        ["v"] = "via", ["f"] = "from", ["t"] = "to", ["i"] = "call-id", ["m"] = "contact", ["l"] = "content-length", ["c"] = "content-type"
    };

    /// <summary>Splits start line, headers (unfolded, compact names expanded) and body.</summary>
    internal static string Parse(string text, SIPHeader h, out string? body)
    {
        var end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        var sepLength = 4;
        if (end < 0) { end = text.IndexOf("\n\n", StringComparison.Ordinal); sepLength = 2; }
        var head = end < 0 ? text : text[..end];
        body = end < 0 ? null : text[(end + sepLength)..];
        var lines = new List<string>();
        var hasLength = false;
        foreach (var line in head.Replace("\r\n", "\n").Split('\n'))
        {
            if (line.Length > 0 && (line[0] == ' ' || line[0] == '\t') && lines.Count > 0) lines[^1] += " " + line.Trim();
            else lines.Add(line);
        }

        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            if (colon <= 0) continue;
            var name = line[..colon].Trim();
            var value = line[(colon + 1)..].Trim();
            var key = name.ToLowerInvariant();
            switch (Compact.GetValueOrDefault(key, key))
            {
                case "via": h.Vias.Via.AddRange(value.Split(',').Select(SIPViaHeader.Parse)); break;
                case "from": h.From = SIPFromHeader.ParseFromHeader(value); break;
                case "to": h.To = SIPToHeader.ParseToHeader(value); break;
                case "call-id": h.CallId = value; break;
                case "cseq":
                    var cseq = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    h.CSeq = int.Parse(cseq[0]);
                    h.CSeqMethod = cseq.Length > 1 ? cseq[1] : "";
                    break;
                case "contact": h.Contact = h.Contact is null ? value : h.Contact + ", " + value; break;
                case "expires": h.Expires = int.TryParse(value, out var e) ? e : -1; break;
                case "content-length": hasLength = true; h.ContentLength = int.TryParse(value, out var l) ? l : 0; break;
                case "content-type": h.ContentType = value; break;
                case "user-agent": h.UserAgent = value; break;
                default: h.Unknown.Add($"{name}: {value}"); break;
            }
        }

        if (body is not null && hasLength && h.ContentLength < body.Length) body = body[..h.ContentLength];
        return lines[0].Trim();
    }

    internal string Write(string startLine, string? body)
    {
        ContentLength = string.IsNullOrEmpty(body) ? 0 : Encoding.UTF8.GetByteCount(body);
        var sb = new StringBuilder(startLine).Append("\r\n");
        void Add(string name, object? value) { if (value is not null) sb.Append(name).Append(": ").Append(value).Append("\r\n"); }
        foreach (var via in Vias.Via) Add("Via", via);
        Add("From", From);
        Add("To", To);
        Add("Call-ID", CallId);
        Add("CSeq", $"{CSeq} {CSeqMethod}");
        Add("Contact", Contact);
        Add("Expires", Expires >= 0 ? Expires : null);
        Add("User-Agent", UserAgent);
        Add("Content-Type", ContentType);
        foreach (var line in Unknown) sb.Append(line).Append("\r\n");
        Add("Content-Length", ContentLength);
        return sb.Append("\r\n").Append(body).ToString();
    }
}

public sealed class SIPRequest(SIPMethodsEnum method, SIPURI uri)
{
    private string _methodText = method.ToString();
    public SIPMethodsEnum Method { get; } = method;
    public SIPURI URI { get; set; } = uri;
    public SIPHeader Header { get; set; } = new();
    public string? Body { get; set; }
    public SIPEndPoint? RemoteSIPEndPoint { get; set; }

    public static SIPRequest ParseSIPRequest(string text)
    {
        var header = new SIPHeader();
        var start = SIPHeader.Parse(text, header, out var body).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (start.Length < 3 || !start[2].StartsWith("SIP/", StringComparison.OrdinalIgnoreCase))
            throw new FormatException("Invalid SIP request line.");
        // Methods missing from this stub's enum, such as OPTIONS, MESSAGE or REFER, become UNKNOWN
        // here although SIPSorcery's enum names them; the received method text is kept in
        // _methodText so the request is written back with it.
        var method = Enum.TryParse<SIPMethodsEnum>(start[0], out var m) ? m : SIPMethodsEnum.UNKNOWN;
        return new SIPRequest(method, SIPURI.ParseSIPURI(start[1])) { _methodText = start[0], Header = header, Body = body };
    }

    internal string MethodText => _methodText;

    public override string ToString() => Header.Write($"{_methodText} {URI} SIP/2.0", Body);
}

public sealed class SIPResponse(int statusCode, string reasonPhrase)
{
    public int StatusCode { get; } = statusCode;
    public string ReasonPhrase { get; } = reasonPhrase;
    public SIPHeader Header { get; set; } = new();
    public string? Body { get; set; }

    public static SIPResponse ParseSIPResponse(string text)
    {
        var header = new SIPHeader();
        var start = SIPHeader.Parse(text, header, out var body).Split(' ', 3);
        return new SIPResponse(int.Parse(start[1]), start.Length > 2 ? start[2] : "") { Header = header, Body = body };
    }

    public static SIPResponse GetResponse(SIPRequest request, SIPResponseStatusCodesEnum status, string? reasonPhrase)
    {
        var reason = reasonPhrase ?? (status == SIPResponseStatusCodesEnum.Ok
            ? "OK"
            : Regex.Replace(status.ToString(), "(?<=[a-z])(?=[A-Z])", " "));
        var h = request.Header;
        var response = new SIPResponse((int)status, reason);
        response.Header.Vias.Via.AddRange(h.Vias.Via);
        response.Header.From = h.From;
        response.Header.To = SIPToHeader.ParseToHeader(h.To.ToString());
        response.Header.CallId = h.CallId;
        response.Header.CSeq = h.CSeq;
        response.Header.CSeqMethod = h.CSeqMethod;
        return response;
    }

    public override string ToString() => Header.Write($"SIP/2.0 {StatusCode} {ReasonPhrase}", Body);
}
