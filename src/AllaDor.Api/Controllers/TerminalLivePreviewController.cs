/*
 * Exposes live preview for terminals: a status query, and starting and stopping a preview session
 * for a given terminal. Each endpoint hands its work to TerminalLivePreviewService and wraps the
 * result in an ApiResponse.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using AllaDor.Api.Common;
using AllaDor.Contracts.LivePreview;
using AllaDor.Core.Services.LivePreview;

namespace AllaDor.Api.Controllers;

[ApiController]
[Authorize]
[Route("api/terminals")]
public sealed class TerminalLivePreviewController : ControllerBase
{
    private readonly TerminalLivePreviewService _livePreviewService;

    public TerminalLivePreviewController(TerminalLivePreviewService livePreviewService)
    {
        _livePreviewService = livePreviewService;
    }

    [HttpGet("live-preview/status")]
    public ActionResult<ApiResponse<TerminalLivePreviewStatusDto>> Status()
    {
        return Ok(ApiResponse<TerminalLivePreviewStatusDto>.Ok(_livePreviewService.GetStatus()));
    }

    [HttpPost("{terminalId}/live-preview/sessions")]
    public async Task<ActionResult<ApiResponse<TerminalLivePreviewSessionDto>>> StartSession(string terminalId, CancellationToken cancellationToken)
    {
        // Only an InvalidOperationException from starting a session becomes a 400 response
        // carrying its message; other exceptions pass through unchanged.
        try
        {
            var session = await _livePreviewService.StartSessionAsync(terminalId, cancellationToken).ConfigureAwait(false);
            return Ok(ApiResponse<TerminalLivePreviewSessionDto>.Ok(session));
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(ApiErrorResponse.Fail(ex.Message));
        }
    }

    [HttpDelete("{terminalId}/live-preview/sessions/{sessionId}")]
    public async Task<ActionResult<ApiResponse<object>>> StopSession(string terminalId, string sessionId, CancellationToken cancellationToken)
    {
        // The response reports stopped = true whenever the service call completes; it does not
        // check whether the session existed.
        await _livePreviewService.StopSessionAsync(terminalId, sessionId, cancellationToken).ConfigureAwait(false);
        return Ok(ApiResponse<object>.Ok(new { stopped = true }));
    }
}
