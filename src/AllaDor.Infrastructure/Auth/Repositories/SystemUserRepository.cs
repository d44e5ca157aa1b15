/*
 * EF Core repository for system users in which every query skips soft-deleted rows. Single-user
 * and list reads eager-load each user's role links and their roles, which the admin service's
 * mapping reads. Add and Remove only stage changes, and SaveChangesAsync flushes all pending
 * changes on the injected context.
 */
using Microsoft.EntityFrameworkCore;
using AllaDor.Infrastructure.Auth.Entities;
using AllaDor.Infrastructure.Persistence;

namespace AllaDor.Infrastructure.Auth.Repositories;

public sealed class SystemUserRepository(RenlelinAuthDbContext dbContext) : ISystemUserRepository
{
    public Task<SystemUser?> GetByUsernameAsync(string username, CancellationToken cancellationToken = default)
    {
        // The username match is exact as the database compares it; the admin service passes an
        // already-trimmed name.
        return dbContext.SystemUsers
            .Include(x => x.UserRoles)
            .ThenInclude(x => x.Role)
            .FirstOrDefaultAsync(x => x.Username == username && !x.IsDeleted, cancellationToken);
    }

    public Task<SystemUser?> GetByIdAsync(long userId, CancellationToken cancellationToken = default)
    {
        return dbContext.SystemUsers
            .Include(x => x.UserRoles)
            .ThenInclude(x => x.Role)
            .FirstOrDefaultAsync(x => x.Id == userId && !x.IsDeleted, cancellationToken);
    }

    public async Task<IReadOnlyList<SystemUser>> ListAsync(CancellationToken cancellationToken = default)
    {
        return await dbContext.SystemUsers
            .Include(x => x.UserRoles)
            .ThenInclude(x => x.Role)
            .Where(x => !x.IsDeleted)
            .OrderBy(x => x.Id)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// True when at least one non-deleted user exists, enabled or not.
    /// </summary>
    public Task<bool> AnyAsync(CancellationToken cancellationToken = default)
    {
        return dbContext.SystemUsers.AnyAsync(x => !x.IsDeleted, cancellationToken);
    }

    /// <summary>
    /// Counts users that are both non-deleted and enabled, the figure the last-enabled-user guards
    /// compare against 1.
    /// </summary>
    public Task<int> CountEnabledAsync(CancellationToken cancellationToken = default)
    {
        return dbContext.SystemUsers.CountAsync(x => !x.IsDeleted && x.IsEnabled, cancellationToken);
    }

    public async Task AddAsync(SystemUser user, CancellationToken cancellationToken = default)
    {
        await dbContext.SystemUsers.AddAsync(user, cancellationToken);
    }

    public void Remove(SystemUser user)
    {
        // Only marks the entity for deletion in the change tracker; nothing is written until
        // SaveChangesAsync.
        dbContext.SystemUsers.Remove(user);
    }

    public Task SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        return dbContext.SaveChangesAsync(cancellationToken);
    }
}
