/*
 * Runs each clipboard call on its own new STA background thread and completes a task with the
 * result; any exception goes into the task. The static helpers call user32 directly, to read the
 * change counter or test for a format without opening the clipboard.
 */
using System.Collections.Specialized;
using System.Runtime.InteropServices;

namespace DalmeTia.App.Services;

/// <summary>
/// 系统剪贴板的异步入口：读写交给 <see cref="SafeClipboard"/>（占用时重试），在一条单独的 STA
/// 线程上进行，重试等待不阻塞界面。
/// </summary>
public sealed class ClipboardService
{
    /// <summary>
    /// The standard id of the CF_HDROP file-list format.
    /// </summary>
    private const uint CfHdrop = 15;

    /// <summary>剪贴板内容每变一次加一。</summary>
    public static uint GetClipboardSequenceNumber() => NativeGetClipboardSequenceNumber();

    /// <summary>不打开剪贴板，只看是否有文件列表格式。</summary>
    public static bool QuickHasFileDropList() => IsClipboardFormatAvailable(CfHdrop);

    /// <summary>文件列表与"首选放置效果"（剪切为 true）。</summary>
    public Task<(IReadOnlyList<string> Paths, bool IsMove)> GetFileDropListSnapshotAsync() =>
        RunSta<(IReadOnlyList<string>, bool)>(() => SafeClipboard.GetFileDropListSnapshot());

    /// <summary>
    /// isMove is passed to SafeClipboard with the list, so a paste can tell a cut from a copy.
    /// </summary>
    public Task<bool> SetFileDropListAsync(StringCollection files, bool isMove) =>
        RunSta(() => SafeClipboard.TrySetFileDropList(files, isMove));

    /// <summary>剪贴板一直被占用时返回 false。</summary>
    public Task<bool> SetTextAsync(string text) => RunSta(() => SafeClipboard.TrySetText(text));

    /// <summary>只在剪贴板仍是序号 <paramref name="sequence"/> 那份内容时清空它。</summary>
    public Task ClearIfSequenceAsync(uint sequence) =>
        RunSta(() => GetClipboardSequenceNumber() == sequence && SafeClipboard.Clear());

    /// <summary>
    /// A new thread per call, not a pooled one, because the clipboard must be used from an STA
    /// thread and pool threads are MTA.
    /// </summary>
    private static Task<T> RunSta<T>(Func<T> work)
    {
        // Continuations run asynchronously, so code awaiting the task does not resume on the
        // short-lived clipboard thread.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                completion.SetResult(work());
            }
            catch (Exception ex)
            {
                completion.SetException(ex);
            }
        })
        {
            // A background thread does not keep the process alive if a retry is still waiting at
            // exit.
            IsBackground = true,
            Name = "Clipboard",
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }

    /// <summary>
    /// The import is renamed so the public wrapper can keep the native name.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetClipboardSequenceNumber")]
    private static extern uint NativeGetClipboardSequenceNumber();

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsClipboardFormatAvailable(uint format);
}
