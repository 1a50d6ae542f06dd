/*
 * Builds a WPF preview element for a path asynchronously, with optional cancellation.
 */
using System.Windows;

namespace DalmeTia.App.Services.Preview;

public interface IPreviewService
{
    Task<FrameworkElement> BuildPreviewAsync(string path, CancellationToken cancellationToken = default);
}
