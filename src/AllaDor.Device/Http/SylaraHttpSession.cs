namespace AllaDor.Device.Http;

/// <summary>已带认证头的设备 Web 会话（fdms-main 接口用）。</summary>
internal sealed record SylaraHttpSession(Uri BaseUri, HttpClient Client);
