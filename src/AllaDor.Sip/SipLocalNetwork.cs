/*
 * Lists and validates this machine's IPv4 addresses on interfaces that are up. ResolvePrimaryIPv4
 * returns the configured preferred address only if it currently sits on such an interface,
 * otherwise null. ListLocalIpv4Addresses returns a de-duplicated, sorted list that skips loopback
 * and tunnel adapters.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using AllaDor.Contracts.Network;

namespace AllaDor.Sip;

/// <summary>
/// 枚举 / 校验本机 IPv4。
/// </summary>
public static class SipLocalNetwork
{
    /// <summary>首选的本机 IPv4（须存在于系统网卡）。不做自动挑选。</summary>
    public static string? ResolvePrimaryIPv4()
    {
        var preferred = PlatformNetworkPreference.PreferredLocalIp;
        // Returns null both when no preference is set and when the preferred address is absent
        // from every up interface.
        return IsPresentLocalIpv4(preferred) ? preferred : null;
    }

    public static IReadOnlyList<string> ListLocalIpv4Addresses()
    {
        return EnumerateLocalIpv4()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(ip => ip, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>目标 IPv4 是否为本机活跃网卡上的单播地址。</summary>
    public static bool IsPresentLocalIpv4(string? ip)
    {
        if (string.IsNullOrWhiteSpace(ip) || !IPAddress.TryParse(ip.Trim(), out var address))
            return false;
        // IPv6 and loopback addresses are always rejected.
        if (address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(address))
            return false;

        // Unlike the enumeration below, tunnel adapters are not skipped here, so an address on one
        // validates but is never listed.
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up)
                continue;
            foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.Equals(address))
                    return true;
            }
        }

        return false;
    }

    private static IEnumerable<string> EnumerateLocalIpv4()
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up)
                continue;
            if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                continue;

            foreach (var address in nic.GetIPProperties().UnicastAddresses)
            {
                if (address.Address.AddressFamily != AddressFamily.InterNetwork)
                    continue;
                if (IPAddress.IsLoopback(address.Address))
                    continue;

                yield return address.Address.ToString();
            }
        }
    }
}
