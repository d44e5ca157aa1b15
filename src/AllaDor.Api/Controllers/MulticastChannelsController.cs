/*
 * Provides authenticated HTTP endpoints that list, create, rename, re-address and delete multicast
 * channels, and hands every operation to MulticastChannelService. Each change is passed as a
 * lambda to ConfigPersistence.Run, and the lambda's result is returned to the action. Rename and
 * address changes first look up the channel, so an unknown id gets a 404 before any change runs.
 * Any exception thrown inside an action's try block becomes a 400 that carries the exception
 * message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using AllaDor.Api.Common;
using AllaDor.Api.Services;
using AllaDor.Contracts.Models;
using AllaDor.Core.Services;

namespace AllaDor.Api.Controllers;

[ApiController]
[Route("api/multicast-channels")]
[Authorize]
public sealed class MulticastChannelsController : ControllerBase
{
    private readonly MulticastChannelService _channels;
    private readonly ConfigPersistence _persistence;

    public MulticastChannelsController(
        MulticastChannelService channels,
        ConfigPersistence persistence)
    {
        _channels = channels;
        _persistence = persistence;
    }

    [HttpGet]
    public ActionResult<ApiResponse<IReadOnlyList<MulticastChannel>>> List()
        => Ok(ApiResponse<IReadOnlyList<MulticastChannel>>.Ok(_channels.GetAll()));

    [HttpPost]
    public ActionResult<ApiResponse<MulticastChannel>> Create([FromBody] CreateMulticastChannelRequest request)
    {
        try
        {
            // The discard parameter ignores the config that Run passes in, and the channel that
            // Add returns comes back out as Run's result.
            var channel = _persistence.Run(_ => _channels.Add(request.Name));
            return Ok(ApiResponse<MulticastChannel>.Ok(channel));
        }
        catch (Exception ex)
        {
            return BadRequest(ApiErrorResponse.Fail(ex.Message));
        }
    }

    [HttpPut("{id}/name")]
    public ActionResult<ApiResponse<MulticastChannel>> Rename(string id, [FromBody] RenameMulticastChannelRequest request)
    {
        try
        {
            // The lookup happens outside Run, so a missing id returns 404 without calling Rename.
            // The response body is this instance, fetched before the rename ran.
            var target = _channels.GetById(id);
            if (target is null)
            {
                return NotFound(ApiErrorResponse.Fail("组播通道不存在。"));
            }

            _persistence.Run(_ => _channels.Rename(id, request.Name));
            return Ok(ApiResponse<MulticastChannel>.Ok(target));
        }
        catch (Exception ex)
        {
            return BadRequest(ApiErrorResponse.Fail(ex.Message));
        }
    }

    [HttpPut("{id}/address")]
    public ActionResult<ApiResponse<MulticastChannel>> UpdateAddress(string id, [FromBody] UpdateMulticastChannelAddressRequest request)
    {
        try
        {
            var target = _channels.GetById(id);
            if (target is null)
            {
                return NotFound(ApiErrorResponse.Fail("组播通道不存在。"));
            }

            // Host and port are not checked here. If UpdateAddress rejects them, the catch below
            // turns that into a 400.
            _persistence.Run(_ => _channels.UpdateAddress(id, request.Host, request.Port));
            return Ok(ApiResponse<MulticastChannel>.Ok(target));
        }
        catch (Exception ex)
        {
            return BadRequest(ApiErrorResponse.Fail(ex.Message));
        }
    }

    [HttpDelete("{id}")]
    public ActionResult<ApiResponse<string>> Delete(string id)
    {
        try
        {
            // Remove's boolean comes back through Run, so an unknown id is found only after the
            // call and not by an earlier lookup.
            var removed = _persistence.Run(_ => _channels.Remove(id));
            if (!removed)
            {
                return NotFound(ApiErrorResponse.Fail("组播通道不存在。"));
            }

            return Ok(ApiResponse<string>.Ok("deleted"));
        }
        catch (Exception ex)
        {
            return BadRequest(ApiErrorResponse.Fail(ex.Message));
        }
    }
}
