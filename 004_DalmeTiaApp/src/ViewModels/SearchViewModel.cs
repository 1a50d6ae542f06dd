/*
 * Runs a file search screen. It turns the chosen scope and options into a query for a search
 * service, which is looked up from the service provider each time it is needed. It then copies the
 * returned results into a bound collection and sets a status message. Each run increments a
 * generation counter and replaces the cancellation source, so an older search that finishes late
 * cannot overwrite newer results or clear the busy flag. Results can be opened, navigated to
 * through the navigation controller, or cleared when storage raises its cache-changed event.
 * Dispose unhooks that event, cancels any pending search and releases the search engine's
 * resources in the background.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using DalmeTia.App.Services;
using DalmeTia.App.Services.Storage;
using DalmeTia.Core.Abstractions;
using DalmeTia.Core.Abstractions.Navigation;
using DalmeTia.Core.Abstractions.Search;
using DalmeTia.Core.Enums;
using DalmeTia.Core.Models;
using DalmeTia.Core.Models.Search;

namespace DalmeTia.App.ViewModels;

/// <summary>
/// 检索结果视图模型。
/// </summary>
public partial class SearchViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Cap sent as MaxResults in every query; the list then shows whatever the service returns.
    /// </summary>
    private const int MaxResults = 500;

    private readonly IServiceProvider _services;
    private readonly IStorageManager _storage;
    private readonly INavigationController _navigation;
    private readonly IFileSystemService _fileSystem;
    private readonly IDialogService _dialogs;
    private readonly ILogger<SearchViewModel> _logger;

    /// <summary>
    /// Source for the run in progress, null when none is pending; each run replaces it, and only
    /// the run that still owns it resets it to null.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    private bool _disposed;
    /// <summary>
    /// Incremented at the start of each run; a run whose captured value no longer matches is stale
    /// and leaves Results and StatusText alone.
    /// </summary>
    private long _searchGeneration;

    public SearchViewModel(
        IServiceProvider services,
        IStorageManager storage,
        INavigationController navigation,
        IFileSystemService fileSystem,
        IDialogService dialogs,
        ILogger<SearchViewModel> logger)
    {
        _services = services;
        _storage = storage;
        _navigation = navigation;
        _fileSystem = fileSystem;
        _dialogs = dialogs;
        _logger = logger;

        // Removed again in Dispose, since the event otherwise keeps a reference to this instance
        // through the handler.
        _storage.CacheChanged += OnCacheChanged;
    }

    /// <summary>
    /// Resolved on every access instead of injected, so a missing registration yields null; callers
    /// copy it into a local so one run uses one instance.
    /// </summary>
    private ISearchService? SearchService => _services.GetService<ISearchService>();

    #region 绑定属性

    public ObservableCollection<SearchResult> Results { get; } = new();

    public ObservableCollection<DriveItem> Drives { get; } = new();

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private SearchScopeKind _scopeKind = SearchScopeKind.CurrentDirectory;

    [ObservableProperty]
    private DriveItem? _selectedDrive;

    [ObservableProperty]
    private string _customFolderPath = string.Empty;

    [ObservableProperty]
    private bool _isSearching;

    [ObservableProperty]
    private string _statusText = "输入关键字后点击“开始检索”。";

    [ObservableProperty]
    private bool _caseSensitive;

    [ObservableProperty]
    private bool _enableWildcard = true;

    [ObservableProperty]
    private bool _includeFolders = true;

    [ObservableProperty]
    private SearchResult? _selectedResult;

    /// <summary>
    /// 是否已连接到 Everything。
    /// </summary>
    public bool EverythingAvailable => SearchService?.EverythingAvailable ?? false;

    /// <summary>
    /// 当前范围是否为具体驱动器（显示驱动器下拉框）。
    /// </summary>
    public bool IsSpecificDriveScope => ScopeKind == SearchScopeKind.SpecificDrives;

    /// <summary>
    /// 当前范围是否为自定义文件夹（显示文件夹选择）。
    /// </summary>
    public bool IsCustomFolderScope => ScopeKind == SearchScopeKind.CustomFolder;

    /// <summary>
    /// 范围下拉框索引。
    /// </summary>
    public int ScopeIndex
    {
        // The combo index is the enum's numeric value, so the combo's item order must follow the
        // enum's declaration order.
        get => (int)ScopeKind;
        set
        {
            // Undefined values are ignored; for example -1 from a combo with no selection leaves
            // ScopeKind as it is.
            if (Enum.IsDefined(typeof(SearchScopeKind), value))
            {
                ScopeKind = (SearchScopeKind)value;
            }
        }
    }

    #endregion

    /// <summary>
    /// 初始化（加载驱动器列表）。由视图激活时调用。
    /// </summary>
    public async Task InitializeAsync()
    {
        await LoadDrivesAsync();
    }

    [RelayCommand]
    private async Task RunSearch()
    {
        await RunSearchAsync();
    }

    private async Task RunSearchAsync()
    {
        // Read once so the null check and the later calls use the same instance.
        var service = SearchService;
        if (service is null)
        {
            StatusText = "检索引擎尚未就绪（后端并行实现中），请稍后再试。";
            return;
        }

        // Trimmed so input made only of spaces counts as empty and clears the old results instead
        // of starting a search.
        var text = SearchText.Trim();
        if (string.IsNullOrEmpty(text))
        {
            Results.Clear();
            StatusText = "输入关键字后点击“开始检索”。";
            return;
        }

        // BuildScope has already set a status message when it returns null.
        var scope = BuildScope();
        if (scope is null)
        {
            return;
        }

        // 判定当前走哪种引擎（用于状态提示）
        var everythingReady = service.EverythingAccelerationEnabled && service.EverythingAvailable;
        // Used only when Everything is not ready: with acceleration on, that can only mean it is
        // unavailable; otherwise acceleration is off.
        var reason = service.EverythingAccelerationEnabled ? "未检测到 Everything" : "Everything 加速已关闭";
        bool fallbackFullDrive = scope.Kind == SearchScopeKind.AllDrives;

        // Bumped before the previous source is cancelled, so the older run sees a mismatch when
        // its cancellation arrives and does not report it.
        var generation = ++_searchGeneration;
        _searchCts?.Cancel();
        _searchCts?.Dispose();
        var cts = new CancellationTokenSource();
        _searchCts = cts;

        // Stays true until the finally block of the run that still owns _searchCts.
        IsSearching = true;
        StatusText = everythingReady
            ? "正在检索…"
            : fallbackFullDrive
                ? $"正在实时检索（{reason}，全盘可能较慢）…"
                : $"正在实时检索（{reason}）…";

        var query = new SearchQuery
        {
            Text = text,
            Scope = scope,
            CaseSensitive = CaseSensitive,
            EnableWildcard = EnableWildcard,
            IncludeFolders = IncludeFolders,
            MaxResults = MaxResults
        };

        try
        {
            var results = await service.SearchAsync(query, cts.Token);

            // A newer run started while this one awaited, so its results are dropped.
            if (generation != _searchGeneration)
            {
                return;
            }

            Results.Clear();
            foreach (var result in results)
            {
                Results.Add(result);
            }

            StatusText = everythingReady
                ? $"找到 {Results.Count} 个结果"
                : $"找到 {Results.Count} 个结果（实时检索）";
        }
        catch (OperationCanceledException)
        {
            // Only the current run reports cancellation; a run replaced by a newer one ends
            // silently.
            if (generation == _searchGeneration)
            {
                StatusText = everythingReady ? "检索已取消。" : "检索已取消（实时检索）。";
            }
        }
        catch (Exception ex)
        {
            // Logged for every run, stale ones included, before the generation check.
            _logger.LogError(ex, "检索执行失败");
            if (generation != _searchGeneration)
            {
                return;
            }

            Results.Clear();
            StatusText = $"检索失败：{ex.Message}";
        }
        finally
        {
            // Each run disposes the source it created, whether or not a newer run has replaced it.
            cts.Dispose();
            // Example: run A starts, run B replaces the source, then A finishes; the references
            // differ, so IsSearching stays true until B finishes.
            if (ReferenceEquals(_searchCts, cts))
            {
                _searchCts = null;
                IsSearching = false;
            }
        }
    }

    /// <summary>
    /// Returns null with a status message when the chosen scope lacks a path or drive; the default
    /// branch returns null without one.
    /// </summary>
    private SearchScope? BuildScope()
    {
        switch (ScopeKind)
        {
            case SearchScopeKind.CurrentDirectory:
                var current = _navigation.CurrentPath;
                if (string.IsNullOrWhiteSpace(current))
                {
                    StatusText = "无法确定当前目录，请切换到其他范围。";
                    return null;
                }

                return SearchScope.Current(current, true);

            case SearchScopeKind.AllDrives:
                return SearchScope.AllDrives();

            case SearchScopeKind.SpecificDrives:
                if (SelectedDrive is null)
                {
                    StatusText = "请先选择要检索的驱动器。";
                    return null;
                }

                // Searches only the single selected drive, identified by its Name.
                return SearchScope.Drives(new[] { SelectedDrive.Name }, true);

            case SearchScopeKind.CustomFolder:
                if (string.IsNullOrWhiteSpace(CustomFolderPath))
                {
                    StatusText = "请先选择自定义文件夹。";
                    return null;
                }

                return SearchScope.Folder(CustomFolderPath, true);

            default:
                return null;
        }
    }

    /// <summary>
    /// Computed, so OnCustomFolderPathChanged raises its change notification.
    /// </summary>
    public string CustomFolderDisplay =>
        string.IsNullOrWhiteSpace(CustomFolderPath) ? "选择文件夹…" : CustomFolderPath;

    [RelayCommand]
    private async Task OpenResult(SearchResult? result)
    {
        // With no command parameter, the current selection is used.
        result ??= SelectedResult;
        if (result is null)
        {
            return;
        }

        var item = result.Item;
        try
        {
            // Folders open inside the app through navigation; files go to the operating system.
            if (item.IsFolder)
            {
                await _navigation.NavigateAsync(item.FullPath);
            }
            else
            {
                // Shell execution lets the operating system start the program associated with the
                // file.
                var startInfo = new ProcessStartInfo
                {
                    FileName = item.FullPath,
                    UseShellExecute = true
                };
                // Process.Start can return null; disposing frees only the Process object, and the
                // started program keeps running.
                Process.Start(startInfo)?.Dispose();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "打开结果失败: {Path}", item.FullPath);
            StatusText = $"无法打开：{ex.Message}";
        }
    }

    [RelayCommand]
    private async Task LocateResult(SearchResult? result)
    {
        result ??= SelectedResult;
        if (result is null)
        {
            return;
        }

        var item = result.Item;
        // A file is located by its containing directory, a folder by its own path.
        var target = item.IsFolder ? item.FullPath : item.DirectoryPath;
        if (string.IsNullOrWhiteSpace(target))
        {
            StatusText = "无法确定所在目录。";
            return;
        }

        try
        {
            // 定位到结果所在的目录（返回到文件管理界面）
            await _navigation.NavigateAsync(target);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "定位目录失败: {Path}", target);
            StatusText = $"无法定位：{ex.Message}";
        }
    }

    [RelayCommand]
    private async Task BrowseCustomFolder()
    {
        // The dialog starts at the current path; an empty result, as on cancel, keeps the previous
        // folder.
        var selected = await _dialogs.SelectFolderAsync(_navigation.CurrentPath);
        if (string.IsNullOrWhiteSpace(selected))
        {
            return;
        }

        CustomFolderPath = selected;
    }

    private async Task LoadDrivesAsync()
    {
        try
        {
            // Runs with no cancellation.
            var drives = await _fileSystem.GetDrivesAsync(CancellationToken.None);
            Drives.Clear();
            foreach (var drive in drives)
            {
                Drives.Add(drive);
            }

            // Gives the drive scope a default choice; stays null when no drives were returned.
            SelectedDrive = Drives.FirstOrDefault();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "获取驱动器列表失败");
            StatusText = $"获取驱动器列表失败：{ex.Message}";
        }
    }

    private void OnCacheChanged()
    {
        try
        {
            // Cancel throws if the source has already been disposed, so any exception here is
            // ignored.
            _searchCts?.Cancel();
        }
        catch
        {
        }

        // Results are cleared even if a search is still running.
        Results.Clear();
        StatusText = "缓存已变更，结果已重置。";
    }

    public void Dispose()
    {
        // The window disposes this view model when it closes, and the container again at exit,
        // when asking it for the search service would throw.
        if (_disposed) return;
        // Set first, so a second call returns at the check above.
        _disposed = true;
        _storage.CacheChanged -= OnCacheChanged;
        _searchCts?.Cancel();
        _searchCts?.Dispose();
        Results.Clear();
        SelectedResult = null;

        // 视图关闭：在后台异步释放检索引擎闲置资源，不阻塞视图关闭。
        var service = SearchService;
        if (service is not null)
        {
            // Not awaited, so closing is not held up; failures are logged only at debug level.
            _ = Task.Run(async () =>
            {
                try { await service.ReleaseAllAsync().ConfigureAwait(false); }
                catch (Exception ex) { _logger.LogDebug(ex, "释放检索引擎闲置资源失败"); }
            });
        }
    }

    partial void OnSearchTextChanged(string value)
    {
        // 保持待触发；由按钮执行检索
    }

    partial void OnScopeKindChanged(SearchScopeKind value)
    {
        // These properties are computed from ScopeKind, so bindings need an explicit notice.
        OnPropertyChanged(nameof(ScopeIndex));
        OnPropertyChanged(nameof(IsSpecificDriveScope));
        OnPropertyChanged(nameof(IsCustomFolderScope));

        // Loads drives on demand when the drive scope is picked with an empty list, for example
        // after InitializeAsync failed.
        if (value == SearchScopeKind.SpecificDrives && Drives.Count == 0)
        {
            _ = LoadDrivesAsync();
        }
    }

    partial void OnSelectedDriveChanged(DriveItem? value)
    {
        // 不自动检索，等待按钮
    }

    partial void OnCustomFolderPathChanged(string value)
    {
        // Keeps the folder button's label in step with the path.
        OnPropertyChanged(nameof(CustomFolderDisplay));
    }
}
