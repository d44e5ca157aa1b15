/*
 * Exposes the inbound SIP call service over authenticated HTTP. One read returns a snapshot, two
 * actions answer or hang up the call, and one clears missed calls. The controller keeps no state
 * of its own, and every route passes straight to the single injected service.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using AllaDor.Api.Common;
using AllaDor.Contracts.Sip;

namespace AllaDor.Api.Controllers;

[ApiController]
[Route("api/sip/inbound")]
[Authorize]
public sealed class InboundCallController : ControllerBase
{
    private readonly ISipInboundCallService _inbound;

    public InboundCallController(ISipInboundCallService inbound) => _inbound = inbound;

    /// <summary>
    /// The read returns a snapshot type, while answer and hangup return the state type.
    /// </summary>
    [HttpGet]
    public ActionResult<ApiResponse<SipInboundCallSnapshot>> Get() =>
        Ok(ApiResponse<SipInboundCallSnapshot>.Ok(_inbound.GetSnapshot()));

    [HttpPost("answer")]
    public async Task<ActionResult<ApiResponse<SipInboundCallState>>> Answer()
    {
        await _inbound.AnswerAsync();
        // The state is read only after the awaited answer finishes, so the reply shows the call as
        // it stands after the action.
        return Ok(ApiResponse<SipInboundCallState>.Ok(_inbound.GetState()));
    }

    [HttpPost("hangup")]
    public async Task<ActionResult<ApiResponse<SipInboundCallState>>> Hangup()
    {
        await _inbound.HangupAsync();
        return Ok(ApiResponse<SipInboundCallState>.Ok(_inbound.GetState()));
    }

    [HttpPost("clear-missed")]
    public ActionResult<ApiResponse<string>> ClearMissed()
    {
        _inbound.ClearMissed();
        // Clearing returns a fixed confirmation string rather than any call state.
        return Ok(ApiResponse<string>.Ok("cleared"));
    }
}
