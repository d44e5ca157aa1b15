/*
 * Builds signed JWT access tokens for a user. Each token carries identity claims, one role claim
 * per live role link and one claim per supplied permission code. It is signed with HMAC-SHA256
 * over the UTF-8 bytes of the configured key. The lifetime comes from GetAccessTokenExpiresAt,
 * which callers can also use on its own.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using AllaDor.Infrastructure.Auth.Entities;
using AllaDor.Infrastructure.Options;

namespace AllaDor.Infrastructure.Security;

/// <summary>
/// Минимальная реализация выдачи JWT access token для авторизации клиентов.
/// </summary>
public sealed class JwtTokenService : ITokenService
{
    private readonly JwtOptions _jwtOptions;

    public JwtTokenService(
        IOptions<JwtOptions> jwtOptions)
    {
        _jwtOptions = jwtOptions.Value;
    }

    public DateTimeOffset GetAccessTokenExpiresAt()
    {
        // Configured minutes are clamped to 1..10080, one week: 0 becomes 1, and 20000 becomes
        // 10080.
        var minutes = Math.Clamp(_jwtOptions.AccessTokenExpirationMinutes, 1, 10080);
        return DateTimeOffset.UtcNow.AddMinutes(minutes);
    }

    public string GenerateAccessToken(
        SystemUser user,
        IReadOnlyList<string>? permissionCodes = null)
    {
        var claims = new List<Claim>
        {
            new(JwtRegisteredClaimNames.Sub, user.Id.ToString()),
            new(ClaimTypes.NameIdentifier, user.Id.ToString()),
            new(ClaimTypes.Name, user.Username),
            new("display_name", user.DisplayName)
        };

        // Skips links without a loaded Role and links where either the link or the role is
        // soft-deleted. Role names are used as-is, duplicates included.
        claims.AddRange(user.UserRoles
            .Where(x => x.Role is not null && !x.IsDeleted && !x.Role.IsDeleted)
            .Select(x => new Claim(ClaimTypes.Role, x.Role!.Name)));

        // Добавляем права пользователя как отдельные claims
        if (permissionCodes != null && permissionCodes.Count > 0)
        {
            claims.AddRange(permissionCodes.Select(code => new Claim(ITokenService.PermissionClaimType, code)));
        }

        var credentials = new SigningCredentials(
            new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_jwtOptions.SigningKey)),
            SecurityAlgorithms.HmacSha256);

        // Computed again here from the current time, so exp may differ slightly from an earlier
        // GetAccessTokenExpiresAt result.
        var expiresAtUtc = GetAccessTokenExpiresAt().UtcDateTime;

        var token = new JwtSecurityToken(
            issuer: _jwtOptions.Issuer,
            audience: _jwtOptions.Audience,
            claims: claims,
            expires: expiresAtUtc,
            signingCredentials: credentials);

        return new JwtSecurityTokenHandler().WriteToken(token);
    }
}
