/*
 * Flags adapters to skip, first by interface type and then by name keywords.
 */
namespace AllaDor.Contracts.Network;

/// <summary>识别虚拟/隧道/回环等不接设备的网卡。</summary>
public static class LocalNetworkNicPolicy
{
    private static readonly string[] IgnoredNameKeywords =
    [
        "virtual", "vmware", "vmnet", "virtualbox", "vbox", "hyper-v", "vethernet", "docker", "veth", "br-",
        "wsl", "loopback", "bluetooth", "tap", "tun", "zerotier", "tailscale", "npcap", "vpn", "pseudo"
    ];

    public static bool IsLikelyVirtualOrIgnored(string interfaceName, string interfaceType)
    {
        // Type strings are compared exactly, including case.
        if (interfaceType is "Loopback" or "Tunnel" or "Ppp")
        {
            return true;
        }

        var name = interfaceName ?? string.Empty;
        // Name checks are case-insensitive substring matches, so short keywords such as tap, tun
        // or br- hit any name that contains them, while lo must match the whole name.
        return name.Equals("lo", StringComparison.OrdinalIgnoreCase)
               || IgnoredNameKeywords.Any(k => name.Contains(k, StringComparison.OrdinalIgnoreCase));
    }
}
