/*
 * Wires the broadcast task chain the way the host does, over an in-memory AppState with two
 * terminals and one WAV source. The chain runs from the orchestrator to the play service, then the
 * coordinator, then the playback, capture and loopback services, with FakeSipBroadcastCaller as
 * the SIP layer. Multicast is disabled with SIP fallback allowed, so playback goes to the SIP
 * caller. Tests add tasks through AddTask and poll outcomes with WaitUntil. Dispose stops playback
 * before deleting the temporary directory that holds the WAV.
 */
using AllaDor.Contracts.Models;
using AllaDor.Contracts.Playback;
using AllaDor.Contracts.Sip;
using AllaDor.Core.Services;
using AllaDor.Core.Services.BroadcastTasks;
using AllaDor.Device.Control;
using AllaDor.Playback;
using AllaDor.Sip;

namespace AllaDor.Tests.Core;

/// <summary>按宿主的接法搭起播出链：编排 → 播出服务 → 协调器 → 真实 BroadcastPlaybackService（SIP 文件推流，呼叫层为替身）。</summary>
internal sealed class BroadcastPipeline : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("allador-core-").FullName;
    private readonly BroadcastPlaybackService _playback;

    public BroadcastPipeline()
    {
        Terminals = [NewTerminal("t1", "8001"), NewTerminal("t2", "8002")];
        State.Config.Terminals.AddRange(Terminals);
        // ConnectionInfo carries the path of the generated WAV file.
        Tone = new AudioSource { Name = "tone", SourceType = SourceType.PlaylistAudio, ConnectionInfo = WriteWav("tone.wav") };
        State.Config.Sources.Add(Tone);
        Tasks = new BroadcastTaskService(State);
        var terminals = new TerminalService(State);
        Func<IReadOnlyList<Terminal>> getTerminals = () => terminals.GetAll();
        // No registrations are ever active, so every lookup by registration finds none.
        Func<IReadOnlyList<SipActiveRegistration>> getRegistrations = () => [];
        _playback = new BroadcastPlaybackService(Sip, getTerminals, getRegistrations, () => State.Config.Zones,
            () => State.Config.MulticastChannels, new BroadcastMulticastPlaybackOptions { Enabled = false, AllowSipFallback = true });
        var capture = new CapturePlaybackService(Sip, new SipInboundAudioHub(), getTerminals, getRegistrations);
        var loopback = new LoopbackRelayService(Sip, getTerminals, getRegistrations);
        Coordinator = new BroadcastTaskCoordinator(_playback, capture, loopback);
        // The two trailing () => { } arguments, like the one given to BroadcastRecordService, are
        // empty callbacks.
        Play = new BroadcastTaskPlayService(Tasks, new SourceService(State), terminals, getRegistrations,
            new SylaraDeviceControlService(), Coordinator, loopback, _playback, capture,
            new BroadcastRecordService(State, () => { }), Notifications, () => { });
        Orchestrator = new BroadcastTaskOrchestrator(Play);
    }

    public AppState State { get; } = new();
    public FakeSipBroadcastCaller Sip { get; } = new();
    public ScheduleNotificationBuffer Notifications { get; } = new();
    public Terminal[] Terminals { get; }
    public AudioSource Tone { get; }
    public BroadcastTaskService Tasks { get; }
    public BroadcastTaskCoordinator Coordinator { get; }
    public BroadcastTaskPlayService Play { get; }
    public BroadcastTaskOrchestrator Orchestrator { get; }

    /// <summary>
    /// Volume is fixed at 5, and the name joins category and priority, for example "scheduled40".
    /// </summary>
    public BroadcastTaskRecord AddTask(string category, int priority, params Terminal[] terminals) =>
        Tasks.Add(new BroadcastTaskRecord
        {
            Name = category + priority,
            Category = category,
            Priority = priority,
            Volume = 5,
            SourceId = Tone.Id,
            TerminalIds = terminals.Select(t => t.Id).ToList()
        });

    public static async Task WaitUntil(Func<bool> condition)
    {
        // Polls up to 100 times at 50 ms intervals, about 5 s. The final assert then fails the
        // test if the condition never held.
        for (var i = 0; i < 100 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }

    private static Terminal NewTerminal(string name, string extension) => new()
    {
        Name = name, IpAddress = "127.0.0.1", HttpPort = 9, Online = true, SipExtension = extension, SipPassword = "pw"
    };

    /// <summary>1 秒 8 kHz / 16 bit 单声道静音 WAV。</summary>
    private string WriteWav(string name)
    {
        var path = Path.Combine(_dir, name);
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write("RIFF"u8);
        // The RIFF size counts everything after this field: 4 bytes "WAVE", 24 for the fmt chunk
        // and 8 for the data chunk header make 36, plus 16000 data bytes.
        writer.Write(36 + 16000);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        // 8000 Hz mono 16-bit gives a byte rate of 8000 × 2 = 16000 and a block align of 2. The
        // 16000 zero bytes below are therefore 8000 samples, one second.
        writer.Write(8000);
        writer.Write(16000);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(16000);
        writer.Write(new byte[16000]);
        return path;
    }

    public void Dispose()
    {
        // Playback is disposed first so the WAV file is no longer in use when the directory is
        // deleted.
        _playback.Dispose();
        Directory.Delete(_dir, recursive: true);
    }
}
