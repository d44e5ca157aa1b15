using AllaDor.Infrastructure.DependencyInjection;
using AllaDor.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace AllaDor.Tests.Infrastructure;

/// <summary>按程序的方式组装 Infrastructure：临时内容根下的 SQLite 文件，启动时先执行种子。</summary>
internal sealed class InfrastructureTestHost : IDisposable
{
    public string ContentRoot { get; } = Directory.CreateTempSubdirectory("allador-infra-").FullName;

    public ServiceProvider Services { get; }

    private InfrastructureTestHost()
    {
        Services = new ServiceCollection()
            .AddLogging()
            .AddRenlelinInfrastructure(new ConfigurationBuilder().Build(), ContentRoot)
            .BuildServiceProvider();
    }

    public static async Task<InfrastructureTestHost> StartAsync()
    {
        var host = new InfrastructureTestHost();
        await host.RunAsync<RenlelinAuthDbSeeder>(seeder => seeder.SeedAsync());
        return host;
    }

    public async Task<TResult> RunAsync<TService, TResult>(Func<TService, Task<TResult>> action) where TService : notnull
    {
        await using var scope = Services.CreateAsyncScope();
        return await action(scope.ServiceProvider.GetRequiredService<TService>());
    }

    public async Task RunAsync<TService>(Func<TService, Task> action) where TService : notnull
    {
        await using var scope = Services.CreateAsyncScope();
        await action(scope.ServiceProvider.GetRequiredService<TService>());
    }

    public void Dispose()
    {
        Services.Dispose();
        SqliteConnection.ClearAllPools();
        Directory.Delete(ContentRoot, recursive: true);
    }
}
