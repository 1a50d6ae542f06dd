/*
 * Builds a centered WPF summary for a folder or drive: an icon, a display name, the full path, the
 * number of direct children and the creation time. The panel is built synchronously and returned
 * as an already-completed task. Failures to read the child count or the creation time drop that
 * row or change its text, and the rest of the preview still builds.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using DalmeTia.Core.Enums;

namespace DalmeTia.App.Services.Preview.Handlers;

/// <summary>
/// 文件夹预览：显示文件夹图标、名称及路径、包含项目数、创建时间。
/// </summary>
public sealed class FolderPreviewHandler : IPreviewHandler
{
    /// <summary>
    /// The list is empty because this handler is chosen by item kind in CanHandle, not by
    /// extension.
    /// </summary>
    public IReadOnlyCollection<string> SupportedExtensions => Array.Empty<string>();

    public int Priority => 5;

    public bool CanHandle(string path, FileSystemItemKind kind)
        => kind is FileSystemItemKind.Folder or FileSystemItemKind.Drive;

    public Task<FrameworkElement> CreatePreviewAsync(string path, CancellationToken cancellationToken)
    {
        var panel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 520
        };

        var icon = new SymbolIcon
        {
            Symbol = SymbolRegular.Folder48,
            FontSize = 72,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 16)
        };
        icon.SetResourceReference(Control.ForegroundProperty, "AccentTextFillColorPrimaryBrush");

        // 有文件夹名时显示文件夹名；盘符根目录等取不到名称时显示「C:」。
        string displayTitle;
        // Trailing backslashes are trimmed first so that "D:\Docs\" yields "Docs". For "C:\", the
        // trimmed "C:" has no file-name part, so the else branch shows the trimmed path itself.
        var fileName = Path.GetFileName(path.TrimEnd('\\'));
        if (fileName is { Length: > 0 })
            displayTitle = fileName;
        else
            displayTitle = path.TrimEnd('\\');

        var title = new TextBlock
        {
            Text = displayTitle,
            FontSize = 20,
            FontWeight = System.Windows.FontWeights.SemiBold,
            TextAlignment = System.Windows.TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 12)
        };
        title.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");

        panel.Children.Add(icon);
        panel.Children.Add(title);

        // A null result means the count could not be read, and then the count row is left out.
        var info = TryGetChildCount(path);
        AddInfoRow(panel, "路径", path);
        if (info != null)
        {
            AddInfoRow(panel, "包含项目", info);
        }

        // The creation-time row appears only for an existing directory, and a failed read just
        // leaves that row out.
        if (Directory.Exists(path))
        {
            try
            {
                var creation = Directory.GetCreationTime(path);
                AddInfoRow(panel, "创建时间", creation.ToString("yyyy-MM-dd HH:mm"));
            }
            catch
            {
                // Intentionally swallowed: 文件属性读取失败不影响整体预览
            }
        }

        return Task.FromResult<FrameworkElement>(panel);
    }

    /// <summary>
    /// Counts the files and subfolders directly inside the path, without recursing. Access denial
    /// returns a text note, and any other failure returns null.
    /// </summary>
    private static string? TryGetChildCount(string path)
    {
        try
        {
            var count = Directory.GetFileSystemEntries(path).Length;
            return $"{count} 项";
        }
        catch (UnauthorizedAccessException)
        {
            return "无访问权限";
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Appends one horizontal "label：value" row to the parent, so rows appear in the order of the
    /// calls.
    /// </summary>
    private static void AddInfoRow(StackPanel parent, string label, string value)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 3, 0, 3)
        };

        var labelBlock = new TextBlock
        {
            Text = label + "：",
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center
        };
        labelBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");

        var valueBlock = new TextBlock
        {
            Text = value,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        valueBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");

        row.Children.Add(labelBlock);
        row.Children.Add(valueBlock);
        parent.Children.Add(row);
    }
}
