/*
 * Decodes a raster image file off the UI thread and wraps it in a zoomable viewer for the preview
 * pane. CanHandle accepts only files whose lower-cased extension is in the list.
 * CreatePreviewAsync reads the header width first, then decodes the whole image into a frozen
 * bitmap no wider than MaxDecodeDimension.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using DalmeTia.App.Controls;
using DalmeTia.Core.Enums;

namespace DalmeTia.App.Services.Preview.Handlers;

/// <summary>
/// 图片预览处理器：以缩放视图呈现 PNG、JPEG（含 JPE / JFIF）、GIF、BMP、TIFF、ICO 等常见栅格图片。
/// </summary>
public sealed class ImagePreviewHandler : IPreviewHandler
{
    /// <summary>
    /// 图片解码宽度（像素）。预览场景下图片在解码阶段按比例缩放到该宽度，
    /// 避免超大图像占用过多内存。
    /// </summary>
    private const int MaxDecodeDimension = 1600;

    private static readonly string[] Extensions =
    [
        ".png", ".jpg", ".jpeg", ".jpe", ".gif", ".bmp", ".tif", ".tiff", ".ico", ".jfif"
    ];

    public System.Collections.Generic.IReadOnlyCollection<string> SupportedExtensions => Extensions;

    public int Priority => 10;

    public bool CanHandle(string path, FileSystemItemKind kind)
    {
        if (kind != FileSystemItemKind.File)
        {
            return false;
        }

        // Lower-casing lets ".JPG" match ".jpg"; a path with no extension yields an empty string,
        // which matches nothing.
        string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        return Extensions.Contains(ext);
    }

    public async Task<FrameworkElement> CreatePreviewAsync(string path, CancellationToken cancellationToken)
    {
        // 解码阶段使用 DecodePixelWidth 限制尺寸，并以 OnLoad 缓存选项一次性读入，
        // 使文件流可在解码后立即关闭，冻结后的位图可跨线程交给界面使用。
        BitmapImage image = await Task.Run(() =>
        {
            using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // The header gives the width, so an image no wider than the limit decodes at its own
            // size instead of being scaled up.
            int width = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0].PixelWidth;
            // Rewinds after the header read so the BitmapImage decodes from the first byte of the
            // file.
            stream.Position = 0;
            BitmapImage bitmap = new();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.None;
            // Example: a 4000-pixel-wide image decodes at 1600 wide with its height scaled to keep
            // the ratio; a 900-pixel-wide one stays at 900.
            if (width > MaxDecodeDimension)
            {
                bitmap.DecodePixelWidth = MaxDecodeDimension;
            }
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            // Freezing lets the bitmap, built on a thread-pool thread, be used by the viewer on
            // the UI thread.
            bitmap.Freeze();
            return bitmap;
        }, cancellationToken);

        // 预览区以缩放视图展示，便于检查细节。
        return new ZoomableImageViewer(image);
    }
}
