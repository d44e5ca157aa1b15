/*
 * Lets signed-in callers read and change the host's preferred local IP. GET returns the platform
 * network service's current status unchanged. PUT passes the requested IP to the service's apply
 * routine, together with a callback that writes a value into the persisted config's network
 * section. The service, not this controller, decides when and whether to invoke that callback. The
 * result's two flags pick one of four messages, and an InvalidOperationException from applying
 * becomes a 400.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using AllaDor.Api.Common;
using AllaDor.Api.Services;
using AllaDor.Contracts.Network;
using AllaDor.Core.Services;

namespace AllaDor.Api.Controllers;

[ApiController]
[Route("api/network")]
[Authorize]
public sealed class NetworkController : ControllerBase
{
    private readonly PlatformNetworkService _network;
    private readonly ConfigPersistence _persistence;

    public NetworkController(PlatformNetworkService network, ConfigPersistence persistence)
    {
        _network = network;
        _persistence = persistence;
    }

    [HttpGet]
    public ActionResult<ApiResponse<NetworkStatusDto>> Get()
    {
        return Ok(ApiResponse<NetworkStatusDto>.Ok(_network.GetStatus()));
    }

    [HttpPut]
    public async Task<ActionResult<ApiResponse<ApplyNetworkResultDto>>> Apply([FromBody] ApplyNetworkRequest request, CancellationToken cancellationToken)
    {
        try
        {
            // The null-conditional access means a missing body sends a null IP to the service
            // instead of throwing here.
            var result = await _network.ApplyAsync(
                request?.PreferredLocalIp,
                preferred =>
                {
                    _persistence.Run(cfg =>
                    {
                        // A config that has no network section gets one first, so the assignment
                        // below never writes through null.
                        cfg.Network ??= new Contracts.Models.NetworkSettings();
                        cfg.Network.PreferredLocalIp = preferred;
                    });
                },
                cancellationToken).ConfigureAwait(false);

            var message = BuildApplyMessage(result);
            return Ok(ApiResponse<ApplyNetworkResultDto>.Ok(result, message));
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException becomes a 400 carrying its own message; every other
            // exception propagates unchanged.
            return BadRequest(ApiErrorResponse.Fail(ex.Message));
        }
    }

    /// <summary>
    /// The combined case is checked first, because either single-flag branch would otherwise catch
    /// it. For example, SIP push true with shortcut false skips the first branch and returns the
    /// second message.
    /// </summary>
    private static string BuildApplyMessage(ApplyNetworkResultDto result)
    {
        if (result.SipPushScheduled && result.DesktopShortcutUpdated)
        {
            return "本机网卡已切换，正在向终端重新推送 SIP 注册地址，桌面快捷方式已同步。";
        }

        if (result.SipPushScheduled)
        {
            return "本机网卡已切换，正在向终端重新推送 SIP 注册地址。";
        }

        if (result.DesktopShortcutUpdated)
        {
            return "本机网卡设置已应用，桌面快捷方式已同步。";
        }

        return "本机网卡设置已应用。";
    }
}
