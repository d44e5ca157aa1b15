/*
 * Chooses the log directory: a logs folder under the content root in development, otherwise a
 * fixed subfolder of the local application data folder, falling back to the content root when that
 * folder path comes back empty.
 */
namespace AllaDor.Contracts.Logging;

public static class RenlelinLogPaths
{
    /// <summary>开发环境写入内容根目录下 logs；发布环境写入 %LocalAppData%/RENLELIN/logs（与配置文件同目录）。</summary>
    public static string ResolveLogDirectory(string contentRoot, bool isDevelopment)
    {
        if (isDevelopment)
            return Path.Combine(contentRoot, "logs");

        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return string.IsNullOrWhiteSpace(appData)
            ? Path.Combine(contentRoot, "logs")
            : Path.Combine(appData, "RENLELIN", "logs");
    }
}
