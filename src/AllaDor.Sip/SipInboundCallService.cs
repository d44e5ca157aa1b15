/*
 * Handles SIP INVITEs to the console extension. A request for another user is offered to the
 * peer-call service and otherwise answered 404. A console call is rejected 486 and logged as
 * missed when this service, the peer service or the outbound path is busy; otherwise it is held
 * ringing as the single active call. AnswerAsync attaches a PCMU-only media session, after which
 * PushUplinkPcm8kMono sends encoded uplink samples and inbound RTP audio is decoded and published
 * to the audio hub. All reads and writes of the active call go through _sync. AttachTransport must
 * run first, since it creates the user agent that delivers INVITEs and hangups.
 */
using System.Collections.Concurrent;
using AllaDor.Contracts.Logging;
using AllaDor.Contracts.Models;
using AllaDor.Contracts.Playback;
using AllaDor.Contracts.Sip;
using AllaDor.Media;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorceryMedia.Abstractions;

namespace AllaDor.Sip;

/// <summary>终端呼入控制台：振铃 → 应答，上行 PCM 发送、下行 RTP 解码发布。</summary>
public sealed class SipInboundCallService : ISipInboundCallService, IDisposable
{
    /// <summary>
    /// Both events are raised outside _sync with a freshly built state or snapshot, and exceptions
    /// from handlers are swallowed.
    /// </summary>
    public event Action<SipInboundCallState>? StateChanged;
    public event Action<SipInboundCallSnapshot>? SnapshotChanged;

    private readonly object _sync = new();
    /// <summary>
    /// Reusable decode buffer for one RTP packet at a time, guarded by locking on the list itself
    /// so overlapping RTP callbacks cannot interleave Clear and Append.
    /// </summary>
    private readonly List<short> _inboundScratch = new(320);
    /// <summary>
    /// Used only for uplink encoding in PushUplinkPcm8kMono; each answered call builds a separate
    /// encoder for its own audio source.
    /// </summary>
    private readonly AudioEncoder _liveEncoder = new(false, false);
    private readonly SipInboundCallHistory _history = new();
    private readonly MediaPathLatencyProbe _rtpRxProbe = new("SIP.Inbound", "latency.A rtp-rx", intervalSec: 2);
    private readonly MediaPathLatencyProbe _rtpTxProbe = new("SIP.Inbound", "latency.E rtp-tx", intervalSec: 2);
    private readonly ISipInboundAudioHub _inboundAudioHub;
    private readonly Func<IReadOnlyList<Terminal>> _getTerminals;
    private readonly Func<bool> _isOutboundBusy;
    private readonly Func<string> _getConsoleExtension;
    private readonly SipPeerCallService _peerCalls;

    private SIPTransport? _transport;
    private SIPUserAgent? _userAgent;
    /// <summary>
    /// The one ringing or connected console call, or null when idle; read and replaced only under
    /// _sync.
    /// </summary>
    private ActiveInboundCall? _active;

    public SipInboundCallService(
        ISipInboundAudioHub inboundAudioHub,
        Func<IReadOnlyList<Terminal>> getTerminals,
        Func<bool> isOutboundBusy,
        Func<string>? getConsoleExtension = null,
        Func<string, SipActiveRegistration?>? findRegistration = null)
    {
        _inboundAudioHub = inboundAudioHub;
        _getTerminals = getTerminals;
        _isOutboundBusy = isOutboundBusy;
        // The "0" default matches the fallback IsConsoleDestination uses when the supplied
        // extension is blank.
        _getConsoleExtension = getConsoleExtension ?? (() => "0");
        // Without a registration lookup, the peer service gets a resolver that finds nothing for
        // any name.
        _peerCalls = new SipPeerCallService(getTerminals, findRegistration ?? (_ => null));
    }

    public bool HasActiveCall
    {
        get
        {
            lock (_sync)
                return _active is not null;
        }
    }

    public bool IsConnected
    {
        get
        {
            lock (_sync)
                return _active?.Connected == true;
        }
    }

    /// <summary>
    /// Only the first check takes _sync, so the combined result can change before the caller acts
    /// on it.
    /// </summary>
    public bool CanAcceptIncoming => !HasActiveCall && !_peerCalls.HasActiveCall && !_isOutboundBusy();

    public SipInboundCallState GetState()
    {
        lock (_sync)
            return _active?.ToState() ?? new SipInboundCallState { Active = false };
    }

    public SipInboundCallSnapshot GetSnapshot()
    {
        lock (_sync)
            return BuildSnapshot_NoLock();
    }

    public void ClearMissed()
    {
        _history.ClearMissed();
        RaiseSnapshotChanged();
    }
    public void AttachTransport(SIPTransport transport)
    {
        _transport = transport;
        _peerCalls.AttachTransport(transport);
        var ua = new SIPUserAgent(transport, null, true);
        ua.OnIncomingCall += (userAgent, req) =>
            _ = HandleIncomingCallAsync(userAgent, req);
        // A remote hangup is routed to the peer service when it owns a call; otherwise it ends the
        // console call, recording it as missed if it was still ringing.
        ua.OnCallHungup += dialogue =>
        {
            if (_peerCalls.HasActiveCall)
                _ = _peerCalls.EndAsync("remote-hangup");
            else
                _ = EndActiveCallAsync("remote-hangup", countAsMissedIfRinging: true);
        };
        _userAgent = ua;
    }

    public void Dispose()
    {
        try
        {
            // Blocks synchronously on HangupAsync and ignores any failure so disposal never
            // throws.
            HangupAsync().GetAwaiter().GetResult();
        }
        catch
        {
            // ignore
        }
    }

    private void RaiseStateChanged()
    {
        try
        {
            StateChanged?.Invoke(GetState());
        }
        catch
        {
            // ignore
        }
    }

    private void RaiseSnapshotChanged()
    {
        try
        {
            SnapshotChanged?.Invoke(GetSnapshot());
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Caller must hold _sync. The queue has at most one entry, built from the active call whether
    /// ringing or connected.
    /// </summary>
    private SipInboundCallSnapshot BuildSnapshot_NoLock()
    {
        var state = _active?.ToState() ?? new SipInboundCallState { Active = false };
        IReadOnlyList<SipInboundCallRecord> queue = state.Active
            ? [SipInboundCallHistory.FromCaller(
                state.CallerExtension,
                state.CallerDisplayName,
                state.CallerIp,
                state.TerminalId)]
            : [];

        return new SipInboundCallSnapshot
        {
            State = state,
            Queue = queue,
            Missed = _history.Missed,
        };
    }

    private static void Log(string message) =>
        RenlelinFileLog.Info("SIP.Inbound", message);

    private async Task HandleIncomingCallAsync(SIPUserAgent userAgent, SIPRequest req)
    {
        // Calls not aimed at the console extension go to the peer service first; only if it
        // declines them are they answered 404.
        if (!IsConsoleDestination(req))
        {
            if (await _peerCalls.TryHandleAsync(userAgent, req).ConfigureAwait(false))
                return;

            var calledUser = ResolveCalledUser(req) ?? "-";
            Log($"Reject INVITE not-console called={calledUser} from={req.RemoteSIPEndPoint}");
            SendInviteResponse(req, SIPResponseStatusCodesEnum.NotFound);
            return;
        }

        // A busy console is still recorded in the missed list before the 486 is sent.
        if (!CanAcceptIncoming)
        {
            var minimalMissed = ResolveCaller(req);
            _history.AddMissed(SipInboundCallHistory.FromCaller(
                minimalMissed.Extension,
                minimalMissed.DisplayName,
                minimalMissed.Ip,
                minimalMissed.TerminalId));
            RaiseSnapshotChanged();
            Log($"Reject INVITE busy from={req.RemoteSIPEndPoint}");
            SendInviteResponse(req, SIPResponseStatusCodesEnum.BusyHere);
            return;
        }

        var caller = ResolveCaller(req);
        Log($"INVITE ringing ext={caller.Extension} ip={caller.Ip} name={caller.DisplayName}");

        SIPServerUserAgent uas;
        try
        {
            uas = userAgent.AcceptCall(req);
            // Sends 180 Ringing; the call stays ringing until AnswerAsync, HangupAsync or a remote
            // hangup.
            uas.Progress(SIPResponseStatusCodesEnum.Ringing, null, null, null, null);
        }
        catch (Exception ex)
        {
            Log("Ringing failed: " + ex.Message);
            SendInviteResponse(req, SIPResponseStatusCodesEnum.InternalServerError);
            return;
        }

        lock (_sync)
            _active = new ActiveInboundCall(req.Header.CallId, caller, userAgent, uas);

        RaiseStateChanged();
        RaiseSnapshotChanged();
        Log("Inbound ringing callId=" + req.Header.CallId);
        await Task.CompletedTask.ConfigureAwait(false);
    }

    public async Task AnswerAsync()
    {
        ActiveInboundCall? call;
        lock (_sync)
        {
            call = _active;
            // AnswerInFlight stops a second concurrent answer while the first awaits the SIP
            // exchange.
            if (call is null || call.Connected || call.AnswerInFlight)
                return;
            call.AnswerInFlight = true;
        }

        // The source has no capture device and is limited to PCMU, matching LivePcmuFormat used
        // for uplink encoding.
        var audioSource = new AudioExtrasSource(new AudioEncoder(false, false), new AudioSourceOptions
        {
            AudioSource = AudioSourcesEnum.None,
        });
        audioSource.RestrictFormats(format =>
            format.Codec == AudioCodecsEnum.PCMU);

        var mediaSession = LiveMediaSession.Create(audioSource, null);
        mediaSession.OnRtpPacketReceived += (_, mediaType, rtpPacket) =>
            HandleInboundRtp(mediaType, rtpPacket);

        try
        {
            if (!await call.UserAgent.Answer(call.Uas, mediaSession).ConfigureAwait(false))
            {
                Log("Answer inbound failed");
                try { mediaSession.Close("answer-failed"); } catch { /* ignore */ }
                await EndActiveCallAsync("answer-failed", countAsMissedIfRinging: true).ConfigureAwait(false);
                return;
            }

            // Pausing the source's own audio leaves PushUplinkPcm8kMono as the only sender of
            // outbound audio; failures here are ignored so an answered call still comes up.
            try { await audioSource.PauseAudio().ConfigureAwait(false); } catch { /* ignore */ }
            try { await mediaSession.Start().ConfigureAwait(false); } catch { /* ignore */ }

            lock (_sync)
            {
                // The call was ended or replaced while answering: the dialog is hung up only when
                // no call is active, and the new media session is closed without touching the
                // newer state.
                if (!ReferenceEquals(_active, call))
                {
                    try { if (_active is null && call.UserAgent.IsCallActive) call.UserAgent.Hangup(); } catch { /* ignore */ }
                    try { mediaSession.Close("stale-answer"); } catch { /* ignore */ }
                    return;
                }

                // Media fields are set in the same lock as Connected, so any reader that sees
                // Connected also sees MediaSession.
                call.AudioSource = audioSource;
                call.MediaSession = mediaSession;
                call.Connected = true;
                call.AnswerInFlight = false;
            }

            RaiseStateChanged();
            RaiseSnapshotChanged();
            Log("Inbound call active callId=" + call.CallId);
        }
        catch
        {
            // The call never reached Connected, so ending it here records it as missed before the
            // exception is rethrown.
            try { mediaSession.Close("answer-failed"); } catch { /* ignore */ }
            await EndActiveCallAsync("answer-failed", countAsMissedIfRinging: true).ConfigureAwait(false);
            throw;
        }
        finally
        {
            lock (_sync)
            {
                // Clears the flag only when this call is still active and unconnected, so a later
                // answer attempt is not blocked.
                if (ReferenceEquals(_active, call) && !call.Connected)
                    call.AnswerInFlight = false;
            }
        }
    }

    public async Task HangupAsync()
    {
        ActiveInboundCall? call;
        lock (_sync)
            call = _active;

        if (call is null)
            return;

        // A ringing call is declined with 603 and counted as missed; a connected call ends through
        // EndActiveCallAsync, which hangs up the dialog.
        if (!call.Connected)
        {
            try
            {
                call.Uas.Reject(SIPResponseStatusCodesEnum.Decline, null);
            }
            catch
            {
                // ignore
            }

            await EndActiveCallAsync("platform-reject", countAsMissedIfRinging: true).ConfigureAwait(false);
            return;
        }

        await EndActiveCallAsync("platform-hangup").ConfigureAwait(false);
    }

    private async Task EndActiveCallAsync(string reason, bool countAsMissedIfRinging = false)
    {
        ActiveInboundCall? call;
        lock (_sync)
        {
            // Detaching the call under the lock first means that when local and remote hangups
            // race, only one of them performs the cleanup and the other sees null.
            call = _active;
            _active = null;
        }

        if (call is null)
            return;

        if (countAsMissedIfRinging && !call.Connected)
        {
            _history.AddMissed(SipInboundCallHistory.FromCaller(
                call.Caller.Extension,
                call.Caller.DisplayName,
                call.Caller.Ip,
                call.Caller.TerminalId));
        }

        try
        {
            // Only connected calls get a hangup here; ringing calls are rejected by the caller or
            // already gone on the remote side.
            if (call.Connected && call.UserAgent.IsCallActive)
                call.UserAgent.Hangup();
        }
        catch
        {
            // ignore
        }

        try
        {
            call.MediaSession?.Close(reason);
        }
        catch
        {
            // ignore
        }

        RaiseStateChanged();
        RaiseSnapshotChanged();
        Log("Inbound call ended reason=" + reason);
        await Task.CompletedTask.ConfigureAwait(false);
    }

    private void SendInviteResponse(SIPRequest req, SIPResponseStatusCodesEnum status)
    {
        // Nothing is sent before AttachTransport; the send is started without being awaited.
        if (_transport is null)
            return;

        var resp = SIPResponse.GetResponse(req, status, null);
        _transport.SendResponseAsync(resp);
    }

    private bool IsConsoleDestination(SIPRequest req)
    {
        var called = ResolveCalledUser(req);
        if (string.IsNullOrWhiteSpace(called))
            return false;

        // Comparison is case-insensitive after trimming, so a Request-URI user " 0 " trims to "0"
        // and matches the default console extension.
        var expected = _getConsoleExtension()?.Trim();
        if (string.IsNullOrWhiteSpace(expected))
            expected = "0";

        return string.Equals(called, expected, StringComparison.OrdinalIgnoreCase);
    }

    private static string? ResolveCalledUser(SIPRequest req)
    {
        // The Request-URI user takes priority; the To header user is used only when the URI has
        // none.
        var uriUser = req.URI?.User?.Trim();
        if (!string.IsNullOrWhiteSpace(uriUser))
            return uriUser;

        return req.Header.To?.ToURI?.User?.Trim();
    }

    private CallerInfo ResolveCaller(SIPRequest req)
    {
        var ext = req.Header.From.FromURI?.User?.Trim() ?? string.Empty;
        var ip = req.RemoteSIPEndPoint?.Address?.ToString() ?? string.Empty;
        var displayName = req.Header.From.FromName?.Trim();

        Terminal? match = null;
        // An extension match wins at once and ends the loop; an address match is kept only as a
        // fallback, the first one found. If terminal A matches by address and a later B by
        // extension, B is chosen.
        foreach (var t in _getTerminals())
        {
            if (!string.IsNullOrWhiteSpace(ext)
                && string.Equals(t.SipExtension?.Trim(), ext, StringComparison.Ordinal))
            {
                match = t;
                break;
            }

            if (match is null && !string.IsNullOrWhiteSpace(ip)
                && string.Equals(t.IpAddress?.Trim(), ip, StringComparison.Ordinal))
            {
                match = t;
            }
        }

        // The terminal's name takes priority over the From display name; a blank result becomes
        // null.
        var name = match?.Name?.Trim();
        if (string.IsNullOrWhiteSpace(name))
            name = string.IsNullOrWhiteSpace(displayName) ? null : displayName;

        // Extension and address from the request are kept unless blank, in which case the matched
        // terminal's values fill in.
        return new CallerInfo(
            string.IsNullOrWhiteSpace(ext) ? match?.SipExtension?.Trim() : ext,
            name,
            string.IsNullOrWhiteSpace(ip) ? match?.IpAddress : ip,
            match?.Id);
    }

    public void PushUplinkPcm8kMono(ReadOnlySpan<short> samples)
    {
        ActiveInboundCall? call;
        lock (_sync)
            call = (_active?.Connected == true) ? _active : null;

        if (call?.MediaSession is null || samples.Length == 0)
            return;

        try
        {
            var encoded = _liveEncoder.EncodeAudio(samples.ToArray(), LivePcmuFormat);
            // The sample count doubles as the RTP timestamp advance at 8 kHz, so 160 samples
            // advance it by 160, that is 20 ms.
            call.MediaSession.SendAudio((uint)samples.Length, encoded);
            _rtpTxProbe.RecordInterval(encoded.Length);
        }
        catch (Exception ex)
        {
            // Send failures are logged and dropped so the uplink caller never sees an exception.
            Log("PushUplink failed: " + ex.Message);
        }
    }

    private void HandleInboundRtp(SDPMediaTypesEnum mediaType, RTPPacket rtpPacket)
    {
        if (mediaType != SDPMediaTypesEnum.audio)
            return;

        // Packets arriving before Connected is set or after the call ends are dropped.
        if (!IsConnected)
            return;

        var payload = rtpPacket.Payload;
        if (payload is null || payload.Length == 0)
            return;

        try
        {
            lock (_inboundScratch)
            {
                _inboundScratch.Clear();
                // The decoder is chosen by the packet's payload type; a packet that yields no
                // samples is skipped without being recorded or published.
                G711PcmDecoder.AppendPcm8kMono(_inboundScratch, payload, rtpPacket.Header.PayloadType);
                if (_inboundScratch.Count == 0)
                    return;

                _rtpRxProbe.RecordInterval(payload.Length);
                // The span points into the scratch list's buffer and is only valid until the next
                // packet clears it.
                _inboundAudioHub.PublishPcm8kMono(
                    System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_inboundScratch));
            }
        }
        catch (Exception ex)
        {
            Log("InboundRtp decode failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Shared uplink format; it must stay in line with the PCMU restriction set in AnswerAsync.
    /// </summary>
    private static readonly AudioFormat LivePcmuFormat = new(SDPWellKnownMediaFormatsEnum.PCMU);

    private sealed record CallerInfo(
        string? Extension,
        string? DisplayName,
        string? Ip,
        string? TerminalId);

    /// <summary>
    /// Mutable members are changed only under _sync. Ringing means not yet Connected, and
    /// StartedAtUtc records when ringing began, not when the call was answered.
    /// </summary>
    private sealed class ActiveInboundCall
    {
        public ActiveInboundCall(
            string callId,
            CallerInfo caller,
            SIPUserAgent userAgent,
            SIPServerUserAgent uas)
        {
            CallId = callId;
            Caller = caller;
            UserAgent = userAgent;
            Uas = uas;
            StartedAtUtc = DateTimeOffset.UtcNow;
        }

        public string CallId { get; }
        public CallerInfo Caller { get; }
        public SIPUserAgent UserAgent { get; }
        public SIPServerUserAgent Uas { get; }
        public VoIPMediaSession? MediaSession { get; set; }
        public AudioExtrasSource? AudioSource { get; set; }
        public bool Connected { get; set; }
        public bool AnswerInFlight { get; set; }
        public DateTimeOffset StartedAtUtc { get; }

        public SipInboundCallState ToState() => new()
        {
            Active = true,
            Ringing = !Connected,
            CallId = CallId,
            CallerExtension = Caller.Extension,
            CallerDisplayName = Caller.DisplayName,
            CallerIp = Caller.Ip,
            TerminalId = Caller.TerminalId,
            StartedAtUtc = StartedAtUtc,
        };
    }
}
