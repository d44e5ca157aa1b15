/*
 * Registers the application's services in the dependency container and configures JWT bearer
 * authentication. AddRenlelinServices adds the infrastructure layer and then registers one lazily
 * built RenlelinApplicationHost singleton. It exposes the host's members as singletons, so
 * resolving any of them builds the host first and hands out what the host holds. A few services
 * are constructed here from host members, and the live-preview, persistence and logging services
 * are registered by type. ResolveConfigPath supplies the configuration file path the host is
 * initialized with, and AddRenlelinAuthentication reads the Jwt section once to build its token
 * validation rules.
 */
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using AllaDor.Api.Hosting;
using AllaDor.Infrastructure.Backup;
using AllaDor.Infrastructure.DependencyInjection;
using AllaDor.Api.Services;
using AllaDor.Core.Services;
using AllaDor.Core.Storage;
using Microsoft.Extensions.Options;
using AllaDor.Contracts.Network;
using AllaDor.Core.Services.LivePreview;
using AllaDor.Contracts.Options;
using AllaDor.Contracts.Playback;
using AllaDor.Infrastructure.Options;
using AllaDor.Infrastructure.Persistence;
using System.Text;
using AllaDor.Contracts.BroadcastTasks;
using AllaDor.Contracts.Devices;
using AllaDor.Contracts.LivePreview;
using AllaDor.Contracts.Models;
using AllaDor.Contracts.Sip;

namespace AllaDor.Api.DependencyInjection;

public static class ServiceCollectionExtensions
{
    /// <summary>组合根：基础设施 + RENLELIN 应用栈。</summary>
    public static IServiceCollection AddRenlelinServices(this IServiceCollection services, IConfiguration configuration, string contentRoot)
    {
        // Registers the infrastructure layer before the application stack, passing the same
        // content root that the configuration path is resolved against.
        services.AddRenlelinInfrastructure(configuration, contentRoot);
        services.Configure<BroadcastMulticastPlaybackOptions>(configuration.GetSection("BroadcastMulticastPlayback"));
        var configPath = ResolveConfigPath(configuration, contentRoot);
        // Creates the folder of the resolved configuration file at registration time, before the
        // host is initialized with that path; CreateDirectory does nothing when the folder already
        // exists.
        Directory.CreateDirectory(Path.GetDirectoryName(configPath)!);
        // Binds the same section a second time, now, into a plain object that is handed to the
        // host. If the section is absent, a new instance with its defaults is used, and this copy
        // stays fixed at registration time.
        var multicastPlaybackOptions = configuration.GetSection("BroadcastMulticastPlayback").Get<BroadcastMulticastPlaybackOptions>()
            ?? new BroadcastMulticastPlaybackOptions();

        // The host is built the first time it is requested, not here. The save callback reads
        // host.AppState.Config each time it runs, so it stores the configuration current at that
        // moment rather than the one present at initialization.
        services.AddSingleton(sp =>
        {
            var documentStore = sp.GetRequiredService<IAppConfigDocumentStore>();
            var host = new RenlelinApplicationHost();
            host.Initialize(
                configPath,
                () => documentStore.Save(host.AppState.Config),
                new AppConfig(),
                multicastPlaybackOptions);
            // Resolving the host also creates PlatformBackupService, and this subscription passes
            // any configuration the backup service restores on to the host.
            sp.GetRequiredService<PlatformBackupService>().ConfigRestored += host.OnConfigLoaded;
            return host;
        });
        // Each forwarded registration reads a member of the host, so consumers receive the objects
        // the host built and share them with one another.
        services.AddSingleton<ConfigStore>(sp => sp.GetRequiredService<RenlelinApplicationHost>().ConfigStore);
        services.AddSingleton<AppState>(sp => sp.GetRequiredService<RenlelinApplicationHost>().AppState);
        services.AddSingleton<SourceService>(sp => sp.GetRequiredService<RenlelinApplicationHost>().SourceService);
        services.AddSingleton<TerminalService>(sp => sp.GetRequiredService<RenlelinApplicationHost>().TerminalService);
        services.AddSingleton<ZoneService>(sp => sp.GetRequiredService<RenlelinApplicationHost>().ZoneService);
        services.AddSingleton<MulticastChannelService>(sp => sp.GetRequiredService<RenlelinApplicationHost>().MulticastChannelService);
        services.AddSingleton<ScheduleService>(sp => sp.GetRequiredService<RenlelinApplicationHost>().ScheduleService);
        services.AddSingleton<BroadcastTaskService>(sp => sp.GetRequiredService<RenlelinApplicationHost>().BroadcastTaskService);
        services.AddSingleton<AlarmService>(sp => sp.GetRequiredService<RenlelinApplicationHost>().AlarmService);
        // Registered under both its own type and IPlaybackService; both factories read the same
        // host property.
        services.AddSingleton(sp => sp.GetRequiredService<RenlelinApplicationHost>().PlaybackService);
        services.AddSingleton<IPlaybackService>(sp => sp.GetRequiredService<RenlelinApplicationHost>().PlaybackService);
        services.AddSingleton<ILoopbackRelayService>(sp => sp.GetRequiredService<RenlelinApplicationHost>().LoopbackRelay);
        services.AddSingleton(sp => sp.GetRequiredService<RenlelinApplicationHost>().LoopbackRelay);
        services.AddSingleton<ISipBroadcastCaller>(sp => sp.GetRequiredService<RenlelinApplicationHost>().SipBroadcastCaller);
        services.AddSingleton(sp => sp.GetRequiredService<RenlelinApplicationHost>().SipBroadcastCaller);
        services.AddSingleton<ISipInboundAudioHub>(sp => sp.GetRequiredService<RenlelinApplicationHost>().InboundAudioHub);
        services.AddSingleton(sp => sp.GetRequiredService<RenlelinApplicationHost>().InboundAudioHub);
        services.AddSingleton<ISipInboundCallService>(sp => sp.GetRequiredService<RenlelinApplicationHost>().InboundCallService);
        services.AddSingleton(sp => sp.GetRequiredService<RenlelinApplicationHost>().InboundCallService);
        services.AddSingleton<ICaptureService>(sp => sp.GetRequiredService<RenlelinApplicationHost>().CaptureService);
        services.AddSingleton(sp => sp.GetRequiredService<RenlelinApplicationHost>().CaptureService);
        services.AddSingleton<IBroadcastTaskOrchestrator>(sp => sp.GetRequiredService<RenlelinApplicationHost>().BroadcastTaskOrchestrator);
        services.AddSingleton(sp => sp.GetRequiredService<RenlelinApplicationHost>().BroadcastRecordService);
        services.AddSingleton(sp => sp.GetRequiredService<RenlelinApplicationHost>().ScheduleNotifications);
        services.AddSingleton<IBroadcastTaskCoordinator>(sp => sp.GetRequiredService<RenlelinApplicationHost>().BroadcastCoordinator);
        services.AddSingleton(sp => sp.GetRequiredService<RenlelinApplicationHost>().BroadcastCoordinator);
        services.AddSingleton<IDeviceDiscoveryService>(sp => sp.GetRequiredService<RenlelinApplicationHost>().DeviceDiscoveryService);
        services.AddSingleton(sp => sp.GetRequiredService<RenlelinApplicationHost>().DeviceDiscoveryService);
        services.AddSingleton<ISylaraDeviceControlService>(sp => sp.GetRequiredService<RenlelinApplicationHost>().DeviceControlService);
        services.AddSingleton(sp => sp.GetRequiredService<RenlelinApplicationHost>().SipRegistrarCoordinator);
        services.AddSingleton<IDesktopConsoleShortcutSync, DesktopConsoleShortcutSync>();
        // TerminalBatchOperations is registered further down; this works because the factory runs
        // only on first request.
        services.AddSingleton(sp => new PlatformNetworkService(
            sp.GetRequiredService<IDeviceDiscoveryService>(),
            sp.GetRequiredService<ISipBroadcastCaller>(),
            sp.GetRequiredService<IBroadcastTaskCoordinator>(),
            sp.GetRequiredService<IPlaybackService>(),
            sp.GetRequiredService<SipRegistrarCoordinator>(),
            sp.GetRequiredService<TerminalBatchOperations>(),
            sp.GetRequiredService<IDesktopConsoleShortcutSync>(),
            () => sp.GetRequiredService<RenlelinApplicationHost>().AppState.Config.Network ?? new NetworkSettings()));
        services.AddSingleton(sp => sp.GetRequiredService<RenlelinApplicationHost>().TerminalPresenceMonitor);
        services.AddSingleton(sp => sp.GetRequiredService<RenlelinApplicationHost>().SipStartupReconciler);
        services.AddSingleton(sp => sp.GetRequiredService<RenlelinApplicationHost>().TerminalIdentityEnricher);
        services.AddSingleton(sp => sp.GetRequiredService<RenlelinApplicationHost>().TerminalNewDeviceProvisioner);
        services.AddSingleton(sp => sp.GetRequiredService<RenlelinApplicationHost>().TerminalBatchOperations);
        services.AddSingleton(sp => sp.GetRequiredService<RenlelinApplicationHost>().DiscoveredTerminalImporter);
        // Both discovery services take the host's DeviceControlService directly rather than
        // resolving ISylaraDeviceControlService.
        services.AddSingleton(sp => new DiscoveryBulkCommandService(sp.GetRequiredService<RenlelinApplicationHost>().DeviceControlService));
        services.AddSingleton(sp => new DiscoveryBatchIpChangeService(
            sp.GetRequiredService<RenlelinApplicationHost>().DeviceControlService,
            sp.GetRequiredService<RenlelinApplicationHost>().TerminalService));
        services.Configure<TerminalLivePreviewOptions>(configuration.GetSection("TerminalLivePreview"));
        services.AddSingleton<TerminalLivePreviewSessionStore>();
        services.AddSingleton<IMediaMtxLivePreviewGateway, MediaMtxLivePreviewGateway>();
        services.AddSingleton<TerminalLivePreviewService>();
        services.AddSingleton<ConfigPersistence>();
        services.AddSingleton<JwtTokenValidator>();
        services.AddSingleton<LogsExportService>();
        services.AddTerminalRegistryServices();

        // The generic host starts this service at application startup and stops it at shutdown.
        services.AddHostedService<RenlelinBackgroundHostedService>();
        return services;
    }

    public static IServiceCollection AddRenlelinAuthentication(this IServiceCollection services, IConfiguration configuration)
    {
        // The Jwt section is read once, at registration; a missing section falls back to a new
        // JwtOptions with its defaults.
        var jwtOptions = configuration.GetSection("Jwt").Get<JwtOptions>() ?? new JwtOptions();

        services
            .AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
            .AddJwtBearer(options =>
            {
                // A token is accepted only when its issuer and audience equal the configured
                // values, it has not expired, and its signature verifies with the UTF-8 bytes of
                // the configured signing key.
                options.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuer = true,
                    ValidateAudience = true,
                    ValidateLifetime = true,
                    ValidateIssuerSigningKey = true,
                    ValidIssuer = jwtOptions.Issuer,
                    ValidAudience = jwtOptions.Audience,
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwtOptions.SigningKey)),
                };
            });

        services.AddAuthorization();

        return services;
    }

    public static string ResolveConfigPath(IConfiguration configuration, string contentRoot)
    {
        // Trimming first means a value made only of spaces counts as unset.
        var raw = configuration["Storage:ConfigPath"]?.Trim();
        // A missing or blank setting yields Data/renlelin.json under the content root, and a
        // rooted value is used unchanged. A relative value is joined to the content root and
        // normalized, so with content root /srv/app, ../cfg/app.json becomes /srv/cfg/app.json.
        return string.IsNullOrWhiteSpace(raw)
            ? Path.Combine(contentRoot, "Data", "renlelin.json")
            : Path.IsPathRooted(raw) ? raw : Path.GetFullPath(Path.Combine(contentRoot, raw));
    }
}
