/*
 * Turns a path into a preview element: KindOf classifies the path, every registered handler is
 * asked whether it accepts that path and kind, and the best one runs. If it throws, or no handler
 * accepts a file, the registered UnsupportedPreviewHandler is tried, and a plain text block is the
 * last resort.
 */
using System.Windows;
using System.Windows.Controls;
using DalmeTia.App.Services.Preview.Handlers;
using DalmeTia.Core.Enums;
using Serilog;

namespace DalmeTia.App.Services.Preview;

/// <summary>
/// 为路径挑选预览处理程序：先判定种类（驱动器根、文件夹、文件），再取 CanHandle 为真且 Priority
/// 最高的那个（同级按注册顺序）。处理程序失败时改用"不支持"预览，总有元素返回；取消照常抛出。
/// 处理程序创建 WPF 元素，所以全程留在调用它的 UI 线程上。
/// </summary>
public sealed class PreviewService : IPreviewService
{
    private readonly IReadOnlyList<IPreviewHandler> _handlers;

    public PreviewService(IEnumerable<IPreviewHandler> handlers)
    {
        _handlers = handlers.ToList();
    }

    public async Task<FrameworkElement> BuildPreviewAsync(string path, CancellationToken cancellationToken = default)
    {
        var kind = KindOf(path);
        // Order records the position in registration; with A (priority 0), B (5) and C (5) all
        // accepting, B is chosen.
        var handler = _handlers
            .Select((candidate, order) => (Candidate: candidate, Order: order))
            .Where(x => x.Candidate.CanHandle(path, kind))
            .OrderByDescending(x => x.Candidate.Priority)
            .ThenBy(x => x.Order)
            .Select(x => x.Candidate)
            .FirstOrDefault();

        if (handler is not null)
        {
            try
            {
                return await handler.CreatePreviewAsync(path, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log.Warning(ex, "[预览] {Handler} 失败：{Path}", handler.GetType().Name, path);
            }
        }

        var unsupported = _handlers.OfType<UnsupportedPreviewHandler>().FirstOrDefault();
        // The fallback is skipped when it is the handler that just failed, and it is offered only
        // for files, so a drive or folder with no working handler gets the text block.
        if (unsupported is not null && !ReferenceEquals(unsupported, handler) && kind == FileSystemItemKind.File)
        {
            try
            {
                return await unsupported.CreatePreviewAsync(path, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log.Warning(ex, "[预览] 无法显示基本信息：{Path}", path);
            }
        }

        return new TextBlock
        {
            Text = "无法预览：" + path,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
    }

    /// <summary>驱动器根（"C:\"）算驱动器，其余存在的目录算文件夹，否则为文件。</summary>
    internal static FileSystemItemKind KindOf(string path)
    {
        // Anything that is not an existing directory, including a path that does not exist, counts
        // as a file.
        if (!Directory.Exists(path))
        {
            return FileSystemItemKind.File;
        }

        var full = Path.GetFullPath(path);
        // "C:\" equals its own root and is a drive; "C:\Users\" trims to "C:\Users", which differs
        // from "C:\", so it is a folder.
        return string.Equals(Path.TrimEndingDirectorySeparator(full), Path.TrimEndingDirectorySeparator(Path.GetPathRoot(full) ?? string.Empty), StringComparison.OrdinalIgnoreCase)
            ? FileSystemItemKind.Drive
            : FileSystemItemKind.Folder;
    }
}
