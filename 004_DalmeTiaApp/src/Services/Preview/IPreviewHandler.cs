/*
 * Contract for a preview provider: its declared extensions, a priority, a check on path and kind,
 * and asynchronous creation of a WPF preview element.
 */
using System.Windows;
using DalmeTia.Core.Enums;

namespace DalmeTia.App.Services.Preview;

public interface IPreviewHandler
{
    IReadOnlyCollection<string> SupportedExtensions { get; }
    int Priority { get; }

    bool CanHandle(string path, FileSystemItemKind kind);
    Task<FrameworkElement> CreatePreviewAsync(string path, CancellationToken cancellationToken);
}
