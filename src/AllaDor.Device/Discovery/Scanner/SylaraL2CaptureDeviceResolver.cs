/*
 * Picks a SharpPcap live capture device for layer-2 discovery, along with the source MAC to send
 * from. Resolve tries the scanner's bind IP first, then each discovery interface's IP in listed
 * order, and finally the first usable device. A device is skipped when its name or description
 * contains "Loopback" or when it has no non-loopback IPv4 address. ResolveSourceMac uses the
 * device's own non-zero MAC, or else the MAC of the OS interface that is up and holds the bind IP.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using SharpPcap;
using SharpPcap.LibPcap;

namespace AllaDor.Device.Discovery;

/// <summary>
/// L2 专用路径：优先绑定 discovery 主网卡对应的 Npcap 设备，而非遍历所有虚拟适配器。
/// </summary>
internal static class SylaraL2CaptureDeviceResolver
{
    internal static LibPcapLiveDevice? Resolve(string? bindLocalIp)
    {
        // Refreshing re-enumerates the adapters before matching, so the list reflects the current
        // state.
        CaptureDeviceList.Instance.Refresh();
        var devices = CaptureDeviceList.Instance.OfType<LibPcapLiveDevice>().ToArray();
        // Returns null when pcap reports no live devices, and callers must handle that.
        if (devices.Length == 0)
        {
            return null;
        }

        var preferredIp = DiscoveryNetworkExtensions.ResolveScannerBindLocalIp(bindLocalIp);
        if (!string.IsNullOrWhiteSpace(preferredIp))
        {
            var matched = FindByIpv4(devices, preferredIp);
            if (matched is not null)
            {
                return matched;
            }
        }

        foreach (var nic in DiscoveryNetworkExtensions.ListInterfaces())
        {
            var matched = FindByIpv4(devices, nic.LocalIp);
            if (matched is not null)
            {
                return matched;
            }
        }

        // As a last resort this takes the first usable device, or null if none qualifies.
        return devices.FirstOrDefault(IsUsableDevice);
    }

    internal static PhysicalAddress ResolveSourceMac(LibPcapLiveDevice device, string? bindLocalIp)
    {
        var mac = device.MacAddress;
        // An all-zero MAC such as 00:00:00:00:00:00 is treated as missing.
        if (mac is not null && mac.GetAddressBytes().Any(b => b != 0))
        {
            return mac;
        }

        var preferredIp = DiscoveryNetworkExtensions.ResolveScannerBindLocalIp(bindLocalIp);
        if (!string.IsNullOrWhiteSpace(preferredIp))
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up)
                {
                    continue;
                }

                // Only IPv4 unicast addresses are compared, by their text form.
                if (nic.GetIPProperties().UnicastAddresses.Any(ua =>
                        ua.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                        && string.Equals(ua.Address.ToString(), preferredIp, StringComparison.OrdinalIgnoreCase)))
                {
                    return nic.GetPhysicalAddress();
                }
            }
        }

        // This can still be the all-zero device MAC, or PhysicalAddress.None when the device
        // reports none.
        return device.MacAddress ?? PhysicalAddress.None;
    }

    private static LibPcapLiveDevice? FindByIpv4(IEnumerable<LibPcapLiveDevice> devices, string localIp)
    {
        foreach (var device in devices)
        {
            if (!IsUsableDevice(device))
            {
                continue;
            }

            foreach (var address in device.Addresses)
            {
                if (address.Addr?.ipAddress?.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    continue;
                }

                if (string.Equals(address.Addr.ipAddress.ToString(), localIp.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return device;
                }
            }
        }

        return null;
    }

    private static bool IsUsableDevice(LibPcapLiveDevice device)
    {
        if (device.Name.Contains("Loopback", StringComparison.OrdinalIgnoreCase)
            || device.Description?.Contains("Loopback", StringComparison.OrdinalIgnoreCase) == true
            || device.Name.Contains("NPF_Loopback", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // IPv6-only adapters and adapters with only loopback IPv4 addresses are rejected.
        return device.Addresses.Any(address => address.Addr?.ipAddress is not null
            && address.Addr.ipAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
            && !System.Net.IPAddress.IsLoopback(address.Addr.ipAddress));
    }
}
