/*
 * Validates a bearer token string against the TokenValidationParameters configured for the
 * JwtBearer scheme. Returns a principal built from the validated identity, or null.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;

namespace AllaDor.Api.Services;

/// <summary>
/// 按 JWT Bearer 的同一套校验参数验证访问令牌；供浏览器 WebSocket（无法带 Authorization 头，令牌放在查询串）使用。
/// </summary>
public sealed class JwtTokenValidator
{
    private readonly IOptionsMonitor<JwtBearerOptions> _bearerOptions;

    public JwtTokenValidator(IOptionsMonitor<JwtBearerOptions> bearerOptions)
    {
        _bearerOptions = bearerOptions;
    }

    /// <returns>令牌有效时的用户；否则 null。</returns>
    public async Task<ClaimsPrincipal?> ValidateAsync(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return null;

        // The parameters are read from the named scheme's options on every call. A blank token has
        // already returned null before this line.
        var parameters = _bearerOptions.Get(JwtBearerDefaults.AuthenticationScheme).TokenValidationParameters;
        var result = await new JsonWebTokenHandler().ValidateTokenAsync(token, parameters).ConfigureAwait(false);
        return result.IsValid ? new ClaimsPrincipal(result.ClaimsIdentity) : null;
    }
}
