/*
 * Keeps colour tags per path in a case-insensitive in-memory map read from a JSON file once at
 * construction. Every change is made under a lock, rewrites the whole file while still holding it,
 * and then raises TagsChanged outside the lock; OnRenamed carries tags along when an item or
 * folder is renamed.
 */
using System.Text.Json;
using DalmeTia.Core.Abstractions;
using DalmeTia.Core.Abstractions.Tags;
using DalmeTia.Core.Enums;
using Microsoft.Extensions.Logging;

namespace DalmeTia.Infrastructure.Services.Tags;

/// <summary>
/// 文件标签服务（传统 2001-7：FileTagUnit.pas TFileTag）。标签在构造时从
/// <see cref="IMetaDataLocationProvider.TagDirectory"/> 下的 JSON 读入内存，读取不做 IO；
/// 每次修改后整体写回。可从文件监视线程调用。
/// </summary>
public sealed class FileTagService : IFileTagService
{
    /// <summary>标签文件名。</summary>
    public const string TagFileName = "tags.json";

    private readonly IMetaDataLocationProvider _locations;
    private readonly ILogger<FileTagService> _logger;
    private readonly object _sync = new();
    /// <summary>
    /// Holds only real colours: None is never stored, so a missing key and None mean the same
    /// thing.
    /// </summary>
    private readonly Dictionary<string, FileTagColor> _tags = new(StringComparer.OrdinalIgnoreCase);

    public FileTagService(IMetaDataLocationProvider locations, ILogger<FileTagService> logger)
    {
        _locations = locations;
        _logger = logger;
        Load();
    }

    /// <inheritdoc />
    public event Action? TagsChanged;

    private string TagFilePath => Path.Combine(_locations.TagDirectory, TagFileName);

    /// <inheritdoc />
    public FileTagColor GetTag(string path)
    {
        lock (_sync)
        {
            return _tags.TryGetValue(path, out var color) ? color : FileTagColor.None;
        }
    }

    /// <inheritdoc />
    public void SetTag(string path, FileTagColor color)
    {
        lock (_sync)
        {
            // Setting None counts as a change only if a tag was removed; any other colour counts
            // if the path had no tag or a different one.
            var changed = color == FileTagColor.None
                ? _tags.Remove(path)
                : !_tags.TryGetValue(path, out var old) || old != color;
            if (!changed)
            {
                return;
            }

            if (color != FileTagColor.None)
            {
                _tags[path] = color;
            }

            // Saved while the lock is held so two writers cannot write the file out of order.
            SaveLocked();
        }

        // Raised after the lock is released, so handlers run without blocking other callers of the
        // service.
        TagsChanged?.Invoke();
    }

    /// <inheritdoc />
    public IReadOnlyDictionary<string, FileTagColor> GetAllTags()
    {
        lock (_sync)
        {
            // Returns a copy so the caller can enumerate it while other threads keep changing
            // tags.
            return new Dictionary<string, FileTagColor>(_tags, StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <inheritdoc />
    public void OnRenamed(string oldPath, string newPath)
    {
        lock (_sync)
        {
            // The item's own key moves, and so do the keys of everything inside a renamed folder.
            var moved = _tags.Keys
                .Where(key => string.Equals(key, oldPath, StringComparison.OrdinalIgnoreCase) || IsUnder(key, oldPath))
                .ToList();
            if (moved.Count == 0)
            {
                return;
            }

            // The keys were copied to a list above because removing and adding entries while
            // enumerating the dictionary's keys would throw.
            foreach (var key in moved)
            {
                var color = _tags[key];
                _tags.Remove(key);
                // The old prefix is swapped for the new one: renaming "C:\A" to "C:\B" moves the
                // key "C:\A\x.txt" to "C:\B\x.txt".
                _tags[newPath + key.Substring(oldPath.Length)] = color;
            }

            SaveLocked();
        }

        TagsChanged?.Invoke();
    }

    /// <summary>
    /// The separator test keeps "C:\AB\f" from counting as under "C:\A", and the length test
    /// requires at least one character after the separator.
    /// </summary>
    private static bool IsUnder(string path, string folder) =>
        path.Length > folder.Length + 1
        && path.StartsWith(folder, StringComparison.OrdinalIgnoreCase)
        && (path[folder.Length] == '\\' || path[folder.Length] == '/');

    private void Load()
    {
        try
        {
            if (!File.Exists(TagFilePath))
            {
                return;
            }

            var stored = JsonSerializer.Deserialize<Dictionary<string, FileTagColor>>(File.ReadAllText(TagFilePath));
            foreach (var (path, color) in stored ?? [])
            {
                if (color != FileTagColor.None)
                {
                    _tags[path] = color;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "读取标签文件失败: {Path}", TagFilePath);
        }
    }

    private void SaveLocked()
    {
        try
        {
            Directory.CreateDirectory(_locations.TagDirectory);
            // A failed write is only logged; the in-memory change stays and is written with the
            // next successful save.
            File.WriteAllText(TagFilePath, JsonSerializer.Serialize(_tags));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "保存标签文件失败: {Path}", TagFilePath);
        }
    }
}
