using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using AllaDor.Contracts.Logging;
using AllaDor.Contracts.Playback;
using AllaDor.Contracts.Sip;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorceryMedia.Abstractions;

namespace AllaDor.Sip;

/// <summary>
/// Members can run at the same time on caller threads, timer callbacks and Task.Run work, so shared
/// maps are concurrent dictionaries and small flags are ints changed through Interlocked. Dispose
/// hangs up everything and shuts the transport down, after which the entry points that check
/// _disposed throw ObjectDisposedException.
/// </summary>
public sealed class SipBroadcastCaller : ISipBroadcastCaller, IDisposable
{
    /// <summary>
    /// Checked by EnsureTargetCount after duplicates are removed, so a batch of 51 distinct
    /// destination URIs throws instead of being trimmed.
    /// </summary>
    public const int MaxBroadcastTargets = 50;
    public const string DefaultHotspotDomain = SipHotspotProtocol.DefaultDomain;
    /// <summary>
    /// Initial and maximum count of the per-batch semaphores in the invite helpers. With 30
    /// targets, 12 INVITEs run at once and each later target starts when one of those finishes.
    /// </summary>
    private const int InviteParallelism = 12;
    /// <summary>
    /// Short timeout used when a leg handed to live talk is re-invited for its file session, and as
    /// the default for file invites that pass no timeout.
    /// </summary>
    private const int FileInviteTimeoutSeconds = 3;
    /// <summary>
    /// Extensions whose leg is being re-INVITEd by a borrow restore. While an extension is listed,
    /// TryBorrowFileCallForSession refuses it and WaitForExtensionBorrowQuiescenceAsync keeps
    /// polling.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _extensionBorrowReconnectBusy = new(StringComparer.Ordinal);
    /// <summary>
    /// Origin session ids with a borrow restore reconnect running. While an id is present, the
    /// session reads as active and preempt-suspended, completion events are withheld, and external
    /// reconnect or reconcile requests return early.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _borrowRestoreInProgress = new(StringComparer.Ordinal);
    /// <summary>
    /// One single-slot semaphore per origin session id, so two restores for the same origin run one
    /// after the other instead of interleaving their INVITEs.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _borrowRestoreLocks = new(StringComparer.Ordinal);
    /// <summary>
    /// Longer timeout for file INVITEs from CallAndPlayAsync and the restore reconnect paths, which
    /// also allow one retry after a ring that got no answer.
    /// </summary>
    private const int FileRestoreInviteTimeoutSeconds = 10;
    /// <summary>
    /// Timeout for each live INVITE when CallAndTalkAsync waits for all targets. The 5-second value
    /// below applies when it returns on the first answer or finishes a handoff batch in the
    /// background.
    /// </summary>
    private const int LiveInviteTimeoutSeconds = 20;
    private const int LiveInviteFirstReadyTimeoutSeconds = 5;
    /// <summary>
    /// Local UDP port the transport first tries to bind. It is also written into the From header of
    /// outbound INVITEs and into hotspot NOTIFY requests.
    /// </summary>
    private const int OutboundSipPort = SipHotspotProtocol.ServerPort;
    /// <summary>
    /// Guards creation and teardown of _transport together with _localIp. LiveMediaSession.Create
    /// and the SDP and From builders read _localIp.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Holds at most one leg per extension string, compared ordinally. Live and file legs share it
    /// and are told apart by IsLive and FileSessionId. Storing a newly answered leg replaces
    /// whatever entry the extension had.
    /// </summary>
    private readonly ConcurrentDictionary<string, ActiveCall> _calls =
        new(StringComparer.Ordinal);

    private readonly ISipInboundAudioHub? _inboundAudioHub;
    private readonly BroadcastSipLegOptions _legOptions;
    private static readonly AudioFormat LivePcmuFormat = new(SDPWellKnownMediaFormatsEnum.PCMU);
    /// <summary>
    /// Shared PCMU encoder used by live push, the file pump and RTP priming. Each use encodes one
    /// frame into a payload that is then sent to several legs.
    /// </summary>
    private readonly AudioEncoder _liveEncoder = new(false, false);
    /// <summary>
    /// Reused decode buffer for inbound RTP. HandleInboundRtp locks on the list itself, so packets
    /// from different legs are decoded one at a time; 320 is only the initial capacity.
    /// </summary>
    private readonly List<short> _inboundScratch = new(320);
    private readonly MediaPathLatencyProbe _rtpRxProbe = new("SIP.Broadcast", "latency.A rtp-rx", 2);
    private readonly MediaPathLatencyProbe _rtpTxProbe = new("SIP.Broadcast", "latency.E rtp-tx", 2);
    /// <summary>
    /// One single-slot semaphore per trimmed extension. File INVITEs and HangupExtensionsAsync both
    /// take it, so a hang-up and a new file INVITE on the same terminal cannot overlap.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _extensionSipGates = new(StringComparer.Ordinal);
    /// <summary>
    /// Wait before the next leg reconnect, indexed by the failures so far minus one and held at the
    /// last entry. After 1 failure the wait is 1000 ms, after 3 failures 4000 ms, and after 7 or
    /// more 30000 ms.
    /// </summary>
    private static readonly int[] LegReconnectBackoffMs = [1000, 2000, 4000, 8000, 15000, 15000, 30000, 30000];
    /// <summary>
    /// Reconnect bookkeeping per file session. An entry whose AttemptCount is below the policy
    /// maximum makes the session count as recovering.
    /// </summary>
    private readonly ConcurrentDictionary<string, FileLegReconnectState> _fileLegReconnectStates = new(StringComparer.Ordinal);
    /// <summary>
    /// Live extensions muted by preemption. PushLivePcm8kMono skips them, HangupLiveCallsAsync
    /// leaves them connected, and CallAndTalkAsync can take such a leg over without a new INVITE.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _livePreemptPausedExtensions = new(StringComparer.Ordinal);

    private SIPTransport? _transport;
    private IPAddress? _localIp;
    private bool _disposed;
    /// <summary>
    /// Number of live send failures since the last CallAndTalkAsync, used to thin out the failure
    /// log.
    /// </summary>
    private long _pushLiveFailLogged;

    /// <summary>
    /// Pause after hanging up a leg before the same extension is invited again, and between the two
    /// attempts of an INVITE retried after ringing.
    /// </summary>
    private const int PostHangupSettleMs = 200;
    private const int DefaultHangupSettleMs = 10;
    /// <summary>
    /// Silence frames sent back to back when a session takes over borrowed legs: 10 frames of 160
    /// samples is 200 ms of audio at 8 kHz.
    /// </summary>
    private const int PrioritySwitchPrimeFrames = 10;
    /// <summary>
    /// 160 samples at 8000 samples per second last 20 ms, which matches the timer period, so each
    /// tick sends one frame of audio per session. One frame is 320 bytes of the raw file.
    /// </summary>
    private const int FilePumpPeriodMs = 20;
    private const int FilePumpSamplesPerFrame = 160;

    /// <summary>
    /// Guards each session's stream, Position and Length, plus _filePumpTimer and the setting of
    /// the global pause flag. Monitor locks are reentrant, so helpers called while it is held may
    /// take it again.
    /// </summary>
    private readonly object _filePumpSync = new();
    /// <summary>
    /// Playback state per trimmed file session id. An entry can exist as a shell with no stream
    /// when it was created only to hold targets or preemption flags.
    /// </summary>
    private readonly ConcurrentDictionary<string, FilePumpSession> _fileSessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Session ids with a live-handoff restore running, used as a non-blocking try-lock: a second
    /// caller finds the id present and returns without waiting.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _liveHandoffRestoreLocks = new(StringComparer.Ordinal);
    private Timer? _filePumpTimer;
    /// <summary>
    /// Sessions paused one by one. The pump skips them while their legs stay connected.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _pausedFileSessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Global pause for every file session. The timer callback reads it without the lock, which is
    /// why it is volatile.
    /// </summary>
    private volatile bool _filePlaybackPaused;
    /// <summary>
    /// Incremented once per delivering session on each tick. The detail log is written when the
    /// value mod 250 equals 1, which with a single session is about every 5 seconds.
    /// </summary>
    private int _filePumpLogTickCounter;
    /// <summary>
    /// Gain scale per session. Sessions without an entry use the passthrough scale.
    /// </summary>
    private readonly ConcurrentDictionary<string, float> _fileSessionGain = new(StringComparer.Ordinal);
    private float _liveGainScale = BroadcastPlaybackGain.SipSourcePassthroughScale;

    /// <summary>
    /// Raised with the trimmed session id after NotifyFileSessionPlaybackCompleted passes its
    /// borrow, preemption and recovery checks. It may be raised from a Task.Run thread.
    /// </summary>
    public event Action<string>? FileSessionPlaybackCompleted;

    public SipBroadcastCaller(
        ISipInboundAudioHub? inboundAudioHub = null,
        BroadcastSipLegOptions? legOptions = null)
    {
        _inboundAudioHub = inboundAudioHub;
        // Missing options fall back to a default BroadcastSipLegOptions. The options decide
        // whether file plays may borrow legs and whether preemption hangs legs up.
        _legOptions = legOptions ?? new BroadcastSipLegOptions();
    }

    /// <summary>
    /// Counts every stored leg, including legs whose dialog has closed but which have not yet been
    /// removed.
    /// </summary>
    public bool HasActiveCalls => !_calls.IsEmpty;

    /// <summary>
    /// Creates the transport ahead of the first call, so the SIP port is bound and hotspot REGISTER
    /// handling is wired before any broadcast.
    /// </summary>
    public void WarmUpTransport()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        EnsureTransport();
    }

    /// <summary>
    /// Hangs up every leg first because their user agents use the old transport. It then shuts the
    /// transport down and clears the cached local address, so EnsureTransport resolves the bind
    /// address again.
    /// </summary>
    public async Task RebindTransportAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        cancellationToken.ThrowIfCancellationRequested();
        await HangupAllAsync().ConfigureAwait(false);
        lock (_sync)
        {
            _transport?.Shutdown();
            _transport = null;
            _localIp = null;
        }
        WarmUpTransport();
    }

    /// <summary>
    /// Yields the current owning session followed by its borrow ancestors, nearest first. A leg
    /// owned by C, which C borrowed from B after B borrowed it from A, yields C, B, A.
    /// </summary>
    private static IEnumerable<string> EnumerateBorrowChainSessionIds(ActiveCall call)
    {
        if (!string.IsNullOrWhiteSpace(call.FileSessionId))
        {
            yield return call.FileSessionId.Trim();
        }

        foreach (var ancestor in EnumerateFileBorrowAncestors(call))
        {
            yield return ancestor;
        }
    }

    /// <summary>
    /// True only for an active file leg whose current owner is another session while sessionId is
    /// in its ancestor chain. SplitFileReconnectTargets uses it so a session does not re-INVITE an
    /// extension it has lent out.
    /// </summary>
    private static bool IsFileExtensionBorrowedAway(ActiveCall call, string sessionId)
    {
        if (call.IsLive || !IsCallSipActive(call) || string.IsNullOrWhiteSpace(call.FileSessionId))
        {
            return false;
        }

        var sid = sessionId.Trim();
        if (string.Equals(call.FileSessionId, sid, StringComparison.Ordinal))
        {
            return false;
        }

        return CallBorrowChainContainsSession(call, sid);
    }

    /// <summary>
    /// True while some leg still carries this session in its ancestor chain, meaning another
    /// session is using a line that must come back here. Completion, pruning and clearing of
    /// preemption are all held back while this is true.
    /// </summary>
    private bool HasOutstandingBorrowsFromFileSession(string? fileSessionId)
    {
        if (string.IsNullOrWhiteSpace(fileSessionId))
        {
            return false;
        }

        var sessionId = fileSessionId.Trim();
        return _calls.Values.Any(call => CallBorrowChainContainsSession(call, sessionId));
    }

    /// <summary>
    /// True if the owner or any ancestor of this leg has a borrow restore running, which makes
    /// TryBorrowFileCallForSession leave the leg alone.
    /// </summary>
    private bool IsBorrowChainRestoring(ActiveCall call)
        => EnumerateBorrowChainSessionIds(call).Any(IsBorrowRestoreInProgress);

    private bool IsExtensionBorrowReconnectBusy(string? extension)
        => !string.IsNullOrWhiteSpace(extension)
           && _extensionBorrowReconnectBusy.ContainsKey(extension.Trim());

    /// <summary>
    /// Extensions are trimmed and blanks skipped, so Mark and Clear given the same list touch the
    /// same keys.
    /// </summary>
    private void MarkExtensionsBorrowReconnectBusy(IEnumerable<string> extensions)
    {
        foreach (var ext in extensions)
        {
            if (!string.IsNullOrWhiteSpace(ext))
            {
                _extensionBorrowReconnectBusy[ext.Trim()] = 0;
            }
        }
    }

    private void ClearExtensionsBorrowReconnectBusy(IEnumerable<string> extensions)
    {
        foreach (var ext in extensions)
        {
            if (!string.IsNullOrWhiteSpace(ext))
            {
                _extensionBorrowReconnectBusy.TryRemove(ext.Trim(), out _);
            }
        }
    }

    /// <summary>
    /// Polls every 50 ms for at most 600 rounds, about 30 seconds, then returns whether or not the
    /// restore finished. Cancellation throws from the check or from the delay.
    /// </summary>
    private async Task WaitForSessionBorrowRestoreAsync(
        string sessionId,
        CancellationToken cancellationToken)
    {
        var sid = sessionId.Trim();
        for (var i = 0; i < 600 && IsBorrowRestoreInProgress(sid); i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await Task.Delay(50, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Waits until no session in the extension's current borrow chain is restoring and the
    /// extension is no longer marked busy. Each of up to 600 rounds may itself wait on restores, so
    /// the total can exceed 30 seconds. When the rounds run out it only logs and returns, and the
    /// caller's borrow check then decides.
    /// </summary>
    private async Task WaitForExtensionBorrowQuiescenceAsync(
        string? extension,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(extension))
        {
            return;
        }

        var ext = extension.Trim();
        for (var i = 0; i < 600; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (_calls.TryGetValue(ext, out var call))
            {
                foreach (var sessionId in EnumerateBorrowChainSessionIds(call))
                {
                    await WaitForSessionBorrowRestoreAsync(sessionId, cancellationToken).ConfigureAwait(false);
                }
            }

            if (!IsExtensionBorrowReconnectBusy(ext))
            {
                return;
            }

            await Task.Delay(50, cancellationToken).ConfigureAwait(false);
        }

        Log("Borrow quiescence wait timeout ext=" + ext);
    }

    private bool IsBorrowRestoreInProgress(string? fileSessionId)
        => !string.IsNullOrWhiteSpace(fileSessionId)
           && _borrowRestoreInProgress.ContainsKey(fileSessionId.Trim());

    public bool IsFileSessionBorrowRestoreInProgress(string? fileSessionId)
        => IsBorrowRestoreInProgress(fileSessionId);

    /// <summary>
    /// Adds to a single origin's restore list the releasing session's remembered extensions that
    /// were neither popped back nor connected for the releasing session, so targets the releasing
    /// session never reached also go back to the origin. With more than one origin there is no
    /// single owner to give them to, so nothing is added.
    /// </summary>
    private void AppendMissingBorrowReleaseTargets(
        string releasingSessionId,
        Dictionary<string, List<string>> restoredByOrigin)
    {
        if (restoredByOrigin.Count != 1)
        {
            return;
        }

        var origin = restoredByOrigin.Keys.First();
        var restoredList = restoredByOrigin[origin];
        var restoredSet = restoredList.ToHashSet(StringComparer.Ordinal);
        foreach (var extension in GetFileSessionTargetExtensions(releasingSessionId))
        {
            if (string.IsNullOrWhiteSpace(extension))
            {
                continue;
            }

            var ext = extension.Trim();
            if (restoredSet.Contains(ext))
            {
                continue;
            }

            if (HasActiveFileCallForSession(releasingSessionId, ext))
            {
                continue;
            }

            // Drops a closed leg left in the slot so the restore reconnect sees the extension as
            // free.
            PurgeStaleExtensionSlot(ext);
            restoredList.Add(ext);
            Log($"Borrow release missing ext={ext} from={releasingSessionId} to={origin}");
        }
    }

    /// <summary>
    /// Re-INVITEs the origin's extensions after a borrow ends. The per-origin gate is taken before
    /// the in-progress flag is set, so a queued restore for the same origin waits for the first to
    /// finish. The finally block clears the busy extensions, then the flag, then releases the gate,
    /// so the gate is never free while the flag from this run is still set.
    /// </summary>
    private async Task ReconnectAfterBorrowRestoreAsync(
        string originSessionId,
        IReadOnlyList<string> extensions)
    {
        var sessionId = originSessionId.Trim();
        var gate = _borrowRestoreLocks.GetOrAdd(sessionId, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync().ConfigureAwait(false);
        _borrowRestoreInProgress[sessionId] = 0;
        // Trimmed distinct copy, so the finally block clears exactly the keys marked here.
        var busyExtensions = extensions
            .Where(ext => !string.IsNullOrWhiteSpace(ext))
            .Select(ext => ext.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        MarkExtensionsBorrowReconnectBusy(busyExtensions);

        try
        {
            var targets = BuildFileSessionReconnectTargets(sessionId, extensions);
            if (targets.Count == 0)
            {
                return;
            }

            foreach (var target in targets)
            {
                PurgeStaleExtensionSlot(target.Extension);
            }

            // Counted before reconnecting: extensions already connected for the origin need no
            // INVITE and are reported as seamless.
            var seamlessCount = targets.Count(target => HasActiveFileCallForSession(sessionId, target.Extension));
            // Passes no cancellation token, so a restore started while a releasing session is torn
            // down is not cut short by that caller. The restore policy gives a 10-second timeout
            // and one retry after ringing.
            var result = await ReconnectFileSessionCoreAsync(sessionId, targets, CancellationToken.None, useRestoreInvitePolicy: true)
                .ConfigureAwait(false);
            if (result.Failures.Count > 0)
            {
                Log(
                    $"Borrow restore reconnect session={sessionId} connected={result.ConnectedCount}/{result.RequestedCount} " +
                    $"seamless={seamlessCount} failures={string.Join("; ", result.Failures)}");
                return;
            }

            if (result.ConnectedCount > 0)
            {
                Log(
                    $"Borrow restore reconnect session={sessionId} connected={result.ConnectedCount}/{result.RequestedCount} " +
                    $"seamless={seamlessCount}");
            }
        }
        catch (Exception ex)
        {
            Log("Borrow restore reconnect failed session=" + sessionId + ": " + ex.Message);
        }
        finally
        {
            ClearExtensionsBorrowReconnectBusy(busyExtensions);
            _borrowRestoreInProgress.TryRemove(sessionId, out _);
            gate.Release();
        }
    }

    /// <summary>
    /// Seeds the ancestor stack from the two single-value fields only when the stack is empty, so
    /// calls that carry only those fields still enumerate their chain. A nested id equal to the
    /// first is not added twice.
    /// </summary>
    private static void EnsureBorrowAncestorStack(ActiveCall call)
    {
        if (call.FileBorrowAncestorStack.Count > 0)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(call.BorrowedFromFileSessionId))
        {
            call.FileBorrowAncestorStack.Add(call.BorrowedFromFileSessionId.Trim());
        }

        if (!string.IsNullOrWhiteSpace(call.NestedBorrowedFromFileSessionId))
        {
            var nested = call.NestedBorrowedFromFileSessionId.Trim();
            if (!call.FileBorrowAncestorStack.Contains(nested, StringComparer.Ordinal))
            {
                call.FileBorrowAncestorStack.Add(nested);
            }
        }
    }

    /// <summary>
    /// Mirrors the top two stack entries into the single-value fields. A stack of [B, A] sets them
    /// to B and A; a stack of [A] sets A and null.
    /// </summary>
    private static void SyncLegacyBorrowFields(ActiveCall call)
    {
        call.BorrowedFromFileSessionId = call.FileBorrowAncestorStack.Count > 0
            ? call.FileBorrowAncestorStack[0]
            : null;
        call.NestedBorrowedFromFileSessionId = call.FileBorrowAncestorStack.Count > 1
            ? call.FileBorrowAncestorStack[1]
            : null;
    }

    /// <summary>
    /// Makes the incoming session the owner and puts the previous owner on top of the stack. A leg
    /// owned by A with an empty stack becomes owned by B with [A]; if C then borrows it, it is
    /// owned by C with [B, A].
    /// </summary>
    private static void PushFileBorrowStack(ActiveCall call, string originSessionId, string incomingSessionId)
    {
        EnsureBorrowAncestorStack(call);
        call.FileBorrowAncestorStack.Insert(0, originSessionId.Trim());
        call.FileSessionId = incomingSessionId.Trim();
        SyncLegacyBorrowFields(call);
    }

    /// <summary>
    /// Reverses the last push, but only when the releasing session is the current owner. Releasing
    /// C on a leg owned by C with [B, A] makes B the owner with [A] and returns B. Releasing B on
    /// that same leg before C is released changes nothing and returns false.
    /// </summary>
    private static bool TryPopFileBorrowStack(ActiveCall call, string releasingSessionId, out string originSessionId)
    {
        originSessionId = string.Empty;
        if (!string.Equals(call.FileSessionId, releasingSessionId.Trim(), StringComparison.Ordinal))
        {
            return false;
        }

        EnsureBorrowAncestorStack(call);
        if (call.FileBorrowAncestorStack.Count == 0)
        {
            return false;
        }

        originSessionId = call.FileBorrowAncestorStack[0];
        call.FileBorrowAncestorStack.RemoveAt(0);
        call.FileSessionId = originSessionId;
        SyncLegacyBorrowFields(call);
        return true;
    }

    private static IEnumerable<string> EnumerateFileBorrowAncestors(ActiveCall call)
    {
        EnsureBorrowAncestorStack(call);
        foreach (var ancestor in call.FileBorrowAncestorStack)
        {
            yield return ancestor;
        }
    }

    /// <summary>
    /// Checks the ancestor stack and then the two single-value fields. A blank id matches nothing.
    /// </summary>
    private static bool CallBorrowChainContainsSession(ActiveCall call, string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return false;
        }

        var sid = sessionId.Trim();
        foreach (var ancestor in EnumerateFileBorrowAncestors(call))
        {
            if (string.Equals(ancestor, sid, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return string.Equals(call.BorrowedFromFileSessionId, sid, StringComparison.Ordinal)
               || string.Equals(call.NestedBorrowedFromFileSessionId, sid, StringComparison.Ordinal);
    }

    /// <summary>
    /// A leg counts as active only while its user agent reports an active call and HangupCallAsync
    /// has not marked its dialog closed, so a leg torn down locally stops counting at once.
    /// </summary>
    private static bool IsCallSipActive(ActiveCall call)
        => !call.SipDialogClosed && call.UserAgent.IsCallActive;

    /// <summary>
    /// Starts or restarts file playback for a session. It clears old legs, opens the PCM stream,
    /// records the targets, borrows preempted legs where allowed and invites the rest, then starts
    /// the pump once anything is connected. It throws FileNotFoundException for a blank or missing
    /// path and InvalidOperationException for more than 50 distinct targets.
    /// </summary>
    public async Task<SipBroadcastCallResult> CallAndPlayAsync(
        IEnumerable<SipBroadcastTarget> targets,
        string pcm8kMonoRawPath,
        CancellationToken cancellationToken = default,
        string? fileSessionId = null,
        bool hangupBeforeStart = true,
        bool loopFilePlayback = false)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (string.IsNullOrWhiteSpace(pcm8kMonoRawPath) || !File.Exists(pcm8kMonoRawPath))
        {
            throw new FileNotFoundException("找不到 PCM 音频文件。", pcm8kMonoRawPath);
        }

        // Calls without a session id all share the fixed manual id, so a second manual play hangs
        // up and replaces the first.
        var sessionId = string.IsNullOrWhiteSpace(fileSessionId) ? "__manual__" : fileSessionId.Trim();
        // The full session hang-up also returns legs this session had borrowed to their origins.
        // The lighter path below only hangs up active file legs currently owned by this session,
        // without returning borrowed lines first or clearing the session's state.
        if (hangupBeforeStart)
        {
            await HangupPlaybackSessionAsync(sessionId, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            var staleFileExtensions = _calls.Values
                .Where(call => !call.IsLive && call.UserAgent.IsCallActive &&
                               string.Equals(call.FileSessionId, sessionId, StringComparison.Ordinal))
                .Select(call => call.Extension)
                .ToArray();
            await HangupExtensionsAsync(staleFileExtensions, cancellationToken).ConfigureAwait(false);
        }

        EnsureTransport();

        // Duplicates by destination URI, ignoring case, are dropped and the first is kept. Targets
        // with a blank URI are removed, and an empty result returns zero counts before the
        // target-count check.
        var list = DeduplicateTargets(targets);
        if (list.Count == 0)
        {
            return new SipBroadcastCallResult { RequestedCount = 0, ConnectedCount = 0 };
        }

        EnsureTargetCount(list);
        Log($"CallAndPlay start session={sessionId} targets={list.Count} pcm={pcm8kMonoRawPath}");
        // Opening the pump before any INVITE lets the first answered leg start playback at once.
        // Recording the targets lets later reconnects find extensions and URIs even if every leg
        // drops.
        OpenFilePump(sessionId, pcm8kMonoRawPath, loopFilePlayback);
        RememberFileSessionTargets(sessionId, list);

        var toInvite = new List<SipBroadcastTarget>();
        var borrowed = 0;
        foreach (var target in list)
        {
            // Waits for any restore touching this extension to settle first, so the borrow check
            // below sees the final owner of the leg.
            if (_legOptions.TryBorrowOnFilePlay)
            {
                await WaitForExtensionBorrowQuiescenceAsync(target.Extension, cancellationToken)
                    .ConfigureAwait(false);
            }

            // A borrowed leg counts as connected at once and needs no INVITE.
            if (_legOptions.TryBorrowOnFilePlay &&
                TryBorrowFileCallForSession(target.Extension, sessionId))
            {
                borrowed++;
                continue;
            }

            toInvite.Add(target);
        }

        SipBroadcastCallResult result;
        if (toInvite.Count > 0)
        {
            // Once at least one line was borrowed, the method returns without waiting for the
            // other INVITEs; they run in the background. ConnectedCount here counts only borrowed
            // lines and no failures are reported. Example: 10 targets with 3 borrowed gives 3 of
            // 10 now and 7 INVITEs later.
            if (borrowed > 0)
            {
                StartRemainingFileInvitesInBackground(toInvite, sessionId);
                result = new SipBroadcastCallResult
                {
                    RequestedCount = list.Count,
                    ConnectedCount = borrowed
                };
            }
            else
            {
                // InviteAllForFileAsync returns only after every INVITE has finished, although
                // playback begins with the first answer.
                var inviteResult = await InviteAllForFileAsync(
                    toInvite,
                    sessionId,
                    cancellationToken,
                    inviteTimeoutSeconds: FileRestoreInviteTimeoutSeconds,
                    retryInviteAfterRinging: true).ConfigureAwait(false);
                result = new SipBroadcastCallResult
                {
                    RequestedCount = list.Count,
                    ConnectedCount = borrowed + inviteResult.ConnectedCount,
                    Failures = inviteResult.Failures
                };
            }
        }
        else
        {
            result = new SipBroadcastCallResult
            {
                RequestedCount = list.Count,
                ConnectedCount = borrowed
            };
        }

        // Borrowed lines restart the file from the start with RTP priming; otherwise playback is
        // started at most once, from position 0.
        if (result.ConnectedCount > 0)
        {
            await KickstartFileSessionPlaybackAfterConnectAsync(
                sessionId,
                borrowedLines: borrowed > 0,
                cancellationToken).ConfigureAwait(false);
        }

        return result;
    }

    /// <summary>
    /// Sets up live talk. It can hang up other live legs and reuse preempted legs through handoff,
    /// invites the remaining targets with live audio sources, and reports handoffs plus answered
    /// INVITEs as connected. With returnWhenFirstConnected it returns as soon as one leg is ready
    /// and lets the rest continue.
    /// </summary>
    public async Task<SipBroadcastCallResult> CallAndTalkAsync(
        IEnumerable<SipBroadcastTarget> targets,
        CancellationToken cancellationToken = default,
        bool hangupOthersFirst = true,
        bool returnWhenFirstConnected = false)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        var list = DeduplicateTargets(targets);
        var requestedCount = list.Count;
        var handoffConnected = 0;

        var talkSw = Stopwatch.StartNew();
        var talkLast = 0L;
        // Logs the time since the previous stage and since the start. Stages at 120 ms and 450 ms
        // log +120ms total=120ms, then +330ms total=450ms.
        void LogTalkStage(string stage)
        {
            var ms = talkSw.ElapsedMilliseconds;
            Log($"CallAndTalk {stage} +{ms - talkLast}ms total={ms}ms");
            talkLast = ms;
        }

        // Gives earlier handoffs back to their file sessions and hangs up plain live legs.
        // PrepareTargetsForLiveTalkAsync then takes over preempted legs and hangs up the slots of
        // targets that need a new INVITE.
        if (hangupOthersFirst)
        {
            await HangupLiveCallsAsync(cancellationToken).ConfigureAwait(false);
            LogTalkStage("hangupOthers");
            (list, handoffConnected) = await PrepareTargetsForLiveTalkAsync(list, cancellationToken)
                .ConfigureAwait(false);
            LogTalkStage($"prepare handoff={handoffConnected} invite={list.Count}");
        }
        else
        {
            // Keeps only targets without an active live leg. It then hangs up whatever still
            // occupies those extensions, a file leg or a dead live leg, so the new live leg can
            // take the slot.
            list = list.Where(target =>
                    !_calls.TryGetValue(target.Extension, out var existing)
                    || !existing.IsLive
                    || !existing.UserAgent.IsCallActive)
                .ToList();
            await HangupExtensionsAsync(
                    list.Where(target => _calls.ContainsKey(target.Extension)).Select(target => target.Extension),
                    cancellationToken)
                .ConfigureAwait(false);
        }
        EnsureTransport();
        LogTalkStage("ensureTransport");

        if (list.Count == 0)
        {
            LogTalkStage("doneNoInvite");
            return new SipBroadcastCallResult
            {
                RequestedCount = requestedCount,
                ConnectedCount = handoffConnected
            };
        }

        EnsureTargetCount(list);
        Log($"CallAndTalk start targets={list.Count} handoff={handoffConnected} firstReady={returnWhenFirstConnected}");
        // Resets the send-failure counter so the first failures of this talk are logged again.
        Interlocked.Exchange(ref _pushLiveFailLogged, 0);

        // A handed-off leg can already carry audio, so the method returns now and the INVITEs
        // finish in the background with the 5-second timeout. Their outcome only reaches the log.
        if (returnWhenFirstConnected && handoffConnected > 0)
        {
            InviteLiveContinueInBackgroundAsync(list, cancellationToken);
            LogTalkStage($"firstReadyViaHandoff inviteBg={list.Count}");
            return new SipBroadcastCallResult
            {
                RequestedCount = requestedCount,
                ConnectedCount = handoffConnected
            };
        }

        var inviteTimeout = returnWhenFirstConnected ? LiveInviteFirstReadyTimeoutSeconds : LiveInviteTimeoutSeconds;
        if (returnWhenFirstConnected)
        {
            // Returns once one INVITE answers, or after all fail. The connected count and failures
            // are a snapshot taken at that moment.
            var firstReadyResult = await InviteLiveReturnWhenFirstAsync(
                list,
                target => CallOneLiveAsync(target, cancellationToken, inviteTimeout),
                cancellationToken).ConfigureAwait(false);
            LogTalkStage(
                $"inviteFirstReady connected={firstReadyResult.ConnectedCount} fail={firstReadyResult.Failures.Count}");
            return new SipBroadcastCallResult
            {
                RequestedCount = requestedCount,
                ConnectedCount = handoffConnected + firstReadyResult.ConnectedCount,
                Failures = firstReadyResult.Failures
            };
        }

        var result = await InviteAllAsync(list, target => CallOneLiveAsync(target, cancellationToken, inviteTimeout), cancellationToken)
            .ConfigureAwait(false);
        LogTalkStage($"invite connected={result.ConnectedCount} fail={result.Failures.Count}");
        return new SipBroadcastCallResult
        {
            RequestedCount = requestedCount,
            ConnectedCount = handoffConnected + result.ConnectedCount,
            Failures = result.Failures
        };
    }

    /// <summary>
    /// Sends one block of live samples to every live leg that is not preempt-paused. ApplyToSamples
    /// applies the gain to the caller's array before encoding. The PCMU payload is encoded lazily,
    /// once, and shared by all legs; if no leg qualifies nothing is encoded. A failure on one leg
    /// is logged and the loop moves on to the others.
    /// </summary>
    public void PushLivePcm8kMono(short[] samples)
    {
        if (samples.Length == 0 || _calls.IsEmpty)
        {
            return;
        }

        BroadcastPlaybackGain.ApplyToSamples(samples, _liveGainScale);

        byte[]? payload = null;
        var sent = false;
        foreach (var call in _calls.Values)
        {
            if (!call.IsLive || _livePreemptPausedExtensions.ContainsKey(call.Extension))
            {
                continue;
            }

            try
            {
                payload ??= _liveEncoder.EncodeAudio(samples, LivePcmuFormat);
                // The sample count is the RTP duration in 8 kHz timestamp units, so 160 samples
                // advance the timestamp by 160.
                call.MediaSession.SendAudio((uint)samples.Length, payload);
                sent = true;
            }
            catch (Exception ex)
            {
                // Logs failures 1, 2 and 3 and then every 50th (50, 100, ...), so a dead leg
                // cannot flood the log at packet rate.
                var n = Interlocked.Increment(ref _pushLiveFailLogged);
                if (n <= 3 || n % 50 == 0)
                {
                    Log($"PushLive failed ext={call.Extension} #{n}: {ex.Message}");
                }
            }
        }

        // The latency probe records one interval per block actually sent, not one per leg.
        if (sent && payload is not null)
        {
            _rtpTxProbe.RecordInterval(payload.Length);
        }
    }

    /// <summary>
    /// Tears down every leg and every file session. The dictionary is cleared first, so the pump
    /// and other lookups stop using these legs while they are hung up. Hang-up and media-close
    /// errors are logged or ignored so one bad leg does not stop the rest.
    /// </summary>
    public async Task HangupAllAsync()
    {
        var snapshot = _calls.Values.ToArray();
        if (snapshot.Length == 0)
        {
            CloseAllFilePumpResources();
            return;
        }

        _calls.Clear();
        foreach (var call in snapshot)
        {
            try
            {
                if (call.UserAgent.IsCallActive)
                {
                    call.UserAgent.Hangup();
                }
            }
            catch (Exception ex)
            {
                Log($"Hangup error: {ex.Message}");
            }

            try
            {
                call.MediaSession.Close("hangup");
            }
            catch
            {
                // ignore
            }
        }

        await Task.Delay(300).ConfigureAwait(false);
        CloseAllFilePumpResources();
    }

    /// <summary>
    /// Keys on DestinationUri ignoring case, so two targets whose URIs differ only in letter case
    /// collapse to the first one.
    /// </summary>
    private static List<SipBroadcastTarget> DeduplicateTargets(IEnumerable<SipBroadcastTarget> targets)
        => targets
            .Where(t => !string.IsNullOrWhiteSpace(t.DestinationUri))
            .GroupBy(t => t.DestinationUri, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();

    /// <summary>
    /// Idempotent: the flag is set before teardown, so a second call returns at once.
    /// HangupAllAsync is waited on synchronously and its exceptions are swallowed, so the transport
    /// is still shut down.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        try
        {
            HangupAllAsync().GetAwaiter().GetResult();
        }
        catch
        {
            // ignore
        }

        lock (_sync)
        {
            _transport?.Shutdown();
            _transport = null;
            _localIp = null;
        }
    }

    /// <summary>
    /// A gate is created on first use for each trimmed extension and kept afterwards.
    /// </summary>
    private SemaphoreSlim ExtensionSipGate(string extension)
        => _extensionSipGates.GetOrAdd(extension.Trim(), _ => new SemaphoreSlim(1, 1));

    /// <summary>
    /// Runs the action while holding the extension's gate and releases the gate in finally, even
    /// when the action throws. The gate is not reentrant, so code running under it must not call
    /// another gated method for the same extension or it will wait forever.
    /// </summary>
    private async Task<T> RunUnderExtensionGateAsync<T>(string extension, Func<Task<T>> action)
    {
        var gate = ExtensionSipGate(extension);
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return await action().ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Wraps a non-generic action so both overloads share one gate path; the returned 0 is
    /// discarded.
    /// </summary>
    private Task RunUnderExtensionGateAsync(string extension, Func<Task> action)
        => RunUnderExtensionGateAsync(extension, async () =>
        {
            await action().ConfigureAwait(false);
            return 0;
        });

    /// <summary>
    /// Removes the extension's entry only when its leg is no longer SIP-active. An active leg or an
    /// empty slot is left untouched.
    /// </summary>
    private void PurgeStaleExtensionSlot(string extension)
    {
        if (!_calls.TryGetValue(extension.Trim(), out var call) || IsCallSipActive(call))
        {
            return;
        }

        _calls.TryRemove(extension.Trim(), out _);
    }

    /// <summary>
    /// Clears the extension's slot before a file INVITE. A leg already active for this same session
    /// is left in place; any other active leg is hung up with the 200 ms settle. This runs under
    /// the extension gate, so it calls HangupCallAsync directly instead of the gated
    /// HangupExtensionsAsync.
    /// </summary>
    private async Task PrepareExtensionForFileInviteAsync(string extension, string fileSessionId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var ext = extension.Trim();
        var sid = fileSessionId.Trim();
        PurgeStaleExtensionSlot(ext);
        if (!_calls.TryGetValue(ext, out var existing))
        {
            return;
        }

        if (HasActiveFileCallForSession(sid, ext))
        {
            return;
        }

        if (!IsCallSipActive(existing))
        {
            _calls.TryRemove(ext, out _);
            return;
        }

        await HangupCallAsync(existing, PostHangupSettleMs).ConfigureAwait(false);
        _calls.TryRemove(ext, out _);
    }

    /// <summary>
    /// Pending while reconnect state exists with fewer attempts than the policy maximum. Once
    /// attempts reach that maximum, the session no longer counts as recovering even if the state is
    /// still present.
    /// </summary>
    public bool IsFileSessionLegRecoveryPending(string? fileSessionId)
    {
        if (string.IsNullOrWhiteSpace(fileSessionId))
        {
            return false;
        }

        var sessionId = fileSessionId.Trim();
        return _fileLegReconnectStates.TryGetValue(sessionId, out var state)
               && state.AttemptCount < FilePumpSessionPolicy.DefaultMaxLegReconnectAttempts;
    }

    /// <summary>
    /// Returns the same value as IsFileSessionLegRecoveryPending.
    /// </summary>
    public bool IsFileLegReconnectInProgress(string? fileSessionId)
        => IsFileSessionLegRecoveryPending(fileSessionId);

    private void ClearFileLegReconnectState(string? fileSessionId)
    {
        if (!string.IsNullOrWhiteSpace(fileSessionId))
        {
            _fileLegReconnectStates.TryRemove(fileSessionId.Trim(), out _);
        }
    }

    /// <summary>
    /// Decides what to do when a started session has no leg receiving audio. It does nothing while
    /// the session is suspended, lending lines, restoring, reconnecting or still delivering.
    /// Otherwise the position snapshot either ends the session as a natural end or, when the policy
    /// says the leg should be recovered, schedules a reconnect.
    /// </summary>
    private void HandleFileSessionDeliveryGap(string sessionId)
    {
        if (!_fileSessions.TryGetValue(sessionId, out var session))
        {
            return;
        }

        if (session.PreemptSuspended != 0 || HasOutstandingBorrowsFromFileSession(sessionId))
        {
            return;
        }

        if (IsBorrowRestoreInProgress(sessionId) || IsFileLegReconnectInProgress(sessionId))
        {
            return;
        }

        if (HasDeliveringFileCalls(sessionId))
        {
            return;
        }

        long position;
        long length;
        bool loop;
        var playbackStarted = 0;
        // Position, Length, Loop and PlaybackStarted are read together under the pump lock, so the
        // policy sees one consistent snapshot.
        lock (_filePumpSync)
        {
            position = session.Position;
            length = session.Length;
            loop = session.Loop;
            playbackStarted = session.PlaybackStarted;
        }

        if (FilePumpSessionPolicy.IsNaturalPlaybackEnd(loop, playbackStarted, position, length))
        {
            TryCompleteFileSession(sessionId);
            return;
        }

        if (!FilePumpSessionPolicy.ShouldRecoverDroppedLeg(loop, playbackStarted, position, length))
        {
            return;
        }

        // Creating the state here makes the session count as recovering right away, before the
        // scheduled attempt runs.
        _fileLegReconnectStates.GetOrAdd(sessionId.Trim(), _ => new FileLegReconnectState());
        ScheduleFileLegReconnect(sessionId, position, length, loop);
    }

    /// <summary>
    /// Called on every delivery gap, so it returns early in most cases. It logs the loss once, ends
    /// the session once attempts are used up, waits out the backoff window, and lets only one
    /// reconnect run at a time through the in-flight flag.
    /// </summary>
    private void ScheduleFileLegReconnect(string sessionId, long position, long length, bool loop)
    {
        var key = sessionId.Trim();
        var state = _fileLegReconnectStates.GetOrAdd(key, _ => new FileLegReconnectState());
        var now = DateTime.UtcNow;
        if (state.FirstAttemptUtc == default)
        {
            state.FirstAttemptUtc = now;
        }

        // LossLogged goes from 0 to 1 only once per state, so repeated gaps during the same outage
        // produce a single loss record.
        if (Interlocked.Exchange(ref state.LossLogged, 1) == 0)
        {
            BroadcastTaskDiagLog.PriorityPlaybackLost(
                key,
                null,
                "sip_leg_lost",
                $"pos={position} len={length} loop={(loop ? 1 : 0)} -> reconnect");
        }

        if (state.AttemptCount >= FilePumpSessionPolicy.DefaultMaxLegReconnectAttempts)
        {
            _ = Task.Run(() => TryCompleteFileSessionAfterReconnectFailedAsync(key, position, length, loop));
            return;
        }

        // A gap seen during the backoff window is ignored; a later tick calls again once
        // NextAttemptUtc has passed.
        if (now < state.NextAttemptUtc)
        {
            return;
        }

        // The compare-exchange from 0 to 1 lets exactly one caller start a reconnect; the task
        // clears the flag in its finally block.
        if (Interlocked.CompareExchange(ref state.ReconnectInFlight, 1, 0) != 0)
        {
            return;
        }

        _ = Task.Run(() => RunFileLegReconnectAsync(key));
    }

    /// <summary>
    /// Runs one reconnect attempt for a session. It drops closed legs, rebuilds targets from the
    /// remembered extensions and URIs, and re-INVITEs with the restore policy. Any connected leg
    /// removes the state, which ends recovery. No targets, no connection or an exception counts as
    /// a failure and pushes the next attempt back; when that failure reaches the limit, the session
    /// is finished here.
    /// </summary>
    private async Task RunFileLegReconnectAsync(string sessionId)
    {
        if (!_fileLegReconnectStates.TryGetValue(sessionId, out var state))
        {
            return;
        }

        try
        {
            // The session was removed in the meantime, so its reconnect state is dropped and no
            // INVITE is sent.
            if (!_fileSessions.ContainsKey(sessionId))
            {
                ClearFileLegReconnectState(sessionId);
                return;
            }

            await PruneInactiveFileCallsAsync(sessionId, CancellationToken.None).ConfigureAwait(false);
            var extensions = GetFileSessionTargetExtensions(sessionId);
            var targets = BuildFileSessionReconnectTargets(sessionId, extensions);
            if (targets.Count == 0)
            {
                Log("File leg reconnect skip session=" + sessionId + ": no targets");
                RegisterReconnectFailure(state);
                return;
            }

            BroadcastTaskDiagLog.PriorityPlaybackLost(
                sessionId,
                null,
                "sip_leg_reconnecting",
                $"attempt={state.AttemptCount + 1} targets={targets.Count}");

            var result = await ReconnectFileSessionCoreAsync(
                sessionId,
                targets,
                CancellationToken.None,
                useRestoreInvitePolicy: true).ConfigureAwait(false);

            if (result.ConnectedCount > 0)
            {
                _fileLegReconnectStates.TryRemove(sessionId, out _);
                BroadcastTaskDiagLog.PriorityPlaybackLost(
                    sessionId,
                    null,
                    "sip_leg_reconnected",
                    $"connected={result.ConnectedCount}/{result.RequestedCount}");
                return;
            }

            RegisterReconnectFailure(state);
            Log($"File leg reconnect failed session={sessionId} attempt={state.AttemptCount}");
        }
        catch (Exception ex)
        {
            RegisterReconnectFailure(state);
            Log("File leg reconnect error session=" + sessionId + ": " + ex.Message);
        }
        finally
        {
            Interlocked.Exchange(ref state.ReconnectInFlight, 0);
        }

        // Runs after the in-flight flag is cleared. A session already removed yields zero position
        // and length, which only affect the diagnostic record.
        if (state.AttemptCount >= FilePumpSessionPolicy.DefaultMaxLegReconnectAttempts)
        {
            long position = 0;
            long length = 0;
            var loop = false;
            if (_fileSessions.TryGetValue(sessionId, out var session))
            {
                lock (_filePumpSync)
                {
                    position = session.Position;
                    length = session.Length;
                    loop = session.Loop;
                }
            }

            await TryCompleteFileSessionAfterReconnectFailedAsync(sessionId, position, length, loop)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Increments the attempt count and sets the next allowed time from the backoff table. The
    /// first failure waits LegReconnectBackoffMs[0] = 1000 ms, the fifth waits 15000 ms, and every
    /// failure from the seventh on waits 30000 ms.
    /// </summary>
    private void RegisterReconnectFailure(FileLegReconnectState state)
    {
        state.AttemptCount++;
        var backoffIndex = Math.Min(state.AttemptCount - 1, LegReconnectBackoffMs.Length - 1);
        state.NextAttemptUtc = DateTime.UtcNow.AddMilliseconds(LegReconnectBackoffMs[backoffIndex]);
    }

    /// <summary>
    /// Ends a session whose legs could not be reconnected. The reconnect state is removed first,
    /// and a session that is suspended or lending lines is left alone. The compare-exchange on
    /// CompletionSignaled lets only the first caller hang up and raise the completion event, which
    /// is raised even if the hang-up throws.
    /// </summary>
    private async Task TryCompleteFileSessionAfterReconnectFailedAsync(
        string sessionId,
        long position,
        long length,
        bool loop)
    {
        ClearFileLegReconnectState(sessionId);
        if (!_fileSessions.TryGetValue(sessionId, out var session))
        {
            return;
        }

        if (session.PreemptSuspended != 0 || HasOutstandingBorrowsFromFileSession(sessionId))
        {
            return;
        }

        if (Interlocked.CompareExchange(ref session.CompletionSignaled, 1, 0) != 0)
        {
            return;
        }

        BroadcastTaskDiagLog.PriorityPlaybackLost(
            sessionId,
            null,
            "sip_leg_reconnect_failed",
            $"pos={position} len={length} loop={(loop ? 1 : 0)} -> hangup");
        try
        {
            await HangupPlaybackSessionAsync(sessionId).ConfigureAwait(false);
            NotifyFileSessionPlaybackCompleted(sessionId);
        }
        catch (Exception ex)
        {
            Log("File session reconnect-fail hangup error session=" + sessionId + ": " + ex.Message);
            NotifyFileSessionPlaybackCompleted(sessionId);
        }
    }

    public bool IsFileExtensionConnected(string? fileSessionId, string? extension)
        => HasActiveFileCallForSession(fileSessionId, extension);

    /// <summary>
    /// True when the extension's stored leg is SIP-active and currently owned by this session. A
    /// leg the session lent to another session does not count.
    /// </summary>
    private bool HasActiveFileCallForSession(string? fileSessionId, string? extension)
    {
        if (string.IsNullOrWhiteSpace(fileSessionId) || string.IsNullOrWhiteSpace(extension))
        {
            return false;
        }

        var sessionId = fileSessionId.Trim();
        var ext = extension.Trim();
        return _calls.TryGetValue(ext, out var call)
               && IsCallSipActive(call)
               && string.Equals(call.FileSessionId, sessionId, StringComparison.Ordinal);
    }

    /// <summary>
    /// True when the extension is marked paused in this session's preemption set; false if the
    /// session is unknown.
    /// </summary>
    private bool IsFileExtensionPreemptPaused(string? fileSessionId, string? extension)
    {
        if (string.IsNullOrWhiteSpace(fileSessionId) || string.IsNullOrWhiteSpace(extension))
        {
            return false;
        }

        var sessionId = fileSessionId.Trim();
        var ext = extension.Trim();
        return _fileSessions.TryGetValue(sessionId, out var session)
               && session.PreemptPausedExtensions.ContainsKey(ext);
    }

    /// <summary>
    /// Only marks extensions of a session that already exists; it does not create one.
    /// </summary>
    private void MarkFileExtensionsPreemptPaused(string fileSessionId, IEnumerable<string> extensions)
    {
        if (!_fileSessions.TryGetValue(fileSessionId.Trim(), out var session))
        {
            return;
        }

        foreach (var ext in extensions)
        {
            if (!string.IsNullOrWhiteSpace(ext))
            {
                session.PreemptPausedExtensions[ext.Trim()] = 0;
            }
        }
    }

    /// <summary>
    /// After removing the marks, it tries to end the session's suspended state. That succeeds only
    /// when no marks, outstanding borrows or running restore remain.
    /// </summary>
    private void ClearFileExtensionsPreemptPaused(string fileSessionId, IEnumerable<string> extensions)
    {
        if (!_fileSessions.TryGetValue(fileSessionId.Trim(), out var session))
        {
            return;
        }

        foreach (var ext in extensions)
        {
            if (!string.IsNullOrWhiteSpace(ext))
            {
                session.PreemptPausedExtensions.TryRemove(ext.Trim(), out _);
            }
        }

        TryClearFileSessionPreemptSuspended(fileSessionId);
    }

    /// <summary>
    /// Clears PreemptSuspended only when the session has no paused extensions left, no other
    /// session holds its legs, and no borrow restore is running; otherwise the session stays
    /// suspended.
    /// </summary>
    private void TryClearFileSessionPreemptSuspended(string fileSessionId)
    {
        if (!_fileSessions.TryGetValue(fileSessionId.Trim(), out var session))
        {
            return;
        }

        if (!session.PreemptPausedExtensions.IsEmpty
            || HasOutstandingBorrowsFromFileSession(fileSessionId))
        {
            return;
        }

        if (IsBorrowRestoreInProgress(fileSessionId))
        {
            return;
        }

        Interlocked.Exchange(ref session.PreemptSuspended, 0);
    }

    /// <summary>
    /// Resets the paused set, the suspended flag and the completion flag together; used when a
    /// session is fully hung up.
    /// </summary>
    private void ClearFileSessionPreemptState(string? fileSessionId)
    {
        if (string.IsNullOrWhiteSpace(fileSessionId))
        {
            return;
        }

        var sessionId = fileSessionId.Trim();
        if (!_fileSessions.TryGetValue(sessionId, out var session))
        {
            return;
        }

        session.PreemptPausedExtensions.Clear();
        Interlocked.Exchange(ref session.PreemptSuspended, 0);
        Interlocked.Exchange(ref session.CompletionSignaled, 0);
    }

    /// <summary>
    /// True if at least one active, non-live leg of the session is not preempt-paused, meaning
    /// audio would actually be sent on the next tick.
    /// </summary>
    private bool HasDeliveringFileCalls(string fileSessionId)
    {
        var sessionId = fileSessionId.Trim();
        return _calls.Values.Any(call =>
            !call.IsLive
            && IsCallSipActive(call)
            && string.Equals(call.FileSessionId, sessionId, StringComparison.Ordinal)
            && !IsFileExtensionPreemptPaused(sessionId, call.Extension));
    }

    /// <summary>
    /// Lets an incoming file session take over an extension's existing leg instead of placing a new
    /// INVITE. The leg must be an active file leg owned by a different session, that owner must
    /// still exist and have the extension preempt-paused, and no restore or restore reconnect may
    /// touch the leg. Otherwise it returns false without changes.
    /// </summary>
    private bool TryBorrowFileCallForSession(string extension, string newSessionId)
    {
        if (string.IsNullOrWhiteSpace(extension) || string.IsNullOrWhiteSpace(newSessionId))
        {
            return false;
        }

        var ext = extension.Trim();
        var incomingSessionId = newSessionId.Trim();
        if (!_calls.TryGetValue(ext, out var call) || call.IsLive || !IsCallSipActive(call)
            || string.IsNullOrWhiteSpace(call.FileSessionId))
        {
            return false;
        }

        var originSessionId = call.FileSessionId.Trim();
        if (string.Equals(originSessionId, incomingSessionId, StringComparison.Ordinal))
        {
            return false;
        }

        if (!IsFileExtensionPreemptPaused(originSessionId, ext))
        {
            return false;
        }

        if (!_fileSessions.TryGetValue(originSessionId, out _))
        {
            return false;
        }

        if (IsBorrowChainRestoring(call) || IsExtensionBorrowReconnectBusy(ext))
        {
            return false;
        }

        // The origin's pause mark is cleared before ownership moves and the incoming session's
        // mark after it, so the pump delivers the incoming session's audio on this leg without
        // waiting for a further resume.
        ClearFileExtensionsPreemptPaused(originSessionId, [ext]);
        PushFileBorrowStack(call, originSessionId, incomingSessionId);

        ClearFileExtensionsPreemptPaused(incomingSessionId, [ext]);

        Log($"Borrow file call ext={ext} from={originSessionId} to={incomingSessionId}");
        return true;
    }

    /// <summary>
    /// Returns every leg this session borrowed to the session it came from, grouped by origin. Each
    /// origin then restarts playback and reconnects missing extensions, one origin after another.
    /// Legs are popped from a snapshot, so legs added meanwhile are not touched.
    /// </summary>
    private async Task ReleaseBorrowedFileCallsForSessionAsync(
        string? releasingSessionId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(releasingSessionId))
        {
            return;
        }

        var sid = releasingSessionId.Trim();
        var restoredByOrigin = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var call in _calls.Values.ToArray())
        {
            if (!TryPopFileBorrowStack(call, sid, out var origin))
            {
                continue;
            }

            Log("Return borrowed file call ext=" + call.Extension + " to=" + origin);
            BroadcastTaskDiagLog.SipBorrowReturn(sid, call.Extension, origin);
            if (!restoredByOrigin.TryGetValue(origin, out var list))
            {
                list = new List<string>();
                restoredByOrigin[origin] = list;
            }

            list.Add(call.Extension);
        }

        AppendMissingBorrowReleaseTargets(sid, restoredByOrigin);

        foreach (var (origin, extensions) in restoredByOrigin)
        {
            await SeamlessRestoreFileSessionExtensionsAsync(origin, extensions, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Brings an origin back after its lines are returned. It clears the pause marks for these
    /// extensions, unpauses the session, clears suspension and completion flags where allowed, and
    /// restarts the file from position 0. It then re-INVITEs any remembered or returned extension
    /// not already connected for the origin.
    /// </summary>
    private async Task SeamlessRestoreFileSessionExtensionsAsync(
        string originSessionId,
        IReadOnlyList<string> extensions,
        CancellationToken cancellationToken = default)
    {
        if (extensions.Count == 0)
        {
            return;
        }

        var sessionId = originSessionId.Trim();
        ClearFileExtensionsPreemptPaused(originSessionId, extensions);
        _pausedFileSessions.TryRemove(originSessionId, out _);
        ResumeFileSessionAsync(originSessionId);
        ClearHandoffRestorePreemptFlags(originSessionId);
        ForceRestartFilePlaybackForSession(originSessionId);

        var restoreExtensions = GetFileSessionTargetExtensions(sessionId)
            .Concat(extensions)
            .Where(ext => !string.IsNullOrWhiteSpace(ext))
            .Select(ext => ext.Trim())
            .Distinct(StringComparer.Ordinal)
            .Where(ext => !HasActiveFileCallForSession(sessionId, ext))
            .ToArray();
        if (restoreExtensions.Length == 0)
        {
            return;
        }

        await ReconnectAfterBorrowRestoreAsync(originSessionId, restoreExtensions)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Splits reconnect targets three ways. Legs already connected for the session are only
    /// counted; extensions lent to another session are skipped so the borrower keeps them; the rest
    /// are returned for INVITE.
    /// </summary>
    private List<SipBroadcastTarget> SplitFileReconnectTargets(
        string fileSessionId,
        List<SipBroadcastTarget> targets,
        out int alreadyConnected)
    {
        var connected = 0;
        var pending = new List<SipBroadcastTarget>();
        foreach (var target in targets)
        {
            if (HasActiveFileCallForSession(fileSessionId, target.Extension))
            {
                connected++;
                continue;
            }

            if (_calls.TryGetValue(target.Extension, out var call)
                && IsFileExtensionBorrowedAway(call, fileSessionId))
            {
                continue;
            }

            pending.Add(target);
        }

        alreadyConnected = connected;
        return pending;
    }

    /// <summary>
    /// Only records the extensions. Legs stay connected, and PushLivePcm8kMono stops sending to
    /// them until they are resumed or handed off.
    /// </summary>
    public Task PauseLiveExtensionsForPreemptionAsync(IEnumerable<string> extensions, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        foreach (var ext in extensions)
        {
            if (!string.IsNullOrWhiteSpace(ext))
            {
                _livePreemptPausedExtensions[ext.Trim()] = 0;
            }
        }

        return Task.CompletedTask;
    }

    public Task ResumeLiveExtensionsFromPreemptionAsync(IEnumerable<string> extensions, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        foreach (var ext in extensions)
        {
            if (!string.IsNullOrWhiteSpace(ext))
            {
                _livePreemptPausedExtensions.TryRemove(ext.Trim(), out _);
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// True if any file leg owned by the session has a non-empty ancestor stack, meaning it plays
    /// on at least one borrowed line.
    /// </summary>
    private bool SessionUsesBorrowedLines(string? fileSessionId)
    {
        if (string.IsNullOrWhiteSpace(fileSessionId))
        {
            return false;
        }

        var sessionId = fileSessionId.Trim();
        return _calls.Values.Any(call =>
            !call.IsLive
            && string.Equals(call.FileSessionId, sessionId, StringComparison.Ordinal)
            && call.FileBorrowAncestorStack.Count > 0);
    }

    /// <summary>
    /// Sends 10 frames of gain-scaled silence back to back to each active, unpaused file leg of the
    /// session, so RTP is flowing on those legs before the pump's next frame. With 3 legs that is
    /// 30 sends of one shared payload.
    /// </summary>
    private void PrimeRtpAfterPrioritySwitch(string fileSessionId)
    {
        if (!_fileSessions.TryGetValue(fileSessionId, out var session))
        {
            return;
        }

        var calls = _calls.Values.Where(call =>
            !call.IsLive
            && call.UserAgent.IsCallActive
            && string.Equals(call.FileSessionId, fileSessionId, StringComparison.Ordinal)
            && !session.PreemptPausedExtensions.ContainsKey(call.Extension)).ToArray();
        if (calls.Length == 0)
        {
            return;
        }

        var silence = new short[FilePumpSamplesPerFrame];
        BroadcastPlaybackGain.ApplyToSamples(silence, ResolveFileSessionGain(fileSessionId));
        var payload = _liveEncoder.EncodeAudio(silence, LivePcmuFormat);
        for (var frame = 0; frame < PrioritySwitchPrimeFrames; frame++)
        {
            foreach (var call in calls)
            {
                call.MediaSession.SendAudio((uint)silence.Length, payload);
            }
        }

        Log($"Priority switch RTP prime session={fileSessionId} calls={calls.Length} " +
            $"frames={PrioritySwitchPrimeFrames}");
    }

    /// <summary>
    /// Creates an empty session holding only its id when none exists, so targets and preemption
    /// marks can be stored before a stream is opened.
    /// </summary>
    private void EnsureFilePumpSessionShell(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return;
        }

        _fileSessions.GetOrAdd(
            sessionId.Trim(),
            id => new FilePumpSession { SessionId = id });
    }

    /// <summary>
    /// Resets a session for a new file: not started, the new loop setting, not completed, no pause
    /// marks, not suspended, no reconnect state. Under the pump lock the old stream is disposed and
    /// the new one opened at position 0, and the global pause is lifted. Playback itself starts
    /// later through TryBeginFilePlaybackOnce or ForceRestartFilePlaybackForSession.
    /// </summary>
    private void OpenFilePump(string sessionId, string pcmPath, bool loopFilePlayback)
    {
        var session = _fileSessions.GetOrAdd(sessionId, id => new FilePumpSession { SessionId = id });
        session.PlaybackStarted = 0;
        session.Loop = loopFilePlayback;
        Interlocked.Exchange(ref session.CompletionSignaled, 0);
        session.PreemptPausedExtensions.Clear();
        Interlocked.Exchange(ref session.PreemptSuspended, 0);
        ClearFileLegReconnectState(sessionId);

        lock (_filePumpSync)
        {
            session.Stream?.Dispose();
            session.Stream = new FileStream(pcmPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            session.Length = session.Stream.Length;
            session.Position = 0;
            _filePlaybackPaused = false;
        }
    }

    /// <summary>
    /// Stops the timer and disposes every stream under the pump lock, then forgets all sessions and
    /// lifts the global pause. Remembered targets and flags are dropped with them.
    /// </summary>
    private void CloseAllFilePumpResources()
    {
        lock (_filePumpSync)
        {
            StopFilePumpTimer();
            foreach (var session in _fileSessions.Values)
            {
                session.Stream?.Dispose();
                session.Stream = null;
                session.Position = 0;
                session.Length = 0;
            }

            _fileSessions.Clear();
            _filePlaybackPaused = false;
        }
    }

    /// <summary>
    /// Forgets one session's gain, pause state and stream. It then stops the timer when no session
    /// is left or no file leg remains. An unknown session id is ignored.
    /// </summary>
    private void RemoveFilePumpSession(string sessionId)
    {
        if (!_fileSessions.TryRemove(sessionId, out var session))
        {
            return;
        }

        ClearFileSessionGain(sessionId);

        ClearPausedFileSession(sessionId);

        lock (_filePumpSync)
        {
            session.Stream?.Dispose();
        }

        if (_fileSessions.IsEmpty)
        {
            StopFilePumpTimer();
            return;
        }

        if (!_calls.Values.Any(call => !call.IsLive))
        {
            StopFilePumpTimer();
        }
    }

    /// <summary>
    /// The compare-exchange from 0 to 1 makes this run once per opened file: a second caller finds
    /// PlaybackStarted already 1 and returns. The first caller rewinds to 0 under the lock and
    /// starts the pump timer if allowed.
    /// </summary>
    private void TryBeginFilePlaybackOnce(string sessionId)
    {
        if (!_fileSessions.TryGetValue(sessionId, out var session))
        {
            return;
        }

        if (Interlocked.CompareExchange(ref session.PlaybackStarted, 1, 0) != 0)
        {
            return;
        }

        lock (_filePumpSync)
        {
            if (session.Stream is not null)
            {
                session.Position = 0;
                session.Stream.Position = 0;
            }
        }

        StartFilePumpIfNeeded();
    }

    /// <summary>
    /// Unlike TryBeginFilePlaybackOnce, this always rewinds to 0 and marks the session started and
    /// not completed, so a session that takes over or gets back lines plays its file from the top.
    /// </summary>
    private void ForceRestartFilePlaybackForSession(string sessionId, bool primeRtpAfterPrioritySwitch = false)
    {
        if (!_fileSessions.TryGetValue(sessionId, out var session))
        {
            return;
        }

        Interlocked.Exchange(ref session.CompletionSignaled, 0);
        Interlocked.Exchange(ref session.PlaybackStarted, 1);
        lock (_filePumpSync)
        {
            if (session.Stream is not null)
            {
                session.Position = 0;
                session.Stream.Position = 0;
            }
        }

        // Silence priming is sent when the caller asks for it or when the session already plays on
        // borrowed lines.
        if (primeRtpAfterPrioritySwitch || SessionUsesBorrowedLines(sessionId))
        {
            PrimeRtpAfterPrioritySwitch(sessionId);
        }

        Log($"ForceRestartFilePlayback session={sessionId} len={session.Length} loop={session.Loop} " +
            $"preemptSuspended={session.PreemptSuspended} preemptPaused={session.PreemptPausedExtensions.Count}");
        StartFilePumpIfNeeded();
    }

    /// <summary>
    /// Starts playback after the first legs answered. Borrowed lines force a restart with priming;
    /// new lines start once. The session's own pause is then lifted and the timer started if
    /// allowed.
    /// </summary>
    private async Task KickstartFileSessionPlaybackAfterConnectAsync(
        string sessionId,
        bool borrowedLines,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (borrowedLines)
        {
            ForceRestartFilePlaybackForSession(sessionId, primeRtpAfterPrioritySwitch: true);
        }
        else
        {
            TryBeginFilePlaybackOnce(sessionId);
        }

        await ResumeFileSessionAsync(sessionId).ConfigureAwait(false);
        StartFilePumpIfNeeded();
    }

    /// <summary>
    /// Creates the timer only when playback is not globally paused, at least one non-live leg
    /// exists, and no timer is running. A due time of 0 fires the first tick immediately, then
    /// every 20 ms.
    /// </summary>
    private void StartFilePumpIfNeeded()
    {
        lock (_filePumpSync)
        {
            if (_filePlaybackPaused
                || !_calls.Values.Any(call => !call.IsLive)
                || _filePumpTimer is not null)
            {
                return;
            }

            _filePumpTimer = new Timer(FilePumpTick, null, 0, FilePumpPeriodMs);
        }
    }

    private void StopFilePumpTimer()
    {
        lock (_filePumpSync)
        {
            _filePumpTimer?.Dispose();
            _filePumpTimer = null;
        }
    }

    /// <summary>
    /// Timer tick shared by all sessions. For each unpaused session it finds the legs it owns and
    /// treats a missing or dead set of legs as a delivery gap. It skips sessions whose legs are all
    /// preempt-paused. Otherwise it reads one 20 ms frame, applies the session gain, encodes the
    /// frame once and sends it to each delivering leg.
    /// </summary>
    private void FilePumpTick(object? state)
    {
        if (_filePlaybackPaused)
        {
            return;
        }

        // With no legs at all, only finished non-looping sessions are completed; nothing is read
        // or sent.
        if (_calls.IsEmpty)
        {
            CompleteNonLoopingFileSessions();
            return;
        }

        foreach (var session in _fileSessions.Values)
        {
            if (_pausedFileSessions.ContainsKey(session.SessionId))
            {
                continue;
            }

            // An empty file that was started ends at once instead of waiting for a read.
            if (session.Length <= 0
                && session.PlaybackStarted != 0
                && !session.Loop)
            {
                TryCompleteFileSession(session.SessionId);
                continue;
            }

            var callArray = _calls.Values.Where(call =>
                !call.IsLive && string.Equals(call.FileSessionId, session.SessionId, StringComparison.Ordinal)).ToArray();
            if (callArray.Length == 0)
            {
                // With no leg at all for this session, a gap is reported only after playback
                // started, while no other session holds its lines, and while no leg of any kind
                // still names it; a leg handed to live talk keeps its FileSessionId.
                if (session.PlaybackStarted != 0
                    && !HasOutstandingBorrowsFromFileSession(session.SessionId)
                    && !_calls.Values.Any(call => string.Equals(call.FileSessionId, session.SessionId, StringComparison.Ordinal)))
                {
                    HandleFileSessionDeliveryGap(session.SessionId);
                }

                continue;
            }

            var activeCalls = callArray.Where(IsCallSipActive).ToArray();
            if (activeCalls.Length == 0)
            {
                // Legs exist but none is SIP-active. A suspended session expects that, so only an
                // unsuspended one triggers recovery.
                if (session.PreemptSuspended == 0)
                {
                    HandleFileSessionDeliveryGap(session.SessionId);
                }

                continue;
            }

            var deliveringCalls = activeCalls
                .Where(call => !session.PreemptPausedExtensions.ContainsKey(call.Extension))
                .ToArray();
            // Every active leg is preempt-paused, so no frame is read and the position stays put
            // until delivery resumes.
            if (deliveringCalls.Length == 0)
            {
                continue;
            }

            // Also logs every tick until playback starts, so a session waiting to begin shows up
            // in the detail log.
            if (Interlocked.Increment(ref _filePumpLogTickCounter) % 250 == 1 || session.PlaybackStarted == 0)
            {
                LogDetail($"File pump deliver session={session.SessionId} calls={deliveringCalls.Length} " +
                          $"pos={session.Position}/{session.Length} started={session.PlaybackStarted} loop={session.Loop}");
            }

            try
            {
                // An empty frame means end of data or no stream; where needed, completion was
                // already triggered inside the read.
                var samples = ReadNextPcmFrame(session);
                if (samples.Length == 0)
                {
                    continue;
                }

                BroadcastPlaybackGain.ApplyToSamples(samples, ResolveFileSessionGain(session.SessionId));

                var payload = _liveEncoder.EncodeAudio(samples, LivePcmuFormat);
                foreach (var call in deliveringCalls)
                {
                    // The RTP duration is the full 160-sample frame, also for a zero-padded last
                    // frame.
                    call.MediaSession.SendAudio((uint)samples.Length, payload);
                }
            }
            catch (Exception ex)
            {
                Log($"File pump failed session={session.SessionId}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Reads the next 320-byte frame at the session position under the pump lock and returns 160
    /// samples. With a 1000-byte file, three full reads move the position to 960. The fourth reads
    /// 40 bytes, gives 20 samples plus 140 zeros, and moves it to 1000. The next call finds
    /// position equal to length and either completes a non-looping session or rewinds a looping one
    /// to 0.
    /// </summary>
    private short[] ReadNextPcmFrame(FilePumpSession session)
    {
        lock (_filePumpSync)
        {
            if (session.Stream is null || session.Length <= 0)
            {
                return [];
            }

            const int byteCount = FilePumpSamplesPerFrame * 2;
            var buffer = new byte[byteCount];
            if (session.Position >= session.Length && session.Length > 0)
            {
                if (!session.Loop)
                {
                    TryCompleteFileSession(session.SessionId);
                    return [];
                }

                session.Position = 0;
            }

            // The stream is repositioned from the session field before every read, so changes to
            // Position made elsewhere take effect on the next frame.
            session.Stream.Position = session.Position;
            var read = session.Stream.Read(buffer, 0, byteCount);
            // A read of 0 bytes before Length is reached, for instance if the file shrank, is
            // handled like the end: completion, or one rewind and retry for a looping session.
            if (read <= 0)
            {
                if (!session.Loop)
                {
                    TryCompleteFileSession(session.SessionId);
                    return [];
                }

                session.Position = 0;
                session.Stream.Position = 0;
                read = session.Stream.Read(buffer, 0, byteCount);
                if (read <= 0)
                {
                    return [];
                }
            }

            session.Position += read;
            var sampleCount = read / 2;
            var frame = new short[FilePumpSamplesPerFrame];
            // BlockCopy turns the raw bytes into 16-bit samples in machine byte order. An odd
            // trailing byte lands in one more sample that read / 2 does not count, and the clear
            // below zeroes it.
            Buffer.BlockCopy(buffer, 0, frame, 0, read);
            if (sampleCount < FilePumpSamplesPerFrame)
            {
                Array.Clear(frame, sampleCount, FilePumpSamplesPerFrame - sampleCount);
            }

            return frame;
        }
    }

    /// <summary>
    /// Used when no legs remain: started, non-looping sessions whose pump reached the end are
    /// completed; looping or unstarted ones are left as they are.
    /// </summary>
    private void CompleteNonLoopingFileSessions()
    {
        foreach (var session in _fileSessions.Values)
        {
            if (session.Loop || session.PlaybackStarted == 0)
            {
                continue;
            }

            if (!SessionPumpReachedEnd(session))
            {
                continue;
            }

            TryCompleteFileSession(session.SessionId);
        }
    }

    /// <summary>
    /// A started, non-looping session counts as ended when it is empty or when its position has
    /// reached the length; looping or unstarted sessions never do.
    /// </summary>
    private static bool SessionPumpReachedEnd(FilePumpSession session)
    {
        if (session.Loop || session.PlaybackStarted == 0)
        {
            return false;
        }

        if (session.Length <= 0)
        {
            return true;
        }

        return session.Position >= session.Length;
    }

    /// <summary>
    /// Tries to end a session's playback and may be called repeatedly from the pump, from reconcile
    /// and from gap handling. It returns without action while another session holds its lines,
    /// while it is suspended and not at the end, while leg recovery is pending, or while legs are
    /// active and the end has not been reached. CompletionSignaled then lets only one caller
    /// proceed, and the hang-up runs in Task.Run so the pump thread, which may hold the pump lock,
    /// does not wait for SIP teardown.
    /// </summary>
    private void TryCompleteFileSession(string sessionId)
    {
        if (!_fileSessions.TryGetValue(sessionId, out var session))
        {
            return;
        }

        if (HasOutstandingBorrowsFromFileSession(sessionId))
        {
            return;
        }

        if (session.PreemptSuspended != 0 && !SessionPumpReachedEnd(session))
        {
            return;
        }

        if (IsFileSessionLegRecoveryPending(sessionId))
        {
            return;
        }

        if (HasActiveFileCalls(sessionId))
        {
            lock (_filePumpSync)
            {
                if (!SessionPumpReachedEnd(session))
                {
                    return;
                }
            }
        }

        if (Interlocked.CompareExchange(ref session.CompletionSignaled, 1, 0) != 0)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                // When the hook returns true, the session is kept and nothing is hung up.
                // CompletionSignaled stays 1 until OpenFilePump,
                // ForceRestartFilePlaybackForSession or another reset clears it, so
                // IsFileSessionActive reports the session as inactive in the meantime.
                if (TryContinueAfterFileEof?.Invoke(sessionId) == true)
                {
                    return;
                }

                long position;
                long length;
                bool loop;
                lock (_filePumpSync)
                {
                    position = session.Position;
                    length = session.Length;
                    loop = session.Loop;
                }

                BroadcastTaskDiagLog.PriorityPlaybackLost(
                    sessionId,
                    null,
                    "natural_eof",
                    $"pos={position} len={length} loop={(loop ? 1 : 0)} -> hangup");
                await HangupPlaybackSessionAsync(sessionId).ConfigureAwait(false);
                NotifyFileSessionPlaybackCompleted(sessionId);
            }
            catch (Exception ex)
            {
                Log($"File session complete failed session={sessionId}: {ex.Message}");
                NotifyFileSessionPlaybackCompleted(sessionId);
            }
        });
    }

    /// <summary>
    /// Optional hook called with the session id at a natural end. Returning true keeps the session
    /// and its legs instead of having them hung up.
    /// </summary>
    public Func<string, bool>? TryContinueAfterFileEof { get; set; }

    /// <summary>
    /// Swaps the file of an existing session in place. It returns false for a blank id or path, a
    /// missing file, or an unknown session. Otherwise it reopens the stream with the new loop
    /// setting and starts it from 0, keeping the connected legs.
    /// </summary>
    public bool TryReplaceFileSessionPcm(
        string? fileSessionId,
        string pcm8kMonoRawPath,
        bool loopFilePlayback = false)
    {
        if (string.IsNullOrWhiteSpace(fileSessionId)
            || string.IsNullOrWhiteSpace(pcm8kMonoRawPath)
            || !File.Exists(pcm8kMonoRawPath)
            || !_fileSessions.ContainsKey(fileSessionId.Trim()))
        {
            return false;
        }

        var sessionId = fileSessionId.Trim();
        OpenFilePump(sessionId, pcm8kMonoRawPath, loopFilePlayback);
        TryBeginFilePlaybackOnce(sessionId);
        return true;
    }

    /// <summary>
    /// Records the extension and URI of each target on the session, creating a shell if needed.
    /// Entries accumulate and are not removed here, so later reconnects also cover targets from
    /// earlier plays of the same session.
    /// </summary>
    private void RememberFileSessionTargets(string fileSessionId, IEnumerable<SipBroadcastTarget> targets)
    {
        if (string.IsNullOrWhiteSpace(fileSessionId))
        {
            return;
        }

        var sessionId = fileSessionId.Trim();
        EnsureFilePumpSessionShell(sessionId);
        if (!_fileSessions.TryGetValue(sessionId, out var session))
        {
            return;
        }

        foreach (var target in targets)
        {
            if (string.IsNullOrWhiteSpace(target.Extension))
            {
                continue;
            }

            var ext = target.Extension.Trim();
            session.TargetExtensions[ext] = 0;
            if (!string.IsNullOrWhiteSpace(target.DestinationUri))
            {
                session.TargetDestinationUris[ext] = target.DestinationUri.Trim();
            }
        }
    }

    /// <summary>
    /// Prefers the URI remembered for the session and falls back to the URI of whatever leg now
    /// occupies the extension; returns false when neither exists.
    /// </summary>
    private bool TryGetFileSessionTargetUri(string fileSessionId, string? extension, out string destinationUri)
    {
        destinationUri = string.Empty;
        if (string.IsNullOrWhiteSpace(fileSessionId) || string.IsNullOrWhiteSpace(extension))
        {
            return false;
        }

        var sessionId = fileSessionId.Trim();
        var ext = extension.Trim();
        if (_fileSessions.TryGetValue(sessionId, out var session)
            && session.TargetDestinationUris.TryGetValue(ext, out var uri)
            && !string.IsNullOrWhiteSpace(uri))
        {
            destinationUri = uri;
            return true;
        }

        if (_calls.TryGetValue(ext, out var call) && !string.IsNullOrWhiteSpace(call.DestinationUri))
        {
            destinationUri = call.DestinationUri;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Uses the remembered target extensions when there are any, otherwise the extensions of legs
    /// currently owned by the session.
    /// </summary>
    private IReadOnlyList<string> GetFileSessionTargetExtensions(string fileSessionId)
    {
        if (string.IsNullOrWhiteSpace(fileSessionId))
        {
            return [];
        }

        var sessionId = fileSessionId.Trim();
        if (_fileSessions.TryGetValue(sessionId, out var session) && !session.TargetExtensions.IsEmpty)
        {
            return session.TargetExtensions.Keys.ToArray();
        }

        return _calls.Values
            .Where(call => string.Equals(call.FileSessionId, sessionId, StringComparison.Ordinal))
            .Select(call => call.Extension)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Extensions without a known URI are logged and left out, so the result can be shorter than
    /// the input or empty.
    /// </summary>
    private List<SipBroadcastTarget> BuildFileSessionReconnectTargets(
        string fileSessionId,
        IReadOnlyList<string> extensions)
    {
        var list = new List<SipBroadcastTarget>();
        foreach (var ext in extensions)
        {
            if (string.IsNullOrWhiteSpace(ext))
            {
                continue;
            }

            var extension = ext.Trim();
            if (!TryGetFileSessionTargetUri(fileSessionId, extension, out var destinationUri))
            {
                Log($"Borrow restore skip ext={extension} session={fileSessionId}: no destination URI");
                continue;
            }

            list.Add(new SipBroadcastTarget
            {
                Extension = extension,
                DestinationUri = destinationUri
            });
        }

        return list;
    }

    public Task NotifyHotspotMusicMulticastStartAsync(
        IReadOnlyList<SipHotspotMusicNotifyTarget> targets,
        string hotspotDomain = DefaultHotspotDomain,
        CancellationToken cancellationToken = default)
        => SendHotspotMcastDynamicNotifyAsync(targets, hotspotDomain, start: true, cancellationToken);

    public Task NotifyHotspotMusicMulticastStopAsync(
        IReadOnlyList<SipHotspotMusicNotifyTarget> targets,
        string hotspotDomain = DefaultHotspotDomain,
        CancellationToken cancellationToken = default)
        => SendHotspotMcastDynamicNotifyAsync(targets, hotspotDomain, start: false, cancellationToken);

    /// <summary>
    /// Sends one NOTIFY per hotspot target to start or stop multicast music. Targets with a blank
    /// device address, a blank multicast host, or a multicast port outside 1024 to 65535 are
    /// skipped. The request text comes from SipHotspotMcastDynamicNotifyBuilder and is parsed, and
    /// its request URI is replaced by the client id at the device's SIP port before sending.
    /// </summary>
    private async Task SendHotspotMcastDynamicNotifyAsync(
        IReadOnlyList<SipHotspotMusicNotifyTarget> targets,
        string hotspotDomain,
        bool start,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (targets.Count == 0)
        {
            return;
        }

        WarmUpTransport();
        var transport = EnsureTransport();
        // The local address cached by EnsureTransport is preferred. If neither it nor the primary
        // IPv4 lookup gives an address, nothing is sent.
        var localIp = _localIp?.ToString() ?? SipLocalNetwork.ResolvePrimaryIPv4();
        if (string.IsNullOrWhiteSpace(localIp))
        {
            Log("Hotspot NOTIFY skipped: PreferredLocalIp not set");
            return;
        }

        foreach (var target in targets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(target.DeviceIp)
                || string.IsNullOrWhiteSpace(target.MulticastHost)
                || target.MulticastPort is < 1024 or > 65535)
            {
                continue;
            }

            var request = SIPRequest.ParseSIPRequest(start
                ? SipHotspotMcastDynamicNotifyBuilder.Build(localIp, OutboundSipPort, target, hotspotDomain)
                : SipHotspotMcastDynamicNotifyBuilder.BuildStop(localIp, OutboundSipPort, target, hotspotDomain));
            var deviceIp = target.DeviceIp.Trim();
            var dest = SIPURI.ParseSIPURI(
                $"sip:{target.HotspotClientId.Trim()}@{deviceIp}:{target.DeviceSipPort}");
            request.URI = dest;
            await transport.SendRequestAsync(request, false).ConfigureAwait(false);
            Log($"Hotspot NOTIFY {(start ? "IBC_MC_START" : "IBC_MC_END")} client={target.HotspotClientId.Trim()} " +
                $"mc={target.MulticastHost}:{target.MulticastPort} vol={target.PhoneVolume} dest={deviceIp}:{target.DeviceSipPort}");
        }
    }

    private void WireHotspotTransport(SIPTransport transport)
    {
        transport.SIPTransportRequestReceived += OnHotspotTransportRequestReceived;
    }

    /// <summary>
    /// Answers hotspot registrations on the shared transport. Only REGISTER requests whose To
    /// header mentions the default hotspot domain and carries a user part get a 200 OK; everything
    /// else returns without a reply here. Expires echoes the request's positive value or defaults
    /// to 30 seconds, and the send is not awaited.
    /// </summary>
    private Task OnHotspotTransportRequestReceived(
        SIPEndPoint localEndPoint,
        SIPEndPoint remoteEndPoint,
        SIPRequest request)
    {
        if (request.Method != SIPMethodsEnum.REGISTER)
        {
            return Task.CompletedTask;
        }

        var toUri = request.Header.To?.ToString() ?? string.Empty;
        if (!toUri.Contains(DefaultHotspotDomain, StringComparison.OrdinalIgnoreCase))
        {
            return Task.CompletedTask;
        }

        var clientId = request.Header.To?.ToURI?.User;
        if (string.IsNullOrWhiteSpace(clientId))
        {
            return Task.CompletedTask;
        }

        var expiresSec = request.Header.Expires > 0 ? request.Header.Expires : 30;
        var response = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null);
        response.Header.Expires = expiresSec;
        response.Header.UserAgent = "RENLELIN Hotspot";
        EnsureTransport().SendResponseAsync(response);
        Log($"Hotspot REGISTER ok ext={clientId} from={remoteEndPoint}");
        return Task.CompletedTask;
    }

    /// <summary>
    /// The limit applies to each list after deduplication, so it guards a single request rather
    /// than the total across calls.
    /// </summary>
    private static void EnsureTargetCount(List<SipBroadcastTarget> list)
    {
        if (list.Count > MaxBroadcastTargets)
        {
            throw new InvalidOperationException($"单次广播最多支持 {MaxBroadcastTargets} 台终端，当前 {list.Count} 台。");
        }
    }

    /// <summary>
    /// Invites file legs for one session with at most 12 in flight and collects failures as
    /// user-facing strings. The first answered leg starts playback from position 0, so audio begins
    /// before slower legs answer. The method still returns only after every invite has finished,
    /// because allDone is awaited after WhenAny.
    /// </summary>
    private async Task<SipBroadcastCallResult> InviteAllForFileAsync(
        List<SipBroadcastTarget> list,
        string fileSessionId,
        CancellationToken cancellationToken,
        int inviteTimeoutSeconds = FileInviteTimeoutSeconds,
        bool retryInviteAfterRinging = false)
    {
        var failures = new ConcurrentBag<string>();
        var connected = 0;
        var remaining = list.Count;
        // RunContinuationsAsynchronously keeps the awaiting code from running inline on the invite
        // task that sets the result.
        var readyToReturn = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var parallelGate = new SemaphoreSlim(InviteParallelism, InviteParallelism);

        var inviteTasks = list.Select(async target =>
        {
            await parallelGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var result = await CallOneFileAsync(
                        target,
                        fileSessionId,
                        cancellationToken,
                        inviteTimeoutSeconds,
                        retryInviteAfterRinging).ConfigureAwait(false);
                    if (result.Ok)
                    {
                        Interlocked.Increment(ref connected);
                        TryBeginFilePlaybackOnce(fileSessionId);
                        readyToReturn.TrySetResult();
                        return;
                    }

                    // A leg that rang but then timed out is reported as skipped rather than
                    // failed.
                    if (result.TimedOutAfterRinging)
                    {
                        Log($"INVITE skipped ext={target.Extension} (timeout after ringing)");
                        failures.Add($"{target.Extension}: 已跳过（振铃后超时）");
                        return;
                    }

                    failures.Add(FormatInviteFailure(target.Extension, result.Detail));
                    return;
                }
                catch (TimeoutException)
                {
                    Log($"INVITE skipped ext={target.Extension} (timeout)");
                    failures.Add($"{target.Extension}: 已跳过（呼叫超时）");
                    return;
                }
                catch (Exception ex)
                {
                    Log($"Call failed ext={target.Extension} dest={target.DestinationUri}: {ex.Message}");
                    failures.Add($"{target.Extension}: {ex.Message}");
                    return;
                }
            }
            finally
            {
                parallelGate.Release();
                // The remaining counter also completes the ready signal when every invite failed,
                // so WhenAny below is released in either case.
                if (Interlocked.Decrement(ref remaining) == 0)
                {
                    readyToReturn.TrySetResult();
                }
            }
        }).ToArray();

        var allDone = Task.WhenAll(inviteTasks);
        await Task.WhenAny(readyToReturn.Task, allDone).ConfigureAwait(false);
        await allDone.ConfigureAwait(false);
        return BuildInviteResult(list.Count, Volatile.Read(ref connected), failures);
    }

    private static SipBroadcastCallResult BuildInviteResult(
        int requestedCount,
        int connectedCount,
        ConcurrentBag<string> failures)
        => new()
        {
            RequestedCount = requestedCount,
            ConnectedCount = connectedCount,
            Failures = failures.ToList()
        };

    /// <summary>
    /// Fires the file INVITEs on the thread pool with no cancellation and the restore policy.
    /// Results are discarded and only an unexpected fault is logged. The list is copied, so later
    /// changes by the caller do not affect it.
    /// </summary>
    private void StartRemainingFileInvitesInBackground(List<SipBroadcastTarget> list, string fileSessionId)
    {
        if (list.Count == 0)
        {
            return;
        }

        var pending = list.ToList();
        var sessionId = fileSessionId.Trim();
        _ = Task.Run(async () =>
        {
            try
            {
                await InviteAllForFileAsync(
                    pending,
                    sessionId,
                    CancellationToken.None,
                    inviteTimeoutSeconds: FileRestoreInviteTimeoutSeconds,
                    retryInviteAfterRinging: true).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log($"Background file INVITE failed session={sessionId}: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// Runs the given invite delegate for each target, at most 12 at once, and waits for all of
    /// them. Timeouts and exceptions become failure strings instead of propagating.
    /// </summary>
    private async Task<SipBroadcastCallResult> InviteAllAsync(
        List<SipBroadcastTarget> list,
        Func<SipBroadcastTarget, Task<InviteOneResult>> inviteOne,
        CancellationToken cancellationToken)
    {
        var failures = new ConcurrentBag<string>();
        var connected = 0;
        using var parallelGate = new SemaphoreSlim(InviteParallelism, InviteParallelism);

        await Task.WhenAll(list.Select(async target =>
        {
            await parallelGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var result = await inviteOne(target).ConfigureAwait(false);
                    if (result.Ok)
                    {
                        Interlocked.Increment(ref connected);
                        return;
                    }

                    failures.Add(FormatInviteFailure(target.Extension, result.Detail));
                    return;
                }
                catch (TimeoutException)
                {
                    Log($"INVITE skipped ext={target.Extension} (timeout)");
                    failures.Add($"{target.Extension}: 已跳过（呼叫超时）");
                    return;
                }
                catch (Exception ex)
                {
                    Log($"Call failed ext={target.Extension} dest={target.DestinationUri}: {ex.Message}");
                    failures.Add($"{target.Extension}: {ex.Message}");
                    return;
                }
            }
            finally
            {
                parallelGate.Release();
            }
        })).ConfigureAwait(false);

        return BuildInviteResult(list.Count, connected, failures);
    }

    /// <summary>
    /// The audio source produces no audio of its own and is limited to PCMU, so the SDP offer
    /// carries PCMU and frames are supplied through SendAudio.
    /// </summary>
    private static AudioExtrasSource CreateMutedFileAudioSource()
    {
        var source = new AudioExtrasSource(
            new AudioEncoder(false, false),
            new AudioSourceOptions { AudioSource = AudioSourcesEnum.None });
        source.RestrictFormats(format =>
            format.Codec == AudioCodecsEnum.PCMU);
        return source;
    }

    private Task<InviteOneResult> CallOneFileAsync(
        SipBroadcastTarget target,
        string fileSessionId,
        CancellationToken cancellationToken,
        int inviteTimeoutSeconds = FileInviteTimeoutSeconds,
        bool retryInviteAfterRinging = false)
        => CompleteInviteAsync(
            target,
            audioSource: CreateMutedFileAudioSource(),
            isLive: false,
            fileSessionId,
            inviteTimeoutSeconds,
            cancellationToken,
            retryInviteAfterRinging);

    /// <summary>
    /// Live calls get one source built the same way; live invites are never retried, so a single
    /// source is enough.
    /// </summary>
    private Task<InviteOneResult> CallOneLiveAsync(
        SipBroadcastTarget target,
        CancellationToken cancellationToken,
        int inviteTimeoutSeconds = LiveInviteTimeoutSeconds)
    {
        var audioSource = new AudioExtrasSource(
            new AudioEncoder(false, false),
            new AudioSourceOptions { AudioSource = AudioSourcesEnum.None });
        audioSource.RestrictFormats(format =>
            format.Codec == AudioCodecsEnum.PCMU);
        return CompleteInviteAsync(
            target,
            audioSource,
            isLive: true,
            fileSessionId: null,
            inviteTimeoutSeconds,
            cancellationToken);
    }

    /// <summary>
    /// File invites that name a session run under the extension gate, so they cannot overlap a
    /// hang-up or another file INVITE on the same terminal; live invites skip the gate.
    /// </summary>
    private async Task<InviteOneResult> CompleteInviteAsync(
        SipBroadcastTarget target,
        AudioExtrasSource audioSource,
        bool isLive,
        string? fileSessionId,
        int inviteTimeoutSeconds,
        CancellationToken cancellationToken,
        bool retryInviteAfterRinging = false)
    {
        if (!isLive && !string.IsNullOrWhiteSpace(fileSessionId))
        {
            return await RunUnderExtensionGateAsync(
                target.Extension,
                () => CompleteInviteCoreAsync(
                    target,
                    audioSource,
                    isLive,
                    fileSessionId,
                    inviteTimeoutSeconds,
                    cancellationToken,
                    retryInviteAfterRinging)).ConfigureAwait(false);
        }

        return await CompleteInviteCoreAsync(
            target,
            audioSource,
            isLive,
            fileSessionId,
            inviteTimeoutSeconds,
            cancellationToken,
            retryInviteAfterRinging).ConfigureAwait(false);
    }

    private async Task<InviteOneResult> CompleteInviteCoreAsync(
        SipBroadcastTarget target,
        AudioExtrasSource audioSource,
        bool isLive,
        string? fileSessionId,
        int inviteTimeoutSeconds,
        CancellationToken cancellationToken,
        bool retryInviteAfterRinging = false)
    {
        if (!isLive && !string.IsNullOrWhiteSpace(fileSessionId))
        {
            await PrepareExtensionForFileInviteAsync(target.Extension, fileSessionId, cancellationToken).ConfigureAwait(false);
        }

        // Only file invites asked to retry get a second attempt, and only when the first rang but
        // timed out; answered, rejected or silent timeouts return at once. The second attempt
        // waits 200 ms first and uses a fresh muted source.
        var maxAttempts = retryInviteAfterRinging && !isLive ? 2 : 1;
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            var source = isLive ? audioSource : CreateMutedFileAudioSource();
            var result = await TryCompleteInviteOnceAsync(
                target,
                source,
                isLive,
                fileSessionId,
                inviteTimeoutSeconds,
                cancellationToken).ConfigureAwait(false);

            if (result.Ok || !result.TimedOutAfterRinging || attempt == maxAttempts - 1)
            {
                return result;
            }

            await Task.Delay(PostHangupSettleMs, cancellationToken).ConfigureAwait(false);
        }

        return InviteOneResult.Fail("补呼重试后仍未接通。");
    }

    /// <summary>
    /// Places one INVITE with its own media session and user agent. Handlers record the last
    /// failure text and whether ringing was seen. On timeout the call is cancelled, hung up and
    /// closed, returning TimeoutAfterRinging if it rang and throwing TimeoutException otherwise. An
    /// answered call pauses its source, starts media and is stored in _calls under the target's
    /// extension.
    /// </summary>
    private async Task<InviteOneResult> TryCompleteInviteOnceAsync(
        SipBroadcastTarget target,
        AudioExtrasSource audioSource,
        bool isLive,
        string? fileSessionId,
        int inviteTimeoutSeconds,
        CancellationToken cancellationToken)
    {
        var transport = EnsureTransport();
        var destination = NormalizeSipUri(target.DestinationUri);
        // The media session is created for the local address that EnsureTransport, called just
        // above, resolved.
        var mediaSession = LiveMediaSession.Create(audioSource, _localIp);
        // Only live legs forward received audio to the inbound hub; file legs ignore what the
        // terminal sends.
        if (isLive && _inboundAudioHub is not null)
        {
            mediaSession.OnRtpPacketReceived += (_, mediaType, rtpPacket) =>
                HandleInboundRtp(mediaType, rtpPacket);
        }

        var userAgent = new SIPUserAgent(transport, null, false);
        string? failReason = null;
        var sawRinging = false;
        SIPCallFailedDelegate onCallFailed = (_, errorMessage, response) =>
        {
            failReason = response is null
                ? errorMessage
                : $"{errorMessage} (SIP {response.StatusCode} {response.ReasonPhrase})";
            Log($"ClientCallFailed ext={target.Extension} err={failReason}");
        };
        SIPCallResponseDelegate onCallRinging = (_, resp) =>
        {
            sawRinging = true;
            Log($"ClientCallRinging ext={target.Extension} status={resp.StatusCode}");
        };
        SIPCallResponseDelegate onCallTrying = (_, resp) =>
            Log($"ClientCallTrying ext={target.Extension} status={resp.StatusCode}");
        SIPCallResponseDelegate onCallAnswered = (_, resp) =>
            Log($"ClientCallAnswered ext={target.Extension} status={resp.StatusCode} {resp.ReasonPhrase}");
        userAgent.ClientCallFailed += onCallFailed;
        userAgent.ClientCallRinging += onCallRinging;
        userAgent.ClientCallTrying += onCallTrying;
        userAgent.ClientCallAnswered += onCallAnswered;

        Log($"INVITE ext={target.Extension} dest={destination} mode={(isLive ? "live" : "file")} local={_localIp}:{OutboundSipPort}");
        try
        {
            var descriptor = BuildOutboundCallDescriptor(destination, mediaSession);
            var callTask = userAgent.Call(descriptor, mediaSession, 0);
            // Cancelling the token completes the delay early, so cancellation takes the same
            // timeout path and ends as TimeoutException or TimeoutAfterRinging rather than
            // OperationCanceledException.
            var completed = await Task.WhenAny(
                callTask,
                Task.Delay(TimeSpan.FromSeconds(inviteTimeoutSeconds), cancellationToken)).ConfigureAwait(false);
            if (completed != callTask)
            {
                Log($"INVITE timeout ext={target.Extension} active={userAgent.IsCallActive} fail={failReason}");
                try
                {
                    userAgent.Cancel();
                }
                catch
                {
                    // ignore
                }

                try
                {
                    userAgent.Hangup();
                }
                catch
                {
                    // ignore
                }

                try
                {
                    mediaSession.Close("timeout");
                }
                catch
                {
                    // ignore
                }

                if (sawRinging)
                {
                    return InviteOneResult.TimeoutAfterRinging;
                }

                throw new TimeoutException(
                    "SIP 呼叫超时：设备可能已响铃，但 200 OK 未回到本机。" +
                    "请在防火墙放行 UDP 15060，并确认只点一次开始。" +
                    (string.IsNullOrWhiteSpace(failReason) ? string.Empty : $" 详情：{failReason}"));
            }

            // A Call result of false, or a call that ended before this check, counts as not
            // answered; the media session is closed and the recorded failure text is returned.
            if (!await callTask.ConfigureAwait(false) || !userAgent.IsCallActive)
            {
                try
                {
                    mediaSession.Close("failed");
                }
                catch
                {
                    // ignore
                }

                Log($"INVITE not answered ext={target.Extension} fail={failReason}");
                return InviteOneResult.Fail(failReason);
            }

            // The source is paused so it adds nothing to the stream; audio is sent with SendAudio
            // by the pump or the live push. Failures of this step and of media start are ignored,
            // and the leg is stored anyway.
            try
            {
                await audioSource.PauseAudio().ConfigureAwait(false);
            }
            catch
            {
                // ignore
            }

            try
            {
                await mediaSession.Start().ConfigureAwait(false);
            }
            catch
            {
                // ignore
            }

            // The indexer stores the leg under the target's extension as given, replacing any
            // previous entry.
            _calls[target.Extension] = new ActiveCall(
                target.Extension,
                destination,
                userAgent,
                mediaSession,
                audioSource,
                isLive,
                fileSessionId);

            Log($"INVITE answered ext={target.Extension}, {(isLive ? "live talk ready" : "file playback active")}");
            return InviteOneResult.Success;
        }
        catch
        {
            try
            {
                mediaSession.Close("failed");
            }
            catch
            {
                // ignore
            }

            // Closes the media session on any exception and rethrows, so the invite helpers' catch
            // blocks turn it into a failure entry.
            throw;
        }
        finally
        {
            // The handlers are removed in every outcome, so the user agent stops calling into this
            // attempt's closures.
            userAgent.ClientCallFailed -= onCallFailed;
            userAgent.ClientCallRinging -= onCallRinging;
            userAgent.ClientCallTrying -= onCallTrying;
            userAgent.ClientCallAnswered -= onCallAnswered;
        }
    }

    private SIPCallDescriptor BuildOutboundCallDescriptor(
        string destination,
        VoIPMediaSession mediaSession)
    {
        var ip = _localIp?.ToString() ?? "0.0.0.0";

        // 必须由本端 PCMU mediaSession 生成 SDP，再交给 UAC 发送。
        var sdpOffer = mediaSession.CreateOffer(null);
        if (sdpOffer is null)
        {
            throw new InvalidOperationException("无法生成 SDP offer。");
        }

        var sdpText = sdpOffer.ToString();
        if (string.IsNullOrWhiteSpace(sdpText))
        {
            throw new InvalidOperationException("SDP offer 为空。");
        }

        var fromUri = $"\"RENLELIN\" <sip:renlelin@{ip}:{OutboundSipPort}>";

        return new SIPCallDescriptor(
            null,
            null,
            destination,
            fromUri,
            destination,
            null,
            SipAutoAnswerHeaders.Build(ip),
            null,
            SIPCallDirection.Out,
            "application/sdp",
            sdpText,
            null);
    }

    /// <summary>
    /// Decodes received audio RTP into 8 kHz samples and publishes them to the inbound hub.
    /// Non-audio media and empty payloads are dropped. G711PcmDecoder is given the packet's payload
    /// type, an empty result is dropped, and decode errors are logged instead of being thrown back
    /// into the RTP receive path.
    /// </summary>
    private void HandleInboundRtp(SDPMediaTypesEnum mediaType, SIPSorcery.Net.RTPPacket rtpPacket)
    {
        if (_inboundAudioHub is null || mediaType != SDPMediaTypesEnum.audio)
        {
            return;
        }

        var payload = rtpPacket.Payload;
        if (payload is null || payload.Length == 0)
        {
            return;
        }

        try
        {
            lock (_inboundScratch)
            {
                _inboundScratch.Clear();
                G711PcmDecoder.AppendPcm8kMono(_inboundScratch, payload, rtpPacket.Header.PayloadType);
                if (_inboundScratch.Count == 0)
                {
                    return;
                }

                _rtpRxProbe.RecordInterval(payload.Length);
                // The span points into the scratch list and stays valid only while the lock is
                // held, because the next packet clears and refills that list; the hub has to use
                // or copy the samples before returning.
                _inboundAudioHub.PublishPcm8kMono(CollectionsMarshal.AsSpan(_inboundScratch));
            }
        }
        catch (Exception ex)
        {
            Log($"InboundRtp decode failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Without a detail the message says the call did not connect, since the terminal may have rung
    /// without completing the answer.
    /// </summary>
    private static string FormatInviteFailure(string extension, string? detail)
    {
        if (!string.IsNullOrWhiteSpace(detail))
        {
            return $"{extension}: {detail}";
        }

        return $"{extension}: 呼叫未接通（设备可能已响铃但未完成应答）";
    }

    /// <summary>
    /// True if any given extension has a live leg whose user agent reports an active call;
    /// blank-only input returns false.
    /// </summary>
    public bool AnyLiveExtensionsActive(IEnumerable<string> extensions)
    {
        var set = extensions
            .Where(ext => !string.IsNullOrWhiteSpace(ext))
            .Select(ext => ext.Trim())
            .ToHashSet(StringComparer.Ordinal);
        if (set.Count == 0)
        {
            return false;
        }

        return _calls.Values.Any(call =>
            call.IsLive && set.Contains(call.Extension) && call.UserAgent.IsCallActive);
    }

    /// <summary>
    /// Sorts targets for live talk. A leg that can be handed off, either a preempted file leg or a
    /// preempt-paused live leg, is reused and counted. Every other target's extension is hung up
    /// and the target returned for a new INVITE.
    /// </summary>
    private async Task<(List<SipBroadcastTarget> Targets, int HandoffConnected)> PrepareTargetsForLiveTalkAsync(
        List<SipBroadcastTarget> targets,
        CancellationToken cancellationToken)
    {
        var toInvite = new List<SipBroadcastTarget>();
        var stale = new List<string>();
        var handoffCount = 0;
        foreach (var target in targets)
        {
            if (TryHandoffPreemptedFileCallToLive(target.Extension)
                || TryHandoffPreemptedLiveCallToLive(target.Extension))
            {
                handoffCount++;
                continue;
            }

            stale.Add(target.Extension);
            toInvite.Add(target);
        }

        if (stale.Count > 0)
        {
            await HangupExtensionsAsync(stale, cancellationToken).ConfigureAwait(false);
        }

        return (toInvite, handoffCount);
    }

    /// <summary>
    /// Turns a file leg into a live leg without a new INVITE when its session is preempting it: the
    /// extension is paused, the session is preempt-suspended, or the session is paused. IsLive
    /// becomes true but FileSessionId is kept, so HangupLiveCallsAsync skips the leg and
    /// RestorePreemptedFileCallsFromLiveHandoffAsync can give it back to that session.
    /// </summary>
    private bool TryHandoffPreemptedFileCallToLive(string extension)
    {
        if (string.IsNullOrWhiteSpace(extension)
            || !_calls.TryGetValue(extension.Trim(), out var call)
            || call.IsLive
            || !call.UserAgent.IsCallActive
            || string.IsNullOrWhiteSpace(call.FileSessionId))
        {
            return false;
        }

        var sessionId = call.FileSessionId.Trim();
        if (!CanSeamlessHandoffFileCallToLive(sessionId, extension))
        {
            return false;
        }

        RemovePreemptPauseForLiveHandoff(sessionId, extension);
        call.IsLive = true;
        Log($"Live handoff from preempted file ext={extension.Trim()} session={sessionId}");
        return true;
    }

    /// <summary>
    /// A live leg that was muted by preemption and belongs to no file session is simply unmuted and
    /// reused.
    /// </summary>
    private bool TryHandoffPreemptedLiveCallToLive(string extension)
    {
        if (string.IsNullOrWhiteSpace(extension)
            || !_calls.TryGetValue(extension.Trim(), out var call)
            || !call.IsLive
            || !call.UserAgent.IsCallActive
            || !string.IsNullOrWhiteSpace(call.FileSessionId)
            || !_livePreemptPausedExtensions.ContainsKey(extension.Trim()))
        {
            return false;
        }

        _livePreemptPausedExtensions.TryRemove(extension.Trim(), out _);
        Log($"Live handoff from preempted loopback ext={extension.Trim()}");
        return true;
    }

    /// <summary>
    /// Handoff is allowed if the extension is paused in the session, the whole session is
    /// preempt-suspended, or the session is paused by the user; an unknown session gives false.
    /// </summary>
    private bool CanSeamlessHandoffFileCallToLive(string fileSessionId, string extension)
    {
        if (IsFileExtensionPreemptPaused(fileSessionId, extension))
        {
            return true;
        }

        if (!_fileSessions.TryGetValue(fileSessionId.Trim(), out var session))
        {
            return false;
        }

        if (session.PreemptSuspended != 0)
        {
            return true;
        }

        return IsFileSessionPaused(fileSessionId);
    }

    /// <summary>
    /// Only the pause mark is removed; PreemptSuspended is left as it is.
    /// </summary>
    private void RemovePreemptPauseForLiveHandoff(string fileSessionId, string extension)
    {
        if (!_fileSessions.TryGetValue(fileSessionId.Trim(), out var session))
        {
            return;
        }

        session.PreemptPausedExtensions.TryRemove(extension.Trim(), out _);
    }

    /// <summary>
    /// Collects every file session that still has legs handed to live talk and gives them back one
    /// session at a time.
    /// </summary>
    private async Task RestorePreemptedFileCallsFromLiveHandoffAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var sessionIds = _calls.Values
            .Where(call => call.IsLive && !string.IsNullOrWhiteSpace(call.FileSessionId))
            .Select(call => call.FileSessionId!.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        foreach (var sessionId in sessionIds)
        {
            await RestoreLiveHandoffForFileSessionAsync(sessionId, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Hands a session's live-borrowed legs back to it and resumes playback. The try-add on the
    /// lock set makes a concurrent restore for the same session return at once instead of waiting.
    /// </summary>
    private async Task RestoreLiveHandoffForFileSessionAsync(
        string? fileSessionId,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(fileSessionId))
        {
            return;
        }

        var sessionId = fileSessionId.Trim();
        if (!_liveHandoffRestoreLocks.TryAdd(sessionId, 0))
        {
            return;
        }

        try
        {
            var handoffs = _calls.Values.Where(call =>
                    call.IsLive && string.Equals(call.FileSessionId, sessionId, StringComparison.Ordinal))
                .ToArray();
            if (handoffs.Length == 0)
            {
                return;
            }

            await RefreshFileCallsAfterLiveHandoffAsync(sessionId, handoffs, cancellationToken)
                .ConfigureAwait(false);
            await ResumeFileSessionAsync(sessionId).ConfigureAwait(false);
            StartFilePumpIfNeeded();
        }
        finally
        {
            _liveHandoffRestoreLocks.TryRemove(sessionId, out _);
        }
    }

    /// <summary>
    /// For each handed-off leg, marks it non-live again and unpauses it. A leg still active and
    /// owned by the session is kept; any other is dropped, hung up or closed, and queued for a
    /// re-INVITE to its last URI. Re-INVITEs use the 3-second timeout without retry. Afterwards
    /// pause marks are cleared, playback is started once if needed, and suspension flags are
    /// cleared.
    /// </summary>
    private async Task RefreshFileCallsAfterLiveHandoffAsync(
        string sessionId,
        ActiveCall[] handoffs,
        CancellationToken cancellationToken)
    {
        var restoredExtensions = new List<string>();
        var needInvite = new List<SipBroadcastTarget>();

        foreach (var call in handoffs)
        {
            call.IsLive = false;
            if (_fileSessions.TryGetValue(sessionId, out var session))
            {
                session.PreemptPausedExtensions.TryRemove(call.Extension, out _);
            }

            restoredExtensions.Add(call.Extension);
            // A leg still SIP-active and still owned by the session passes and is kept as is; only
            // legs whose dialog ended or whose owner changed go on to re-INVITE.
            if (HasActiveFileCallForSession(sessionId, call.Extension))
            {
                Log($"Live handoff restore seamless ext={call.Extension} session={sessionId}");
                continue;
            }

            Log($"Live handoff restore ext={call.Extension} session={sessionId}");
            _calls.TryRemove(call.Extension, out _);
            if (call.UserAgent.IsCallActive)
            {
                await HangupCallAsync(call, DefaultHangupSettleMs).ConfigureAwait(false);
            }
            else
            {
                try
                {
                    call.MediaSession.Close("handoff-restore");
                }
                catch
                {
                    // ignore
                }
            }

            if (!string.IsNullOrWhiteSpace(call.DestinationUri))
            {
                needInvite.Add(new SipBroadcastTarget
                {
                    Extension = call.Extension,
                    DestinationUri = call.DestinationUri
                });
            }
        }

        var reinvited = 0;
        if (needInvite.Count > 0)
        {
            var result = await InviteAllForFileAsync(
                needInvite,
                sessionId,
                cancellationToken,
                FileInviteTimeoutSeconds,
                retryInviteAfterRinging: false).ConfigureAwait(false);
            reinvited = result.ConnectedCount;
            if (result.Failures.Count > 0)
            {
                Log($"Live handoff re-invite session={sessionId} connected={result.ConnectedCount}/{result.RequestedCount} " +
                    $"failures={string.Join("; ", result.Failures)}");
            }
            else
            {
                Log($"Live handoff re-invite session={sessionId} extensions={result.ConnectedCount}");
            }
        }

        if (restoredExtensions.Count > 0)
        {
            ClearFileExtensionsPreemptPaused(sessionId, restoredExtensions);
            TryBeginFilePlaybackOnce(sessionId);
        }

        if (restoredExtensions.Count > 0 || reinvited > 0)
        {
            ClearHandoffRestorePreemptFlags(sessionId);
        }

        StartFilePumpIfNeeded();
    }

    /// <summary>
    /// Clears the suspended and completion flags only when no extension of the session is still
    /// paused. TryClearFileSessionPreemptSuspended adds its own borrow and restore checks, while
    /// the completion flag is reset regardless of that outcome.
    /// </summary>
    private void ClearHandoffRestorePreemptFlags(string sessionId)
    {
        if (!_fileSessions.TryGetValue(sessionId.Trim(), out var session))
        {
            return;
        }

        if (!session.PreemptPausedExtensions.IsEmpty)
        {
            return;
        }

        TryClearFileSessionPreemptSuspended(sessionId);
        Interlocked.Exchange(ref session.CompletionSignaled, 0);
    }

    /// <summary>
    /// Like InviteAllAsync, but returns when the first leg answers, or when all invites finished
    /// with none answering. The other invites keep running and their results reach only the log;
    /// the counts returned are a snapshot.
    /// </summary>
    private async Task<SipBroadcastCallResult> InviteLiveReturnWhenFirstAsync(
        List<SipBroadcastTarget> list,
        Func<SipBroadcastTarget, Task<InviteOneResult>> inviteOne,
        CancellationToken cancellationToken)
    {
        var failures = new ConcurrentBag<string>();
        var connected = 0;
        var first = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Not disposed with using, because the method can return while invites still hold the
        // semaphore; the continuation below disposes it after all have finished.
        var parallelGate = new SemaphoreSlim(InviteParallelism, InviteParallelism);

        var inviteTasks = list.Select(async target =>
        {
            await parallelGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var result = await inviteOne(target).ConfigureAwait(false);
                    if (result.Ok)
                    {
                        if (Interlocked.Increment(ref connected) == 1)
                        {
                            first.TrySetResult();
                        }
                    }
                    else
                    {
                        failures.Add(FormatInviteFailure(target.Extension, result.Detail));
                    }
                    return;
                }
                catch (TimeoutException)
                {
                    Log($"INVITE skipped ext={target.Extension} (timeout)");
                    failures.Add($"{target.Extension}: 已跳过（呼叫超时）");
                    return;
                }
                catch (Exception ex)
                {
                    Log($"Call failed ext={target.Extension} dest={target.DestinationUri}: {ex.Message}");
                    failures.Add($"{target.Extension}: {ex.Message}");
                    return;
                }
            }
            finally
            {
                parallelGate.Release();
            }
        }).ToArray();

        var all = Task.WhenAll(inviteTasks);
        // Runs after every invite has finished, disposes the semaphore and logs the final outcome;
        // a fault is logged instead of being observed by a caller.
        _ = all.ContinueWith(t =>
            {
                parallelGate.Dispose();
                if (t.IsFaulted)
                {
                    Log($"CallAndTalk background invite fault: {t.Exception?.GetBaseException().Message}");
                }
                else
                {
                    Log($"CallAndTalk background invite done connected={Volatile.Read(ref connected)} fail={failures.Count}");
                }
            },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

        // When an answer arrived the method returns now; with no answer it waits for every invite,
        // so the failure list is complete.
        await Task.WhenAny(first.Task, all).ConfigureAwait(false);
        if (Volatile.Read(ref connected) == 0)
        {
            await all.ConfigureAwait(false);
        }

        return BuildInviteResult(list.Count, Volatile.Read(ref connected), failures);
    }

    /// <summary>
    /// Fires the remaining live INVITEs on the thread pool using the caller's token for each
    /// invite; CallAndTalkAsync does not await the returned task.
    /// </summary>
    private Task InviteLiveContinueInBackgroundAsync(
        List<SipBroadcastTarget> list,
        CancellationToken cancellationToken)
        => Task.Run(async () =>
        {
            try
            {
                var result = await InviteAllAsync(
                    list,
                    target => CallOneLiveAsync(target, cancellationToken, LiveInviteFirstReadyTimeoutSeconds),
                    cancellationToken).ConfigureAwait(false);
                Log($"CallAndTalk handoff-bg invite done connected={result.ConnectedCount} fail={result.Failures.Count}");
            }
            catch (Exception ex)
            {
                Log($"CallAndTalk handoff-bg invite fault: {ex.Message}");
            }
        }, CancellationToken.None);

    public bool IsFilePlaybackPaused => _filePlaybackPaused;

    /// <summary>
    /// Pauses every file session at once. It sets the global flag and stops the timer under the
    /// pump lock, then sets each file leg's source to none. With no file legs it does nothing, so
    /// the flag stays false.
    /// </summary>
    public Task PauseFilePlaybackAsync()
    {
        lock (_filePumpSync)
        {
            if (!_calls.Values.Any(call => !call.IsLive))
            {
                return Task.CompletedTask;
            }

            _filePlaybackPaused = true;
            StopFilePumpTimer();
        }

        foreach (var call in _calls.Values.Where(call => !call.IsLive))
        {
            try
            {
                call.AudioSource.SetSource(AudioSourcesEnum.None);
            }
            catch (Exception ex)
            {
                Log($"Pause failed ext={call.Extension}: {ex.Message}");
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Lifts the global pause and restarts the timer. With no file legs it does nothing, and the
    /// flag keeps its value until OpenFilePump or CloseAllFilePumpResources resets it.
    /// </summary>
    public Task ResumeFilePlaybackAsync()
    {
        lock (_filePumpSync)
        {
            if (!_calls.Values.Any(call => !call.IsLive))
            {
                return Task.CompletedTask;
            }

            _filePlaybackPaused = false;
        }

        StartFilePumpIfNeeded();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reports suspended while a borrow restore runs as well as while the session's own flag is
    /// set.
    /// </summary>
    public bool IsFileSessionPreemptSuspended(string? fileSessionId)
    {
        if (string.IsNullOrWhiteSpace(fileSessionId))
        {
            return false;
        }

        var sid = fileSessionId.Trim();
        if (IsBorrowRestoreInProgress(sid))
        {
            return true;
        }

        return _fileSessions.TryGetValue(sid, out var session)
               && session.PreemptSuspended != 0;
    }

    /// <summary>
    /// Marks the session suspended for preemption and pauses the given extensions in it, creating a
    /// session shell if only its legs exist; completion is re-armed. When the leg options ask for
    /// it, the paused extensions that are active file legs of the session are also hung up;
    /// otherwise they stay connected and silent.
    /// </summary>
    public async Task SuspendFileSessionForPreemptionAsync(
        string? fileSessionId,
        IEnumerable<string> extensions,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(fileSessionId))
        {
            return;
        }

        var sessionId = fileSessionId.Trim();
        var exts = extensions.Where(ext => !string.IsNullOrWhiteSpace(ext)).Select(ext => ext.Trim()).ToArray();
        if (exts.Length == 0)
        {
            return;
        }

        if (!_fileSessions.ContainsKey(sessionId))
        {
            var hasSessionCall = _calls.Values.Any(call =>
                !call.IsLive && call.UserAgent.IsCallActive
                && string.Equals(call.FileSessionId, sessionId, StringComparison.Ordinal));
            if (hasSessionCall)
            {
                EnsureFilePumpSessionShell(sessionId);
            }
        }

        if (!_fileSessions.TryGetValue(sessionId, out var session))
        {
            return;
        }

        Interlocked.Exchange(ref session.PreemptSuspended, 1);
        Interlocked.Exchange(ref session.CompletionSignaled, 0);
        MarkFileExtensionsPreemptPaused(sessionId, exts);

        if (!_legOptions.HangupLegsOnPreemptSuspend)
        {
            return;
        }

        var fileExtensions = exts.Where(ext => HasActiveFileCallForSession(sessionId, ext)).ToArray();
        if (fileExtensions.Length > 0)
        {
            await HangupExtensionsAsync(fileExtensions, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Public reconnect of a known session's targets with the restore policy. Unknown sessions,
    /// blank ids or empty target lists return zero counts. While a borrow restore runs, only legs
    /// already connected are counted and no INVITE is sent, leaving the reconnect to the restore.
    /// </summary>
    public async Task<SipBroadcastCallResult> ReconnectFileSessionAsync(
        string? fileSessionId,
        IEnumerable<SipBroadcastTarget> targets,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(fileSessionId))
        {
            return new SipBroadcastCallResult { RequestedCount = 0, ConnectedCount = 0 };
        }

        var sessionId = fileSessionId.Trim();
        if (!_fileSessions.TryGetValue(sessionId, out _))
        {
            return new SipBroadcastCallResult { RequestedCount = 0, ConnectedCount = 0 };
        }

        EnsureTransport();
        var list = DeduplicateTargets(targets);
        if (list.Count == 0)
        {
            return new SipBroadcastCallResult { RequestedCount = 0, ConnectedCount = 0 };
        }

        if (IsBorrowRestoreInProgress(sessionId))
        {
            var seamlessWait = list.Count(target => HasActiveFileCallForSession(sessionId, target.Extension));
            return new SipBroadcastCallResult
            {
                RequestedCount = list.Count,
                ConnectedCount = seamlessWait
            };
        }

        return await ReconnectFileSessionCoreAsync(sessionId, list, cancellationToken, useRestoreInvitePolicy: true)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Shared by external and recovery reconnects. It counts connected legs, skips lent ones,
    /// purges closed slots and invites the rest. It then clears the pause marks of every connected
    /// target, starts playback once if needed, unpauses the session and makes sure the timer runs.
    /// </summary>
    private async Task<SipBroadcastCallResult> ReconnectFileSessionCoreAsync(
        string sessionId,
        List<SipBroadcastTarget> list,
        CancellationToken cancellationToken,
        bool useRestoreInvitePolicy = false)
    {
        EnsureTargetCount(list);
        // Only the non-restore policy first gives back legs handed to live talk.
        if (!useRestoreInvitePolicy)
        {
            await RestoreLiveHandoffForFileSessionAsync(sessionId, cancellationToken).ConfigureAwait(false);
        }

        var toInvite = SplitFileReconnectTargets(sessionId, list, out var alreadyConnected);

        SipBroadcastCallResult result;
        if (toInvite.Count > 0)
        {
            foreach (var target in toInvite)
            {
                PurgeStaleExtensionSlot(target.Extension);
            }

            var inviteTimeoutSeconds = useRestoreInvitePolicy
                ? FileRestoreInviteTimeoutSeconds
                : FileInviteTimeoutSeconds;
            var retryInviteAfterRinging = useRestoreInvitePolicy;
            var inviteResult = await InviteAllForFileAsync(
                toInvite,
                sessionId,
                cancellationToken,
                inviteTimeoutSeconds,
                retryInviteAfterRinging).ConfigureAwait(false);
            result = new SipBroadcastCallResult
            {
                RequestedCount = list.Count,
                ConnectedCount = alreadyConnected + inviteResult.ConnectedCount,
                Failures = inviteResult.Failures
            };
        }
        else
        {
            result = new SipBroadcastCallResult
            {
                RequestedCount = list.Count,
                ConnectedCount = alreadyConnected
            };
        }

        if (result.ConnectedCount > 0)
        {
            var reconnectedExtensions = list
                .Where(target => HasActiveFileCallForSession(sessionId, target.Extension))
                .Select(target => target.Extension);
            ClearFileExtensionsPreemptPaused(sessionId, reconnectedExtensions);
            TryBeginFilePlaybackOnce(sessionId);
        }

        await ResumeFileSessionAsync(sessionId).ConfigureAwait(false);
        StartFilePumpIfNeeded();
        return result;
    }

    /// <summary>
    /// Ends one file session. Borrowed legs are returned first; once their stacks are popped they
    /// belong to their origins and are not in the list hung up below. The session's own legs are
    /// then hung up and all its preemption, pause, reconnect and pump state is removed.
    /// </summary>
    public async Task HangupPlaybackSessionAsync(string? fileSessionId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(fileSessionId))
        {
            return;
        }

        var sessionId = fileSessionId.Trim();
        await ReleaseBorrowedFileCallsForSessionAsync(sessionId, cancellationToken).ConfigureAwait(false);

        var ownExtensions = _calls.Values
            .Where(call => string.Equals(call.FileSessionId, sessionId, StringComparison.Ordinal))
            .Select(call => call.Extension)
            .ToArray();
        if (ownExtensions.Length > 0)
        {
            await HangupExtensionsAsync(ownExtensions, cancellationToken).ConfigureAwait(false);
        }

        ClearFileSessionPreemptState(sessionId);
        ClearPausedFileSession(sessionId);
        ClearFileLegReconnectState(sessionId);
        RemoveFilePumpSession(sessionId);
    }

    /// <summary>
    /// Hangs up each distinct trimmed extension under its gate, removing the leg from _calls before
    /// the hang-up. Afterwards sessions no longer referenced are pruned, and the timer stops when
    /// no file leg remains; All over an empty dictionary is true, so hanging up the last leg stops
    /// it too.
    /// </summary>
    public async Task HangupExtensionsAsync(IEnumerable<string> extensions, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var set = extensions
            .Where(ext => !string.IsNullOrWhiteSpace(ext))
            .Select(ext => ext.Trim())
            .ToHashSet(StringComparer.Ordinal);
        if (set.Count == 0)
        {
            return;
        }

        foreach (var extension in set)
        {
            await RunUnderExtensionGateAsync(extension, async () =>
            {
                if (!_calls.TryRemove(extension, out var call))
                {
                    return;
                }

                await HangupCallAsync(call, DefaultHangupSettleMs).ConfigureAwait(false);
            }).ConfigureAwait(false);
        }

        PruneUnusedFileSessions();
        if (_calls.Values.All(call => call.IsLive))
        {
            StopFilePumpTimer();
        }
        else
        {
            StartFilePumpIfNeeded();
        }
    }

    /// <summary>
    /// Gives handed-off legs back to their file sessions first, then hangs up pure live legs except
    /// preempt-paused ones, which stay for a later handoff.
    /// </summary>
    public async Task HangupLiveCallsAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await RestorePreemptedFileCallsFromLiveHandoffAsync(cancellationToken).ConfigureAwait(false);

        var liveExtensions = _calls.Values
            .Where(call => call.IsLive && string.IsNullOrWhiteSpace(call.FileSessionId))
            .Where(call => !_livePreemptPausedExtensions.ContainsKey(call.Extension))
            .Select(call => call.Extension)
            .ToArray();
        await HangupExtensionsAsync(liveExtensions, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends a hang-up if the dialog is active, marks the leg closed, and closes media whatever
    /// happened before. It then waits the given number of milliseconds; 0 skips the wait.
    /// </summary>
    private async Task HangupCallAsync(ActiveCall call, int postHangupSettleMs = DefaultHangupSettleMs)
    {
        try
        {
            if (call.UserAgent.IsCallActive)
            {
                call.UserAgent.Hangup();
            }
        }
        catch (Exception ex)
        {
            Log($"Hangup error: {ex.Message}");
        }

        call.SipDialogClosed = true;
        try
        {
            call.MediaSession.Close("hangup");
        }
        catch
        {
            // ignore
        }

        if (postHangupSettleMs > 0)
        {
            await Task.Delay(postHangupSettleMs).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Removes sessions that no leg names, unless they are suspended or lending lines. A removed
    /// session that had started playing raises the completion event, subject to that method's own
    /// checks.
    /// </summary>
    private void PruneUnusedFileSessions()
    {
        var referenced = _calls.Values
            .Where(call => !string.IsNullOrWhiteSpace(call.FileSessionId))
            .Select(call => call.FileSessionId!)
            .ToHashSet(StringComparer.Ordinal);
        foreach (var sessionId in _fileSessions.Keys.ToArray())
        {
            if (referenced.Contains(sessionId))
            {
                continue;
            }

            if (_fileSessions.TryGetValue(sessionId, out var session)
                && session.PreemptSuspended != 0)
            {
                continue;
            }

            if (HasOutstandingBorrowsFromFileSession(sessionId))
            {
                continue;
            }

            var wasPlaying = ShouldNotifyFileSessionEnded(sessionId);
            RemoveFilePumpSession(sessionId);
            if (wasPlaying)
            {
                NotifyFileSessionPlaybackCompleted(sessionId);
            }
        }
    }

    /// <summary>
    /// Decides whether a session still counts as running, checking in order. A borrow restore or
    /// leg recovery means yes; suspended means yes; completion signaled means no; not started means
    /// active legs decide; a delivering leg or recovery means yes; a non-looping file at its end
    /// means no; otherwise active legs decide. Without a session entry, only active legs decide.
    /// </summary>
    public bool IsFileSessionActive(string? fileSessionId)
    {
        if (string.IsNullOrWhiteSpace(fileSessionId))
        {
            return false;
        }

        var sessionId = fileSessionId.Trim();
        if (IsBorrowRestoreInProgress(sessionId))
        {
            return true;
        }

        if (IsFileLegReconnectInProgress(sessionId))
        {
            return true;
        }

        if (_fileSessions.TryGetValue(sessionId, out var session))
        {
            if (session.PreemptSuspended != 0)
            {
                return true;
            }

            lock (_filePumpSync)
            {
                if (session.CompletionSignaled != 0)
                {
                    return false;
                }

                if (session.PlaybackStarted == 0)
                {
                    return HasActiveFileCalls(sessionId);
                }
            }

            if (HasDeliveringFileCalls(sessionId))
            {
                return true;
            }

            if (IsFileLegReconnectInProgress(sessionId))
            {
                return true;
            }

            lock (_filePumpSync)
            {
                if (!session.Loop && session.Length > 0 && session.Position >= session.Length)
                {
                    return false;
                }
            }

            if (IsFileSessionLegRecoveryPending(sessionId))
            {
                return true;
            }

            return HasActiveFileCalls(sessionId);
        }

        return HasActiveFileCalls(sessionId);
    }

    /// <summary>
    /// Brings a session's SIP state in line with its pump. It drops closed legs, ends a started
    /// non-looping session that reached its end, triggers recovery when a leg should be recovered
    /// and none is delivering, and hangs up legs left without a pump. Nothing happens while a
    /// borrow restore runs.
    /// </summary>
    public async Task ReconcileFilePlaybackSessionAsync(
        string? fileSessionId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(fileSessionId))
        {
            return;
        }

        var sessionId = fileSessionId.Trim();
        if (IsBorrowRestoreInProgress(sessionId))
        {
            return;
        }

        await PruneInactiveFileCallsAsync(sessionId, cancellationToken).ConfigureAwait(false);

        if (_fileSessions.TryGetValue(sessionId, out var session))
        {
            var atEnd = false;
            lock (_filePumpSync)
            {
                atEnd = !session.Loop
                        && session.PlaybackStarted != 0
                        && (session.Length <= 0 || session.Position >= session.Length);
            }

            if (atEnd)
            {
                TryCompleteFileSession(sessionId);
                return;
            }

            if (session.PlaybackStarted != 0
                && FilePumpSessionPolicy.ShouldRecoverDroppedLeg(
                    session.Loop,
                    session.PlaybackStarted,
                    session.Position,
                    session.Length)
                && !HasDeliveringFileCalls(sessionId))
            {
                HandleFileSessionDeliveryGap(sessionId);
            }
        }

        // File legs that still name this session while no pump entry exists are orphans, so the
        // whole session is hung up.
        var pumpActive = _fileSessions.ContainsKey(sessionId);
        var hasCalls = _calls.Values.Any(call =>
            !call.IsLive && string.Equals(call.FileSessionId, sessionId, StringComparison.Ordinal));
        if (!pumpActive && hasCalls)
        {
            BroadcastTaskDiagLog.PriorityPlaybackLost(
                sessionId,
                null,
                "sip_reconcile_orphan_calls",
                "hasCalls_without_pump -> HangupPlaybackSession");
            await HangupPlaybackSessionAsync(sessionId, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Raises FileSessionPlaybackCompleted unless a borrow restore is running, the session is
    /// suspended without a completion signal, or leg recovery is pending.
    /// </summary>
    private void NotifyFileSessionPlaybackCompleted(string? sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return;
        }

        var sid = sessionId.Trim();
        if (IsBorrowRestoreInProgress(sid))
        {
            return;
        }

        if (_fileSessions.TryGetValue(sid, out var session)
            && session.PreemptSuspended != 0
            && session.CompletionSignaled == 0)
        {
            return;
        }

        if (IsFileSessionLegRecoveryPending(sid))
        {
            return;
        }

        FileSessionPlaybackCompleted?.Invoke(sid);
    }

    /// <summary>
    /// Only a session that started playing is reported as ended when it is pruned.
    /// </summary>
    private bool ShouldNotifyFileSessionEnded(string? sessionId)
        => _fileSessions.TryGetValue(sessionId!, out var session) && session.PlaybackStarted != 0;

    private bool HasActiveFileCalls(string sessionId)
        => _calls.Values.Any(call =>
            !call.IsLive
            && string.Equals(call.FileSessionId, sessionId, StringComparison.Ordinal)
            && IsCallSipActive(call));

    /// <summary>
    /// Hangs up this session's file legs whose dialog is no longer active; the hang-up also prunes
    /// the session if nothing references it any more.
    /// </summary>
    private async Task PruneInactiveFileCallsAsync(string sessionId, CancellationToken cancellationToken)
    {
        var inactive = _calls.Values
            .Where(call => !call.IsLive
                           && string.Equals(call.FileSessionId, sessionId, StringComparison.Ordinal)
                           && !IsCallSipActive(call))
            .Select(call => call.Extension)
            .ToArray();

        if (inactive.Length == 0)
        {
            return;
        }

        await HangupExtensionsAsync(inactive, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sorted ordinally so callers get a stable order.
    /// </summary>
    public IReadOnlyList<string> PausedFileSessionIds
        => _pausedFileSessions.Keys.OrderBy(id => id, StringComparer.Ordinal).ToArray();

    public bool IsFileSessionPaused(string? fileSessionId)
        => !string.IsNullOrWhiteSpace(fileSessionId)
           && _pausedFileSessions.ContainsKey(fileSessionId.Trim());

    /// <summary>
    /// Marks the session paused so the pump skips it, and sets its legs' sources to none; the legs
    /// stay connected.
    /// </summary>
    public Task PauseFileSessionAsync(string? fileSessionId)
    {
        if (string.IsNullOrWhiteSpace(fileSessionId))
        {
            return Task.CompletedTask;
        }

        var sessionId = fileSessionId.Trim();
        _pausedFileSessions[sessionId] = 0;
        MuteFileSessionCalls(sessionId);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Unpausing only removes the mark and starts the timer. Sources set to none by
    /// PauseFileSessionAsync are not switched back, because the pump sends frames through
    /// SendAudio.
    /// </summary>
    public Task ResumeFileSessionAsync(string? fileSessionId)
    {
        if (string.IsNullOrWhiteSpace(fileSessionId))
        {
            return Task.CompletedTask;
        }

        var sessionId = fileSessionId.Trim();
        _pausedFileSessions.TryRemove(sessionId, out _);
        StartFilePumpIfNeeded();
        return Task.CompletedTask;
    }

    private void ClearPausedFileSession(string? sessionId)
    {
        if (!string.IsNullOrWhiteSpace(sessionId))
        {
            _pausedFileSessions.TryRemove(sessionId.Trim(), out _);
        }
    }

    private void MuteFileSessionCalls(string sessionId)
    {
        foreach (var call in _calls.Values.Where(call =>
                     !call.IsLive && string.Equals(call.FileSessionId, sessionId, StringComparison.Ordinal)))
        {
            try
            {
                call.AudioSource.SetSource(AudioSourcesEnum.None);
            }
            catch (Exception ex)
            {
                Log($"Pause session failed ext={call.Extension}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Extracts the first "sip:" URI from a contact header or bare value, stopping at whitespace,
    /// ';' or '&gt;'. For example, "&lt;sip:1001@host:5062&gt;;expires=60" gives
    /// "sip:1001@host:5062". A value without such a URI gets the scheme added, so "1001@host"
    /// becomes "sip:1001@host".
    /// </summary>
    internal static string NormalizeSipUri(string contactOrUri)
    {
        var value = contactOrUri.Trim();
        var match = Regex.Match(value, @"sip:[^\s;>]+", RegexOptions.IgnoreCase);
        if (match.Success)
        {
            return match.Value;
        }

        if (value.StartsWith("sip:", StringComparison.OrdinalIgnoreCase))
        {
            return value;
        }

        return $"sip:{value}";
    }

    /// <summary>
    /// A contact with a user part keeps its host and gets port 5060 when no trailing port is
    /// present, so "sip:1001@host" becomes "sip:1001@host:5060". A contact without '@' is replaced
    /// by the extension, or 1000, at the registration's remote address, or the loopback address, on
    /// port 5060.
    /// </summary>
    public static string BuildDestinationFromRegistration(SipActiveRegistration registration)
    {
        var normalized = NormalizeSipUri(registration.Contact);
        if (normalized.Contains('@', StringComparison.Ordinal))
        {
            if (!Regex.IsMatch(normalized, @":\d+$"))
            {
                normalized += ":5060";
            }

            return normalized;
        }

        var remoteIp = string.IsNullOrWhiteSpace(registration.RemoteIp)
            ? "127.0.0.1"
            : registration.RemoteIp;
        var user = string.IsNullOrWhiteSpace(registration.Extension)
            ? "1000"
            : registration.Extension.Trim();

        return $"sip:{user}@{remoteIp}:5060";
    }

    /// <summary>
    /// An explicit address wins and always gets port 5060; otherwise the registration is used, and
    /// with neither an ArgumentException is thrown.
    /// </summary>
    public static string BuildDestination(string extension, string? ipAddress, SipActiveRegistration? registration = null)
    {
        if (!string.IsNullOrWhiteSpace(ipAddress))
        {
            return $"sip:{extension.Trim()}@{ipAddress.Trim()}:5060";
        }

        if (registration is not null)
        {
            return BuildDestinationFromRegistration(registration);
        }

        throw new ArgumentException("缺少终端 IP，无法构造 SIP 目的地址。", nameof(ipAddress));
    }

    /// <summary>
    /// Validates a terminal's SIP settings. A missing extension or password, or a missing address,
    /// returns false with a message naming the terminal. The password is only checked for presence
    /// and is not put into the target.
    /// </summary>
    public static bool TryCreateTarget(
        string terminalName,
        string? extension,
        string? ipAddress,
        string? sipPassword,
        SipActiveRegistration? registration,
        out SipBroadcastTarget? target,
        out string error)
    {
        target = null;
        error = string.Empty;

        extension = extension?.Trim();
        ipAddress = ipAddress?.Trim();

        if (string.IsNullOrWhiteSpace(extension) || string.IsNullOrWhiteSpace(sipPassword))
        {
            error = $"{terminalName}：尚未配置 SIP（请在「区域管理」执行一次「自动配置 SIP 注册」）";
            return false;
        }

        if (string.IsNullOrWhiteSpace(ipAddress))
        {
            error = $"{terminalName}：缺少 IP 地址";
            return false;
        }

        target = new SipBroadcastTarget
        {
            Extension = extension,
            DestinationUri = BuildDestination(extension, ipAddress, registration),
            DisplayName = terminalName
        };
        return true;
    }

    /// <summary>
    /// Creates the transport once under _sync and returns the cached one afterwards. It binds the
    /// fixed port on the resolved local address and adds inbound firewall rules for that port and
    /// the RTP range. If binding fails, it binds an OS-chosen port (0) instead and skips the rules.
    /// Trace logging and the hotspot REGISTER handler are attached before the transport is
    /// published.
    /// </summary>
    private SIPTransport EnsureTransport()
    {
        lock (_sync)
        {
            if (_transport is not null)
            {
                return _transport;
            }

            var transport = new SIPTransport();
            var bind = ResolveBindAddress();
            _localIp = bind;
            var outboundPort = OutboundSipPort;
            try
            {
                transport.AddSIPChannel(new SIPUDPChannel(new IPEndPoint(bind, OutboundSipPort)));
                TryEnsureFirewallUdpAllow(OutboundSipPort);
                TryEnsureFirewallUdpRange(LiveMediaSession.RtpPortStart, LiveMediaSession.RtpPortEnd);
                Log($"SIP UA transport bound {bind}:{OutboundSipPort}");
            }
            catch (Exception firstEx)
            {
                var fallback = new SIPUDPChannel(new IPEndPoint(bind, 0));
                transport.AddSIPChannel(fallback);
                outboundPort = fallback.ListeningSIPEndPoint?.Port ?? 0;
                Log($"SIP UA bind {OutboundSipPort} failed ({firstEx.Message}), using ephemeral:{outboundPort} — 请以管理员放行 UDP {OutboundSipPort}");
            }

            // INVITEs are logged at info level with From and content length; all other SIP traffic
            // goes to the detail log.
            transport.SIPRequestOutTraceEvent += (_, _, req) =>
            {
                var via = req.Header?.Vias?.TopViaHeader?.ToString() ?? "-";
                if (req.Method == SIPMethodsEnum.INVITE)
                {
                    var from = req.Header?.From?.ToString() ?? "-";
                    var contentLen = req.Header?.ContentLength ?? 0;
                    Log($"TX REQ INVITE {req.URI} From={from} ContentLength={contentLen}");
                }
                else
                {
                    LogDetail($"TX REQ {req.Method} {req.URI} Via={via}");
                }
            };
            transport.SIPResponseInTraceEvent += (_, remote, resp) =>
                LogDetail($"RX RESP {resp.StatusCode} {resp.ReasonPhrase} from={remote}");
            transport.SIPRequestInTraceEvent += (_, remote, req) =>
                LogDetail($"RX REQ {req.Method} {req.URI} from={remote}");
            transport.SIPResponseOutTraceEvent += (_, _, resp) =>
                LogDetail($"TX RESP {resp.StatusCode} {resp.ReasonPhrase}");

            WireHotspotTransport(transport);
            _transport = transport;
            return transport;
        }
    }

    /// <summary>
    /// Uses the primary IPv4 address when it parses, otherwise binds to all interfaces.
    /// </summary>
    private static IPAddress ResolveBindAddress()
    {
        var localLan = SipLocalNetwork.ResolvePrimaryIPv4();

        if (IPAddress.TryParse(localLan, out var lan))
        {
            return lan;
        }

        return IPAddress.Any;
    }

    /// <summary>
    /// Runs netsh to add an inbound UDP allow rule for the port and waits at most 3 seconds for it.
    /// Errors, including a missing tool, are only logged, and the exit code is logged as reported.
    /// </summary>
    private static void TryEnsureFirewallUdpAllow(int port)
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "netsh",
                Arguments = $"advfirewall firewall add rule name=\"RENLELIN SIP Outbound {port}\" " +
                            $"dir=in action=allow protocol=UDP localport={port}",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            using var process = Process.Start(startInfo);
            process?.WaitForExit(3000);
            Log($"Firewall rule ensure UDP {port} exit={process?.ExitCode}");
        }
        catch (Exception ex)
        {
            Log($"Firewall rule ensure failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Does the same for a port range, written as "start-end".
    /// </summary>
    private static void TryEnsureFirewallUdpRange(int startPort, int endPort)
    {
        var range = $"{startPort}-{endPort}";
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "netsh",
                Arguments = $"advfirewall firewall add rule name=\"RENLELIN RTP UDP {range}\" " +
                            $"dir=in action=allow protocol=UDP localport={range}",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            using var process = Process.Start(startInfo);
            process?.WaitForExit(3000);
            Log($"Firewall rule ensure UDP {range} exit={process?.ExitCode}");
        }
        catch (Exception ex)
        {
            Log($"Firewall rule ensure failed: {ex.Message}");
        }
    }

    private static void Log(string message)
    {
        RenlelinFileLog.Info("SIP.Broadcast", message);
    }

    private static void LogDetail(string message)
    {
        RenlelinFileLog.Detail("SIP.Broadcast", message);
    }

    /// <summary>
    /// The level, meant as 1 to 9, is converted by BroadcastPlaybackGain.LevelToScale and takes
    /// effect on the session's next frame; PassthroughFileSessionGain resets it.
    /// </summary>
    public void SetFileSessionOutputLevel(string? fileSessionId, int level1to9)
    {
        if (string.IsNullOrWhiteSpace(fileSessionId))
        {
            return;
        }

        _fileSessionGain[fileSessionId.Trim()] = BroadcastPlaybackGain.LevelToScale(level1to9);
    }

    /// <summary>
    /// Read on each PushLivePcm8kMono call, so a change applies to the next pushed block.
    /// </summary>
    public void SetLiveOutputLevel(int level1to9)
    {
        _liveGainScale = BroadcastPlaybackGain.LevelToScale(level1to9);
    }

    public void PassthroughFileSessionGain(string? fileSessionId)
    {
        if (string.IsNullOrWhiteSpace(fileSessionId))
        {
            return;
        }

        _fileSessionGain[fileSessionId.Trim()] = BroadcastPlaybackGain.SipSourcePassthroughScale;
    }

    public void PassthroughLiveGain()
    {
        _liveGainScale = BroadcastPlaybackGain.SipSourcePassthroughScale;
    }

    private float ResolveFileSessionGain(string sessionId)
        => _fileSessionGain.TryGetValue(sessionId, out var scale) ? scale : BroadcastPlaybackGain.SipSourcePassthroughScale;

    private void ClearFileSessionGain(string? sessionId)
    {
        if (!string.IsNullOrWhiteSpace(sessionId))
        {
            _fileSessionGain.TryRemove(sessionId.Trim(), out _);
        }
    }

    /// <summary>
    /// One answered SIP leg. Extension, URI, user agent, media session and source are fixed at
    /// creation. IsLive and FileSessionId change on handoff and borrowing, and HangupCallAsync sets
    /// SipDialogClosed.
    /// </summary>
    private sealed class ActiveCall
    {
        public ActiveCall(
            string extension,
            string destinationUri,
            SIPUserAgent userAgent,
            VoIPMediaSession mediaSession,
            AudioExtrasSource audioSource,
            bool isLive,
            string? fileSessionId)
        {
            Extension = extension;
            DestinationUri = destinationUri;
            UserAgent = userAgent;
            MediaSession = mediaSession;
            AudioSource = audioSource;
            IsLive = isLive;
            FileSessionId = fileSessionId;
        }

        public string Extension { get; }
        public string DestinationUri { get; }
        public SIPUserAgent UserAgent { get; }
        public VoIPMediaSession MediaSession { get; }
        public AudioExtrasSource AudioSource { get; }
        public bool IsLive { get; set; }
        public string? FileSessionId { get; set; }
        /// <summary>
        /// Borrow ancestors, nearest first: index 0 is the session that owned the leg just before
        /// the current owner.
        /// </summary>
        public List<string> FileBorrowAncestorStack { get; } = new();
        /// <summary>
        /// Mirrors of stack entries 0 and 1, kept in sync by SyncLegacyBorrowFields and used to
        /// seed an empty stack.
        /// </summary>
        public string? BorrowedFromFileSessionId { get; set; }
        public string? NestedBorrowedFromFileSessionId { get; set; }
        public bool SipDialogClosed { get; set; }
    }

    /// <summary>
    /// Public fields rather than properties, so Interlocked can work on ReconnectInFlight and
    /// LossLogged by reference. The DateTime fields start at their default, which lets the first
    /// attempt through at once.
    /// </summary>
    private sealed class FileLegReconnectState
    {
        public int AttemptCount;
        public DateTime FirstAttemptUtc;
        public DateTime NextAttemptUtc;
        public int ReconnectInFlight;
        public int LossLogged;
    }

    /// <summary>
    /// Position and Length are guarded by the pump lock. The int fields act as 0/1 flags changed
    /// with Interlocked, which needs fields rather than properties.
    /// </summary>
    private sealed class FilePumpSession
    {
        public required string SessionId { get; init; }
        public FileStream? Stream { get; set; }
        public long Position { get; set; }
        public long Length { get; set; }
        public int PlaybackStarted;
        public bool Loop;
        public int CompletionSignaled;
        public int PreemptSuspended;
        public ConcurrentDictionary<string, byte> PreemptPausedExtensions { get; } = new(StringComparer.Ordinal);
        public ConcurrentDictionary<string, byte> TargetExtensions { get; } = new(StringComparer.Ordinal);
        public ConcurrentDictionary<string, string> TargetDestinationUris { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// A default instance has Ok and TimedOutAfterRinging false and no detail. Callers test Ok
    /// first, then TimedOutAfterRinging, then use Detail.
    /// </summary>
    private readonly struct InviteOneResult
    {
        public bool Ok { get; init; }
        public bool TimedOutAfterRinging { get; init; }
        public string? Detail { get; init; }

        public static InviteOneResult Success => new() { Ok = true };
        public static InviteOneResult Fail(string? detail) => new() { Ok = false, Detail = detail };
        public static InviteOneResult TimeoutAfterRinging => new() { TimedOutAfterRinging = true };
    }
}
