using System.Runtime.InteropServices;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;

namespace DalmeTia.App.Services.Shell;

/// <summary>
/// 打开 Windows 系统共享面板（与文件资源管理器的「分享」体验一致）。
/// </summary>
internal static class WindowsShareService
{
    /// <summary>IDataTransferManager 的 IID（Win32-to-WinRT 文档固定值）。</summary>
    private static readonly Guid DataTransferManagerIid = new("A5CAEE9B-8708-49D1-8D36-67D25A8DA00C");

    /// <summary>
    /// 将 <paramref name="paths"/> 交给系统共享面板，面板锚定到 <paramref name="hwnd"/>
    /// （应为当前菜单窗口的句柄）。返回取消/失败原因。
    /// </summary>
    public static async Task<(bool Success, string Error)> ShowAsync(IntPtr hwnd, IReadOnlyList<string> paths, string? title)
    {
        try
        {
            // Every path is opened as a file before anything is shown. The first path that cannot
            // be opened ends the call with its message, and no panel appears.
            var items = new List<IStorageItem>();
            foreach (var path in paths)
                items.Add(await StorageFile.GetFileFromPathAsync(path));

            var transferManager = DataTransferManager.As<IDataTransferManagerInterop>();
            // The handler fills the package only when the panel asks for data, using the list
            // built above. It removes itself then, so a later share on the same window gets only
            // its own handler.
            Windows.Foundation.TypedEventHandler<DataTransferManager, DataRequestedEventArgs>? handler = null;
            handler = (sender, args) =>
                {
                    sender.DataRequested -= handler;
                    var package = args.Request.Data;
                    package.Properties.Title = title;
                    package.SetStorageItems(items);
                };
            DataTransferManager.FromAbi(transferManager.GetForWindow(hwnd, in DataTransferManagerIid)).DataRequested += handler;
            // Success means the panel was requested, not that the user actually shared anything.
            transferManager.ShowShareUIForWindow(hwnd);
            return (true, string.Empty);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[共享] 打开系统共享面板失败");
            return (false, ex.Message);
        }
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("3A3DCD6C-3EAB-43DC-BCDE-45671CE800C8")]
    private interface IDataTransferManagerInterop
    {
        /// <summary>
        /// Method order must match the COM vtable; reordering these declarations would call the
        /// wrong slot.
        /// </summary>
        nint GetForWindow(nint appWindow, in Guid riid);

        void ShowShareUIForWindow(nint appWindow);
    }
}
