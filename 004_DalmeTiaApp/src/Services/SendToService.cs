using System.Diagnostics;

namespace DalmeTia.App.Services;

/// <summary>"发送到"菜单中的一个目标：显示名与 SendTo 目录中的条目路径。</summary>
public sealed record SendToTarget(string DisplayName, string TargetPath);

/// <summary>
/// 用户 SendTo 目录里可直接启动的条目（快捷方式与程序）；发送即把选中项作为参数交给它。
/// 外壳自己的投放目标（压缩文件夹、邮件等）没有可执行的程序，不列出。
/// </summary>
public static class SendToService
{
    private static readonly HashSet<string> LaunchableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".lnk", ".exe", ".bat", ".cmd",
    };

    public static IReadOnlyList<SendToTarget> Enumerate()
    {
        var folder = Environment.GetFolderPath(Environment.SpecialFolder.SendTo);
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
        {
            return [];
        }

        return new DirectoryInfo(folder).EnumerateFiles()
            .Where(file => !file.Attributes.HasFlag(FileAttributes.Hidden) && LaunchableExtensions.Contains(file.Extension))
            .OrderBy(file => file.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(file => new SendToTarget(Path.GetFileNameWithoutExtension(file.Name), file.FullName))
            .ToList();
    }

    /// <summary>启动目标并把每个源路径作为一个参数传入。</summary>
    public static bool Launch(SendToTarget target, IReadOnlyList<string> sources, out string error)
    {
        try
        {
            var startInfo = new ProcessStartInfo(target.TargetPath)
            {
                UseShellExecute = true,
                Arguments = string.Join(" ", sources.Select(s => "\"" + s + "\"")),
            };
            using var _ = Process.Start(startInfo);
            error = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }
}
