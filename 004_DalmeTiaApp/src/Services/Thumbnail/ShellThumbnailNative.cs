using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace DalmeTia.App.Services.Thumbnail;

/// <summary>
/// Shell 缩略图提取：先 ThumbnailOnly（缓存里有才不弹临时窗口），
/// 没有再退 ResizeToFit 触发真正生成。
/// </summary>
internal static class ShellThumbnailNative
{
    /// <summary>
    /// This IID must equal the Guid on IShellItemImageFactory below, so the pointer returned by
    /// SHCreateItemFromParsingName can be used as that interface.
    /// </summary>
    private static readonly Guid IshellItemImageFactoryIid = new("bcc18b79-ba16-442f-80c4-8a59c30c463b");

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int SHCreateItemFromParsingName(
        [MarshalAs(UnmanagedType.LPWStr)] string path,
        IntPtr bindCtx,
        ref Guid riid,
        out IntPtr ppv);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);

    public static BitmapSource? TryExtract(string path, int size)
    {
        // The IID is copied to a local because it is passed by ref, and a static readonly field
        // cannot be passed by ref.
        var iid = IshellItemImageFactoryIid;
        if (SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out var itemPtr) != 0
            || itemPtr == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            // The runtime wrapper holds its own reference, so the raw pointer still needs the
            // Release in the outer finally.
            var factory = (IShellItemImageFactory)Marshal.GetObjectForIUnknown(itemPtr);
            var sizeStruct = new SizeNative { cx = size, cy = size };
            IntPtr hBitmap = IntPtr.Zero;

            // ThumbnailOnly is tried first. A failing HRESULT or a null handle falls through to
            // ResizeToFit, which lets the shell generate an image.
            var hr = factory.GetImage(sizeStruct, Siigbf.ThumbnailOnly, out hBitmap);
            if (hr != 0 || hBitmap == IntPtr.Zero)
            {
                hr = factory.GetImage(sizeStruct, Siigbf.ResizeToFit, out hBitmap);
            }

            if (hr != 0 || hBitmap == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                var bitmap = Imaging.CreateBitmapSourceFromHBitmap(
                    hBitmap,
                    IntPtr.Zero,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
                // The bitmap is frozen so it can leave the worker thread it was built on.
                bitmap.Freeze();
                return bitmap;
            }
            finally
            {
                // The caller of GetImage owns the GDI bitmap, so it is deleted whether or not the
                // conversion succeeded.
                DeleteObject(hBitmap);
            }
        }
        catch
        {
            // Any COM or conversion failure is treated the same as no image.
            return null;
        }
        finally
        {
            Marshal.Release(itemPtr);
        }
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b")]
    private interface IShellItemImageFactory
    {
        /// <summary>
        /// PreserveSig returns the HRESULT instead of throwing, so a failed call can be retried
        /// with other flags.
        /// </summary>
        [PreserveSig]
        int GetImage(SizeNative size, Siigbf flags, out IntPtr phbm);
    }

    [Flags]
    private enum Siigbf : uint
    {
        ResizeToFit = 0x00,
        BiggerSizeOk = 0x01,
        MemoryOnly = 0x02,
        IconOnly = 0x04,
        ThumbnailOnly = 0x08,
        InCacheOnly = 0x10,
        CropToSquare = 0x20,
        WidthOnly = 0x40,
        HeightOnly = 0x80
    }

    /// <summary>
    /// Sequential layout matches the native SIZE struct, which GetImage takes by value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SizeNative
    {
        public int cx;
        public int cy;
    }

    /// <summary>
    /// 提取文件关联的图标（exe/lnk/app 自定义图标）：先 IconOnly，失败再退 ResizeToFit。
    /// </summary>
    public static BitmapSource? TryExtractIcon(string path, int size)
    {
        var iid = IshellItemImageFactoryIid;
        if (SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out var itemPtr) != 0
            || itemPtr == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            var factory = (IShellItemImageFactory)Marshal.GetObjectForIUnknown(itemPtr);
            var sizeStruct = new SizeNative { cx = size, cy = size };
            IntPtr hBitmap = IntPtr.Zero;

            // IconOnly asks for the associated icon first; ResizeToFit is the fallback.
            var hr = factory.GetImage(sizeStruct, Siigbf.IconOnly, out hBitmap);
            if (hr != 0 || hBitmap == IntPtr.Zero)
            {
                hr = factory.GetImage(sizeStruct, Siigbf.ResizeToFit, out hBitmap);
            }

            if (hr != 0 || hBitmap == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                var bitmap = Imaging.CreateBitmapSourceFromHBitmap(
                    hBitmap,
                    IntPtr.Zero,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
                bitmap.Freeze();
                return bitmap;
            }
            finally
            {
                DeleteObject(hBitmap);
            }
        }
        catch
        {
            return null;
        }
        finally
        {
            Marshal.Release(itemPtr);
        }
    }
}
