/*
 * Reports and changes the SIP server settings under api/sip. Get combines the stored SipServer
 * settings with the live state read from the registrar coordinator. Update first cleans up the
 * request body. Inside ConfigPersistence.Run it keeps a copy of the old settings, swaps in the new
 * ones and re-applies the project password to the terminals. It then has the coordinator apply the
 * settings, schedules a push to terminals from the old and new settings, and answers with a fresh
 * Get.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using AllaDor.Api.Common;
using AllaDor.Api.Services;
using AllaDor.Contracts.Models;
using AllaDor.Contracts.Sip;
using AllaDor.Core.Services;

namespace AllaDor.Api.Controllers;

public sealed class SipStatusDto
{
    public SipServerSettings Settings { get; set; } = new();

    public bool RegistrarRunning { get; set; }

    public int ListenPort { get; set; }

    public string EffectiveServerHost { get; set; } = string.Empty;

    /// <summary>内置服务器启动失败时的说明。</summary>
    public string? LastStartError { get; set; }

    public IReadOnlyList<SipActiveRegistration> ActiveRegistrations { get; set; } = Array.Empty<SipActiveRegistration>();
}

[ApiController]
[Route("api/sip")]
[Authorize]
public sealed class SipController : ControllerBase
{
    private readonly ConfigPersistence _persistence;
    private readonly SipRegistrarCoordinator _sip;
    private readonly TerminalBatchOperations _batchOps;

    public SipController(ConfigPersistence persistence, SipRegistrarCoordinator sip, TerminalBatchOperations batchOps)
    {
        _persistence = persistence;
        _sip = sip;
        _batchOps = batchOps;
    }

    [HttpGet]
    public ActionResult<ApiResponse<SipStatusDto>> Get()
    {
        var settings = _persistence.Config.SipServer;
        return Ok(ApiResponse<SipStatusDto>.Ok(new SipStatusDto
        {
            Settings = settings,
            RegistrarRunning = _sip.Registrar.IsRunning,
            ListenPort = _sip.Registrar.ListenPort,
            EffectiveServerHost = _sip.GetEffectiveServerHost(),
            LastStartError = _sip.LastStartError,
            ActiveRegistrations = _sip.Registrar.GetActiveRegistrations()
        }));
    }

    [HttpPut]
    public ActionResult<ApiResponse<SipStatusDto>> Update([FromBody] SipServerSettings settings)
    {
        // A null password becomes empty and a blank console extension becomes "0", so neither
        // value is null when it is stored or compared.
        settings.DefaultSipPassword = settings.DefaultSipPassword?.Trim() ?? string.Empty;
        settings.ConsoleExtension = string.IsNullOrWhiteSpace(settings.ConsoleExtension)
            ? "0"
            : settings.ConsoleExtension.Trim();
        // The variable is declared outside the lambda so the copy taken inside Run can be used
        // afterwards. The copy has to be made before cfg.SipServer is replaced, because after that
        // the old settings are no longer reachable through cfg.
        var previous = new SipServerSettings();
        _persistence.Run(cfg =>
        {
            previous = CloneSipSettings(cfg.SipServer);
            cfg.SipServer = settings;
            SipCredentialProvisioner.ApplyProjectPassword(cfg.Terminals, settings.DefaultSipPassword);
        });
        _sip.ApplySettings();
        _batchOps.ScheduleSipPushAfterServerSettingsChanged(previous, settings);
        // Calling Get returns the registrar state after ApplySettings has run, not just the
        // request body sent back.
        return Get();
    }

    /// <summary>
    /// Builds a new object field by field, so the previous snapshot is separate from the config
    /// object that gets replaced. That snapshot is what ScheduleSipPushAfterServerSettingsChanged
    /// compares against.
    /// </summary>
    private static SipServerSettings CloneSipSettings(SipServerSettings source) =>
        new()
        {
            UseBuiltInServer = source.UseBuiltInServer,
            AutoStart = source.AutoStart,
            AutoProvisionCredentials = source.AutoProvisionCredentials,
            ExtensionNumberStart = source.ExtensionNumberStart,
            AutoPasswordLength = source.AutoPasswordLength,
            DefaultSipPassword = source.DefaultSipPassword,
            ServerHost = source.ServerHost,
            ServerPort = source.ServerPort,
            ListenPort = source.ListenPort,
            RegisterTtlSeconds = source.RegisterTtlSeconds,
            DisplayName = source.DisplayName,
            SipName = source.SipName,
            Realm = source.Realm,
            ConsoleExtension = source.ConsoleExtension
        };
}
