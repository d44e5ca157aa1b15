/*
 * Adds actions for live broadcast tasks: listing the running ones, stopping one and setting its
 * volume. _orchestrator provides runtime state and _tasks provides task records. Task ids go to
 * both in hyphen-free "N" form.
 */
using AllaDor.Api.Common;
using AllaDor.Contracts.Models;
using AllaDor.Core.Services;
using AllaDor.Playback;
using AllaDor.Contracts.Logging;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace AllaDor.Api.Controllers;

public sealed record SetBroadcastTaskVolumeRequest(int Volume);

public sealed partial class BroadcastTasksController
{
    [HttpGet("active")]
    public ActionResult<ApiResponse<IReadOnlyList<BroadcastTaskRecord>>> Active()
    {
        // Runtime status is synchronised first so that the live id list is current. Ids with no
        // stored record come back null from GetById, and OfType drops them.
        _orchestrator.SyncRuntimeStatus();
        var live = _orchestrator.GetLiveTaskIds().Select(_tasks.GetById).OfType<BroadcastTaskRecord>().ToList();
        return Ok(ApiResponse<IReadOnlyList<BroadcastTaskRecord>>.Ok(live));
    }

    [HttpPost("{taskId:guid}/stop")]
    public async Task<ActionResult<ApiResponse<string>>> Stop(
        Guid taskId,
        [FromQuery] string? reason,
        CancellationToken cancellationToken)
    {
        // Logs the given reason, or a default text when the query has none, before stopping.
        RenlelinFileLog.Info("Broadcast.Task", $"停止任务 {taskId:N}：{reason ?? "API 停止任务"}");
        // The orchestrator takes a collection of 32-hex-digit "N" ids, so this single task is
        // wrapped in a one-element list.
        await _orchestrator.StopConfiguredTasksAsync([taskId.ToString("N")], cancellationToken);
        return Ok(ApiResponse<string>.Ok("ok"));
    }

    [HttpPost("{taskId:guid}/volume")]
    public ActionResult<ApiResponse<BroadcastTaskRecord>> SetVolume(
        Guid taskId,
        [FromBody] SetBroadcastTaskVolumeRequest request,
        CancellationToken cancellationToken)
    {
        // Converts the route Guid to the same "N" text form and delegates to the SetVolume
        // overload that takes the id as a string.
        return SetVolume(taskId.ToString("N"), request, cancellationToken);
    }
}
