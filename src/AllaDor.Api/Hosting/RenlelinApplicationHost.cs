/*
 * Builds and owns the broadcast application's service graph. Initialize creates app state from an
 * optional initial config, runs the migrations, and constructs the SIP, playback, capture,
 * loopback and device services. Those services read terminals, zones and active registrations
 * through lambdas at call time. OnConfigLoaded swaps in the loaded config, reruns the migrations
 * and enables saving, and StartBackgroundServices then starts the monitors and the schedule
 * runner. Every service shares the _saveConfig wrapper, which drops save requests until a config
 * has been loaded. Dispose tears the services down and writes the config a last time once it was
 * loaded.
 */
using AllaDor.Contracts.Models;
using AllaDor.Contracts.Playback;
using AllaDor.Contracts.Sip;
using AllaDor.Contracts.Devices;
using AllaDor.Core.Services;
using AllaDor.Playback;
using AllaDor.Sip;
using AllaDor.Contracts.Logging;
using AllaDor.Core.Storage;
using AllaDor.Device.Control;
using AllaDor.Contracts.BroadcastTasks;
using AllaDor.Core.Services.BroadcastTasks;

namespace AllaDor.Api.Hosting;

public sealed class RenlelinApplicationHost : IDisposable
{
    private BroadcastTaskPlayService? _broadcastTaskPlayService;
    private BroadcastPlaybackService? _playbackService;
    private CapturePlaybackService? _captureService;
    private ScheduleRunner? _scheduleRunner;
    private SipBroadcastCaller? _sipBroadcastCaller;
    /// <summary>
    /// Reset to false by Initialize and set to true only by OnConfigLoaded. It gates both the
    /// _saveConfig wrapper and the final save in Dispose.
    /// </summary>
    private bool _configLoaded;

    /// <summary>
    /// Dereferences PlaybackService, CaptureService and LoopbackRelay with the null-forgiving
    /// operator, so it must run after Initialize has assigned all three.
    /// </summary>
    private void InitializeBroadcastPipeline(Action saveConfig)
    {
        BroadcastCoordinator = new BroadcastTaskCoordinator(
            PlaybackService!, CaptureService!, LoopbackRelay!);
        BroadcastRecordService = new BroadcastRecordService(AppState, saveConfig);
        ScheduleNotifications = new ScheduleNotificationBuffer();
        _broadcastTaskPlayService = new BroadcastTaskPlayService(
            BroadcastTaskService,
            SourceService,
            TerminalService,
            () => SipRegistrarCoordinator.Registrar.GetActiveRegistrations(),
            DeviceControlService,
            BroadcastCoordinator,
            LoopbackRelay!,
            PlaybackService,
            CaptureService,
            BroadcastRecordService,
            ScheduleNotifications,
            saveConfig,
            () => MulticastPlaybackOptions.DeliveryMode == Contracts.Playback.BroadcastFileMediaDeliveryMode.Hotspot);
        BroadcastTaskOrchestrator = new AllaDor.Core.Services.BroadcastTasks.BroadcastTaskOrchestrator(_broadcastTaskPlayService);
        LocalFollowLifecycleWiring.Wire(LoopbackRelay, BroadcastTaskOrchestrator);
    }

    /// <summary>配置加载完成后初始化运行时服务。</summary>
    public void OnConfigLoaded(AppConfig config)
    {
        AppState.ReplaceConfig(config);
        PlatformNetworkService.SyncPreference(config.Network);
        // Runs the same migrations Initialize ran, now against the loaded config. Either one
        // returning true marks the config as changed.
        var migrated = BroadcastTaskMigration.MigrateLegacySchedules(AppState);
        // Evaluated unconditionally, so the music-task migration runs even when the
        // legacy-schedule one already changed something.
        if (BroadcastTaskMigration.MigrateMusicTasksToScheduled(AppState, BroadcastTaskService))
            migrated = true;

        // Must be set before _saveConfig is called, otherwise the wrapper would silently drop the
        // save of migrated data.
        _configLoaded = true;
        if (migrated)
            _saveConfig();
        // Called after ReplaceConfig so the SIP registrar applies the loaded settings rather than
        // the initial ones.
        SipRegistrarCoordinator.ApplySettings();
    }

    /// <summary>
    /// Needs Initialize to have run, since it uses services that are null until then. Each call
    /// builds a new ScheduleRunner without disposing any previous one.
    /// </summary>
    public void StartBackgroundServices()
    {
        TerminalPresenceMonitor.Start();
        SipStartupReconciler.Start();
        _scheduleRunner = new ScheduleRunner(BroadcastTaskService, BroadcastTaskOrchestrator, ScheduleNotifications);
        _scheduleRunner.ScheduleTriggered += name => RenlelinFileLog.Info("Schedule", $"到点开播 {name}");
        _scheduleRunner.ScheduleSkipped += detail => RenlelinFileLog.Info("Schedule", $"跳过 {detail}");
        // Handlers are attached first, so any trigger or skip events raised during catch-up are
        // logged.
        _scheduleRunner.CatchUpAllEnabled();
        BroadcastTaskOrchestrator.SyncRuntimeStatus();
        // Recomputed here so a SIP start error from the ApplySettings in OnConfigLoaded replaces
        // the one collected during Initialize.
        CollectStartupWarnings();
    }

    private void CollectStartupWarnings()
    {
        // Cleared first so repeated calls report only the current error, not an accumulating list.
        StartupWarnings.Clear();
        if (!string.IsNullOrWhiteSpace(SipRegistrarCoordinator.LastStartError))
            StartupWarnings.Add(SipRegistrarCoordinator.LastStartError!);
    }

    public ConfigStore ConfigStore { get; private set; } = null!;
    public AppState AppState { get; private set; } = null!;
    public SourceService SourceService { get; private set; } = null!;
    public TerminalService TerminalService { get; private set; } = null!;
    public ZoneService ZoneService { get; private set; } = null!;
    public MulticastChannelService MulticastChannelService { get; private set; } = null!;
    public ScheduleService ScheduleService { get; private set; } = null!;
    public BroadcastTaskService BroadcastTaskService { get; private set; } = null!;
    public AlarmService AlarmService { get; private set; } = null!;
    public IPlaybackService PlaybackService { get; private set; } = null!;
    public ILoopbackRelayService LoopbackRelay { get; private set; } = null!;
    public ISipBroadcastCaller SipBroadcastCaller { get; private set; } = null!;
    public ISipInboundAudioHub InboundAudioHub { get; private set; } = null!;
    public ISipInboundCallService InboundCallService { get; private set; } = null!;
    public ICaptureService CaptureService { get; private set; } = null!;
    public IBroadcastTaskCoordinator BroadcastCoordinator { get; private set; } = null!;
    public IBroadcastTaskOrchestrator BroadcastTaskOrchestrator { get; private set; } = null!;
    public BroadcastRecordService BroadcastRecordService { get; private set; } = null!;
    public ScheduleNotificationBuffer ScheduleNotifications { get; private set; } = null!;

    /// <summary>
    /// No-op until StartBackgroundServices has created the runner.
    /// </summary>
    public void CatchUpScheduleAfterSave(string taskId) =>
        _scheduleRunner?.CatchUpAfterSave(taskId);

    /// <summary>
    /// Only ever sets the hint to true, never clears it. Tasks whose category is not "scheduled"
    /// (compared ignoring case) are left untouched, and nothing happens before the runner exists.
    /// </summary>
    public void EnrichScheduleTriggeredTodayHints(IEnumerable<BroadcastTaskRecord> tasks)
    {
        if (_scheduleRunner == null)
            return;
        foreach (var task in tasks)
        {
            if (!string.Equals(task.Category, "scheduled", StringComparison.OrdinalIgnoreCase))
                continue;
            if (_scheduleRunner.HasTriggeredToday(task.Id))
                task.ScheduleTriggeredToday = true;
        }
    }
    public AllaDor.Contracts.Devices.IDeviceDiscoveryService DeviceDiscoveryService { get; private set; } = null!;
    public TerminalIdentityEnricher TerminalIdentityEnricher { get; private set; } = null!;
    public AllaDor.Contracts.Devices.ISylaraDeviceControlService DeviceControlService { get; private set; } = null!;
    public SipRegistrarCoordinator SipRegistrarCoordinator { get; private set; } = null!;
    public TerminalPresenceMonitor TerminalPresenceMonitor { get; private set; } = null!;
    public SipStartupReconciler SipStartupReconciler { get; private set; } = null!;
    public DiscoveredTerminalImporter DiscoveredTerminalImporter { get; private set; } = null!;
    public TerminalNewDeviceProvisioner TerminalNewDeviceProvisioner { get; private set; } = null!;
    public TerminalBatchOperations TerminalBatchOperations { get; private set; } = null!;
    public List<string> StartupWarnings { get; } = new();

    public void Initialize(
        string configPath,
        Action saveConfig,
        AppConfig? initialConfig = null,
        Contracts.Playback.BroadcastMulticastPlaybackOptions? multicastPlaybackOptions = null)
    {
        _configLoaded = false;
        // The wrapper reads _configLoaded at call time. Services that capture it now stay silent
        // until OnConfigLoaded and save normally afterward.
        _saveConfig = () =>
        {
            if (!_configLoaded)
                return;
            saveConfig();
        };

        ConfigStore = new ConfigStore(configPath);
        AppState = new AppState();
        // Assigned before any service whose lambdas read MulticastPlaybackOptions.DeliveryMode.
        MulticastPlaybackOptions = multicastPlaybackOptions ?? new();
        AppState.ReplaceConfig(initialConfig ?? new AppConfig());
        SourceService = new SourceService(AppState);
        TerminalService = new TerminalService(AppState);
        MulticastChannelService = new MulticastChannelService(AppState, () => MulticastPlaybackOptions.DeliveryMode);
        ZoneService = new ZoneService(AppState, MulticastChannelService);
        BroadcastTaskService = new BroadcastTaskService(AppState);
        // The migration results are ignored here because saving is still disabled; OnConfigLoaded
        // repeats the migrations and saves if they changed anything.
        BroadcastTaskMigration.MigrateLegacySchedules(AppState);
        BroadcastTaskMigration.MigrateMusicTasksToScheduled(AppState, BroadcastTaskService);
        MulticastChannelMigration.Migrate(AppState.Config, MulticastPlaybackOptions.DeliveryMode);
        ZoneMembershipMigration.SyncTerminalZoneMembership(AppState);
        ScheduleService = new ScheduleService(BroadcastTaskService);
        AlarmService = new AlarmService(AppState);
        InboundAudioHub = new SipInboundAudioHub();
        _sipBroadcastCaller = new SipBroadcastCaller(InboundAudioHub, null);
        SipBroadcastCaller = _sipBroadcastCaller;
        // Forward reference that breaks a construction cycle: the inbound call service needs the
        // coordinator, and the coordinator is built from that service. Lookups made before the
        // assignment below get null through the null-conditional operator.
        SipRegistrarCoordinator? sipCoordinator = null;
        InboundCallService = new SipInboundCallService(
            InboundAudioHub,
            () => TerminalService.GetAll(),
            () => _sipBroadcastCaller.HasActiveCalls,
            () => AppState.Config.SipServer.ResolveConsoleExtension(),
            extension => sipCoordinator?.Registrar.FindActiveRegistration(extension));
        sipCoordinator = new SipRegistrarCoordinator(
            new BuiltInSipServerService((SipInboundCallService)InboundCallService));
        SipRegistrarCoordinator = sipCoordinator;
        SipRegistrarCoordinator.Bind(AppState);
        _playbackService = new BroadcastPlaybackService(
            _sipBroadcastCaller,
            () => TerminalService.GetAll(),
            () => SipRegistrarCoordinator.Registrar.GetActiveRegistrations(),
            () => ZoneService.GetAll(),
            () => AppState.Config.MulticastChannels,
            MulticastPlaybackOptions);
        PlaybackService = _playbackService;
        _captureService = new CapturePlaybackService(
            _sipBroadcastCaller,
            InboundAudioHub,
            () => TerminalService.GetAll(),
            () => SipRegistrarCoordinator.Registrar.GetActiveRegistrations());
        CaptureService = _captureService;
        LoopbackRelay = new LoopbackRelayService(
            _sipBroadcastCaller,
            () => TerminalService.GetAll(),
            () => SipRegistrarCoordinator.Registrar.GetActiveRegistrations());
        DeviceControlService = new SylaraDeviceControlService();
        // Placed after PlaybackService, CaptureService and LoopbackRelay are assigned, which the
        // pipeline requires.
        InitializeBroadcastPipeline(_saveConfig);
        DeviceDiscoveryService = new AllaDor.Device.SylaraDeviceDiscoveryService();
        TerminalIdentityEnricher = new TerminalIdentityEnricher(DeviceDiscoveryService, TerminalService, _saveConfig);
        TerminalPresenceMonitor = new TerminalPresenceMonitor(
            TerminalService,
            SipRegistrarCoordinator,
            _saveConfig);
        SipStartupReconciler = new SipStartupReconciler(
            TerminalService,
            SipRegistrarCoordinator,
            () => AppState.Config.SipServer,
            _saveConfig);
        TerminalBatchOperations = new TerminalBatchOperations(
            DeviceControlService,
            TerminalService,
            SipRegistrarCoordinator,
            () => AppState.Config.SipServer,
            _saveConfig);
        // Given the gated wrapper, so multicast changes persist only once a config is loaded.
        _playbackService.ConfigureMulticastPersistence(_saveConfig);
        TerminalNewDeviceProvisioner = new TerminalNewDeviceProvisioner(
            TerminalIdentityEnricher,
            TerminalBatchOperations,
            DeviceControlService,
            TerminalService,
            () => AppState.Config.SipServer,
            _saveConfig);
        DiscoveredTerminalImporter = new DiscoveredTerminalImporter(
            TerminalService,
            DeviceControlService,
            TerminalNewDeviceProvisioner,
            _saveConfig,
            SipRegistrarCoordinator);
        // Reflects any SIP start error from binding the coordinator during construction.
        CollectStartupWarnings();
    }

    public RenlelinApplicationHost()
    {
    }

    /// <summary>
    /// The schedule runner goes first. Playback, capture and loopback are disposed before the SIP
    /// caller they were built on, and the registrar coordinator is disposed last.
    /// </summary>
    public void Dispose()
    {
        _scheduleRunner?.Dispose();
        _captureService?.Dispose();
        (LoopbackRelay as IDisposable)?.Dispose();
        _playbackService?.Dispose();
        _sipBroadcastCaller?.Dispose();
        SipStartupReconciler?.Stop();
        TerminalPresenceMonitor?.Dispose();
        SipRegistrarCoordinator?.Dispose();
        // Writes through ConfigStore directly rather than the saveConfig callback, and only when a
        // loaded config exists to overwrite the stored one.
        if (_configLoaded)
            ConfigStore.Save(AppState.Config);
    }

    /// <summary>
    /// No-op until Initialize replaces it with the gated wrapper.
    /// </summary>
    private Action _saveConfig = () => { };

    public Contracts.Playback.BroadcastMulticastPlaybackOptions MulticastPlaybackOptions { get; private set; } = new();
}
