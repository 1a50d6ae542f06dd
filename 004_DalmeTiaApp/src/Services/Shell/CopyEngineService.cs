/*
 * Finds two external copy executables and launches them to copy or move a list of source paths.
 * The public properties call RefreshAvailability, which runs the detection chain only while a path
 * is missing, at most once per 10 seconds, and caches the result in static fields. Detection
 * tries, in order, an environment variable, registry uninstall entries, App Paths, fixed install
 * folders, PATH and a bounded directory scan. TryTeraCopy always hands over sources through a
 * UTF-16 list file in the cache folder. TryFastCopy does so only when the inline command would
 * pass 3000 characters. TryPreferred picks between them from the static Preference.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using DalmeTia.App.Enums;
using DalmeTia.Core.Storage;
using Microsoft.Win32;

namespace DalmeTia.App.Services.Shell;

/// <summary>
/// 外部复制引擎探测与调用：用户偏好开关 → 多源路径探测 → 命令参数 → 回退链路。
/// </summary>
public static class CopyEngineService
{
    /// <summary>
    /// Cached detection results, shared by every caller in the process. They are kept for as long
    /// as the file still exists, so a found executable is never searched for again unless it
    /// disappears.
    /// </summary>
    private static string? _teraCopyPath;
    private static string? _fastCopyPath;

    /// <summary>
    /// Starting at DateTime.MinValue makes now minus the stamp far larger than RescanInterval, so
    /// the first RefreshAvailability call always scans.
    /// </summary>
    private static DateTime _lastTeraScanUtc = DateTime.MinValue;
    private static DateTime _lastFastScanUtc = DateTime.MinValue;
    /// <summary>
    /// Base folder for list files. Only ConfigureCacheDirectory changes it, and WriteListFile reads
    /// it on each call.
    /// </summary>
    private static string _cacheDirectory = AppPaths.DefaultCacheDirectory;
    private static readonly TimeSpan RescanInterval = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Folder names that SearchPortable always descends into, even below a drive root.
    /// BuildPortableRoots also adds each one directly under every drive as a root of its own.
    /// </summary>
    private static readonly string[] KnownContainerNames =
    [
        "Tools", "Tool", "Programs", "Apps", "App", "Software", "Portable",
        "PortableApps", "Downloads", "Download", "工具", "软件", "绿色软件", "便携软件",
    ];

    /// <summary>
    /// Compared by name, ignoring case, against each child folder in SearchPortable and
    /// FindExeNearby. A match is not entered at all.
    /// </summary>
    private static readonly string[] SkippedDirectoryNames =
    [
        "$Recycle.Bin", "System Volume Information", "$WinREAgent", "Windows", "Recovery",
        "PerfLogs", "node_modules", ".git", ".svn", "$SysReset", "MSOCache",
    ];

    /// <summary>获取真实可用的可执行路径，不可用时返回 null。</summary>
    public static string? TeraCopyExecutable
    {
        get
        {
            // Refreshes first, then checks the cached path again. A file deleted since detection
            // gives null here rather than a stale path.
            RefreshAvailability();
            return IsExecutable(_teraCopyPath) ? _teraCopyPath : null;
        }
    }

    public static string? FastCopyExecutable
    {
        get
        {
            RefreshAvailability();
            return IsExecutable(_fastCopyPath) ? _fastCopyPath : null;
        }
    }

    /// <summary>
    /// Each of these reads the executable property, so each may trigger a throttled rescan.
    /// </summary>
    public static bool IsTeraCopyAvailable => TeraCopyExecutable is not null;
    public static bool IsFastCopyAvailable => FastCopyExecutable is not null;

    /// <summary>
    /// 按用户偏好与引擎可用性返回粘贴引擎，不可用时返回 None。
    /// </summary>
    public static CopyEngineKind PreferredPasteEngine =>
        Preference switch
        {
            CopyEnginePreference.TeraCopy when IsTeraCopyAvailable => CopyEngineKind.TeraCopy,
            CopyEnginePreference.FastCopy when IsFastCopyAvailable => CopyEngineKind.FastCopy,
            _ => CopyEngineKind.None,
        };

    /// <summary>用户偏好（静态存储，进程生命周期内有效）。</summary>
    public static CopyEnginePreference Preference { get; set; }

    /// <summary>
    /// A null, empty or whitespace argument leaves the previous folder in place. A relative path is
    /// resolved against the current directory at the time of this call.
    /// </summary>
    public static void ConfigureCacheDirectory(string cacheDirectory)
    {
        if (!string.IsNullOrWhiteSpace(cacheDirectory))
            _cacheDirectory = Path.GetFullPath(cacheDirectory);
    }

    public static void CleanupLegacyTempLists()
    {
        string tempPath;
        try { tempPath = Path.GetTempPath(); }
        catch (Exception) { return; }

        // A null age deletes every matching list in the temp folder, whatever its age. If the temp
        // path cannot be obtained, nothing is deleted.
        DeleteListFiles(tempPath, "dalmetia-teracopy", null);
        DeleteListFiles(tempPath, "dalmetia-fastcopy", null);
    }

    // ------------------------------------------------------------------
    // 探测（每 10 秒最多重试一次）
    // ------------------------------------------------------------------

    public static void RefreshAvailability()
    {
        var now = DateTime.UtcNow;
        // Each engine is throttled separately. Example: a scan at t=0 finds nothing, so calls at
        // t=4 return the cached null without scanning, and the call at t=10 scans again. Once a
        // path exists, neither condition passes and no scan runs.
        if (!IsExecutable(_teraCopyPath) && now - _lastTeraScanUtc >= RescanInterval)
        {
            _lastTeraScanUtc = now;
            _teraCopyPath = DetectTeraCopy();
        }

        if (!IsExecutable(_fastCopyPath) && now - _lastFastScanUtc >= RescanInterval)
        {
            _lastFastScanUtc = now;
            _fastCopyPath = DetectFastCopy();
        }
    }

    public static string AvailabilitySignature
    {
        get
        {
            RefreshAvailability();
            // The result changes when either executable appears, disappears, or changes size or
            // write time. With neither found it reads "copy|missing|missing".
            return "copy|" + FileStamp(_teraCopyPath) + "|" + FileStamp(_fastCopyPath);
        }
    }

    private static bool IsExecutable(string? path) => path is not null && File.Exists(path);

    private static string FileStamp(string? path)
    {
        if (path is null)
            return "missing";

        try
        {
            // The FileInfo constructor or its property reads can throw for a malformed path. The
            // catch turns that into "unreadable", so the signature getter itself does not throw.
            var info = new FileInfo(path);
            return info.Exists
                ? $"{info.FullName}:{info.Length}:{info.LastWriteTimeUtc.Ticks}"
                : "missing";
        }
        catch
        {
            return "unreadable";
        }
    }

    // ------------------------------------------------------------------
    // 复制触发（无弹窗：失败返回 false，不执行任何 GUI 操作）
    // ------------------------------------------------------------------

    public static bool TryTeraCopy(IReadOnlyList<string> sources, string destination, bool move, bool overwriteOlder,
        out string error)
    {
        error = string.Empty;

        string? teracopy = TeraCopyExecutable;
        if (teracopy is null)
        {
            error = "未检测到 TeraCopy";
            return false;
        }

        // An empty list is rejected before any list file is written or any process is started.
        if (sources.Count == 0)
        {
            error = "没有要复制的文件";
            return false;
        }

        try
        {
            // This engine always receives its sources through a list file, even for a single path.
            // Exceptions from writing the file land in the catch below.
            string listFile = WriteListFile(sources, "dalmetia-teracopy");

            Process.Start(new ProcessStartInfo(teracopy)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(teracopy)!,
                Arguments = BuildTeraCopyArguments(listFile, destination, move, overwriteOlder),
            });
            // True means only that the process was started. The method does not wait for the copy,
            // and the outcome of the copy is never reported back here.
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    public static bool TryFastCopy(IReadOnlyList<string> sources, string destination, bool move,
        out string error)
    {
        error = string.Empty;

        string? fastCopy = FastCopyExecutable;
        if (fastCopy is null)
        {
            error = "未检测到 FastCopy";
            return false;
        }

        if (sources.Count == 0)
        {
            error = "没有要复制的文件";
            return false;
        }

        try
        {
            string inline = BuildFastCopyInlineArguments(sources, destination, move);
            // Example: "/cmd=force_copy " and "/open_window " take 29 characters, each
            // 40-character source adds 43 with quotes and a space, and /to="D:\Backup" adds 15.
            // Ten sources give 474 and stay inline, while 100 sources give 4344 and switch to a
            // list file.
            string arguments = inline.Length <= 3000
                ? inline
                : BuildFastCopyListArguments(WriteListFile(sources, "dalmetia-fastcopy"), destination, move);

            Process.Start(new ProcessStartInfo(fastCopy)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(fastCopy)!,
                Arguments = arguments,
            });
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>按偏好引擎触发粘贴。成功返回 true；失败不弹窗。</summary>
    public static bool TryPreferred(IReadOnlyList<string> sources, string destination, bool move,
        out string engineName, out string error)
    {
        engineName = string.Empty;
        error = string.Empty;

        // PreferredPasteEngine already checks availability, so the case chosen here is an engine
        // that was found. A failure in that engine is returned as is, and the other engine is not
        // tried.
        switch (PreferredPasteEngine)
        {
            case CopyEngineKind.TeraCopy:
                // Pastes through this path never pass /OverwriteOlder.
                if (TryTeraCopy(sources, destination, move, false, out error))
                {
                    engineName = "TeraCopy";
                    return true;
                }
                return false;
            case CopyEngineKind.FastCopy:
                if (TryFastCopy(sources, destination, move, out error))
                {
                    engineName = "FastCopy";
                    return true;
                }
                return false;
            default:
                // Reached both when the preference names no engine and when the preferred engine
                // was not found, because PreferredPasteEngine returns None in both cases.
                error = "当前为系统默认（执简内置），未启用第三方引擎";
                return false;
        }
    }

    // ------------------------------------------------------------------
    // 内部工具
    // ------------------------------------------------------------------

    private static string WriteListFile(IReadOnlyList<string> sources, string prefix)
    {
        // CreateDirectory does nothing when the folder already exists, so the folder is created on
        // demand at each write.
        string directory = Path.Combine(_cacheDirectory, CacheLayout.CopyEngineFolder);
        Directory.CreateDirectory(directory);

        // The name carries the local time to the second, the process id and a GUID, so two pastes
        // in the same second each get their own list.
        string listFile = Path.Combine(directory, $"{prefix}-{DateTime.Now:yyyyMMddHHmmss}-{Environment.ProcessId}-{Guid.NewGuid():N}.txt");
        var builder = new StringBuilder();
        foreach (string source in sources)
            builder.Append(source).Append("\r\n");

        // Encoding.Unicode writes UTF-16 little-endian with a byte order mark. Each source ends
        // with CRLF, including the last one.
        File.WriteAllText(listFile, builder.ToString(), Encoding.Unicode);
        // Runs after the write and only removes same-prefix lists older than one day, so the file
        // just written is never deleted here.
        CleanupOldListFiles(directory, prefix);
        return listFile;
    }

    private static void CleanupOldListFiles(string directory, string prefix) =>
        DeleteListFiles(directory, prefix, TimeSpan.FromDays(1));

    private static void DeleteListFiles(string directory, string prefix, TimeSpan? olderThan)
    {
        try
        {
            if (!Directory.Exists(directory))
                return;

            // With an age set, a file is deleted when its last write is before now minus that age.
            // Example: with one day, a list written 25 hours ago goes and one written 23 hours ago
            // stays. With null, the short-circuit below deletes every match and the threshold is
            // unused.
            DateTime threshold = olderThan is null ? DateTime.MaxValue : DateTime.UtcNow.Subtract(olderThan.Value);
            foreach (string path in Directory.EnumerateFiles(directory, prefix + "-*.txt"))
            {
                if (olderThan is null || File.GetLastWriteTimeUtc(path) < threshold)
                {
                    // A file that is locked or denied is skipped so the remaining files are still
                    // tried. Any other failure ends the whole cleanup silently.
                    try { File.Delete(path); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
        }
        catch
        {
        }
    }

    private static string BuildTeraCopyArguments(string listFile, string destination, bool move, bool overwriteOlder)
    {
        var builder = new StringBuilder();
        // Produces e.g. Move *"C:\Cache\copy-engine\dalmetia-teracopy-….txt" "D:\Backup"
        // /OverwriteOlder, where the asterisk before the quoted path marks it as a list file.
        builder.Append(move ? "Move" : "Copy").Append(" *\"");
        builder.Append(listFile);
        builder.Append("\" \"");
        builder.Append(destination);
        builder.Append('"');
        if (overwriteOlder)
            builder.Append(" /OverwriteOlder");
        return builder.ToString();
    }

    private static string BuildFastCopyInlineArguments(IReadOnlyList<string> sources, string destination, bool move)
    {
        var builder = new StringBuilder();
        // Move maps to move, and a copy maps to force_copy. Each source is quoted and followed by
        // a space, which is what the 3000-character check in TryFastCopy measures.
        builder.Append(move ? "/cmd=move " : "/cmd=force_copy ");
        builder.Append("/open_window ");
        foreach (string source in sources)
            builder.Append('"').Append(source).Append("\" ");
        builder.Append("/to=\"").Append(destination).Append('"');
        return builder.ToString();
    }

    /// <summary>
    /// Same command and window switches as the inline form, but the sources come from the list file
    /// named by /srcfile_w.
    /// </summary>
    private static string BuildFastCopyListArguments(string listFile, string destination, bool move) =>
        $"/cmd={(move ? "move" : "force_copy")} /open_window /srcfile_w=\"{listFile}\" /to=\"{destination}\"";

    // ------------------------------------------------------------------
    // 探测实现
    // ------------------------------------------------------------------

    /// <summary>现代 Windows 常见安装位置：环境变量 → 注册表 → 常见目录 → PATH → 有限自动扫描。</summary>
    private static string? DetectTeraCopy()
    {
        // The first non-null step wins, so the costly directory scan at the end runs only when
        // every cheaper source has failed.
        string? env = ResolveEnvironmentPath("TERACOPY_PATH", "TeraCopy.exe");
        if (env is not null) return env;

        string? result = Detect("TeraCopy.exe", "TeraCopy", CommonExePaths("TeraCopy.exe"));
        if (result is not null) return result;

        string? fromPath = FindOnPath("TeraCopy.exe");
        if (fromPath is not null) return fromPath;

        // 覆盖尚未写入注册表、安装在非常规位置或便携版解压位置的 TeraCopy。
        return ScanPortable("TeraCopy.exe", "teracopy");
    }

    private static string? DetectFastCopy()
    {
        string? env = ResolveEnvironmentPath("FASTCOPY_PATH", "FastCopy.exe");
        if (env is not null) return env;

        string? result = Detect("FastCopy.exe", "FastCopy", CommonExePaths("FastCopy.exe"));
        if (result is not null) return result;

        string? fromPath = FindOnPath("FastCopy.exe");
        if (fromPath is not null) return fromPath;

        return ScanPortable("FastCopy.exe", "fastcopy");
    }

    /// <summary>
    /// Entries are tried in PATH order, and the first folder holding the file wins. An entry that
    /// makes Path.Combine throw is skipped rather than ending the search.
    /// </summary>
    private static string? FindOnPath(string exeName)
    {
        string? pathEnv = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(pathEnv)) return null;
        foreach (string dir in pathEnv.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                string candidate = Path.Combine(dir.Trim('"'), exeName);
                if (File.Exists(candidate)) return candidate;
            }
            catch { }
        }
        return null;
    }

    /// <summary>从环境变量解析路径，变量可指向目录或可执行文件。</summary>
    private static string? ResolveEnvironmentPath(string variable, string exeName)
    {
        string? raw = Environment.GetEnvironmentVariable(variable);
        if (string.IsNullOrWhiteSpace(raw)) return null;

        // The variable may name a folder or a file. Example: "C:\Tools\TC" as an existing folder
        // becomes C:\Tools\TC\<exeName>. A value that names an existing file is returned as is,
        // whatever its file name.
        string path = raw.Trim().Trim('"');
        if (Directory.Exists(path))
            path = Path.Combine(path, exeName);

        return File.Exists(path) ? path : null;
    }

    private static IEnumerable<string> CommonExePaths(string exeName)
    {
        // The folder name is the executable name without ".exe". Up to four paths are yielded
        // lazily, and Detect returns the first one that exists.
        string folder = Path.GetFileNameWithoutExtension(exeName);
        string? programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string? programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string? localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        if (!string.IsNullOrWhiteSpace(programFiles))
            yield return Path.Combine(programFiles, folder, exeName);
        if (!string.IsNullOrWhiteSpace(programFilesX86))
            yield return Path.Combine(programFilesX86, folder, exeName);
        if (!string.IsNullOrWhiteSpace(localAppData))
        {
            yield return Path.Combine(localAppData, "Programs", folder, exeName);
            yield return Path.Combine(localAppData, folder, exeName);
        }
    }

    // ------------------------------------------------------------------
    // Tool folder: TeraCopy / FastCopy 自动探测
    // ------------------------------------------------------------------

    /// <summary>扫描固定盘与可移动盘、用户目录及执简同级目录，兼容绿色版的分散放置。</summary>
    private static string? ScanPortable(string exeName, string keyword)
    {
        var candidates = new List<string>();
        int visited = 0;

        foreach (string root in BuildPortableRoots())
        {
            // Drive roots search only keyword-matching or known-container children. Other roots,
            // such as the Desktop or a container folder, may also enter one level of unknown
            // folders.
            bool broadRoot = IsDriveRoot(root);

            SearchPortable(root, depth: 0, maxDepth: 2, allowUnknownChildren: !broadRoot,
                exeName, keyword, candidates, ref visited, directoryBudget: 1200);
            // One visited counter spans all roots, so the 1200-directory budget is total, not per
            // root. Because HashSet order is not defined, the roots reached before the budget runs
            // out can vary.
            if (visited >= 1200)
                break;
        }

        // Every hit from every root is collected first, and the choice between them is made once.
        return ChooseBestCandidate(candidates);
    }

    private static HashSet<string> BuildPortableRoots()
    {
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (DriveInfo drive in DriveInfo.GetDrives())
        {
            try
            {
                // Skips drives that are not ready and any drive that is neither fixed nor
                // removable. The && binds tighter than ||, so network and optical drives are never
                // scanned.
                if (!drive.IsReady || drive.DriveType != DriveType.Fixed && drive.DriveType != DriveType.Removable)
                {
                    continue;
                }

                string drivePath = drive.RootDirectory.FullName;
                roots.Add(drivePath);

                // A folder such as D:\Tools is added as its own root. As a non-root it may then
                // also descend into unknown child folders.
                foreach (string container in KnownContainerNames)
                    roots.Add(Path.Combine(drivePath, container));
            }
            catch
            {
                // 某些虚拟盘或拔出盘符会瞬时不可访问，仅跳过，不能影响粘贴。
            }
        }

        AddSpecialFolder(roots, Environment.SpecialFolder.DesktopDirectory);
        AddSpecialFolder(roots, Environment.SpecialFolder.MyDocuments);
        AddSpecialFolder(roots, Environment.SpecialFolder.LocalApplicationData);

        string downloadPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        if (Directory.Exists(downloadPath))
            roots.Add(downloadPath);

        // 开发/绿色版常把 TeraCopy 或 FastCopy 放在程序目录或其上级目录中。
        string? current = AppContext.BaseDirectory;
        // Adds at most four entries while walking upward from the application's base directory.
        // The loop stops early once GetParent returns null at the top.
        for (int i = 0; i < 4 && current is not null; i++)
        {
            roots.Add(current);
            current = Directory.GetParent(current)?.FullName;
        }

        string workingDirectory = Environment.CurrentDirectory;
        if (Directory.Exists(workingDirectory))
            roots.Add(workingDirectory);

        return roots;
    }

    private static void AddSpecialFolder(HashSet<string> roots, Environment.SpecialFolder folder)
    {
        string path = Environment.GetFolderPath(folder);
        if (Directory.Exists(path))
            roots.Add(path);
    }

    private static bool IsDriveRoot(string path)
    {
        try
        {
            // Example: "D:\" trims to "D:" and its root also trims to "D:", so it counts as a
            // drive root. "D:\Tools" differs from "D:", so it does not count.
            string fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
            string? root = Path.GetPathRoot(fullPath)?.TrimEnd(Path.DirectorySeparatorChar);
            return root?.Equals(fullPath, StringComparison.OrdinalIgnoreCase) == true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>受限深度优先搜索：控制次数避免扫描过深磁盘；跳过系统目录与 Junction/Symlink。</summary>
    private static void SearchPortable(string directory, int depth, int maxDepth, bool allowUnknownChildren,
        string exeName, string keyword, List<string> results, ref int visited, int directoryBudget)
    {
        // Every call counts as one visited directory, whether or not the file is found there.
        if (visited >= directoryBudget || !Directory.Exists(directory))
            return;

        Interlocked.Increment(ref visited);
        try
        {
            string candidate = Path.Combine(directory, exeName);
            if (File.Exists(candidate))
                results.Add(candidate);

            // The executable is checked before this return, so a folder at maxDepth is still
            // searched for the file, but its children are not listed.
            if (depth >= maxDepth)
                return;

            foreach (string child in Directory.EnumerateDirectories(directory))
            {
                string name = Path.GetFileName(child);
                if (SkippedDirectoryNames.Contains(name, StringComparer.OrdinalIgnoreCase))
                    continue;

                // 不跟随符号链接与 Junction。
                try
                {
                    if (File.GetAttributes(child).HasFlag(FileAttributes.ReparsePoint))
                        continue;
                }
                catch
                {
                    continue;
                }

                // Trace from the root D:\, where unknown children are not allowed. "Games" is
                // skipped. "Tools" is entered at depth 1 and allows unknown children, so
                // "Tools\Misc" is entered at depth 2 and only checked for the file. A keyword
                // match such as "Tools\teracopy-portable" raises maxDepth to 3, so its own
                // children are checked as well.
                bool match = name.Contains(keyword, StringComparison.OrdinalIgnoreCase);
                bool knownContainer = KnownContainerNames.Contains(name, StringComparer.OrdinalIgnoreCase);
                if (match)
                    SearchPortable(child, depth + 1, maxDepth: 3, allowUnknownChildren: true,
                        exeName, keyword, results, ref visited, directoryBudget);
                else if (knownContainer)
                    SearchPortable(child, depth + 1, maxDepth, allowUnknownChildren: true,
                        exeName, keyword, results, ref visited, directoryBudget);
                else if (allowUnknownChildren)
                    SearchPortable(child, depth + 1, maxDepth, allowUnknownChildren: false,
                        exeName, keyword, results, ref visited, directoryBudget);

                // Checked after each child so the loop stops as soon as any deeper call has used
                // up the shared budget.
                if (visited >= directoryBudget)
                    return;
            }
        }
        catch
        {
            // 权限错误等忽略，保持其余搜索继续。
        }
    }

    private static string? ChooseBestCandidate(List<string> candidates)
    {
        if (candidates.Count == 0)
            return null;

        // A folder that is both a root and a child of another root, such as D:\Tools, is visited
        // twice and can add the same hit twice.
        candidates = candidates.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // Example on a 64-bit OS: from D:\TC\X.exe and D:\TC\x64\X.exe, the x64 path wins even
        // though it is longer. Matching is by substring anywhere in the full path, ignoring case.
        if (Environment.Is64BitOperatingSystem)
        {
            string? x64 = candidates
                .Where(p => p.Contains("x64", StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => p.Length)
                .FirstOrDefault();
            if (x64 is not null)
                return x64;

            string? notX86 = candidates
                .Where(p => !p.Contains("x86", StringComparison.OrdinalIgnoreCase)
                    && !p.Contains("32bit", StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => p.Length)
                .FirstOrDefault();
            if (notX86 is not null)
                return notX86;
        }

        // Used on a 32-bit OS, or when every hit mentions x86 or 32bit. The shortest path is
        // taken, and First cannot fail because the list was checked as non-empty above.
        return candidates.OrderBy(p => p.Length).First();
    }

    /// <summary>Detect: Uninstall → App Paths → well-known paths。</summary>
    private static string? Detect(string exeName, string folderName, IEnumerable<string> commonPaths)
    {
        // The uninstall phase runs in full before App Paths, and the fixed folders are tried last.
        string appPathKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exeName;

        foreach (RegistryKey hive in GetRegistryBases())
        {
            try
            {
                using RegistryKey? uninstall = hive.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                if (uninstall is null) continue;

                // Keeps only entries whose DisplayName contains folderName, ignoring case.
                // InstallLocation is searched before the command-style values.
                foreach (string name in uninstall.GetSubKeyNames())
                {
                    using RegistryKey? sub = uninstall.OpenSubKey(name);
                    string? displayName = sub?.GetValue("DisplayName") as string;
                    if (displayName is null ||
                        !displayName.Contains(folderName, StringComparison.OrdinalIgnoreCase))
                        continue;

                    string? installLocation = sub?.GetValue("InstallLocation") as string;
                    if (!string.IsNullOrWhiteSpace(installLocation))
                    {
                        string? hit = FindExeNearby(installLocation, exeName);
                        if (hit is not null) return hit;
                    }

                    // These values hold a command line rather than a bare path, so
                    // ExtractCommandPath takes the path part. An exact match on the executable
                    // name returns directly, and otherwise the search looks near that file's
                    // folder.
                    foreach (string value in new[] { "DisplayIcon", "UninstallString", "QuietUninstallString" })
                    {
                        string? commandPath = ExtractCommandPath(sub?.GetValue(value) as string);
                        if (commandPath is null) continue;

                        if (Path.GetFileName(commandPath).Equals(exeName, StringComparison.OrdinalIgnoreCase)
                            && File.Exists(commandPath))
                            return commandPath;

                        string? directory = Path.GetDirectoryName(commandPath);
                        string? nearby = FindExeNearby(directory, exeName);
                        if (nearby is not null) return nearby;
                    }
                }
            }
            catch { } // ignore per hive
            finally { hive.Dispose(); }
        }

        // GetRegistryBases opens new base keys on each enumeration, so this loop does not reuse
        // the handles disposed in the first loop.
        foreach (RegistryKey hive in GetRegistryBases())
        {
            try
            {
                using RegistryKey? key = hive.OpenSubKey(appPathKey);
                // Reads the key's default value. A missing key, a non-string value or a blank
                // value moves on to the next hive.
                if (key?.GetValue(null) is not string raw || string.IsNullOrWhiteSpace(raw)) continue;

                string path = raw.Trim().Trim('"');
                if (Path.GetFileName(path).Equals(exeName, StringComparison.OrdinalIgnoreCase) && File.Exists(path))
                    return path;

                string? directoryHit = FindExeNearby(Path.GetDirectoryName(path), exeName);
                if (directoryHit is not null) return directoryHit;
            }
            catch { } // ignore per hive
            finally { hive.Dispose(); }
        }

        // Reached only when no registry entry led to an existing file.
        foreach (string candidate in commonPaths)
        {
            if (File.Exists(candidate)) return candidate;
        }

        return null;
    }

    // ------------------------------------------------------------------
    // Registry 辅助
    // ------------------------------------------------------------------

    private static IEnumerable<RegistryKey> GetRegistryBases()
    {
        // The yield is lazy, so each key opens only when the caller reaches it, and the caller
        // disposes each key. A 32-bit OS gets the 32-bit local machine view and the current user
        // hive only.
        yield return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
        if (Environment.Is64BitOperatingSystem)
            yield return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        yield return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
    }

    private static string? ExtractCommandPath(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        string trimmed = raw.Trim();
        // A leading quote returns the text up to the next quote. Example:
        // "\"C:\Apps\X\remove.exe\" /S" gives C:\Apps\X\remove.exe.
        if (trimmed.StartsWith('"'))
        {
            int end = trimmed.IndexOf('"', 1);
            if (end > 1)
                return trimmed.Substring(1, end - 1);
        }

        int firstSpace = trimmed.IndexOfAny([' ', '\t']);
        string pathPart = firstSpace >= 0 ? trimmed.Substring(0, firstSpace) : trimmed;
        // Unquoted values are cut at the first space or tab, then at the first comma. Example:
        // "C:\Apps\X\x.exe,0" gives C:\Apps\X\x.exe.
        if (pathPart.Contains(','))
            pathPart = pathPart.Split(',')[0];

        return string.IsNullOrWhiteSpace(pathPart) ? null : pathPart;
    }

    private static string? FindExeNearby(string? directory, string exeName)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) return null;
        int visited = 0;
        // Each lookup gets a fresh counter, and searches the folder plus two levels of subfolders
        // with a cap of 80 directories.
        return FindExeNearby(directory, exeName, depth: 2, ref visited, budget: 80);
    }

    private static string? FindExeNearby(string? directory, string exeName, int depth, ref int visited, int budget)
    {
        if (visited >= budget || !Directory.Exists(directory)) return null;
        Interlocked.Increment(ref visited);

        try
        {
            string candidate = Path.Combine(directory, exeName);
            // Returns the first hit found depth-first in enumeration order. Unlike ScanPortable,
            // it does not collect several hits and choose between them.
            if (File.Exists(candidate)) return candidate;
            if (depth == 0) return null;

            foreach (string child in Directory.EnumerateDirectories(directory))
            {
                string name = Path.GetFileName(child);
                if (SkippedDirectoryNames.Contains(name, StringComparer.OrdinalIgnoreCase))
                    continue;

                try
                {
                    if (File.GetAttributes(child).HasFlag(FileAttributes.ReparsePoint))
                        continue;
                }
                catch
                {
                    continue;
                }

                string? hit = FindExeNearby(child, exeName, depth - 1, ref visited, budget);
                if (hit is not null) return hit;
            }
        }
        catch
        {
            // ignore
        }

        return null;
    }
}
