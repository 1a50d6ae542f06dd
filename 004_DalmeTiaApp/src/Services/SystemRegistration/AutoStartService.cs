using Microsoft.Win32;

namespace DalmeTia.App.Services.SystemRegistration;

/// <summary>
/// 开机自启 = HKCU Run 开关（§9.11）：值名 "执简"，值为当前可执行文件路径。
/// 不作为设置项保存（启动时检查）。
/// </summary>
public sealed class AutoStartService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public const string ValueName = "执简";

    public string ExecutablePath => Environment.ProcessPath ?? string.Empty;

    public bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, false);
        var value = key?.GetValue(ValueName) as string;
        // A value that is only whitespace counts as disabled.
        return value is not null && !string.IsNullOrWhiteSpace(value);
    }

    public void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true)
            ?? Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (enabled)
        {
            var path = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new InvalidOperationException("无法获取当前程序的可执行文件路径。");
            }

            // Enabling overwrites any existing value with the current executable path.
            key.SetValue(ValueName, path);
        }
        else if (key.GetValue(ValueName) is not null)
        {
            // The value is deleted only when it is present, and a missing value does not throw.
            key.DeleteValue(ValueName, false);
        }
    }
}
