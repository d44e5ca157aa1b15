using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace AllaDor.Device.Discovery;

/// <summary>
/// 在本机监听 HTTP（固定端口 3000），供 Sylara 通过 PNP 广告拉取 DeviceManager 扫描配置。
/// </summary>
internal sealed class DeviceManagerScanConfigHost : IAsyncDisposable
{
    internal const int HttpPort = 3000;

    private readonly TcpListener _listener;
    private readonly string _configPath;
    private readonly string _pnpIp;
    private readonly int _pnpPort;
    private Task? _acceptLoop;
    private volatile bool _disposed;

    internal DeviceManagerScanConfigHost(string localIp, string pnpIp, int pnpPort)
    {
        var version = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
        _configPath = $"/{version}/scan.cfg";
        _pnpIp = pnpIp;
        _pnpPort = pnpPort;
        _listener = new TcpListener(IPAddress.Parse(localIp), HttpPort);
    }

    internal string ConfigUrl(string localIp) => $"http://{localIp}:{HttpPort}{_configPath}";

    internal void Start()
    {
        try
        {
            _listener.Start();
        }
        catch (SocketException ex)
        {
            throw new InvalidOperationException(BuildStartFailureMessage(ex), ex);
        }

        _acceptLoop = Task.Run(AcceptLoopAsync);
    }

    private static string BuildStartFailureMessage(SocketException ex)
    {
        var code = ex.SocketErrorCode;
        if (code == SocketError.AddressAlreadyInUse || code == SocketError.AddressNotAvailable)
        {
            return
                $"扫描配置 HTTP 端口 {HttpPort} 启动失败，请关闭 DeviceManager 或其他占用该端口的程序后重试。";
        }

        return $"扫描配置 HTTP 端口 {HttpPort} 启动失败（{ex.SocketErrorCode}），请检查本机网卡 IP 与防火墙设置。";
    }

    private async Task AcceptLoopAsync()
    {
        while (!_disposed)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false);
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (SocketException)
            {
                break;
            }

            _ = Task.Run(() => HandleClientAsync(client));
        }
    }

    private async Task HandleClientAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                await using var stream = client.GetStream();
                var path = await ReadRequestPathAsync(stream).ConfigureAwait(false);
                if (!path.Equals(_configPath, StringComparison.OrdinalIgnoreCase))
                {
                    await WriteHttpResponseAsync(stream, 404, ReadOnlyMemory<byte>.Empty).ConfigureAwait(false);
                    return;
                }

                var body = Encoding.UTF8.GetBytes(BuildScanConfigBody(_pnpIp, _pnpPort));
                await WriteHttpResponseAsync(stream, 200, body).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // 客户端断开或非法请求，忽略
            }
        }
    }

    private static async Task<string> ReadRequestPathAsync(NetworkStream stream)
    {
        var buffer = new byte[2048];
        var total = 0;
        while (total < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(total)).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            total += read;
            if (total >= 4 && buffer.AsSpan(0, total).IndexOf("\r\n\r\n"u8) >= 0)
            {
                break;
            }
        }

        var firstLineEnd = buffer.AsSpan(0, total).IndexOf((byte)'\n');
        if (firstLineEnd < 0)
        {
            return string.Empty;
        }

        var firstLine = Encoding.ASCII.GetString(buffer, 0, firstLineEnd).TrimEnd('\r');
        var parts = firstLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2 ? parts[1] : string.Empty;
    }

    private static async Task WriteHttpResponseAsync(NetworkStream stream, int statusCode, ReadOnlyMemory<byte> body)
    {
        var reason = statusCode == 200 ? "OK" : "Not Found";
        var date = DateTime.UtcNow.ToString("R", CultureInfo.InvariantCulture);
        var header =
            $"HTTP/1.1 {statusCode} {reason}\r\n" +
            $"Date: {date}\r\n" +
            "Connection: keep-alive\r\nKeep-Alive: timeout=5\r\n" +
            $"Content-Length: {body.Length}\r\n" +
            "\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(header)).ConfigureAwait(false);
        if (!body.IsEmpty)
        {
            await stream.WriteAsync(body).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// 生成含 PNP IP/Port 的扫描配置；Version 后缀为时间戳风格的大数值。
    /// </summary>
    private static string BuildScanConfigBody(string pnpIp, int pnpPort)
    {
        return
            $"<<VOIP CONFIG FILE>>Version:2.000{BuildVoipConfigVersionSuffix()}\n" +
            "            <AUTOUPDATE CONFIG MODULE>\n" +
            "            Download CommonConf:0\n" +
            $"            PNP IP             :{pnpIp}\n" +
            $"            PNP Port           :{pnpPort}\n" +
            "            PNP Enable         :1\n" +
            "            <TR069 CONFIG MODULE>\n" +
            "            Periodix Interval  :53740\n" +
            "            <<END OF FILE>>";
    }

    private static long BuildVoipConfigVersionSuffix()
    {
        var ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return ms * 100L + Random.Shared.Next(10, 99);
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        try
        {
            _listener.Stop();
        }
        catch (Exception)
        {
        }

        if (_acceptLoop is not null)
        {
            try
            {
                await _acceptLoop.ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Stop 会打断 AcceptTcpClientAsync，属预期
            }
        }
    }
}
