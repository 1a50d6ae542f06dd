/*
 * Wraps WPF clipboard calls in a bounded retry. Each operation tries up to six times and sleeps 70
 * ms after an ExternalException, which the clipboard raises when another process holds it open.
 * Failure is reported as false or as an empty result rather than as an exception. A copy or cut of
 * files is written as a file-drop list plus a "Preferred DropEffect" stream (1 for copy, 2 for
 * move), and reading the clipboard back parses that same stream to tell a cut from a copy.
 */
using System.IO;
using System.Windows;

namespace DalmeTia.App.Services;

public static class SafeClipboard
{
    /// <summary>
    /// The worst case blocks the calling thread for about 6 × 70 = 420 ms.
    /// </summary>
    private const int MaxAttempts = 6;
    private const int RetryDelayMs = 70;
    private const string PreferredDropEffectFormat = "Preferred DropEffect";
    private const int DropEffectCopy = 1;
    private const int DropEffectMove = 2;

    public static bool TrySetText(string text)
    {
        for (int attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            try
            {
                // copy: true asks for the data to stay on the clipboard after this process exits.
                Clipboard.SetDataObject(text, copy: true);
                return true;
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                // Only ExternalException is retried; any other exception propagates to the caller.
                Thread.Sleep(RetryDelayMs);
            }
        }

        return false;
    }

    public static bool TrySetFileDropList(
        System.Collections.Specialized.StringCollection files,
        bool isMove)
    {
        // The data object is built once, before the loop, so each retry places the same object.
        var data = new DataObject();
        data.SetFileDropList(files);
        int dropEffect = isMove ? DropEffectMove : DropEffectCopy;
        // The effect is stored as a 4-byte int in machine byte order, which is the layout
        // ReadIsMove decodes.
        data.SetData(
            PreferredDropEffectFormat,
            new MemoryStream(BitConverter.GetBytes(dropEffect)));

        for (int attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            try
            {
                Clipboard.SetDataObject(data, copy: true);
                return true;
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                Thread.Sleep(RetryDelayMs);
            }
        }

        return false;
    }

    public static (List<string> Paths, bool IsMove) GetFileDropListSnapshot()
    {
        var paths = new List<string>();
        for (int attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            try
            {
                var data = Clipboard.GetDataObject();
                // An empty clipboard yields an empty list with no move flag.
                if (data is null)
                    return (paths, false);

                if (data.GetDataPresent(DataFormats.FileDrop))
                {
                    // When the FileDrop data is not a string array, paths stays empty but the move
                    // flag is still read.
                    if (data.GetData(DataFormats.FileDrop) is string[] fileArray)
                        paths.AddRange(fileArray);
                }

                bool isMove = ReadIsMove(data);
                return (paths, isMove);
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                Thread.Sleep(RetryDelayMs);
            }
        }

        return (paths, false);
    }

    /// <summary>
    /// This method and IsMovePreferred each read the clipboard separately; when both values are
    /// needed, calling the snapshot once avoids two reads.
    /// </summary>
    public static List<string> GetFileDropList() => GetFileDropListSnapshot().Paths;

    public static bool IsMovePreferred() => GetFileDropListSnapshot().IsMove;

    private static bool ReadIsMove(System.Windows.IDataObject data)
    {
        if (!data.GetDataPresent(PreferredDropEffectFormat))
            return false;

        if (data.GetData(PreferredDropEffectFormat) is MemoryStream ms)
        {
            byte[] bytes = ms.ToArray();
            // Needs at least four bytes that decode to exactly 2, e.g. bytes {2,0,0,0}; any other
            // value, including a combined 3, counts as a copy.
            if (bytes.Length >= 4 && BitConverter.ToInt32(bytes, 0) == DropEffectMove)
                return true;
        }

        return false;
    }

    public static bool Clear()
    {
        for (int attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            try
            {
                Clipboard.Clear();
                return true;
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                Thread.Sleep(RetryDelayMs);
            }
        }

        return false;
    }
}
