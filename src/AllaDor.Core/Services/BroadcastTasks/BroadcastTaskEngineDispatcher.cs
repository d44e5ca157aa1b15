/*
 * Builds the broadcast engines once, from one play host and one task service, and forwards each
 * start or stop request to the engine that owns it. The schedule engine is created first because
 * the configured-task router wraps it. The same instance is also exposed through ScheduleEngine,
 * so both paths share it. Web shout start and stop go to the shout engine, and console manual
 * starts go to the console manual engine. The local engine is reached only through the LocalEngine
 * property.
 */
using AllaDor.Contracts.Models;
using AllaDor.Contracts.Playback;
using AllaDor.Core.Services.BroadcastTasks.Engines;
using AllaDor.Core.Services.BroadcastTasks.Runtimes;

namespace AllaDor.Core.Services.BroadcastTasks;

/// <summary>引擎分发：把启动请求路由到配置化任务、喊话、控制台手动与本地引擎。</summary>
internal sealed class BroadcastTaskEngineDispatcher
{
    private readonly ConfiguredTaskRuntimeRouter _configured;
    private readonly ShoutBroadcastTaskEngine _shout;
    private readonly ConsoleManualPlaybackEngine _consoleManual;
    private readonly LocalBroadcastTaskEngine _localEngine;

    public BroadcastTaskEngineDispatcher(IBroadcastTaskPlayHost host, BroadcastTaskService tasks)
    {
        // One schedule engine instance is shared by the configured router and the ScheduleEngine
        // property; creating a second one here would give the two paths separate engine state.
        var schedule = new ScheduleBroadcastTaskEngine(host, tasks);
        _configured = new ConfiguredTaskRuntimeRouter(schedule, host, tasks);
        _shout = new ShoutBroadcastTaskEngine(host);
        _consoleManual = new ConsoleManualPlaybackEngine(host);
        _localEngine = new LocalBroadcastTaskEngine(host);
        ScheduleEngine = schedule;
    }

    internal LocalBroadcastTaskEngine LocalEngine => _localEngine;

    internal ScheduleBroadcastTaskEngine ScheduleEngine { get; }

    public Task<BroadcastStartResult> StartConfiguredAsync(BroadcastTaskRecord task, CancellationToken cancellationToken = default)
        => _configured.StartConfiguredAsync(task, cancellationToken);

    public Task<BroadcastStartResult> StartWebShoutAsync(
        IReadOnlyList<string> terminalIds,
        string? label,
        int priority,
        string? boundTaskId,
        bool listenOnly,
        CancellationToken cancellationToken = default)
        => _shout.StartWebAsync(terminalIds, label, priority, boundTaskId, listenOnly, cancellationToken);

    public Task StopWebShoutAsync(CancellationToken cancellationToken = default)
        => _shout.StopWebAsync(cancellationToken);

    public Task<BroadcastStartResult> StartManualAsync(string sourceId, IReadOnlyList<string> terminalIds, CancellationToken cancellationToken = default)
        => _consoleManual.StartAsync(sourceId, terminalIds, cancellationToken);
}
