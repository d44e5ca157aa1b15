/*
 * Decides whether a task is currently broadcasting and keeps each task's persisted Status in line
 * with that. Liveness is derived, never stored: a coordinator session for the task, the shout
 * session bound to it, or the tracked local task with an active loopback relay or call. The
 * live-state service reads that probe through IsOccupancyLive and writes status changes through
 * the task service, saving configuration after each one. Its lock guards only the active local
 * task id. SyncRuntimeStatus refreshes sessions before any status is reconciled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AllaDor.Contracts;
using AllaDor.Contracts.Logging;
using AllaDor.Contracts.Models;
using AllaDor.Contracts.Playback;

namespace AllaDor.Core.Services.BroadcastTasks;

/// <summary>
/// 以播放会话为唯一事实来源推导任务是否「正在播音」。
/// </summary>
internal static class BroadcastTaskLiveProbe
{
    public static bool IsTaskLive(
        string taskId,
        IBroadcastTaskCoordinator coordinator,
        string? activeLocalTaskId,
        ILoopbackRelayService loopback)
    {
        if (string.IsNullOrWhiteSpace(taskId))
        {
            return false;
        }

        var id = taskId.Trim();
        // A session paused by preemption and waiting to resume still counts as live.
        if (coordinator.IsSessionActive(id) || coordinator.IsSessionAwaitingPreemptResume(id))
        {
            return true;
        }

        if (IsShoutBoundTask(id, coordinator))
        {
            return true;
        }

        return IsLocalTaskLive(id, activeLocalTaskId, loopback);
    }

    /// <summary>
    /// A web shout runs under the fixed "__shout__" session; the task bound to it is live only
    /// while that session is active and the bound id matches ordinally.
    /// </summary>
    private static bool IsShoutBoundTask(string taskId, IBroadcastTaskCoordinator coordinator)
    {
        if (!coordinator.IsSessionActive("__shout__"))
        {
            return false;
        }

        return string.Equals(coordinator.GetBoundTaskId("__shout__"), taskId, StringComparison.Ordinal);
    }

    private static bool IsLocalTaskLive(string taskId, string? activeLocalTaskId, ILoopbackRelayService loopback)
    {
        if (!string.Equals(activeLocalTaskId, taskId, StringComparison.Ordinal))
        {
            return false;
        }

        // Without follow mode, the local task is live while the relay is running; in follow mode,
        // it is live only while a call is active.
        if (!loopback.IsFollowing)
        {
            return loopback.IsRelaying;
        }

        return loopback.IsCallActive;
    }
}

/// <summary>任务占用播发时刷新持久化运行态（running/preempted/idle）。</summary>
internal sealed class BroadcastTaskLiveStateService
{
    private readonly BroadcastTaskService _tasks;
    private readonly IBroadcastTaskCoordinator _coordinator;
    private readonly IPlaybackService _playback;
    private readonly ILoopbackRelayService _loopbackRelay;
    private readonly Action _saveConfig;
    /// <summary>
    /// The single local task the loopback relay is serving; it is read and written only under
    /// _sync.
    /// </summary>
    private string? _activeLocalTaskId;
    private readonly object _sync = new();

    public BroadcastTaskLiveStateService(
        BroadcastTaskService tasks,
        IBroadcastTaskCoordinator coordinator,
        IPlaybackService playback,
        ILoopbackRelayService loopbackRelay,
        Action saveConfig)
    {
        _tasks = tasks;
        _coordinator = coordinator;
        _playback = playback;
        _loopbackRelay = loopbackRelay;
        _saveConfig = saveConfig;
    }

    /// <summary>
    /// Order matters: playback sessions are reconciled and stale coordinator sessions pruned first,
    /// so the auto-stop and persisted-status steps that follow judge liveness against current
    /// sessions.
    /// </summary>
    public void SyncRuntimeStatus(Action reconcileAutoStop, Action reconcileLocalFollow)
    {
        _playback.ReconcileActiveSessions();
        _coordinator.PruneStaleSessions();
        reconcileAutoStop();
        ReconcilePersistedRunningFlags();
        reconcileLocalFollow();
    }

    public bool IsTaskLive(string taskId)
    {
        if (string.IsNullOrWhiteSpace(taskId))
            return false;
        return IsOccupancyLive(taskId.Trim());
    }

    /// <summary>
    /// Preempted beats live, live gives running, and a stale running or preempted request becomes
    /// idle. For example, requested "Running" on a task with no session gives "idle", while "
    /// Disabled " is kept as "disabled"; an empty request gives idle.
    /// </summary>
    public string ResolvePersistedStatus(string taskId, string? requested)
    {
        var id = taskId.Trim();
        if (_coordinator.IsSessionAwaitingPreemptResume(id))
        {
            return "preempted";
        }

        if (IsTaskLive(id))
        {
            return "running";
        }

        if (string.Equals(requested, "running", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(requested, "preempted", StringComparison.OrdinalIgnoreCase))
        {
            return "idle";
        }

        if (!string.IsNullOrWhiteSpace(requested))
        {
            return requested.Trim().ToLowerInvariant();
        }

        return "idle";
    }

    public IReadOnlyList<string> GetLiveTaskIds()
    {
        return _tasks.GetAll()
            .Where(t => IsTaskLive(t.Id))
            .Select(t => t.Id)
            .ToArray();
    }

    public string BuildOccupyingRuntimeFingerprint()
    {
        return BroadcastTaskRuntimeFingerprint.Build(_tasks.GetAll(), ResolvePersistedStatus);
    }

    public void MarkRunning(string taskId)
    {
        TouchTaskStarted(taskId);
    }

    public void FinalizeTask(string taskId, Action cancelAutoStop)
    {
        if (string.IsNullOrWhiteSpace(taskId))
        {
            return;
        }

        // The caller supplies the cancel step; the local pointer is cleared only if it still names
        // this task, so another task's local session is left alone.
        cancelAutoStop();
        ClearLocalPointerIfMatches(taskId);
        SetTaskStatus(taskId, "idle");
    }

    public void NotifyWebShoutStopped(Action cancelAutoStop)
    {
        var bound = _coordinator.GetBoundTaskId("__shout__");
        // The bound task is finalized only when no occupancy keeps it live, including a
        // still-active shout session or the task's own coordinator session.
        if (!string.IsNullOrWhiteSpace(bound) && !IsOccupancyLive(bound))
        {
            FinalizeTask(bound, cancelAutoStop);
        }
    }

    public void SetActiveLocalTask(string? taskId)
    {
        lock (_sync)
        {
            _activeLocalTaskId = taskId;
        }

        // Unlike AttachLocalTask, this also marks the task running and stamps LastPlayedAt.
        TouchTaskStarted(taskId);
    }

    public void AttachLocalTask(string taskId)
    {
        lock (_sync)
        {
            _activeLocalTaskId = taskId;
        }
    }

    public string? GetActiveLocalTaskId()
    {
        lock (_sync)
        {
            return _activeLocalTaskId;
        }
    }

    public void FinalizeLocalTask(Action cancelAutoStop)
    {
        string? taskId;
        // The pointer is taken and cleared in one locked step, so two concurrent calls cannot both
        // finalize the same task; the status work then runs outside the lock.
        lock (_sync)
        {
            taskId = _activeLocalTaskId;
            _activeLocalTaskId = null;
        }

        if (string.IsNullOrWhiteSpace(taskId))
        {
            return;
        }

        cancelAutoStop();
        SetTaskStatus(taskId, "idle");
    }

    public bool ShouldKeepLocalSession()
    {
        return _loopbackRelay.IsFollowing || _loopbackRelay.IsRelaying;
    }

    public void ReconcileLocalFollowEnded()
    {
        var taskId = GetActiveLocalTaskId();
        if (string.IsNullOrWhiteSpace(taskId))
        {
            return;
        }

        // A coordinator session, active or awaiting resume, still owns the task, so its status is
        // left to that path; the local pointer itself is not cleared here.
        if (_coordinator.IsSessionActive(taskId) || _coordinator.IsSessionAwaitingPreemptResume(taskId))
        {
            return;
        }

        SetTaskStatus(taskId, "idle");
    }

    private void ReconcilePersistedRunningFlags()
    {
        // Iterates a copied array, since the loop writes status updates back through the task
        // service.
        foreach (var task in _tasks.GetAll().ToArray())
        {
            var requested = string.IsNullOrWhiteSpace(task.Status) ? "idle" : task.Status.Trim().ToLowerInvariant();
            // Only tasks stored as running or preempted, or actually live, are examined. A stored
            // "running" with no occupancy resolves to idle, and a stored "idle" on a live task
            // resolves to running.
            if (requested != "running" && requested != "preempted" && !IsOccupancyLive(task.Id))
            {
                continue;
            }

            var resolved = ResolvePersistedStatus(task.Id, task.Status);
            if (!string.Equals(requested, resolved, StringComparison.Ordinal))
            {
                SetTaskStatus(task.Id, resolved);
            }
        }
    }

    private void TouchTaskStarted(string? taskId)
    {
        var task = _tasks.GetById(taskId);
        if (task is null)
        {
            return;
        }

        // Timestamps are UTC in the round-trip "O" format.
        var now = DateTime.UtcNow.ToString("O");
        task.Status = "running";
        task.LastPlayedAt = now;
        task.UpdatedAt = now;
        _tasks.Update(task);
        _saveConfig();
    }

    private void SetTaskStatus(string taskId, string status)
    {
        var task = _tasks.GetById(taskId);
        if (task is null)
        {
            return;
        }

        var now = DateTime.UtcNow.ToString("O");
        task.Status = status;
        task.UpdatedAt = now;
        _tasks.Update(task);
        _saveConfig();
    }

    private void ClearLocalPointerIfMatches(string taskId)
    {
        lock (_sync)
        {
            if (string.Equals(_activeLocalTaskId, taskId, StringComparison.Ordinal))
            {
                _activeLocalTaskId = null;
            }
        }
    }

    /// <summary>
    /// The pointer is copied under the lock and the probe runs outside it, so coordinator and
    /// loopback calls never hold _sync.
    /// </summary>
    private bool IsOccupancyLive(string taskId)
    {
        string? localTaskId;
        lock (_sync)
        {
            localTaskId = _activeLocalTaskId;
        }

        return BroadcastTaskLiveProbe.IsTaskLive(taskId, _coordinator, localTaskId, _loopbackRelay);
    }
}
