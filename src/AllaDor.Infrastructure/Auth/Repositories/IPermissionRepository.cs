/*
 * Looks up a user's permission codes by numeric id, returned as strings.
 */
namespace AllaDor.Infrastructure.Auth.Repositories;

public interface IPermissionRepository
{
    Task<IReadOnlyList<string>> GetEffectivePermissionCodesForUserAsync(long userId, CancellationToken cancellationToken = default);
}
