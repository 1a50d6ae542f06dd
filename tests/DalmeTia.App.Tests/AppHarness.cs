/*
 * Builds a real dependency-injection container for App tests. It registers the infrastructure, App
 * services and view models, places the settings and bookmarks files in a per-instance temp folder,
 * and answers dialogs from a queue. Tests create files under Browse with File and Folder and
 * resolve services with Get. Disposing the harness tears down the container and deletes the
 * folder.
 */
using DalmeTia.App.DependencyInjection;
using DalmeTia.App.Services;
using DalmeTia.App.Services.Navigation;
using DalmeTia.App.Services.Storage;
using DalmeTia.App.ViewModels;
using DalmeTia.Core.Abstractions;
using DalmeTia.Core.Abstractions.Navigation;
using DalmeTia.Infrastructure.Services;
using Microsoft.Extensions.DependencyInjection;

namespace DalmeTia.App.Tests;

/// <summary>
/// The App's container as far as it holds no WPF type: AddInfrastructure and the App services the
/// view models take, with the settings and bookmarks files in a temp folder and a scripted dialog.
/// </summary>
internal sealed class AppHarness : IDisposable
{
    public AppHarness()
    {
        // A new GUID per instance keeps repeated or parallel test runs from sharing a folder.
        Root = Path.Combine(Path.GetTempPath(), "dalmetia-app-" + Guid.NewGuid().ToString("N"));
        // Creating Browse also creates Root.
        Directory.CreateDirectory(Browse);
        // Dialogs is registered as an instance. Its property initializer runs before this
        // constructor body, so the instance is not null here.
        var services = new ServiceCollection()
            .AddLogging()
            .AddInfrastructure()
            .AddSingleton<IBookmarkService>(_ => new BookmarkService(Path.Combine(Root, "config", "bookmarks.json")))
            .AddSingleton<IStorageManager>(_ => new StorageManager(Path.Combine(Root, "config", "settings.json")))
            .AddSingleton<IMetaDataLocationProvider, MetaDataLocationProvider>()
            .AddSingleton<IDialogService>(Dialogs)
            .AddSingleton<IPaneCoordinator, PaneCoordinator>()
            .AddSingleton<ClipboardStateService>()
            .AddSingleton<ClipboardService>()
            .AddSingleton<ProcessLauncher>()
            .AddSingleton<BandizipService>()
            .AddSingleton<ShortcutService>()
            .AddTransient<BrowserViewModel>()
            .AddTransient<Func<BrowserViewModel>>(sp => () => ActivatorUtilities.CreateInstance<BrowserViewModel>(sp))
            .AddTransient<PaneViewModel>()
            .AddSingleton<WorkspaceViewModel>()
            .AddSingleton<SidebarViewModel>()
            .AddSingleton<TaskBarViewModel>()
            .AddSingleton<INavigationController, NavigationController>()
            .AddTransient<SearchViewModel>()
            .AddTransient<BatchViewModel>();
        // PaneViewModel is transient while WorkspaceViewModel is a singleton, so each pane the
        // container resolves is a separate instance.
        Services = services.BuildServiceProvider();
    }

    public string Root { get; }

    /// <summary>The folder the tests browse; nothing else writes into it.</summary>
    public string Browse => Path.Combine(Root, "browse");

    public ScriptedDialogs Dialogs { get; } = new();

    public ServiceProvider Services { get; }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// Creates missing parent folders, overwrites any existing file and returns the full path.
    /// </summary>
    public string File(string relative, string content = "")
    {
        var full = Path.Combine(Browse, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        System.IO.File.WriteAllText(full, content);
        return full;
    }

    public string Folder(string relative) => Directory.CreateDirectory(Path.Combine(Browse, relative)).FullName;

    public void Dispose()
    {
        Services.Dispose();
        // The container is disposed before Root is deleted. An IOException during deletion is
        // ignored, so cleanup never fails a test.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

/// <summary>Answers the view models' prompts from a queue, as a user would type them.</summary>
internal sealed class ScriptedDialogs : IDialogService
{
    public Queue<string?> Answers { get; } = new();

    /// <summary>
    /// Prompts and folder pickers share one queue and take answers in call order. On an empty queue
    /// Dequeue throws InvalidOperationException, so an unexpected prompt fails the test.
    /// </summary>
    public Task<string?> PromptAsync(string title, string message, string? defaultValue = null) => Task.FromResult(Answers.Dequeue());

    /// <summary>
    /// Every confirmation is accepted, and messages are dropped.
    /// </summary>
    public Task<bool> ConfirmAsync(string title, string message) => Task.FromResult(true);

    public Task ShowMessageAsync(string title, string message) => Task.CompletedTask;

    public Task<string?> SelectFolderAsync(string? initialPath = null) => Task.FromResult(Answers.Dequeue());
}
