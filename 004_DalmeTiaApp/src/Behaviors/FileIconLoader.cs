/*
 * Attached properties that let a WPF Image load a file or folder icon asynchronously from the
 * IFileIconService in App.Services. A change to either Path or IsFolder cancels the Image's
 * pending load and starts a new one, whose token is kept in a weak per-Image table. A finished
 * load is applied only if it was not cancelled, returned a non-null icon and the Image's Path
 * still matches.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using DalmeTia.App.Services.Icons;

namespace DalmeTia.App.Behaviors;

public static class FileIconLoader
{
    /// <summary>
    /// Both properties share OnChanged, so setting Path and then IsFolder starts a load and then
    /// cancels and restarts it with the updated flag.
    /// </summary>
    public static readonly DependencyProperty PathProperty =
        DependencyProperty.RegisterAttached(
            "Path",
            typeof(string),
            typeof(FileIconLoader),
            new FrameworkPropertyMetadata(default(string), OnChanged));

    public static readonly DependencyProperty IsFolderProperty =
        DependencyProperty.RegisterAttached(
            "IsFolder",
            typeof(bool),
            typeof(FileIconLoader),
            new FrameworkPropertyMetadata(false, OnChanged));

    /// <summary>
    /// Keys are held weakly, so this table does not keep a discarded Image alive, and it holds at
    /// most one token source per Image.
    /// </summary>
    private static readonly ConditionalWeakTable<Image, CancellationTokenSource> Tokens = new();

    public static string GetPath(DependencyObject obj) => (string)obj.GetValue(PathProperty);

    public static void SetPath(DependencyObject obj, string value) => obj.SetValue(PathProperty, value);

    public static bool GetIsFolder(DependencyObject obj) => (bool)obj.GetValue(IsFolderProperty);

    public static void SetIsFolder(DependencyObject obj, bool value) => obj.SetValue(IsFolderProperty, value);

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Image image)
        {
            return;
        }

        // Cancel and drop the earlier load first, because Add below throws if this Image still has
        // an entry.
        if (Tokens.TryGetValue(image, out var oldCts))
        {
            oldCts.Cancel();
            oldCts.Dispose();
            Tokens.Remove(image);
        }

        var path = GetPath(image);
        // A null or empty path clears the icon and leaves no token registered.
        if (string.IsNullOrEmpty(path))
        {
            image.Source = null;
            return;
        }

        var folder = GetIsFolder(image);
        var cts = new CancellationTokenSource();
        Tokens.Add(image, cts);

        // Not awaited: the callback returns at once and LoadAsync applies the icon later.
        _ = LoadAsync(image, path, folder, cts.Token);
    }

    private static async Task LoadAsync(Image image, string path, bool isFolder, CancellationToken token)
    {
        try
        {
            // With no provider or no registered icon service, the Image keeps its current Source.
            var svc = App.Services?.GetService<IFileIconService>();
            if (svc is null)
            {
                return;
            }

            // ConfigureAwait(true) resumes on the captured UI context, so the Image can be updated
            // below.
            var source = await svc.GetIconAsync(path, isFolder, token).ConfigureAwait(true);
            token.ThrowIfCancellationRequested();
            // The check is case-insensitive, so a result for "C:\A.txt" still applies after Path
            // becomes "c:\a.txt", but a result for an earlier, different path is dropped.
            if (source is not null && string.Equals(GetPath(image), path, StringComparison.OrdinalIgnoreCase))
            {
                image.Source = source;
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
