/*
 * Implements the device control interface for these terminals by passing each call to static
 * helpers in the HTTP layer, with no state of its own. Most methods forward their arguments
 * unchanged. ApplyStaticNetworkAsync also decides whether the connection is expected to drop, and
 * GetSipRegistrationStatusAsync reads the SIP lines and converts them to status entries.
 */
using AllaDor.Contracts.Devices;
using AllaDor.Device.Http;

namespace AllaDor.Device.Control;

/// <summary>Sylara 终端 HTTP 控制：无状态，逐项转交 AllaDor.Device.Http 下的各接口。</summary>
public sealed class SylaraDeviceControlService : ISylaraDeviceControlService
{
    /// <summary>
    /// Level and percent go to separate helpers; no range check happens in this class.
    /// </summary>
    public Task<DeviceCommandResult> SetHandFreeVolumeLevelAsync(string ip, DeviceCredentials credentials, int level, CancellationToken cancellationToken) =>
        SylaraVolumeOperations.SetHandFreeLevelAsync(ip, credentials, level, cancellationToken);

    public Task<DeviceCommandResult> SetVolumeAsync(string ip, DeviceCredentials credentials, int volumePercent, CancellationToken cancellationToken) =>
        SylaraVolumeOperations.SetVolumeAsync(ip, credentials, volumePercent, cancellationToken);

    /// <summary>
    /// Online checks go through the web operations helper with the terminal's stored credentials.
    /// </summary>
    public Task<DeviceOnlineCheckResult> CheckOnlineAsync(string ip, DeviceCredentials credentials, CancellationToken cancellationToken) =>
        SylaraDeviceWebOperations.CheckOnlineAsync(ip, credentials, cancellationToken);

    public Task<DeviceCommandResult> ApplyStaticNetworkAsync(
        string ip,
        DeviceCredentials credentials,
        string newIp,
        string subnetMask,
        string gateway,
        string primaryDns,
        string secondaryDns,
        CancellationToken cancellationToken) =>
        SylaraNetworkOperations.ApplyStaticNetworkAsync(
            ip,
            credentials,
            newIp,
            subnetMask,
            gateway,
            primaryDns,
            secondaryDns,
            expectConnectionDrop: !string.Equals(ip.Trim(), newIp.Trim(), StringComparison.OrdinalIgnoreCase),
            cancellationToken);

    public Task<DeviceCommandResult> ConvertDhcpLeaseToStaticAsync(string ip, DeviceCredentials credentials, CancellationToken cancellationToken) =>
        SylaraDeviceWebOperations.ConvertDhcpLeaseToStaticAsync(ip, credentials, cancellationToken);

    /// <summary>
    /// Reboot and factory reset both use the command API helper; FactoryResetAsync maps to its
    /// ResetAsync.
    /// </summary>
    public Task<DeviceCommandResult> RebootAsync(string ip, DeviceCredentials credentials, CancellationToken cancellationToken) =>
        SylaraDeviceCommandApi.RebootAsync(ip, credentials, cancellationToken);

    public Task<DeviceCommandResult> FactoryResetAsync(string ip, DeviceCredentials credentials, CancellationToken cancellationToken) =>
        SylaraDeviceCommandApi.ResetAsync(ip, credentials, cancellationToken);

    public Task<DeviceCommandResult> ChangeWebPasswordAsync(string ip, DeviceCredentials credentials, string newPassword, CancellationToken cancellationToken) =>
        SylaraDeviceWebOperations.ChangeWebPasswordAsync(ip, credentials, newPassword, cancellationToken);

    public Task<DeviceCommandResult> UpgradeFirmwareAsync(string ip, DeviceCredentials credentials, string firmwarePath, CancellationToken cancellationToken) =>
        SylaraDeviceWebOperations.UpgradeFirmwareAsync(ip, credentials, firmwarePath, cancellationToken);

    /// <summary>
    /// Configuring SIP sets one line registration; LinesToDisable, filled in by the caller, travels
    /// inside the registration.
    /// </summary>
    public Task<DeviceCommandResult> ConfigureSipAsync(string ip, DeviceCredentials credentials, SipLineRegistration registration, CancellationToken cancellationToken) =>
        SylaraSipConfigApi.SetRegistrationAsync(ip, credentials, registration, cancellationToken);

    /// <summary>
    /// Only the listed line indexes are cleared; TerminalBatchOperations passes a single index when
    /// deleting.
    /// </summary>
    public Task<DeviceCommandResult> ClearSipLinesAsync(string ip, DeviceCredentials credentials, IReadOnlyList<int> lineIndexes, CancellationToken cancellationToken) =>
        SylaraSipConfigApi.ClearLinesAsync(ip, credentials, lineIndexes, cancellationToken);

    /// <summary>
    /// Two steps in the same helper class: the configured lines are read, then ToRegistrationStatus
    /// turns the result into status entries.
    /// </summary>
    public async Task<IReadOnlyList<SipLineRegistrationStatus>> GetSipRegistrationStatusAsync(string ip, DeviceCredentials credentials, CancellationToken cancellationToken)
    {
        var read = await SylaraSipConfigApi.GetLinesAsync(ip, credentials, cancellationToken).ConfigureAwait(false);
        return SylaraSipConfigApi.ToRegistrationStatus(read);
    }

    /// <summary>
    /// Login verification forwards to the web operations helper, like the online check and password
    /// change.
    /// </summary>
    public Task<DeviceCommandResult> VerifyWebLoginAsync(string ip, DeviceCredentials credentials, CancellationToken cancellationToken) =>
        SylaraDeviceWebOperations.VerifyWebLoginAsync(ip, credentials, cancellationToken);
}
