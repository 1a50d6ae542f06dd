using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace DalmeTia.App.Services.Shell;

/// <summary>
/// 静态 verb 启动器。命令形如 <c>"exe" "path" %V</c>：
/// 必须按首个双引号拆分可执行路径和参数，把替换后的整串交给 <c>cmd /c</c>
/// 会触发「必须把命令用引号括起来」——cmd 只剥离首尾恰好一对引号。
/// </summary>
public static class ShellStaticVerbLauncher
{
    public static bool Launch(string commandTemplate, string folderPath, out string error)
    {
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(commandTemplate))
        {
            error = "注册表里没有可用的命令";
            return false;
        }

        // The folder path is substituted raw, without quotes, so quoting must already be in the
        // template. With D:\team docs, "tool.exe" "%V" becomes "tool.exe" "D:\team docs".
        var expanded = ExpandPlaceholders(commandTemplate, folderPath);
        if (!SplitCommandLine(expanded, out var exe, out var arguments))
        {
            error = "无法解析命令：" + expanded;
            return false;
        }

        try
        {
            // Going through the shell lets file associations resolve as well as plain executables.
            // The working directory falls back to the current directory when the folder is
            // missing.
            var info = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = arguments,
                WorkingDirectory = Directory.Exists(folderPath) ? folderPath : Environment.CurrentDirectory,
                UseShellExecute = true
            };
            Process.Start(info);
            Serilog.Log.Information("[静态动词] 已启动 {Exe} {Args}", exe, arguments);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            Serilog.Log.Warning(ex, "[静态动词] 启动失败: {Command}", expanded);
            return false;
        }
    }

    /// <summary>
    /// Only environment variables are expanded here. Placeholders stay as they are, since only the
    /// executable part is returned.
    /// </summary>
    public static string? TryGetExecutable(string commandTemplate)
    {
        if (string.IsNullOrWhiteSpace(commandTemplate)) return null;
        var expanded = Environment.ExpandEnvironmentVariables(commandTemplate.Trim());
        return SplitCommandLine(expanded, out var exe, out _) ? exe : null;
    }

    private static string ExpandPlaceholders(string template, string folderPath)
    {
        // Placeholders match in any case, so %v and %V are both replaced. Environment variables
        // are expanded first and all placeholders are replaced in one pass, so percent signs in
        // the substituted folder path are left as they are.
        return Regex.Replace(Environment.ExpandEnvironmentVariables(template), "%[V1WL]", _ => folderPath, RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// 引号形式按注册表语义取到下一个 <c>"</c>；裸路径优先采用最长的有效文件前缀，
    /// 使参数里出现空格（如「团队 资料」）时仍能拆分正确。
    /// </summary>
    private static bool SplitCommandLine(string commandLine, out string exe, out string arguments)
    {
        exe = string.Empty;
        arguments = string.Empty;
        var line = commandLine.Trim();
        if (line.Length == 0) return false;

        if (line[0] == '"')
        {
            // A quoted executable ends at the next quote. Without a closing quote, the line cannot
            // be split.
            var closing = line.IndexOf('"', 1);
            if (closing < 0) return false;
            exe = line[1..closing];
            arguments = line[(closing + 1)..].Trim();
            return exe.Length > 0;
        }

        // With no space at all, or when the whole line is an existing file, the whole line is the
        // executable and there are no arguments.
        var firstSpace = line.IndexOf(' ');
        if (firstSpace < 0 || File.Exists(line))
        {
            exe = line;
            return true;
        }

        // This tries prefixes ending at each space, longest first, and takes the first one that is
        // an existing file. For C:\Program Files\T\t.exe D:\a b it rejects ...\t.exe D:\a, accepts
        // ...\t.exe, and leaves D:\a b as arguments.
        var lastSpace = line.LastIndexOf(' ');
        while (lastSpace > firstSpace)
        {
            var candidate = line[..lastSpace].TrimEnd();
            if (File.Exists(candidate))
            {
                exe = candidate;
                arguments = line[(lastSpace + 1)..].Trim();
                return true;
            }
            lastSpace = line.LastIndexOf(' ', lastSpace - 1);
        }

        // If no prefix matched, the text up to the first space is used without a disk check, so
        // commands found through PATH still split.
        exe = line[..firstSpace];
        arguments = line[(firstSpace + 1)..].Trim();
        return true;
    }
}
