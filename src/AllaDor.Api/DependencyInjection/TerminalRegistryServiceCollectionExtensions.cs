/*
 * Registers the terminal registry, control and device-address services as singletons.
 * TerminalRecordRepository is registered once, and the three record interfaces all resolve to that
 * same instance.
 */
using Microsoft.Extensions.DependencyInjection;
using AllaDor.Application.Interfaces;
using AllaDor.Application.Services;

namespace AllaDor.Api.DependencyInjection;

public static class TerminalRegistryServiceCollectionExtensions
{
    /// <summary>终端台账接口（导入/导出、指令记录、停止任务、校时）的实现。</summary>
    public static IServiceCollection AddTerminalRegistryServices(this IServiceCollection services)
    {
        services.AddSingleton<ITerminalRegistryRepository, TerminalRegistryRepository>();
        services.AddSingleton<ITerminalControlService, TerminalControlService>();
        services.AddSingleton<IDeviceClient, DeviceClient>();
        services.AddSingleton<TerminalRecordRepository>();
        // Forwarding factories are used instead of separate interface-to-type registrations, which
        // would create one repository per interface.
        services.AddSingleton<ICommandExecutionRepository>(sp => sp.GetRequiredService<TerminalRecordRepository>());
        services.AddSingleton<IAuditLogRepository>(sp => sp.GetRequiredService<TerminalRecordRepository>());
        services.AddSingleton<IAudioAssetRepository>(sp => sp.GetRequiredService<TerminalRecordRepository>());
        return services;
    }
}
