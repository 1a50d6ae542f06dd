/*
 * Naming rules that mark which files in the cache folders this program produced, so a cleanup can
 * test each file name and leave any other file alone.
 */
namespace DalmeTia.Core.Storage;

/// <summary>缓存目录中由本程序自己生成的文件的命名规则；清理缓存时只删除这些文件。</summary>
public static class CacheLayout
{
    /// <summary>缩略图子目录。</summary>
    public const string ThumbnailFolder = "thumbnails";

    /// <summary>文件夹大小缓存子目录。</summary>
    public const string FolderSizeFolder = "folder-size";

    /// <summary>复制引擎临时列表子目录。</summary>
    public const string CopyEngineFolder = "copy-engine";

    /// <summary>文件夹大小缓存文件。</summary>
    public const string FolderSizeFileName = "folder-sizes.json";

    /// <summary>缩略图文件：32 个大写十六进制字符加 ".png"。</summary>
    public static bool IsManagedThumbnailFile(string fileName)
    {
        const string suffix = ".png";
        // The name must be exactly 36 characters, 32 plus ".png"; for example
        // "0123456789ABCDEF0123456789ABCDEF.png" passes this check.
        if (fileName.Length != 32 + suffix.Length || !fileName.EndsWith(suffix, StringComparison.Ordinal))
        {
            return false;
        }

        // IndexOfAnyExcept returns -1 only when every one of the 32 characters is a digit or an
        // uppercase A to F, so a lowercase hex name fails.
        return fileName.AsSpan(0, 32).IndexOfAnyExcept("0123456789ABCDEF") < 0;
    }

    /// <summary>复制引擎临时列表："dalmetia-teracopy-" 或 "dalmetia-fastcopy-" 开头的 .txt。</summary>
    public static bool IsManagedCopyEngineList(string fileName) =>
        (fileName.StartsWith("dalmetia-teracopy-", StringComparison.OrdinalIgnoreCase)
            || fileName.StartsWith("dalmetia-fastcopy-", StringComparison.OrdinalIgnoreCase))
        && fileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);
}
