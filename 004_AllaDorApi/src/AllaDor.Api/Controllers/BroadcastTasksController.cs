using AllaDor.Api.Common;
using AllaDor.Contracts.Models;
using AllaDor.Core.Services;
using AllaDor.Playback;
using AllaDor.Playback.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace AllaDor.Api.Controllers;

public sealed record SetBroadcastTaskVolumeRequest(int Volume);

[ApiController]
[Route("api/broadcast-tasks")]
[Authorize]
public sealed class BroadcastTasksController : ControllerBase
{
    private BroadcastTaskService _tasks;

    public BroadcastTasksController(BroadcastTaskService tasks)
    {
        _tasks = tasks;
    }

    [HttpGet("active")]
    public ActionResult<ApiResponse<IReadOnlyList<BroadcastRuntimeStatus>>> Active()
    {
        return Ok(ApiResponse<IReadOnlyList<BroadcastRuntimeStatus>>.Ok(_tasks.ListActiveStatuses()));
    }

    [HttpGet]
    public ActionResult<ApiResponse<IReadOnlyList<BroadcastRuntimeStatus>>> List()
    {
        return Ok(ApiResponse<IReadOnlyList<BroadcastRuntimeStatus>>.Ok(_tasks.ListStatuses()));
    }

    [HttpPost("{taskId:guid}/stop")]
    public async Task<ActionResult<ApiResponse<string>>> Stop(
        Guid taskId,
        [FromQuery] string? reason,
        CancellationToken cancellationToken)
    {
        await _tasks.StopAsync(taskId, reason ?? "API 停止任务", cancellationToken);
        return Ok(ApiResponse<string>.Ok("ok"));
    }

    [HttpPost("{taskId:guid}/volume")]
    public async Task<ActionResult<ApiResponse<string>>> SetVolume(
        Guid taskId,
        [FromBody] SetBroadcastTaskVolumeRequest request,
        CancellationToken cancellationToken)
    {
        await _tasks.SetVolumeAsync(taskId, request.Volume, cancellationToken);
        return Ok(ApiResponse<string>.Ok("ok"));
    }
}
