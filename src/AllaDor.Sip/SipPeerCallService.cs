/*
 * Bridges a call between two registered extensions through the gateway. The caller's INVITE is
 * accepted on the platform user agent, and a second user agent calls the resolved callee. Once
 * both legs answer, audio RTP received on either media session is re-sent on the other. Only one
 * bridged call exists at a time: _active and _connecting, guarded by _sync, make other INVITEs get
 * 486 Busy Here while a call is being set up or is live. AttachTransport must run first, since the
 * outbound leg and direct responses use that transport.
 */
using AllaDor.Contracts.Logging;
using AllaDor.Contracts.Models;
using AllaDor.Contracts.Sip;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorceryMedia.Abstractions;

namespace AllaDor.Sip;
/// <summary>
/// 登録端末同士の着信（例: 2001 から 2002 へ INVITE）をゲートウェイ経由で橋渡しする。
/// 着信側端末に着信し、応答後は RTP をそのまま相互転送する。
/// </summary>
public sealed class SipPeerCallService
{
    /// <summary>
    /// Both lookups run on every INVITE, so destination resolution sees current registrations and
    /// terminal data.
    /// </summary>
    private readonly Func<IReadOnlyList<Terminal>> _getTerminals;
    private readonly Func<string, SipActiveRegistration?> _findRegistration;
    private readonly object _sync = new();
    private SIPTransport? _transport;
    private ActivePeerCall? _active;
    /// <summary>
    /// This is true from the busy check until TryHandleAsync finishes, which covers the window
    /// before _active is set.
    /// </summary>
    private bool _connecting;

    public SipPeerCallService(
        Func<IReadOnlyList<Terminal>> getTerminals,
        Func<string, SipActiveRegistration?> findRegistration)
    {
        _getTerminals = getTerminals;
        _findRegistration = findRegistration;
    }

    public bool HasActiveCall
    {
        get
        {
            lock (_sync)
            {
                return _active != null;
            }
        }
    }

    public void AttachTransport(SIPTransport transport)
    {
        _transport = transport;
    }

    /// <summary>
    /// 発信者の INVITE を処理する。<paramref name="platformUa"/> は platform REGISTER 済みのサーバー UA。
    /// </summary>
    public async Task<bool> TryHandleAsync(SIPUserAgent platformUa, SIPRequest req)
    {
        // Returns false only when no called user can be read. Every other path returns true, after
        // either sending an error status or bridging the call.
        var calledUser = ResolveCalledUser(req);
        if (string.IsNullOrWhiteSpace(calledUser))
        {
            return false;
        }

        // A called user of renlelin, compared case-insensitively, is refused with 486 Busy Here.
        if (string.Equals(calledUser, "renlelin", StringComparison.OrdinalIgnoreCase))
        {
            Log($"Peer reject called=renlelin reason=broadcast-ua-callback");
            SendResponse(req, SIPResponseStatusCodesEnum.BusyHere);
            return true;
        }

        // Both lookup failures map to 404 Not Found, and the reason goes only to the log.
        if (!TryResolveDestination(calledUser, out var destination, out var failReason))
        {
            Log($"Peer reject called={calledUser} reason={failReason}");
            SendResponse(req, SIPResponseStatusCodesEnum.NotFound);
            return true;
        }

        var callerUser = req.Header.From.FromURI?.User?.Trim() ?? string.Empty;
        if (string.Equals(callerUser, calledUser, StringComparison.OrdinalIgnoreCase))
        {
            Log($"Peer reject self-call ext={calledUser}");
            SendResponse(req, SIPResponseStatusCodesEnum.BusyHere);
            return true;
        }

        // The check and the set happen under one lock, so two concurrent INVITEs cannot both pass;
        // the second one receives 486.
        lock (_sync)
        {
            if (_active != null || _connecting)
            {
                SendResponse(req, SIPResponseStatusCodesEnum.BusyHere);
                return true;
            }

            _connecting = true;
        }

        // The connecting flag is cleared here because this return sits outside the try/finally
        // below.
        if (_transport is null)
        {
            lock (_sync)
            {
                _connecting = false;
            }

            SendResponse(req, SIPResponseStatusCodesEnum.InternalServerError);
            return true;
        }

        Log($"Peer INVITE caller={callerUser} called={calledUser} dest={destination}");

        var audioA = CreateIdleAudioSource();
        var audioB = CreateIdleAudioSource();
        var mediaA = LiveMediaSession.Create(audioA);
        var mediaB = LiveMediaSession.Create(audioB);
        // Forwarding is wired before either leg starts, so packets flow as soon as each session
        // starts.
        BridgeRtp(mediaA, mediaB);
        SIPServerUserAgent? serverUa = null;
        SIPUserAgent? outboundUa = null;

        try
        {
            // The caller leg is accepted and sent 180 Ringing but is not answered until the callee
            // answers. A failed Ringing does not stop the setup.
            serverUa = platformUa.AcceptCall(req);
            try
            {
                serverUa.Progress(SIPResponseStatusCodesEnum.Ringing);
            }
            catch
            {
                // ignore
            }

            outboundUa = new SIPUserAgent(_transport, null);
            var callTask = outboundUa.Call(destination, null, null, mediaB);
            // Waits at most 45 seconds. If the delay finishes first, answered is false and the
            // outbound INVITE is cancelled.
            var completed = await Task.WhenAny(callTask, Task.Delay(TimeSpan.FromSeconds(45))).ConfigureAwait(false);
            var answered = completed == callTask && await callTask.ConfigureAwait(false);

            // When the callee does not answer, the caller is rejected with 486 Busy Here and both
            // media sessions are closed.
            if (!answered || !outboundUa.IsCallActive)
            {
                Log($"Peer callee no answer called={calledUser}");
                try
                {
                    outboundUa.Cancel();
                }
                catch
                {
                    // ignore
                }

                try
                {
                    serverUa.Reject(SIPResponseStatusCodesEnum.BusyHere);
                }
                catch
                {
                    // ignore
                }

                CloseMedia(mediaA, mediaB, audioA, audioB);
                return true;
            }

            try
            {
                // Each source is paused before its session starts. Failures here are swallowed and
                // setup continues.
                await audioB.PauseAudio().ConfigureAwait(false);
                await mediaB.Start().ConfigureAwait(false);
            }
            catch
            {
                // ignore
            }

            // The caller is answered with media session A only after the callee leg is up. If that
            // answer fails, the callee leg is hung up.
            var answerOk = await platformUa.Answer(serverUa, mediaA).ConfigureAwait(false);
            if (!answerOk)
            {
                Log($"Peer answer caller failed");
                try
                {
                    outboundUa.Hangup();
                }
                catch
                {
                    // ignore
                }

                CloseMedia(mediaA, mediaB, audioA, audioB);
                return true;
            }

            try
            {
                await audioA.PauseAudio().ConfigureAwait(false);
                await mediaA.Start().ConfigureAwait(false);
            }
            catch
            {
                // ignore
            }

            var active = new ActivePeerCall(
                callerUser,
                calledUser,
                platformUa,
                outboundUa,
                mediaA,
                mediaB,
                audioA,
                audioB);

            // _active is published only after both legs have answered, so HasActiveCall reflects a
            // live bridge.
            lock (_sync)
            {
                _active = active;
            }

            // This is subscribed after _active is set, so EndAsync finds the call. Its task is
            // discarded, so teardown runs without being awaited.
            outboundUa.OnCallHungup += dialogue =>
            {
                _ = EndAsync("callee-hangup");
            };

            Log($"Peer call active caller={callerUser} called={calledUser}");
            return true;
        }
        catch (Exception ex)
        {
            // Any exception during setup rejects the caller with 500, hangs up the outbound leg if
            // it exists and closes both sessions; the INVITE still counts as handled.
            Log($"Peer handle failed: {ex.Message}");
            try
            {
                serverUa?.Reject(SIPResponseStatusCodesEnum.InternalServerError);
            }
            catch
            {
                // ignore
            }

            try
            {
                outboundUa?.Hangup();
            }
            catch
            {
                // ignore
            }

            CloseMedia(mediaA, mediaB, audioA, audioB);
            return true;
        }
        finally
        {
            // Runs on every exit path. On success _active is already set, so the busy check stays
            // in force.
            lock (_sync)
            {
                _connecting = false;
            }
        }
    }

    /// <summary>
    /// Takes and clears _active under the lock, so concurrent calls tear the bridge down once and
    /// later calls return immediately.
    /// </summary>
    public async Task EndAsync(string reason)
    {
        ActivePeerCall? active;
        lock (_sync)
        {
            active = _active;
            _active = null;
        }

        if (active is null)
        {
            return;
        }

        try
        {
            // Each leg is hung up only while its call is active, in its own try block, so a
            // failure on one leg does not skip the other leg or media cleanup.
            if (active.OutboundUa.IsCallActive)
            {
                active.OutboundUa.Hangup();
            }
        }
        catch
        {
            // ignore
        }

        try
        {
            if (active.PlatformUa.IsCallActive)
            {
                active.PlatformUa.Hangup();
            }
        }
        catch
        {
            // ignore
        }

        CloseMedia(active.MediaA, active.MediaB, active.AudioA, active.AudioB);
        Log($"Peer call ended reason={reason} caller={active.CallerExt} called={active.CalledExt}");
        await Task.CompletedTask.ConfigureAwait(false);
    }

    /// <summary>
    /// Registrations take precedence over configured terminals. The fallback uses the first
    /// terminal whose trimmed extension matches case-insensitively and builds the destination from
    /// its IP.
    /// </summary>
    private bool TryResolveDestination(string extension, out string destination, out string failReason)
    {
        destination = string.Empty;
        failReason = string.Empty;
        var ext = extension.Trim();

        var reg = _findRegistration(ext);
        if (reg is not null)
        {
            destination = SipBroadcastCaller.BuildDestinationFromRegistration(reg);
            return true;
        }

        foreach (var terminal in _getTerminals())
        {
            if (!string.Equals(terminal.SipExtension?.Trim(), ext, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A matching terminal without an IP fails at once, without looking at later terminals.
            if (string.IsNullOrWhiteSpace(terminal.IpAddress))
            {
                failReason = "callee has no IP";
                return false;
            }

            destination = SipBroadcastCaller.BuildDestination(ext, terminal.IpAddress);
            return true;
        }

        failReason = "extension not registered";
        return false;
    }

    private void SendResponse(SIPRequest req, SIPResponseStatusCodesEnum status)
    {
        // Without an attached transport nothing is sent. The send task is not awaited.
        if (_transport is null)
        {
            return;
        }

        var resp = SIPResponse.GetResponse(req, status, null);
        _ = _transport.SendResponseAsync(resp);
    }

    private static string? ResolveCalledUser(SIPRequest req)
    {
        // The Request-URI user is preferred, and the To header user is the fallback.
        var uriUser = req.URI?.User?.Trim();
        if (!string.IsNullOrWhiteSpace(uriUser))
        {
            return uriUser;
        }

        return req.Header.To?.ToURI?.User?.Trim();
    }

    private static AudioExtrasSource CreateIdleAudioSource()
    {
        // No capture device is used. The source only gives its media session an audio format set,
        // limited to PCMU and PCMA.
        var source = new AudioExtrasSource(new AudioEncoder(), new AudioSourceOptions
        {
            AudioSource = AudioSourcesEnum.None
        });
        source.RestrictFormats(format =>
            format.Codec == AudioCodecsEnum.PCMU || format.Codec == AudioCodecsEnum.PCMA);
        return source;
    }

    private static void BridgeRtp(VoIPMediaSession mediaA, VoIPMediaSession mediaB)
    {
        // Each direction re-sends what the other session received.
        mediaA.OnRtpPacketReceived += (_, mediaType, packet) => ForwardRtp(mediaB, mediaType, packet);
        mediaB.OnRtpPacketReceived += (_, mediaType, packet) => ForwardRtp(mediaA, mediaType, packet);
    }

    private static void ForwardRtp(VoIPMediaSession target, SDPMediaTypesEnum mediaType, RTPPacket packet)
    {
        if (mediaType != SDPMediaTypesEnum.audio)
        {
            return;
        }

        var payload = packet.Payload;
        if (payload is null || payload.Length == 0)
        {
            return;
        }

        try
        {
            // With PCMU or PCMA, one byte is one sample at 8 kHz, so the payload length is the RTP
            // duration: 160 bytes advance the timestamp by 160, which is 20 ms.
            target.SendAudio((uint)payload.Length, payload);
        }
        catch
        {
            // 送出失敗は無視
        }
    }

    private static void CloseMedia(
        VoIPMediaSession? mediaA,
        VoIPMediaSession? mediaB,
        AudioExtrasSource? audioA,
        AudioExtrasSource? audioB)
    {
        // Each close has its own try block, so a failure on the first session still lets the
        // second one close.
        try
        {
            mediaA?.Close("peer-end");
        }
        catch
        {
            // ignore
        }

        try
        {
            mediaB?.Close("peer-end");
        }
        catch
        {
            // ignore
        }
    }

    private static void Log(string message)
    {
        RenlelinFileLog.Info("SIP.Peer", message);
    }

    /// <summary>
    /// Holds both legs' user agents, media sessions and sources, so EndAsync can tear down the
    /// bridge from one reference.
    /// </summary>
    private sealed class ActivePeerCall
    {
        public ActivePeerCall(
            string callerExt,
            string calledExt,
            SIPUserAgent platformUa,
            SIPUserAgent outboundUa,
            VoIPMediaSession mediaA,
            VoIPMediaSession mediaB,
            AudioExtrasSource audioA,
            AudioExtrasSource audioB)
        {
            CallerExt = callerExt;
            CalledExt = calledExt;
            PlatformUa = platformUa;
            OutboundUa = outboundUa;
            MediaA = mediaA;
            MediaB = mediaB;
            AudioA = audioA;
            AudioB = audioB;
        }

        public string CallerExt { get; }

        public string CalledExt { get; }

        public SIPUserAgent PlatformUa { get; }

        public SIPUserAgent OutboundUa { get; }

        public VoIPMediaSession MediaA { get; }

        public VoIPMediaSession MediaB { get; }

        public AudioExtrasSource AudioA { get; }

        public AudioExtrasSource AudioB { get; }
    }
}
