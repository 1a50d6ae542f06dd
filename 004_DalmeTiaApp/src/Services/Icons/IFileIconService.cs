/*
 * Asynchronous icon lookup for a path, which may return null, with optional cancellation.
 */
using System.Windows.Media.Imaging;

namespace DalmeTia.App.Services.Icons;

public interface IFileIconService
{
    Task<BitmapSource?> GetIconAsync(
        string path,
        bool isFolder,
        CancellationToken cancellationToken = default);
}
