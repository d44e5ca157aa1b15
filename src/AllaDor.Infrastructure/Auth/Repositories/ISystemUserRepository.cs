/*
 * User storage: find by username or id, list, test for any, count enabled, add or remove, then
 * save separately.
 */
using AllaDor.Infrastructure.Auth.Entities;

namespace AllaDor.Infrastructure.Auth.Repositories;

public interface ISystemUserRepository
{
    Task<SystemUser?> GetByUsernameAsync(string username, CancellationToken cancellationToken = default);
    Task<SystemUser?> GetByIdAsync(long userId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SystemUser>> ListAsync(CancellationToken cancellationToken = default);
    Task<bool> AnyAsync(CancellationToken cancellationToken = default);
    Task<int> CountEnabledAsync(CancellationToken cancellationToken = default);
    Task AddAsync(SystemUser user, CancellationToken cancellationToken = default);
    /// <summary>
    /// Synchronous, unlike AddAsync, and takes the user object rather than an id.
    /// </summary>
    void Remove(SystemUser user);
    Task SaveChangesAsync(CancellationToken cancellationToken = default);
}
