/*
 * Builds string keys for an icon cache so that files sharing an icon share one key.
 */
using System.IO;

namespace DalmeTia.Infrastructure.Services;

/// <summary>
/// 检视器文件列表图标缓存键。同一扩展名若图标相同可复用；
/// .lnk、.url、.exe、.ico 等图标可能按文件不同，改为按完整路径区分。
/// </summary>
public static class FileIconCacheKey
{
    /// <summary>文件夹类条目统一占位。</summary>
    public const string FolderKey = "__folder__";

    /// <summary>无扩展名文件统一占位。</summary>
    public const string NoExtensionKey = "__noext__";

    /// <summary>图标可能按实例不同，不能只按扩展名复用。</summary>
    private static readonly HashSet<string> PerFileIconExtensions = new(StringComparer.Ordinal)
    {
        ".lnk",
        ".url",
        ".exe",
        ".ico",
        ".scr",
        ".cpl",
        ".appref-ms"
    };

    public static string ForFile(string path)
    {
        // 驱动器根目录按根路径单独缓存。
        var root = Path.GetPathRoot(path);
        // A path equal to its own root, such as C:\, gets the key "drive:c:\".
        if (!string.IsNullOrEmpty(root) && string.Equals(root, path, StringComparison.OrdinalIgnoreCase))
        {
            return "drive:" + root.ToLowerInvariant();
        }

        var extension = Path.GetExtension(path);
        if (string.IsNullOrEmpty(extension))
        {
            return NoExtensionKey;
        }

        // Lowercasing first makes both the ordinal set lookup and the returned key
        // case-insensitive: .TXT and .txt both give ".txt".
        var normalizedExtension = extension.ToLowerInvariant();
        if (!PerFileIconExtensions.Contains(normalizedExtension))
        {
            return normalizedExtension;
        }

        // Listed extensions are keyed on the whole lowercased path, so two .lnk files get separate
        // entries.
        return "file:" + path.ToLowerInvariant();
    }
}
