/*
 * Drives one browser tab: it keeps the current folder, the items listed from it and the selection
 * the view reports, and turns user commands into calls on file system, clipboard, dialog and shell
 * services. Navigation first enumerates a folder through TryEnumerateAsync and only then changes
 * CurrentPath and history, and ApplyItems swaps in a fresh Items collection with tags and cached
 * folder sizes filled in. Each CurrentPath change rebuilds the breadcrumbs and restarts a
 * FileSystemWatcher, whose background events are coalesced by a UI-thread DispatcherTimer into one
 * reload. Most commands that change the disk end with LoadItemsAsync, and the menu builders return
 * ShellMenuItem lists bound to the generated commands. SelectedItems and HasSelection are read
 * here but never written here, so whoever hosts the view must keep them current and call
 * NotifySelectionChanged.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using DalmeTia.App.Enums;
using DalmeTia.App.Services;
using DalmeTia.App.Services.Shell;
using DalmeTia.App.Services.Storage;
using Wpf.Ui.Controls;
using DalmeTia.Core.Abstractions;
using DalmeTia.Core.Abstractions.FolderSize;
using DalmeTia.Core.Abstractions.Tags;
using DalmeTia.Core.Enums;
using DalmeTia.Core.Models;
using DalmeTia.Infrastructure.Services.Links;

namespace DalmeTia.App.ViewModels;

public partial class BrowserViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// 标签页标题：取当前文件夹名；尚无路径时显示占位。
    /// 当前文件夹改变时在 OnCurrentPathChanged 中发出通知。
    /// </summary>
    public string TabTitle
    {
        get
        {
            if (string.IsNullOrEmpty(CurrentPath)) return "…";
            // Example: "D:\work\docs\" trims to "D:\work\docs" and yields "docs". For "C:\" the
            // trim leaves "C:", GetFileName returns an empty string, and the last line returns
            // "C:". The check below only catches a path made entirely of backslashes, where
            // trimming leaves nothing.
            var trimmed = CurrentPath.TrimEnd('\\');
            if (string.IsNullOrEmpty(trimmed)) return CurrentPath; // 驱动器根目录 "C:\"
            var name = Path.GetFileName(trimmed);
            return string.IsNullOrEmpty(name) ? trimmed : name;
        }
    }

    /// <summary>
    /// These services arrive through the constructor and are held for the life of the tab; none of
    /// them is created or disposed here.
    /// </summary>
    private readonly IFileSystemService _fileSystem;
    private readonly IDialogService _dialog;
    private readonly IPaneCoordinator _paneCoordinator;
    /// <summary>
    /// _clipboardState is the app's own record of copied or cut paths, tagged with a version and a
    /// system clipboard sequence number, while _clipboard reads and writes the system clipboard;
    /// Copy, Cut and Paste use both.
    /// </summary>
    private readonly ClipboardStateService _clipboardState;
    private readonly ClipboardService _clipboard;
    private readonly BandizipService _bandizip;
    /// <summary>
    /// Set by SetBeyondLeft and kept until replaced, even across navigation, so
    /// CompareBeyondWithLeft can compare against a file from another folder. Null until first set.
    /// </summary>
    private string? _beyondLeftPath;
    private readonly ShortcutService _shortcuts;
    /// <summary>
    /// Sort and visibility options passed to every enumeration. They are seeded from storage in the
    /// constructor and changed afterwards only by SortBy.
    /// </summary>
    private readonly QueryOptions _queryOptions = new();
    /// <summary>
    /// Folder history. A navigation that records history pushes the old path here and clears
    /// _forwardStack; GoBack and GoForward move one entry between the two stacks.
    /// </summary>
    private readonly Stack<string> _backStack = new();
    private readonly Stack<string> _forwardStack = new();
    /// <summary>
    /// Replaced on every TryEnumerateAsync call, so starting a new enumeration cancels the one
    /// before it and only the latest result is applied.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    // The folder that the latest enumeration reads.
    private string? _loadingPath;
    /// <summary>
    /// Kept apart from _loadCts so that a list reload does not cancel a folder size computation,
    /// and the reverse.
    /// </summary>
    private CancellationTokenSource? _sizeCts;
    private FileSystemWatcher? _watcher;
    private readonly LinkService _links;
    private readonly ProcessLauncher _processLauncher;
    private readonly IFolderSizeService _folderSize;
    private readonly IFileTagService _tags;
    private readonly IStorageManager _storage;
    private readonly ILogger<BrowserViewModel> _logger;

    /// <summary>
    /// Mirrors the view's selection. Commands that await usually copy the paths out first with
    /// Select(...).ToList(), so a selection change during the await does not alter the work in
    /// progress.
    /// </summary>
    public List<FileSystemItem> SelectedItems { get; } = new();

    [ObservableProperty]
    private string? currentPath;

    [ObservableProperty]
    private bool isLoading;

    /// <summary>
    /// 由 <see cref="PaneViewModel"/> 的选中切换驱动。
    /// </summary>
    [ObservableProperty]
    private bool isActive;

    /// <summary>
    /// 文件列表的显示形态（详情 / 缩略图）。
    /// </summary>
    [ObservableProperty]
    private FileViewMode viewMode;

    [ObservableProperty]
    private string statusText = "就绪";

    /// <summary>
    /// Feeds CanCopy, CanCut, CanDelete, CanCopyPath and CanCompress; OnHasSelectionChanged
    /// re-queries the command states when it flips.
    /// </summary>
    [ObservableProperty]
    private bool hasSelection;

    /// <summary>地址栏面包屑分段（由当前路径派生）。只读。</summary>
    public IReadOnlyList<BreadcrumbPart> Breadcrumbs { get; private set; } = Array.Empty<BreadcrumbPart>();

    /// <summary>
    /// 供 XAML 绑定的集合；每次加载目录都会替换为新的集合实例。
    /// </summary>
    public ObservableCollection<FileSystemItem> Items { get; private set; } = new();

    /// <summary>请求视图全选列表项。</summary>
    public event EventHandler? SelectAllRequested;

    /// <summary>
    /// 清除当前选中项（供导航调用）。由视图代码隐藏绑定到实际的 ListView 选中集合。
    /// 导航到新目录前必须清空选中，避免先前的点击在列表填充时被错误应用。
    /// </summary>
    public event EventHandler? ClearSelectionRequested;

    /// <summary>看门狗合并刷新开始，供视图保存真实滚动位置。</summary>
    public event EventHandler? WatcherRefreshStarting;

    /// <summary>看门狗合并刷新完成，携带刷新完成前保存的选中路径。</summary>
    public event EventHandler<WatcherRefreshCompletedEventArgs>? WatcherRefreshCompleted;

    // ---------------------------------------------------------------
    // 目录监视器的合并/限流状态（见 RestartWatcher）。
    // 定时器的创建与 Tick 都在 UI 线程执行。
    //
    // 合并规则：事件平息 WatcherQuietMs 后刷新一次；持续有事件时，
    // 从首次事件起最多等待 WatcherMaxWaitMs 也必须刷新一次。
    // 右键菜单打开期间不刷新（IsContextMenuOpen）。
    // ---------------------------------------------------------------
    private DispatcherTimer? _watcherRefreshTimer;
    /// <summary>
    /// 0 or 1: set to 1 by the first watcher event of a burst and back to 0 when the timer
    /// refreshes or the watcher stops. Interlocked is used because watcher events arrive on
    /// background threads.
    /// </summary>
    private int _watcherRefreshPending;
    /// <summary>
    /// Environment.TickCount64 of the most recent watcher event, written on the watcher thread and
    /// read on the UI thread through Volatile.
    /// </summary>
    private long _watcherLastEventTick;
    /// <summary>
    /// Tick of the first event of the current burst; it is not moved by later events, which is what
    /// caps the wait.
    /// </summary>
    private long _watcherFirstEventTick;
    /// <summary>
    /// Stamped after each watcher-driven or stale-check refresh; RefreshIfStaleAsync compares
    /// against it.
    /// </summary>
    private long _lastWatcherRefreshTick;

    /// <summary>
    /// 事件平息这么久后再刷新一次。
    /// </summary>
    private const int WatcherQuietMs = 700;

    /// <summary>
    /// 合并定时器的检查间隔。
    /// </summary>
    private const int WatcherTimerTickMs = 250;

    /// <summary>
    /// 从首次事件起的最长合并延迟，防止持续写入让刷新无限推迟。
    /// </summary>
    private const int WatcherMaxWaitMs = 2500;

    /// <summary>
    /// Copies the injected services, then seeds the view mode and query options from stored
    /// defaults.
    /// </summary>
    public BrowserViewModel(
        IFileSystemService fileSystem,
        IDialogService dialog,
        IPaneCoordinator paneCoordinator,
        ClipboardStateService clipboardState,
        ClipboardService clipboard,
        BandizipService bandizip,
        ShortcutService shortcuts,
        LinkService links,
        ProcessLauncher processLauncher,
        IFolderSizeService folderSize,
        IFileTagService tags,
        IStorageManager storage,
        ILogger<BrowserViewModel> logger)
    {
        _fileSystem = fileSystem;
        _dialog = dialog;
        _paneCoordinator = paneCoordinator;
        _clipboardState = clipboardState;
        _clipboard = clipboard;
        _bandizip = bandizip;
        _shortcuts = shortcuts;
        _links = links;
        _processLauncher = processLauncher;
        _folderSize = folderSize;
        _tags = tags;
        _storage = storage;
        _logger = logger;

        // Settings are read once here; this tab does not read them again, so a later change to the
        // defaults applies only to tabs created afterwards.
        ViewMode = _storage.DefaultViewMode;
        _queryOptions.SortField = _storage.DefaultSortField;
        _queryOptions.SortDirection = _storage.DefaultSortDirection;
        _queryOptions.FoldersFirst = _storage.ViewFoldersFirst;
        _queryOptions.IncludeHidden = _storage.ViewIncludeHidden;
        _queryOptions.IncludeSystem = _storage.ViewIncludeSystem;
        _queryOptions.TreatDotFilesAsHidden = _storage.TreatDotFilesAsHidden;
        _queryOptions.FoldersAlwaysSortByName = _storage.FoldersAlwaysSortByName;

        // Paired with the unsubscription in Dispose; while subscribed, the tag service holds a
        // reference to this view model through the handler.
        _tags.TagsChanged += OnTagsChanged;
    }

    /// <summary>
    /// Runs on every CurrentPath assignment, including those from GoBack and GoForward. The old
    /// watcher is stopped inside RestartWatcher, so events from the previous folder no longer
    /// schedule reloads.
    /// </summary>
    partial void OnCurrentPathChanged(string? value)
    {
        BuildBreadcrumbs();
        OnPropertyChanged(nameof(TabTitle));
        RestartWatcher(value);
    }

    /// <summary>
    /// Only HasSelection changes trigger this. Rename, OpenWith and Properties test
    /// SelectedItems.Count instead, so they are also re-queried from NotifySelectionChanged.
    /// </summary>
    partial void OnHasSelectionChanged(bool value)
    {
        CopyCommand.NotifyCanExecuteChanged();
        CutCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
        RenameCommand.NotifyCanExecuteChanged();
        CopyPathCommand.NotifyCanExecuteChanged();
        OpenWithCommand.NotifyCanExecuteChanged();
        PropertiesCommand.NotifyCanExecuteChanged();
    }

    /// <summary>看门狗刷新合并定时器的 Tick：平静或封顶到点后真正刷新一次（UI 线程）。</summary>
    private async void OnWatcherRefreshTick(object? sender, EventArgs e)
    {
        // 菜单打开期间不刷新：刷新会替换 Items 集合，打乱刚建好的菜单。
        // 待刷新标记保留，菜单关闭后的下一次 Tick 再刷新。
        if (IsContextMenuOpen)
        {
            // Pending stays at 1 and the timer keeps ticking every 250 ms, so the refresh happens
            // on the first tick after the menu closes.
            return;
        }

        // Worked example: one event at t=0 starts the timer, which ticks near 250, 500 and 750 ms;
        // at 750 the quiet test passes (750 >= 700) and the list reloads. With events every 100 ms
        // the quiet test never passes, and the cap fires on the first tick at or after 2500 ms
        // from the first event.
        var now = Environment.TickCount64;
        // The unchecked subtraction keeps the elapsed time arithmetic free of overflow checks even
        // if a build enables checked arithmetic.
        var sinceLastEvent = unchecked(now - Volatile.Read(ref _watcherLastEventTick));
        var sinceFirstEvent = unchecked(now - Volatile.Read(ref _watcherFirstEventTick));
        var quiet = sinceLastEvent >= WatcherQuietMs;
        var capped = sinceFirstEvent >= WatcherMaxWaitMs;
        if (!quiet && !capped)
        {
            return;
        }

        // The timer is stopped and the pending flag cleared before the reload starts. An event
        // that arrives during the reload therefore begins a new burst with a new first-event time
        // and restarts the timer.
        _watcherRefreshTimer?.Stop();
        Interlocked.Exchange(ref _watcherRefreshPending, 0);

        // 先保存可见选中路径，供刷新完成后恢复，避免高亮无声丢失。
        var selectedPaths = SelectedItems.Select(i => i.FullPath).ToList();
        // Raised before the load so the view can record its scroll position while the old Items
        // are still bound.
        WatcherRefreshStarting?.Invoke(this, EventArgs.Empty);

        try
        {
            // The handler is async void, so this catch keeps a failed reload from escaping to the
            // dispatcher.
            await LoadItemsAsync();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "监视触发的列表刷新失败");
        }
        finally
        {
            // The finally block stamps the refresh time and raises the completion event even when
            // the load failed, so the view always gets its saved selection paths back.
            Volatile.Write(ref _lastWatcherRefreshTick, Environment.TickCount64);
            WatcherRefreshCompleted?.Invoke(this, new WatcherRefreshCompletedEventArgs(selectedPaths));
        }
    }


    /// <inheritdoc cref="InitializeAtAsync"/>
    public Task InitializeAsync() => InitializeAtAsync(ResolveStartupPath());

    /// <summary>
    /// 解析启动路径：设置里的路径若仍存在则采用，否则回退到用户目录。
    /// 路径失效不影响启动，回退默认值比启动报错友好得多。
    /// </summary>
    private string ResolveStartupPath()
    {
        var configured = _storage.StartupPath;
        // A blank setting or a folder that no longer exists falls back to the user profile folder.
        if (!string.IsNullOrWhiteSpace(configured) && Directory.Exists(configured))
        {
            return configured;
        }

        return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    }

    /// <summary>
    /// 启动便捷入口：跳到指定目录，不记入历史。
    /// </summary>
    public Task InitializeAtAsync(string path) => NavigateInternal(path, addToHistory: false);

    [RelayCommand]
    private async Task Navigate(string? path)
    {
        // A blank path, for example from an empty breadcrumb, is ignored.
        if (string.IsNullOrWhiteSpace(path)) return;
        await NavigateInternal(path, addToHistory: true);
    }

    [RelayCommand]
    private async Task GoBack()
    {
        // Nothing to go back to, or no folder shown yet.
        if (_backStack.Count == 0 || CurrentPath is null) return;
        // As in NavigateInternal, the folder is enumerated before CurrentPath or the history
        // changes, so a folder that is gone or unreadable leaves the tab where it was.
        var result = await TryEnumerateAsync(_backStack.Peek());
        if (result is null) return;
        // The stacks change only after the enumeration succeeded. Example: back = [A], current =
        // B; A enumerates, B is pushed onto the forward stack and CurrentPath becomes A.
        _forwardStack.Push(CurrentPath);
        CurrentPath = _backStack.Pop();
        ApplyItems(result);
    }

    [RelayCommand]
    private async Task GoForward()
    {
        if (_forwardStack.Count == 0 || CurrentPath is null) return;
        // Mirror of GoBack: the forward target is enumerated first, and the current folder goes
        // onto the back stack only if that succeeds.
        var result = await TryEnumerateAsync(_forwardStack.Peek());
        if (result is null) return;
        _backStack.Push(CurrentPath);
        CurrentPath = _forwardStack.Pop();
        ApplyItems(result);
    }

    [RelayCommand]
    private async Task GoUp()
    {
        if (CurrentPath is null) return;
        // GetParent returns null at a drive root, so GoUp does nothing there. Example: "D:\a\b"
        // goes to "D:\a" and is recorded in history like any other navigation.
        var parent = Directory.GetParent(CurrentPath)?.FullName;
        if (parent is not null) await NavigateInternal(parent, addToHistory: true);
    }

    /// <summary>
    /// Goes through LoadItemsAsync, so it does nothing while another folder is still loading.
    /// </summary>
    [RelayCommand]
    private Task Refresh() => LoadItemsAsync();

    [RelayCommand]
    private void ToggleViewMode() => ViewMode = ViewMode == FileViewMode.Details
        ? FileViewMode.Thumbnails
        : FileViewMode.Details;

    /// <summary>
    /// Only "Thumbnails", in any letter case, picks the thumbnail view; null and any other string
    /// give Details.
    /// </summary>
    [RelayCommand]
    private void SetViewMode(string? mode)
    {
        ViewMode = string.Equals(mode, "Thumbnails", StringComparison.OrdinalIgnoreCase)
            ? FileViewMode.Thumbnails
            : FileViewMode.Details;
    }

    [RelayCommand]
    private async Task SetFolderIcon()
    {
        // The icon applies to the folder the tab shows, not to a selected item.
        if (CurrentPath is null) return;

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择文件夹图标",
            Filter = "图标与程序 (*.ico;*.exe;*.dll)|*.ico;*.exe;*.dll|图标 (*.ico)|*.ico",
            CheckFileExists = true
        };

        // ShowDialog returns bool?; only an explicit true (the user picked a file) continues.
        if (dialog.ShowDialog() != true) return;

        try
        {
            // 只设置，不清除——取消文件对话框则没有任何副作用。
            FolderCustomizeService.SetIcon(CurrentPath, dialog.FileName);
            StatusText = "已设置文件夹图标";
            // Reloads the listing once the icon has been written.
            await LoadItemsAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "设置文件夹图标失败");
            StatusText = "设置文件夹图标失败：" + ex.Message;
        }
    }

    [RelayCommand]
    private async Task SetFolderComment()
    {
        if (CurrentPath is null) return;

        // The prompt is prefilled with the existing comment. Null means the dialog was cancelled,
        // while an empty string is passed on and clears the comment.
        var comment = await _dialog.PromptAsync(
            "自定义文件夹",
            "文件夹备注（留空可清除）：",
            FolderCustomizeService.GetComment(CurrentPath));

        if (comment is null) return; // 用户取消输入——保持现状

        try
        {
            FolderCustomizeService.SetComment(CurrentPath, comment);
            StatusText = string.IsNullOrWhiteSpace(comment) ? "已清除文件夹备注" : "已设置文件夹备注";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "设置文件夹备注失败");
            StatusText = "设置文件夹备注失败：" + ex.Message;
        }
    }

    [RelayCommand]
    private async Task ResetFolderCustomize()
    {
        if (CurrentPath is null) return;

        try
        {
            // Removes the customizations, then reloads; any failure is logged and shown in the
            // status bar.
            FolderCustomizeService.Reset(CurrentPath);
            StatusText = "已移除文件夹自定义";
            await LoadItemsAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "移除文件夹自定义失败");
            StatusText = "移除文件夹自定义失败：" + ex.Message;
        }
    }

    [RelayCommand]
    private async Task EditPath()
    {
        // Prefilled with the current path. A cancelled or blank entry is ignored, and the text is
        // trimmed before NavigateInternal, which rejects paths that are not folders with a status
        // message.
        var input = await _dialog.PromptAsync("转到路径", "请输入完整路径：", CurrentPath);
        if (string.IsNullOrWhiteSpace(input)) return;
        await NavigateInternal(input.Trim(), addToHistory: true);
    }

    [RelayCommand]
    private async Task OpenItem(FileSystemItem? item)
    {
        if (item is null) return;
        // Folders are entered with history; anything else is handed to the shell with
        // UseShellExecute, which opens it in its associated program.
        if (item.IsFolder)
        {
            await NavigateInternal(item.FullPath, addToHistory: true);
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo { FileName = item.FullPath, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "打开文件失败: {Path}", item.FullPath);
            StatusText = "无法打开：" + ex.Message;
        }
    }

    /// <summary>
    /// 回车打开当前选中项（与双击 OpenItem 同一条路）。
    /// </summary>
    [RelayCommand]
    private async Task OpenSelection()
    {
        // Enter with nothing selected does nothing.
        if (SelectedItems.Count == 0) return;

        // 多选时一次打开全部文件，各自起一个进程；全是文件夹时只进入第一个。
        if (SelectedItems.Count > 1)
        {
            // In a mixed selection folders are skipped. Example: two folders and three files start
            // three processes and no navigation.
            var files = SelectedItems.Where(i => !i.IsFolder).ToList();
            if (files.Count == 0)
            {
                await OpenItem(SelectedItems[0]); // 全是文件夹：进入第一个，其余忽略
                return;
            }

            foreach (var i in files)
            {
                try
                {
                    // Each file is tried on its own; a failure is logged and the loop goes on, so
                    // the status bar shows the last failure.
                    Process.Start(new ProcessStartInfo { FileName = i.FullPath, UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "打开文件失败: {Path}", i.FullPath);
                    StatusText = "无法打开：" + ex.Message;
                }
            }
            return;
        }

        await OpenItem(SelectedItems[0]);
    }

    /// <summary>
    /// The view interprets delta; this only forwards it through StepSelectionRequested.
    /// </summary>
    public void StepSelection(int delta) => StepSelectionRequested?.Invoke(this, delta);

    public event Action<object, int>? StepSelectionRequested;

    /// <summary>“打开方式”入口：仅对单个文件可用。</summary>
    [RelayCommand(CanExecute = nameof(CanOpenWith))]
    private void OpenWith()
    {
        // Repeats CanOpenWith, because Execute can be called without CanExecute being checked
        // first.
        if (SelectedItems.Count != 1 || SelectedItems[0].IsFolder) return;
        try
        {
            NativeShell.ShowOpenWith(SelectedItems[0].FullPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "打开方式失败: {Path}", SelectedItems[0].FullPath);
            StatusText = "无法打开“打开方式”：" + ex.Message;
        }
    }

    private bool CanOpenWith() => SelectedItems.Count == 1 && !SelectedItems[0].IsFolder;

    private async Task NavigateInternal(string path, bool addToHistory)
    {
        // 诊断日志，不影响行为。
        Serilog.Log.Debug("[导航] 目标={Path} 记历史={AddToHistory}", path, addToHistory);
        // 非文件系统文件夹（此电脑 \\::{CLSID}、网络等）不支持：
        // 直接在此拦截给出提示。
        if (!_fileSystem.IsFolder(path))
        {
            StatusText = "路径不存在或不是文件夹：" + path;
            return;
        }
        // Enumeration runs before any state changes; on a null result the tab keeps its folder,
        // items and history.
        var result = await TryEnumerateAsync(path);
        if (result is null) return;

        // The old folder is recorded only if there was one, so the first navigation of an empty
        // tab leaves the back stack empty. Clearing the forward stack starts a new branch of
        // history.
        if (addToHistory && !string.IsNullOrEmpty(CurrentPath))
        {
            _backStack.Push(CurrentPath);
            _forwardStack.Clear();
        }

        // Setting CurrentPath first rebuilds the breadcrumbs and restarts the watcher for the new
        // folder; ApplyItems then swaps in the items already read.
        CurrentPath = path;
        ApplyItems(result);
    }

    private async Task LoadItemsAsync()
    {
        // The guard below compares paths ignoring case. Example: a watcher tick reloads D: while a
        // navigation to E: is running; CurrentPath is still D: but _loadingPath is E:, so the
        // reload returns and the navigation finishes.
        if (CurrentPath is null) return;
        // A refresh of the current folder does not cancel a navigation that is still loading
        // another folder.
        if (IsLoading && !string.Equals(_loadingPath, CurrentPath, StringComparison.OrdinalIgnoreCase)) return;
        // When the running load is for this same folder, TryEnumerateAsync cancels it and the
        // newer enumeration wins.
        var result = await TryEnumerateAsync(CurrentPath);
        // A null result, from cancellation or failure, leaves the current Items in place.
        if (result is not null) ApplyItems(result);
    }

    private async Task<IReadOnlyList<FileSystemItem>?> TryEnumerateAsync(string path)
    {
        // The cancelled call's await ends in the OperationCanceledException catch below once the
        // enumeration stops, and that caller gets null.
        _loadCts?.Cancel();
        _loadCts = new CancellationTokenSource();
        // Read by LoadItemsAsync to tell a same-folder refresh from a navigation still loading
        // another folder.
        _loadingPath = path;

        IsLoading = true;
        try
        {
            // 直接枚举当前文件夹；上一次未完成的枚举会被取消。
            return await _fileSystem.EnumerateAsync(path, _queryOptions, _loadCts.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation means a newer load took over, so no status text is set.
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "加载目录失败: {Path}", path);
            // Failures report through the status bar and return null; callers then leave
            // CurrentPath and history as they were.
            StatusText = "无法打开：" + ex.Message;
            return null;
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void ApplyItems(IReadOnlyList<FileSystemItem> result)
    {
        // 通知视图清空实际的 ListView 选中集合（否则列表填充时会错误应用之前
        // 保留的点击选中，导致切换目录后出现误触的选中高亮）。
        ClearSelectionRequested?.Invoke(this, EventArgs.Empty);

        // 每次创建全新的集合实例，而不是清空并复用旧集合。
        var freshItems = new ObservableCollection<FileSystemItem>();
        // Tag and cached-size lookups run here for each item on the calling thread, before the
        // collection is bound.
        foreach (var item in result)
        {
            // 标记色在加入列表前一次性读出，绑定时零 IO。
            item.TagColor = _tags.GetTag(item.FullPath);

            // 文件夹大小：只显示已缓存值（大目录不做同步枚举）
            if (item.IsFolder)
            {
                // Only the size cache is consulted here; nothing is scanned.
                var cached = _folderSize.GetCachedSize(item.FullPath);
                // With no cached value the size text is null and stays empty until
                // ComputeFolderSizes or RecomputeFolderSizes fills it.
                item.FolderSizeText = cached.HasValue ? FormatByteSize(cached.Value) : null;
            }

            freshItems.Add(item);
        }

        // Items is a plain property, so the change is announced by hand; the binding then switches
        // to the new instance.
        Items = freshItems;
        OnPropertyChanged(nameof(Items));
        // Any status text set before this call is replaced by the item count, which is why callers
        // that report a result set their text after reloading.
        StatusText = $"共 {Items.Count} 个项目";
    }

    private void OnTagsChanged()
    {
        // Items are updated in place rather than reloaded, so scroll position and selection are
        // untouched when tags change elsewhere.
        foreach (var item in Items)
        {
            item.TagColor = _tags.GetTag(item.FullPath);
        }
    }


    /// <summary>
    /// 监视当前目录的顶层改动。每次改动都会让列表重新枚举，所以事件不直接刷新，
    /// 而是经 ScheduleWatcherRefresh 合并/限流。
    /// </summary>
    private void RestartWatcher(string? path)
    {
        // Only one watcher exists at a time; a blank or missing folder leaves the tab with no
        // watcher and no live updates.
        StopWatcher();
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return;

        try
        {
            // Only the folder's direct children are watched, for names, size and last-write
            // changes.
            _watcher = new FileSystemWatcher(path)
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName
                             | NotifyFilters.DirectoryName
                             | NotifyFilters.Size
                             | NotifyFilters.LastWrite
            };
            _watcher.Renamed += OnWatcherRenamed;
            _watcher.Created += OnWatcherCreated;
            _watcher.Changed += OnWatcherChanged;
            _watcher.Deleted += OnWatcherDeleted;
            _watcher.Error += OnWatcherError;
            // Raising starts only after every handler is attached.
            _watcher.EnableRaisingEvents = true;
        }
        catch (Exception ex)
        {
            // A watcher that fails to start is torn down again; the list still works, just without
            // automatic refresh.
            _logger.LogError(ex, "目录监视启动失败: {Path}", path);
            StopWatcher();
        }
    }

    // 重命名时让标记跟着文件走，刷新后按新路径仍能读到标记。
    private void OnWatcherRenamed(object sender, RenamedEventArgs e)
    {
        // Tags move to the new path before the refresh is scheduled, so the reload reads each tag
        // under its new name.
        _tags.OnRenamed(e.OldFullPath, e.FullPath);
        ScheduleWatcherRefresh();
    }

    /// <summary>
    /// Like every watcher handler, this runs on a background thread and only schedules a refresh.
    /// </summary>
    private void OnWatcherCreated(object sender, FileSystemEventArgs e) => ScheduleWatcherRefresh();


    private void OnWatcherChanged(object sender, FileSystemEventArgs e) => ScheduleWatcherRefresh();

    /// <summary>
    /// 合并刷新：每个事件都更新"最后事件时间"；第一个事件额外记下"首次事件时间"
    /// 作为封顶起点，并启动定时器。定时器触发时再决定是否真刷新，见
    /// OnWatcherRefreshTick。
    /// </summary>
    private void ScheduleWatcherRefresh()
    {
        // Called on the watcher's thread. Nothing is scheduled while the tab shows no folder.
        if (string.IsNullOrWhiteSpace(CurrentPath)) return;

        var now = Environment.TickCount64;
        // Every event pushes the quiet window forward.
        Volatile.Write(ref _watcherLastEventTick, now);
        // Only the event that moves the flag from 0 to 1 goes on. Example: in a burst of 50 events
        // the first records the first-event tick and starts the timer; the other 49 only update
        // the last-event tick.
        if (Interlocked.CompareExchange(ref _watcherRefreshPending, 1, 0) == 1)
        {
            return; // 当前已有一次合并刷新在等定时器：只需续期"最后事件时间"
        }

        // 首次事件起开始计"封顶刷新"的绝对时间（此后不再重置，这是持续写入时
        // 兜底刷新的关键）。
        Volatile.Write(ref _watcherFirstEventTick, now);

        // 定时器建在 UI 线程。用 Application.Dispatcher 而不是
        // Dispatcher.CurrentDispatcher：监视事件来自后台线程，它的 Dispatcher
        // 没有跑消息循环，定时器不会触发。
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            // Created once, on the first burst, and reused for later bursts.
            _watcherRefreshTimer ??= new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(WatcherTimerTickMs)
            };
            // Removing before adding keeps exactly one Tick handler however often this block runs.
            _watcherRefreshTimer.Tick -= OnWatcherRefreshTick;
            _watcherRefreshTimer.Tick += OnWatcherRefreshTick;

            // A running timer is left alone, so its tick rhythm is not reset.
            if (!_watcherRefreshTimer.IsEnabled)
            {
                _watcherRefreshTimer.Start();
            }
        });
    }

    /// <summary>
    /// 激活页兜底刷新：超过 1 秒没有任何刷新才补一次，避免频繁切标签导致布局抖动。
    /// </summary>
    public async Task RefreshIfStaleAsync()
    {
        // Called when a tab becomes active; it reloads only if nothing has refreshed for a second.
        if (string.IsNullOrWhiteSpace(CurrentPath)) return;
        // While the field is still zero the difference is the system uptime in milliseconds, so
        // the first call reloads. Example: a refresh 400 ms ago skips; one 1500 ms ago reloads.
        if (Environment.TickCount64 - _lastWatcherRefreshTick < 1000) return;

        // Same sequence as the timer tick: save the selected paths, notify the start, reload, then
        // stamp the time and hand the paths back in finally.
        var selectedPaths = SelectedItems.Select(i => i.FullPath).ToList();
        WatcherRefreshStarting?.Invoke(this, EventArgs.Empty);

        try
        {
            await LoadItemsAsync();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "激活兜底刷新失败");
        }
        finally
        {
            Volatile.Write(ref _lastWatcherRefreshTick, Environment.TickCount64);
            WatcherRefreshCompleted?.Invoke(this, new WatcherRefreshCompletedEventArgs(selectedPaths));
        }
    }


    /// <summary>
    /// true 时监视器触发的刷新一律延后（见 OnWatcherRefreshTick），
    /// 以免刷新打乱已弹出的右键菜单。
    /// </summary>
    public bool IsContextMenuOpen { get; set; }

    private void OnWatcherDeleted(object sender, FileSystemEventArgs e)
    {
        // 已删除的路径不再保留标记。
        if (_tags.GetTag(e.FullPath) != FileTagColor.None)
        {
            // Only tagged paths are written, so deletions of untagged files cause no tag store
            // writes.
            _tags.SetTag(e.FullPath, FileTagColor.None);
        }

        ScheduleWatcherRefresh();
    }

    private void OnWatcherError(object sender, ErrorEventArgs e)
    {
        // The error is only logged; the watcher is kept and no reload is scheduled.
        _logger.LogError(e.GetException(), "目录监视发生错误");
    }

    private void StopWatcher()
    {
        // The timer stop and flag reset run even without a watcher, so a refresh pending for the
        // previous folder is dropped.
        _watcherRefreshTimer?.Stop();
        Interlocked.Exchange(ref _watcherRefreshPending, 0);

        if (_watcher is null) return;
        // Handlers are detached before Dispose so this object no longer receives events from the
        // old folder's watcher.
        _watcher.Renamed -= OnWatcherRenamed;
        _watcher.Created -= OnWatcherCreated;
        _watcher.Changed -= OnWatcherChanged;
        _watcher.Deleted -= OnWatcherDeleted;
        _watcher.Error -= OnWatcherError;
        _watcher.Dispose();
        _watcher = null;
    }

    private void BuildBreadcrumbs()
    {
        // Example for "D:\work\docs": the machine name with an empty path, then "D:" for "D:\",
        // "work" for "D:\work" and "docs" for "D:\work\docs". A null or empty CurrentPath gives an
        // empty list.
        var parts = new List<BreadcrumbPart>();
        if (!string.IsNullOrEmpty(CurrentPath))
        {
            parts.Add(new BreadcrumbPart(Environment.MachineName, string.Empty));

            var root = Path.GetPathRoot(CurrentPath);
            if (!string.IsNullOrEmpty(root))
            {
                parts.Add(new BreadcrumbPart(root.TrimEnd('\\'), root));
                // The root is cut off by length and the trailing separator trimmed, leaving
                // "work\docs" in the example.
                var relative = CurrentPath[root.Length..].TrimEnd('\\');
                if (!string.IsNullOrEmpty(relative))
                {
                    var acc = root;
                    // Empty entries from doubled separators are dropped; each segment's path is
                    // built by combining onto the previous one.
                    foreach (var segment in relative.Split('\\', StringSplitOptions.RemoveEmptyEntries))
                    {
                        acc = Path.Combine(acc, segment);
                        parts.Add(new BreadcrumbPart(segment, acc));
                    }
                }
            }
        }

        // A new list replaces the old one, and the change is announced by hand because Breadcrumbs
        // is a plain property.
        Breadcrumbs = parts;
        OnPropertyChanged(nameof(Breadcrumbs));
    }

    [RelayCommand]
    private async Task NewFile() => await CreateFileOfType(".txt");

    /// <summary>
    /// 新建菜单子项的统一入口。扩展名随命令参数传入。
    /// </summary>
    [RelayCommand]
    private async Task CreateTypedFile(string? extension)
    {
        // Lowercasing lets ".DOCX" match the switch in CreateFileOfType and the keys of
        // DefaultFileNames.
        if (string.IsNullOrWhiteSpace(extension)) return;
        await CreateFileOfType(extension.ToLowerInvariant());
    }

    private async Task CreateFileOfType(string extension)
    {
        if (CurrentPath is null) return;

        // An extension with no preset name gets a generic name followed by the extension.
        if (!DefaultFileNames.TryGetValue(extension, out var suggestedName))
        {
            suggestedName = "新建文件" + extension;
        }

        // 与新建文件夹一致：对话框预填之前先做冲突避让，
        // 预填带序号的名字方便确认，而不是弹失败。
        suggestedName = MakeUniqueFileName(CurrentPath, suggestedName);

        // A cancelled or blank answer stops here, before anything is created.
        var name = await _dialog.PromptAsync("新建文件", "请输入文件名称：", suggestedName);
        if (string.IsNullOrWhiteSpace(name)) return;

        // A name that already has any extension is kept as typed; otherwise the requested
        // extension is added. Example: "report" under ".docx" becomes "report.docx".
        var fileName = Path.HasExtension(name) ? name : name + extension;

        try
        {
            // The branch is chosen by the requested extension. The three Office kinds use their
            // own creator; every other extension becomes an empty file through the file system
            // service.
            switch (extension)
            {
                case ".docx":
                    OfficeDocumentService.Create(CurrentPath, fileName, OfficeDocumentService.OfficeKind.Word);
                    break;
                case ".xlsx":
                    OfficeDocumentService.Create(CurrentPath, fileName, OfficeDocumentService.OfficeKind.Excel);
                    break;
                case ".pptx":
                    OfficeDocumentService.Create(CurrentPath, fileName, OfficeDocumentService.OfficeKind.PowerPoint);
                    break;
                default:
                    // HandleResult reloads on success or shows the failure, so this branch returns
                    // instead of falling through to the reload below.
                    var result = await _fileSystem.CreateFileAsync(CurrentPath, fileName);
                    await HandleResult(result);
                    return;
            }

            await LoadItemsAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "新建文件失败: {Name}", fileName);
            StatusText = "新建文件失败：" + ex.Message;
        }
    }

    /// <summary>
    /// 为新建文件挑一个不冲突的文件名：已有「新建文本文档.txt」就依次试
    /// 「新建文本文档 (2).txt」等。
    /// </summary>
    private static string MakeUniqueFileName(string folderPath, string fileName)
    {
        // A name clashes with a file or a folder of the same name alike.
        if (!File.Exists(Path.Combine(folderPath, fileName))
            && !Directory.Exists(Path.Combine(folderPath, fileName)))
        {
            return fileName;
        }

        var baseName = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        // Example: "a.txt" and "a (2).txt" exist, so the result is "a (3).txt". Numbers 2 to 999
        // are tried.
        for (var i = 2; i < 1000; i++)
        {
            var candidate = $"{baseName} ({i}){extension}";
            if (!File.Exists(Path.Combine(folderPath, candidate))
                && !Directory.Exists(Path.Combine(folderPath, candidate)))
            {
                return candidate;
            }
        }

        // When all numbered names are taken, a time-of-day suffix is used, for example "a
        // (142305).txt".
        return $"{baseName} ({DateTime.Now:HHmmss}){extension}";
    }

    /// <summary>
    /// 新建「其他文档」：让用户直接输入完整文件名与扩展名，并按需应用对应的创建逻辑
    /// （.docx/.xlsx/.pptx/.pdf 走专用创建器；其余扩展名用空文件占位）。
    /// </summary>
    [RelayCommand]
    private async Task CreateOtherFile()
    {
        if (CurrentPath is null) return;

        var input = await _dialog.PromptAsync(
            "新建其他文档",
            "请输入完整文件名称（含扩展名），例如：配置.json、脚本.py：",
            "新建文件");

        // Unlike CreateFileOfType, nothing is appended here: the user supplies the extension.
        if (string.IsNullOrWhiteSpace(input)) return;

        var fileName = input.Trim();

        try
        {
            // A name without an extension yields an empty string, which matches no case below and
            // becomes a plain file.
            var extension = Path.GetExtension(fileName).ToLowerInvariant();
            // True means a creator already wrote the file and only the reload is left; exceptions
            // from the creators reach the catch below.
            if (TryCreateStructuredFile(extension, fileName))
            {
                await LoadItemsAsync();
                return;
            }

            var result = await _fileSystem.CreateFileAsync(CurrentPath, fileName);
            await HandleResult(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "新建其他文档失败: {Name}", fileName);
            StatusText = "新建文件失败：" + ex.Message;
        }
    }

    private bool TryCreateStructuredFile(string extension, string fileName)
    {
        // CurrentPath was checked by the caller; this guard repeats the check for the compiler's
        // null analysis.
        if (CurrentPath is null) return false;

        switch (extension)
        {
            case ".docx":
                OfficeDocumentService.Create(CurrentPath, fileName, OfficeDocumentService.OfficeKind.Word);
                return true;
            case ".xlsx":
                OfficeDocumentService.Create(CurrentPath, fileName, OfficeDocumentService.OfficeKind.Excel);
                return true;
            case ".pptx":
                OfficeDocumentService.Create(CurrentPath, fileName, OfficeDocumentService.OfficeKind.PowerPoint);
                return true;
            case ".pdf":
                PdfDocumentService.Create(CurrentPath, fileName);
                return true;
        }

        return false;
    }

    [RelayCommand]
    private async Task NewFolder()
    {
        // The prompt comes first and CurrentPath is checked afterwards.
        var name = await _dialog.PromptAsync("新建文件夹", "请输入新文件夹名称：", "新建文件夹");
        if (string.IsNullOrWhiteSpace(name) || CurrentPath is null) return;
        // Unlike new files, the clash is resolved after the prompt: if "X" exists, the folder is
        // created as "X (2)" without asking again.
        name = EnsureUniqueName(CurrentPath, name.Trim());
        try
        {
            var result = await _fileSystem.CreateFolderAsync(CurrentPath, name);
            await HandleResult(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "新建文件夹失败: {Name}", name);
            StatusText = "新建文件夹失败：" + ex.Message;
        }
    }

    private static string EnsureUniqueName(string directory, string name)
    {
        // Checks both folders and files, since either blocks the name.
        if (!Directory.Exists(Path.Combine(directory, name)) && !File.Exists(Path.Combine(directory, name)))
        {
            return name;
        }

        for (var i = 2; i <= 999; i++)
        {
            var candidate = $"{name} ({i})";
            if (!Directory.Exists(Path.Combine(directory, candidate)) && !File.Exists(Path.Combine(directory, candidate)))
            {
                return candidate;
            }
        }

        // When "name (2)" to "name (999)" are all taken, the name comes back unchanged and the
        // create call faces the clash.
        return name;
    }

    /// <summary>
    /// The view performs the selection; this only raises the request.
    /// </summary>
    [RelayCommand]
    private void SelectAll() => SelectAllRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand(CanExecute = nameof(CanCopy))]
    private async Task Copy()
    {
        if (SelectedItems.Count == 0) return;

        // Paths are copied before any await.
        var paths = SelectedItems.Select(i => i.FullPath).ToList();
        // The internal state is recorded first and returns a version; SetSequence later ties that
        // version to the system clipboard sequence read after a successful write.
        var stateVersion = _clipboardState.SetClipboard(paths, isMove: false);
        StatusText = $"正在复制 {paths.Count} 个项目…";
        var clipboardWritten = await WriteFileDropListAsync(paths, isMove: false);
        if (clipboardWritten)
        {
            // Paste passes the current sequence to TryGetSnapshot, so the internal list can be
            // matched to the current system clipboard content.
            _clipboardState.SetSequence(stateVersion, ClipboardService.GetClipboardSequenceNumber());
        }
        // The internal state was set even when the system write failed; the status text reports
        // which happened.
        StatusText = clipboardWritten
            ? $"已复制 {paths.Count} 个项目"
            : "剪贴板暂时被占用，复制未成功，请稍后重试";
    }

    private bool CanCopy() => HasSelection;

    [RelayCommand(CanExecute = nameof(CanCut))]
    private async Task Cut()
    {
        if (SelectedItems.Count == 0) return;

        var paths = SelectedItems.Select(i => i.FullPath).ToList();
        // Same flow as Copy with isMove true; Paste clears both states after a move.
        var stateVersion = _clipboardState.SetClipboard(paths, isMove: true);
        StatusText = $"正在剪切 {paths.Count} 个项目…";
        var clipboardWritten = await WriteFileDropListAsync(paths, isMove: true);
        if (clipboardWritten)
        {
            _clipboardState.SetSequence(stateVersion, ClipboardService.GetClipboardSequenceNumber());
        }
        StatusText = clipboardWritten
            ? $"已剪切 {paths.Count} 个项目"
            : "剪贴板暂时被占用，剪切未成功，请稍后重试";
    }

    private bool CanCut() => HasSelection;

    [RelayCommand]
    private async Task Paste()
    {
        if (CurrentPath is null) return;
        var pasteWatch = Stopwatch.StartNew();

        // The sequence is read once at the start; it is used for the fast path, for recording, and
        // for the conditional clear after a move.
        var clipboardSequence = ClipboardService.GetClipboardSequenceNumber();
        var clearSequence = clipboardSequence;
        var usedInternalState = _clipboardState.TryGetSnapshot(
            clipboardSequence, out var sources, out var isMove);
        if (!usedInternalState)
        {
            (sources, isMove) = await _clipboard.GetFileDropListSnapshotAsync();

            // 系统剪贴板读不到文件时回退到内部状态，此时不清除系统剪贴板。
            if (sources.Count == 0)
            {
                var (fallback, fallbackMove) = _clipboardState.GetSnapshot();
                if (fallback.Count > 0)
                {
                    sources = fallback;
                    isMove = fallbackMove;
                    // Zero marks that the internal fallback was used, so the system clipboard is
                    // not cleared after a move.
                    clearSequence = 0;
                }
            }
            else if (ClipboardService.GetClipboardSequenceNumber() == clipboardSequence)
            {
                // 把系统剪贴板读到的内容记入内部状态，下次粘贴可直接走内部快速路径。
                var state = _clipboardState.SetClipboard(sources, isMove);
                // Only recorded when the sequence did not change during the read, so a newer
                // clipboard content is never tied to the old number.
                _clipboardState.SetSequence(state, clipboardSequence);
            }
        }

        // Neither source had files.
        if (sources.Count == 0)
        {
            StatusText = "剪贴板中没有可粘贴的文件";
            return;
        }

        // 复制到源所在的同一文件夹时，生成带「 - 副本」后缀的副本（需用户确认）；
        // 剪切时不做此区分，全部交给移动流程。
        var sameFolder = isMove
            ? new List<string>()
            : sources.Where(p => IsDirectlyInFolder(p, CurrentPath)).ToList();
        // Example: copying "D:\w\a.txt" and "E:\b.txt" into "D:\w" puts a.txt in sameFolder and
        // b.txt in others. Except also merges duplicate paths.
        var others = sources.Except(sameFolder).ToList();

        try
        {
            if (sameFolder.Count > 0)
            {
                // Declining cancels the whole paste, including items from other folders.
                if (!await _dialog.ConfirmAsync(
                        "创建副本",
                        $"有 {sameFolder.Count} 个项目已位于当前文件夹，是否在此创建其副本？"))
                {
                    return;
                }
            }

            if (others.Count > 0)
            {
                var delegated = false;
                var engineName = string.Empty;
                var fallbackReason = string.Empty;

                // 交给首选复制引擎执行（FastCopy/TeraCopy）；失败/未配置时回退内置实现
                if (CopyEngineService.PreferredPasteEngine != CopyEngineKind.None)
                {
                    // CurrentPath was checked non-null at the top; the engine reports its name or
                    // the reason it did not take over.
                    delegated = CopyEngineService.TryPreferred(
                        others, CurrentPath!, isMove, out engineName, out fallbackReason);
                    if (delegated)
                    {
                        StatusText = $"已交给 {engineName} {(isMove ? "移动" : "复制")} {others.Count} 项";
                        _logger.LogInformation(
                            "粘贴交给 {Engine}：{Count} 项 -> {Destination}（移动={Move}）",
                            engineName, others.Count, CurrentPath, isMove);
                    }
                    else
                    {
                        _logger.LogWarning("复制引擎接管失败，回退内置实现: {Error}", fallbackReason);
                    }
                }

                if (!delegated)
                {
                    // The built-in path runs when no engine is preferred or the preferred one
                    // declined.
                    var result = isMove
                        ? await _fileSystem.MoveAsync(others, CurrentPath)
                        : await _fileSystem.CopyAsync(others, CurrentPath);

                    if (!result.Success)
                    {
                        // A failure is shown, but duplicates and the reload below still run.
                        await _dialog.ShowMessageAsync("操作失败", result.Message ?? "未知错误");
                    }
                }
            }

            if (sameFolder.Count > 0)
            {
                // Copies are made on the thread pool one at a time; each GetCopyPath checks the
                // disk as it goes, so two sources with the same name get different copy names.
                await Task.Run(() =>
                {
                    foreach (var source in sameFolder)
                    {
                        Duplicate(source, GetCopyPath(source));
                    }
                });
            }

            // After a move the internal record is cleared. The system clipboard clear gets the
            // sequence read at the start, unless the fallback set it to zero.
            if (isMove)
            {
                _clipboardState.Clear();
                if (clearSequence != 0)
                    _clipboard.ClearIfSequenceAsync(clearSequence);
            }
            // The reload follows every path that reaches here, even one where a failure was shown.
            await LoadItemsAsync();
            _logger.LogInformation(
                "[粘贴] 来源={Source}，{Count} 项，移动={Move}，总耗时 {Elapsed}ms",
                usedInternalState ? "内部快速路径" : "系统剪贴板或回退",
                sources.Count, isMove, pasteWatch.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "粘贴失败: {Path}", CurrentPath);
            StatusText = "粘贴失败：" + ex.Message;
        }
    }

    /// <summary>
    /// 判断给定路径是否直接位于指定文件夹之内（比较父目录，而非字符串前缀）。粘贴与拖放共用。
    /// </summary>
    private static bool IsDirectlyInFolder(string path, string? folder)
    {
        // The path is trimmed first so a folder source such as "D:\work\sub\" has parent
        // "D:\work". Example: "D:\work\a.txt" with folder "D:\work\" compares "D:\work" with
        // "D:\work" and returns true. The comparison ignores case. Both sides are trimmed, so in a
        // drive root "D:\" meets "D:\" as "D:".
        var sourceDir = Path.GetDirectoryName(path.TrimEnd(Path.DirectorySeparatorChar))?.TrimEnd(Path.DirectorySeparatorChar);
        var current = (folder ?? "").TrimEnd(Path.DirectorySeparatorChar);
        // A null folder becomes "", and a root source such as "D:\" gives a null directory;
        // neither matches a real folder. Only direct children match: "D:\w\sub\a.txt" is not in
        // "D:\w".
        return string.Equals(sourceDir, current, StringComparison.OrdinalIgnoreCase);
    }

    private static string GetCopyPath(string source)
    {
        // Sources here sit directly in the current folder, so they have a directory.
        var directory = Path.GetDirectoryName(source)!;
        var name = Path.GetFileNameWithoutExtension(source);
        var extension = Path.GetExtension(source);
        // Example: "D:\w\a.txt" becomes "a" plus the copy suffix plus ".txt"; if taken, numbered
        // variants from (2) are tried. A folder named "proj.v2" is split the same way, keeping
        // ".v2" at the end.
        var candidate = Path.Combine(directory, name + " - 副本" + extension);
        if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;

        for (var i = 2; i < 10000; i++)
        {
            candidate = Path.Combine(directory, $"{name} - 副本 ({i}){extension}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        }

        // When all variants through 9999 exist, this throws, and Paste's catch shows it in the
        // status bar.
        throw new InvalidOperationException("无法生成唯一副本名称");
    }

    private static void Duplicate(string source, string destination)
    {
        if (Directory.Exists(source))
        {
            // Folders are copied by recreating the folder and recursing into each child entry,
            // files and subfolders alike.
            Directory.CreateDirectory(destination);
            foreach (var childSource in Directory.GetFileSystemEntries(source))
            {
                Duplicate(childSource, Path.Combine(destination, Path.GetFileName(childSource)));
            }

            return;
        }

        // overwrite is false, so an existing destination file makes File.Copy throw.
        File.Copy(source, destination, overwrite: false);
    }

    [RelayCommand(CanExecute = nameof(CanCopyPath))]
    private async Task CopyPath()
    {
        if (SelectedItems.Count == 0) return;
        // Each path is wrapped in double quotes and placed on its own line.
        var paths = string.Join(Environment.NewLine, SelectedItems.Select(i => $"\"{i.FullPath}\""));

        var success = await _clipboard.SetTextAsync(paths);
        StatusText = success
            ? $"已复制 {SelectedItems.Count} 个路径"
            : "剪贴板暂时被占用，复制路径未成功，请稍后重试";
    }

    private bool CanCopyPath() => HasSelection;

    [RelayCommand]
    private void RestoreHiddenShellItems()
    {
        // 一次「还原」同时恢复两处记录的隐藏项。
        var restored = ShellItemVisibility.RestoreAll()
                     + ShellExtensionHealthStore.RestoreAll();
        // The two stores' counts are added, so a nonzero total means at least one item came back.
        StatusText = restored > 0
            ? $"已恢复 {restored} 个被隐藏的右键项，重新打开菜单即可看到"
            : "当前没有被隐藏的右键项";
    }

    /// <summary>
    /// 用外部复制引擎（FastCopy / TeraCopy）复制选中项。
    /// 选好目标文件夹后交给引擎执行；失败时在状态栏给出反馈。
    /// </summary>
    [RelayCommand]
    private Task CopyWithExternalEngine(string? engine)
        => RunExternalEngine(engine, move: false, overwriteOlder: false);

    [RelayCommand]
    private Task MoveWithExternalEngine(string? engine)
        => RunExternalEngine(engine, move: true, overwriteOlder: false);

    /// <summary>用 TeraCopy 复制并覆盖较旧的同名文件。</summary>
    [RelayCommand]
    private Task CopyWithTeraCopyOverwrite()
        => RunExternalEngine("TeraCopy", move: false, overwriteOlder: true);

    private async Task RunExternalEngine(string? engine, bool move, bool overwriteOlder)
    {
        // An engine name is required; the menu passes it as the command parameter.
        if (CurrentPath is null || SelectedItems.Count == 0
            || string.IsNullOrWhiteSpace(engine))
        {
            return;
        }

        // The folder picker starts in the current folder.
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = move ? $"{engine} — 移动到文件夹" : $"{engine} — 复制到文件夹",
            InitialDirectory = CurrentPath
        };

        if (dialog.ShowDialog() != true) return;

        var sources = SelectedItems.Select(i => i.FullPath).ToList();
        // Any engine name other than "TeraCopy", compared ignoring case, goes to TryFastCopy;
        // overwriteOlder is used only on the TeraCopy call.
        var ok = engine.Equals("TeraCopy", StringComparison.OrdinalIgnoreCase)
            ? CopyEngineService.TryTeraCopy(
                sources, dialog.FolderName, move, overwriteOlder, out var error)
            : CopyEngineService.TryFastCopy(sources, dialog.FolderName, move, out error);

        StatusText = ok
            ? $"已交给 {engine} {(move ? "移动" : "复制")} {sources.Count} 项"
            : "启动 " + engine + " 失败：" + error;

        // The status is set either way; the reload runs only after a successful hand-off.
        if (ok)
        {
            _logger.LogInformation(
                "菜单交给 {Engine}：{Count} 项 -> {Destination}（移动={Move}，覆盖较旧={OverwriteOlder}）",
                engine, sources.Count, dialog.FolderName, move, overwriteOlder);
            // 复制是异步的，此刻刷新可能还看不到新文件；移动时至少源消失会立即可见。
            await LoadItemsAsync();
        }
    }

    [RelayCommand]
    private Task CopyToOtherPane() => TransferToOtherPane(isMove: false);

    [RelayCommand]
    private Task MoveToOtherPane() => TransferToOtherPane(isMove: true);

    private async Task TransferToOtherPane(bool isMove)
    {
        if (SelectedItems.Count == 0) return;

        // Null means there is no second pane to target.
        var destination = _paneCoordinator.GetOtherPanePath(this);
        if (destination is null)
        {
            StatusText = "当前未开启双窗格，无法操作对侧窗格";
            return;
        }

        var sources = SelectedItems.Select(i => i.FullPath).ToList();
        try
        {
            // This path calls the file system service directly and does not try the preferred copy
            // engine.
            var result = isMove
                ? await _fileSystem.MoveAsync(sources, destination)
                : await _fileSystem.CopyAsync(sources, destination);

            await HandleResult(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "跨窗格操作失败: {Destination}", destination);
            StatusText = "操作失败：" + ex.Message;
        }
    }

    /// <summary>
    /// 接受其他窗格/标签页的拖放，把源项移动或复制到目标目录。
    /// 源位置与目标相同的项会被剔除；全部被剔除时不执行。
    /// </summary>
    public Task<FileOperationResult> DropTransferAsync(IReadOnlyList<string> sourcePaths, string destinationFolder, bool isMove)
    {
        // Bad input comes back as a failed result rather than an exception.
        if (sourcePaths.Count == 0 || !_fileSystem.IsFolder(destinationFolder))
        {
            return Task.FromResult(FileOperationResult.Fail("目标文件夹无效"));
        }

        // Example: dropping "D:\w\a.txt" and "E:\b.txt" onto "D:\w" keeps only b.txt.
        var sources = sourcePaths
            .Where(p => !IsDirectlyInFolder(p, destinationFolder))
            .ToList();

        if (sources.Count == 0)
        {
            return Task.FromResult(FileOperationResult.Fail("目标位置与源位置相同，无需操作"));
        }

        // 交给首选复制引擎执行（FastCopy/TeraCopy）；失败/未配置时回退内置实现
        if (CopyEngineService.PreferredPasteEngine != CopyEngineKind.None)
        {
            if (CopyEngineService.TryPreferred(
                    sources, destinationFolder, isMove, out var engineName, out var error))
            {
                StatusText = $"已交给 {engineName} {(isMove ? "移动" : "复制")} {sources.Count} 项";
                _logger.LogInformation(
                    "拖放交给 {Engine}：{Count} 项 -> {Destination}（移动={Move}）",
                    engineName, sources.Count, destinationFolder, isMove);
                // Success is reported as soon as the engine accepts the job, with the count of
                // sources handed over.
                return Task.FromResult(FileOperationResult.Ok(destinationFolder, sources.Count));
            }

            _logger.LogWarning("拖放复制引擎接管失败，回退内置实现: {Error}", error);
        }

        // The service's task is returned as is; this method does not reload the list.
        return isMove
            ? _fileSystem.MoveAsync(sources, destinationFolder)
            : _fileSystem.CopyAsync(sources, destinationFolder);
    }

    /// <summary>向用户报告一次拖放没有发生（源位置与目标相同、目标无效等）。</summary>
    public Task ShowDropMessageAsync(string message) => _dialog.ShowMessageAsync("拖放", message);

    [RelayCommand]
    private void OpenInTerminal()
    {
        if (CurrentPath is null) return;

        // 优先 Windows Terminal，否则回退 cmd。
        try
        {
            // wt.exe gets "-d ." and the current folder as working directory; any failure falls
            // back to cmd.exe in the same folder.
            _processLauncher.Launch("wt.exe", "-d .", CurrentPath);
        }
        catch (Exception)
        {
            try
            {
                _processLauncher.Launch("cmd.exe", workingDirectory: CurrentPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "终端启动失败: {Path}", CurrentPath);
                StatusText = "无法打开终端：" + ex.Message;
            }
        }
    }

    /// <summary>
    /// 在当前目录打开命令行外壳。参数格式为「外壳[:admin]」，
    /// 外壳可为 cmd、powershell、wt；带 admin 时以管理员身份启动（由系统弹出授权提示）。
    /// </summary>
    [RelayCommand]
    private void OpenCommandShell(string? spec)
    {
        if (CurrentPath is null || string.IsNullOrWhiteSpace(spec)) return;

        // Example: "powershell:admin" splits into "powershell" and "admin", giving asAdmin true;
        // "cmd" or "cmd:other" runs without elevation.
        var parts = spec.Split(':');
        var asAdmin = parts.Length > 1
            && string.Equals(parts[1], "admin", StringComparison.OrdinalIgnoreCase);
        var fileName = parts[0].ToLowerInvariant() switch
        {
            "cmd" => "cmd.exe",
            "powershell" => "powershell.exe",
            "wt" => "wt.exe",
            _ => null
        };

        // An unknown shell name is ignored without a message.
        if (fileName is null) return;

        var shellArgs = BuildShellArguments(fileName, CurrentPath, asAdmin);

        try
        {
            _processLauncher.Launch(fileName, shellArgs, CurrentPath, asAdmin);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // 管理员时最可能的原因是用户在 UAC 提示中点了拒绝，
            // 这是预期中的取消，不是故障。
            StatusText = asAdmin ? "已取消管理员授权，或该程序不可用" : "无法打开该命令行外壳";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "命令行外壳启动失败: {Spec}", spec);
            StatusText = "无法打开命令行外壳：" + ex.Message;
        }
    }

    /// <summary>
    /// 外壳启动参数。非管理员时仅 Terminal 需要工作目录参数；
    /// 管理员时用在命令行里显式切换到该路径的参数，不依赖提权后的工作目录。
    /// </summary>
    private static string? BuildShellArguments(string fileName, string path, bool asAdmin)
    {
        if (!asAdmin)
        {
            // Without elevation the working directory passed to Launch sets the folder, and only
            // Terminal needs "-d ." to use it.
            return fileName == "wt.exe" ? "-d ." : null;
        }

        return fileName switch
        {
            "cmd.exe" => "/k cd /d " + ProcessLauncher.QuotePath(path), // /k 会在出错后留下窗口可见
            "powershell.exe" => $"-NoExit -Command \"Set-Location -LiteralPath '{path.Replace("'", "''")}'\"",
            "wt.exe" => "-d " + ProcessLauncher.QuotePath(path),
            _ => null
        };
    }

    [RelayCommand(CanExecute = nameof(CanProperties))]
    private void Properties()
    {
        // 选中单项时打开该项属性，否则打开当前文件夹属性。
        var target = SelectedItems.Count == 1 ? SelectedItems[0].FullPath : CurrentPath;
        if (string.IsNullOrEmpty(target)) return;

        try
        {
            NativeShell.ShowProperties(target);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "打开属性失败: {Path}", target);
            StatusText = "无法打开属性：" + ex.Message;
        }
    }

    private bool CanProperties() => SelectedItems.Count <= 1;

    public bool IsBandizipAvailable => _bandizip.IsAvailable;

    public string BandizipAvailabilitySignature => _bandizip.AvailabilitySignature;

    public bool IsBeyondCompareAvailable => BeyondCompareService.IsAvailable;

    public string BeyondCompareAvailabilitySignature => BeyondCompareService.AvailabilitySignature;

    /// <summary>
    /// 外部程序可用性的节流刷新：最多每 5 秒重新检测一次，
    /// 避免每次弹出右键菜单都探测磁盘。
    /// </summary>
    public void RefreshMenuEnvironment()
    {
        var now = DateTime.UtcNow;
        // Example: calls at 0 s and 3 s run once; a call at 6 s runs again. The field starts at
        // DateTime.MinValue, so the first call always runs.
        if (now - _lastMenuEnvironmentRefreshUtc < TimeSpan.FromSeconds(5)) return;
        _lastMenuEnvironmentRefreshUtc = now;
        _bandizip.RefreshAvailability();
        BeyondCompareService.RefreshAvailability();
        CopyEngineService.RefreshAvailability();
        DefenderService.RefreshAvailability();
        ProcessLauncher.RefreshWindowsTerminalAvailability();
    }
    private DateTime _lastMenuEnvironmentRefreshUtc = DateTime.MinValue;

    [RelayCommand]
    private void SetBeyondLeft()
    {
        var item = SelectedItems.Count == 1 ? SelectedItems[0] : null;
        if (item is null) return;

        // Only one item may be chosen; it replaces any earlier choice.
        _beyondLeftPath = item.FullPath;
        StatusText = "已设为 Beyond Compare 左侧文件：" + item.Name;
    }

    [RelayCommand]
    private void CompareBeyondSelectedPair()
    {
        if (SelectedItems.Count != 2) return;
        // Selection order decides sides: the first selected item is the left one.
        LaunchBeyond(
            SelectedItems[0].FullPath,
            SelectedItems[1].FullPath,
            SelectedItems[0].Name,
            SelectedItems[1].Name);
    }

    [RelayCommand]
    private void CompareBeyondWithLeft()
    {
        var item = SelectedItems.Count == 1 ? SelectedItems[0] : null;
        // Requires one selected item and a left path set earlier.
        if (item is null || string.IsNullOrWhiteSpace(_beyondLeftPath)) return;
        LaunchBeyond(_beyondLeftPath, item.FullPath, Path.GetFileName(_beyondLeftPath), item.Name);
    }

    private void LaunchBeyond(string leftPath, string rightPath, string leftName, string rightName)
    {
        // On failure the reason is shown and logged; nothing is retried.
        if (BeyondCompareService.TryCompare(leftPath, rightPath, out var failure))
        {
            StatusText = "已启动 Beyond Compare：" + leftName + " ↔ " + rightName;
            return;
        }
        StatusText = "无法启动 Beyond Compare：" + failure;
        _logger.LogWarning("[Beyond] 启动失败：{Error}", failure);
    }

    [RelayCommand(CanExecute = nameof(CanCompress))]
    private Task CompressZipAsync() => CompressAsync(sevenZip: false);

    [RelayCommand(CanExecute = nameof(CanCompress))]
    private Task CompressSevenZipAsync() => CompressAsync(sevenZip: true);

    private bool CanCompress() => HasSelection;

    private async Task CompressAsync(bool sevenZip)
    {
        // EnsureBandizip already set the status text when it returns false.
        if (!EnsureBandizip()) return;
        if (CurrentPath is null || SelectedItems.Count == 0) return;

        var extension = sevenZip ? ".7z" : ".zip";
        // Example: one selected "report.docx" gives "report.zip", or "report (1).zip" if that
        // exists; several items take the current folder's name.
        var archivePath = GetUniqueArchivePath(GetArchiveBaseName(), extension);
        var sources = SelectedItems.Select(i => i.FullPath).ToList();
        StatusText = "正在压缩：" + Path.GetFileName(archivePath);

        try
        {
            // Compression runs on the thread pool; a false result gives a plain failure status.
            if (await Task.Run(() => _bandizip.Compress(archivePath, sources, sevenZip)))
            {
                StatusText = "已压缩：" + Path.GetFileName(archivePath);
                await LoadItemsAsync();
            }
            else
            {
                StatusText = "压缩失败";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "压缩失败: {Archive}", archivePath);
            StatusText = "压缩失败：" + ex.Message;
        }
    }

    [RelayCommand(CanExecute = nameof(CanCompress))]
    private void NewArchiveDialog()
    {
        if (!EnsureBandizip()) return;
        if (CurrentPath is null || SelectedItems.Count == 0) return;

        // Always proposes a .zip name; the archiver's own dialog finishes the job, and the list is
        // not reloaded here.
        var archivePath = GetUniqueArchivePath(GetArchiveBaseName(), ".zip");
        var sources = SelectedItems.Select(i => i.FullPath).ToList();
        try
        {
            _bandizip.ShowNewArchiveDialog(archivePath, sources);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "新建压缩包对话框失败");
            StatusText = "无法打开新建压缩包对话框：" + ex.Message;
        }
    }

    [RelayCommand(CanExecute = nameof(CanOpenInBandizip))]
    private void OpenInBandizip()
    {
        if (!EnsureBandizip() || SelectedItems.Count != 1) return;
        try
        {
            _bandizip.OpenInBandizip(SelectedItems[0].FullPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Bandizip 打开失败");
            StatusText = "无法用 Bandizip 打开：" + ex.Message;
        }
    }

    /// <summary>
    /// Same test as CanExtract: one file that IsArchive accepts.
    /// </summary>
    private bool CanOpenInBandizip() =>
        SelectedItems.Count == 1 && !SelectedItems[0].IsFolder
        && BandizipService.IsArchive(SelectedItems[0].FullPath);

    [RelayCommand(CanExecute = nameof(CanExtract))]
    private Task ExtractHereAsync() => Extract(ExtractMode.Here);

    [RelayCommand(CanExecute = nameof(CanExtract))]
    private Task ExtractSmartAsync() => Extract(ExtractMode.Smart);

    [RelayCommand(CanExecute = nameof(CanExtract))]
    private Task ExtractToNamedFolderAsync() => Extract(ExtractMode.ToNamedFolder);

    [RelayCommand(CanExecute = nameof(CanExtract))]
    private Task ExtractToOtherFolderAsync() => Extract(ExtractMode.PickFolder);

    private bool CanExtract() =>
        SelectedItems.Count == 1 && !SelectedItems[0].IsFolder
        && BandizipService.IsArchive(SelectedItems[0].FullPath);

    private async Task Extract(ExtractMode mode)
    {
        if (!EnsureBandizip()) return;
        // The checks repeat CanExtract because the selection may have changed since the menu was
        // built.
        if (SelectedItems.Count != 1 || SelectedItems[0].IsFolder
            || !BandizipService.IsArchive(SelectedItems[0].FullPath)) return;

        var archive = SelectedItems[0].FullPath;
        // Extraction targets the archive's own folder by default.
        var targetFolder = Path.GetDirectoryName(archive) ?? CurrentPath;

        if (mode == ExtractMode.PickFolder)
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "选择解压目标文件夹",
                InitialDirectory = targetFolder
            };

            var owner = Application.Current?.MainWindow;
            // The dialog gets the main window as owner when one exists.
            var picked = owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
            if (picked != true || string.IsNullOrWhiteSpace(dialog.FolderName))
            {
                return;
            }

            targetFolder = dialog.FolderName;
            // A picked folder is handled as a plain extract into that folder.
            mode = ExtractMode.Here;
        }

        try
        {
            // A null process means the extract could not be started.
            using var process = _bandizip.Extract(archive, targetFolder, mode);
            if (process is null)
            {
                StatusText = "解压失败";
                return;
            }

            StatusText = "正在解压：" + Path.GetFileName(archive);

            // Both streams are read before waiting for exit, so a full output pipe cannot stall
            // the child process.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            var (stdout, stderr) = (await stdoutTask, await stderrTask);

            if (process.ExitCode == 0)
            {
                StatusText = "已解压：" + Path.GetFileName(archive);
            }
            else
            {
                // 非零退出码时把 stderr 与 stdout 一并记日志，便于分辨具体原因。
                _logger.LogWarning(
                    "[Bandizip] 解压失败，退出码 {Code}: {Error} {Output}",
                    process.ExitCode, stderr.Trim(), stdout.Trim());
                StatusText = $"解压未完成（Bandizip 退出码 {process.ExitCode}）：{Path.GetFileName(archive)}";
            }
            // Reloads whatever the exit code, so partly extracted files appear too.
            await LoadItemsAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Bandizip 解压失败: {Archive}", archive);
            StatusText = "解压失败：" + ex.Message;
        }
    }

    public string ExtractToNamedFolderLabel => "解压到 " + GetArchiveBaseName() + "\\";

    /// <summary>
    /// 未安装 Bandizip 时，所有依赖它的命令在这里失败并给出状态栏提示。
    /// </summary>
    private bool EnsureBandizip()
    {
        // Every archive command calls this first, so a missing archiver gives one clear status
        // message.
        if (_bandizip.IsAvailable) return true;

        StatusText = "未检测到已安装的 Bandizip";
        return false;
    }

    public string ArchiveZipLabel => "压缩为 “" + GetArchiveBaseName() + ".zip”";

    public string ArchiveSevenZipLabel => "压缩为 “" + GetArchiveBaseName() + ".7z”";

    /// <summary>
    /// 选择变化后通知依赖选中项的菜单文字与命令重新评估。
    /// </summary>
    public void NotifySelectionChanged()
    {
        // The archive labels depend on the selection, so they are raised again here.
        OnPropertyChanged(nameof(ArchiveZipLabel));
        OnPropertyChanged(nameof(ArchiveSevenZipLabel));
        OnPropertyChanged(nameof(ExtractToNamedFolderLabel));
        // These CanExecute methods read SelectedItems, which raises no notifications, so each
        // selection change must come through here.
        CompressZipCommand.NotifyCanExecuteChanged();
        CompressSevenZipCommand.NotifyCanExecuteChanged();
        NewArchiveDialogCommand.NotifyCanExecuteChanged();
        OpenInBandizipCommand.NotifyCanExecuteChanged();
        ExtractHereCommand.NotifyCanExecuteChanged();
        ExtractSmartCommand.NotifyCanExecuteChanged();
        ExtractToNamedFolderCommand.NotifyCanExecuteChanged();
        ExtractToOtherFolderCommand.NotifyCanExecuteChanged();
        CreateShortcutCommand.NotifyCanExecuteChanged();
        CreateHardLinkCommand.NotifyCanExecuteChanged();
        CreateSymbolicLinkCommand.NotifyCanExecuteChanged();
        RenameCommand.NotifyCanExecuteChanged();
        OpenWithCommand.NotifyCanExecuteChanged();
        PropertiesCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// With several items CurrentPath is assumed non-null, as every caller checked it first.
    /// </summary>
    private string GetArchiveBaseName() =>
        SelectedItems.Count == 1
            ? Path.GetFileNameWithoutExtension(SelectedItems[0].FullPath)
            : new DirectoryInfo(CurrentPath!).Name;

    private string GetUniqueArchivePath(string baseName, string extension)
    {
        var candidate = Path.Combine(CurrentPath!, baseName + extension);
        // Numbering starts at 1 here, unlike the new-file and new-folder helpers.
        var index = 1;

        while (_fileSystem.Exists(candidate))
        {
            candidate = Path.Combine(CurrentPath!, $"{baseName} ({index}){extension}");
            index++;
        }

        return candidate;
    }

    [RelayCommand(CanExecute = nameof(CanCreateShortcut))]
    private void CreateShortcut()
    {
        if (SelectedItems.Count != 1 || CurrentPath is null) return;

        var sourcePath = SelectedItems[0].FullPath;
        var baseName = Path.GetFileNameWithoutExtension(sourcePath);
        // Example: "a.txt" gives "a" plus the shortcut suffix and ".lnk", then numbered variants
        // from (1).
        var candidate = Path.Combine(CurrentPath, baseName + " - 快捷方式.lnk");
        var index = 1;
        while (_fileSystem.Exists(candidate))
        {
            candidate = Path.Combine(CurrentPath, $"{baseName} - 快捷方式 ({index}).lnk");
            index++;
        }

        try
        {
            _shortcuts.CreateShortcut(sourcePath, candidate);
            StatusText = "已创建快捷方式：" + Path.GetFileName(candidate);
            // The reload is started without awaiting; its result is applied when it finishes.
            _ = LoadItemsAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "创建快捷方式失败: {Source}", sourcePath);
            StatusText = "创建快捷方式失败：" + ex.Message;
        }
    }

    private bool CanCreateShortcut() => SelectedItems.Count == 1;

    /// <summary>
    /// 计算（或直接显示已缓存的）当前目录子文件夹的大小。
    /// </summary>
    [RelayCommand]
    private Task ComputeFolderSizes() => ComputeFolderSizesAsync(forceRefresh: false);

    /// <summary>右键菜单「重算文件夹大小」：抛弃缓存重新扫描。</summary>
    [RelayCommand]
    private Task RecomputeFolderSizes() => ComputeFolderSizesAsync(forceRefresh: true);

    private async Task ComputeFolderSizesAsync(bool forceRefresh)
    {
        if (CurrentPath is null) return;

        // Any earlier size computation is cancelled and its source disposed before a new one
        // starts.
        _sizeCts?.Cancel();
        _sizeCts?.Dispose();
        _sizeCts = new CancellationTokenSource();

        StatusText = forceRefresh ? "正在重新计算文件夹大小…" : "正在计算文件夹大小…";
        try
        {
            var computed = await _folderSize.ComputeAsync(
                CurrentPath, forceRefresh, _sizeCts.Token);
            // Results are matched to current items by full path, so a computation finishing after
            // navigation finds no matching items.
            foreach (var item in Items)
            {
                if (item.IsFolder
                    && computed.TryGetValue(item.FullPath, out var sizeInBytes))
                {
                    item.FolderSizeText = FormatByteSize(sizeInBytes);
                }
            }
            // A zero count covers folders with no subfolders to measure.
            StatusText = computed.Count > 0
                ? $"已计算 {computed.Count} 个文件夹大小"
                : "当前目录没有可计算的文件夹";
        }
        catch (OperationCanceledException) { /* 新的计算使旧计算作废，安静退出 */ }
        catch (Exception ex)
        {
            _logger.LogError(ex, "计算文件夹大小失败: {Path}", CurrentPath);
            StatusText = "计算文件夹大小失败：" + ex.Message;
        }
    }

    /// <summary>格式化字节大小为人类可读的文字。</summary>
    internal static string FormatByteSize(long bytes)
    {
        // Units step by 1024. Examples: 1023 gives "1023 B", 1536 gives "1.5 KB", 1048576 gives "1
        // MB"; PB is the largest unit, so larger sizes stay in PB.
        string[] units = ["B", "KB", "MB", "GB", "TB", "PB"];
        double size = bytes;
        int unitIndex = 0;
        while (size >= 1024.0 && unitIndex < units.Length - 1)
        {
            size /= 1024.0;
            unitIndex++;
        }
        return unitIndex == 0
            ? $"{bytes:0} B"
            : $"{size:0.#} {units[unitIndex]}";
    }

    // ---------------------------------------------------------------
    // 文件/文件夹标记颜色
    // ---------------------------------------------------------------

    /// <summary>颜色方案：标记颜色 → 颜色名（菜单文字）+ 十六进制串。</summary>
    internal static readonly (FileTagColor Color, string Name, string Hex)[] TagColors =
    {
        (FileTagColor.Red, "红", "#E5484D"),
        (FileTagColor.Orange, "橙", "#F76B15"),
        (FileTagColor.Yellow, "黄", "#D9A514"),
        (FileTagColor.Green, "绿", "#30A46C"),
        (FileTagColor.Blue, "蓝", "#3E63DD"),
        (FileTagColor.Purple, "紫", "#8E4EC6"),
        (FileTagColor.Gray, "灰", "#8D9096"),
    };

    [RelayCommand]
    private void SetTag(FileTagColor color)
    {
        if (SelectedItems.Count == 0) return;

        foreach (var item in SelectedItems)
        {
            // The tag is stored first, then the item is updated for display. None clears it.
            _tags.SetTag(item.FullPath, color);
            item.TagColor = color;
        }

        StatusText = color == FileTagColor.None
            ? $"已清除 {SelectedItems.Count} 个项目的标记"
            : $"已为 {SelectedItems.Count} 个项目标记颜色";
    }

    [RelayCommand(CanExecute = nameof(CanCreateHardLink))]
    private void CreateHardLink()
    {
        if (SelectedItems.Count != 1 || CurrentPath is null) return;

        var source = SelectedItems[0];
        // Hard links are refused for folders.
        if (source.IsFolder)
        {
            StatusText = "硬链接仅支持文件，不支持文件夹";
            return;
        }

        // The extension is kept: "a.txt" becomes "a" plus " - " plus the suffix plus ".txt".
        var candidate = UniqueLinkPath(source, "硬链接", Path.GetExtension(source.FullPath));
        var result = _links.CreateHardLink(candidate, source.FullPath);
        ReportLinkResult(result);
        if (result.Success)
        {
            _ = LoadItemsAsync();
        }
    }

    private bool CanCreateHardLink() => SelectedItems.Count == 1 && !SelectedItems[0].IsFolder;

    [RelayCommand(CanExecute = nameof(CanCreateSymbolicLink))]
    private void CreateSymbolicLink()
    {
        if (SelectedItems.Count != 1 || CurrentPath is null) return;

        var source = SelectedItems[0];
        // The symbolic link gets no extension, so "a.txt" becomes "a" plus " - " plus the suffix;
        // the folder flag is passed on to the link service.
        var candidate = UniqueLinkPath(source, "符号链接", string.Empty);
        var result = _links.CreateSymbolicLink(candidate, source.FullPath, source.IsFolder);
        ReportLinkResult(result);
        if (result.Success)
        {
            _ = LoadItemsAsync();
        }
    }

    private bool CanCreateSymbolicLink() => SelectedItems.Count == 1;

    private string UniqueLinkPath(FileSystemItem source, string suffix, string extension)
    {
        var baseName = Path.GetFileNameWithoutExtension(source.FullPath);
        var candidate = Path.Combine(CurrentPath!, baseName + " - " + suffix + extension);
        var index = 1;
        // Numbered variants start at (1) while the name is taken.
        while (_fileSystem.Exists(candidate))
        {
            candidate = Path.Combine(CurrentPath!, $"{baseName} - {suffix} ({index}){extension}");
            index++;
        }

        return candidate;
    }

    private void ReportLinkResult(LinkResult result)
    {
        // The service's message is shown either way; failures are also logged.
        if (result.Success)
        {
            StatusText = result.Message;
            return;
        }

        _logger.LogError("创建链接失败: {Message}", result.Message);
        StatusText = result.Message;
    }

    [RelayCommand(CanExecute = nameof(CanDelete))]
    private async Task Delete()
    {
        if (SelectedItems.Count == 0) return;

        // Confirmation depends on the stored setting; permanent deletion always asks.
        if (_storage.ConfirmBeforeDelete)
        {
            var confirm = await _dialog.ConfirmAsync(
                "删除确认",
                $"确定将选中的 {SelectedItems.Count} 个项目移入回收站吗？");

            if (!confirm) return;
        }

        try
        {
            // Paths are copied before the await.
            var paths = SelectedItems.Select(i => i.FullPath).ToList();
            var result = await _fileSystem.DeleteAsync(paths, DeleteMode.RecycleBin);

            // CompletedPaths 是成功移入回收站的子集，正是撤销栈需要记录的信息；
            // 未提供时按整体成败推断。
            var completed = result.CompletedPaths
                ?? (result.Success ? paths : Array.Empty<string>());
            if (completed.Count > 0)
            {
                // Only what actually went to the recycle bin is recorded, so undo restores just
                // those items.
                DeleteUndoService.Record(completed);
            }

            if (result.Success)
            {
                // The reload comes first because ApplyItems overwrites the status text with the
                // item count.
                await LoadItemsAsync();
                StatusText = $"已将 {completed.Count} 个项目移入回收站";
            }
            else
            {
                // 部分成功时也刷新一次，让列表立刻反映真实状态。
                if (completed.Count > 0) await LoadItemsAsync();
                await _dialog.ShowMessageAsync("删除未全部完成", result.Message ?? "未知错误");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "删除失败");
            StatusText = "删除失败：" + ex.Message;
        }
    }

    private bool CanDelete() => HasSelection;

    [RelayCommand(CanExecute = nameof(CanDelete))]
    private async Task DeletePermanently()
    {
        if (SelectedItems.Count == 0) return;

        // Always confirm for permanent deletion.
        var confirm = await _dialog.ConfirmAsync(
            "永久删除确认",
            $"将永久删除选中的 {SelectedItems.Count} 个项目，不进入回收站且无法恢复。\n\n确定继续吗？");
        if (!confirm) return;

        try
        {
            var paths = SelectedItems.Select(i => i.FullPath).ToList();
            // Nothing is recorded for undo here.
            var result = await _fileSystem.DeleteAsync(paths, DeleteMode.Permanent);

            if (result.Success)
            {
                await LoadItemsAsync();
                StatusText = $"已永久删除 {result.ItemsAffected} 个项目";
            }
            else
            {
                // A partial success still reloads so the list matches the disk.
                if (result.ItemsAffected > 0) await LoadItemsAsync();
                await _dialog.ShowMessageAsync("删除未全部完成", result.Message ?? "未知错误");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "永久删除失败");
            StatusText = "删除失败：" + ex.Message;
        }
    }

    [RelayCommand]
    private async Task UndoDelete()
    {
        var result = await DeleteUndoService.UndoLastAsync();
        StatusText = result.Message;
        // Reloads only when something came back.
        if (result.Restored > 0) await LoadItemsAsync();
    }

    [RelayCommand(CanExecute = nameof(CanRename))]
    private async Task Rename()
    {
        var target = SelectedItems.Count == 1 ? SelectedItems[0] : null;
        if (target is null || CurrentPath is null) return;

        var newName = await _dialog.PromptAsync(
            "重命名",
            "请输入新名称：",
            target.Name);

        if (string.IsNullOrWhiteSpace(newName)) return;

        // Example: "a.TXT" to "a.txt" is no change; "a.txt" to "a.md" asks when the setting is on.
        if (_storage.WarnOnExtensionChange && HasExtensionChanged(target, newName))
        {
            var confirm = await _dialog.ConfirmAsync(
                "更改扩展名",
                "如果更改文件扩展名，可能导致该文件暂时不可用。\n\n确定要更改吗？");

            if (!confirm) return;
        }

        try
        {
            var result = await _fileSystem.RenameAsync(target.FullPath, newName);
            if (result.Success)
            {
                // 重命名保留标记：让缓存跟着文件名走（否则下次枚举按新路径读不到标记）。
                var dir = Path.GetDirectoryName(target.FullPath);
                // The new tag path joins the old folder with the typed name, the same path the
                // reload will list.
                if (dir is not null) _tags.OnRenamed(target.FullPath, Path.Combine(dir, newName));
            }
            await HandleResult(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "重命名失败: {Name}", newName);
            StatusText = "重命名失败：" + ex.Message;
        }
    }

    private bool CanRename() => SelectedItems.Count == 1;

    private static bool HasExtensionChanged(FileSystemItem target, string newName)
    {
        var oldExtension = target.Extension ?? string.Empty;
        var newExtension = Path.GetExtension(newName).ToLowerInvariant();
        // Compared ignoring case; a missing old extension counts as empty.
        return !string.Equals(oldExtension, newExtension, StringComparison.OrdinalIgnoreCase);
    }

    [RelayCommand]
    private void SortBy(string fieldName)
    {
        // Names from the sort menu are parsed with Enum.TryParse; an unknown name does nothing.
        if (!Enum.TryParse<FileSortField>(fieldName, out var field)) return;

        // Example: Name ascending, click Name gives descending; click Size gives Size ascending.
        if (_queryOptions.SortField == field)
        {
            _queryOptions.SortDirection = _queryOptions.SortDirection == SortDirection.Ascending
                ? SortDirection.Descending
                : SortDirection.Ascending;
        }
        else
        {
            _queryOptions.SortField = field;
            _queryOptions.SortDirection = SortDirection.Ascending;
        }

        // The reload is started without awaiting.
        _ = LoadItemsAsync();
    }

    /// <summary>构建选中项右键菜单中的自定义菜单项。</summary>
    public List<ShellMenuItem> BuildSelectionCustomItems()
    {
        // These items have no IsEnabled; their availability comes from the bound commands'
        // CanExecute.
        var items = new List<ShellMenuItem>
        {
            CustomItem("重命名", RenameCommand, SymbolRegular.RenameBox24),
            CustomItem("打开方式", OpenWithCommand, SymbolRegular.ArrowExit24),
            CustomItem("剪切", CutCommand, SymbolRegular.Cut24),
            CustomItem("复制", CopyCommand, SymbolRegular.Copy24),
            CustomItem("删除", DeleteCommand, SymbolRegular.Delete24),
        };

        // Optional submenus appear only when their tool is detected.
        if (IsBandizipAvailable)
        {
            items.Add(BuildBandizipMenu());
        }

        if (IsBeyondCompareAvailable)
        {
            items.Add(BuildBeyondCompareMenu());
        }

        items.Add(BuildLinkMenu());
        items.Add(CustomItem("复制文件地址", CopyPathCommand, SymbolRegular.Copy24));

        // 已安装 TeraCopy / FastCopy 时各给一个「用 <引擎> 复制到/移动到」子菜单
        if (CopyEngineService.IsTeraCopyAvailable)
            items.Add(BuildExternalEngineMenu("TeraCopy"));
        if (CopyEngineService.IsFastCopyAvailable)
            items.Add(BuildExternalEngineMenu("FastCopy"));

        // 共享：只有全部选中项都是文件时可用
        var shareEnabled = SelectedItems.Count > 0
            && SelectedItems.All(i => !i.IsFolder);
        items.Add(new ShellMenuItem
        {
            Kind = ShellMenuItemKind.Custom,
            Text = "共享",
            Command = ShareSelectionCommand,
            Symbol = SymbolRegular.ShareAndroid24,
            IsEnabled = shareEnabled,
        });

        // Defender 扫描只针对文件：至少选中一个文件时可用。
        var defenderEnabled = SelectedItems.Any(i => !i.IsFolder);
        if (DefenderService.IsAvailable)
        {
            items.Add(new ShellMenuItem
            {
                Kind = ShellMenuItemKind.Custom,
                Text = "使用 Microsoft Defender 扫描",
                Command = ScanSelectionWithDefenderCommand,
                Symbol = SymbolRegular.Shield24,
                IsEnabled = defenderEnabled,
            });
        }

        // Adds the send-to submenu only when there are targets.
        BuildSendToMenu(items);

        items.Add(CustomItem("属性", PropertiesCommand, SymbolRegular.Info24));
        items.Add(BuildUndoDeleteItem());
        items.Add(ShellMenuItem.CreateSeparator());
        items.Add(BuildMarkMenu());
        return items;
    }

    /// <summary>空白区域右键菜单的标准项：刷新、撤销删除、粘贴。</summary>
    public List<ShellMenuItem> BuildBackgroundStandardItems()
    {
        // 剪贴板探测只在弹出空白菜单时进行，不放在进入目录的路径上。
        var hasPasteData = _clipboardState.HasData || ClipboardService.QuickHasFileDropList();
        return new List<ShellMenuItem>
        {
            CustomItem("刷新", RefreshCommand, SymbolRegular.ArrowSync24),
            BuildUndoDeleteItem(),
            new ShellMenuItem
            {
                Kind = ShellMenuItemKind.Custom,
                Text = "粘贴",
                Command = PasteCommand,
                Symbol = SymbolRegular.ClipboardPaste24,
                IsEnabled = hasPasteData
            },
        };
    }

    /// <summary>
    /// 用指定复制引擎（TeraCopy/FastCopy）复制/移动选中项的菜单。
    /// </summary>
    private ShellMenuItem BuildExternalEngineMenu(string engine)
    {
        var children = new List<ShellMenuItem>
        {
            new()
            {
                Kind = ShellMenuItemKind.Custom,
                Text = "用 " + engine + " 复制到…",
                Command = CopyWithExternalEngineCommand,
                CommandParameter = engine,
                Symbol = SymbolRegular.Copy24
            },
            new()
            {
                Kind = ShellMenuItemKind.Custom,
                Text = "用 " + engine + " 移动到…",
                Command = MoveWithExternalEngineCommand,
                CommandParameter = engine,
                Symbol = SymbolRegular.ArrowForward24
            }
        };

        // Only TeraCopy gets the extra overwrite-older entry.
        if (engine.Equals("TeraCopy", StringComparison.OrdinalIgnoreCase))
        {
            children.Add(new ShellMenuItem
            {
                Kind = ShellMenuItemKind.Custom,
                Text = "用 TeraCopy 复制到…（替换较旧文件）",
                Command = CopyWithTeraCopyOverwriteCommand,
                Symbol = SymbolRegular.Compare24
            });
        }

        return ShellMenuItem.CreateSubMenu(engine, null, children);
    }

    private ShellMenuItem BuildUndoDeleteItem()
    {
        // The count appears in the text only when undo is possible and the count is above zero.
        var canUndo = DeleteUndoService.CanUndo;
        var count = DeleteUndoService.UndoableCount;
        return new ShellMenuItem
        {
            Kind = ShellMenuItemKind.Custom,
            Text = canUndo && count > 0 ? $"撤销删除（{count}）" : "撤销删除",
            Command = UndoDeleteCommand,
            Symbol = SymbolRegular.ArrowUndo24,
            IsEnabled = canUndo,
        };
    }

    /// <summary>
    /// 把静态动词包装成菜单项；图标取动词登记的图标，缺省时取其可执行文件的图标。
    /// </summary>
    public List<ShellMenuItem> BuildStaticVerbItems(
        IEnumerable<ShellStaticVerbEnumerator.StaticVerb> verbs)
    {
        var items = new List<ShellMenuItem>();
        foreach (var verb in verbs)
        {
            items.Add(new ShellMenuItem
            {
                Kind = ShellMenuItemKind.Custom,
                Text = verb.Text,
                Command = OpenStaticVerbCommand,
                CommandParameter = verb,
                Icon = ShellIconLoader.Load(verb.IconPath, ShellStaticVerbLauncher.TryGetExecutable(verb.Command))
            });
        }
        return items;
    }

    /// <summary>
    /// 执行静态动词。启动失败时记录日志并用对话框告知用户。
    /// </summary>
    [RelayCommand]
    private async Task OpenStaticVerb(ShellStaticVerbEnumerator.StaticVerb? verb)
    {
        if (verb is null || CurrentPath is null) return;
        // The verb runs against the current folder; failure is logged and shown in a dialog.
        if (ShellStaticVerbLauncher.Launch(verb.Command, CurrentPath, out var error))
        {
            StatusText = "已启动：" + verb.Text;
            return;
        }
        _logger.LogWarning("静态动词启动失败: {Text} {Error}", verb.Text, error);
        await _dialog.ShowMessageAsync("无法打开",
            "“" + verb.Text + "”的命令执行失败。\n原因：" + error);
    }

    /// <summary>
    /// Items built here carry no IsEnabled, so the command's CanExecute decides availability.
    /// </summary>
    private static ShellMenuItem CustomItem(string text, ICommand command, SymbolRegular symbol) =>
        new()
        {
            Kind = ShellMenuItemKind.Custom,
            Text = text,
            Command = command,
            Symbol = symbol
        };

    /// <summary>
    /// 「Beyond Compare」子菜单（已安装 Beyond Compare 时出现）。
    /// 可直接比较选中的两个文件，也可先「设为左侧比较文件」，
    /// 再在其他文件上「与左侧文件比较」。
    /// </summary>
    private ShellMenuItem BuildBeyondCompareMenu()
    {
        // Enable rules: the pair compare needs exactly two items, set-left needs one, and
        // compare-with-left needs one plus a stored left path.
        var count = SelectedItems.Count;
        var singleSelected = count == 1;
        var leftName = string.IsNullOrWhiteSpace(_beyondLeftPath)
            ? null
            : Path.GetFileName(_beyondLeftPath);

        var children = new List<ShellMenuItem>
        {
            new()
            {
                Kind = ShellMenuItemKind.Custom,
                Text = "比较选中的两个文件",
                Command = CompareBeyondSelectedPairCommand,
                Symbol = SymbolRegular.Compare24,
                IsEnabled = count == 2,
            },
            new()
            {
                Kind = ShellMenuItemKind.Custom,
                Text = singleSelected
                    ? $"设为左侧比较文件（{SelectedItems[0].Name}）"
                    : "设为左侧比较文件",
                Command = SetBeyondLeftCommand,
                Symbol = SymbolRegular.Compare24,
                IsEnabled = singleSelected,
            },
            new()
            {
                Kind = ShellMenuItemKind.Custom,
                Text = leftName is null ? "与左侧文件比较（未设置）" : $"与左侧文件比较（{leftName}）",
                Command = CompareBeyondWithLeftCommand,
                Symbol = SymbolRegular.Compare24,
                IsEnabled = singleSelected && leftName is not null,
            },
        };

        var menu = new ShellMenuItem
        {
            Kind = ShellMenuItemKind.Custom,
            Text = "Beyond Compare",
            Symbol = SymbolRegular.Compare24
        };
        menu.Children.AddRange(children);
        return menu;
    }

    /// <summary>
    /// 「Bandizip」子菜单（调用方按 IsBandizipAvailable 决定是否添加）。
    /// 各项可用性由对应命令的 CanExecute 决定。
    /// </summary>
    private ShellMenuItem BuildBandizipMenu()
    {
        // Labels come from the current selection at build time.
        var children = new List<ShellMenuItem>
        {
            CustomItem("解压到此处", ExtractHereCommand, SymbolRegular.ZipFolder24),
            CustomItem("智能解压到此处", ExtractSmartCommand, SymbolRegular.ZipFolder24),
            CustomItem(ExtractToNamedFolderLabel, ExtractToNamedFolderCommand, SymbolRegular.FolderZip24),
            CustomItem("解压到其他文件夹...", ExtractToOtherFolderCommand, SymbolRegular.FolderOpen24),
            ShellMenuItem.CreateSeparator(),
            CustomItem(ArchiveZipLabel, CompressZipCommand, SymbolRegular.Archive24),
            CustomItem(ArchiveSevenZipLabel, CompressSevenZipCommand, SymbolRegular.Archive24),
            CustomItem("新建压缩包 (Bandizip)...", NewArchiveDialogCommand, SymbolRegular.Archive24),
            ShellMenuItem.CreateSeparator(),
            CustomItem("用 Bandizip 打开...", OpenInBandizipCommand, SymbolRegular.Archive24),
        };

        return ShellMenuItem.CreateSubMenu("Bandizip", null, children);
    }

    private ShellMenuItem BuildLinkMenu()
    {
        var children = new List<ShellMenuItem>
        {
            CustomItem("快捷方式 (.lnk)", CreateShortcutCommand, SymbolRegular.Link24),
            CustomItem("硬链接（仅同卷文件）", CreateHardLinkCommand, SymbolRegular.Link24),
            CustomItem("符号链接（需开发者模式/管理员）", CreateSymbolicLinkCommand, SymbolRegular.Link24)
        };
        return ShellMenuItem.CreateSubMenu("创建快捷方式或链接", null, children);
    }

    /// <summary>
    /// 「发送到」子菜单：列出 SendToService 枚举到的目标。
    /// 无发送到项时整个子菜单不出现。
    /// </summary>
    private void BuildSendToMenu(List<ShellMenuItem> result)
    {
        // Targets are enumerated again each time the menu is built.
        var targets = SendToService.Enumerate();
        if (targets.Count == 0)
            return;

        var children = new List<ShellMenuItem>();
        foreach (var target in targets)
        {
            children.Add(new ShellMenuItem
            {
                Kind = ShellMenuItemKind.Custom,
                Text = target.DisplayName,
                Command = SendSelectionToCommand,
                CommandParameter = target,
                Icon = ShellIconLoader.Load(target.TargetPath, null)
            });
        }

        result.Add(ShellMenuItem.CreateSubMenu("发送到", null, children));
    }

    /// <summary>
    /// 把选中项发送到指定目标；失败时记录日志并告知用户。
    /// </summary>
    [RelayCommand]
    private async Task SendSelectionTo(SendToTarget? target)
    {
        if (target is null || SelectedItems.Count == 0)
            return;

        // Paths are copied before the launch.
        var sources = SelectedItems.Select(i => i.FullPath).ToList();
        if (SendToService.Launch(target, sources, out var error))
        {
            StatusText = "已发送到：" + target.DisplayName;
            return;
        }
        _logger.LogWarning(
            "发送到启动失败: {Target} {Error}", target.DisplayName, error);
        await _dialog.ShowMessageAsync("无法发送到",
            "“" + target.DisplayName + "”启动失败。\n原因：" + error);
    }

    /// <summary>
    /// 用 Microsoft Defender 扫描所选文件（文件夹会被忽略）。
    /// </summary>
    [RelayCommand]
    private async Task ScanSelectionWithDefender()
    {
        if (SelectedItems.Count == 0)
            return;
        // Folders are dropped; an all-folder selection gets a message rather than silence.
        var files = SelectedItems
            .Where(i => !i.IsFolder)
            .Select(i => i.FullPath)
            .ToList();
        if (files.Count == 0)
        {
            // 全选中的是文件夹：扫描不适用，但不能静默无反馈。
            await _dialog.ShowMessageAsync("无法扫描", "所选项目中不包含可扫描的文件。");
            return;
        }

        if (DefenderService.Scan(files, out var error))
        {
            StatusText = $"已提交 Defender 扫描：{files.Count} 项";
            return;
        }
        _logger.LogWarning("Defender 扫描启动失败: {Error}", error);
        await _dialog.ShowMessageAsync("无法扫描", "Defender 扫描启动失败。\n原因：" + error);
    }

    /// <summary>
    /// 打开系统共享面板（需要有效的主窗口句柄）。只支持文件。
    /// </summary>
    [RelayCommand]
    private async Task ShareSelection()
    {
        if (SelectedItems.Count == 0)
            return;
        // 系统共享面板不支持文件夹。
        if (SelectedItems.Any(i => i.IsFolder))
        {
            await _dialog.ShowMessageAsync("无法共享",
                "系统共享面板只支持文件，文件夹请用“属性 → 共享”设置。");
            return;
        }
        var main = Application.Current?.MainWindow;
        // The share panel needs the main window's handle; without a window it stays zero and the
        // user is told.
        var hwnd = main is null
            ? IntPtr.Zero
            : new System.Windows.Interop.WindowInteropHelper(main).Handle;
        if (hwnd == IntPtr.Zero)
        {
            await _dialog.ShowMessageAsync("无法共享", "主窗口句柄不可用，请重试。");
            return;
        }
        var paths = SelectedItems.Select(i => i.FullPath).ToList();
        var (shared, error) = await WindowsShareService.ShowAsync(hwnd, paths, "执简共享");
        if (!shared)
        {
            await _dialog.ShowMessageAsync("无法共享", "系统共享面板打开失败。\n原因：" + error);
        }
    }

    /// <summary>「标记」子菜单：固定的标记调色板 + 清除标记。</summary>
    private ShellMenuItem BuildMarkMenu()
    {
        var children = new List<ShellMenuItem>();
        // One entry per palette color, each passing its color to SetTag; the last entry passes
        // None to clear.
        foreach (var (color, name, hex) in TagColors)
        {
            children.Add(new ShellMenuItem
            {
                Kind = ShellMenuItemKind.Custom,
                Text = name,
                Command = SetTagCommand,
                CommandParameter = color,
                ColorHex = hex,
            });
        }
        children.Add(ShellMenuItem.CreateSeparator());
        children.Add(new ShellMenuItem
        {
            Kind = ShellMenuItemKind.Custom,
            Text = "清除标记",
            Command = SetTagCommand,
            CommandParameter = FileTagColor.None,
        });
        return ShellMenuItem.CreateSubMenu("标记", null, children);
    }

    public List<ShellMenuItem> BuildBackgroundCustomItems()
    {
        // The command parameters are already lowercase and match the keys of DefaultFileNames.
        var staticItems = new List<ShellMenuItem>
        {
            new() { Kind = ShellMenuItemKind.Custom, Text = "文本文档 (.txt)", Command = CreateTypedFileCommand, CommandParameter = ".txt", Symbol = SymbolRegular.DocumentText24 },
            new() { Kind = ShellMenuItemKind.Custom, Text = "批处理 (.bat)", Command = CreateTypedFileCommand, CommandParameter = ".bat", Symbol = SymbolRegular.DocumentText24 },
            new() { Kind = ShellMenuItemKind.Custom, Text = "Word (.docx)", Command = CreateTypedFileCommand, CommandParameter = ".docx", Symbol = SymbolRegular.DocumentText24 },
            new() { Kind = ShellMenuItemKind.Custom, Text = "Excel (.xlsx)", Command = CreateTypedFileCommand, CommandParameter = ".xlsx", Symbol = SymbolRegular.DocumentText24 },
            new() { Kind = ShellMenuItemKind.Custom, Text = "PowerPoint (.pptx)", Command = CreateTypedFileCommand, CommandParameter = ".pptx", Symbol = SymbolRegular.DocumentText24 },
            ShellMenuItem.CreateSeparator(),
            new()
            {
                Kind = ShellMenuItemKind.Custom,
                Text = "其他文档",
                Command = CreateOtherFileCommand,
                Symbol = SymbolRegular.Add24
            },
            ShellMenuItem.CreateSeparator(),
            new() { Kind = ShellMenuItemKind.Custom, Text = "文件夹", Command = NewFolderCommand, Symbol = SymbolRegular.FolderAdd24 },
        };
        var newMenu = ShellMenuItem.CreateSubMenu("新建", null, staticItems);

        // 命令行外壳：CMD/PowerShell 总是列出；Terminal 仅在检测到安装时列出。
        var hasTerminal = ProcessLauncher.IsWindowsTerminalAvailable;
        var terminalChildren = new List<ShellMenuItem>
        {
            new()
            {
                Kind = ShellMenuItemKind.Custom,
                Text = "CMD",
                Command = OpenCommandShellCommand,
                CommandParameter = "cmd",
                Symbol = SymbolRegular.Window24
            },
            new()
            {
                Kind = ShellMenuItemKind.Custom,
                Text = "PowerShell",
                Command = OpenCommandShellCommand,
                CommandParameter = "powershell",
                Symbol = SymbolRegular.Code24
            }
        };
        if (hasTerminal)
        {
            terminalChildren.Add(new ShellMenuItem
            {
                Kind = ShellMenuItemKind.Custom,
                Text = "Terminal",
                Command = OpenCommandShellCommand,
                CommandParameter = "wt",
                Symbol = SymbolRegular.Desktop24
            });
        }
        terminalChildren.Add(ShellMenuItem.CreateSeparator());
        terminalChildren.Add(new ShellMenuItem
        {
            Kind = ShellMenuItemKind.Custom,
            Text = "CMD（管理员）",
            Command = OpenCommandShellCommand,
            CommandParameter = "cmd:admin",
            Symbol = SymbolRegular.Shield24
        });
        terminalChildren.Add(new ShellMenuItem
        {
            Kind = ShellMenuItemKind.Custom,
            Text = "PowerShell（管理员）",
            Command = OpenCommandShellCommand,
            CommandParameter = "powershell:admin",
            Symbol = SymbolRegular.Shield24
        });
        if (hasTerminal)
        {
            terminalChildren.Add(new ShellMenuItem
            {
                Kind = ShellMenuItemKind.Custom,
                Text = "Terminal（管理员）",
                Command = OpenCommandShellCommand,
                CommandParameter = "wt:admin",
                Symbol = SymbolRegular.Shield24
            });
        }
        var terminalMenu = ShellMenuItem.CreateSubMenu(
            "在 Command Shell 中打开", null, terminalChildren);

        var sizeChildren = new List<ShellMenuItem>
        {
            new() { Kind = ShellMenuItemKind.Custom, Text = "计算文件夹大小", Command = ComputeFolderSizesCommand, Symbol = SymbolRegular.Calculator24 },
            new() { Kind = ShellMenuItemKind.Custom, Text = "重算文件夹大小", Command = RecomputeFolderSizesCommand, Symbol = SymbolRegular.ArrowSync24 },
        };

        var sortChildren = new List<ShellMenuItem>
        {
            new() { Kind = ShellMenuItemKind.Custom, Text = "名称", Command = SortByCommand, CommandParameter = "Name" },
            new() { Kind = ShellMenuItemKind.Custom, Text = "修改日期", Command = SortByCommand, CommandParameter = "DateModified" },
            new() { Kind = ShellMenuItemKind.Custom, Text = "类型", Command = SortByCommand, CommandParameter = "ItemType" },
            new() { Kind = ShellMenuItemKind.Custom, Text = "大小", Command = SortByCommand, CommandParameter = "Size" },
        };
        var sortMenu = ShellMenuItem.CreateSubMenu("排序方式", null, sortChildren);

        var viewChildren = new List<ShellMenuItem>
        {
            ViewModeItem("详情列表", "Details", FileViewMode.Details),
            ViewModeItem("缩略图网格", "Thumbnails", FileViewMode.Thumbnails),
        };
        var viewMenu = ShellMenuItem.CreateSubMenu("查看", null, viewChildren);

        var customizeChildren = new List<ShellMenuItem>
        {
            new() { Kind = ShellMenuItemKind.Custom, Text = "设置文件夹图标…", Command = SetFolderIconCommand, Symbol = SymbolRegular.ImageEdit24 },
            new() { Kind = ShellMenuItemKind.Custom, Text = "设置文件夹备注…", Command = SetFolderCommentCommand, Symbol = SymbolRegular.NoteEdit24 },
            ShellMenuItem.CreateSeparator(),
            new() { Kind = ShellMenuItemKind.Custom, Text = "移除自定义", Command = ResetFolderCustomizeCommand, Symbol = SymbolRegular.ArrowReset24 },
        };
        var customizeMenu = ShellMenuItem.CreateSubMenu("自定义文件夹", null, customizeChildren);

        // The two size items are added at top level rather than in a submenu.
        return new List<ShellMenuItem>
        {
            newMenu,
            terminalMenu,
            viewMenu,
            customizeMenu,
            CustomItem("属性", PropertiesCommand, SymbolRegular.Info24),
            sortMenu,
            ShellMenuItem.CreateSeparator(),
            sizeChildren[0],
            sizeChildren[1],
        };
    }

    /// <summary>文件列表查看方式菜单项；当前方式显示标注并禁用（点已选中项无意义）。</summary>
    private ShellMenuItem ViewModeItem(string label, string parameter, FileViewMode mode)
    {
        // The active mode is labeled and disabled.
        var current = ViewMode == mode;
        return new ShellMenuItem
        {
            Kind = ShellMenuItemKind.Custom,
            Text = current ? label + "（当前）" : label,
            Command = SetViewModeCommand,
            CommandParameter = parameter,
            IsEnabled = !current
        };
    }

    private async Task HandleResult(FileOperationResult result)
    {
        // Success reloads the list; failure shows the service's message in a dialog.
        if (result.Success)
        {
            await LoadItemsAsync();
        }
        else
        {
            await _dialog.ShowMessageAsync("操作失败", result.Message ?? "未知错误");
        }
    }

    /// <summary>
    /// 成功时返回 true，失败（含剪贴板被占用）时返回 false，
    /// 由调用方据此决定状态栏文字，避免「已复制」与实际结果相矛盾。
    /// </summary>
    private async Task<bool> WriteFileDropListAsync(List<string> paths, bool isMove)
    {
        // The clipboard call takes a StringCollection, so the list is copied into one.
        var collection = new StringCollection();
        collection.AddRange(paths.ToArray());
        return await _clipboard.SetFileDropListAsync(collection, isMove);
    }

    /// <summary>
    /// Keys are lowercase and looked up with the default, case-sensitive comparer, which is why
    /// callers lowercase the extension.
    /// </summary>
    private static readonly Dictionary<string, string> DefaultFileNames = new()
    {
        [".txt"] = "新建文本文档.txt",
        [".bat"] = "新建批处理.bat",
        [".docx"] = "新建 Word 文档.docx",
        [".xlsx"] = "新建 Excel 文档.xlsx",
        [".pptx"] = "新建 PowerPoint 文档.pptx"
    };

    public void Dispose()
    {
        // Undoes the constructor's subscription so the tag service no longer calls into this tab.
        _tags.TagsChanged -= OnTagsChanged;
        // Stops the watcher and the coalescing timer, then cancels and disposes the size
        // computation.
        StopWatcher();
        _sizeCts?.Cancel();
        _sizeCts?.Dispose();
        _loadCts?.Dispose();
    }
}
