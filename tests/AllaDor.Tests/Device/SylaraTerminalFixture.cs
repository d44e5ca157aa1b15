using System.Net;
using System.Net.Sockets;
using AllaDor.Contracts.Devices;
using SylaraTerminal;

namespace AllaDor.Tests.Device;

/// <summary>在指定回环地址上起一台 Sylara 替身终端（HTTP 端口取空闲端口）。</summary>
internal static class SylaraTerminalFixture
{
    /// <summary>替身测试串行执行：改 IP 只等 150ms 回包，并行抢占 CPU 时替身可能来不及读完请求。</summary>
    internal const string Collection = "SylaraTerminal";

    internal static (SylaraTerminalHost Terminal, DeviceCredentials Credentials) Start(string ip, bool discoveryPorts)
    {
        var options = new TerminalOptions
        {
            Ip = ip,
            HttpPort = FreeTcpPort(ip),
            SipPort = discoveryPorts ? 5060 : 0,
            DiscoveryPort = discoveryPorts ? 8002 : 0,
            Model = "A201",
            Mac = "0C:38:3E:AA:00:02",
            Version = "2.1.7"
        };
        var terminal = new SylaraTerminalHost(options);
        terminal.Start();
        return (terminal, new DeviceCredentials { Username = "admin", Password = "admin", HttpPort = options.HttpPort });
    }

    internal static int FreeTcpPort(string ip)
    {
        var listener = new TcpListener(IPAddress.Parse(ip), 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
