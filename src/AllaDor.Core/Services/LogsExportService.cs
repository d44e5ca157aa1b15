/*
 * Packs the files directly inside the log directory into an in-memory zip and returns its bytes
 * with a timestamped file name. Export takes the directory from the log file's path and passes it
 * to ExportFromDirectory.
 */
using AllaDor.Contracts.Logging;
using System.IO.Compression;

namespace AllaDor.Core.Services;

/// <summary>将日志目录下的文件打包为内存 zip。</summary>
public sealed class LogsExportService
{
    public (byte[] Content, string FileName) Export()
    {
        var directory = Path.GetDirectoryName(RenlelinFileLog.LogPath);
        if (string.IsNullOrWhiteSpace(directory))
            throw new InvalidOperationException("日志目录无效。");

        return ExportFromDirectory(directory);
    }

    public (byte[] Content, string FileName) ExportFromDirectory(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
            throw new InvalidOperationException("日志目录无效。");

        var fullDirectory = Path.GetFullPath(directory.Trim());
        if (!Directory.Exists(fullDirectory))
            throw new InvalidOperationException("暂无日志可导出。");

        var files = Directory.GetFiles(fullDirectory);
        if (files.Length == 0)
            throw new InvalidOperationException("暂无日志可导出。");

        using var buffer = new MemoryStream();
        var added = 0;
        // leaveOpen keeps the buffer usable after the archive is disposed. Disposing the archive
        // is what writes the zip's central directory, so ToArray must come after this block.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var path in files)
            {
                if (TryAddFile(zip, path))
                    added++;
            }
        }

        // If every file was skipped as unreadable, the export fails the same way as an empty
        // directory.
        if (added == 0)
            throw new InvalidOperationException("暂无日志可导出。");

        var fileName = $"renlelin-logs-{DateTime.Now:yyyyMMdd-HHmmss}.zip";
        return (buffer.ToArray(), fileName);
    }

    private static bool TryAddFile(ZipArchive zip, string path)
    {
        try
        {
            // Sharing read, write and delete lets files still held open by the running logger be
            // copied.
            using var source = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            using var target = zip.CreateEntry(Path.GetFileName(path), CompressionLevel.Optimal).Open();
            source.CopyTo(target);
            return true;
        }
        catch (IOException)
        {
            // Files that cannot be opened or read are skipped; any other exception propagates.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }
}
