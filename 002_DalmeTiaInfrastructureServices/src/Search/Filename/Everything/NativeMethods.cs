/*
 * Declares the Win32 calls and structures for a message-only window that receives Everything's
 * WM_COPYDATA replies: register a class, create the window under HwndMessage, pump GetMessage and
 * DispatchMessage, and end the pump by posting WM_QUIT to the window's thread. The query and list
 * structures use Pack = 1 so their byte layout matches the IPC buffers with no padding.
 */
using System.Runtime.InteropServices;

namespace DalmeTia.Infrastructure.Services.Search.Filename.Everything;

/// <summary>
/// user32/kernel32 declarations and the Everything IPC structures in the layout
/// <see cref="EverythingIpcClient"/> reads. Windows only: elsewhere the calls throw inside the
/// client's try blocks, and the client reports Everything as unavailable.
/// </summary>
internal static class NativeMethods
{
    public const uint WM_DESTROY = 0x0002;
    public const uint WM_QUIT = 0x0012;
    public const uint WM_COPYDATA = 0x004A;

    /// <summary>HWND_MESSAGE: the parent of message-only windows.</summary>
    public static readonly nint HwndMessage = -3;

    /// <summary>
    /// Signature of the window procedure; an instance stored in WNDCLASSEX is called from native
    /// code, so it has to stay referenced for as long as the class can dispatch messages.
    /// </summary>
    public delegate nint WndProcDelegate(nint hWnd, uint msg, nint wParam, nint lParam);

    /// <summary>
    /// Layout of the WM_COPYDATA payload: DwData carries a caller-chosen value, CbData the byte
    /// count, and LpData points at the bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct COPYDATASTRUCT
    {
        public nint DwData;
        public int CbData;
        public nint LpData;
    }

    /// <summary>EVERYTHING_IPC_QUERY2W: seven 32-bit fields, followed in memory by the search text.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EverythingQuery2W
    {
        /// <summary>
        /// Stored as 32 bits so the struct stays seven 32-bit fields; read and written only through
        /// ReplyHwnd.
        /// </summary>
        private uint _replyHwnd;
        public uint ReplyCopyDataMessage;
        public uint SearchFlags;
        public uint Offset;
        public uint MaxResults;
        public uint RequestFlags;
        public uint SortType;

        /// <summary>Everything reads the reply window as a 32-bit handle, which HWNDs fit in.</summary>
        public nint ReplyHwnd
        {
            readonly get => (nint)_replyHwnd;
            // unchecked keeps the low 32 bits of the handle instead of throwing on a wider value;
            // the getter widens it back with zeros.
            set => _replyHwnd = unchecked((uint)value);
        }
    }

    /// <summary>EVERYTHING_IPC_LIST2 header: totitems, numitems, offset, request_flags, sort_type.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EverythingList2W
    {
        /// <summary>
        /// Five 32-bit fields with no padding make this header 20 bytes.
        /// </summary>
        public uint TotalItems;
        public uint NumItems;
        public uint Offset;
        public uint RequestFlags;
        public uint SortType;
    }

    /// <summary>EVERYTHING_IPC_ITEM2: flags and the offset of the row's data from the list start.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EverythingItem2W
    {
        public uint Flags;
        public uint DataOffset;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WNDCLASSEX
    {
        /// <summary>
        /// Must hold the marshaled size of this struct before RegisterClassEx is called, or
        /// registration fails.
        /// </summary>
        public int cbSize;
        public uint style;
        public WndProcDelegate lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public nint hInstance;
        public nint hIcon;
        public nint hCursor;
        public nint hbrBackground;
        public string? lpszMenuName;
        /// <summary>
        /// The class name later passed to CreateWindowEx to create a window of this class.
        /// </summary>
        public string lpszClassName;
        public nint hIconSm;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MSG
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public int ptX;
        public int ptY;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsWindow(nint hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "FindWindowW")]
    public static extern nint FindWindow(string lpClassName, string? lpWindowName);

    [DllImport("user32.dll", EntryPoint = "SendMessageW")]
    public static extern nint SendMessage(nint hWnd, uint msg, nint wParam, ref COPYDATASTRUCT lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetModuleHandleW")]
    public static extern nint GetModuleHandle(string? lpModuleName);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegisterClassExW")]
    public static extern ushort RegisterClassEx(ref WNDCLASSEX lpwcx);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "CreateWindowExW")]
    public static extern nint CreateWindowEx(
        uint dwExStyle,
        string lpClassName,
        string lpWindowName,
        uint dwStyle,
        int x,
        int y,
        int nWidth,
        int nHeight,
        nint hWndParent,
        nint hMenu,
        nint hInstance,
        nint lpParam);

    [DllImport("user32.dll", EntryPoint = "GetMessageW")]
    public static extern int GetMessage(out MSG lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool TranslateMessage(ref MSG lpMsg);

    [DllImport("user32.dll", EntryPoint = "DispatchMessageW")]
    public static extern nint DispatchMessage(ref MSG lpMsg);

    [DllImport("user32.dll", EntryPoint = "DefWindowProcW")]
    public static extern nint DefWindowProc(nint hWnd, uint msg, nint wParam, nint lParam);

    /// <summary>
    /// Passing zero for lpdwProcessId skips the process id; the return value is the thread id that
    /// PostThreadMessage needs.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint hWnd, nint lpdwProcessId);

    [DllImport("user32.dll", EntryPoint = "PostThreadMessageW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool PostThreadMessage(uint idThread, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DestroyWindow(nint hWnd);
}
