/*
 * An attached SourcePath property that loads a thumbnail of size 128 into a WPF Image through
 * IThumbnailService. Each change cancels the Image's earlier load, which is tracked in a weak
 * per-Image token table. A result is applied only if it was not cancelled, is non-null and still
 * matches the current SourcePath.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using DalmeTia.App.Services.Thumbnail;

namespace DalmeTia.App.Behaviors;

public static class ThumbnailLoader
{
    public static readonly DependencyProperty SourcePathProperty =
        DependencyProperty.RegisterAttached(
            "SourcePath",
            typeof(string),
            typeof(ThumbnailLoader),
            new PropertyMetadata(null, OnSourcePathChanged));

    private static readonly ConditionalWeakTable<Image, CancellationTokenSource> Tokens = new();

    public static string GetSourcePath(DependencyObject obj) => (string)obj.GetValue(SourcePathProperty);

    public static void SetSourcePath(DependencyObject obj, string value) => obj.SetValue(SourcePathProperty, value);

    private static void OnSourcePathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Image image)
        {
            return;
        }

        // Remove the old entry before Add, which would otherwise throw for an Image that is
        // already present.
        if (Tokens.TryGetValue(image, out var oldCts))
        {
            oldCts.Cancel();
            oldCts.Dispose();
            Tokens.Remove(image);
        }

        var path = e.NewValue as string;
        // A null or empty path clears the image without starting a load.
        if (string.IsNullOrEmpty(path))
        {
            image.Source = null;
            return;
        }

        var cts = new CancellationTokenSource();
        Tokens.Add(image, cts);

        // Fire-and-forget, and the callback does not wait for the thumbnail.
        _ = LoadAsync(image, path, cts.Token);
    }

    private static async Task LoadAsync(Image image, string path, CancellationToken token)
    {
        try
        {
            var svc = App.Services?.GetService<IThumbnailService>();
            if (svc is null)
            {
                return;
            }

            // Every thumbnail is requested at size 128, and the token lets a superseded request
            // stop early.
            var source = await svc.GetThumbnailAsync(path, 128, token).ConfigureAwait(true);
            token.ThrowIfCancellationRequested();
            // Discards results for a path the Image no longer shows, compared ordinally and
            // without regard to case.
            if (source is not null && string.Equals(GetSourcePath(image), path, StringComparison.OrdinalIgnoreCase))
            {
                image.Source = source;
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
