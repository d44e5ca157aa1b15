/*
 * Recognizes task source ids that point at a music library instead of a single source.
 */
namespace AllaDor.Contracts.Models;

/// <summary>音乐库作为任务音源时的 SourceId 形式："folder:{音乐库 Id}"。</summary>
public static class MusicLibrarySourceIds
{
    public const string FolderPrefix = "folder:";

    /// <summary>
    /// Trims, matches the prefix case-insensitively, then trims the rest: " Folder: abc " gives abc
    /// and true, "folder:" gives an empty id and false, and null gives false.
    /// </summary>
    public static bool TryParseFolderId(string? sourceId, out string folderId)
    {
        folderId = string.Empty;
        var text = sourceId?.Trim();
        if (text is null || !text.StartsWith(FolderPrefix, StringComparison.OrdinalIgnoreCase))
            return false;

        folderId = text[FolderPrefix.Length..].Trim();
        return folderId.Length > 0;
    }
}
