/*
 * Creates a Windows shortcut file through late-bound WScript.Shell COM automation. CreateShortcut
 * on the shell object returns a link object; TargetPath, WorkingDirectory and Description are set
 * on it by reflection, and Save then writes the file. The COM objects are released in finally,
 * even when a step throws.
 */
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace DalmeTia.App.Services;

public sealed class ShortcutService
{
    public void CreateShortcut(string sourcePath, string shortcutPath)
    {
        // GetTypeFromProgID returns null when the ProgID is not registered, which is turned into
        // an exception here.
        var shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("无法创建 WScript.Shell COM 对象");
        object shell = Activator.CreateInstance(shellType)!;
        object? link = null;

        try
        {
            link = shellType.InvokeMember(
                "CreateShortcut",
                BindingFlags.InvokeMethod,
                binder: null,
                target: shell,
                args: [shortcutPath]);

            if (link is null)
                throw new InvalidOperationException("创建快捷方式对象失败");

            var linkType = link.GetType();

            SetProperty(linkType, link, "TargetPath", sourcePath);
            // The working directory is the source's parent folder, or empty when the source has
            // none, such as a drive root.
            SetProperty(linkType, link, "WorkingDirectory", Path.GetDirectoryName(sourcePath) ?? string.Empty);
            SetProperty(linkType, link, "Description", Path.GetFileName(sourcePath));

            linkType.InvokeMember(
                "Save",
                BindingFlags.InvokeMethod,
                binder: null,
                target: link,
                args: null);
        }
        finally
        {
            // The link is released only if CreateShortcut returned one, while the shell object is
            // always released.
            if (link is not null)
                Marshal.ReleaseComObject(link);

            Marshal.ReleaseComObject(shell);
        }
    }

    /// <summary>
    /// A late-bound property set by name; a misspelled name fails only at run time.
    /// </summary>
    private static void SetProperty(Type type, object target, string name, object value)
    {
        type.InvokeMember(
            name,
            BindingFlags.SetProperty,
            binder: null,
            target: target,
            args: [value]);
    }
}
