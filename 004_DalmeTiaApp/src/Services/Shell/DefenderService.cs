/*
 * Locates the command-line scanner for Windows Defender and starts one scan process per file. The
 * found path is cached in a static field, and the search runs again at most once per 10 seconds,
 * and only while the cached file is missing. Locate prefers the highest parseable version folder
 * under ProgramData and otherwise falls back to Program Files. Scan does not wait for the
 * processes it starts.
 */
using System.Diagnostics;
using System.IO;

namespace DalmeTia.App.Services.Shell;

/// <summary>
/// 调用 Windows Defender 命令行扫描器（MpCmdRun.exe）查杀文件。
/// </summary>
public static class DefenderService
{
    private static string? _mpCmdRunPath;
    private static DateTime _lastScanUtc = DateTime.MinValue;

    public static bool IsAvailable
    {
        get
        {
            RefreshAvailability();
            return IsUsable();
        }
    }

    public static void RefreshAvailability()
    {
        // A path that still exists is never searched for again.
        if (IsUsable())
            return;
        if ((DateTime.UtcNow - _lastScanUtc).TotalSeconds < 10)
            return;
        _lastScanUtc = DateTime.UtcNow;
        _mpCmdRunPath = Locate();
    }

    public static string AvailabilitySignature
    {
        get
        {
            RefreshAvailability();
            if (!IsUsable())
                return "defender|missing";
            try
            {
                var info = new System.IO.FileInfo(_mpCmdRunPath!);
                // Changes when the executable moves, or when its size or write time changes.
                return $"defender|{info.FullName}:{info.Length}:{info.LastWriteTimeUtc.Ticks}";
            }
            catch
            {
                return "defender|unreadable";
            }
        }
    }

    private static bool IsUsable() => _mpCmdRunPath is not null && File.Exists(_mpCmdRunPath);

    /// <summary>扫描指定文件；成功返回 true。</summary>
    public static bool Scan(IReadOnlyList<string> files, out string error)
    {
        error = string.Empty;
        if (!IsAvailable)
        {
            error = "未找到 MpCmdRun.exe，Defender 可能已被关闭或卸载";
            return false;
        }

        try
        {
            // An empty list starts nothing and still returns true. If a start fails midway, the
            // processes already started keep running and false is returned.
            foreach (string file in files)
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = _mpCmdRunPath!,
                    Arguments = "-Scan -ScanType 3 -File \"" + file + "\"",
                    UseShellExecute = true,
                })?.Dispose();
            }
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    private static string? Locate()
    {
        string platformDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Microsoft", "Windows Defender", "Platform");

        if (Directory.Exists(platformDir))
        {
            var candidates = new List<(Version version, string path)>();
            foreach (string dir in Directory.EnumerateDirectories(platformDir))
            {
                string name = Path.GetFileName(dir).Split('-')[0];
                Version? version = Version.TryParse(name, out var parsed) ? parsed : null;
                string exe = Path.Combine(dir, "MpCmdRun.exe");
                if (version is not null && File.Exists(exe))
                    candidates.Add((version, exe));
            }

            if (candidates.Count > 0)
            {
                // Sorts in descending order, so index 0 holds the highest version.
                candidates.Sort((a, b) => b.version.CompareTo(a.version));
                return candidates[0].path;
            }
        }

        string fallback = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Windows Defender", "MpCmdRun.exe");
        return File.Exists(fallback) ? fallback : null;
    }
}
