/*
 * Chooses which runtime runs a configured task, based on the engine id the registry resolves for
 * it. Each runtime and engine is built once in the constructor, and all except the schedule
 * runtime share the same host. Schedule tasks go through the schedule engine wrapper. Music,
 * emergency music and local tasks each go to their own runtime. Emergency shout tasks are refused
 * and recorded, while plain shout tasks are refused without any record.
 */
using AllaDor.Core.Services.BroadcastTasks.Engines;
using AllaDor.Contracts.BroadcastTasks;
using AllaDor.Contracts.Models;
using AllaDor.Contracts.Playback;
using AllaDor.Core.Services.BroadcastTasks.Runtimes;

namespace AllaDor.Core.Services.BroadcastTasks.Runtimes;

/// <summary>根据调度台记录选择任务执行运行时。</summary>
internal sealed class ConfiguredTaskRuntimeRouter
{
    private readonly ScheduleTaskRuntime _schedule;
    private readonly MusicTaskRuntime _music;
    private readonly EmergencyMusicTaskRuntime _emergencyMusic;
    private readonly LocalBroadcastTaskEngine _local;
    private readonly EmergencyShoutBroadcastTaskEngine _emergencyShout;

    public ConfiguredTaskRuntimeRouter(
        ScheduleBroadcastTaskEngine scheduleEngine,
        IBroadcastTaskPlayHost host,
        BroadcastTaskService tasks)
    {
        _schedule = new ScheduleTaskRuntime(scheduleEngine);
        _music = new MusicTaskRuntime(host);
        _emergencyMusic = new EmergencyMusicTaskRuntime(host);
        _local = new LocalBroadcastTaskEngine(host);
        _emergencyShout = new EmergencyShoutBroadcastTaskEngine(host);
    }

    /// <summary>
    /// Any engine id not listed here falls back to the music runtime. The two synchronous shout
    /// paths are wrapped in completed tasks so the method returns one task type.
    /// </summary>
    public Task<BroadcastStartResult> StartConfiguredAsync(
        BroadcastTaskRecord task,
        CancellationToken cancellationToken = default) =>
        BroadcastTaskEngineRegistry.ResolveEngine(task) switch
        {
            BroadcastTaskEngineId.Schedule => _schedule.StartConfiguredAsync(task, cancellationToken),
            BroadcastTaskEngineId.Local => _local.StartConfiguredAsync(task, cancellationToken),
            BroadcastTaskEngineId.EmergencyShout => Task.FromResult(_emergencyShout.StartConfigured(task)),
            BroadcastTaskEngineId.EmergencyMusic => _emergencyMusic.StartConfiguredAsync(task, cancellationToken),
            BroadcastTaskEngineId.Music => _music.StartConfiguredAsync(task, cancellationToken),
            BroadcastTaskEngineId.Shout => Task.FromResult(
                BroadcastStartResult.Failed("喊话任务请从调度台发起。")),
            _ => _music.StartConfiguredAsync(task, cancellationToken)
        };
}
