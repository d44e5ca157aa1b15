using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using AllaDor.Contracts.Playback;
using NAudio.Codecs;

namespace AllaDor.Playback;

/// <summary>
/// 将 8 kHz 原始 PCM 文件按 20 ms 一帧编码为 PCMU，封装 RTP 后同时发往各组播出口（<c>IP:Port</c>）。
/// 支持循环、抢占暂停、增益，以及在 <see cref="PlaybackCompleted"/> 回调内换入下一曲。
/// </summary>
public sealed class PcmuRtpMulticastFanout : IDisposable
{
    /// <summary>
    /// 160 samples is 20 ms at 8 kHz, and PCMU puts one byte per sample, so the payload is 160
    /// bytes.
    /// </summary>
    private const int FrameSamples = 160;
    /// <summary>
    /// The source is 16-bit PCM, so each frame reads 320 bytes.
    /// </summary>
    private const int FrameBytes = FrameSamples * 2;

    private readonly object _sync = new();
    private readonly List<Endpoint> _endpoints = new();
    private readonly Socket _socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    private readonly uint _ssrc = (uint)Random.Shared.Next();
    private FileStream? _pcm;
    private bool _loop;
    private bool _active;
    private bool _stopped;
    private bool _preemptPaused;
    private float _gain = 1f;
    /// <summary>
    /// Changed with Interlocked so TrackGeneration can be read without taking the lock.
    /// </summary>
    private int _trackGeneration;
    private Thread? _pumpThread;
    /// <summary>
    /// Sequence and timestamp start at random values and wrap naturally as unsigned counters.
    /// </summary>
    private ushort _sequence = (ushort)Random.Shared.Next();
    private uint _timestamp = (uint)Random.Shared.Next();
    /// <summary>
    /// Set for the first packet and again on resume from a preempt pause, then cleared after each
    /// frame is sent.
    /// </summary>
    private bool _marker = true;

    /// <summary>非循环曲目泵送到文件末尾（在泵线程上触发，可在回调内调用 <see cref="ReplacePcm"/>）。</summary>
    public event Action? PlaybackCompleted;

    public bool IsActive
    {
        get { lock (_sync) return _active && !_stopped; }
    }

    /// <summary>曲目代次：每次 <see cref="Start"/>/<see cref="ReplacePcm"/> 递增。</summary>
    public int TrackGeneration => Volatile.Read(ref _trackGeneration);

    /// <summary>启动前登记出口。</summary>
    public void AddEndpoint(string host, int port, byte payloadType)
    {
        lock (_sync)
        {
            // A duplicate host:port is ignored, compared case-insensitively. IPAddress.Parse
            // throws on an invalid host.
            if (FindEndpoint($"{host}:{port}") is null)
            {
                _endpoints.Add(new Endpoint($"{host}:{port}", new IPEndPoint(IPAddress.Parse(host), port), payloadType));
            }
        }
    }

    /// <summary>运行中追加出口（沿用首个出口的负载类型）；已存在或地址无效时返回 false。</summary>
    public bool AddLiveEndpoint(string host, int port)
    {
        if (!IPAddress.TryParse(host, out var address) || port is <= 0 or > 65535)
        {
            return false;
        }

        lock (_sync)
        {
            var key = $"{host}:{port}";
            if (_stopped || FindEndpoint(key) is not null)
            {
                return false;
            }

            // With no endpoints registered yet, payload type 0 is used.
            _endpoints.Add(new Endpoint(key, new IPEndPoint(address, port), _endpoints.FirstOrDefault()?.PayloadType ?? 0));
            return true;
        }
    }

    /// <summary>屏蔽/恢复某出口（<c>host:port</c>）；屏蔽期间该出口不发包，播放进度照常推进。</summary>
    public void SetEndpointSuppressed(string endpointKey, bool suppressed)
    {
        lock (_sync)
        {
            if (FindEndpoint(endpointKey) is { } endpoint)
            {
                endpoint.Suppressed = suppressed;
            }
        }
    }

    /// <summary>抢占暂停：停发且不推进播放位置。</summary>
    public void SetPreemptPaused(bool paused)
    {
        lock (_sync)
        {
            // The marker is raised only on a paused-to-running transition, so receivers see the
            // resumed audio as a new talkspurt.
            _marker |= _preemptPaused && !paused;
            _preemptPaused = paused;
        }
    }

    public void SetGainScale(float scale)
    {
        lock (_sync)
        {
            // Negative values clamp to 0 (silence). There is no upper bound.
            _gain = Math.Max(0f, scale);
        }
    }

    public void Start(string pcmPath, bool loop)
    {
        lock (_sync)
        {
            // One-shot. After Stop, or once a pump thread exists, Start throws, and ReplacePcm is
            // used instead.
            if (_stopped || _pumpThread is not null)
            {
                throw new InvalidOperationException("组播扇出已启动或已停止。");
            }

            InstallPcm(pcmPath, loop);
            StartPumpThread();
        }
    }

    /// <summary>换入新曲目；可在 <see cref="PlaybackCompleted"/> 回调内调用。</summary>
    public void ReplacePcm(string pcmPath, bool loop)
    {
        lock (_sync)
        {
            if (_stopped)
            {
                throw new InvalidOperationException("组播扇出已停止。");
            }

            InstallPcm(pcmPath, loop);
            // Called from inside PlaybackCompleted, the old thread is still registered and keeps
            // pumping. After it has exited, a new one is started.
            if (_pumpThread is null)
            {
                StartPumpThread();
            }
        }
    }

    public void Stop()
    {
        Thread? thread;
        lock (_sync)
        {
            _stopped = true;
            _active = false;
            _pcm?.Dispose();
            _pcm = null;
            thread = _pumpThread;
        }

        // Stop may be called on the pump thread, for example from the completion handler. Joining
        // itself would hang, so that case is skipped. Otherwise the wait is capped at 1 s.
        if (thread is not null && thread != Thread.CurrentThread)
        {
            thread.Join(TimeSpan.FromSeconds(1));
        }
    }

    public void Dispose()
    {
        // Stop runs first so the pump has a chance to exit before the socket goes away.
        Stop();
        _socket.Dispose();
    }

    private Endpoint? FindEndpoint(string key) =>
        _endpoints.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));

    private void InstallPcm(string pcmPath, bool loop)
    {
        // The new file is opened before the old one is disposed, so a failed open throws and
        // leaves the current track in place.
        var stream = new FileStream(pcmPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        _pcm?.Dispose();
        _pcm = stream;
        _loop = loop;
        _active = true;
        Interlocked.Increment(ref _trackGeneration);
    }

    private void StartPumpThread()
    {
        _pumpThread = new Thread(PumpLoop) { IsBackground = true, Name = "PcmuRtpMulticastFanout" };
        _pumpThread.Start();
    }

    private void PumpLoop()
    {
        var clock = Stopwatch.StartNew();
        var nextDue = TimeSpan.Zero;
        var pcm = new byte[FrameBytes];
        var samples = new short[FrameSamples];
        // A 12-byte RTP header followed by 160 mu-law bytes.
        var packet = new byte[12 + FrameSamples];
        while (true)
        {
            // Deadlines are measured against one Stopwatch rather than by sleeping a fixed period
            // each time.
            var wait = nextDue - clock.Elapsed;
            if (wait > TimeSpan.Zero)
            {
                Thread.Sleep(wait);
            }

            var endOfTrack = false;
            lock (_sync)
            {
                // _pumpThread is cleared under the lock so a later ReplacePcm starts a fresh
                // thread.
                if (_stopped || _pcm is null)
                {
                    _pumpThread = null;
                    return;
                }

                // While paused, nothing is read or sent. Position, sequence and timestamp stay
                // put, and the loop still wakes every frame period.
                if (!_preemptPaused)
                {
                    var read = ReadFrame(pcm);
                    if (read == 0)
                    {
                        _active = false;
                        endOfTrack = true;
                    }
                    else
                    {
                        // A short final read is zero-padded so stale bytes from the previous frame
                        // are not sent.
                        Array.Clear(pcm, read, FrameBytes - read);
                        // Bytes become shorts in host byte order, so the PCM is expected in the
                        // machine's endianness.
                        Buffer.BlockCopy(pcm, 0, samples, 0, FrameBytes);
                        BroadcastPlaybackGain.ApplyToSamples(samples, _gain);
                        SendFrame(samples, packet);
                    }
                }
            }

            if (endOfTrack)
            {
                // Raised outside the lock so handler code does not block other callers of this
                // class.
                PlaybackCompleted?.Invoke();
                lock (_sync)
                {
                    // If the handler did not install a new track, _active is still false and the
                    // thread ends. A ReplacePcm inside the handler sets it true again and pumping
                    // continues.
                    if (!_active || _stopped)
                    {
                        _pumpThread = null;
                        return;
                    }
                }
            }

            nextDue = LivePcmPumpClock.AdvanceAfterSend(nextDue, clock.Elapsed, LivePcmPumpClock.FramePeriod);
        }
    }

    private int ReadFrame(byte[] buffer)
    {
        var read = _pcm!.ReadAtLeast(buffer, FrameBytes, throwOnEndOfStream: false);
        // Rewind happens only on an empty read. The Length check stops an empty looping file from
        // rewinding forever, so it ends like a non-looping track.
        if (read == 0 && _loop && _pcm.Length > 0)
        {
            _pcm.Position = 0;
            read = _pcm.ReadAtLeast(buffer, FrameBytes, throwOnEndOfStream: false);
        }

        return read;
    }

    private void SendFrame(short[] samples, byte[] packet)
    {
        for (var i = 0; i < samples.Length; i++)
        {
            packet[12 + i] = MuLawEncoder.LinearToMuLawSample(samples[i]);
        }

        // RTP version 2 with no padding, extension or CSRCs.
        packet[0] = 0x80;
        packet[2] = (byte)(_sequence >> 8);
        packet[3] = (byte)_sequence;
        packet[4] = (byte)(_timestamp >> 24);
        packet[5] = (byte)(_timestamp >> 16);
        packet[6] = (byte)(_timestamp >> 8);
        packet[7] = (byte)_timestamp;
        packet[8] = (byte)(_ssrc >> 24);
        packet[9] = (byte)(_ssrc >> 16);
        packet[10] = (byte)(_ssrc >> 8);
        packet[11] = (byte)_ssrc;
        foreach (var endpoint in _endpoints)
        {
            if (endpoint.Suppressed)
            {
                continue;
            }

            // Byte 1 is rebuilt per endpoint because payload types can differ between endpoints.
            packet[1] = (byte)((_marker ? 0x80 : 0) | (endpoint.PayloadType & 0x7F));
            try
            {
                _socket.SendTo(packet, endpoint.Address);
            }
            catch (SocketException)
            {
                // 单个出口发送失败不影响其它出口。
            }
        }

        // Counters advance once per frame even if every endpoint is suppressed or failed. This
        // keeps the stream continuous when an endpoint is unsuppressed.
        _marker = false;
        _sequence++;
        _timestamp += FrameSamples;
    }

    private sealed class Endpoint(string key, IPEndPoint address, byte payloadType)
    {
        public string Key { get; } = key;
        public IPEndPoint Address { get; } = address;
        public byte PayloadType { get; } = payloadType;
        public bool Suppressed { get; set; }
    }
}
