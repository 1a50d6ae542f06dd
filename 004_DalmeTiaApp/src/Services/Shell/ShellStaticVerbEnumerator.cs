/*
 * Lists commands that registry entries place on the folder-background context menu by reading
 * Directory\Background\shell under HKLM and then HKCU. A verb subkey is kept only if it is not
 * extended or velocity-hidden and has both display text and a command subkey. The shared seen set
 * drops any verb whose text already appeared, so a machine-wide entry wins over a per-user one
 * with the same text. Display text comes from MUIVerb, then the default value, then the key name,
 * with indirect "@" strings resolved through the shell.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace DalmeTia.App.Services.Shell;

/// <summary>
/// 直接从注册表列出空白处 Shell verb。桌面/此电脑的 Shell 视图不暴露空白处
/// IContextMenu，但用户和其他程序会把命令静态写进 Directory\Background\shell。
/// </summary>
public static class ShellStaticVerbEnumerator
{
    private const string BackgroundShellKey = @"Directory\Background\shell";

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SHLoadIndirectString(string pszSource, StringBuilder pszOutBuf, int cchOutBuf, IntPtr ppvReserved);

    public static List<StaticVerb> EnumerateForBackground()
    {
        var result = new List<StaticVerb>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        ReadRoot(RegistryHive.LocalMachine, result, seen);
        ReadRoot(RegistryHive.CurrentUser, result, seen);
        Serilog.Log.Information("[静态动词] 枚举到 {Count} 个空白处静态动词", result.Count);
        return result;
    }

    private static void ReadRoot(RegistryHive hive, List<StaticVerb> result, HashSet<string> seen)
    {
        // Uses the native view on 64-bit Windows, so entries in the 64-bit registry are read even
        // from a 32-bit process.
        var view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
        try
        {
            using var root = RegistryKey.OpenBaseKey(hive, view);
            using var shell = root.OpenSubKey($@"SOFTWARE\Classes\{BackgroundShellKey}");
            if (shell is null) return;

            foreach (var keyName in shell.GetSubKeyNames())
            {
                using var verbKey = shell.OpenSubKey(keyName);
                if (verbKey is null) continue;
                // Extended 动词只在按住 Shift 时出现，与更多菜单不显示它一致
                if (verbKey.GetValue("Extended") is not null) continue;
                // As with Extended, only the value's presence is checked; its data is never read.
                if (verbKey.GetValue("HideBasedOnVelocityId") is not null) continue;

                var text = ReadDisplayText(verbKey, keyName);
                if (string.IsNullOrWhiteSpace(text)) continue;
                var command = ReadCommand(verbKey);
                // 没有 command 的节点也可能有 DropTarget（例如 Sandbox 的代理），
                // 这类动词不能直接以空转发启动
                if (string.IsNullOrWhiteSpace(command)) continue;
                // Deduplication runs after the filters, so a skipped entry does not block a later
                // one with the same text; matching ignores case.
                if (!seen.Add(text)) continue;

                result.Add(new StaticVerb
                {
                    KeyName = keyName,
                    Text = text,
                    Command = command,
                    IconPath = verbKey.GetValue("Icon") as string ?? string.Empty
                });
            }
        }
        catch (Exception ex)
        {
            // A failure ends the whole hive, but verbs already added from that hive stay in the
            // result.
            Serilog.Log.Debug(ex, "[静态动词] 读取注册表失败: {Hive}", hive);
        }
    }

    private static string ReadDisplayText(RegistryKey verbKey, string fallback)
    {
        var raw = verbKey.GetValue("MUIVerb") as string;
        if (string.IsNullOrWhiteSpace(raw))
            raw = verbKey.GetValue(null) as string;
        // The key-name fallback is returned as is, without access-suffix stripping.
        if (string.IsNullOrWhiteSpace(raw)) return fallback;

        var text = raw.Trim();
        if (text.StartsWith('@'))
        {
            var indirect = TryLoadIndirectString(text);
            // If resolution fails, the raw "@..." text is kept and shown.
            if (!string.IsNullOrWhiteSpace(indirect)) text = indirect;
        }
        return ShellTextUtility.StripAccessSuffix(text);
    }

    private static string ReadCommand(RegistryKey verbKey)
    {
        // The command is the command subkey's default value. The verb key's own default value is
        // its display name, so a verb with no command subkey has no command.
        using (var commandKey = verbKey.OpenSubKey("command"))
        {
            if (commandKey?.GetValue(null) is string cmd && !string.IsNullOrWhiteSpace(cmd))
                return cmd.Trim();
        }
        return string.Empty;
    }

    private static string TryLoadIndirectString(string source)
    {
        try
        {
            var buffer = new StringBuilder(512);
            var result = SHLoadIndirectString(source, buffer, buffer.Capacity, IntPtr.Zero);
            // Only an HRESULT of 0 counts as success; anything else returns an empty string, so
            // the caller keeps the raw text.
            return result == 0 ? buffer.ToString() : string.Empty;
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "[静态动词] 解析间接字符串失败: {Source}", source);
            return string.Empty;
        }
    }

    /// <summary>
    /// Holds one enumerated verb: KeyName is the registry subkey, Text the resolved display text,
    /// Command the trimmed command template, and IconPath the raw Icon value or empty.
    /// </summary>
    public sealed class StaticVerb
    {
        public string KeyName { get; init; } = string.Empty;

        public string Text { get; init; } = string.Empty;

        /// <summary>含 %V/%1 的注册表命令模板。</summary>
        public string Command { get; init; } = string.Empty;

        public string IconPath { get; init; } = string.Empty;
    }
}
