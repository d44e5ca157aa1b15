/*
 * Provides a loopback-only HTTP route that ends outgoing broadcast calls and the inbound call
 * together. It hands one hangup delegate for each service to SipShutdownHangup.RunAsync. The route
 * opts out of authorization, so the remote-address check is its only gate.
 */
using AllaDor.Contracts.Sip;

namespace AllaDor.Api.Controllers;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

[ApiController]
[Route("api/internal")]
public sealed class InternalSipHangupController : ControllerBase
{
    private readonly ISipBroadcastCaller _sipBroadcastCaller;
    private readonly ISipInboundCallService _inboundCallService;

    public InternalSipHangupController(ISipBroadcastCaller sipBroadcastCaller, ISipInboundCallService inboundCallService)
    {
        _sipBroadcastCaller = sipBroadcastCaller;
        _inboundCallService = inboundCallService;
    }

    [HttpPost("sip-hangup")]
    [AllowAnonymous]
    public async Task<IActionResult> SipHangup(CancellationToken cancellationToken)
    {
        var remote = HttpContext.Connection.RemoteIpAddress;
        // A missing remote address, or any address that is not loopback, gets a 404, so the route
        // answers as if it did not exist.
        if (remote is null || !System.Net.IPAddress.IsLoopback(remote))
        {
            return NotFound();
        }

        // Both delegates ignore their argument. The request's cancellation token goes only to
        // RunAsync.
        await SipShutdownHangup.RunAsync(
            _ => _sipBroadcastCaller.HangupAllAsync(),
            _ => _inboundCallService.HangupAsync(),
            cancellationToken).ConfigureAwait(false);

        return Ok();
    }
}
