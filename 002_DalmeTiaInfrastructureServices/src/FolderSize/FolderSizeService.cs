/*
 * Measures the total file size under each direct subfolder of a folder and keeps the results in a
 * lazily loaded, case-insensitive in-memory map keyed by normalized full path. ComputeAsync fills
 * the map and then writes the whole map to a JSON file in the metadata folder; GetCachedSize only
 * reads it. When the metadata location changes, the map is dropped and the next access reloads it
 * from the file at the new location.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using DalmeTia.Core.Abstractions;
using DalmeTia.Core.Abstractions.FolderSize;
using DalmeTia.Core.Storage;
using Microsoft.Extensions.Logging;

namespace DalmeTia.Infrastructure.Services.FolderSize;

/// <summary>
/// 计算并缓存文件夹大小（传统 2001-7：FolderSize.pas、FolderSizeCache.pas）。内存缓存按完整路径
/// 不区分大小写；每次计算后写入 <see cref="IMetaDataLocationProvider.FolderSizeCacheDirectory"/>
/// 下的 JSON 文件，位置改变后从新位置重新加载。
/// </summary>
public sealed class FolderSizeService : IFolderSizeService
{
    /// <summary>缓存文件名。</summary>
    public const string CacheFileName = CacheLayout.FolderSizeFileName;

    private readonly IMetaDataLocationProvider _locations;
    private readonly ILogger<FolderSizeService> _logger;
    /// <summary>
    /// Guards both the lazy load in Sizes and the reset in ReleaseCache, so a load and a release
    /// never interleave.
    /// </summary>
    private readonly object _loadSync = new();
    /// <summary>
    /// Lets only one SaveAsync write the cache file at a time when several ComputeAsync calls
    /// finish together.
    /// </summary>
    private readonly SemaphoreSlim _saveGate = new(1, 1);
    /// <summary>
    /// Null means not loaded; Sizes fills it on first access.
    /// </summary>
    private ConcurrentDictionary<string, long>? _sizes;

    public FolderSizeService(IMetaDataLocationProvider locations, ILogger<FolderSizeService> logger)
    {
        _locations = locations;
        _logger = logger;
        _locations.LocationChanged += ReleaseCache;
    }

    private string CacheFilePath => Path.Combine(_locations.FolderSizeCacheDirectory, CacheFileName);

    /// <inheritdoc />
    public long? GetCachedSize(string folderPath)
    {
        // The first call loads the cache file; an unknown folder gives null, not zero.
        return Sizes.TryGetValue(Normalize(folderPath), out var size) ? size : null;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyDictionary<string, long>> ComputeAsync(
        string parentPath,
        bool forceRefresh,
        CancellationToken cancellationToken = default)
    {
        var result = await Task.Run(() =>
        {
            var sizes = Sizes;
            var computed = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (var folder in Directory.EnumerateDirectories(parentPath))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var key = Normalize(folder);
                // A cached size is reused unless forceRefresh is set; every subfolder still lands
                // in the returned map, whether measured now or not.
                if (forceRefresh || !sizes.TryGetValue(key, out var size))
                {
                    size = MeasureFolder(folder, cancellationToken);
                    // Written into the shared map at once, so if cancellation stops the loop, the
                    // sizes measured so far stay in memory but the file is not saved.
                    sizes[key] = size;
                }

                computed[key] = size;
            }

            return computed;
        }, cancellationToken).ConfigureAwait(false);

        // Saves after every call, even when nothing new was measured.
        await SaveAsync().ConfigureAwait(false);
        return result;
    }

    /// <inheritdoc />
    public void ReleaseCache()
    {
        lock (_loadSync)
        {
            _sizes = null;
        }
    }

    private ConcurrentDictionary<string, long> Sizes
    {
        get
        {
            lock (_loadSync)
            {
                // Load runs at most once per release: later reads return the same map until
                // ReleaseCache sets it back to null.
                return _sizes ??= Load();
            }
        }
    }

    private ConcurrentDictionary<string, long> Load()
    {
        var sizes = new ConcurrentDictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(CacheFilePath))
            {
                var stored = JsonSerializer.Deserialize<Dictionary<string, long>>(File.ReadAllText(CacheFilePath));
                foreach (var (path, size) in stored ?? [])
                {
                    sizes[path] = size;
                }
            }
        }
        catch (Exception ex)
        {
            // A missing or unreadable file leaves an empty map, so sizes are simply measured
            // again.
            _logger.LogWarning(ex, "读取文件夹大小缓存失败: {Path}", CacheFilePath);
        }

        return sizes;
    }

    private async Task SaveAsync()
    {
        await _saveGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var snapshot = new Dictionary<string, long>(Sizes, StringComparer.OrdinalIgnoreCase);
            Directory.CreateDirectory(_locations.FolderSizeCacheDirectory);
            await File.WriteAllTextAsync(CacheFilePath, JsonSerializer.Serialize(snapshot)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "保存文件夹大小缓存失败: {Path}", CacheFilePath);
        }
        finally
        {
            _saveGate.Release();
        }
    }

    /// <summary>递归累加文件长度；无权访问的子目录跳过，链接不跟随。</summary>
    private static long MeasureFolder(string folder, CancellationToken cancellationToken)
    {
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };

        long total = 0;
        foreach (var file in new DirectoryInfo(folder).EnumerateFiles("*", options))
        {
            cancellationToken.ThrowIfCancellationRequested();
            total += file.Length;
        }

        return total;
    }

    /// <summary>
    /// Gives one key per folder whatever its spelling: "C:\Data\" and "C:\Data" both become
    /// "C:\Data", and a relative path is resolved against the current directory first.
    /// </summary>
    private static string Normalize(string path) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
}
