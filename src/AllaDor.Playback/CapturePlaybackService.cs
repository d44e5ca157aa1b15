using AllaDor.Contracts.Models;
using AllaDor.Contracts.Playback;
using AllaDor.Contracts.Sip;
using AllaDor.Sip;

namespace AllaDor.Playback;

/// <summary>
/// 喊话采集：浏览器或调度台送来的 8 kHz 单声道 PCM 拼成 20 ms 帧，经 <see cref="ISipBroadcastCaller"/> 实时通话推给终端；
/// 喊话期间终端回传的上行音频（<see cref="ISipInboundAudioHub"/>）转给喊话端收听。
/// </summary>
public sealed class CapturePlaybackService : ICaptureService, IDisposable
{
    /// <summary>
    /// 320 bytes is 160 16-bit samples, which is 20 ms of 8 kHz mono audio. It must match the
    /// assembler's FrameBytes for one channel.
    /// </summary>
    private const int FrameBytes = 320;

    private readonly ISipBroadcastCaller _sipCaller;
    private readonly ISipInboundAudioHub _inboundAudioHub;
    private readonly Func<IReadOnlyList<Terminal>> _getTerminals;
    private readonly Func<IReadOnlyList<SipActiveRegistration>> _getRegistrations;
    private readonly object _sync = new();
    /// <summary>
    /// A single channel gives the assembler a 320-byte frame, the same size as _frame, which it
    /// fills on every callback.
    /// </summary>
    private readonly LivePcm8kFrameAssembler _frameAssembler = new(1);
    private readonly byte[] _frame = new byte[FrameBytes];
    private bool _capturing;
    /// <summary>
    /// Generation counter that every StopAsync bumps. StartAsync compares it across the await, so a
    /// stop that arrives while the call is connecting is detected.
    /// </summary>
    private int _stopCount;
    private IReadOnlyList<string> _currentTerminalIds = Array.Empty<string>();

    public CapturePlaybackService(
        ISipBroadcastCaller sipCaller,
        ISipInboundAudioHub inboundAudioHub,
        Func<IReadOnlyList<Terminal>> getTerminals,
        Func<IReadOnlyList<SipActiveRegistration>> getRegistrations)
    {
        _sipCaller = sipCaller;
        _inboundAudioHub = inboundAudioHub;
        _getTerminals = getTerminals;
        _getRegistrations = getRegistrations;
        // Subscribed for the service's lifetime. Only Dispose unsubscribes.
        _inboundAudioHub.Pcm8kMonoPublished += OnInboundPcm;
    }

    /// <summary>喊话期间终端回传的 8 kHz 单声道样本。</summary>
    public event Action<short[]>? TerminalPcm8kMonoReceived;

    public bool IsCapturing { get { lock (_sync) return _capturing; } }

    public IReadOnlyList<string> CurrentTerminalIds { get { lock (_sync) return _currentTerminalIds; } }

    /// <summary>向终端发起实时通话（首路接通即返回，其余后台继续接通）；接通前已被停止则挂断并抛出 <see cref="OperationCanceledException"/>。</summary>
    public async Task StartAsync(IReadOnlyList<string> terminalIds, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (terminalIds.Count == 0)
        {
            throw new InvalidOperationException("请至少选择一个终端。");
        }

        var resolved = SipBroadcastTargetResolver.Resolve(
            _getTerminals().Where(t => terminalIds.Contains(t.Id)),
            _getRegistrations());
        resolved.EnsureHasTargets("没有可呼叫的终端。SIP 配置只需下发一次；若从未配置过，请到「区域管理」点一次「自动配置 SIP 注册」。");

        int stopCount;
        // Snapshot taken before the await. Any StopAsync during CallAndTalkAsync makes the later
        // comparison fail.
        lock (_sync) stopCount = _stopCount;
        _sipCaller.PassthroughLiveGain();
        var result = await _sipCaller
            .CallAndTalkAsync(resolved.Targets, cancellationToken, hangupOthersFirst: true, returnWhenFirstConnected: true)
            .ConfigureAwait(false);
        if (!result.Success)
        {
            await _sipCaller.HangupLiveCallsAsync(cancellationToken).ConfigureAwait(false);
            throw new InvalidOperationException("喊话失败：" + string.Join("；", result.Failures));
        }

        lock (_sync)
        {
            // Equal counts mean no stop ran while connecting, so capture may begin.
            if (stopCount == _stopCount)
            {
                // Drops any partial frame left from an earlier session so it is not prepended to
                // new audio.
                _frameAssembler.Reset();
                _capturing = true;
                // Copied so that later changes to the caller's list do not alter the reported
                // terminals.
                _currentTerminalIds = terminalIds.ToArray();
                return;
            }
        }

        // 接通期间已被停止：挂断刚接通的实时通话。
        await _sipCaller.HangupLiveCallsAsync(CancellationToken.None).ConfigureAwait(false);
        throw new OperationCanceledException("喊话已停止。");
    }

    /// <summary>推入 16 bit 小端 PCM（8 kHz 单声道，任意长度）；凑满 20 ms 即送入实时通话。</summary>
    public void PushPcm8kMono(ReadOnlySpan<byte> pcm16le)
    {
        lock (_sync)
        {
            if (!_capturing)
            {
                return;
            }

            // Frames are pushed while the lock is held. Each frame is copied into a new array
            // because _frame is overwritten by the next one. BlockCopy keeps host byte order, so
            // little-endian input maps straight onto shorts on little-endian hosts.
            _frameAssembler.AppendFrames(pcm16le, _frame, frame =>
            {
                var samples = new short[FrameBytes / 2];
                Buffer.BlockCopy(frame, 0, samples, 0, FrameBytes);
                _sipCaller.PushLivePcm8kMono(samples);
            });
        }
    }

    /// <summary>结束喊话并挂断实时通话；未在喊话时不动其它实时线路。</summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        lock (_sync)
        {
            // Bumped even when not capturing, so a StartAsync still connecting will hang up and
            // throw instead of starting.
            _stopCount++;
            if (!_capturing)
            {
                return;
            }

            _capturing = false;
            _currentTerminalIds = Array.Empty<string>();
            _frameAssembler.Reset();
        }

        _sipCaller.PassthroughLiveGain();
        await _sipCaller.HangupLiveCallsAsync(cancellationToken).ConfigureAwait(false);
    }

    public void SetOutputLevel(int level1to9) => _sipCaller.SetLiveOutputLevel(level1to9);

    public void Dispose()
    {
        _inboundAudioHub.Pcm8kMonoPublished -= OnInboundPcm;
        try
        {
            // Blocks the disposing thread until the hangup finishes.
            StopAsync().GetAwaiter().GetResult();
        }
        catch
        {
            // ignore — 释放路径上挂断失败无法上抛。
        }
    }

    private void OnInboundPcm(short[] samples)
    {
        // Uplink audio outside a capture session is dropped.
        if (IsCapturing)
        {
            TerminalPcm8kMonoReceived?.Invoke(samples);
        }
    }
}
