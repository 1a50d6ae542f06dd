/*
 * Reduces a selection, given as file system items or as raw paths, to the facts the menu builders
 * need: the paths, whether any folder or drive is included, and the distinct file extensions. Both
 * factories return the shared Background instance for background clicks or empty selections.
 * Otherwise they go through Create, which derives CacheKey from the flags and sorted extensions
 * only, so different files with the same extensions share a key.
 */
using System.IO;
using DalmeTia.Core.Enums;
using DalmeTia.Core.Models;

namespace DalmeTia.App.Services.Shell;

/// <summary>
/// 唯一的选区快照，供顶层构建、更多菜单和
/// Shell 处理程序缓存共用，使它们永远不会就选区本身的结构事实产生分歧。
/// </summary>
public sealed class ShellSelectionDescriptor
{
    private static readonly IReadOnlyList<string> EmptyPaths = Array.Empty<string>();
    private static readonly IReadOnlyList<string> EmptyExtensions = Array.Empty<string>();

    /// <summary>
    /// This is the only instance with IsBackground true, and its key "background" cannot collide
    /// with a "selection|" key.
    /// </summary>
    public static ShellSelectionDescriptor Background { get; } = new(EmptyPaths, true, false, false, EmptyExtensions, "background");

    private ShellSelectionDescriptor(
        IReadOnlyList<string> paths,
        bool isBackground,
        bool hasFolder,
        bool hasDrive,
        IReadOnlyList<string> extensions,
        string cacheKey)
    {
        Paths = paths;
        IsBackground = isBackground;
        HasFolder = hasFolder;
        HasDrive = hasDrive;
        Extensions = extensions;
        CacheKey = cacheKey;
    }

    public IReadOnlyList<string> Paths { get; }

    public bool IsBackground { get; }

    public bool HasFolder { get; }

    public bool HasDrive { get; }

    public IReadOnlyList<string> Extensions { get; }

    public string CacheKey { get; }

    public static ShellSelectionDescriptor FromItems(
        IReadOnlyList<FileSystemItem> items, bool isSelection)
    {
        // An empty selection is treated as a background click even when isSelection is true.
        if (!isSelection || items.Count == 0)
            return Background;

        var paths = new List<string>(items.Count);
        var extensions = new List<string>();
        var seenExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var hasFolder = false;
        var hasDrive = false;
        foreach (var item in items)
        {
            paths.Add(item.FullPath);
            // A drive sets both flags, so HasFolder is true whenever HasDrive is.
            if (item.Kind == FileSystemItemKind.Drive)
            {
                hasDrive = true;
                hasFolder = true;
            }
            else if (item.IsFolder)
            {
                hasFolder = true;
            }
            else
            {
                var normalized = NormalizeExtension(item.Extension);
                // Extensions keep the order they were first seen in, and ".TXT" after ".txt" is
                // dropped as a duplicate; folders and drives add no extension.
                if (normalized.Length > 0 && seenExtensions.Add(normalized)) extensions.Add(normalized);
            }
        }
        return Create(paths, false, hasFolder, hasDrive, extensions);
    }

    public static ShellSelectionDescriptor FromPaths(
        IReadOnlyList<string> selectedPaths, bool isBackground)
    {
        if (isBackground || selectedPaths.Count == 0)
            return Background;

        var paths = new List<string>(selectedPaths.Count);
        var extensions = new List<string>();
        var seenExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var hasFolder = false;
        var hasDrive = false;
        foreach (var path in selectedPaths)
        {
            paths.Add(path);
            if (IsDriveRoot(path))
            {
                hasDrive = true;
                hasFolder = true;
            }
            else if (Directory.Exists(path))
            {
                hasFolder = true;
            }
            else
            {
                var normalized = NormalizeExtension(Path.GetExtension(path));
                if (normalized.Length > 0 && seenExtensions.Add(normalized)) extensions.Add(normalized);
            }
        }
        return Create(paths, false, hasFolder, hasDrive, extensions);
    }

    private static ShellSelectionDescriptor Create(
        List<string> paths, bool isBackground, bool hasFolder, bool hasDrive, List<string> extensions)
    {
        // Only the key uses a sorted copy: selecting b.jpg then a.txt, or the reverse, both give
        // "selection|folder=False|drive=False|.jpg,.txt", while Extensions keeps selection order.
        var sorted = extensions.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
        var key = $"selection|folder={hasFolder}|drive={hasDrive}|{string.Join(",", sorted)}";
        return new(paths, isBackground, hasFolder, hasDrive, extensions, key);
    }

    private static string NormalizeExtension(string? extension)
    {
        if (string.IsNullOrWhiteSpace(extension)) return string.Empty;
        var trimmed = extension.Trim();
        // Both "TXT" and " .Txt " become ".txt"; blank input gives "", which the callers skip.
        return (trimmed.StartsWith('.') ? trimmed : "." + trimmed).ToLowerInvariant();
    }

    private static bool IsDriveRoot(string path)
    {
        try
        {
            var root = Path.GetPathRoot(path);
            // "C:\" and "C:" match their root and count as drives, while "C:\Windows" does not; a
            // path that makes GetPathRoot throw is treated as not a drive.
            return root is not null && path.TrimEnd('\\', '/').Equals(root.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
