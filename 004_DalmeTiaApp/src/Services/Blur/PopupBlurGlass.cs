/*
 * Calls the DWM window-attribute API on a raw window handle to switch a popup's system backdrop
 * between acrylic and none, round its corners, hide the system border and set border margins. Each
 * helper writes one attribute, except EnableSystemAcrylic, which writes the corner preference
 * before the backdrop. Only the backdrop outcome and the margin HRESULT reach the caller.
 */
using System.Runtime.InteropServices;

namespace DalmeTia.App.Services.Blur;

/// <summary>
/// 真实模糊 - 弹出菜单/浮动窗口的系统级 ACRYLIC（真正模糊透到后方）。
/// </summary>
internal static class PopupBlurGlass
{
    private const int DwmwaSystemBackdropType = 38;
    private const int DwmsbtNone = 1;
    private const int DwmsbtTransientWindow = 3; // Acrylic

    private const int DwmwaWindowCornerPreference = 33;
    private const int DwmwcpRound = 2;

    private const int DwmwaBorderColor = 34;
    private const int DwmwaColorNone = -2;

    private const int DwmwaBorderMargins = 40;

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref FrameMargin value, int size);

    /// <summary>设为系统 Acrylic（DWMSBT_TRANSIENTWINDOW）+ 圆角。成功返回 true。</summary>
    public static bool EnableSystemAcrylic(IntPtr hwnd)
    {
        int corner = DwmwcpRound;
        // The corner result is not checked, so a failure here does not change the returned value.
        DwmSetWindowAttribute(hwnd, DwmwaWindowCornerPreference, ref corner, sizeof(int));

        int backdrop = DwmsbtTransientWindow;
        int hr = DwmSetWindowAttribute(hwnd, DwmwaSystemBackdropType, ref backdrop, sizeof(int));
        Serilog.Log.Debug("[Popup磨砂] 系统Acrylic hr={Hr}", hr);
        return hr == 0;
    }

    public static void DisableSystemAcrylic(IntPtr hwnd)
    {
        int none = DwmsbtNone;
        DwmSetWindowAttribute(hwnd, DwmwaSystemBackdropType, ref none, sizeof(int));
    }

    public static void HideSystemBorder(IntPtr hwnd)
    {
        int none = DwmwaColorNone;
        DwmSetWindowAttribute(hwnd, DwmwaBorderColor, ref none, sizeof(int));
    }

    public static int SetBorderMargins(IntPtr hwnd, int left, int right, int top, int bottom)
    {
        // Each side is clamped to 1..32767 before the short cast, so zero or negative input
        // becomes 1 and large values cannot wrap; for example, 0 becomes 1 and 40000 becomes
        // 32767.
        var margin = new FrameMargin
        {
            Left = (short)Math.Min(32767, Math.Max(1, left)),
            Right = (short)Math.Min(32767, Math.Max(1, right)),
            Top = (short)Math.Min(32767, Math.Max(1, top)),
            Bottom = (short)Math.Min(32767, Math.Max(1, bottom)),
        };
        return DwmSetWindowAttribute(hwnd, DwmwaBorderMargins, ref margin, Marshal.SizeOf<FrameMargin>());
    }

    /// <summary>
    /// Sequential layout of four shorts gives an 8-byte struct, and Marshal.SizeOf passes that size
    /// to the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FrameMargin
    {
        public short Left;
        public short Right;
        public short Top;
        public short Bottom;
    }
}
