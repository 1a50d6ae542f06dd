/*
 * Supplies file-type icons through a shared cache and a single extraction per key. On a cache hit,
 * GetIconAsync returns a completed task. On a miss, all callers asking for the same key share one
 * in-flight task. Extraction runs on the thread pool behind a static semaphore, which limits
 * concurrency across every instance. A successful result goes into the cache, and the in-flight
 * entry is always removed at the end, so a null or failed result can be retried later.
 */
using System.Collections.Concurrent;
using System.Windows.Media.Imaging;
using DalmeTia.App.Services.Thumbnail;
using DalmeTia.Infrastructure.Services;

namespace DalmeTia.App.Services.Icons;

/// <summary>
/// 按文件类型 LRU 缓存图标。
/// 同类型共用缓存，真实图标提取在受控线程上完成。
/// </summary>
public sealed class FileIconService : IFileIconService
{
    public const int IconSize = 32;
    private const int MaxConcurrentExtractions = 4;
    private static readonly TimeSpan GateTimeout = TimeSpan.FromSeconds(10);
    // 全局限流：由信号量统一控制图标提取的并发数。
    private static readonly SemaphoreSlim ExtractionGate = new(initialCount: MaxConcurrentExtractions, maxCount: MaxConcurrentExtractions);

    /// <summary>
    /// EstimateBytes sizes each entry. For example, a 32×32 icon counts 32 × 32 × 4 = 4,096 bytes.
    /// </summary>
    private readonly BoundedLruCache<string, BitmapSource> _cache = new(128, maxBytes: 4_194_304, EstimateBytes);

    /// <summary>
    /// The Max with 1 makes a zero-pixel image still count as one byte.
    /// </summary>
    private static long EstimateBytes(BitmapSource source) =>
        Math.Max(1, (long)source.PixelWidth * source.PixelHeight * 4);
    private readonly ConcurrentDictionary<string, Task<BitmapSource?>> _inflight = new();

    public Task<BitmapSource?> GetIconAsync(string path, bool isFolder, CancellationToken cancellationToken = default)
    {
        var key = isFolder ? FileIconCacheKey.FolderKey : FileIconCacheKey.ForFile(path);

        // Folders share one key, and files are keyed by type, so many paths can hit the same
        // cached icon.
        if (_cache.TryGet(key, out var cached)) return Task.FromResult(cached);

        // cancellationToken 只取消调用方等待，不取消共享的 inflight 提取，
        // 此时此刻可能有其他调用方正在等待同一个提取结果。
        return WaitWithTokenAsync(_inflight.GetOrAdd(key, _ => LoadAsync(key, path)), cancellationToken);
    }

    private static async Task<BitmapSource?> WaitWithTokenAsync(Task<BitmapSource?> extraction, CancellationToken cancellationToken)
    {
        // With no token given, the extraction is awaited directly and WaitAsync is skipped.
        if (cancellationToken == default)
        {
            return await extraction.ConfigureAwait(false);
        }

        return await extraction.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<BitmapSource?> LoadAsync(string key, string path)
    {
        try
        {
            // 仅信号量等待有超时；超时后仍继续提取，只在确实获取到槽时释放。
            var entered = await ExtractionGate.WaitAsync(GateTimeout).ConfigureAwait(false);
            // If the gate timed out, extraction still runs without a slot, which can exceed the
            // concurrency limit.
            BitmapSource? icon;
            try
            {
                icon = await Task.Run(() => Thumbnail.ShellThumbnailNative.TryExtractIcon(path, IconSize))
                                 .ConfigureAwait(false);
            }
            finally
            {
                if (entered) ExtractionGate.Release();
            }

            // A null result is not cached, so a later request tries again.
            if (icon is not null) _cache.Set(key, icon);
            return icon;
        }
        finally
        {
            // Removal happens after the cache is set, so a caller that arrives next finds the
            // cache instead of starting a new extraction.
            _inflight.TryRemove(key, out _);
        }
    }
}
