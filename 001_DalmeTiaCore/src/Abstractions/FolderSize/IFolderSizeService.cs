namespace DalmeTia.Core.Abstractions.FolderSize;

/// <summary>
/// 文件夹大小服务接口（传统 2001-7：FolderSize.pas、FolderSizeUnit.pas、FolderSizeCache.pas）。
/// </summary>
public interface IFolderSizeService
{
    /// <summary>获取指定文件夹的缓存大小，未计算过时返回 null（传统 2001-7：FolderSizeMod.GetFolderSize）。</summary>
    long? GetCachedSize(string folderPath);
    /// <summary>计算指定父目录下一级子文件夹的大小（传统 2001-7：FolderSize.pas NewThread.Execute 的计算逻辑）。</summary>
    Task<IReadOnlyDictionary<string, long>> ComputeAsync(
        string parentPath,
        bool forceRefresh,
        CancellationToken cancellationToken = default);
    /// <summary>释放内存缓存，后续查询从持久化文件重新加载（传统 2001-7：FolderSizeMod.ReleaseMemBuffer）。</summary>
    void ReleaseCache();
}
