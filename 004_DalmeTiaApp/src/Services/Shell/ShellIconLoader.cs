/*
 * Turns a registry icon spec or a fallback file into a frozen WPF bitmap and keeps the outcome per
 * spec pair. ResolveFromClsid reads a handler's CLSID registry entries and returns a spec string
 * that Load accepts. Load parses that spec with TryParse, extracts the icon through ExtractIcon,
 * falls back to index 0 of the fallback file, and stores the result in the shared static cache.
 * Native icon handles exist only inside ExtractIcon and are released there.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using DalmeTia.App.Services.Thumbnail;

namespace DalmeTia.App.Services.Shell;

/// <summary>
/// 从系统菜单注册的图标规范（<c>DLL路径,索引</c> 或 <c>exe路径</c>）提取菜单图标，带有界缓存。
/// </summary>
public static class ShellIconLoader
{
    /// <summary>
    /// One cache is shared by all callers, and its entries are weighed with EstimateBytes below.
    /// </summary>
    private static readonly BoundedLruCache<string, BitmapSource> Cache = new(64, 512L * 1024, EstimateBytes);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint ExtractIconExW(string lpszFile, int nIconIndex,
        [Out] IntPtr[]? phiconLarge, [Out] IntPtr[]? phiconSmall, uint nIcons);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern bool DestroyIcon(IntPtr hIcon);

    /// <summary>
    /// Counts four bytes per pixel, so a 32×32 icon weighs 4096; a non-null bitmap is never counted
    /// as less than 1.
    /// </summary>
    private static long EstimateBytes(BitmapSource? source)
        => source is null ? 0 : Math.Max(1L, (long)source.PixelWidth * source.PixelHeight * 4L);

    /// <summary>解析并返回一个被冻结、可跨线程使用的小图标；失败返回 null。</summary>
    public static BitmapSource? Load(string? iconSpec, string? fallbackFile)
    {
        // Lower-casing makes "C:\A.dll,3|" and "c:\a.dll,3|" one entry, and the "|" keeps the spec
        // part and the fallback part apart.
        var key = ((iconSpec ?? string.Empty) + "|" + (fallbackFile ?? string.Empty)).ToLowerInvariant();
        if (Cache.TryGet(key, out var cached)) return cached;

        BitmapSource? source = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(iconSpec) && TryParse(iconSpec, out var path, out var index))
                source = ExtractIcon(path, index);
            // If the spec is blank, cannot be parsed or yields no icon, the fallback file's first
            // icon is tried instead.
            source ??= !string.IsNullOrWhiteSpace(fallbackFile) ? ExtractIcon(fallbackFile, 0) : null;
        }
        catch (Exception ex)
        {
            // An exception from either extraction skips any remaining step, and source keeps
            // whatever it already held.
            Serilog.Log.Debug(ex, "[菜单图标] 提取失败: {Spec} / {Fallback}", iconSpec, fallbackFile);
        }

        // The result is handed to the cache even when it is null.
        Cache.Set(key, source);
        return source;
    }

    /// <summary>
    /// 按 CLSID 解析处理程序的菜单图标（<c>DefaultIcon</c>，回退
    /// <c>InprocServer32</c>/<c>LocalServer32</c>），返回可交给
    /// <see cref="Load"/> 的规范。
    /// </summary>
    public static string? ResolveFromClsid(Guid clsid)
    {
        // The "B" format gives the braced GUID form used as the CLSID subkey name.
        var guid = clsid.ToString("B");
        // HKLM is searched before HKCU, and the first non-blank value found wins; within one hive
        // the order is DefaultIcon, InprocServer32, LocalServer32.
        foreach (var hive in new[] { Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryHive.CurrentUser })
        {
            using var root = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, Microsoft.Win32.RegistryView.Registry64);
            using var key = root.OpenSubKey($@"SOFTWARE\Classes\CLSID\{guid}");
            if (key is null) continue;

            using (var icon = key.OpenSubKey("DefaultIcon"))
            {
                if (icon?.GetValue(null) is string spec && !string.IsNullOrWhiteSpace(spec))
                    return spec;
            }
            using (var inproc = key.OpenSubKey("InprocServer32"))
            {
                // The DLL path is returned with no index, so Load extracts icon 0 from it.
                if (inproc?.GetValue(null) is string dll && !string.IsNullOrWhiteSpace(dll))
                    return Environment.ExpandEnvironmentVariables(dll.Trim());
            }
            using (var local = key.OpenSubKey("LocalServer32"))
            {
                // The value may quote the path and add arguments, so only the executable part is
                // taken, as the inventory does for the same value.
                if (local?.GetValue(null) is string exe && !string.IsNullOrWhiteSpace(exe))
                    return ShellExtensionInventory.ExtractExecutablePath(exe);
            }
        }
        return null;
    }

    /// <summary>支持 <c>DLL路径,索引</c>、<c>@DLL路径,-索引</c>（图标 ID）与裸 <c>exe</c> 路径。</summary>
    private static bool TryParse(string spec, out string path, out int index)
    {
        path = spec.Trim();
        index = 0;
        if (path.StartsWith('@'))
            path = path[1..];

        // Taking the last comma means a path that itself contains commas still splits at the index
        // part.
        var comma = path.LastIndexOf(',');
        // 跳过看起来像盘符之后的逗号（如 `C:,0`）— 要求左侧至少有 2 个字符
        if (comma > 2 && int.TryParse(path[(comma + 1)..].Trim(), out var parsedIndex))
        {
            // A negative value such as -21 is passed on unchanged, because ExtractIconExW treats
            // negative indexes as resource IDs.
            index = parsedIndex;
            path = path[..comma].Trim();
        }

        // Quotes are trimmed after the split, so "\"C:\x.exe\",1" gives C:\x.exe with index 1;
        // variables such as %SystemRoot% are expanded last.
        path = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
        return path.Length > 0;
    }

    private static BitmapSource? ExtractIcon(string filePath, int index)
    {
        if (!File.Exists(filePath)) return null;

        var large = new IntPtr[1];
        var small = new IntPtr[1];
        // A return of 0 means no icon was extracted at that index.
        if (ExtractIconExW(filePath, index, large, small, 1) == 0)
            return null;

        // The large icon is preferred, and the small one is used only when no large one came back.
        var icon = large[0] != IntPtr.Zero ? large[0] : small[0];
        if (icon == IntPtr.Zero) return null;
        try
        {
            var bitmap = Imaging.CreateBitmapSourceFromHIcon(icon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // Freezing makes the bitmap read-only, so other threads and the cache can share it.
            bitmap.Freeze();
            return bitmap;
        }
        finally
        {
            // Both handles are released on every path, including when the conversion throws.
            if (large[0] != IntPtr.Zero) DestroyIcon(large[0]);
            if (small[0] != IntPtr.Zero) DestroyIcon(small[0]);
        }
    }
}
