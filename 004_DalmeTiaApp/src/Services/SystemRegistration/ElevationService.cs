using System.Diagnostics;
using System.Security.Principal;

namespace DalmeTia.App.Services.SystemRegistration;

/// <summary>
/// 管理员权限管理（§9.9.1）：
/// - IsRunningElevated：读 Security Principal API，不写注册表；
/// - RelaunchElevated：UAC 对话框（=系统安全确认），只提权本应用当前进程。
/// </summary>
public sealed class ElevationService
{
    public bool IsRunningElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// 以管理员身份重启当前进程。返回 true=子进程已启动（调用方应自行退出），
    /// false=用户在 UAC 对话框中取消。
    /// </summary>
    public bool RelaunchElevated()
    {
        // A missing path throws instead of returning false, because false is reserved for a
        // cancelled UAC prompt.
        var executable = Environment.ProcessPath
            ?? throw new InvalidOperationException("无法确定当前可执行文件路径，不能提权重启。");

        // The runas verb only takes effect with UseShellExecute set to true.
        var startInfo = new ProcessStartInfo
        {
            FileName = executable,
            WorkingDirectory = AppContext.BaseDirectory,
            UseShellExecute = true,
            Verb = "runas"
        };

        // 透传原命令行参数（跳过 exe 路径本身）。
        var args = Environment.GetCommandLineArgs();
        // Index 0 is the executable itself, so copying starts at 1. ArgumentList quotes each
        // argument separately.
        for (var i = 1; i < args.Length; i++)
        {
            startInfo.ArgumentList.Add(args[i]);
        }

        try
        {
            Process.Start(startInfo);
            return true;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223) // ERROR_CANCELLED
        {
            return false;
        }
    }
}
