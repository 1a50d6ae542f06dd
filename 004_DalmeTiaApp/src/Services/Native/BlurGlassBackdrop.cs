/*
 * Sets DWM attributes on a WPF window's native handle. Apply chooses dark or light title bar and
 * Mica or no backdrop, and SetBackdrop switches the transient material and the frame extension
 * together. Both go through CallDwm, which skips windows without a handle and absorbs a missing
 * dwmapi, so calls made too early or where DWM is absent have no effect.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Wpf.Ui.Controls;

namespace DalmeTia.Infrastructure.Native;

/// <summary>
/// 窗口的 DWM 属性：深色标题栏与系统背景材质（Windows 11 22H2 起；更早的系统忽略这些属性）。
/// 主题与磨砂服务都经由别名 NativeBackdrop 使用它。
/// </summary>
public static class BlurGlassBackdrop
{
    private const int DwmwaUseImmersiveDarkMode = 20;
    private const int DwmwaSystemBackdropType = 38;
    private const int DwmsbtNone = 1;
    private const int DwmsbtMainWindow = 2;
    private const int DwmsbtTransientWindow = 3;

    /// <summary>按主题明暗设置标题栏，并设置系统背景材质。</summary>
    public static void Apply(Window window, bool isDark, WindowBackdropType backdrop)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        SetAttribute(hwnd, DwmwaUseImmersiveDarkMode, isDark ? 1 : 0);
        // Only Mica maps to a material; every other WindowBackdropType value, acrylic included,
        // switches the system backdrop off here.
        SetAttribute(hwnd, DwmwaSystemBackdropType, backdrop == WindowBackdropType.Mica ? DwmsbtMainWindow : DwmsbtNone);
    }

    /// <summary>
    /// 外置磨砂时开启亚克力背景材质，并把窗框延伸到整个客户区（透明的 WPF 客户区只在延伸处
    /// 透出 DWM 画的材质，否则是黑色）；关闭时把边距还原为 0。
    /// </summary>
    public static void SetBackdrop(FluentWindow window, bool enabled)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        SetAttribute(hwnd, DwmwaSystemBackdropType, enabled ? DwmsbtTransientWindow : DwmsbtNone);
        // -1 on every side extends the frame over the whole window, and 0 on every side removes
        // the extension again.
        var inset = enabled ? -1 : 0;
        var margins = new Margins { Left = inset, Right = inset, Top = inset, Bottom = inset };
        CallDwm(hwnd, handle => DwmExtendFrameIntoClientArea(handle, ref margins));
    }

    private static void SetAttribute(nint hwnd, int attribute, int value) =>
        CallDwm(hwnd, handle => DwmSetWindowAttribute(handle, attribute, ref value, sizeof(int)));

    /// <summary>没有窗口句柄（尚未显示）时什么也不做；DWM 不支持的属性返回错误码，忽略即可。</summary>
    private static void CallDwm(nint hwnd, Action<nint> call)
    {
        if (hwnd == nint.Zero)
        {
            return;
        }

        try
        {
            call(hwnd);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            Serilog.Log.Debug(ex, "[背景] DWM 不可用");
        }
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    [DllImport("dwmapi.dll")]
    private static extern int DwmExtendFrameIntoClientArea(nint hwnd, ref Margins margins);

    /// <summary>
    /// With Sequential layout the field order is kept, and it has to be the native MARGINS order:
    /// left, right, top, bottom.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Margins
    {
        public int Left;
        public int Right;
        public int Top;
        public int Bottom;
    }
}
