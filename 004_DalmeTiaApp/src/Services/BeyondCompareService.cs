/*
 * Keeps one process-wide executable path in static fields, and looks it up again at most every 10
 * seconds while it is missing. TryCompare refreshes the lookup, checks that both sides exist and
 * have the same kind, and then starts the program without waiting for it.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace DalmeTia.App.Services;

/// <summary>调用已安装的 Beyond Compare 比较两个文件或文件夹。</summary>
public static class BeyondCompareService
{
    /// <summary>
    /// Null until Locate finds an existing BCompare.exe.
    /// </summary>
    private static string? _executable;
    private static DateTime _lastScanUtc = DateTime.MinValue;

    public static bool IsAvailable => _executable is not null && File.Exists(_executable);

    /// <summary>程序位置或文件变化时随之变化。</summary>
    public static string AvailabilitySignature
    {
        get
        {
            if (!IsAvailable)
            {
                return "beyond|missing";
            }

            // Changes when the executable moves or is replaced, because the path, size and write
            // time all feed the string.
            var info = new FileInfo(_executable!);
            return $"beyond|{info.FullName}:{info.Length}:{info.LastWriteTimeUtc.Ticks}";
        }
    }

    /// <summary>找不到时最多每 10 秒重新查找一次。</summary>
    public static void RefreshAvailability()
    {
        // Skips the scan while a known path still exists, or when the last scan was under 10
        // seconds ago.
        if (IsAvailable || DateTime.UtcNow - _lastScanUtc < TimeSpan.FromSeconds(10))
        {
            return;
        }

        _lastScanUtc = DateTime.UtcNow;
        _executable = Locate();
    }

    /// <summary>启动比较；两边必须都存在，且同为文件或同为文件夹。</summary>
    public static bool TryCompare(string left, string right, out string failure)
    {
        RefreshAvailability();
        if (!IsAvailable)
        {
            failure = "未检测到 Beyond Compare";
            return false;
        }

        // The kind of the left path decides the check. For example, a left file and a right folder
        // fail because File.Exists(right) is false. A missing left path is treated as a file and
        // fails its own check.
        var leftIsFolder = Directory.Exists(left);
        if (!(leftIsFolder ? Directory.Exists(right) : File.Exists(right)) || (!leftIsFolder && !File.Exists(left)))
        {
            failure = "两侧必须都存在，并且同为文件或同为文件夹";
            return false;
        }

        try
        {
            // Each path is wrapped in double quotes exactly as given. Launch errors are returned
            // as the failure text instead of being thrown.
            using var _ = Process.Start(new ProcessStartInfo(_executable!, $"\"{left}\" \"{right}\"") { UseShellExecute = false });
            failure = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            failure = ex.Message;
            return false;
        }
    }

    private static string? Locate()
    {
        var candidates = new List<string>();
        // Versions are tried newest first, each as registry value, then Program Files, then
        // Program Files (x86). So a version 5 install beats any version 4 path.
        foreach (var version in new[] { "5", "4", "3" })
        {
            try
            {
                if (Registry.GetValue($@"HKEY_CURRENT_USER\Software\Scooter Software\Beyond Compare {version}", "ExePath", null) is string fromRegistry)
                {
                    candidates.Add(fromRegistry);
                }
            }
            catch (Exception)
            {
                // No registry here: only the folders below are tried.
            }

            candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), $"Beyond Compare {version}", "BCompare.exe"));
            candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), $"Beyond Compare {version}", "BCompare.exe"));
        }

        // Registry values are checked with File.Exists too, so a stale entry falls through to the
        // next candidate.
        return candidates.FirstOrDefault(File.Exists);
    }
}
