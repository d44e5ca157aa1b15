/*
 * Exposes login, token renewal, current-user lookup and password change over HTTP, and each action
 * hands its work to PlatformAuthService. Login is anonymous. The other three actions require an
 * authenticated caller and read the user id from the NameIdentifier claim through TryGetUserId,
 * answering 401 when that claim is missing or not a number. A null service result becomes a 401
 * response with a machine-readable error code, and successful results are wrapped in ApiResponse.
 */
using AllaDor.Api.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using AllaDor.Contracts.Auth;
using AllaDor.Infrastructure.Auth;
using System.Security.Claims;

namespace AllaDor.Api.Controllers;

/// <summary>
/// Both passwords are passed unchanged to ChangeMyPasswordAsync, and no check is made on them here.
/// </summary>
public sealed record ChangePasswordRequest(string CurrentPassword, string NewPassword);

[ApiController]
[Route("api/auth")]
public sealed class AuthController : ControllerBase
{
    private readonly PlatformAuthService _auth;

    public AuthController(PlatformAuthService auth)
    {
        _auth = auth;
    }

    [HttpPost("login")]
    [AllowAnonymous]
    public async Task<ActionResult<ApiResponse<LoginResultDto>>> Login([FromBody] LoginRequest request, CancellationToken cancellationToken)
    {
        // The null-conditional call yields null when the connection has no known remote address,
        // and that null is passed on as is.
        var result = await _auth.LoginAsync(
            request.Username,
            request.Password,
            HttpContext.Connection.RemoteIpAddress?.ToString(),
            cancellationToken);

        // Every failed login arrives here as null, so one generic message and code is returned
        // without saying which credential was wrong.
        if (result is null)
            return Unauthorized(ApiErrorResponse.Fail("用户名或密码错误", "AUTH_INVALID_CREDENTIALS"));

        return Ok(ApiResponse<LoginResultDto>.Ok(result, "login_success"));
    }

    /// <summary>
    /// 续期当前登录 Token。
    /// </summary>
    [HttpPost("refresh")]
    [Authorize]
    public async Task<ActionResult<ApiResponse<LoginResultDto>>> Refresh(CancellationToken cancellationToken)
    {
        if (!TryGetUserId(out var userId))
            return Unauthorized(ApiErrorResponse.Fail("登录已失效，请重新登录。", "AUTH_INVALID_TOKEN"));

        // Issues a new login result for the id carried by the current token, and a null result
        // means the service could not produce one for that user.
        var result = await _auth.RenewAsync(userId, cancellationToken);
        if (result is null)
            return Unauthorized(ApiErrorResponse.Fail("用户不存在或已停用。", "AUTH_USER_NOT_FOUND"));

        return Ok(ApiResponse<LoginResultDto>.Ok(result));
    }

    [HttpGet("me")]
    [Authorize]
    public async Task<ActionResult<ApiResponse<CurrentUserDto>>> Me(CancellationToken cancellationToken)
    {
        if (!TryGetUserId(out var userId))
            return Unauthorized(ApiErrorResponse.Fail("登录已失效，请重新登录。", "AUTH_INVALID_TOKEN"));

        var user = await _auth.GetCurrentUserAsync(userId, cancellationToken);
        if (user is null)
            return Unauthorized(ApiErrorResponse.Fail("用户不存在或已停用。", "AUTH_USER_NOT_FOUND"));

        return Ok(ApiResponse<CurrentUserDto>.Ok(user, "ok"));
    }

    [HttpPut("me/change-password")]
    [Authorize]
    public async Task<ActionResult<ApiResponse<string>>> ChangePassword([FromBody] ChangePasswordRequest request, CancellationToken cancellationToken)
    {
        if (!TryGetUserId(out var userId))
            return Unauthorized(ApiErrorResponse.Fail("登录已失效，请重新登录。", "AUTH_INVALID_TOKEN"));

        try
        {
            await _auth.ChangeMyPasswordAsync(userId, request.CurrentPassword, request.NewPassword, cancellationToken);
        }
        catch (InvalidOperationException ex)
        {
            // The exception message becomes the 400 response text, so service messages for this
            // call reach the client directly.
            return BadRequest(ApiErrorResponse.Fail(ex.Message));
        }

        return Ok(ApiResponse<string>.Ok("ok"));
    }

    private bool TryGetUserId(out long userId)
    {
        // userId stays 0 when the claim is missing, blank or not a valid long, for example "abc"
        // or "9223372036854775808", so callers must check the return value first.
        userId = 0;
        var raw = User.FindFirstValue(ClaimTypes.NameIdentifier);
        return !string.IsNullOrWhiteSpace(raw) && long.TryParse(raw, out userId);
    }
}
