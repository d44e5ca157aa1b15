/*
 * Maps two authenticated dispatch-console WebSockets. The shout endpoint streams browser
 * microphone PCM to terminals and returns terminal audio; the inbound-call endpoint pushes call
 * snapshots and relays audio in both directions. RunAsync rejects non-WebSocket requests with 400
 * and unauthenticated ones with 401, accepts the socket, starts the send pump and runs the
 * handler. SocketSession queues every outgoing frame for the single pump, so event callbacks never
 * write to the socket directly.
 */
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Channels;
using AllaDor.Api.Services;
using AllaDor.Contracts.BroadcastTasks;
using AllaDor.Contracts.Playback;
using AllaDor.Contracts.Sip;
using AllaDor.Playback;

namespace AllaDor.Api.Hosting;

/// <summary>
/// 调度台 WebSocket。令牌放在 Authorization 头或查询串 <c>access_token</c>；
/// 音频均为 8 kHz 单声道 16 bit 小端 PCM 二进制帧，状态为 JSON 文本帧。
/// </summary>
public static class RenlelinWebSocketEndpoints
{
    /// <summary>
    /// 网页喊话：首个文本帧为 <see cref="WebShoutSessionRequest"/>（JSON，如 <c>{"terminalIds":["…"],"label":"实时喊话"}</c>），
    /// 回复 <c>{"type":"started"|"failed","message"}</c>；之后的二进制帧为麦克风音频，终端回传音频以二进制帧下发；断开即结束喊话。
    /// </summary>
    public static IEndpointConventionBuilder MapShoutWebSocket(this IEndpointRouteBuilder endpoints, string path) =>
        endpoints.Map(path, context => RunAsync(context, async (socket, ct) =>
        {
            var orchestrator = context.RequestServices.GetRequiredService<IBroadcastTaskOrchestrator>();
            var capture = context.RequestServices.GetRequiredService<ICaptureService>();
            // Only a text first frame is parsed as the request. A binary first frame, a close, or
            // an invalid request gets a failed reply and ends the session.
            var request = await socket.ReceiveAsync(ct) is { Type: WebSocketMessageType.Text } first
                ? TryParseShoutRequest(first.Data)
                : null;
            if (request is null)
            {
                socket.SendJson(new { type = "failed", message = "喊话请求无效。" });
                return;
            }

            var start = await orchestrator.StartWebShoutSessionAsync(request.Value, ct).ConfigureAwait(false);
            // The reply carries the orchestrator's start result. On failure the handler returns
            // before subscribing to terminal audio.
            socket.SendJson(new { type = start.Started ? "started" : "failed", message = start.Message });
            if (!start.Started)
                return;

            // Terminal audio is forwarded through the send queue until the receive loop ends with
            // a close frame. The finally block unsubscribes, so a closed connection stops
            // receiving events.
            capture.TerminalPcm8kMonoReceived += socket.SendPcm;
            try
            {
                while (await socket.ReceiveAsync(ct) is { } frame)
                {
                    if (frame.Type == WebSocketMessageType.Binary)
                        capture.PushPcm8kMono(frame.Data);
                }
            }
            finally
            {
                capture.TerminalPcm8kMonoReceived -= socket.SendPcm;
                // If capture is still running, the shout is stopped with no message and an
                // uncancelled token, because the request token may already be cancelled. Otherwise
                // the orchestrator is only notified that the shout ended.
                if (capture.IsCapturing)
                    await orchestrator.StopWebShoutAsync(null, CancellationToken.None).ConfigureAwait(false);
                else
                    orchestrator.NotifyWebShoutStopped();
            }
        }));

    /// <summary>
    /// 呼入对讲：连上即下发 <see cref="SipInboundCallSnapshot"/>（JSON），变化时再推；
    /// 接通期间主叫音频以二进制帧下发，收到的二进制帧（调度台麦克风）回送主叫。
    /// </summary>
    public static IEndpointConventionBuilder MapInboundCallWebSocket(this IEndpointRouteBuilder endpoints, string path) =>
        endpoints.Map(path, context => RunAsync(context, async (socket, ct) =>
        {
            var calls = context.RequestServices.GetRequiredService<ISipInboundCallService>();
            var audioHub = context.RequestServices.GetRequiredService<ISipInboundAudioHub>();
            Action<SipInboundCallSnapshot> onSnapshot = socket.SendJson;
            // The lambda is kept in a variable so the same instance can be unsubscribed. Caller
            // audio is sent only while the call is connected.
            Action<short[]> onAudio = samples =>
            {
                if (calls.IsConnected)
                    socket.SendPcm(samples);
            };
            // Incoming bytes are regrouped into fixed frames of FrameBytes using the single
            // uplinkFrame buffer. Each full frame is reinterpreted as 16-bit samples and pushed to
            // the call.
            var uplink = new LivePcm8kFrameAssembler(1);
            var uplinkFrame = new byte[uplink.FrameBytes];
            calls.SnapshotChanged += onSnapshot;
            audioHub.Pcm8kMonoPublished += onAudio;
            try
            {
                // Both subscriptions are already in place before the first snapshot is queued, so
                // no change made after this point is missed.
                socket.SendJson(calls.GetSnapshot());
                while (await socket.ReceiveAsync(ct) is { } frame)
                {
                    if (frame.Type == WebSocketMessageType.Binary)
                        uplink.AppendFrames(frame.Data, uplinkFrame, f => calls.PushUplinkPcm8kMono(MemoryMarshal.Cast<byte, short>(f.AsSpan())));
                }
            }
            finally
            {
                calls.SnapshotChanged -= onSnapshot;
                audioHub.Pcm8kMonoPublished -= onAudio;
            }
        }));

    /// <summary>
    /// Returns null for malformed JSON or for a request without terminal ids.
    /// </summary>
    private static WebShoutSessionRequest? TryParseShoutRequest(byte[] json)
    {
        try
        {
            var request = JsonSerializer.Deserialize<WebShoutSessionRequest>(json, JsonSerializerOptions.Web);
            return request.TerminalIds is null ? null : request;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static async Task RunAsync(HttpContext context, Func<SocketSession, CancellationToken, Task> run)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        var validator = context.RequestServices.GetRequiredService<JwtTokenValidator>();
        // A user already authenticated by the middleware is accepted. Otherwise the access_token
        // query value must validate.
        if (context.User.Identity?.IsAuthenticated != true
            && await validator.ValidateAsync(context.Request.Query["access_token"]).ConfigureAwait(false) is null)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }

        using var webSocket = await context.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
        var session = new SocketSession(webSocket);
        var ct = context.RequestAborted;
        // The send pump starts before the handler, so queued frames flow while the handler runs.
        // Both use the request-aborted token.
        var sending = session.PumpAsync(ct);
        try
        {
            await run(session, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
        }
        finally
        {
            await session.CloseAsync(sending).ConfigureAwait(false);
        }
    }

    /// <summary>单个连接：接收整帧；发送经队列串行（事件线程只入队）。</summary>
    private sealed class SocketSession(WebSocket socket)
    {
        /// <summary>
        /// Holds at most 256 queued frames; when full, the oldest is dropped. A slow client
        /// therefore loses old frames instead of blocking the caller, and TryWrite succeeds until
        /// the writer is completed.
        /// </summary>
        private readonly Channel<(WebSocketMessageType Type, byte[] Data)> _outgoing =
            Channel.CreateBounded<(WebSocketMessageType, byte[])>(
                new BoundedChannelOptions(256) { FullMode = BoundedChannelFullMode.DropOldest });

        public void SendJson<T>(T value) =>
            _outgoing.Writer.TryWrite((WebSocketMessageType.Text, JsonSerializer.SerializeToUtf8Bytes(value, JsonSerializerOptions.Web)));

        /// <summary>
        /// The samples are reinterpreted as raw bytes and copied, so the queued frame does not
        /// share the caller's array.
        /// </summary>
        public void SendPcm(short[] samples) =>
            _outgoing.Writer.TryWrite((WebSocketMessageType.Binary, MemoryMarshal.AsBytes(samples.AsSpan()).ToArray()));

        /// <summary>
        /// Collects fragments in 4096-byte chunks until EndOfMessage, so a message of any size
        /// arrives whole. Returns null on a close frame.
        /// </summary>
        public async Task<(WebSocketMessageType Type, byte[] Data)?> ReceiveAsync(CancellationToken ct)
        {
            using var message = new MemoryStream();
            var buffer = new byte[4096];
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer, ct).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                    return null;
                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                    return (result.MessageType, message.ToArray());
            }
        }

        public async Task PumpAsync(CancellationToken ct)
        {
            await foreach (var (type, data) in _outgoing.Reader.ReadAllAsync(ct).ConfigureAwait(false))
                await socket.SendAsync(data, type, true, ct).ConfigureAwait(false);
        }

        public async Task CloseAsync(Task sending)
        {
            // Completing the writer lets the pump drain and finish. The close handshake is sent
            // only if the socket is open or the peer's close has arrived.
            _outgoing.Writer.TryComplete();
            try
            {
                await sending.ConfigureAwait(false);
                if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
            {
            }
        }
    }
}
