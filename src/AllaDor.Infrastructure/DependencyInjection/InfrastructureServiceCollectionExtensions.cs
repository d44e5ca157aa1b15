using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using AllaDor.Infrastructure.Auth;
using AllaDor.Infrastructure.Auth.Repositories;
using AllaDor.Infrastructure.Backup;
using AllaDor.Infrastructure.Options;
using AllaDor.Infrastructure.Persistence;
using AllaDor.Infrastructure.Security;

namespace AllaDor.Infrastructure.DependencyInjection;

public static class InfrastructureServiceCollectionExtensions
{
    /// <summary>注册数据库（SQLite 文件）、账号仓储、密码/令牌服务、登录/用户/备份服务与配置文档存储。</summary>
    public static IServiceCollection AddRenlelinInfrastructure(this IServiceCollection services, IConfiguration configuration, string contentRoot)
    {
        services.Configure<JwtOptions>(configuration.GetSection("Jwt"));
        services.Configure<BootstrapAdminOptions>(configuration.GetSection("BootstrapAdmin"));

        var connectionString = ResolveSqliteConnectionString(configuration.GetConnectionString("DefaultConnection"), contentRoot);
        services.AddDbContextFactory<RenlelinAuthDbContext>(options => options.UseSqlite(connectionString));

        services.AddScoped<ISystemUserRepository, SystemUserRepository>();
        services.AddScoped<IRoleRepository, RoleRepository>();
        services.AddScoped<IPermissionRepository, PermissionRepository>();
        services.AddSingleton<IPasswordService, PasswordService>();
        services.AddSingleton<ITokenService, JwtTokenService>();
        services.AddScoped<PlatformUserAdminService>();
        services.AddScoped<PlatformAuthService>();
        services.AddScoped<RenlelinAuthDbSeeder>();
        services.AddSingleton<PlatformBackupService>();
        services.AddSingleton<IAppConfigDocumentStore, AppConfigDocumentStore>();
        return services;
    }

    private static string ResolveSqliteConnectionString(string? configured, string contentRoot)
    {
        var builder = new SqliteConnectionStringBuilder(
            string.IsNullOrWhiteSpace(configured) ? "Data Source=Data/renlelin.db" : configured);
        builder.DataSource = Path.GetFullPath(Path.Combine(contentRoot, builder.DataSource));
        Directory.CreateDirectory(Path.GetDirectoryName(builder.DataSource)!);
        return builder.ToString();
    }
}
