/*
 * Contract for HTTP control of a terminal: every call takes the device IP, its web credentials and
 * a cancellation token, and all but two return a DeviceCommandResult; the online check and the SIP
 * status read return their own shapes.
 */
namespace AllaDor.Contracts.Devices;

/// <summary>Sylara 终端 HTTP 控制（音量、重启、网络、SIP、改密、升级）。</summary>
public interface ISylaraDeviceControlService
{
    /// <summary>
    /// Takes a level, whereas SetVolumeAsync takes a percentage; Terminal.Volume documents 1 to 9
    /// as hands-free levels and other values as 0 to 100 percent.
    /// </summary>
    Task<DeviceCommandResult> SetHandFreeVolumeLevelAsync(string ip, DeviceCredentials credentials, int level, CancellationToken cancellationToken);

    Task<DeviceCommandResult> SetVolumeAsync(string ip, DeviceCredentials credentials, int volumePercent, CancellationToken cancellationToken);

    Task<DeviceOnlineCheckResult> CheckOnlineAsync(string ip, DeviceCredentials credentials, CancellationToken cancellationToken);

    /// <summary>
    /// Gives the device the static address newIp with the given mask, gateway and DNS servers; ip
    /// is the address it is reached at for this call.
    /// </summary>
    Task<DeviceCommandResult> ApplyStaticNetworkAsync(
        string ip,
        DeviceCredentials credentials,
        string newIp,
        string subnetMask,
        string gateway,
        string primaryDns,
        string secondaryDns,
        CancellationToken cancellationToken);

    /// <summary>把设备当前 DHCP 租约地址固定为静态 IP。</summary>
    Task<DeviceCommandResult> ConvertDhcpLeaseToStaticAsync(string ip, DeviceCredentials credentials, CancellationToken cancellationToken);

    Task<DeviceCommandResult> RebootAsync(string ip, DeviceCredentials credentials, CancellationToken cancellationToken);

    Task<DeviceCommandResult> FactoryResetAsync(string ip, DeviceCredentials credentials, CancellationToken cancellationToken);

    /// <summary>
    /// credentials log in with the current password; newPassword is the one to set.
    /// </summary>
    Task<DeviceCommandResult> ChangeWebPasswordAsync(string ip, DeviceCredentials credentials, string newPassword, CancellationToken cancellationToken);

    /// <summary>
    /// firmwarePath names the firmware image file on the platform side.
    /// </summary>
    Task<DeviceCommandResult> UpgradeFirmwareAsync(string ip, DeviceCredentials credentials, string firmwarePath, CancellationToken cancellationToken);

    /// <summary>
    /// Writes one line's registration; SipLineRegistration.LinesToDisable names other lines whose
    /// registration is turned off in the same request.
    /// </summary>
    Task<DeviceCommandResult> ConfigureSipAsync(string ip, DeviceCredentials credentials, SipLineRegistration registration, CancellationToken cancellationToken);

    /// <summary>关闭并清空设备上的 SIP 线路（删除设备时清除平台下发的分机）。</summary>
    Task<DeviceCommandResult> ClearSipLinesAsync(string ip, DeviceCredentials credentials, IReadOnlyList<int> lineIndexes, CancellationToken cancellationToken);

    /// <summary>
    /// Returns one status per line read; a RegisterCode of -1 marks a line whose state could not be
    /// read.
    /// </summary>
    Task<IReadOnlyList<SipLineRegistrationStatus>> GetSipRegistrationStatusAsync(string ip, DeviceCredentials credentials, CancellationToken cancellationToken);

    /// <summary>
    /// Checks whether the given credentials are accepted by the device's web login.
    /// </summary>
    Task<DeviceCommandResult> VerifyWebLoginAsync(string ip, DeviceCredentials credentials, CancellationToken cancellationToken);
}
