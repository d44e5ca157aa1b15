using Microsoft.EntityFrameworkCore;
using AllaDor.Infrastructure.Auth.Entities;
using AllaDor.Infrastructure.Persistence.Entities;

namespace AllaDor.Infrastructure.Persistence;

/// <summary>平台账号/角色/权限与配置文档的数据库上下文。</summary>
public sealed class RenlelinAuthDbContext(DbContextOptions<RenlelinAuthDbContext> options) : DbContext(options)
{
    public DbSet<SystemUser> SystemUsers => Set<SystemUser>();
    public DbSet<Role> Roles => Set<Role>();
    public DbSet<Permission> Permissions => Set<Permission>();
    public DbSet<UserRole> UserRoles => Set<UserRole>();
    public DbSet<RolePermission> RolePermissions => Set<RolePermission>();
    public DbSet<AppConfigDocument> AppConfigDocuments => Set<AppConfigDocument>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<SystemUser>(e =>
        {
            e.ToTable("sys_user");
            e.HasIndex(x => x.Username).IsUnique();
        });
        modelBuilder.Entity<Role>(e =>
        {
            e.ToTable("sys_role");
            e.HasIndex(x => x.Code).IsUnique();
        });
        modelBuilder.Entity<Permission>(e =>
        {
            e.ToTable("sys_permission");
            e.HasIndex(x => x.Code).IsUnique();
        });
        modelBuilder.Entity<UserRole>(e =>
        {
            e.ToTable("sys_user_role");
            e.HasOne(x => x.User).WithMany(x => x.UserRoles).HasForeignKey(x => x.UserId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(x => x.Role).WithMany(x => x.UserRoles).HasForeignKey(x => x.RoleId).OnDelete(DeleteBehavior.Cascade);
        });
        modelBuilder.Entity<RolePermission>(e =>
        {
            e.ToTable("sys_role_permission");
            e.HasOne(x => x.Role).WithMany(x => x.RolePermissions).HasForeignKey(x => x.RoleId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(x => x.Permission).WithMany(x => x.RolePermissions).HasForeignKey(x => x.PermissionId).OnDelete(DeleteBehavior.Cascade);
        });
        modelBuilder.Entity<AppConfigDocument>(e =>
        {
            e.ToTable("biz_app_config");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).ValueGeneratedNever();
        });
    }
}
