// Stand-in for SIPSorceryMedia.Abstractions (not served here): audio format of a G.711 stream.
using SIPSorcery.Net;

namespace SIPSorceryMedia.Abstractions;

public enum AudioCodecsEnum { PCMU, PCMA }

public sealed class AudioFormat(SDPWellKnownMediaFormatsEnum format)
{
    public AudioCodecsEnum Codec { get; } = format == SDPWellKnownMediaFormatsEnum.PCMU ? AudioCodecsEnum.PCMU : AudioCodecsEnum.PCMA;
    internal int FormatID { get; } = (int)format;
}
