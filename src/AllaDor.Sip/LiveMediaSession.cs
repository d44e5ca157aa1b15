/*
 * Builds SIPSorcery VoIP media sessions that send audio from a given source, optionally bound to
 * one local address, with RTP ports drawn from a single shared range 40000–40199.
 */
using System.Net;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorcery.Sys;
using SIPSorceryMedia.Abstractions;

namespace AllaDor.Sip;

internal static class LiveMediaSession
{
    private static readonly PortRange PortRange = new(RtpPortStart, RtpPortEnd);
    private static readonly object Gate = new();

    internal const int RtpPortStart = 40000;
    internal const int RtpPortEnd = 40199;

    internal static VoIPMediaSession Create(AudioExtrasSource audioSource, IPAddress? bindAddress = null)
    {
        // Serializes session creation so concurrent calls take ports from the shared range one at
        // a time.
        lock (Gate)
        {
            var config = new VoIPMediaSessionConfig
            {
                MediaEndPoint = new MediaEndPoints { AudioSource = audioSource },
                BindAddress = bindAddress,
                RtpPortRange = PortRange
            };

            var mediaSession = new VoIPMediaSession(config);
            // Accepts RTP packets from any remote endpoint, not only the negotiated one.
            mediaSession.AcceptRtpFromAny = true;
            return mediaSession;
        }
    }
}
