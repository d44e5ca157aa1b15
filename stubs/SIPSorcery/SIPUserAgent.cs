// Stand-in for SIPSorcery (not served here): INVITE calls as client (retransmission, 1xx events, ACK, CANCEL, BYE)
// and as server (ringing, answer with SDP resent until ACK, reject, BYE/CANCEL from the far end), one call per agent.
using System.Net;
using SIPSorcery.Media;
using SIPSorcery.Net;

namespace SIPSorcery.SIP.App;

public interface ISIPClientUserAgent;

public delegate void SIPCallResponseDelegate(ISIPClientUserAgent uac, SIPResponse sipResponse);

public delegate void SIPCallFailedDelegate(ISIPClientUserAgent uac, string errorMessage, SIPResponse? sipResponse);

public sealed class SIPCallDescriptor
{
    internal readonly string Uri, To;
    internal readonly string? From, ContentType, Content;
    internal readonly List<string>? CustomHeaders;

    public SIPCallDescriptor(string? username, string? password, string uri, string? from, string to, string? routeSet,
        List<string>? customHeaders, string? authUsername, SIPCallDirection callDirection, string? contentType,
        string? content, IPAddress? mangleIPAddress)
    {
        // username, password, authUsername, routeSet, callDirection and mangleIPAddress are
        // dropped, so a 401 or 407 challenge ends the call through the failure branch for final
        // responses, whereas SIPSorcery's user agent answers such challenges with the given
        // credentials.
        Uri = uri;
        From = from;
        To = to;
        CustomHeaders = customHeaders;
        ContentType = contentType;
        Content = content;
    }
}

/// <summary>Dialog state: our and the far end's From/To fields (with tags), the far end's Contact, our CSeq.</summary>
public sealed class SIPDialogue
{
    internal string CallId = "", LocalField = "", RemoteField = "";
    internal SIPURI RemoteTarget = new();
    internal int CSeq;

    internal SIPRequest NewRequest(SIPTransport transport, SIPMethodsEnum method, int? cseq = null)
    {
        var request = new SIPRequest(method, RemoteTarget);
        var h = request.Header;
        h.Vias.Via.Add(SIPViaHeader.Create(transport.LocalEndPointFor(RemoteTarget.ToIPEndPoint())));
        h.From = SIPFromHeader.ParseFromHeader(LocalField);
        h.To = SIPToHeader.ParseToHeader(RemoteField);
        h.CallId = CallId;
        h.CSeq = cseq ?? ++CSeq;
        h.CSeqMethod = method.ToString();
        h.Unknown.Add("Max-Forwards: 70");
        return request;
    }
}

public sealed class SIPUserAgent : ISIPClientUserAgent
{
    private readonly SIPTransport _transport;
    private readonly object _sync = new();
    private SIPDialogue? _dialogue;
    private VoIPMediaSession? _media;
    private SIPRequest? _invite, _ack;
    private TaskCompletionSource<bool>? _callResult;
    private SIPServerUserAgent? _uas;
    private volatile bool _responded, _cancelled, _acked;

    public SIPUserAgent(SIPTransport transport, SIPEndPoint? outboundProxy, bool isTransportExclusive = false)
    {
        // outboundProxy is ignored, so every request goes straight to its request URI, whereas
        // SIPSorcery's user agent sends requests through that proxy when one is given.
        _transport = transport;
        if (isTransportExclusive) transport.SIPTransportRequestReceived += OnTransportRequest;
    }

    public bool IsCallActive { get; private set; }
    public event SIPCallResponseDelegate? ClientCallTrying;
    public event SIPCallResponseDelegate? ClientCallRinging;
    public event SIPCallResponseDelegate? ClientCallAnswered;
    public event SIPCallFailedDelegate? ClientCallFailed;
    public event Action<SIPUserAgent, SIPRequest>? OnIncomingCall;
    public event Action<SIPDialogue>? OnCallHungup;

    internal static string NewId() => Guid.NewGuid().ToString("N")[..12];

    private Task OnTransportRequest(SIPEndPoint local, SIPEndPoint remote, SIPRequest request)
    {
        if (request.Method == SIPMethodsEnum.INVITE && request.Header.To.Tag is null) OnIncomingCall?.Invoke(this, request);
        return Task.CompletedTask;
    }

    public Task<bool> Call(string dst, string? username, string? password, VoIPMediaSession mediaSession) =>
        Call(new SIPCallDescriptor(username, password, dst, null, dst, null, null, null, SIPCallDirection.Out, null, null, null),
            mediaSession, 0);

    /// <summary>
    /// ringTimeout is ignored here, so a call that gets a provisional response rings until the far
    /// end or Cancel ends it, whereas in SIPSorcery a positive value cancels the call after that
    /// many seconds.
    /// </summary>
    public Task<bool> Call(SIPCallDescriptor descriptor, VoIPMediaSession mediaSession, int ringTimeout = 0)
    {
        var uri = SIPURI.ParseSIPURI(descriptor.Uri);
        var local = _transport.LocalEndPointFor(uri.ToIPEndPoint());
        var from = SIPFromHeader.ParseFromHeader(descriptor.From ?? $"<sip:anonymous@{local}>");
        from.Tag = NewId();
        var dialogue = new SIPDialogue
        {
            CallId = NewId() + "@" + local.Address, LocalField = from.ToString(),
            RemoteField = SIPToHeader.ParseToHeader(descriptor.To).ToString(), RemoteTarget = uri
        };
        var invite = dialogue.NewRequest(_transport, SIPMethodsEnum.INVITE);
        invite.Header.Contact = $"<sip:{from.URI.User}@{local}>";
        invite.Header.Unknown.AddRange(descriptor.CustomHeaders ?? []);
        invite.Header.ContentType = descriptor.ContentType ?? "application/sdp";
        invite.Body = (descriptor.Content ?? mediaSession.CreateOffer(local.Address).ToString()).Replace("IN IP4 0.0.0.0", $"IN IP4 {local.Address}");
        var result = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_sync)
        {
            (_dialogue, _media, _invite, _callResult, _ack, _uas) = (dialogue, mediaSession, invite, result, null, null);
            _responded = _cancelled = false;
        }

        _transport.Dialogs[dialogue.CallId] = OnDialogRequest;
        _transport.AddClientTx(invite, OnInviteResponse);
        _ = RetransmitAsync(() => _transport.SendRequestAsync(invite), () => _responded || _cancelled,
            () => Fail("Timeout, no response to INVITE.", null));
        return result.Task;
    }

    private void OnInviteResponse(SIPResponse response)
    {
        SIPRequest? invite, ack;
        SIPDialogue? dialogue;
        lock (_sync) (invite, ack, dialogue) = (_invite, _ack, _dialogue);
        if (invite is null || response.Header.CallId != invite.Header.CallId) return;
        _responded = true;
        if (ack is not null)
        {
            _ = _transport.SendRequestAsync(ack);
            return;
        }

        if (response.StatusCode < 200)
        {
            (response.StatusCode == 100 ? ClientCallTrying : ClientCallRinging)?.Invoke(this, response);
            return;
        }

        if (response.StatusCode >= 300)
        {
            ack = new SIPRequest(SIPMethodsEnum.ACK, invite.URI);
            ack.Header.Vias.Via.Add(invite.Header.Vias.Via[0]);
            (ack.Header.From, ack.Header.To, ack.Header.CallId) = (invite.Header.From, response.Header.To, invite.Header.CallId);
            (ack.Header.CSeq, ack.Header.CSeqMethod) = (invite.Header.CSeq, "ACK");
            _ack = ack;
            _ = _transport.SendRequestAsync(ack);
            Fail(response.ReasonPhrase, response);
            return;
        }

        var orphan = dialogue is null; // cancelled before any provisional: confirm the late 2xx, then end it
        dialogue ??= new SIPDialogue
            { CallId = invite.Header.CallId, LocalField = invite.Header.From.ToString(), RemoteTarget = invite.URI, CSeq = invite.Header.CSeq };
        dialogue.RemoteField = response.Header.To.ToString();
        dialogue.RemoteTarget = SIPHeader.ContactURI(response.Header.Contact) ?? dialogue.RemoteTarget;
        _ack = dialogue.NewRequest(_transport, SIPMethodsEnum.ACK, invite.Header.CSeq);
        _ = _transport.SendRequestAsync(_ack);
        if (orphan)
        {
            SendBye(dialogue);
            return;
        }

        var offerAnswered = SDP.ParseSDPDescription(response.Body) is { } answer && _media!.SetRemoteDescription(answer);
        IsCallActive = true;
        if (_cancelled || !offerAnswered)
        {
            Hangup();
            Fail(offerAnswered ? "Call cancelled." : "No common audio format in SDP answer.", response);
            return;
        }

        _ = _media!.Start();
        ClientCallAnswered?.Invoke(this, response);
        _callResult?.TrySetResult(true);
    }

    private void Fail(string error, SIPResponse? response)
    {
        var result = _callResult;
        if (result is null || result.Task.IsCompleted) return;
        ClientCallFailed?.Invoke(this, error, response);
        End(false, "call failed");
        result.TrySetResult(false);
    }

    public void Cancel()
    {
        SIPRequest? invite;
        lock (_sync)
        {
            invite = _invite;
            if (invite is null || _cancelled || _ack is not null) return;
            _cancelled = true;
        }

        if (!_responded)
        {
            Fail("Call cancelled.", null);
            return;
        }

        var cancel = new SIPRequest(SIPMethodsEnum.CANCEL, invite.URI);
        cancel.Header.Vias.Via.Add(invite.Header.Vias.Via[0]);
        (cancel.Header.From, cancel.Header.To, cancel.Header.CallId) = (invite.Header.From, invite.Header.To, invite.Header.CallId);
        (cancel.Header.CSeq, cancel.Header.CSeqMethod) = (invite.Header.CSeq, "CANCEL");
        var answered = false;
        _transport.AddClientTx(cancel, _ => answered = true);
        _ = RetransmitAsync(() => _transport.SendRequestAsync(cancel), () => answered, null);
    }

    public void Hangup() => Bye(false);

    private void Bye(bool raiseHungup)
    {
        SIPDialogue? dialogue;
        lock (_sync) dialogue = IsCallActive ? _dialogue : null;
        if (dialogue is null)
        {
            Cancel();
            return;
        }

        SendBye(dialogue);
        End(raiseHungup, "hangup");
    }

    private void SendBye(SIPDialogue dialogue)
    {
        var bye = dialogue.NewRequest(_transport, SIPMethodsEnum.BYE);
        var answered = false;
        _transport.AddClientTx(bye, _ => answered = true);
        _ = RetransmitAsync(() => _transport.SendRequestAsync(bye), () => answered, null);
    }

    public SIPServerUserAgent AcceptCall(SIPRequest inviteRequest)
    {
        var uas = new SIPServerUserAgent(this, _transport, inviteRequest);
        var h = inviteRequest.Header;
        var to = SIPToHeader.ParseToHeader(h.To.ToString());
        to.Tag = uas.LocalTag;
        var dialogue = new SIPDialogue
        {
            CallId = h.CallId, LocalField = to.ToString(), RemoteField = h.From.ToString(),
            RemoteTarget = SIPHeader.ContactURI(h.Contact) ?? h.From.URI
        };
        lock (_sync)
        {
            (_dialogue, _uas, _media, _invite, _ack, _callResult) = (dialogue, uas, null, null, null, null);
            IsCallActive = _acked = false;
        }

        _transport.Dialogs[h.CallId] = OnDialogRequest;
        uas.Respond(SIPResponseStatusCodesEnum.Trying);
        return uas;
    }

    public async Task<bool> Answer(SIPServerUserAgent uas, VoIPMediaSession mediaSession)
    {
        lock (_sync)
        {
            if (_uas != uas || uas.Final) return false;
            _media = mediaSession;
        }

        var offer = SDP.ParseSDPDescription(uas.Invite.Body);
        if (offer is null || !mediaSession.SetRemoteDescription(offer))
        {
            uas.Reject(SIPResponseStatusCodesEnum.NotAcceptableHere, null);
            return false;
        }

        var local = _transport.LocalEndPointFor(uas.Invite.RemoteSIPEndPoint!.GetIPEndPoint());
        var answer = mediaSession.CreateAnswer(local.Address).ToString();
        var ok = uas.Respond(SIPResponseStatusCodesEnum.Ok, null, $"<sip:{uas.Invite.URI.User}@{local}>", "application/sdp", answer, send: false);
        IsCallActive = true;
        await mediaSession.Start().ConfigureAwait(false);
        _ = RetransmitAsync(() => _transport.SendResponseAsync(ok), () => _acked || _uas != uas,
            () => { if (_uas == uas) Bye(true); });
        return true;
    }

    private void OnDialogRequest(SIPRequest request)
    {
        SIPDialogue? dialogue;
        SIPServerUserAgent? uas;
        lock (_sync) (dialogue, uas) = (_dialogue, _uas);
        if (request.Method == SIPMethodsEnum.ACK)
        {
            _acked |= dialogue?.CallId == request.Header.CallId;
            return;
        }

        if (dialogue?.CallId != request.Header.CallId)
        {
            Reply(request, SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist);
            return;
        }

        switch (request.Method)
        {
            case SIPMethodsEnum.BYE:
                Reply(request, SIPResponseStatusCodesEnum.Ok);
                End(true, "remote BYE");
                break;
            case SIPMethodsEnum.CANCEL:
                Reply(request, SIPResponseStatusCodesEnum.Ok);
                if (uas is null || uas.Final) break;
                uas.Respond(SIPResponseStatusCodesEnum.RequestTerminated);
                End(true, "remote CANCEL");
                break;
            // An in-dialog re-INVITE is refused with 488, and other methods get 200 with no
            // further action, whereas SIPSorcery's user agent renegotiates media on a re-INVITE
            // and acts on requests such as REFER.
            default:
                Reply(request, request.Method == SIPMethodsEnum.INVITE
                    ? SIPResponseStatusCodesEnum.NotAcceptableHere
                    : SIPResponseStatusCodesEnum.Ok);
                break;
        }
    }

    private void Reply(SIPRequest request, SIPResponseStatusCodesEnum status) =>
        _ = _transport.SendResponseAsync(SIPResponse.GetResponse(request, status, null));

    internal void End(bool remote, string reason, string? callId = null)
    {
        SIPDialogue? dialogue;
        VoIPMediaSession? media;
        lock (_sync)
        {
            dialogue = _dialogue;
            media = _media;
            if (dialogue is null || (callId is not null && callId != dialogue.CallId)) return;
            (_dialogue, _media, _uas) = (null, null, null);
            IsCallActive = false;
        }

        _transport.Dialogs.TryRemove(dialogue.CallId, out _);
        media?.Close(reason);
        if (remote) OnCallHungup?.Invoke(dialogue);
    }

    /// <summary>UDP retransmission: 0.5 s doubling to 4 s, for at most 32 s or until <paramref name="done"/>.</summary>
    private static async Task RetransmitAsync(Func<Task> send, Func<bool> done, Action? onTimeout)
    {
        for (int wait = 500, total = 0; total < 32000; total += wait, wait = Math.Min(wait * 2, 4000))
        {
            try { await send().ConfigureAwait(false); } catch { /* resent on the next round */ }
            await Task.Delay(wait).ConfigureAwait(false);
            if (done()) return;
        }

        onTimeout?.Invoke();
    }
}

public sealed class SIPServerUserAgent
{
    private readonly SIPUserAgent _ua;
    private readonly SIPTransport _transport;
    internal readonly SIPRequest Invite;
    internal readonly string LocalTag = SIPUserAgent.NewId();
    internal bool Final;

    internal SIPServerUserAgent(SIPUserAgent ua, SIPTransport transport, SIPRequest invite) =>
        (_ua, _transport, Invite) = (ua, transport, invite);

    /// <summary>
    /// customHeaders is ignored in this stub, unlike SIPSorcery, which adds them to the provisional
    /// response.
    /// </summary>
    public void Progress(SIPResponseStatusCodesEnum progressStatus, string? reasonPhrase = null,
        string[]? customHeaders = null, string? progressContentType = null, string? progressBody = null) =>
        Respond(progressStatus, reasonPhrase, null, progressContentType, progressBody);

    /// <summary>
    /// customHeaders is ignored here, whereas SIPSorcery adds them to the failure response.
    /// </summary>
    public void Reject(SIPResponseStatusCodesEnum failureStatus, string? reasonPhrase = null, string[]? customHeaders = null)
    {
        Respond(failureStatus, reasonPhrase);
        _ua.End(false, "rejected", Invite.Header.CallId);
    }

    internal SIPResponse Respond(SIPResponseStatusCodesEnum status, string? reason = null, string? contact = null,
        string? contentType = null, string? body = null, bool send = true)
    {
        var response = SIPResponse.GetResponse(Invite, status, reason);
        response.Header.To.Tag = LocalTag;
        (response.Header.Contact, response.Header.ContentType, response.Body) = (contact, contentType, body);
        Final |= response.StatusCode >= 200;
        if (send) _ = _transport.SendResponseAsync(response);
        return response;
    }
}
