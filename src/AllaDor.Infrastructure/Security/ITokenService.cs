/*
 * Issues a user's access token, optionally with permission codes, and reports when tokens expire.
 */
using AllaDor.Infrastructure.Auth.Entities;

namespace AllaDor.Infrastructure.Security;

public interface ITokenService
{
    public const string PermissionClaimType = "perm";

    string GenerateAccessToken(SystemUser user, IReadOnlyList<string>? permissionCodes = null);
    /// <summary>
    /// Takes no user, so the expiry cannot depend on who holds the token.
    /// </summary>
    DateTimeOffset GetAccessTokenExpiresAt();
}
