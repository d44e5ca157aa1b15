// Stand-in for SIPSorcery (not served here): SDP with one audio stream (offer/answer for PCMU) and RTP packets.
using System.Net;
using System.Text;

namespace SIPSorcery.Net;

public enum SDPMediaTypesEnum { audio }

public enum SDPWellKnownMediaFormatsEnum { PCMU = 0, PCMA = 8 }

/// <summary>Session description with one audio stream.</summary>
public sealed class SDP
{
    internal IPAddress? Address;
    internal int Port;
    internal List<int> Formats = [];

    internal static SDP? ParseSDPDescription(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var sdp = new SDP();
        var section = 0; // 0 session, 1 audio, 2 other media
        foreach (var line in text.Split('\n', StringSplitOptions.TrimEntries))
        {
            if (line.StartsWith("m="))
            {
                var parts = line[2..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Only the first audio m-line is kept, and any later media section is skipped
                // along with a c= line inside it, whereas SIPSorcery's SDP keeps every media
                // announcement in its Media list.
                section = parts[0] == "audio" && sdp.Port == 0 ? 1 : 2;
                if (section != 1) continue;
                sdp.Port = int.Parse(parts[1]);
                sdp.Formats = parts.Skip(3).Select(f => int.TryParse(f, out var id) ? id : -1).ToList();
            }
            else if (line.StartsWith("c=IN IP4 ") && section != 2 && IPAddress.TryParse(line[9..].Split('/')[0], out var address))
            {
                sdp.Address = address;
            }
        }

        return sdp.Port > 0 && sdp.Address is not null ? sdp : null;
    }

    public override string ToString()
    {
        var sb = new StringBuilder($"v=0\r\no=- {Random.Shared.Next()} 0 IN IP4 {Address}\r\ns=sipsorcery\r\nc=IN IP4 {Address}\r\nt=0 0\r\n");
        sb.Append($"m=audio {Port} RTP/AVP {string.Join(' ', Formats)}\r\n");
        foreach (var f in Formats) sb.Append($"a=rtpmap:{f} {(SDPWellKnownMediaFormatsEnum)f}/8000\r\n");
        return sb.Append("a=sendrecv\r\n").ToString();
    }
}

public sealed class RTPHeader
{
    public int PayloadType { get; internal set; }
    public uint Timestamp { get; internal set; }
}

public sealed class RTPPacket
{
    public RTPHeader Header { get; } = new();
    public byte[] Payload { get; internal set; } = [];

    internal static RTPPacket? Parse(ReadOnlySpan<byte> data)
    {
        if (data.Length < 12 || data[0] >> 6 != 2) return null;
        var offset = 12 + 4 * (data[0] & 0x0F);
        if ((data[0] & 0x10) != 0 && data.Length >= offset + 4) offset += 4 + 4 * (data[offset + 2] << 8 | data[offset + 3]);
        var end = (data[0] & 0x20) != 0 ? data.Length - data[^1] : data.Length;
        if (offset > end) return null;
        var packet = new RTPPacket { Payload = data[offset..end].ToArray() };
        packet.Header.PayloadType = data[1] & 0x7F;
        packet.Header.Timestamp = (uint)(data[4] << 24 | data[5] << 16 | data[6] << 8 | data[7]);
        return packet;
    }
}
