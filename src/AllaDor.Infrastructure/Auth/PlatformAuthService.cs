using AllaDor.Contracts.Auth;
using AllaDor.Infrastructure.Auth.Entities;
using AllaDor.Infrastructure.Auth.Repositories;
using AllaDor.Infrastructure.Security;

namespace AllaDor.Infrastructure.Auth;

/// <summary>平台登录、续期、当前用户与修改本人密码。</summary>
public sealed class PlatformAuthService(
    ISystemUserRepository users,
    IPermissionRepository permissions,
    IPasswordService passwords,
    ITokenService tokens)
{
    /// <summary>
    /// Unknown, disabled and wrong-password cases all return null, so callers cannot tell them
    /// apart. A null username or password is treated as empty, and the username is trimmed.
    /// </summary>
    public async Task<LoginResultDto?> LoginAsync(
        string username,
        string password,
        string? remoteIp,
        CancellationToken cancellationToken = default)
    {
        var user = await users.GetByUsernameAsync((username ?? string.Empty).Trim(), cancellationToken).ConfigureAwait(false);
        if (user is null || !user.IsEnabled || !passwords.VerifyPassword(user, password ?? string.Empty))
        {
            return null;
        }

        // Last-login fields are saved before the token is built. A failure while building the
        // token therefore still leaves the login recorded.
        user.LastLoginAt = DateTimeOffset.UtcNow;
        user.LastLoginIp = remoteIp;
        await users.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return await BuildLoginResultAsync(user, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Renewal reloads the user and recomputes permissions. A disabled user gets null, and the new
    /// token reflects current roles.
    /// </summary>
    public async Task<LoginResultDto?> RenewAsync(long userId, CancellationToken cancellationToken = default)
    {
        var user = await users.GetByIdAsync(userId, cancellationToken).ConfigureAwait(false);
        return user is { IsEnabled: true } ? await BuildLoginResultAsync(user, cancellationToken).ConfigureAwait(false) : null;
    }

    public async Task<CurrentUserDto?> GetCurrentUserAsync(long userId, CancellationToken cancellationToken = default)
    {
        var user = await users.GetByIdAsync(userId, cancellationToken).ConfigureAwait(false);
        if (user is not { IsEnabled: true })
        {
            return null;
        }

        var codes = await permissions.GetEffectivePermissionCodesForUserAsync(user.Id, cancellationToken).ConfigureAwait(false);
        return MapCurrentUser(user, codes);
    }

    public async Task ChangeMyPasswordAsync(
        long userId,
        string currentPassword,
        string newPassword,
        CancellationToken cancellationToken = default)
    {
        var user = await users.GetByIdAsync(userId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("用户不存在。");

        if (!passwords.VerifyPassword(user, currentPassword ?? string.Empty))
        {
            throw new InvalidOperationException("当前密码错误。");
        }

        // Whitespace-only passwords are rejected. Other passwords are hashed exactly as given,
        // untrimmed.
        var password = newPassword ?? string.Empty;
        if (string.IsNullOrWhiteSpace(password))
        {
            throw new InvalidOperationException("新密码不能为空。");
        }

        user.PasswordHash = passwords.HashPassword(user, password);
        user.UpdatedAt = DateTimeOffset.UtcNow;
        user.UpdatedBy = user.Username;
        await users.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<LoginResultDto> BuildLoginResultAsync(SystemUser user, CancellationToken cancellationToken)
    {
        var codes = await permissions.GetEffectivePermissionCodesForUserAsync(user.Id, cancellationToken).ConfigureAwait(false);
        return new LoginResultDto
        {
            AccessToken = tokens.GenerateAccessToken(user, codes),
            ExpiresAt = tokens.GetAccessTokenExpiresAt(),
            User = MapCurrentUser(user, codes),
        };
    }

    /// <summary>
    /// Only links and roles that are not deleted count. Role names are deduplicated
    /// case-insensitively.
    /// </summary>
    private static CurrentUserDto MapCurrentUser(SystemUser user, IReadOnlyList<string> permissionCodes) => new()
    {
        Id = user.Id,
        Username = user.Username,
        DisplayName = user.DisplayName,
        Roles = user.UserRoles
            .Where(x => !x.IsDeleted && x.Role is not null && !x.Role.IsDeleted)
            .Select(x => x.Role!.Name)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray(),
        PermissionCodes = permissionCodes,
    };
}
