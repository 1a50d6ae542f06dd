using System.Diagnostics;

namespace DalmeTia.App.Services;

/// <summary>启动外部程序（终端、命令行外壳），可要求以管理员身份运行。</summary>
public sealed class ProcessLauncher
{
    private static string? _windowsTerminalPath;

    /// <summary>是否装有 Windows Terminal（wt.exe）。</summary>
    public static bool IsWindowsTerminalAvailable => _windowsTerminalPath is not null;

    /// <summary>wt.exe 的位置变化时随之变化，用于右键菜单缓存签名。</summary>
    public static string WindowsTerminalSignature => "wt|" + (_windowsTerminalPath ?? "missing");

    /// <summary>在用户的 WindowsApps 目录与 PATH 中查找 wt.exe。</summary>
    public static void RefreshWindowsTerminalAvailability()
    {
        var candidates = new List<string>
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps", "wt.exe"),
        };
        foreach (var directory in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            candidates.Add(Path.Combine(directory.Trim(), "wt.exe"));
        }

        _windowsTerminalPath = candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>给路径加引号；驱动器根（"C:\"）会让命令行把 "\\" 后的 " 当成转义，
    /// 整个参数被吞掉，所以此时多补一个反斜杠让最后一个 " 前是偶数个反斜杠。</summary>
    public static string QuotePath(string path)
    {
        // Example: "C:\" becomes "C:\\" inside quotes, so the closing quote follows an even number
        // of backslashes and still ends the argument. "D:\data" is quoted unchanged. Any path
        // ending in a backslash is doubled, not only drive roots.
        var escaped = path.EndsWith('\\') ? path + "\\" : path;
        return "\"" + escaped + "\"";
    }

    /// <summary>
    /// 经由外壳启动；<paramref name="asAdmin"/> 时用 runas 请求提权，用户在 UAC 中拒绝会抛出
    /// <see cref="System.ComponentModel.Win32Exception"/>。
    /// </summary>
    public void Launch(string fileName, string? arguments = null, string? workingDirectory = null, bool asAdmin = false)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments ?? string.Empty,
            UseShellExecute = true,
        };
        if (!string.IsNullOrEmpty(workingDirectory))
        {
            startInfo.WorkingDirectory = workingDirectory;
        }

        if (asAdmin)
        {
            startInfo.Verb = "runas";
        }

        using var _ = Process.Start(startInfo);
    }
}
