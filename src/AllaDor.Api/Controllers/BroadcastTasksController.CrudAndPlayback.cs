/*
 * Exposes HTTP endpoints for broadcast tasks: listing, creating, updating, deleting, starting and
 * setting volume on one task, plus bulk stop, pause and resume of selected tasks. Stored records
 * come from BroadcastTaskService, while List and Update replace the stored Status with the one the
 * orchestrator resolves, so clients see run state rather than the saved value. Writes go through
 * ConfigPersistence.Run. After a create or update of a scheduled-category task, the host is asked
 * to catch up that task's schedule.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using AllaDor.Api.Common;
using AllaDor.Api.Hosting;
using AllaDor.Api.Services;
using AllaDor.Contracts.BroadcastTasks;
using AllaDor.Contracts.Models;
using AllaDor.Contracts.Playback;
using AllaDor.Core.Services;

namespace AllaDor.Api.Controllers;

[ApiController]
[Route("api/broadcast-tasks")]
[Authorize]
public sealed partial class BroadcastTasksController : ControllerBase
{
    private readonly BroadcastTaskService _tasks;
    private readonly IBroadcastTaskOrchestrator _orchestrator;
    private readonly ConfigPersistence _persistence;
    /// <summary>
    /// The host serves two roles here: it fills the per-day schedule trigger hints when listing,
    /// and it runs schedule catch-up after saves.
    /// </summary>
    private readonly RenlelinApplicationHost _host;

    public BroadcastTasksController(
        BroadcastTaskService tasks,
        IBroadcastTaskOrchestrator orchestrator,
        ConfigPersistence persistence,
        RenlelinApplicationHost host)
    {
        _tasks = tasks;
        _orchestrator = orchestrator;
        _persistence = persistence;
        _host = host;
    }

    [HttpGet]
    public ActionResult<ApiResponse<IReadOnlyList<BroadcastTaskRecord>>> List([FromQuery] string? category)
    {
        // Syncing first means the per-task status resolution below works from the orchestrator's
        // refreshed state.
        _orchestrator.SyncRuntimeStatus();
        var list = _tasks.GetAll(category).Select(task =>
        {
            // Each record's Status is replaced by the resolved one and ScheduleTriggeredToday is
            // cleared, so no stored value survives; the host then fills the hints for the whole
            // list at once.
            task.Status = _orchestrator.ResolvePersistedStatus(task.Id, task.Status);
            task.ScheduleTriggeredToday = null;
            return task;
        }).ToList();
        _host.EnrichScheduleTriggeredTodayHints(list);
        return Ok(ApiResponse<IReadOnlyList<BroadcastTaskRecord>>.Ok(list, null));
    }

    [HttpPost]
    public ActionResult<ApiResponse<BroadcastTaskRecord>> Create([FromBody] BroadcastTaskRecord task)
    {
        try
        {
            // A new task starts as idle whatever the client sent, and any client-supplied trigger
            // hint is dropped.
            task.Status = "idle";
            task.ScheduleTriggeredToday = null;
            // An ArgumentException thrown by the add is turned into a 400 response by the catch
            // below, and no catch-up is requested in that case.
            var created = _persistence.Run(_ => _tasks.Add(task));
            RequestScheduleCatchUp(created);
            return Ok(ApiResponse<BroadcastTaskRecord>.Ok(created, null));
        }
        catch (ArgumentException ex)
        {
            return BadRequest(ApiErrorResponse.Fail(ex.Message, null));
        }
    }

    [HttpPut("{id}")]
    public ActionResult<ApiResponse<BroadcastTaskRecord>> Update(string id, [FromBody] BroadcastTaskRecord task)
    {
        // The comparison is ordinal and case-sensitive, so path "A1" with body Id "a1" is rejected
        // with 400.
        if (!string.Equals(id, task.Id, StringComparison.Ordinal))
            return BadRequest(ApiErrorResponse.Fail("路径 Id 与请求体不一致。", null));

        try
        {
            var existing = _tasks.GetById(id);
            if (existing is null)
                return NotFound(ApiErrorResponse.Fail("任务不存在。", null));

            // Editability follows the orchestrator's view, not the stored status: a running or
            // preempted task, matched ignoring case, gets 400 until it is stopped.
            var runtime = _orchestrator.ResolvePersistedStatus(id, existing.Status);
            if (string.Equals(runtime, "running", StringComparison.OrdinalIgnoreCase)
                || string.Equals(runtime, "preempted", StringComparison.OrdinalIgnoreCase))
            {
                return BadRequest(ApiErrorResponse.Fail("任务正在执行或被抢占，请先停止后再保存。", null));
            }

            // The volume is captured before the save so a change can be detected afterwards.
            var volumeBefore = existing.Volume;
            var updated = _persistence.Run(_ =>
            {
                // The client's Status is ignored; the saved status is resolved again from the
                // existing record inside the persistence call.
                task.Status = _orchestrator.ResolvePersistedStatus(task.Id, existing.Status);
                task.ScheduleTriggeredToday = null;
                // A false result from Update becomes null, which is reported as 404 below.
                return _tasks.Update(task) ? task : null;
            });
            if (updated is null)
                return NotFound(ApiErrorResponse.Fail("任务不存在。", null));

            // The push happens only when the volume differs: 50 before and 70 after triggers it,
            // 50 and 50 does not. The action has no request token, so CancellationToken.None is
            // passed.
            if (updated.Volume != volumeBefore)
                _orchestrator.PushVolumeForTaskAsync(id, CancellationToken.None);

            RequestScheduleCatchUp(updated);
            return Ok(ApiResponse<BroadcastTaskRecord>.Ok(updated, null));
        }
        catch (ArgumentException ex)
        {
            return BadRequest(ApiErrorResponse.Fail(ex.Message, null));
        }
    }

    [HttpDelete("{id}")]
    public ActionResult<ApiResponse<string>> Delete(string id)
    {
        // No run-state check is made here; the response depends only on whether Remove found the
        // task, with false giving 404 and success returning an empty string.
        var removed = _persistence.Run(_ => _tasks.Remove(id));
        if (!removed)
            return NotFound(ApiErrorResponse.Fail("任务不存在。", null));

        return Ok(ApiResponse<string>.Ok("", null));
    }

    [HttpPost("{id}/play")]
    public async Task<ActionResult<ApiResponse<BroadcastTaskRecord>>> Play(string id, CancellationToken cancellationToken)
    {
        // A rejected start maps to 409 and a start that did not happen maps to 400. The
        // orchestrator's message is passed through in both cases and on success.
        var result = await _orchestrator.StartConfiguredTaskAsync(id, cancellationToken).ConfigureAwait(false);
        if (result.Rejected)
            return Conflict(ApiErrorResponse.Fail(result.Message, null));
        if (!result.Started)
            return BadRequest(ApiErrorResponse.Fail(result.Message, null));

        // The record is read again after the start so the response carries its current fields; if
        // it cannot be found, the response is 404 after the start call.
        var task = _tasks.GetById(id);
        if (task is null)
            return NotFound(ApiErrorResponse.Fail("任务不存在。", null));

        return Ok(ApiResponse<BroadcastTaskRecord>.Ok(task, result.Message));
    }

    [HttpPut("{id}/volume")]
    public ActionResult<ApiResponse<BroadcastTaskRecord>> SetVolume(
        string id,
        [FromBody] SetBroadcastTaskVolumeRequest request,
        CancellationToken cancellationToken)
    {
        var existing = _tasks.GetById(id);
        if (existing is null)
            return NotFound(ApiErrorResponse.Fail("任务不存在。", null));

        var updated = _persistence.Run(_ =>
        {
            // The volume is clamped to the BroadcastPlaybackGain range, so a value above MaxLevel
            // is saved as MaxLevel and one below MinLevel as MinLevel. UpdatedAt is written as a
            // round-trip ("O") UTC string.
            existing.Volume = Math.Clamp(request.Volume, BroadcastPlaybackGain.MinLevel, BroadcastPlaybackGain.MaxLevel);
            existing.UpdatedAt = DateTime.UtcNow.ToString("O");
            return _tasks.Update(existing) ? existing : null;
        });

        if (updated is null)
            return NotFound(ApiErrorResponse.Fail("任务不存在。", null));

        // Unlike Update, this pushes after every successful save, even when the clamped value
        // equals the previous volume.
        _orchestrator.PushVolumeForTaskAsync(id, cancellationToken);

        return Ok(ApiResponse<BroadcastTaskRecord>.Ok(updated, ""));
    }

    /// <summary>
    /// Only tasks whose Category equals "scheduled", ignoring case, trigger a catch-up on the host.
    /// </summary>
    private void RequestScheduleCatchUp(BroadcastTaskRecord task)
    {
        if (string.Equals(task.Category, "scheduled", StringComparison.OrdinalIgnoreCase))
            _host.CatchUpScheduleAfterSave(task.Id);
    }

    [HttpPost("playback/stop")]
    public async Task<ActionResult<ApiResponse<string>>> StopSelected(
        [FromBody] BroadcastTaskIdsRequest request,
        CancellationToken cancellationToken)
    {
        // An empty id list is rejected with 400 before the orchestrator is called; pause and
        // resume apply the same check.
        if (request.TaskIds.Count == 0)
            return BadRequest(ApiErrorResponse.Fail("请至少选择一个任务。", null));

        await _orchestrator.StopConfiguredTasksAsync(request.TaskIds, cancellationToken).ConfigureAwait(false);
        // On success, the data field carries a fixed state word ("stopped" here, "paused" and
        // "resumed" below) and the message field carries a confirmation text.
        return Ok(ApiResponse<string>.Ok("stopped", "已结束选中任务的播放。"));
    }

    [HttpPost("playback/pause")]
    public async Task<ActionResult<ApiResponse<string>>> PauseSelected(
        [FromBody] BroadcastTaskIdsRequest request,
        CancellationToken cancellationToken)
    {
        if (request.TaskIds.Count == 0)
            return BadRequest(ApiErrorResponse.Fail("请至少选择一个任务。", null));

        await _orchestrator.PauseConfiguredTasksAsync(request.TaskIds, cancellationToken).ConfigureAwait(false);
        return Ok(ApiResponse<string>.Ok("paused", "已暂停选中任务的播放。"));
    }

    [HttpPost("playback/resume")]
    public async Task<ActionResult<ApiResponse<string>>> ResumeSelected(
        [FromBody] BroadcastTaskIdsRequest request,
        CancellationToken cancellationToken)
    {
        if (request.TaskIds.Count == 0)
            return BadRequest(ApiErrorResponse.Fail("请至少选择一个任务。", null));

        await _orchestrator.ResumeConfiguredTasksAsync(request.TaskIds, cancellationToken).ConfigureAwait(false);
        return Ok(ApiResponse<string>.Ok("resumed", "已继续选中任务的播放。"));
    }
}

/// <summary>
/// Body shared by the stop, pause and resume endpoints; TaskIds holds the configured task ids to
/// act on.
/// </summary>
public sealed record BroadcastTaskIdsRequest(IReadOnlyList<string> TaskIds);
