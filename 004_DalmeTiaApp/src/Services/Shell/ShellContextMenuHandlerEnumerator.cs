/*
 * Collects, from HKEY_CLASSES_ROOT, the CLSIDs of context-menu handlers registered for a file or
 * folder selection or for a folder background, and turns them into a text fingerprint. The public
 * EnumerateFor* methods only build lists of registry key paths. Enumerate opens each path, reads
 * every subkey's default value as a GUID, and returns the distinct GUIDs in first-seen order.
 * ComputeMenuSignature sorts those GUIDs and appends each one's InprocServer32 file path, size and
 * write time, so the string changes when a handler is added or removed or its DLL is replaced. The
 * class keeps no state between calls.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Serilog;

namespace DalmeTia.App.Services.Shell;

/// <summary>
/// 读取 Windows Shell 注册表里的上下文菜单扩展（IContextMenu COM 处理器）列表。
/// 这是"直接菜单"探测的权威入口：系统菜单套件里实际挂着的条目都来自这里。
/// </summary>
public static class ShellContextMenuHandlerEnumerator
{
    /// <summary>文件 / 文件夹选中时生效的处理器挂载点（去重合并）。</summary>
    public static List<Guid> EnumerateForFiles(IReadOnlyList<string> selectedPaths)
        => EnumerateForFiles(ShellSelectionDescriptor.FromPaths(selectedPaths, false));

    /// <summary>
    /// Key order matters because Enumerate keeps the first occurrence of each GUID. The two
    /// catch-all keys come first, then each extension's SystemFileAssociations key and ProgID key,
    /// then the folder keys.
    /// </summary>
    public static List<Guid> EnumerateForFiles(ShellSelectionDescriptor selection)
    {
        var keys = new List<string>
        {
            // "*" 覆盖绝大多数文件；AllFilesystemObjects 覆盖文件和文件夹
            "\\*\\shellex\\ContextMenuHandlers",
            "\\AllFilesystemObjects\\shellex\\ContextMenuHandlers",
        };

        // For a background selection only the two catch-all keys are read. ComputeMenuSignature
        // sends background requests to EnumerateForBackground instead.
        if (!selection.IsBackground)
        {
            var seenProgIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var ext in selection.Extensions)
            {
                keys.Add($"\\SystemFileAssociations\\{ext}\\shellex\\ContextMenuHandlers");
                // The extension key's default value names its ProgID. For example, if ".abc" has
                // the default value "AbcFile", the key "\AbcFile\shellex\ContextMenuHandlers" is
                // added.
                var progId = GetDefaultValue(ext);
                // Two extensions that share a ProgID add its key once. A repeated key would only
                // cost an extra read, because Enumerate also removes duplicate GUIDs.
                if (!string.IsNullOrEmpty(progId) && seenProgIds.Add(progId))
                    keys.Add($"\\{progId}\\shellex\\ContextMenuHandlers");
            }
            if (selection.HasFolder)
            {
                keys.Add("\\Directory\\shellex\\ContextMenuHandlers");
                keys.Add("\\Folder\\shellex\\ContextMenuHandlers");
            }
        }

        return Enumerate(keys);
    }

    /// <summary>文件夹空白处挂载点。</summary>
    public static List<Guid> EnumerateForBackground()
        => Enumerate(new[]
        {
            "\\Directory\\Background\\shellex\\ContextMenuHandlers",
            "\\Directory\\Background\\SystemFileAssociations\\shellex\\ContextMenuHandlers",
        });

    /// <summary>
    /// Reads the same three folder keys that EnumerateForFiles adds when the selection contains a
    /// folder, plus AllFilesystemObjects.
    /// </summary>
    public static List<Guid> EnumerateForFolder()
        => Enumerate(new[]
        {
            "\\Directory\\shellex\\ContextMenuHandlers",
            "\\Folder\\shellex\\ContextMenuHandlers",
            "\\AllFilesystemObjects\\shellex\\ContextMenuHandlers",
        });

    /// <summary>
    /// 计算 Shell 菜单套件的内容指纹。
    /// 指纹把已启用扩展 CLSID 与 InprocServer32 路径、大小和修改时间一起纳入。
    /// </summary>
    public static string ComputeMenuSignature(IReadOnlyList<string> selectedPaths, bool isBackground)
        => ComputeMenuSignature(ShellSelectionDescriptor.FromPaths(selectedPaths, isBackground), isBackground);

    /// <summary>
    /// 计算当前选择上下文的 Native 菜单缓存身份。选择内容会影响扩展的挂载范围。
    /// </summary>
    public static string ComputeMenuSignature(ShellSelectionDescriptor selection, bool isBackground)
    {
        // The isBackground argument, not selection.IsBackground, decides which key set is read.
        var ids = isBackground
            ? EnumerateForBackground()
            : EnumerateForFiles(selection);

        var builder = new StringBuilder(ids.Count * 96);
        // Sorting by the braced text form makes the result independent of registry enumeration
        // order, so equal handler sets give equal strings.
        foreach (var id in ids.OrderBy(id => id.ToString("B"), StringComparer.OrdinalIgnoreCase))
        {
            // Each entry has the form "{clsid}|<full path>:<length>:<write ticks>;". A handler
            // with no readable server contributes "{clsid}|server-unknown;".
            builder
                .Append(id.ToString("B"))
                .Append('|')
                .Append(DescribeHandlerServer(id))
                .Append(';');
        }

        return builder.ToString();
    }

    /// <summary>
    /// Searches HKLM before HKCU, and the 64-bit view before the 32-bit view, for a non-empty
    /// InprocServer32 default value. The first one found is used. Errors in one view move the
    /// search on to the next.
    /// </summary>
    private static string DescribeHandlerServer(Guid clsid)
    {
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                // On a 32-bit OS only the 32-bit view is searched.
                if (view == RegistryView.Registry64 && !Environment.Is64BitOperatingSystem)
                    continue;

                try
                {
                    using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                    using var serverKey = baseKey.OpenSubKey(
                        $@"SOFTWARE\Classes\CLSID\{clsid:B}\InprocServer32");
                    if (serverKey?.GetValue(null) is not string rawPath ||
                        string.IsNullOrWhiteSpace(rawPath)) continue;

                    // Surrounding whitespace and quotes are removed and %VARIABLES% are expanded
                    // before the file is examined.
                    return DescribeFile(Environment.ExpandEnvironmentVariables(rawPath.Trim().Trim('"')));
                }
                catch
                {
                    // 某个视图不可读时继续检查后续视图。
                    // 探测是辅助用途，不应被菜单指纹的可选环节阻断。
                }
            }
        }

        return "server-unknown";
    }

    /// <summary>
    /// The "missing:" and "unreadable:" prefixes keep those states distinct from each other and
    /// from a present file.
    /// </summary>
    private static string DescribeFile(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists
                ? $"{info.FullName}:{info.Length}:{info.LastWriteTimeUtc.Ticks}"
                : $"missing:{path}";
        }
        catch
        {
            return $"unreadable:{path}";
        }
    }

    private static List<Guid> Enumerate(IEnumerable<string> relativeKeys)
    {
        var result = new List<Guid>();
        var seen = new HashSet<Guid>();

        using var classes = Registry.ClassesRoot;
        foreach (var relKey in relativeKeys)
        {
            // Paths are written with a leading backslash, which must be removed before OpenSubKey
            // accepts them as relative paths.
            var rel = relKey.TrimStart('\\');
            RegistryKey? root = null;
            try
            {
                // If a key can't be opened, for example because access is denied, it is logged and
                // skipped. The other keys are still read.
                root = classes.OpenSubKey(rel);
            }
            catch (Exception ex)
            { Log.Debug(ex, "[直接菜单] 打开上下文菜单扩展键失败: {Key}", rel); continue; }

            using (root)
            {
                if (root is null) continue;
                // An error while listing or reading subkeys ends only the current key. GUIDs
                // already added from it are kept.
                try
                {
                    foreach (var sub in root.GetSubKeyNames())
                    {
                        using var leaf = root.OpenSubKey(sub);
                        // Subkeys with an empty default value, or a value that does not parse as a
                        // GUID, are skipped.
                        var rawClsid = leaf?.GetValue(null) as string;
                        if (string.IsNullOrWhiteSpace(rawClsid))
                            continue;
                        if (Guid.TryParse(rawClsid.Trim(), out var id) && seen.Add(id))
                            result.Add(id);
                    }
                    continue;
                }
                catch (Exception ex) { Log.Debug(ex, "[直接菜单] 枚举上下文菜单扩展失败: {Key}", rel); continue; }
            }
        }

        Log.Information("[直接菜单] 枚举到 {Count} 个唯一扩展 CLSID", result.Count);
        return result;
    }

    /// <summary>
    /// Returns null when the key is absent or its default value is not a string.
    /// </summary>
    private static string? GetDefaultValue(string relativeKey)
    {
        using var key = Registry.ClassesRoot.OpenSubKey(relativeKey.TrimStart('\\'));
        return key?.GetValue(null) as string;
    }
}
