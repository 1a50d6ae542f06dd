/*
 * Builds a fallback preview for any file: a document icon, the file name and a "not supported"
 * hint. These are followed by rows for type, size and last-write time, centred in a panel at most
 * 520 px wide. The preview is built synchronously and returned as a completed task. Every text
 * color is a theme resource reference, so it follows theme switches.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using DalmeTia.Core.Enums;
using TextBlock = System.Windows.Controls.TextBlock;

namespace DalmeTia.App.Services.Preview.Handlers;

/// <summary>
/// 通用兜底预览：任意文件（含未知/二进制类型）都显示文件名与属性信息。
/// </summary>
public sealed class UnsupportedPreviewHandler : IPreviewHandler
{
    /// <summary>
    /// No extensions are listed; CanHandle accepts any file instead.
    /// </summary>
    public IReadOnlyCollection<string> SupportedExtensions => [];
    /// <summary>
    /// The lowest priority among these handlers (the text handler uses 10).
    /// </summary>
    public int Priority => -100;

    /// <summary>
    /// Accepts every file whatever its extension, but never a folder or other kind.
    /// </summary>
    public bool CanHandle(string path, FileSystemItemKind kind) => kind == FileSystemItemKind.File;

    public Task<FrameworkElement> CreatePreviewAsync(string path, CancellationToken cancellationToken)
    {
        var panel = new StackPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            MaxWidth = 520
        };

        var icon = new SymbolIcon
        {
            Symbol = SymbolRegular.Document24,
            FontSize = 72,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 16)
        };
        icon.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "TextFillColorSecondaryBrush");

        var nameText = new TextBlock
        {
            Text = Path.GetFileName(path),
            FontSize = 18,
            FontWeight = System.Windows.FontWeights.SemiBold,
            TextAlignment = System.Windows.TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 14)
        };
        nameText.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");

        var hint = new TextBlock
        {
            Text = "此类型暂不支持内容预览",
            FontSize = 13,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 12)
        };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");

        panel.Children.Add(icon);
        panel.Children.Add(nameText);
        panel.Children.Add(hint);

        // FileInfo or its properties can throw for a missing or inaccessible file. Rows added
        // before the failure stay, so if Length throws, only the type row is shown.
        try
        {
            var info = new FileInfo(path);
            // A file with no extension shows the generic label instead of an empty string.
            AddInfoRow(panel, "类型", string.IsNullOrWhiteSpace(info.Extension) ? "文件" : info.Extension.ToLowerInvariant());
            AddInfoRow(panel, "大小", FormatSize(info.Length));
            // The time is shown in local time, to the minute.
            AddInfoRow(panel, "修改时间", info.LastWriteTime.ToString("yyyy-MM-dd HH:mm"));
        }
        catch
        {
            /* 属性读取失败不影响兜底展示 */
        }

        return Task.FromResult<FrameworkElement>(panel);
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or TB is reached. For example, 1,536 becomes
    /// "1.5 KB", 1,023 stays "1023 B", and anything at 1,024 TB or above stays in TB.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        int index = 0;
        while (value >= 1024 && index < units.Length - 1)
        {
            value /= 1024;
            index++;
        }

        // Below 1 KB, the raw byte count is printed. Otherwise the value is shown with up to two
        // decimals.
        return index == 0 ? $"{bytes} B" : $"{value:0.##} {units[index]}";
    }

    /// <summary>
    /// Appends a centred horizontal row with the label and a full-width colon in a secondary color,
    /// and the value in the primary color.
    /// </summary>
    private static void AddInfoRow(StackPanel parent, string label, string value)
    {
        var row = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 3, 0, 3)
        };

        var labelBlock = new TextBlock { Text = label + "：", FontSize = 13, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        labelBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");

        var valueBlock = new TextBlock { Text = value, FontSize = 13, TextWrapping = TextWrapping.Wrap, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        valueBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");

        row.Children.Add(labelBlock);
        row.Children.Add(valueBlock);
        parent.Children.Add(row);
    }
}
