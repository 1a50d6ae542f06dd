/*
 * Reads up to 8 MB of a Markdown file asynchronously, decodes it with the detected encoding and
 * renders it into a scrolling flow document. The file size is checked before reading, so a longer
 * file gets a notice appended to the rendered text.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DalmeTia.Core.Enums;

namespace DalmeTia.App.Services.Preview.Handlers;

/// <summary>
/// Markdown 预览处理器：将 .md / .markdown 渲染为富文本排版。
/// </summary>
public sealed class MarkdownPreviewHandler : IPreviewHandler
{
    private static readonly string[] Extensions =
    [
        ".md", ".markdown"
    ];

    /// <summary>单文件预览上限：8 MB，避免渲染超大文档卡住界面。</summary>
    private const int MaxBytes = 8 * 1024 * 1024;

    public System.Collections.Generic.IReadOnlyCollection<string> SupportedExtensions => Extensions;

    public int Priority => 10;

    public bool CanHandle(string path, FileSystemItemKind kind)
    {
        if (kind != FileSystemItemKind.File)
        {
            return false;
        }

        string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        return Extensions.Contains(ext);
    }

    public async Task<FrameworkElement> CreatePreviewAsync(string path, CancellationToken cancellationToken)
    {
        FileInfo fileInfo = new(path);
        // Example: a 10 MB file sets truncated, so only its first 8,388,608 bytes are read and the
        // notice is added.
        bool truncated = fileInfo.Length > MaxBytes;

        await using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, useAsync: true);

        Encoding encoding = EncodingDetector.Detect(stream, MaxBytes);

        int bytesToRead = (int)Math.Min(MaxBytes, stream.Length);
        byte[] buffer = new byte[bytesToRead];
        int total = 0;

        // ReadAsync may return fewer bytes than requested, so the loop keeps filling the remaining
        // slice; a zero read means end of file, and total then counts only the bytes actually
        // read.
        while (total < bytesToRead)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(total, bytesToRead - total), cancellationToken);
            if (read == 0)
            {
                break;
            }

            total += read;
        }

        string text = encoding.GetString(buffer, 0, total);
        if (truncated)
        {
            // MaxBytes / 1048576 evaluates to 8, so the notice reports 8 MB.
            text += $"{Environment.NewLine}{Environment.NewLine}—— 文件较大，仅渲染前 {MaxBytes / 1048576} MB 内容 ——";
        }

        // Horizontal scrolling is disabled so the rendered document wraps to the viewer's width.
        return new FlowDocumentScrollViewer
        {
            Document = MarkdownFlowDocumentRenderer.Render(text),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
        };
    }
}
