/*
 * Previews plain-text files by extension, reading at most 4 MiB. The encoding comes from
 * EncodingDetector, and the decoded text goes into a read-only, wrapping TextBox that uses the
 * theme's text color. Larger files are cut off, and a notice is appended to the text.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DalmeTia.Core.Enums;

namespace DalmeTia.App.Services.Preview.Handlers;

/// <summary>文本/代码/日志等纯文本预览（大文件截断）。</summary>
public sealed class TextPreviewHandler : IPreviewHandler
{
    /// <summary>
    /// 4 × 1024 × 1024 = 4,194,304 bytes.
    /// </summary>
    private const int MaxBytes = 4 * 1024 * 1024;

    private static readonly string[] Extensions =
    [
        ".txt", ".log", ".json", ".xml", ".ini", ".conf", ".config", ".csv",
        ".cs", ".xaml", ".js", ".jsx", ".ts", ".tsx", ".py", ".java", ".c", ".h",
        ".cpp", ".hpp", ".css", ".html", ".htm", ".yml", ".yaml", ".bat", ".cmd",
        ".ps1", ".sql", ".go", ".rs", ".php", ".rb", ".swift", ".kt", ".kts",
        ".vue", ".toml", ".props", ".targets", ".sln", ".csproj", ".vb", ".sh",
        ".bash", ".gradle", ".lua", ".r", ".dart"
    ];

    public IReadOnlyCollection<string> SupportedExtensions => Extensions;
    /// <summary>
    /// Higher than the fallback handler's -100.
    /// </summary>
    public int Priority => 10;

    public bool CanHandle(string path, FileSystemItemKind kind)
    {
        if (kind != FileSystemItemKind.File) return false;
        // Lower-casing lets ".JSON" match. A file with no extension yields "", which is not in the
        // list.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return Extensions.Contains(ext);
    }

    public async Task<FrameworkElement> CreatePreviewAsync(string path, CancellationToken cancellationToken)
    {
        var info = new FileInfo(path);
        // The truncation flag comes from FileInfo, before the file is opened.
        bool truncated = info.Length > MaxBytes;

        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, useAsync: true);
        var encoding = EncodingDetector.Detect(stream, MaxBytes);
        // The cast to int is safe because the value never exceeds MaxBytes.
        int bytesToRead = (int)Math.Min(MaxBytes, stream.Length);
        var buffer = new byte[bytesToRead];
        int total = 0;
        while (total < bytesToRead)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(total, bytesToRead - total), cancellationToken);
            // A zero-byte read means end of stream, so only total bytes are decoded, even if fewer
            // arrive than expected.
            if (read == 0) break;
            total += read;
        }
        string text = encoding.GetString(buffer, 0, total);
        if (truncated)
        {
            // MaxBytes / (1024 × 1024) = 4, so the notice says 4 MB.
            text += $"{Environment.NewLine}{Environment.NewLine}—— 文件较大，仅显示前 {MaxBytes / (1024 * 1024)} MB 内容 ——";
        }

        var box = new TextBox
        {
            Text = text,
            IsReadOnly = true,
            AcceptsReturn = true,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            FontFamily = new System.Windows.Media.FontFamily("Consolas, Cascadia Mono, Courier New"),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        box.SetResourceReference(TextBox.ForegroundProperty, "TextFillColorPrimaryBrush");
        return box;
    }
}
