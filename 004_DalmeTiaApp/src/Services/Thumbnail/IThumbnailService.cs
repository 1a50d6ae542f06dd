/*
 * Asynchronous thumbnail lookup by path and size, plus cache clearing.
 */
using System.Windows.Media.Imaging;

namespace DalmeTia.App.Services.Thumbnail;

public interface IThumbnailService
{
    Task<BitmapSource?> GetThumbnailAsync(string path, int size, CancellationToken cancellationToken);
    void ClearCache();
}
