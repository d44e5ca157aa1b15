// Stand-in for SIPSorcery (not served here): RTP send and receive on a port from a range, G.711 mu-law encoding;
// the audio is pushed by the caller (SendAudio).
using System.Net;
using System.Net.Sockets;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.Sys;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Media;

public enum AudioSourcesEnum { None }

public sealed class AudioSourceOptions
{
    public AudioSourcesEnum AudioSource { get; set; }
}

public sealed class AudioEncoder
{
    internal static readonly AudioFormat[] SupportedFormats = [new(SDPWellKnownMediaFormatsEnum.PCMU)];

    /// <summary>
    /// Both flags are ignored, so the only format ever offered is PCMU, whereas SIPSorcery's
    /// AudioEncoder also offers other codecs such as PCMA and G.722.
    /// </summary>
    public AudioEncoder(bool includeLinearFormats = false, bool includeOpus = false) { }

    public byte[] EncodeAudio(short[] pcm, AudioFormat format)
    {
        // Any codec other than PCMU throws NotSupportedException in this stub.
        if (format.Codec != AudioCodecsEnum.PCMU) throw new NotSupportedException($"Codec {format.Codec} is not supported.");
        var encoded = new byte[pcm.Length];
        for (var i = 0; i < pcm.Length; i++) encoded[i] = MuLawEncode(pcm[i]);
        return encoded;
    }

    private static byte MuLawEncode(short sample)
    {
        const int Bias = 0x84, Clip = 32635;
        var sign = sample < 0 ? 0x80 : 0;
        var magnitude = Math.Min(Math.Abs((int)sample), Clip) + Bias;
        var exponent = 7;
        for (var mask = 0x4000; (magnitude & mask) == 0 && exponent > 0; mask >>= 1) exponent--;
        return (byte)~(sign | exponent << 4 | (magnitude >> (exponent + 3) & 0x0F));
    }
}

/// <summary>Audio source that produces nothing itself (audio is pushed with SendAudio); keeps the format filter.</summary>
public sealed class AudioExtrasSource
{
    private Func<AudioFormat, bool> _filter = _ => true;

    /// <summary>
    /// Both arguments are ignored, and this source never generates audio of its own, unlike
    /// SIPSorcery's AudioExtrasSource, which can produce silence, tones or music; samples reach the
    /// wire only through SendAudio.
    /// </summary>
    public AudioExtrasSource(AudioEncoder audioEncoder, AudioSourceOptions audioOptions) { }

    internal IEnumerable<AudioFormat> Formats => AudioEncoder.SupportedFormats.Where(_filter);

    public void RestrictFormats(Func<AudioFormat, bool> filter) => _filter = filter;

    /// <summary>
    /// Pausing does nothing here and completes at once.
    /// </summary>
    public Task PauseAudio() => Task.CompletedTask;

    /// <summary>
    /// Changing the source has no effect in this stub.
    /// </summary>
    public void SetSource(AudioSourcesEnum source) { }
}

public sealed class MediaEndPoints
{
    public AudioExtrasSource? AudioSource { get; set; }
}

public sealed class VoIPMediaSessionConfig
{
    public MediaEndPoints? MediaEndPoint { get; set; }
    public IPAddress? BindAddress { get; set; }
    public PortRange? RtpPortRange { get; set; }
}

public sealed class VoIPMediaSession
{
    private readonly Socket _socket;
    private readonly IPAddress _bind;
    private readonly List<int> _formats;
    private readonly CancellationTokenSource _cts = new();
    private readonly uint _ssrc = (uint)Random.Shared.Next();
    private IPEndPoint? _remote;
    private int _payloadType;
    private ushort _sequence = (ushort)Random.Shared.Next();
    private uint _timestamp = (uint)Random.Shared.Next();
    private bool _started, _closed, _sentFirst;

    public VoIPMediaSession(VoIPMediaSessionConfig config)
    {
        _bind = config.BindAddress ?? IPAddress.Any;
        _formats = (config.MediaEndPoint?.AudioSource?.Formats ?? AudioEncoder.SupportedFormats).Select(f => f.FormatID).ToList();
        _socket = config.RtpPortRange?.Bind(_bind) ?? new PortRange(49152, 65534).Bind(_bind);
    }

    public bool AcceptRtpFromAny { get; set; }

    public event Action<IPEndPoint, SDPMediaTypesEnum, RTPPacket>? OnRtpPacketReceived;

    public SDP CreateOffer(IPAddress? connectionAddress) => Describe(connectionAddress, _formats);

    internal SDP CreateAnswer(IPAddress? connectionAddress) => Describe(connectionAddress, [_payloadType]);

    private SDP Describe(IPAddress? connectionAddress, List<int> formats) => new()
    {
        Address = connectionAddress ?? _bind, // Any: the user agent puts in its address toward the peer
        Port = ((IPEndPoint)_socket.LocalEndPoint!).Port,
        Formats = formats
    };

    /// <summary>Takes the far end's SDP: our first format it also lists, and its RTP address.</summary>
    internal bool SetRemoteDescription(SDP remote)
    {
        var match = _formats.Where(remote.Formats.Contains).ToList();
        if (match.Count == 0) return false;
        (_payloadType, _remote) = (match[0], new IPEndPoint(remote.Address!, remote.Port));
        return true;
    }

    public Task Start()
    {
        lock (_cts)
        {
            if (_started || _closed) return Task.CompletedTask;
            _started = true;
        }

        _ = Task.Run(ReceiveLoopAsync);
        return Task.CompletedTask;
    }

    public void SendAudio(uint durationRtpUnits, byte[] sample)
    {
        var packet = new byte[12 + sample.Length];
        IPEndPoint remote;
        lock (_cts)
        {
            if (_closed || _remote is null) return;
            remote = _remote;
            packet[0] = 0x80;
            packet[1] = (byte)(_payloadType | (_sentFirst ? 0 : 0x80));
            (packet[2], packet[3]) = ((byte)(_sequence >> 8), (byte)_sequence);
            WriteUInt32(packet, 4, _timestamp);
            WriteUInt32(packet, 8, _ssrc);
            _sequence++;
            _timestamp += durationRtpUnits;
            _sentFirst = true;
        }

        sample.CopyTo(packet, 12);
        try { _socket.SendTo(packet, remote); }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { /* like a lost datagram */ }
    }

    private static void WriteUInt32(byte[] buffer, int offset, uint value)
    {
        for (var i = 0; i < 4; i++) buffer[offset + i] = (byte)(value >> (24 - 8 * i));
    }

    private async Task ReceiveLoopAsync()
    {
        var buffer = new byte[2048];
        while (!_closed)
        {
            try
            {
                var result = await _socket.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), _cts.Token)
                    .ConfigureAwait(false);
                var from = (IPEndPoint)result.RemoteEndPoint;
                if (!AcceptRtpFromAny && !from.Equals(_remote)) continue;
                if (RTPPacket.Parse(buffer.AsSpan(0, result.ReceivedBytes)) is { } packet)
                    OnRtpPacketReceived?.Invoke(from, SDPMediaTypesEnum.audio, packet);
            }
            catch
            {
                // closed: leave; anything else (ICMP error, bad packet): keep receiving
            }
        }
    }

    public void Close(string reason)
    {
        lock (_cts)
        {
            if (_closed) return;
            _closed = true;
        }

        _cts.Cancel();
        _socket.Dispose();
    }
}
