/*
 * Relays the machine's own audio output to SIP terminals. WASAPI loopback capture fills a buffer,
 * which is resampled to 8 kHz 16-bit mono and sent in 320-byte frames to the SIP caller by a
 * background pump. It runs in one of two modes. Plain relay places calls at start and streams
 * until stopped. Follow mode keeps capture running and opens or hangs up calls as sound starts and
 * stops, driven by a 200 ms timer that reads the activity timestamp the pump writes. Task sessions
 * and preemption sit on top: terminals can be suspended and later re-invited. The local speaker is
 * muted or restored to match the relay state after every transition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.MediaFoundation;
using AllaDor.Contracts.Playback;
using AllaDor.Contracts.Sip;
using AllaDor.Sip;

namespace AllaDor.Playback;

/// <summary>
/// WASAPI Loopback + <see cref="ISipBroadcastCaller"/>（SIPSorcery 实时 PCM 推流）。
/// </summary>
public sealed class LoopbackRelayService : ILoopbackRelayService, IDisposable
{
    /// <summary>
    /// Shared collaborators. The SIP caller places calls and receives PCM; the two delegates are
    /// read again on every resolve, so terminal or registration changes apply to the next call.
    /// </summary>
    private readonly ISipBroadcastCaller _sipCaller;
    private readonly Func<IReadOnlyList<Contracts.Models.Terminal>> _getTerminals;
    private readonly Func<IReadOnlyList<SipActiveRegistration>> _getRegistrations;
    /// <summary>
    /// _sync guards the relay, follow, pause and session state. _captureSync guards the capture
    /// objects touched by the capture callback and the pump. Where both are held, _sync is taken
    /// first.
    /// </summary>
    private readonly object _sync = new();
    private readonly object _captureSync = new();

    /// <summary>
    /// Capture pipeline objects. They are created together in StartLoopbackCapture and cleared
    /// together in StopLoopbackCapture, always under _captureSync.
    /// </summary>
    private WasapiLoopbackCapture? _capture;
    private BufferedWaveProvider? _captureBuffer;
    private MediaFoundationResampler? _resampler;
    private IWaveProvider? _pcm8kProvider;
    private CancellationTokenSource? _pumpCts;
    private Task? _pumpTask;
    private bool _relaying;
    private bool _paused;
    /// <summary>
    /// Linear gain applied to outgoing samples. SetVolume stores level/10, so the default 0.8
    /// matches level 8.
    /// </summary>
    private float _volumeScale = 0.8f;
    private IReadOnlyList<string> _currentTerminalIds = Array.Empty<string>();
    /// <summary>
    /// Time of the last frame whose peak reached SilentPeakThreshold. It is written by the pump and
    /// read by IsSilent and TickFollow through Volatile.
    /// </summary>
    private long _lastAudioActivityTick = Environment.TickCount64;
    private readonly WindowsPlaybackMute _playbackMute = new();
    /// <summary>
    /// Terminal ids suspended by preemption, compared ordinally after trimming.
    /// </summary>
    private readonly HashSet<string> _preemptedTerminalIds = new(StringComparer.Ordinal);
    private const short SilentPeakThreshold = 64;
    private const long SilenceTimeoutMs = 1000;

    // --- 跟听模式 ---
    private System.Threading.Timer? _followTimer;
    /// <summary>
    /// Set to 1 while TickFollow runs, so overlapping timer callbacks return at once.
    /// </summary>
    private int _followGate;
    private bool _followMode;
    private bool _callActive;
    private long _lastCallAttemptTick;
    /// <summary>
    /// A frame counts as audio if a loud frame was seen within the last 300 ms. After that much
    /// quiet, TickFollow hangs up the follow call.
    /// </summary>
    private const long FollowAudioActiveWindowMs = 300;
    private const long FollowSilenceMs = 3000;
    private const long FollowCallRetryCooldownMs = 3000;

    /// <summary>跟听模式：通话接入回调（供编排层补录 Recording 终端行）。</summary>
    public Action? OnFollowCallStarted;
    /// <summary>跟听模式：通话结束回调（供编排层收尾 Recording 终端行）。</summary>
    public Action? OnFollowCallEnded;
    /// <summary>跟听模式：被动停止回调（如 Idle 超时），供编排层约简任务态。</summary>
    public Action? OnFollowStopped;
    /// <summary>
    /// The idle stop fires only when there is neither audio nor a call. For example, 120001 ms
    /// after the last loud frame with no call, TickFollow schedules StopAsync.
    /// </summary>
    private const long FollowIdleTimeoutMs = 120_000; // 跟听 idle 超时兜底：120s 无音频且无通话自动 StopAsync

    /// <summary>最近一次通话状态摘要（供编排层展示）。</summary>
    public string LastStatusDetail { get; private set; } = string.Empty;

    /// <summary>
    /// Stores the dependencies only. Capture and calls begin with StartAsync, StartFollowAsync or
    /// StartTaskRelayAsync.
    /// </summary>
    public LoopbackRelayService(
        ISipBroadcastCaller sipCaller,
        Func<IReadOnlyList<Contracts.Models.Terminal>> getTerminals,
        Func<IReadOnlyList<SipActiveRegistration>> getRegistrations)
    {
        _sipCaller = sipCaller;
        _getTerminals = getTerminals;
        _getRegistrations = getRegistrations;
    }

    public bool IsRelaying { get { lock (_sync) return _relaying; } }

    public bool IsPaused { get { lock (_sync) return _paused; } }

    /// <summary>
    /// True only while relaying and not paused, once more than 1000 ms have passed since a frame
    /// peaked at 64 or more. Frames that were not sent still refresh the timestamp, because it is
    /// written before the pause and call checks in the pump.
    /// </summary>
    public bool IsSilent
    {
        get
        {
            lock (_sync)
            {
                return _relaying
                    && !_paused
                    && Environment.TickCount64 - Volatile.Read(ref _lastAudioActivityTick) > SilenceTimeoutMs;
            }
        }
    }

    public IReadOnlyList<string> CurrentTerminalIds { get { lock (_sync) return _currentTerminalIds; } }

    /// <summary>
    /// Starts a plain relay to the given terminals. Any previous relay is stopped first, even when
    /// the list is empty and the call then throws.
    /// </summary>
    public async Task StartAsync(IReadOnlyList<string> terminalIds, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await StopAsync(cancellationToken).ConfigureAwait(false);

        if (terminalIds.Count == 0)
        {
            throw new InvalidOperationException("请至少选择一个终端。");
        }

        // Marks the start of the steps timed by LoopbackStartDiag.
        var diag = new LoopbackStartDiag($"startAsync terminals={terminalIds.Count}");
        // The speaker is muted before capture begins, and the 40 ms delay gives the mute time to
        // settle before capture starts. If capture fails to start, the mute is undone.
        _playbackMute.EnsureMuted();
        diag.Mark("speakerMute");

        try
        {
            await Task.Delay(40, cancellationToken).ConfigureAwait(false);
            diag.Mark("muteSettle40ms");
            StartLoopbackCapture(diag);
        }
        catch
        {
            _playbackMute.Restore();
            throw;
        }

        // The relay state is set before SIP calls are placed. With _callActive already true, the
        // pump sends silence-padded frames while calls are still connecting.
        lock (_sync)
        {
            _followMode = false;
            _callActive = true;
            _relaying = true;
            _paused = false;
            _currentTerminalIds = terminalIds.ToArray();
        }

        SyncSpeakerMute();
        diag.Mark("captureReady");

        try
        {
            // 首个通话接通即返回，其余终端在后台继续接通。
            await StartTalkSessionAsync(terminalIds, cancellationToken, returnWhenFirstConnected: true).ConfigureAwait(false);
            diag.Mark("sipFirstReady");
        }
        catch
        {
            // If the SIP start fails, capture is torn down and the flags reset, so the speaker
            // mute is lifted before the exception propagates.
            StopLoopbackCapture();
            lock (_sync)
            {
                _relaying = false;
                _callActive = false;
                _currentTerminalIds = Array.Empty<string>();
            }

            SyncSpeakerMute();
            throw;
        }

        diag.End();
    }

    /// <summary>
    /// Only sets the flag. The pump keeps reading and assembling frames but stops pushing them, and
    /// the speaker is restored.
    /// </summary>
    public Task PauseAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_sync)
        {
            _paused = true;
        }

        SyncSpeakerMute();
        return Task.CompletedTask;
    }

    public Task ResumeAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_sync)
        {
            _paused = false;
        }

        SyncSpeakerMute();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The level is clamped to the gain range and then divided by 10. For example, level 5 gives
    /// 0.5 and halves each sample in the pump.
    /// </summary>
    public void SetVolume(int level)
    {
        var normalized = Math.Clamp(level, BroadcastPlaybackGain.MinLevel, BroadcastPlaybackGain.MaxLevel);
        lock (_sync)
        {
            _volumeScale = normalized / 10f;
        }
    }

    /// <summary>
    /// Resolves the selected ids to SIP targets and calls them, hanging up other calls first. It
    /// writes a status summary to LastStatusDetail.
    /// </summary>
    private async Task StartTalkSessionAsync(
        IReadOnlyList<string> terminalIds,
        CancellationToken cancellationToken,
        bool returnWhenFirstConnected = false)
    {
        // Only terminals whose Id appears in terminalIds are passed to the resolver.
        var resolved = SipBroadcastTargetResolver.Resolve(
            _getTerminals().Where(t => terminalIds.Contains(t.Id)),
            _getRegistrations());

        // The resolver result is given the message to report when no target resolves.
        resolved.EnsureHasTargets("没有可呼叫的终端。SIP 配置只需下发一次；若从未配置过，请到「区域管理」点一次「自动配置 SIP 注册」。");

        var result = await _sipCaller
            .CallAndTalkAsync(resolved.Targets, cancellationToken, hangupOthersFirst: true, returnWhenFirstConnected)
            .ConfigureAwait(false);

        if (result.Success)
        {
            var summary = result.FormatConnectedSummary("本机播放已接通");
            // With early return, a partial result gets a suffix. For example, 1 of 5 connected
            // reads as the summary plus "others connecting".
            if (returnWhenFirstConnected && result.ConnectedCount > 0 && result.ConnectedCount < result.RequestedCount)
            {
                summary += "，其余接通中";
            }

            LastStatusDetail = summary;
        }
        else
        {
            LastStatusDetail = "本机播放失败：" + string.Join("；", result.Failures);
        }

        // A failed call hangs up every call and throws with the failure text, so callers see the
        // same message as LastStatusDetail.
        if (!result.Success)
        {
            // 呼叫失败时挂断全部通话，释放 RTP 资源。
            await _sipCaller.HangupAllAsync().ConfigureAwait(false);
            throw new InvalidOperationException(LastStatusDetail);
        }

        // Terminals the resolver could not target are counted in the status and do not make the
        // call fail.
        if (resolved.MissingErrors.Count > 0)
        {
            LastStatusDetail += $"；跳过未注册 {resolved.MissingErrors.Count} 台";
        }
    }

    /// <summary>
    /// Builds the capture, buffer and resampler chain, then starts the pump. Nested locking keeps
    /// the chain and the pump state changing together for readers of either lock.
    /// </summary>
    private void StartLoopbackCapture(LoopbackStartDiag? diag = null)
    {
        CancellationToken token;

        lock (_sync)
        {
            lock (_captureSync)
            {
                _capture = new WasapiLoopbackCapture();
                diag?.Mark("wasapiNew");
                var captureFormat = _capture.WaveFormat;
                // Holds up to 3 s of captured audio. When the pump falls behind, overflowing input
                // is discarded instead of raising an error.
                _captureBuffer = new BufferedWaveProvider(captureFormat)
                {
                    DiscardOnBufferOverflow = true,
                    BufferDuration = TimeSpan.FromSeconds(3)
                };
                diag?.Mark($"buffer fmt={captureFormat}");

                // Converts whatever format the device captures to 8000 Hz, 16-bit, mono. At that
                // rate, one 320-byte read is 160 samples, or 20 ms.
                _resampler = new MediaFoundationResampler(_captureBuffer, new WaveFormat(8000, 16, 1))
                {
                    ResamplerQuality = 60
                };
                diag?.Mark("mfResampler");

                _pcm8kProvider = _resampler;
                // The handler is attached before StartRecording so the first captured block
                // reaches the buffer.
                _capture.DataAvailable += OnDataAvailable;
                _capture.StartRecording();
                diag?.Mark("wasapiStartRecording");
            }

            // Resets the frame and priming state so a new capture never emits leftovers or skips
            // the fade-in.
            _frameAssembler.Reset();
            _sourcePrimed = false;
            _firstRealFrame = true;
            Volatile.Write(ref _lastAudioActivityTick, Environment.TickCount64);
            _pumpCts = new CancellationTokenSource();
            token = _pumpCts.Token;
            // The pump gets its own token. StopLoopbackCapture cancels it through _pumpCts.
            _pumpTask = Task.Run(() => RunPumpLoopAsync(token));
            diag?.Mark("pumpStarted");
        }
    }

    /// <summary>
    /// Runs on the capture thread. It takes _captureSync so it never writes into a buffer that
    /// StopLoopbackCapture is clearing, and does nothing once the buffer is null.
    /// </summary>
    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        lock (_captureSync)
        {
            _captureBuffer?.AddSamples(e.Buffer, 0, e.BytesRecorded);
        }
    }

    /// <summary>
    /// Stops the pump first, then tears down capture. Safe to call when nothing is running, since
    /// every step tolerates null fields.
    /// </summary>
    private void StopLoopbackCapture()
    {
        var stopDiag = new LoopbackStartDiag("stopCapture");
        CancellationTokenSource? localCts;
        Task? localTask;

        // Detaches the pump under the lock so a concurrent start or stop cannot cancel or wait on
        // the same task twice.
        lock (_sync)
        {
            localCts = _pumpCts;
            localTask = _pumpTask;
            _pumpCts = null;
            _pumpTask = null;
        }

        try
        {
            localCts?.Cancel();
        }
        catch
        {
            // ignore
        }

        if (localTask is not null)
        {
            try
            {
                // Waits at most 250 ms for the pump. If it is still running, the pump's null check
                // of _pcm8kProvider under _captureSync stops it from reading the resampler after
                // it is disposed below.
                localTask.Wait(TimeSpan.FromMilliseconds(250));
            }
            catch
            {
                // ignore
            }
        }

        stopDiag.Mark(localTask is null ? "pumpSkip" : "pumpJoin");
        localCts?.Dispose();

        lock (_sync)
        {
            lock (_captureSync)
            {
                if (_capture is not null)
                {
                    // Unhooking before StopRecording keeps late DataAvailable callbacks from
                    // running during teardown.
                    _capture.DataAvailable -= OnDataAvailable;
                    try
                    {
                        _capture.StopRecording();
                    }
                    catch
                    {
                        // ignore — 采集可能已停止。
                    }

                    _capture.Dispose();
                    _capture = null;
                }

                stopDiag.Mark("wasapiDisposed");
                _resampler?.Dispose();
                _resampler = null;
                _pcm8kProvider = null;
                _captureBuffer = null;
                stopDiag.Mark("resamplerDisposed");
            }

            _frameAssembler.Reset();
            _sourcePrimed = false;
            _firstRealFrame = true;
        }

        stopDiag.End();
    }

    /// <summary>
    /// Blocks on StopAsync, so capture, calls and speaker mute are wound down; failures are
    /// swallowed.
    /// </summary>
    public void Dispose()
    {
        try
        {
            StopAsync().GetAwaiter().GetResult();
        }
        catch
        {
            // ignore — 释放路径上 StopAsync 失败允许，无法上抛。
        }
    }

    // --- 跟听模式：采集常开；检测到声音时建立通话，无声时挂断。 ---

    /// <summary>当前是否处于跟听模式。</summary>
    public bool IsFollowing { get { lock (_sync) return _followMode; } }

    /// <summary>跟听模式下当前是否有通话在连接中。</summary>
    public bool IsCallActive { get { lock (_sync) return _callActive; } }

    /// <summary>开启跟听：采集常开，有声时建立通话、无声时挂断。启动只开始采集，**不立即建立通话**。</summary>
    public async Task StartFollowAsync(IReadOnlyList<string> terminalIds, CancellationToken cancellationToken = default)
    {
        // Stops any current relay before starting follow mode, so follow never overlaps a plain
        // relay.
        cancellationToken.ThrowIfCancellationRequested();
        await StopAsync(cancellationToken).ConfigureAwait(false);
        await StartFollowForTaskAsync(terminalIds, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>跟听启动（由 <see cref="StartTaskRelayAsync"/> 或 <see cref="StartFollowAsync"/> 调用，调用前已停止原播放）。</summary>
    private Task StartFollowForTaskAsync(IReadOnlyList<string> terminalIds, CancellationToken cancellationToken = default)
    {
        // Starts capture only. No call is placed until TickFollow sees audio.
        cancellationToken.ThrowIfCancellationRequested();
        if (terminalIds.Count == 0)
        {
            throw new InvalidOperationException("请至少选择一个终端。");
        }

        StartLoopbackCapture();

        lock (_sync)
        {
            _followMode = true;
            _callActive = false;
            _relaying = true;
            _paused = false;
            _currentTerminalIds = terminalIds.ToArray();
            // The timer first fires after 200 ms and then every 200 ms. It is disposed by
            // StopAsync or TeardownRelayStateWithoutSipHangup.
            _followTimer = new System.Threading.Timer(_ => TickFollow(), null, dueTime: 200, period: 200);
        }

        Volatile.Write(ref _lastAudioActivityTick, Environment.TickCount64);
        return Task.CompletedTask;
    }

    /// <summary>跟听状态检查（约 200ms 一次，<see cref="_followGate"/> 防重入）。</summary>
    private void TickFollow()
    {
        // Exchange returns the previous value, so only the callback that turned 0 into 1 proceeds;
        // the finally resets it.
        if (Interlocked.Exchange(ref _followGate, 1) != 0)
        {
            return;
        }

        try
        {
            bool follow, call;
            lock (_sync)
            {
                follow = _followMode;
                call = _callActive;
            }

            if (!follow)
            {
                return;
            }

            var now = Environment.TickCount64;
            // hasAudio uses the 300 ms window. For example, a loud frame 250 ms ago counts as
            // audio, but one 350 ms ago does not.
            var hasAudio = now - Volatile.Read(ref _lastAudioActivityTick) < FollowAudioActiveWindowMs;

            if (hasAudio && !call)
            {
                // Call setup and hangup are not awaited, so the gate only covers this decision.
                // Repeat attempts are stopped by _callActive and the retry cooldown.
                _ = BeginFollowCallAsync();
            }
            else if (!hasAudio && call)
            {
                _ = EndFollowCallAsync();
            }
            else if (!hasAudio && !call && now - Volatile.Read(ref _lastAudioActivityTick) > FollowIdleTimeoutMs)
            {
                // Idle 超时：120s 内无音频且无通话，被动停止跟听。
                _ = StopFollowIdleAsync();
            }
        }
        finally
        {
            Interlocked.Exchange(ref _followGate, 0);
        }
    }

    /// <summary>
    /// Places a follow call to the terminals that are not preempted. Its checks under _sync make it
    /// a no-op when follow mode has ended, a call is already active, or the last attempt was under
    /// 3000 ms ago.
    /// </summary>
    private async Task BeginFollowCallAsync()
    {
        IReadOnlyList<string> ids;
        lock (_sync)
        {
            if (!_followMode || _callActive)
            {
                return;
            }

            var now = Environment.TickCount64;
            if (now - Volatile.Read(ref _lastCallAttemptTick) < FollowCallRetryCooldownMs)
            {
                return;
            }

            // The attempt time is recorded before the call. A failed attempt at t therefore blocks
            // further attempts until t+3000 ms.
            Volatile.Write(ref _lastCallAttemptTick, now);
            ids = ActiveTerminalIdsForCalls();
            if (ids.Count == 0)
            {
                return;
            }

            // 先置位，防止重入。
            _callActive = true;
        }

        try
        {
            await StartTalkSessionAsync(ids, CancellationToken.None, returnWhenFirstConnected: false)
                .ConfigureAwait(false);
            // Re-arms the fade-in so the first real frame of this call ramps up.
            _firstRealFrame = true; // 每次接通的首个真实帧淡入
            SyncSpeakerMute();
            NotifyFollowCallStarted();
        }
        catch
        {
            // On failure the flag is cleared so a later tick can retry after the cooldown; the
            // exception is swallowed.
            lock (_sync)
            {
                _callActive = false;
            }

            SyncSpeakerMute();
        }
    }

    /// <summary>
    /// Clears _callActive before hanging up, so ticks during the hangup do not start another end or
    /// a new call too early.
    /// </summary>
    private async Task EndFollowCallAsync()
    {
        lock (_sync)
        {
            if (!_followMode || !_callActive)
            {
                return;
            }

            _callActive = false;
        }

        try
        {
            await _sipCaller.HangupLiveCallsAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
            // ignore
        }

        SyncSpeakerMute();
        NotifyFollowCallEnded();
    }

    /// <summary>Idle 超时：跟听 120s 无音频且无通话时调用 StopAsync 停止。</summary>
    private async Task StopFollowIdleAsync()
    {
        try
        {
            await StopAsync().ConfigureAwait(false);
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Callbacks run on the caller's thread; their exceptions are swallowed so they cannot disturb
    /// relay state.
    /// </summary>
    private void NotifyFollowCallStarted()
    {
        try { OnFollowCallStarted?.Invoke(); } catch { }
    }

    private void NotifyFollowCallEnded()
    {
        try { OnFollowCallEnded?.Invoke(); } catch { }
    }

    private void NotifyFollowStopped()
    {
        try { OnFollowStopped?.Invoke(); } catch { }
    }

    /// <summary>
    /// Mutes the speaker whenever audio is being sent: relaying, not paused, and in follow mode
    /// only while a call is active. Otherwise the speaker is restored, so an idle follow session
    /// plays locally.
    /// </summary>
    private void SyncSpeakerMute()
    {
        bool mute;
        lock (_sync)
        {
            mute = _relaying && !_paused && (_followMode ? _callActive : true);
        }

        if (mute)
        {
            _playbackMute.EnsureMuted();
        }
        else
        {
            _playbackMute.Restore();
        }
    }

    // --- 任务会话绑定、换组单台抢播 ---

    /// <summary>当前绑定的任务会话 Id。</summary>
    public string? ActiveTaskSessionId { get { lock (_sync) return _activeTaskSessionId; } }

    /// <summary>是否属于指定会话，且仍在播放、跟听或被抢播挂起。</summary>
    public bool HasActiveSession(string taskSessionId)
    {
        // Ids are matched after trimming, ordinally. A session that only has preempted terminals
        // left still counts as active.
        if (string.IsNullOrWhiteSpace(taskSessionId))
        {
            return false;
        }

        var trimmed = taskSessionId.Trim();
        lock (_sync)
        {
            if (!string.Equals(_activeTaskSessionId, trimmed, StringComparison.Ordinal))
            {
                return false;
            }

            return _relaying || _followMode || _preemptedTerminalIds.Count > 0;
        }
    }

    /// <summary>指定会话是否因被抢播而挂起。</summary>
    public bool IsSessionPreemptSuspended(string taskSessionId)
        => !string.IsNullOrWhiteSpace(taskSessionId)
           && string.Equals(_activeTaskSessionId, taskSessionId.Trim(), StringComparison.Ordinal)
           && Volatile.Read(ref _preemptSuspended) != 0;

    // --- 任务会话与抢播状态 ---
    private string? _activeTaskSessionId;
    /// <summary>
    /// 1 while any terminal of the session is suspended by preemption, read and written with
    /// Interlocked or Volatile.
    /// </summary>
    private int _preemptSuspended;
    /// <summary>
    /// Priming gate state for the resampler reads, recomputed each tick by LoopbackSourceReadGate.
    /// </summary>
    private bool _sourcePrimed;
    /// <summary>
    /// Set when a call starts and cleared after the first real frame sent in a call, which is the
    /// frame that gets the fade-in.
    /// </summary>
    private bool _firstRealFrame;
    private readonly LivePcm8kFrameAssembler _frameAssembler = new(1);

    /// <summary>按任务会话启动转播或跟听；先复位原采集状态，不挂断 SIP 通话。</summary>
    public async Task StartTaskRelayAsync(
        string taskSessionId,
        IReadOnlyList<string> terminalIds,
        bool followMode,
        CancellationToken cancellationToken = default)
    {
        // Binds the session id and clears preemption before teardown. Existing SIP calls are not
        // hung up here; a plain relay start later hangs up others as part of calling.
        if (string.IsNullOrWhiteSpace(taskSessionId))
        {
            throw new ArgumentException("任务 Id 不能为空。", nameof(taskSessionId));
        }

        lock (_sync)
        {
            _activeTaskSessionId = taskSessionId.Trim();
            _preemptedTerminalIds.Clear();
            Interlocked.Exchange(ref _preemptSuspended, 0);
        }

        var startDiag = new LoopbackStartDiag(
            $"startTask session={taskSessionId.Trim()} follow={followMode} terminals={terminalIds.Count}");
        TeardownRelayStateWithoutSipHangup();
        startDiag.Mark("teardown");

        if (followMode)
        {
            await StartFollowForTaskAsync(terminalIds, cancellationToken).ConfigureAwait(false);
            startDiag.Mark("followStarted");
        }
        else
        {
            await StartRelayForTaskAsync(terminalIds, cancellationToken, startDiag).ConfigureAwait(false);
        }

        startDiag.End();
    }

    /// <summary>
    /// Same sequence as StartAsync without the initial StopAsync. The caller has already torn down
    /// capture without hanging up calls.
    /// </summary>
    private async Task StartRelayForTaskAsync(IReadOnlyList<string> terminalIds, CancellationToken cancellationToken, LoopbackStartDiag diag)
    {
        if (terminalIds.Count == 0)
        {
            throw new InvalidOperationException("请至少选择一个终端。");
        }

        _playbackMute.EnsureMuted();
        diag.Mark("speakerMute");

        try
        {
            await Task.Delay(40, cancellationToken).ConfigureAwait(false);
            diag.Mark("muteSettle40ms");
            StartLoopbackCapture(diag);
        }
        catch
        {
            _playbackMute.Restore();
            throw;
        }

        lock (_sync)
        {
            _followMode = false;
            _callActive = true;
            _relaying = true;
            _paused = false;
            _currentTerminalIds = terminalIds.ToArray();
        }

        SyncSpeakerMute();
        diag.Mark("captureReady");

        try
        {
            // 首个通话接通即返回，其余终端在后台继续接通。
            await StartTalkSessionAsync(terminalIds, cancellationToken, returnWhenFirstConnected: true).ConfigureAwait(false);
            diag.Mark("sipFirstReady");
        }
        catch
        {
            StopLoopbackCapture();
            lock (_sync)
            {
                _relaying = false;
                _callActive = false;
                _currentTerminalIds = Array.Empty<string>();
            }

            SyncSpeakerMute();
            throw;
        }

        diag.Mark("stateReady");
    }

    /// <summary>仅在 <paramref name="taskSessionId"/> 为当前会话时停止播放；其它会话忽略。</summary>
    public async Task StopSessionAsync(string? taskSessionId, CancellationToken cancellationToken = default)
    {
        // Ids that do not match the bound session are ignored. Only a match clears session and
        // preemption state and runs the full StopAsync.
        if (string.IsNullOrWhiteSpace(taskSessionId))
        {
            return;
        }

        if (!string.Equals(_activeTaskSessionId, taskSessionId.Trim(), StringComparison.Ordinal))
        {
            return;
        }

        lock (_sync)
        {
            _activeTaskSessionId = null;
            _preemptedTerminalIds.Clear();
            Interlocked.Exchange(ref _preemptSuspended, 0);
        }

        await StopAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>被抢播时暂停指定终端的推流，会话保留以便恢复。</summary>
    public async Task SuspendSessionForPreemptionAsync(
        string taskSessionId,
        IReadOnlyList<string> terminalIds,
        CancellationToken cancellationToken = default,
        bool sipDialogVacate = false)
    {
        // Suspends the listed terminals if they belong to the bound session. Empty lists, blank
        // ids or another session return without change.
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(taskSessionId) || terminalIds.Count == 0)
        {
            return;
        }

        if (!string.Equals(_activeTaskSessionId, taskSessionId.Trim(), StringComparison.Ordinal))
        {
            return;
        }

        // The flag is set before the SIP pause so IsSessionPreemptSuspended reports true while the
        // pause is in progress.
        Interlocked.Exchange(ref _preemptSuspended, 1);
        lock (_sync)
        {
            foreach (var id in terminalIds)
            {
                if (!string.IsNullOrWhiteSpace(id))
                {
                    _preemptedTerminalIds.Add(id.Trim());
                }
            }
        }

        // Only terminals with a non-blank SIP extension can be paused; others are only recorded as
        // preempted.
        var extensions = ResolveExtensions(terminalIds);
        if (extensions.Length > 0)
        {
            await _sipCaller.PauseLiveExtensionsForPreemptionAsync(extensions, cancellationToken).ConfigureAwait(false);
        }

        // If no other terminal of the session keeps a live call, the relay is marked idle and
        // paused so the speaker is restored. For example, with current terminals {A,B} and A
        // preempted, B's live call keeps the relay active.
        lock (_sync)
        {
            if (!HasActiveLiveCallsForCurrentSession())
            {
                _callActive = false;
                _paused = true;
            }
        }

        SyncSpeakerMute();
    }

    /// <summary>抢播结束后恢复指定终端的推流；没有活动通话的分机重新呼叫。</summary>
    public async Task<bool> TryReconnectPreemptedSessionAsync(
        string taskSessionId,
        IReadOnlyList<string> terminalIds,
        CancellationToken cancellationToken = default)
    {
        // Resumes only ids that were both requested and recorded as preempted. It returns false
        // with state unchanged when none qualify, none resolve, or a re-invite fails or throws.
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(taskSessionId) || terminalIds.Count == 0)
        {
            return false;
        }

        if (!string.Equals(_activeTaskSessionId, taskSessionId.Trim(), StringComparison.Ordinal))
        {
            return false;
        }

        string[] playable;
        lock (_sync)
        {
            playable = terminalIds
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id.Trim())
                .Where(id => _preemptedTerminalIds.Contains(id))
                .ToArray();
        }

        if (playable.Length == 0)
        {
            return false;
        }

        var resolved = SipBroadcastTargetResolver.Resolve(
            _getTerminals().Where(t => playable.Contains(t.Id)).ToList(),
            _getRegistrations());

        if (resolved.Targets.Count == 0)
        {
            return false;
        }

        var extensions = resolved.Targets.Select(t => t.Extension).ToArray();
        // Extensions without a live call are re-invited without hanging up the others. Extensions
        // still live only need the resume below.
        var needInvite = extensions.Where(ext => !_sipCaller.AnyLiveExtensionsActive(new[] { ext })).ToArray();
        if (needInvite.Length > 0)
        {
            var inviteTargets = resolved.Targets
                .Where(t => needInvite.Contains(t.Extension, StringComparer.Ordinal))
                .ToList();
            bool inviteOk;
            try
            {
                var inviteResult = await _sipCaller
                    .CallAndTalkAsync(
                        inviteTargets,
                        cancellationToken,
                        hangupOthersFirst: false,
                        returnWhenFirstConnected: false)
                    .ConfigureAwait(false);

                inviteOk = inviteResult.Success;
            }
            catch
            {
                return false;
            }

            if (!inviteOk)
            {
                return false;
            }
        }

        // Every resolved extension is resumed, including the ones just re-invited.
        await _sipCaller.ResumeLiveExtensionsFromPreemptionAsync(extensions, cancellationToken).ConfigureAwait(false);

        lock (_sync)
        {
            foreach (var id in playable)
            {
                _preemptedTerminalIds.Remove(id);
            }

            // The suspended flag is cleared only when the set is empty. For example, with {A,B}
            // preempted and A reconnected, B stays and the flag stays 1.
            if (_preemptedTerminalIds.Count == 0)
            {
                Interlocked.Exchange(ref _preemptSuspended, 0);
            }

            _callActive = true;
            _paused = false;
        }

        SyncSpeakerMute();
        if (_followMode)
        {
            NotifyFollowCallStarted();
        }

        return true;
    }

    /// <summary>
    /// Maps terminal ids to trimmed, non-blank SIP extensions; terminals without an extension are
    /// dropped.
    /// </summary>
    private string[] ResolveExtensions(IReadOnlyList<string> terminalIds) =>
        _getTerminals()
            .Where(t => terminalIds.Contains(t.Id))
            .Select(t => t.SipExtension)
            .Where(ext => !string.IsNullOrWhiteSpace(ext))
            .Select(ext => ext.Trim())
            .ToArray();

    /// <summary>
    /// Called under _sync. It checks whether any non-preempted current terminal has a live call on
    /// its extension, and returns false when none remain or none has an extension.
    /// </summary>
    private bool HasActiveLiveCallsForCurrentSession()
    {
        var allowedIds = _currentTerminalIds.Where(id => !_preemptedTerminalIds.Contains(id)).ToHashSet(StringComparer.Ordinal);
        if (allowedIds.Count == 0)
        {
            return false;
        }

        var extensions = _getTerminals()
            .Where(t => allowedIds.Contains(t.Id))
            .Select(t => t.SipExtension)
            .Where(ext => !string.IsNullOrWhiteSpace(ext))
            .Select(ext => ext.Trim())
            .ToHashSet(StringComparer.Ordinal);

        return extensions.Count > 0 && _sipCaller.AnyLiveExtensionsActive(extensions);
    }

    /// <summary>
    /// Current terminals minus preempted ones, copied under the lock, so follow calls skip
    /// suspended terminals.
    /// </summary>
    internal IReadOnlyList<string> ActiveTerminalIdsForCalls()
    {
        lock (_sync)
        {
            return _currentTerminalIds.Where(id => !_preemptedTerminalIds.Contains(id)).ToArray();
        }
    }

    /// <summary>
    /// Paces frames against a stopwatch deadline rather than fixed sleeps, so time spent sending
    /// does not add drift. The first frame is due 40 ms after start, and each later deadline comes
    /// from LivePcmPumpClock.AdvanceAfterSend.
    /// </summary>
    private async Task RunPumpLoopAsync(CancellationToken cancellationToken)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var nextDue = TimeSpan.FromMilliseconds(40);
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var wait = nextDue - clock.Elapsed;
                if (wait > TimeSpan.Zero)
                {
                    await Task.Delay(wait, cancellationToken).ConfigureAwait(false);
                }

                // Checked again after the delay so no frame is pushed once stop has cancelled the
                // token.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                PumpOneCadenceFrame();
                nextDue = LivePcmPumpClock.AdvanceAfterSend(nextDue, clock.Elapsed, LivePcmPumpClock.FramePeriod);
            }
        }
        catch (OperationCanceledException)
        {
            // 停止路径：CancellationTokenSource.Cancel；始终是预期关闭。
        }
        catch
        {
            // 其它异常吞掉，后台泵任务不上抛。
        }
    }

    /// <summary>
    /// Rents pooled buffers for one tick. The pool may hand out larger arrays, and only the first
    /// 320 bytes are used. Exceptions are swallowed so one bad frame does not end the loop.
    /// </summary>
    private void PumpOneCadenceFrame()
    {
        var readBuffer = System.Buffers.ArrayPool<byte>.Shared.Rent(320);
        var frameBuffer = System.Buffers.ArrayPool<byte>.Shared.Rent(320);
        try
        {
            _ = TryPumpOneFrame(readBuffer, frameBuffer);
        }
        catch
        {
            // ignore
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(readBuffer);
            System.Buffers.ArrayPool<byte>.Shared.Return(frameBuffer);
        }
    }

    /// <summary>
    /// Produces at most one 20 ms frame per tick. Flags are read under _sync and buffer state under
    /// _captureSync, never nested, so the capture callback is blocked only briefly.
    /// </summary>
    private bool TryPumpOneFrame(byte[] readBuffer, byte[] frameBuffer)
    {
        float volume;
        bool call, paused;
        TimeSpan buffered;
        bool hasProvider;

        lock (_sync)
        {
            if (!_relaying)
            {
                return false;
            }

            call = _callActive;
            paused = _paused;
            volume = _volumeScale;
        }

        lock (_captureSync)
        {
            buffered = _captureBuffer?.BufferedDuration ?? TimeSpan.Zero;
            hasProvider = _pcm8kProvider is not null;
        }

        if (!hasProvider)
        {
            return false;
        }

        // The resampler is read only when the gate allows it for the current buffered duration and
        // priming state.
        _sourcePrimed = LoopbackSourceReadGate.ShouldPrime(_sourcePrimed, buffered);

        if (LoopbackSourceReadGate.CanReadResampler(_sourcePrimed, buffered))
        {
            int read;
            lock (_captureSync)
            {
                if (_pcm8kProvider is null)
                {
                    return false;
                }

                read = _pcm8kProvider.Read(readBuffer, 0, 320);
            }

            if (read > 0)
            {
                _frameAssembler.Append(readBuffer.AsSpan(0, read));
            }
        }

        // Real frames are taken only once primed. Partial reads stay in the assembler until 320
        // bytes are available.
        var haveFrame = _sourcePrimed && _frameAssembler.TryTakeFrame(frameBuffer);
        var realFrameEmitted = haveFrame;

        // 有真实帧即发；无帧且通话接通时填充静音帧（160 采样），保持发送节拍。
        if (!haveFrame && call)
        {
            haveFrame = _frameAssembler.TryTakeOrPadSilence(frameBuffer);
            if (!haveFrame)
            {
                frameBuffer.AsSpan(0, 320).Clear();
                haveFrame = true;
            }
        }

        var isFirstFrameAfterCall = realFrameEmitted && _firstRealFrame;
        if (isFirstFrameAfterCall && call)
        {
            _firstRealFrame = false;
        }

        if (!haveFrame)
        {
            return false;
        }

        // Decodes each 16-bit little-endian sample and tracks the largest magnitude. Negation
        // happens in int, so bytes 0x00,0x80 decode to -32768 and give a magnitude of 32768
        // without overflow.
        var peak = 0;
        for (var i = 0; i < 320; i += 2)
        {
            var sample = unchecked((short)(frameBuffer[i] | (frameBuffer[i + 1] << 8)));
            var magnitude = sample < 0 ? -sample : sample;
            if (magnitude > peak)
            {
                peak = magnitude;
            }
        }

        if (peak >= SilentPeakThreshold)
        {
            Volatile.Write(ref _lastAudioActivityTick, Environment.TickCount64);
        }

        // Paused or call-less frames stop here after updating the activity time, which is what
        // lets follow mode notice sound before any call exists.
        if (paused || !call)
        {
            return true;
        }

        var samples = new short[160];
        Buffer.BlockCopy(frameBuffer, 0, samples, 0, 320);
        if (isFirstFrameAfterCall)
        {
            LivePcmFrameFadeIn.Apply(samples);
        }

        // Scaling truncates toward zero. At 0.5, a sample of -1001 becomes -500. At 1.0 the loop
        // is skipped.
        if (volume < 0.999f)
        {
            for (var i = 0; i < samples.Length; i++)
            {
                samples[i] = (short)(samples[i] * volume);
            }
        }

        _sipCaller.PushLivePcm8kMono(samples);
        return true;
    }

    /// <summary>停止采集并复位转播状态，不挂断 SIP 通话。</summary>
    private void TeardownRelayStateWithoutSipHangup()
    {
        // Ends follow mode and capture and lifts the mute, but keeps SIP calls and session
        // bindings. It is used before starting a new task relay.
        lock (_sync)
        {
            _followMode = false;
            _callActive = false;
            _followTimer?.Dispose();
            _followTimer = null;
        }

        StopLoopbackCapture();
        lock (_sync)
        {
            _relaying = false;
            _paused = false;
        }

        SyncSpeakerMute();
    }

    /// <summary>
    /// Full stop: timer, capture and live SIP calls end, and all relay, session and preemption
    /// state is reset. The cancellation check only applies before any teardown.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var stopDiag = new LoopbackStartDiag("stop");
        bool wasFollow;
        lock (_sync)
        {
            wasFollow = _followMode;
            _followMode = false;
            _callActive = false;
            _followTimer?.Dispose();
            _followTimer = null;
        }

        StopLoopbackCapture();
        stopDiag.Mark("stopCapture");
        try
        {
            // A hangup failure or cancellation still runs the finally and then propagates, so
            // NotifyFollowStopped is reached only after a successful hangup.
            await _sipCaller.HangupLiveCallsAsync(cancellationToken).ConfigureAwait(false);
            stopDiag.Mark("hangupLive");
        }
        finally
        {
            // 采集已停：挂断失败或被取消也复位状态并恢复扬声器。
            lock (_sync)
            {
                _relaying = false;
                _paused = false;
                _currentTerminalIds = Array.Empty<string>();
                _activeTaskSessionId = null;
                _preemptedTerminalIds.Clear();
                Interlocked.Exchange(ref _preemptSuspended, 0);
            }

            LastStatusDetail = string.Empty;

            // Waits 40 ms after capture and calls end before restoring the speaker; with _relaying
            // now false, SyncSpeakerMute restores it.
            await Task.Delay(40).ConfigureAwait(false);
            stopDiag.Mark("unmuteSettle40ms");
            SyncSpeakerMute();
            stopDiag.Mark("speakerRestore");
        }

        stopDiag.End();
        if (wasFollow)
        {
            NotifyFollowStopped();
        }
    }
}
