/*
 * Serves authorized HTTP endpoints under api/users that list accounts and roles, and create,
 * update, reset the password of, and delete accounts, each by calling the injected
 * PlatformUserAdminService. Write actions take the caller's identity from the request claims.
 * Create, update and password reset pass a display name from ActorName, while delete needs a
 * numeric user id from TryGetUserId and answers 401 without it. Service exceptions become
 * responses: KeyNotFoundException gives 404 and InvalidOperationException gives 400, with the
 * exception message as the error text, and other exceptions are not caught here.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using AllaDor.Api.Common;
using AllaDor.Contracts.Auth;
using AllaDor.Infrastructure.Auth;

namespace AllaDor.Api.Controllers
{
    /// <summary>
    /// 平台账号后端管理。
    /// </summary>
    [ApiController]
    [Route("api/users")]
    [Authorize]
    public sealed class UsersController : ControllerBase
    {
        /// <summary>
        /// 平台用户/角色管理服务。
        /// </summary>
        private readonly PlatformUserAdminService _users;

        /// <summary>
        /// 构造函数。
        /// </summary>
        public UsersController(PlatformUserAdminService users)
        {
            _users = users;
        }

        /// <summary>
        /// 查询账号列表。
        /// </summary>
        [HttpGet]
        public async Task<ActionResult<ApiResponse<IReadOnlyList<PlatformUserDto>>>> List(CancellationToken cancellationToken)
        {
            // The request's cancellation token is passed through, so an aborted request can stop
            // the query.
            var data = await _users.ListUsersAsync(cancellationToken).ConfigureAwait(false);
            return Ok(ApiResponse<IReadOnlyList<PlatformUserDto>>.Ok(data));
        }

        /// <summary>
        /// 查询角色列表。
        /// </summary>
        [HttpGet("roles")]
        public async Task<ActionResult<ApiResponse<IReadOnlyList<PlatformRoleDto>>>> Roles(CancellationToken cancellationToken)
        {
            var data = await _users.ListRolesAsync(cancellationToken).ConfigureAwait(false);
            return Ok(ApiResponse<IReadOnlyList<PlatformRoleDto>>.Ok(data));
        }

        /// <summary>
        /// 创建账号。
        /// </summary>
        [HttpPost]
        public async Task<ActionResult<ApiResponse<PlatformUserDto>>> Create(
            [FromBody] CreatePlatformUserRequest request,
            CancellationToken cancellationToken)
        {
            // Only InvalidOperationException is handled, so a KeyNotFoundException from
            // CreateAsync is not turned into a 404 here.
            try
            {
                var data = await _users.CreateAsync(request, ActorName(), cancellationToken).ConfigureAwait(false);
                return Ok(ApiResponse<PlatformUserDto>.Ok(data));
            }
            catch (InvalidOperationException ex)
            {
                return BadRequest(ApiErrorResponse.Fail(ex.Message));
            }
        }

        /// <summary>
        /// 更新账号信息。
        /// </summary>
        [HttpPut("{id:long}")]
        public async Task<ActionResult<ApiResponse<PlatformUserDto>>> Update(
            long id,
            [FromBody] UpdatePlatformUserRequest request,
            CancellationToken cancellationToken)
        {
            try
            {
                // The route id and the body are passed separately, so the account being changed
                // comes from the URL.
                var data = await _users.UpdateAsync(id, request, ActorName(), cancellationToken).ConfigureAwait(false);
                return Ok(ApiResponse<PlatformUserDto>.Ok(data));
            }
            catch (KeyNotFoundException ex)
            {
                return NotFound(ApiErrorResponse.Fail(ex.Message));
            }
            catch (InvalidOperationException ex)
            {
                return BadRequest(ApiErrorResponse.Fail(ex.Message));
            }
        }

        /// <summary>
        /// 平台管理员重置账号密码。
        /// </summary>
        [HttpPut("{id:long}/password")]
        public async Task<ActionResult<ApiResponse<string>>> ResetPassword(
            long id,
            [FromBody] ResetPlatformUserPasswordRequest request,
            CancellationToken cancellationToken)
        {
            try
            {
                // Only NewPassword is taken from the body, and the actor name is passed along with
                // it.
                await _users.ResetPasswordAsync(id, request.NewPassword, ActorName(), cancellationToken).ConfigureAwait(false);
                return Ok(ApiResponse<string>.Ok("ok", null));
            }
            catch (KeyNotFoundException ex)
            {
                return NotFound(ApiErrorResponse.Fail(ex.Message));
            }
            catch (InvalidOperationException ex)
            {
                return BadRequest(ApiErrorResponse.Fail(ex.Message));
            }
        }

        /// <summary>
        /// 删除账号。
        /// </summary>
        [HttpDelete("{id:long}")]
        public async Task<ActionResult<ApiResponse<string>>> Delete(long id, CancellationToken cancellationToken)
        {
            // Unlike the other write actions, delete needs the caller's numeric id, so a missing
            // or non-numeric NameIdentifier claim ends with 401 and code AUTH_INVALID_TOKEN before
            // the service is reached.
            if (!TryGetUserId(out var actorUserId))
            {
                return Unauthorized(ApiErrorResponse.Fail("登录已失效，请重新登录。", "AUTH_INVALID_TOKEN"));
            }

            try
            {
                // The actor is passed as a numeric id here rather than the name string the other
                // write actions use.
                await _users.DeleteAsync(id, actorUserId, cancellationToken).ConfigureAwait(false);
                return Ok(ApiResponse<string>.Ok("deleted"));
            }
            catch (KeyNotFoundException ex)
            {
                return NotFound(ApiErrorResponse.Fail(ex.Message));
            }
            catch (InvalidOperationException ex)
            {
                return BadRequest(ApiErrorResponse.Fail(ex.Message));
            }
        }

        private string ActorName()
        {
            // Falls back from the Name claim to Identity.Name and then to the literal "user", so
            // the service always receives a non-null actor string.
            return User.FindFirstValue(ClaimTypes.Name) ?? User.Identity?.Name ?? "user";
        }

        private bool TryGetUserId(out long userId)
        {
            // userId is set first so the out parameter is assigned even when the blank check
            // short-circuits and TryParse never runs.
            userId = 0;
            var raw = User.FindFirstValue(ClaimTypes.NameIdentifier);
            // For example "42" gives true and 42, while "abc" or a missing claim gives false and
            // 0.
            return !string.IsNullOrWhiteSpace(raw) && long.TryParse(raw, out userId);
        }
    }
}
