using AllaDor.Contracts.Logging;

namespace AllaDor.Device.Http;

/// <summary>设备 Web/HTTP 交互日志（分类 Device）。</summary>
public static class SylaraDeviceWebLogger
{
    private const string Category = "Device";

    public static void Info(string message) => RenlelinFileLog.Info(Category, message);

    public static void Warn(string message) => RenlelinFileLog.Warn(Category, message);

    /// <summary>把响应体压成单行并截断，便于写日志。</summary>
    public static string TrimBody(string body, int max)
    {
        var oneLine = string.Join(' ', (body ?? string.Empty).Split(['\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries)).Trim();
        return SylaraHttpHelper.Trim(oneLine, max);
    }
}
