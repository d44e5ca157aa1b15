/*
 * Keeps a self-signed TLS certificate for LAN HTTPS on disk and returns it loaded. An existing PFX
 * is reused unless it expires within 30 days or a current IPv4 address is missing from its
 * recorded SAN list. Next to the PFX sits a sidecar file with the same name and a .san.txt
 * extension. It lists the IP addresses written into the certificate, one per line. Both the reuse
 * check and generation collect addresses the same way: enabled adapters that are not loopback or
 * tunnel, plus DNS lookups of the machine and host names.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace AllaDor.Api;

/// <summary>
/// 为局域网 HTTPS 生成并加载自签名证书；证书临近到期或本机 IPv4 不在 SAN 清单中时重新生成。
/// </summary>
public static class AutoLanCertificate
{
    /// <summary>Regenerate when remaining validity is within this window (days).</summary>
    private const int NotAfterSkewDays = 30;

    public static X509Certificate2 EnsureAndLoad(string pfxPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pfxPath);

        // A bare file name gives no directory, so CreateDirectory is skipped for it.
        var dir = Path.GetDirectoryName(pfxPath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // For auto-lan.pfx the sidecar is auto-lan.san.txt in the same folder.
        var sidecarPath = Path.ChangeExtension(pfxPath, ".san.txt");

        if (File.Exists(pfxPath))
        {
            // The PFX is loaded with an empty password, which matches the export further down.
            var existing = new X509Certificate2(pfxPath, string.Empty, X509KeyStorageFlags.DefaultKeySet);
            // Reuse needs more than 30 days of validity left, so a certificate that ends in 20
            // days is regenerated even though it is still valid.
            var notExpired = existing.NotAfter > DateTime.UtcNow.AddDays(NotAfterSkewDays);
            var sanMatches = SanSidecarMatchesCurrentIps(sidecarPath);
            if (notExpired && sanMatches)
                return existing;

            // The old certificate is disposed and its sidecar deleted before regeneration. If
            // generation then fails, the missing sidecar makes the next check fail again whenever
            // any address can be enumerated.
            existing.Dispose();
            TryDelete(sidecarPath);
        }

        using var rsa = RSA.Create(2048);
        var subject = new X500DistinguishedName("CN=RENLELIN Auto LAN");
        var request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Marks the certificate as not a CA, with digital signature and key encipherment as its
        // critical key usages.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, critical: true));
        request.CertificateExtensions.Add(
            new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, critical: true));
        request.CertificateExtensions.Add(
            new X509EnhancedKeyUsageExtension(
                new OidCollection
                {
                    new("1.3.6.1.5.5.7.3.1"),
                },
                false));

        // localhost and the machine name go in as DNS names and the collected IPv4 addresses as IP
        // entries. The same array is saved to the sidecar, so later checks compare against exactly
        // what the certificate holds.
        var sanBuilder = new SubjectAlternativeNameBuilder();
        sanBuilder.AddDnsName("localhost");
        var machineName = Environment.MachineName.Trim();
        if (!string.IsNullOrEmpty(machineName))
            sanBuilder.AddDnsName(machineName);

        var lanSanIps = CollectIpv4AddressesForSan().ToArray();
        foreach (var ip in lanSanIps)
            sanBuilder.AddIpAddress(ip);

        request.CertificateExtensions.Add(sanBuilder.Build(critical: false));

        // Starting a day early keeps the certificate valid for clients whose clocks run slightly
        // behind. With a ten-year end, the 30-day renewal window is only reached near the end of
        // that span.
        var notBefore = DateTimeOffset.UtcNow.AddDays(-1);
        var notAfter = DateTimeOffset.UtcNow.AddYears(10);
        using var certificate = request.CreateSelfSigned(notBefore, notAfter);
        var pfxBytes = certificate.Export(X509ContentType.Pfx, string.Empty);
        File.WriteAllBytes(pfxPath, pfxBytes);
        WriteSanSidecar(sidecarPath, lanSanIps);
        // The returned instance is rebuilt from the exported bytes because certificate is disposed
        // when the method returns.
        return new X509Certificate2(pfxBytes, string.Empty, X509KeyStorageFlags.DefaultKeySet);
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // Best-effort cleanup only.
        }
    }

    private static void WriteSanSidecar(string sidecarPath, IReadOnlyList<IPAddress> ips)
    {
        // Deduplicating and sorting ordinally writes the same file for the same address set.
        var lines = ips
            .Select(a => a.ToString())
            .Distinct(StringComparer.Ordinal)
            .OrderBy(s => s, StringComparer.Ordinal)
            .ToArray();
        File.WriteAllLines(sidecarPath, lines);
    }

    /// <summary>
    /// 当前各 IPv4 须已在 SAN 清单中；清单多出未来不再出现的地址不影响匹配（保持旧指纹不变）。
    /// 枚举不到任何地址时不视为「缺失」，避免无效刷新链。
    /// </summary>
    private static bool SanSidecarMatchesCurrentIps(string sidecarPath)
    {
        var current = CollectIpv4AddressesForSan()
            .Select(a => a.ToString())
            .ToHashSet(StringComparer.Ordinal);
        if (current.Count == 0)
            return true;
        // A missing, unreadable or empty sidecar counts as a mismatch and forces a new
        // certificate. Blank lines and lines starting with # are ignored.
        if (!File.Exists(sidecarPath))
            return false;
        HashSet<string> recorded;
        try
        {
            recorded = File.ReadAllLines(sidecarPath)
                .Select(static l => l.Trim())
                .Where(l => l.Length > 0 && !l.StartsWith('#'))
                .ToHashSet(StringComparer.Ordinal);
        }
        catch
        {
            return false;
        }

        if (recorded.Count == 0)
            return false;

        foreach (var ip in current)
        {
            if (!recorded.Contains(ip))
                return false;
        }

        return true;
    }

    private static IEnumerable<IPAddress> CollectIpv4AddressesForSan()
    {
        // The set keeps one copy of an address reported both by an adapter and by DNS.
        var set = new HashSet<IPAddress>(new IpAddressComparer());
        foreach (var ip in EnumerateLanIPv4())
            set.Add(ip);

        // Environment.MachineName and Dns.GetHostName are both resolved because the two names can
        // differ. A failed lookup only drops that name.
        AddResolvedHosts(Environment.MachineName, set);
        AddResolvedHosts(Dns.GetHostName(), set);
        return set;
    }

    /// <summary>已启用网卡上的 IPv4；跳过回环与隧道，使本机直接访问 LAN 地址时与 SAN 匹配。</summary>
    private static IEnumerable<IPAddress> EnumerateLanIPv4()
    {
        // The iterator is lazy, so adapters are read only when CollectIpv4AddressesForSan
        // enumerates it.
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up)
                continue;
            var type = nic.NetworkInterfaceType;
            if (type is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                continue;

            foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.AddressFamily != AddressFamily.InterNetwork)
                    continue;
                if (IPAddress.IsLoopback(unicast.Address))
                    continue;
                yield return unicast.Address;
            }
        }
    }

    private static void AddResolvedHosts(string host, HashSet<IPAddress> set)
    {
        if (string.IsNullOrWhiteSpace(host))
            return;

        try
        {
            foreach (var addr in Dns.GetHostAddresses(host))
            {
                if (addr.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(addr))
                    continue;
                set.Add(addr);
            }
        }
        catch
        {
            // DNS may be unavailable offline; skip this name.
        }
    }

    /// <summary>
    /// Equality and hashing defer to IPAddress itself, with nulls handled explicitly.
    /// </summary>
    private sealed class IpAddressComparer : IEqualityComparer<IPAddress>
    {
        public bool Equals(IPAddress? x, IPAddress? y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (x is null || y is null)
                return false;
            return x.Equals(y);
        }

        public int GetHashCode(IPAddress obj) => obj.GetHashCode();
    }
}
