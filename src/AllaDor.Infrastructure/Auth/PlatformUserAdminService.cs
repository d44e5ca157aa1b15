/*
 * Administers platform user accounts on top of the user and role repositories: it lists users and
 * roles, creates users with hashed passwords and role links, edits profile fields and the enabled
 * flag, resets passwords and deletes users. Input is validated first, and failures surface as
 * InvalidOperationException, or KeyNotFoundException when an Id matches no non-deleted user. Each
 * write changes tracked entities and ends with one SaveChangesAsync call on the user repository.
 * Returned users go through MapUser, which relies on the repository having loaded each user's role
 * links with their roles. Guards keep at least one enabled user and stop deletion of the bootstrap
 * admin or the caller.
 */
using Microsoft.Extensions.Options;
using AllaDor.Contracts.Auth;
using AllaDor.Infrastructure.Auth.Entities;
using AllaDor.Infrastructure.Auth.Repositories;
using AllaDor.Infrastructure.Options;
using AllaDor.Infrastructure.Persistence;
using AllaDor.Infrastructure.Security;

namespace AllaDor.Infrastructure.Auth;

public sealed class PlatformUserAdminService(
    ISystemUserRepository users,
    IRoleRepository roles,
    IPasswordService passwords,
    IOptions<BootstrapAdminOptions> bootstrapAdminOptions)
{
    /// <summary>
    /// Options are read once at construction; only the bootstrap username is used here, to block
    /// deleting that account.
    /// </summary>
    private readonly BootstrapAdminOptions _bootstrapAdmin = bootstrapAdminOptions.Value;

    public async Task<IReadOnlyList<PlatformUserDto>> ListUsersAsync(CancellationToken cancellationToken = default)
    {
        var items = await users.ListAsync(cancellationToken).ConfigureAwait(false);
        return items.Select(MapUser).ToList();
    }

    public async Task<IReadOnlyList<PlatformRoleDto>> ListRolesAsync(CancellationToken cancellationToken = default)
    {
        var items = await roles.ListAsync(cancellationToken).ConfigureAwait(false);
        return items.Select(role => new PlatformRoleDto
        {
            Id = role.Id,
            Code = role.Code,
            Name = role.Name,
        }).ToList();
    }

    public async Task<PlatformUserDto> CreateAsync(
        CreatePlatformUserRequest request,
        string actor,
        CancellationToken cancellationToken = default)
    {
        // The username is trimmed before the length check and lookup, so "  ab  " passes as "ab";
        // a blank display name falls back to that trimmed username.
        var username = request.Username.Trim();
        var displayName = string.IsNullOrWhiteSpace(request.DisplayName) ? username : request.DisplayName.Trim();
        // Bounds are inclusive: 2 and 64 characters pass, 1 or 65 fail.
        if (username.Length is < 2 or > 64)
        {
            throw new InvalidOperationException("用户名长度须为 2–64。");
        }

        // Only emptiness is checked; the password is not trimmed or length-checked here.
        if (string.IsNullOrWhiteSpace(request.Password))
        {
            throw new InvalidOperationException("密码不能为空。");
        }

        // The duplicate check uses the trimmed name and ignores soft-deleted accounts, since the
        // repository filters them out.
        var existing = await users.GetByUsernameAsync(username, cancellationToken).ConfigureAwait(false);
        if (existing is not null)
        {
            throw new InvalidOperationException("用户名已存在。");
        }

        // Roles are resolved before the user is built, so an unknown role code aborts creation
        // before anything is tracked.
        var resolvedRoles = await ResolveRolesAsync(request.RoleCodes, cancellationToken).ConfigureAwait(false);

        var user = new SystemUser
        {
            Username = username,
            DisplayName = displayName,
            Email = NormalizeOptional(request.Email),
            Mobile = NormalizeOptional(request.Mobile),
            IsEnabled = request.IsEnabled,
            Status = 1,
            CreatedBy = actor,
        };
        // The hasher receives the user object, so hashing happens only after the entity is
        // constructed.
        user.PasswordHash = passwords.HashPassword(user, request.Password);

        // Setting both Role and RoleId lets MapUser read role names and codes from memory after
        // the save without reloading.
        foreach (var role in resolvedRoles)
        {
            user.UserRoles.Add(new UserRole
            {
                Role = role,
                RoleId = role.Id,
                CreatedBy = actor,
            });
        }

        // AddAsync only starts tracking; the user and its role links are written together by the
        // SaveChangesAsync that follows.
        await users.AddAsync(user, cancellationToken).ConfigureAwait(false);
        await users.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return MapUser(user);
    }

    public async Task<PlatformUserDto> UpdateAsync(
        long userId,
        UpdatePlatformUserRequest request,
        string actor,
        CancellationToken cancellationToken = default)
    {
        var user = await users.GetByIdAsync(userId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException("用户不存在。");

        // The guard runs only when this call switches an enabled user off: with one enabled user,
        // disabling it throws, while editing its other fields still succeeds.
        if (user.IsEnabled && !request.IsEnabled)
        {
            var enabledCount = await users.CountEnabledAsync(cancellationToken).ConfigureAwait(false);
            if (enabledCount <= 1)
            {
                throw new InvalidOperationException("不能停用最后一个启用中的用户。");
            }
        }

        // A blank display name reverts to the stored username; blank or null email and mobile
        // become null, so leaving them out clears them.
        var displayName = request.DisplayName.Trim();
        user.DisplayName = string.IsNullOrWhiteSpace(displayName) ? user.Username : displayName;
        user.Email = NormalizeOptional(request.Email);
        user.Mobile = NormalizeOptional(request.Mobile);
        user.IsEnabled = request.IsEnabled;
        // Role links are not touched; only profile fields, the enabled flag and audit fields
        // change.
        user.UpdatedAt = DateTimeOffset.UtcNow;
        user.UpdatedBy = actor;

        await users.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return MapUser(user);
    }

    public async Task ResetPasswordAsync(
        long userId,
        string newPassword,
        string actor,
        CancellationToken cancellationToken = default)
    {
        var user = await users.GetByIdAsync(userId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException("用户不存在。");

        // The lookup runs first, so an unknown Id throws KeyNotFoundException even when the new
        // password is blank.
        if (string.IsNullOrWhiteSpace(newPassword))
        {
            throw new InvalidOperationException("新密码不能为空。");
        }

        user.PasswordHash = passwords.HashPassword(user, newPassword);
        user.UpdatedAt = DateTimeOffset.UtcNow;
        user.UpdatedBy = actor;
        await users.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteAsync(
        long userId,
        long actorUserId,
        CancellationToken cancellationToken = default)
    {
        // The self-delete check needs no database access, so it runs before the lookup.
        if (userId == actorUserId)
        {
            throw new InvalidOperationException("不能删除当前登录用户。");
        }

        var user = await users.GetByIdAsync(userId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException("用户不存在。");

        // The bootstrap admin matches ignoring case, so a stored name differing only in letter
        // case is still protected.
        if (string.Equals(user.Username, _bootstrapAdmin.Username, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("不能删除默认管理员。");
        }

        var enabledCount = await users.CountEnabledAsync(cancellationToken).ConfigureAwait(false);
        // Disabled users skip this guard; an enabled user is refused when the count of enabled,
        // non-deleted users, which includes this one, is 1 or less.
        if (enabledCount <= 1 && user.IsEnabled)
        {
            throw new InvalidOperationException("不能删除最后一个启用中的用户。");
        }

        // Remove only stages the deletion in the context; SaveChangesAsync writes it.
        users.Remove(user);
        await users.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Turns requested role codes into non-deleted Role entities, defaulting to the super-admin
    /// role when none are given, and throws if any code has no match.
    /// </summary>
    private async Task<IReadOnlyList<Role>> ResolveRolesAsync(
        IReadOnlyList<string> roleCodes,
        CancellationToken cancellationToken)
    {
        // Null counts as empty; codes are trimmed, blanks dropped and duplicates removed ignoring
        // case, so [" admin ", "ADMIN", ""] becomes ["admin"].
        var codes = (roleCodes ?? Array.Empty<string>())
            .Select(code => code.Trim())
            .Where(code => code.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // An empty list after cleanup means the user gets the seeder's super-admin role code.
        if (codes.Length == 0)
        {
            codes = [RenlelinAuthDbSeeder.SuperAdminRoleCode];
        }

        var found = await roles.GetByCodesAsync(codes, cancellationToken).ConfigureAwait(false);
        // Comparing counts catches any code without a live role: three requested codes with two
        // found fails the whole request.
        if (found.Count != codes.Length)
        {
            throw new InvalidOperationException("角色不存在。");
        }

        return found;
    }

    /// <summary>
    /// Null, empty and whitespace-only values all map to null; anything else is returned trimmed.
    /// </summary>
    private static string? NormalizeOptional(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
    }

    private static PlatformUserDto MapUser(SystemUser user)
    {
        // Soft-deleted links, links without a loaded role and soft-deleted roles are all left out.
        var roles = user.UserRoles
            .Where(item => !item.IsDeleted && item.Role is not null && !item.Role.IsDeleted)
            .Select(item => item.Role!)
            .ToList();

        return new PlatformUserDto
        {
            Id = user.Id,
            Username = user.Username,
            DisplayName = user.DisplayName,
            Email = user.Email,
            Mobile = user.Mobile,
            IsEnabled = user.IsEnabled,
            LastLoginAt = user.LastLoginAt?.ToString("O"),
            RoleNames = roles.Select(role => role.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            RoleCodes = roles.Select(role => role.Code).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
        };
    }
}
