using AllaDor.Infrastructure.Auth.Entities;
using AllaDor.Infrastructure.Auth.Repositories;
using AllaDor.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace AllaDor.Tests.Infrastructure;

public sealed class PermissionRepositoryTests
{
    [Fact]
    public async Task EffectivePermissionCodes_FollowTheUsersRoles()
    {
        using var host = await InfrastructureTestHost.StartAsync();
        var (adminId, operatorId) = await host.RunAsync<RenlelinAuthDbContext, (long, long)>(async db =>
        {
            var view = new Permission { Code = "terminal:view", Name = "查看终端" };
            var reboot = new Permission { Code = "terminal:reboot", Name = "重启终端" };
            var stale = new Permission { Code = "terminal:reset", Name = "恢复出厂" };
            var superAdmin = await db.Roles.SingleAsync(x => x.Code == "SUPER_ADMIN");
            var operatorRole = new Role { Code = "OPERATOR", Name = "操作员" };
            superAdmin.RolePermissions.Add(new RolePermission { Permission = view });
            superAdmin.RolePermissions.Add(new RolePermission { Permission = reboot });
            operatorRole.RolePermissions.Add(new RolePermission { Permission = view });
            operatorRole.RolePermissions.Add(new RolePermission { Permission = stale, IsDeleted = true });
            var op = new SystemUser { Username = "operator", DisplayName = "operator" };
            op.UserRoles.Add(new UserRole { Role = operatorRole });
            db.SystemUsers.Add(op);
            await db.SaveChangesAsync();
            return ((await db.SystemUsers.SingleAsync(x => x.Username == "admin")).Id, op.Id);
        });

        Assert.Equal(["terminal:reboot", "terminal:view"],
            await host.RunAsync<IPermissionRepository, IReadOnlyList<string>>(p => p.GetEffectivePermissionCodesForUserAsync(adminId)));
        Assert.Equal(["terminal:view"],
            await host.RunAsync<IPermissionRepository, IReadOnlyList<string>>(p => p.GetEffectivePermissionCodesForUserAsync(operatorId)));
    }
}
