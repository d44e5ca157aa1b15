namespace AllaDor.Device.Http;

/// <summary>device_info 读回的网络参数。</summary>
internal sealed record SylaraDeviceNetworkInfo(
    string NetworkType,
    string IpAddress,
    string SubnetMask,
    string Gateway,
    string Dns1,
    string Dns2);
