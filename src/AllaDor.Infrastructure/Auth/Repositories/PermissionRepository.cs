using Microsoft.EntityFrameworkCore;
using AllaDor.Infrastructure.Persistence;

namespace AllaDor.Infrastructure.Auth.Repositories;

public sealed class PermissionRepository(RenlelinAuthDbContext dbContext) : IPermissionRepository
{
    /// <summary>
    /// The result is the union over the user's non-deleted role links to non-deleted roles. Deleted
    /// role-permission links and deleted permissions are left out. Codes are distinct and sorted.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetEffectivePermissionCodesForUserAsync(long userId, CancellationToken cancellationToken = default)
    {
        return await dbContext.UserRoles
            .Where(ur => ur.UserId == userId && !ur.IsDeleted && !ur.Role!.IsDeleted)
            .SelectMany(ur => ur.Role!.RolePermissions)
            .Where(rp => !rp.IsDeleted && !rp.Permission!.IsDeleted)
            .Select(rp => rp.Permission!.Code)
            .Distinct()
            .OrderBy(code => code)
            .ToListAsync(cancellationToken);
    }
}
