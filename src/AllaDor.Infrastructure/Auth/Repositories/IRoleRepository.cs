/*
 * Role storage: look up by one code or many, list all, add roles, and persist them with a separate
 * save call.
 */
using AllaDor.Infrastructure.Auth.Entities;

namespace AllaDor.Infrastructure.Auth.Repositories;

public interface IRoleRepository
{
    /// <summary>
    /// The result is nullable, so callers must handle a missing role.
    /// </summary>
    Task<Role?> GetByCodeAsync(string code, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Role>> ListAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Role>> GetByCodesAsync(IReadOnlyCollection<string> codes, CancellationToken cancellationToken = default);
    Task AddAsync(Role role, CancellationToken cancellationToken = default);
    Task SaveChangesAsync(CancellationToken cancellationToken = default);
}
