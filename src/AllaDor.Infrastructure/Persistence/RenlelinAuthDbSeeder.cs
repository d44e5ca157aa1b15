using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using AllaDor.Infrastructure.Auth.Entities;
using AllaDor.Infrastructure.Auth.Repositories;
using AllaDor.Infrastructure.Options;
using AllaDor.Infrastructure.Security;

namespace AllaDor.Infrastructure.Persistence;

/// <summary>启动时建库，并写入默认角色与默认管理员。</summary>
public sealed class RenlelinAuthDbSeeder(
    RenlelinAuthDbContext dbContext,
    ISystemUserRepository users,
    IRoleRepository roles,
    IPasswordService passwords,
    IOptions<BootstrapAdminOptions> bootstrapAdminOptions,
    ILogger<RenlelinAuthDbSeeder> logger)
{
    public const string SuperAdminRoleCode = "SUPER_ADMIN";

    public async Task SeedAsync(CancellationToken cancellationToken = default)
    {
        // 须先于 AppConfigDocumentStore 的 CREATE TABLE 执行，否则 EnsureCreated 会跳过账号表
        await dbContext.Database.EnsureCreatedAsync(cancellationToken).ConfigureAwait(false);

        var superAdmin = await roles.GetByCodeAsync(SuperAdminRoleCode, cancellationToken).ConfigureAwait(false);
        if (superAdmin is null)
        {
            // 角色名即令牌中的角色声明：TerminalsController 以 Roles = "Admin" 授权
            superAdmin = new Role { Code = SuperAdminRoleCode, Name = "Admin", CreatedBy = "system" };
            await roles.AddAsync(superAdmin, cancellationToken).ConfigureAwait(false);
            await roles.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        if (await users.AnyAsync(cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        var options = bootstrapAdminOptions.Value;
        var admin = new SystemUser
        {
            Username = options.Username.Trim(),
            DisplayName = string.IsNullOrWhiteSpace(options.DisplayName) ? options.Username.Trim() : options.DisplayName.Trim(),
            CreatedBy = "system",
        };
        admin.PasswordHash = passwords.HashPassword(admin, options.Password);
        admin.UserRoles.Add(new UserRole { Role = superAdmin, RoleId = superAdmin.Id, CreatedBy = "system" });
        await users.AddAsync(admin, cancellationToken).ConfigureAwait(false);
        await users.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        logger.LogInformation("Bootstrap admin '{Username}' created.", admin.Username);
    }
}
