/*
 * Exposes authenticated HTTP endpoints under api/playback/local for reading and driving local
 * playback through the injected broadcast task orchestrator. Every action except Capability ends
 * by taking a fresh orchestrator snapshot and mapping it through ToDto, so the response shows the
 * state after the command. Pause and Resume check the snapshot first and answer 400 when there is
 * nothing to act on, and Follow answers 400 when the orchestrator reports it did not start.
 * Capability compares the caller's address with this machine's IPv4 addresses to choose between
 * server loopback and browser capture.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using AllaDor.Api.Common;
using AllaDor.Contracts.BroadcastTasks;
using AllaDor.Sip;

namespace AllaDor.Api.Controllers;

/// <summary>
/// Each flag is copied one to one from LocalPlaybackSnapshot in ToDto, so a new field here must
/// also be set there.
/// </summary>
public sealed record LocalPlaybackStatusDto
{
    public bool IsPlaying { get; set; }
    public bool IsPaused { get; set; }
    public bool IsSilent { get; set; }
    public bool IsFollowing { get; set; }
    public bool IsCallActive { get; set; }
}

/// <summary>本机播放能力信息：同机客户端返回 serverLoopback，外部客户端返回 browserCapture</summary>
public sealed record LocalPlaybackCapabilityDto
{
    /// <summary>
    /// Defaults to browserCapture; Capability always replaces it with the text for the classified
    /// mode.
    /// </summary>
    public string Mode { get; set; } = "browserCapture";
}

/// <summary>
/// Volume is passed unchanged to SetLocalRelayVolume; no range check happens in this controller.
/// </summary>
public sealed record SetLocalPlaybackVolumeRequest(int Volume);

/// <summary>
/// All three values are forwarded as they are to StartLocalFollowAsync.
/// </summary>
public sealed record StartLocalFollowRequest(
    string TaskId,
    IReadOnlyList<string> TerminalIds,
    int Volume);

[ApiController]
[Route("api/playback/local")]
[Authorize]
public sealed class LocalPlaybackController : ControllerBase
{
    private readonly IBroadcastTaskOrchestrator _orchestrator;

    public LocalPlaybackController(IBroadcastTaskOrchestrator orchestrator)
    {
        _orchestrator = orchestrator;
    }

    [HttpGet("status")]
    public ActionResult<ApiResponse<LocalPlaybackStatusDto>> Status()
    {
        return Ok(ApiResponse<LocalPlaybackStatusDto>.Ok(ToDto(_orchestrator.GetLocalPlaybackSnapshot())));
    }

    /// <summary>返回本机播放能力模式：同机客户端返回 serverLoopback，外部客户端返回 browserCapture</summary>
    [HttpGet("capability")]
    public ActionResult<ApiResponse<LocalPlaybackCapabilityDto>> Capability()
    {
        var remoteAddress = HttpContext.Connection.RemoteIpAddress;
        var localAddresses = SipLocalNetwork.ListLocalIpv4Addresses();
        var localInterface = HttpContext.Connection.LocalIpAddress;
        // The classifier also gets the local interface address the request arrived on, not just
        // the caller's address and the machine's address list.
        var mode = LocalPlaybackClientClassifier.Classify(remoteAddress, localAddresses, localInterface);
        // Any mode other than ServerLoopback falls through to browserCapture, including enum
        // values added later.
        var modeText = mode switch
        {
            LocalPlaybackCaptureMode.ServerLoopback => "serverLoopback",
            _ => "browserCapture",
        };
        return Ok(ApiResponse<LocalPlaybackCapabilityDto>.Ok(new LocalPlaybackCapabilityDto { Mode = modeText }));
    }

    [HttpPost("pause")]
    public async Task<ActionResult<ApiResponse<LocalPlaybackStatusDto>>> Pause(CancellationToken cancellationToken)
    {
        var snapshot = _orchestrator.GetLocalPlaybackSnapshot();
        // IsPlaying is checked before IsPaused, so a snapshot that is paused but not playing is
        // still rejected with 400.
        if (!snapshot.IsPlaying)
        {
            return BadRequest(ApiErrorResponse.Fail("当前没有正在进行的本机播放。"));
        }

        // Pausing twice is harmless: the second call returns the current state with 200 and does
        // not call the orchestrator.
        if (snapshot.IsPaused)
        {
            return Ok(ApiResponse<LocalPlaybackStatusDto>.Ok(ToDto(snapshot)));
        }

        await _orchestrator.PauseLocalRelayAsync(cancellationToken).ConfigureAwait(false);
        return Ok(ApiResponse<LocalPlaybackStatusDto>.Ok(ToDto(_orchestrator.GetLocalPlaybackSnapshot())));
    }

    [HttpPost("resume")]
    public async Task<ActionResult<ApiResponse<LocalPlaybackStatusDto>>> Resume(CancellationToken cancellationToken)
    {
        var snapshot = _orchestrator.GetLocalPlaybackSnapshot();
        // Only IsPaused is checked here, unlike Pause, which also requires IsPlaying.
        if (!snapshot.IsPaused)
        {
            return BadRequest(ApiErrorResponse.Fail("当前没有可继续的本机播放。"));
        }

        await _orchestrator.ResumeLocalRelayAsync(cancellationToken).ConfigureAwait(false);
        return Ok(ApiResponse<LocalPlaybackStatusDto>.Ok(ToDto(_orchestrator.GetLocalPlaybackSnapshot())));
    }

    [HttpPost("stop")]
    public async Task<ActionResult<ApiResponse<LocalPlaybackStatusDto>>> Stop(CancellationToken cancellationToken)
    {
        // Stop has no state check and is sent to the orchestrator even when nothing is being
        // followed.
        await _orchestrator.StopLocalFollowAsync(cancellationToken).ConfigureAwait(false);
        return Ok(ApiResponse<LocalPlaybackStatusDto>.Ok(ToDto(_orchestrator.GetLocalPlaybackSnapshot())));
    }

    [HttpPost("follow")]
    public async Task<ActionResult<ApiResponse<LocalPlaybackStatusDto>>> Follow(
        [FromBody] StartLocalFollowRequest request,
        CancellationToken cancellationToken)
    {
        var result = await _orchestrator.StartLocalFollowAsync(
            request.TaskId,
            request.TerminalIds,
            request.Volume,
            cancellationToken).ConfigureAwait(false);

        // The orchestrator's message becomes the error text on failure and is attached to the
        // success response on success.
        if (!result.Started)
        {
            return BadRequest(ApiErrorResponse.Fail(result.Message));
        }

        return Ok(ApiResponse<LocalPlaybackStatusDto>.Ok(
            ToDto(_orchestrator.GetLocalPlaybackSnapshot()),
            result.Message));
    }

    [HttpPut("volume")]
    public ActionResult<ApiResponse<LocalPlaybackStatusDto>> SetVolume([FromBody] SetLocalPlaybackVolumeRequest request)
    {
        // Runs synchronously and takes no cancellation token.
        _orchestrator.SetLocalRelayVolume(request.Volume);
        return Ok(ApiResponse<LocalPlaybackStatusDto>.Ok(ToDto(_orchestrator.GetLocalPlaybackSnapshot())));
    }

    private static LocalPlaybackStatusDto ToDto(LocalPlaybackSnapshot snapshot)
    {
        return new LocalPlaybackStatusDto
        {
            IsPlaying = snapshot.IsPlaying,
            IsPaused = snapshot.IsPaused,
            IsSilent = snapshot.IsSilent,
            IsFollowing = snapshot.IsFollowing,
            IsCallActive = snapshot.IsCallActive,
        };
    }
}
