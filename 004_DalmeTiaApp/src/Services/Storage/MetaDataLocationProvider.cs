using System.IO;
using DalmeTia.Core.Abstractions;
using DalmeTia.Core.Storage;

namespace DalmeTia.App.Services.Storage;

/// <summary>
/// 元数据路径解析真实实现：
/// - Tag JSON：AppPaths.DefaultTagDirectory；
/// - 文件夹大小缓存：Cache/folder-size/；
/// 缓存目录变更后发 LocationChanged。
/// </summary>
public sealed class MetaDataLocationProvider : IMetaDataLocationProvider
{
    private const string FolderSizeCacheFolderName = CacheLayout.FolderSizeFolder;
    private readonly IStorageManager _storage;
    private string _folderSizeCacheDirectory;

    public MetaDataLocationProvider(IStorageManager storage)
    {
        _storage = storage;
        // The folder-size cache path is resolved here and again on every CacheChanged.
        _folderSizeCacheDirectory = ResolveFolderSizeCache();
        // Failure to create the directory is swallowed, and the path is still exposed.
        TryEnsureDirectory(_folderSizeCacheDirectory);
        _storage.CacheChanged += OnCacheChanged;
    }

    public string FolderSizeCacheDirectory => _folderSizeCacheDirectory;

    /// <summary>
    /// The tag directory does not move when the cache directory changes.
    /// </summary>
    public string TagDirectory => AppPaths.DefaultTagDirectory;

    public event Action? LocationChanged;

    private void OnCacheChanged()
    {
        _folderSizeCacheDirectory = ResolveFolderSizeCache();
        TryEnsureDirectory(_folderSizeCacheDirectory);
        // Subscribers are notified only after the new path is stored and creation has been
        // attempted.
        LocationChanged?.Invoke();
    }

    private string ResolveFolderSizeCache() =>
        Path.Combine(_storage.CacheDirectory, FolderSizeCacheFolderName);

    private static void TryEnsureDirectory(string directory)
    {
        try
        {
            Directory.CreateDirectory(directory);
        }
        catch (Exception)
        {
        }
    }
}
