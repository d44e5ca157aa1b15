/*
 * Wraps the broadcast orchestrator's console playback operations as signed-in HTTP endpoints. Each
 * action calls the orchestrator, then takes a playback snapshot and converts it to
 * PlaybackStatusDto through PlaybackStatusMapping. The boolean passed to the snapshot call, named
 * drainNotifications in MapControlOutcome, is true only in Status. Start turns the orchestrator's
 * rejected and started flags into 409, 400 or 200. Pause and resume go through a shared switch
 * over outcome kinds.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using AllaDor.Api.Common;
using AllaDor.Contracts;
using AllaDor.Contracts.BroadcastTasks;
using AllaDor.Contracts.Playback;

namespace AllaDor.Api.Controllers;

[ApiController]
[Route("api/playback")]
[Authorize]
public sealed class PlaybackController : ControllerBase
{
    private readonly IBroadcastTaskOrchestrator _orchestrator;

    public PlaybackController(IBroadcastTaskOrchestrator orchestrator)
    {
        _orchestrator = orchestrator;
    }

    [HttpGet("status")]
    public async Task<ActionResult<ApiResponse<PlaybackStatusDto>>> Status(CancellationToken cancellationToken)
    {
        // Status refreshes before taking the snapshot, so the reported state is as current as the
        // orchestrator can make it. This is the only action that drains notifications.
        await _orchestrator.RefreshConsolePlaybackAsync(cancellationToken).ConfigureAwait(false);
        var snapshot = _orchestrator.GetConsolePlaybackSnapshot(true);
        var dto = PlaybackStatusMapping.ToDto(snapshot);
        return Ok(ApiResponse<PlaybackStatusDto>.Ok(dto));
    }

    [HttpPost("start")]
    public async Task<ActionResult<ApiResponse<PlaybackStatusDto>>> Start([FromBody] StartPlaybackRequest request, CancellationToken cancellationToken)
    {
        // An empty target list is refused before the orchestrator is called.
        if (request.TerminalIds.Count == 0)
        {
            return BadRequest(ApiErrorResponse.Fail("请至少选择一个目标终端。"));
        }

        var result = await _orchestrator.StartManualPlaybackAsync(request.SourceId, request.TerminalIds, cancellationToken)
            .ConfigureAwait(false);
        // The snapshot is taken before the outcome checks, but the DTO is returned only on the
        // success path.
        var snapshot = _orchestrator.GetConsolePlaybackSnapshot(false);
        var dto = PlaybackStatusMapping.ToDto(snapshot, result.Message);
        // Rejected is tested before Started, so a rejected start always answers 409 Conflict and
        // never falls through to 400.
        if (result.Rejected)
        {
            return Conflict(ApiErrorResponse.Fail(result.Message));
        }

        if (!result.Started)
        {
            return BadRequest(ApiErrorResponse.Fail(result.Message));
        }

        return Ok(ApiResponse<PlaybackStatusDto>.Ok(dto, result.Message));
    }

    [HttpPost("stop")]
    public async Task<ActionResult<ApiResponse<PlaybackStatusDto>>> Stop(CancellationToken cancellationToken)
    {
        await _orchestrator.StopActivePlaybackAsync(cancellationToken).ConfigureAwait(false);
        var snapshot = _orchestrator.GetConsolePlaybackSnapshot(false);
        // The fixed message travels inside the DTO; unlike the other actions, the envelope gets no
        // separate message.
        var dto = PlaybackStatusMapping.ToDto(snapshot, "已停止");
        return Ok(ApiResponse<PlaybackStatusDto>.Ok(dto));
    }

    [HttpPost("pause")]
    public async Task<ActionResult<ApiResponse<PlaybackStatusDto>>> Pause(CancellationToken cancellationToken)
    {
        var outcome = await _orchestrator.TryPauseGlobalFilePlaybackAsync(cancellationToken).ConfigureAwait(false);
        return MapControlOutcome(outcome, drainNotifications: false);
    }

    [HttpPost("resume")]
    public async Task<ActionResult<ApiResponse<PlaybackStatusDto>>> Resume(CancellationToken cancellationToken)
    {
        var outcome = await _orchestrator.TryResumeGlobalFilePlaybackAsync(cancellationToken).ConfigureAwait(false);
        return MapControlOutcome(outcome, drainNotifications: false);
    }

    private ActionResult<ApiResponse<PlaybackStatusDto>> MapControlOutcome(ConsolePlaybackControlOutcome outcome, bool drainNotifications)
    {
        var snapshot = _orchestrator.GetConsolePlaybackSnapshot(drainNotifications);
        var dto = PlaybackStatusMapping.ToDto(snapshot, outcome.UserMessage);
        // Success, NoOp and NotSupported all return 200, so a client must read the message to tell
        // them apart. InvalidState and SendFailed return 400, using a generic fallback when the
        // message is null. Any other kind also returns 400 with that same generic text.
        switch (outcome.Kind)
        {
            case ConsolePlaybackControlKind.Success:
            case ConsolePlaybackControlKind.NoOp:
            case ConsolePlaybackControlKind.NotSupported:
                return Ok(ApiResponse<PlaybackStatusDto>.Ok(dto, outcome.UserMessage));
            case ConsolePlaybackControlKind.InvalidState:
            case ConsolePlaybackControlKind.SendFailed:
                return BadRequest(ApiErrorResponse.Fail(outcome.UserMessage ?? "操作失败。"));
            default:
                return BadRequest(ApiErrorResponse.Fail("操作失败。"));
        }
    }
}

/// <summary>
/// Copies snapshot fields into the transport DTO. The message comes from the caller and not from
/// the snapshot. Schedule notifications are projected to DTOs and materialised into an array at
/// mapping time.
/// </summary>
internal static class PlaybackStatusMapping
{
    public static PlaybackStatusDto ToDto(ConsolePlaybackSnapshot snapshot, string? message = null)
    {
        return new PlaybackStatusDto
        {
            IsPlaying = snapshot.IsPlaying,
            IsBusy = snapshot.IsBusy,
            IsPaused = snapshot.IsPaused,
            CurrentSourceId = snapshot.CurrentSourceId,
            CurrentTerminalIds = snapshot.CurrentTerminalIds,
            CurrentKind = snapshot.CurrentKind,
            CurrentLabel = snapshot.CurrentLabel,
            Message = message,
            PausedSessionIds = snapshot.PausedSessionIds,
            ScheduleNotifications = snapshot.ScheduleNotifications
                .Select(n => new ScheduleNotificationDto(n.Id, n.Kind, n.Message, n.CreatedAtUtc))
                .ToArray(),
            TaskRuntimeFingerprint = snapshot.TaskRuntimeFingerprint
        };
    }
}

/// <summary>
/// The source id and the target terminal ids go straight to StartManualPlaybackAsync.
/// </summary>
public sealed record StartPlaybackRequest(string SourceId, IReadOnlyList<string> TerminalIds);

/// <summary>
/// The collections default to empty and the fingerprint to an empty string, so a DTO built without
/// setting them carries empty values rather than null.
/// </summary>
public sealed record PlaybackStatusDto
{
    public bool IsPlaying { get; set; }

    public bool IsBusy { get; set; }

    public bool IsPaused { get; set; }

    public string? CurrentSourceId { get; set; }

    public IReadOnlyList<string> CurrentTerminalIds { get; set; } = Array.Empty<string>();

    public string? CurrentKind { get; set; }

    public string? CurrentLabel { get; set; }

    public string? Message { get; set; }

    public IReadOnlyList<string> PausedSessionIds { get; set; } = Array.Empty<string>();

    public IReadOnlyList<ScheduleNotificationDto> ScheduleNotifications { get; set; } = Array.Empty<ScheduleNotificationDto>();

    public string TaskRuntimeFingerprint { get; set; } = string.Empty;
}
