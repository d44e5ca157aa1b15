using AllaDor.Infrastructure.Persistence;

namespace AllaDor.Infrastructure.Auth.Repositories;

public sealed class PermissionRepository(RenlelinAuthDbContext dbContext) : IPermissionRepository
{
}
