namespace DalmeTia.Core.Storage;

/// <summary>缓存目录中由本程序自己生成的文件的命名规则；清理缓存时只删除这些文件。</summary>
public static class CacheLayout
{
    /// <summary>缩略图文件：32 个大写十六进制字符加 ".png"。</summary>
    public static bool IsManagedThumbnailFile(string fileName)
    {
        const string suffix = ".png";
        if (fileName.Length != 32 + suffix.Length || !fileName.EndsWith(suffix, StringComparison.Ordinal))
        {
            return false;
        }

        return fileName.AsSpan(0, 32).IndexOfAnyExcept("0123456789ABCDEF") < 0;
    }
}
