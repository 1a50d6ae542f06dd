/*
 * Holds the located Bandizip folder per instance. _folder is null until RefreshAvailability finds
 * a folder containing both executables, and until then GuiPath and Console throw
 * InvalidOperationException. Compress blocks until bz.exe exits and reports success from the exit
 * code. Extract returns the running process so the caller can read its output. The GUI calls
 * return as soon as Bandizip.exe has started.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.Win32;

namespace DalmeTia.App.Services;

/// <summary>
/// 调用已安装的 Bandizip：压缩与解压走命令行版 bz.exe（无界面，可读输出），
/// 打开压缩包与新建压缩包对话框走图形版 Bandizip.exe。
/// </summary>
public sealed class BandizipService
{
    /// <summary>
    /// Case-insensitive. Path.GetExtension yields only the last suffix, so "a.tar.gz" matches
    /// through ".gz".
    /// </summary>
    private static readonly HashSet<string> ArchiveExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".zip", ".7z", ".rar", ".tar", ".gz", ".tgz", ".bz2", ".xz", ".zst", ".iso", ".cab", ".lzh", ".alz", ".egg",
    };

    private string? _folder;
    /// <summary>
    /// MinValue makes the first RefreshAvailability call scan at once.
    /// </summary>
    private DateTime _lastScanUtc = DateTime.MinValue;

    /// <summary>装有 Bandizip（bz.exe 与 Bandizip.exe 都在）。</summary>
    public bool IsAvailable => IsUsable(_folder);

    /// <summary>安装位置或程序文件变化时随之变化。</summary>
    public string AvailabilitySignature
    {
        get
        {
            // Built from the full path, size and last write time of Bandizip.exe, so moving,
            // reinstalling or updating it changes the string.
            if (!IsUsable(_folder))
            {
                return "bandizip|missing";
            }

            var info = new FileInfo(Path.Combine(_folder!, "Bandizip.exe"));
            return $"bandizip|{info.FullName}:{info.Length}:{info.LastWriteTimeUtc.Ticks}";
        }
    }

    /// <summary>按扩展名判断是否为压缩包。</summary>
    public static bool IsArchive(string path) => ArchiveExtensions.Contains(Path.GetExtension(path));

    /// <summary>找不到时最多每 10 秒重新查找一次。</summary>
    public void RefreshAvailability()
    {
        // A folder that is still usable is never rescanned. If the executables disappear, the next
        // call at least 10 seconds after the last scan looks again.
        if (IsUsable(_folder) || DateTime.UtcNow - _lastScanUtc < TimeSpan.FromSeconds(10))
        {
            return;
        }

        _lastScanUtc = DateTime.UtcNow;
        _folder = Locate();
    }

    /// <summary>压缩为 zip 或 7z，等待完成，退出码 0 为成功。</summary>
    public bool Compress(string archivePath, IReadOnlyList<string> sources, bool sevenZip)
    {
        // The arguments are "c -y", the format switch, then the archive and each source passed
        // through ProcessLauncher.QuotePath, all separated by single spaces.
        var arguments = new StringBuilder("c -y ");
        arguments.Append(sevenZip ? "-fmt:7z " : "-fmt:zip ");
        arguments.Append(ProcessLauncher.QuotePath(archivePath));
        foreach (var source in sources)
        {
            arguments.Append(' ').Append(ProcessLauncher.QuotePath(source));
        }

        // Runs in the archive's folder. A path with no directory part gives null, which Console
        // turns into an empty working directory.
        using var process = Process.Start(Console(arguments.ToString(), Path.GetDirectoryName(archivePath)));
        // Process.Start can return null, which is reported as a failure.
        if (process is null)
        {
            return false;
        }

        // Blocks the calling thread until bz.exe exits.
        process.WaitForExit();
        return process.ExitCode == 0;
    }

    /// <summary>打开 Bandizip 的新建压缩包对话框，预填目标与文件。</summary>
    public void ShowNewArchiveDialog(string archivePath, IReadOnlyList<string> sources)
    {
        var arguments = "a " + ProcessLauncher.QuotePath(archivePath) + string.Concat(sources.Select(s => " " + ProcessLauncher.QuotePath(s)));
        // Disposing releases only this process handle; Bandizip keeps running.
        using var _ = Process.Start(new ProcessStartInfo(GuiPath, arguments) { UseShellExecute = false });
    }

    /// <summary>用 Bandizip 查看压缩包。</summary>
    public void OpenInBandizip(string archivePath)
    {
        using var _ = Process.Start(new ProcessStartInfo(GuiPath, ProcessLauncher.QuotePath(archivePath)) { UseShellExecute = false });
    }

    /// <summary>
    /// 启动解压并返回进程（标准输出与错误已重定向，由调用方读取并等待）；Here 解压到目标目录，
    /// Smart 在需要时建同名文件夹，ToNamedFolder 总是解压到同名文件夹。
    /// </summary>
    public Process? Extract(string archivePath, string targetFolder, ExtractMode mode)
    {
        // Here falls to the default arm and adds no target switch, so files go straight into
        // targetFolder.
        var target = mode switch
        {
            ExtractMode.Smart => "-target:auto ",
            ExtractMode.ToNamedFolder => "-target:name ",
            _ => string.Empty,
        };
        var startInfo = Console($"x -y {target}-o:{ProcessLauncher.QuotePath(targetFolder)} {ProcessLauncher.QuotePath(archivePath)}", targetFolder);
        // Both streams are redirected, so the caller must drain them while waiting, or bz.exe can
        // stall on a full pipe.
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        return Process.Start(startInfo);
    }

    private string GuiPath => Path.Combine(_folder ?? throw new InvalidOperationException("未检测到 Bandizip"), "Bandizip.exe");

    private ProcessStartInfo Console(string arguments, string? workingDirectory) =>
        new(Path.Combine(_folder ?? throw new InvalidOperationException("未检测到 Bandizip"), "bz.exe"), arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = workingDirectory ?? string.Empty,
        };

    /// <summary>
    /// Both executables must exist in the folder. A null folder is never usable.
    /// </summary>
    private static bool IsUsable(string? folder) =>
        folder is not null && File.Exists(Path.Combine(folder, "Bandizip.exe")) && File.Exists(Path.Combine(folder, "bz.exe"));

    /// <summary>先看注册表里的安装位置，再看常见的安装目录。</summary>
    private static string? Locate()
    {
        // Order matters because the first usable candidate wins: the App Paths entry, whose
        // directory is taken from the registered exe path, then the per-user ProgramFolder value,
        // then the three standard folders. Null entries are allowed and fail IsUsable.
        var candidates = new List<string?>();
        try
        {
            candidates.Add(Path.GetDirectoryName(Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\Bandizip.exe", null, null) as string));
            candidates.Add(Registry.GetValue(@"HKEY_CURRENT_USER\Software\Bandizip", "ProgramFolder", null) as string);
        }
        catch (Exception)
        {
            // No registry here: only the folders below are tried.
        }

        candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Bandizip"));
        candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Bandizip"));
        candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Bandizip"));
        return candidates.FirstOrDefault(IsUsable);
    }
}
