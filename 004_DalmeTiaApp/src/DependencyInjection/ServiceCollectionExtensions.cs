/*
 * Wires the app into Microsoft.Extensions.DependencyInjection in two parts. AddApp registers
 * windows, view models and UI services, and AddInfrastructure registers the file system, search,
 * tag and batch services. Both return the same collection so the calls can be chained. Singletons
 * are built once, on first request, and then shared, while transients are built anew on each
 * request. Because services are resolved at run time, the two methods can be called in either
 * order.
 */
using Microsoft.Extensions.DependencyInjection;
using DalmeTia.App.Controls;
using DalmeTia.App.Converters;
using DalmeTia.App.Services;
using DalmeTia.App.Services.Background;
using DalmeTia.App.Services.Blur;
using DalmeTia.App.Services.Icons;
using DalmeTia.App.Services.Navigation;
using DalmeTia.App.Services.Preview;
using DalmeTia.App.Services.Preview.Handlers;
using DalmeTia.App.Services.Storage;
using DalmeTia.App.Services.Thumbnail;
using DalmeTia.App.ViewModels;
using DalmeTia.App.Views;
using DalmeTia.Core.Abstractions;
using DalmeTia.Core.Abstractions.Batch;
using DalmeTia.Core.Abstractions.FolderSize;
using DalmeTia.Core.Abstractions.Navigation;
using DalmeTia.Core.Abstractions.Search;
using DalmeTia.Core.Abstractions.Tags;
using DalmeTia.Infrastructure.Services;
using DalmeTia.Infrastructure.Services.Batch;
using DalmeTia.Infrastructure.Services.FolderSize;
using DalmeTia.Infrastructure.Services.Links;
using DalmeTia.Infrastructure.Services.Search;
using DalmeTia.Infrastructure.Services.Search.Filename;
using DalmeTia.Infrastructure.Services.Search.Filename.Everything;
using DalmeTia.Infrastructure.Services.Tags;

namespace DalmeTia.App.DependencyInjection;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddApp(this IServiceCollection services)
    {
        services.AddSingleton<IDialogService, DialogService>();
        services.AddSingleton<IThemeService, ThemeService>();
        services.AddSingleton<IPaneCoordinator, PaneCoordinator>();
        services.AddSingleton<IStorageManager, StorageManager>();
        services.AddSingleton<IMetaDataLocationProvider, MetaDataLocationProvider>();
        services.AddSingleton<IQuoteService, QuoteService>();
        // The factory runs once, on first request, and passes in the session file path from
        // AppPaths, because a plain path cannot be resolved from the container.
        services.AddSingleton<ISessionService>(_ => new SessionService(AppPaths.SessionFilePath));

        // Each resolve of BrowserViewModel yields a fresh instance. The factory below does the
        // same for code that must create tabs later, on demand.
        services.AddTransient<BrowserViewModel>();
        // A singleton that holds this factory still gets a new BrowserViewModel on each call. The
        // container does not keep these, so each tab is disposed once, by the pane that closes it.
        services.AddTransient<Func<BrowserViewModel>>(sp => () => ActivatorUtilities.CreateInstance<BrowserViewModel>(sp));
        services.AddTransient<PaneViewModel>();
        // The sidebar, task bar and workspace view models are singletons, so every view that takes
        // one shares the same instance and state for the app's lifetime.
        services.AddSingleton<SidebarViewModel>();
        services.AddSingleton<TaskBarViewModel>();
        services.AddSingleton<WorkspaceViewModel>();

        // A WPF window cannot be shown again once it is closed. The settings window and its view
        // model are therefore transient, and each opening gets new ones.
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<SettingsWindow>();

        // The handlers are separate registrations of one interface. Resolving
        // IEnumerable<IPreviewHandler> yields every handler in this order. Resolving a single
        // IPreviewHandler gives only the last one, UnsupportedPreviewHandler, so adding or
        // reordering lines here changes both results.
        services.AddSingleton<IPreviewHandler, TextPreviewHandler>();
        services.AddSingleton<IPreviewHandler, ImagePreviewHandler>();
        services.AddSingleton<IPreviewHandler, MediaPreviewHandler>();
        services.AddSingleton<IPreviewHandler, ArchivePreviewHandler>();
        services.AddSingleton<IPreviewHandler, MarkdownPreviewHandler>();
        services.AddSingleton<IPreviewHandler, PdfPreviewHandler>();
        services.AddSingleton<IPreviewHandler, FolderPreviewHandler>();
        services.AddSingleton<IPreviewHandler, UnsupportedPreviewHandler>();
        services.AddSingleton<IPreviewService, PreviewService>();
        services.AddSingleton<IQuickLookService, QuickLookService>();

        services.AddSingleton<IThumbnailService, ThumbnailService>();
        services.AddSingleton<IFileIconService, FileIconService>();

        services.AddSingleton<ClipboardStateService>();
        services.AddSingleton<ClipboardService>();
        services.AddSingleton<ProcessLauncher>();
        services.AddSingleton<BandizipService>();

        services.AddSingleton<ShortcutService>();

        services.AddSingleton<IBlurGlassService, BlurGlassService>();
        services.AddSingleton<IParticleBackgroundService, ParticleBackgroundService>();
        services.AddSingleton<ParticleBackgroundLayer>();

        // MainWindow is a singleton, so the app has one main window instance and every request
        // returns that same instance.
        services.AddSingleton<MainWindow>();

        services.AddSingleton<INavigationController, NavigationController>();

        // The search and batch windows are transient, like the settings window, so each opening
        // builds a new window together with its own view model.
        services.AddTransient<SearchViewModel>();
        services.AddTransient<SearchWindow>();

        services.AddTransient<BatchViewModel>();
        services.AddTransient<BatchWindow>();

        return services;
    }

    /// <summary>
    /// The Core and Infrastructure services the view models take. Logging is added by the caller.
    /// </summary>
    public static IServiceCollection AddInfrastructure(this IServiceCollection services)
    {
        services.AddSingleton<IFileSystemService, FileSystemService>();
        // As with the session service, the bookmark file path comes from AppPaths through a
        // factory that runs only once.
        services.AddSingleton<IBookmarkService>(_ => new BookmarkService(AppPaths.BookmarksFilePath));
        services.AddSingleton<IFolderSizeService, FolderSizeService>();
        services.AddSingleton<IFileTagService, FileTagService>();
        services.AddSingleton<LinkService>();
        // The factory hands the engine the shared IFileSystemService singleton registered above,
        // instead of letting the container choose a constructor.
        services.AddSingleton<IRenameRuleEngine>(sp => new RenameRuleEngine(sp.GetRequiredService<IFileSystemService>()));
        // A singleton, so the undo stack outlives each batch window.
        services.AddSingleton<IBatchFileService, BatchFileService>();
        // The Everything IPC client is a singleton, so one instance serves every service that asks
        // for it.
        services.AddSingleton<IEverythingClient, EverythingIpcClient>();
        services.AddSingleton<IFilenameSearchService, FilenameSearchService>();
        services.AddSingleton<ISearchService, SearchService>();
        return services;
    }
}
