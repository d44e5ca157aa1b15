/*
 * Process-wide preferred local IP kept in a volatile field, so reads on any thread see the latest
 * value set; input is trimmed and null becomes empty.
 */
namespace AllaDor.Contracts.Network;

/// <summary>运营方选定的业务网卡 IPv4（发现、SIP、广播共用）；未选择时为空串。</summary>
public static class PlatformNetworkPreference
{
    private static volatile string _preferredLocalIp = string.Empty;

    public static string PreferredLocalIp => _preferredLocalIp;

    public static void SetPreferredLocalIp(string? localIp)
    {
        _preferredLocalIp = (localIp ?? string.Empty).Trim();
    }
}
