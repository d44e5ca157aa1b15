/*
 * EF Core repository for roles: reads skip soft-deleted rows, writes only stage changes on the
 * injected context, and SaveChangesAsync flushes every pending change that context tracks, not
 * only roles.
 */
using Microsoft.EntityFrameworkCore;
using AllaDor.Infrastructure.Auth.Entities;
using AllaDor.Infrastructure.Persistence;

namespace AllaDor.Infrastructure.Auth.Repositories;

public sealed class RoleRepository(RenlelinAuthDbContext dbContext) : IRoleRepository
{
    public Task<Role?> GetByCodeAsync(string code, CancellationToken cancellationToken = default)
    {
        // The code match is exact as the database compares it; returns null when no live role has
        // that code.
        return dbContext.Roles.FirstOrDefaultAsync(x => x.Code == code && !x.IsDeleted, cancellationToken);
    }

    public async Task<IReadOnlyList<Role>> ListAsync(CancellationToken cancellationToken = default)
    {
        return await dbContext.Roles
            .Where(x => !x.IsDeleted)
            .OrderBy(x => x.Id)
            .ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<Role>> GetByCodesAsync(
        IReadOnlyCollection<string> codes,
        CancellationToken cancellationToken = default)
    {
        // An empty code set returns an empty array without querying.
        if (codes.Count == 0)
        {
            return Array.Empty<Role>();
        }

        // Contains over the in-memory codes becomes an IN filter; rows come back unordered, and
        // unknown codes simply yield fewer rows, which callers can detect by count.
        return await dbContext.Roles
            .Where(x => !x.IsDeleted && codes.Contains(x.Code))
            .ToListAsync(cancellationToken);
    }

    public async Task AddAsync(Role role, CancellationToken cancellationToken = default)
    {
        await dbContext.Roles.AddAsync(role, cancellationToken);
    }

    public Task SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        return dbContext.SaveChangesAsync(cancellationToken);
    }
}
