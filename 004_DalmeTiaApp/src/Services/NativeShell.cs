/*
 * Opens the shell's Open With and Properties dialogs for a path, owned by the main window when
 * there is one. Open With failures are thrown from their HRESULT, and Properties failures are
 * thrown as a Win32Exception built from the last error.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace DalmeTia.App.Services;

/// <summary>外壳自己的"打开方式"与"属性"对话框。</summary>
public static class NativeShell
{
    private const int OaifAllowRegistration = 0x1;
    private const int OaifRegisterExt = 0x2;
    private const int OaifExec = 0x4;
    private const int ShopFilePath = 0x2;

    public static void ShowOpenWith(string path)
    {
        var info = new OpenAsInfo
        {
            File = path,
            Flags = OaifAllowRegistration | OaifRegisterExt | OaifExec,
        };
        // Together the flags let the user pick a program, register it for the extension, and open
        // the file with it.
        var result = SHOpenWithDialog(OwnerHandle(), ref info);
        // The user closing the dialog is not an error.
        if (result < 0 && result != unchecked((int)0x800704C7))
        {
            Marshal.ThrowExceptionForHR(result);
        }
    }

    public static void ShowProperties(string path)
    {
        // SetLastError on the import keeps the error code readable through GetLastWin32Error right
        // after the call.
        if (!SHObjectProperties(OwnerHandle(), ShopFilePath, path, null))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }

    private static nint OwnerHandle()
    {
        var window = Application.Current?.MainWindow;
        // Zero means no owner, so the dialog opens unparented when there is no main window or it
        // has no handle yet.
        return window is null ? nint.Zero : new WindowInteropHelper(window).Handle;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OpenAsInfo
    {
        public string File;
        public string? Class;
        public int Flags;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHOpenWithDialog(nint hwndParent, ref OpenAsInfo info);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SHObjectProperties(nint hwnd, int shopObjectType, string pszObjectName, string? pszPropertyPage);
}
