/*
 * Code-behind for a file list view. It copies the list's selection into BrowserViewModel and turns
 * mouse and keyboard input into these actions: open, slow-click rename, type-ahead jump,
 * middle-click new tab, and drag-and-drop copy or move. It also builds its own right-click menu,
 * merging view-model items with native shell items taken either from an in-process
 * ShellContextMenuBuilder or from ShellHelperLauncher's separate helper, then filtering,
 * deduplicating and annotating them and adding an inventory submenu of registered extensions.
 * Native results are cached for six seconds under a hash of folder and selection plus an
 * environment signature, and the cached builder is disposed fifteen seconds after the menu closes
 * or when the view unloads. View-model events drive select-all, clear, step selection, and the
 * saving and restoring of scroll position and selection around watcher refreshes; menu and submenu
 * popups get a blur treatment chosen from the blur service when they open.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using DalmeTia.App.Services.Shell;
using DalmeTia.App.Services.Storage;
using DalmeTia.App.ViewModels;
using DalmeTia.Core.Models;

namespace DalmeTia.App.Views
{
    public partial class BrowserView : UserControl
    {
        /// <summary>
        /// Private clipboard format that carries the same path collection as the FileDrop entry;
        /// ExtractPaths checks it first, so drags started in this view are read back as a
        /// StringCollection.
        /// </summary>
        private const string InternalDragFormat = "DalmeTiaFilePaths";
        /// <summary>
        /// Pointer position at the left-button press, taken with GetPosition(null);
        /// PreviewMouseMove compares later positions against it using the system minimum drag
        /// distances.
        /// </summary>
        private Point _dragStartPoint;
        /// <summary>
        /// Arms drag detection. It is set only when the press lands on a row, and cleared on the
        /// first move that starts a drag, finds the button released or finds an empty selection.
        /// </summary>
        private bool _mouseDownForDrag;
        /// <summary>
        /// Scroll viewer and vertical offset captured when a watcher refresh starts, then restored
        /// by the completion handler once it runs at Loaded priority.
        /// </summary>
        private ScrollViewer? _watcherScrollViewer;
        private double _watcherScrollOffset;
        /// <summary>
        /// Row currently marked as drop target; ClearHighlight resets it, so at most one row
        /// carries the highlight at a time.
        /// </summary>
        private ListViewItem? _lastHighlightedItem;

        /// <summary>系统双击判定时间（ms）。</summary>
        [DllImport("user32.dll")]
        private static extern uint GetDoubleClickTime();
        // 左键：同一行在窗口内第二次单击 → 触发重命名（写字板式慢速二次点击）
        private FileSystemItem? _slowClickItem;
        /// <summary>
        /// TickCount64 time of the last recorded press; together with _slowClickItem it is the
        /// state TrackSlowClickRename compares the next press against.
        /// </summary>
        private long _slowClickAtMs;
        /// <summary>
        /// Upper bound of the rename gesture: a second press on the same row counts only if it
        /// comes no sooner than the system double-click time and no later than 1500 ms after the
        /// first.
        /// </summary>
        private const int SlowClickRenameWindowMs = 1500;

        // 右键菜单构建器：Dispose 延后调用，避免仍被 RightClick 处理流程使用
        private ShellContextMenuBuilder? _menuBuilder;
        /// <summary>
        /// True while an external-device menu is being enumerated in the background; right-button
        /// presses are swallowed meanwhile, and only the newest build clears it.
        /// </summary>
        private bool _isExternalMenuBuilding;
        /// <summary>
        /// Incremented for each external build; a build whose number is no longer current discards
        /// its result and leaves the flags to the newer build.
        /// </summary>
        private int _externalMenuBuildVersion;

        // 右键菜单按签名缓存的短时复用（省去重复枚举的成本）
        private const int ShellCacheTtlMs = 6000;
        /// <summary>
        /// Delay after a menu closes before the cached builder and nodes are disposed; opening a
        /// menu again cancels the pending release.
        /// </summary>
        private const int ShellCacheIdleReleaseMs = 15000;
        private DispatcherTimer? _shellCacheIdleTimer;

        /// <summary>
        /// Cache entry for native menu nodes. The key hashes folder, mode and sorted selection, the
        /// signature captures the menu environment, and the time stamp limits reuse to
        /// ShellCacheTtlMs. These fields are set together on a miss and cleared together on
        /// release.
        /// </summary>
        private string? _shellCacheKey;
        private string? _shellCacheSignature;
        private DateTime _shellCacheAtUtc;
        private List<ShellMenuItem>? _shellCacheNodes;
        private ShellContextMenuBuilder? _shellCacheBuilder;

        private void CancelShellCacheIdleRelease()
        {
            _shellCacheIdleTimer?.Stop();
        }

        /// <summary>
        /// Creates the timer lazily on this view's dispatcher at Background priority and restarts
        /// it, so each call pushes the release a full 15 s past the latest menu close.
        /// </summary>
        private void ScheduleShellCacheIdleRelease()
        {
            if (_shellCacheIdleTimer is null)
            {
                _shellCacheIdleTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher);
                _shellCacheIdleTimer.Tick += ShellCacheIdleTimer_Tick;
            }
            _shellCacheIdleTimer.Stop();
            _shellCacheIdleTimer.Interval = TimeSpan.FromMilliseconds(ShellCacheIdleReleaseMs);
            _shellCacheIdleTimer.Start();
        }

        /// <summary>
        /// Acts once per schedule because the timer is stopped first. The release is skipped while
        /// a menu is open, since its items may still invoke through the cached builder.
        /// </summary>
        private void ShellCacheIdleTimer_Tick(object? sender, EventArgs e)
        {
            _shellCacheIdleTimer?.Stop();
            if (FileList.ContextMenu is { IsOpen: true })
            {
                Log.Debug("[右键] 空闲释放被菜单打开取消");
                return;
            }
            Log.Debug("[右键] 空闲释放触发");
            ReleaseShellCache();
        }

        /// <summary>
        /// Takes both builder references, clears every cache field, then disposes. On a cache hit
        /// _menuBuilder and _shellCacheBuilder are the same object, and the reference check keeps
        /// it from being disposed twice.
        /// </summary>
        private void ReleaseShellCache()
        {
            var cached = _shellCacheBuilder;
            var owned = _menuBuilder;
            _shellCacheBuilder = null;
            _shellCacheNodes = null;
            _shellCacheKey = null;
            _shellCacheSignature = null;
            _menuBuilder = null;
            cached?.Dispose();
            if (owned is not null && !ReferenceEquals(owned, cached))
            {
                owned.Dispose();
            }
            Log.Debug("[右键] 已释放空闲菜单缓存（构建器={HasBuilder}）", cached is not null || owned is not null);
        }

        /// <summary>
        /// Sorting first makes the key independent of selection order: selecting b then a yields
        /// the same hash as selecting a then b.
        /// </summary>
        private static string BuildShellCacheKey(string folder, bool isSelection, IReadOnlyList<string> selected)
        {
            var paths = selected.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
            using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(
                System.Security.Cryptography.HashAlgorithmName.SHA256);
            AppendHashString(hash, folder);
            AppendHashString(hash, isSelection ? "1" : "0");
            foreach (var path in paths)
            {
                AppendHashString(hash, path);
            }
            return Convert.ToHexString(hash.GetHashAndReset());
        }

        /// <summary>
        /// Each string is hashed as a four-byte length prefix followed by its UTF-8 bytes, so field
        /// boundaries cannot blur: the path lists ["ab","c"] and ["a","bc"] produce different
        /// hashes.
        /// </summary>
        private static void AppendHashString(System.Security.Cryptography.IncrementalHash hash, string value)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(value);
            hash.AppendData(BitConverter.GetBytes(bytes.Length));
            hash.AppendData(bytes);
        }

        /// <summary>
        /// Describes the selection as a sorted, '+'-joined set of kinds used as HealthContext. A
        /// background menu gives 'background', an empty selection 'unknown', folders 'folder',
        /// extensionless files 'noext', and other files their lower-case extension. Example: a.TXT,
        /// b.txt and one folder give 'folder+txt'.
        /// </summary>
        private static string BuildShellHealthContext(IReadOnlyList<FileSystemItem> selected, bool isSelection)
        {
            if (!isSelection)
            {
                return "background";
            }

            if (selected.Count == 0)
            {
                return "unknown";
            }

            var classes = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in selected)
            {
                if (item.IsFolder)
                {
                    classes.Add("folder");
                    continue;
                }

                var extension = Path.GetExtension(item.FullPath);
                classes.Add(extension.Length == 0 ? "noext" : extension.TrimStart('.').ToLowerInvariant());
            }

            return string.Join("+", classes);
        }

        /// <summary>
        /// Picks the most stable identity available (Verb, then HelpText, then Text) and tags it
        /// with a prefix naming its source. Before normalization, each selected file name of two or
        /// more characters is replaced with '&lt;item&gt;', so a label such as 'Open report.pdf'
        /// keys as 'Open &lt;item&gt;' whatever file is selected.
        /// </summary>
        private static string BuildShellHealthItemKey(ShellMenuItem node, IReadOnlyList<FileSystemItem> selected)
        {
            var (prefix, semanticId) = !string.IsNullOrWhiteSpace(node.Verb)
                ? ("verb:", node.Verb)
                : !string.IsNullOrWhiteSpace(node.HelpText)
                    ? ("help:", node.HelpText)
                    : ("text:", node.Text);

            var normalized = semanticId;
            foreach (var item in selected)
            {
                var name = Path.GetFileName(item.FullPath);
                if (name.Length >= 2)
                {
                    normalized = normalized.Replace(name, "<item>", StringComparison.OrdinalIgnoreCase);
                }
            }

            return prefix + ShellItemVisibility.Normalize(normalized);
        }

        // ---------- 键入跳转（类似 Windows 资源管理器）----------
        private string _typeAhead = string.Empty;
        /// <summary>
        /// Time of the last type-ahead keystroke; a gap longer than TypeAheadResetMs (1400 ms)
        /// starts a fresh buffer.
        /// </summary>
        private long _typeAheadAtMs;
        private const int TypeAheadResetMs = 1400;

        /// <summary>
        /// Hooks lifecycle and DataContext changes; view-model subscriptions are made in
        /// OnDataContextChanged so they follow whichever view model is current.
        /// </summary>
        public BrowserView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            DataContextChanged += OnDataContextChanged;
        }

        /// <summary>
        /// Corner styling is posted at Loaded priority so the list's template has built its visual
        /// tree; the window Activated hook added here is removed in OnUnloaded.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(MakeScrollCornerTransparent, DispatcherPriority.Loaded);
            var window = Window.GetWindow(this);
            if (window is not null)
            {
                window.Activated += Window_Activated;
            }
        }

        /// <summary>
        /// Unhooks the window, drops the idle timer and releases the shell cache immediately,
        /// disposing any builder still held for the last menu.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            if (window is not null)
            {
                window.Activated -= Window_Activated;
            }
            _shellCacheIdleTimer?.Stop();
            _shellCacheIdleTimer = null;
            ReleaseShellCache();
        }

        /// <summary>
        /// Refocuses the list when the window is reactivated, but only for the active view model;
        /// the focus call is posted at Input priority rather than run inside the event.
        /// </summary>
        private void Window_Activated(object? sender, EventArgs e)
        {
            if (DataContext is BrowserViewModel vm && vm.IsActive)
            {
                Dispatcher.BeginInvoke(FocusFileList, DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// Moves all six subscriptions from the old view model to the new one, so a replaced view
        /// model no longer drives this view.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is BrowserViewModel oldVm)
            {
                oldVm.PropertyChanged -= Vm_PropertyChanged;
                oldVm.SelectAllRequested -= OnSelectAllRequested;
                oldVm.ClearSelectionRequested -= OnClearSelectionRequested;
                oldVm.StepSelectionRequested -= OnStepSelectionRequested;
                oldVm.WatcherRefreshStarting -= OnWatcherRefreshStarting;
                oldVm.WatcherRefreshCompleted -= OnWatcherRefreshCompleted;
            }
            if (e.NewValue is BrowserViewModel newVm)
            {
                newVm.PropertyChanged += Vm_PropertyChanged;
                newVm.SelectAllRequested += OnSelectAllRequested;
                newVm.ClearSelectionRequested += OnClearSelectionRequested;
                newVm.StepSelectionRequested += OnStepSelectionRequested;
                newVm.WatcherRefreshStarting += OnWatcherRefreshStarting;
                newVm.WatcherRefreshCompleted += OnWatcherRefreshCompleted;
            }
        }

        /// <summary>
        /// Captures the first ScrollViewer under the list and its current offset; zero is stored
        /// when none is found.
        /// </summary>
        private void OnWatcherRefreshStarting(object? sender, EventArgs e)
        {
            _watcherScrollViewer = FindScrollViewer(FileList);
            _watcherScrollOffset = _watcherScrollViewer?.VerticalOffset ?? 0d;
        }

        /// <summary>
        /// Posted at Loaded priority so it runs after the list has regenerated its rows. Previously
        /// selected paths are matched case-insensitively against the current items and added back;
        /// paths no longer present are skipped, and if two items share a path the later one wins.
        /// Adding to SelectedItems raises SelectionChanged, which updates the view model.
        /// </summary>
        private void OnWatcherRefreshCompleted(object? sender, WatcherRefreshCompletedEventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (e.SelectedPaths.Count > 0)
                {
                    var itemsByPath = new Dictionary<string, FileSystemItem>(StringComparer.OrdinalIgnoreCase);
                    foreach (var item in FileList.Items)
                    {
                        if (item is FileSystemItem file)
                        {
                            itemsByPath[file.FullPath] = file;
                        }
                    }

                    foreach (var path in e.SelectedPaths)
                    {
                        if (itemsByPath.TryGetValue(path, out var existing))
                        {
                            FileList.SelectedItems.Add(existing);
                        }
                    }
                }

                _watcherScrollViewer?.ScrollToVerticalOffset(_watcherScrollOffset);
            }, DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Depth-first search that checks the root itself first and returns the first ScrollViewer
        /// found, or null.
        /// </summary>
        private static ScrollViewer? FindScrollViewer(DependencyObject root)
        {
            if (root is ScrollViewer scrollViewer)
            {
                return scrollViewer;
            }

            var childCount = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < childCount; i++)
            {
                var result = FindScrollViewer(VisualTreeHelper.GetChild(root, i));
                if (result is not null)
                {
                    return result;
                }
            }

            return null;
        }

        private void OnSelectAllRequested(object? sender, EventArgs e)
        {
            FileList.SelectAll();
        }

        private void OnClearSelectionRequested(object? sender, EventArgs e)
        {
            FileList.UnselectAll();
        }

        /// <summary>
        /// With no selection the first row is selected whatever the delta. Otherwise the target is
        /// the current index plus delta, and moves past either end are ignored rather than wrapped.
        /// Example: with 10 rows, row 9 selected and delta +1 the target is 10, so nothing changes.
        /// </summary>
        private void OnStepSelectionRequested(object? sender, int delta)
        {
            // 按步长移动选中项；读取文件列表自身的 Items。
            var count = FileList.Items.Count;
            if (count == 0 || delta == 0)
            {
                return;
            }

            var current = FileList.SelectedIndex;
            var target = current < 0 ? 0 : current + delta;
            if (target < 0 || target >= count)
            {
                return;
            }

            FileList.SelectedIndex = target;
            FileList.ScrollIntoView(FileList.Items[target]);
            Keyboard.Focus(FileList);
        }

        /// <summary>
        /// Only IsActive matters here. Focusing is posted at Input priority, and FocusFileList
        /// checks the state again when it runs.
        /// </summary>
        private void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(BrowserViewModel.IsActive)
                && DataContext is BrowserViewModel vm
                && vm.IsActive)
            {
                Dispatcher.BeginInvoke(FocusFileList, DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// Checks again at run time because the view model may have become inactive or the list
        /// hidden between posting and running.
        /// </summary>
        private void FocusFileList()
        {
            if (DataContext is BrowserViewModel vm
                && vm.IsActive
                && FileList.IsVisible)
            {
                FileList.Focus();
                Keyboard.Focus(FileList);
            }
        }

        private void MakeScrollCornerTransparent()
        {
            HideCornerRectangles(FileList);
        }

        /// <summary>
        /// Recurses through the whole visual tree of the list and makes every Rectangle transparent
        /// with no stroke, not only the one in the scroll corner.
        /// </summary>
        private static void HideCornerRectangles(DependencyObject root)
        {
            var childCount = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is System.Windows.Shapes.Rectangle rectangle)
                {
                    rectangle.Fill = Brushes.Transparent;
                    rectangle.Stroke = null;
                }
                HideCornerRectangles(child);
            }
        }

        /// <summary>
        /// Rebuilds vm.SelectedItems from the list on every change instead of applying the added
        /// and removed deltas, then updates HasSelection and raises NotifySelectionChanged. The
        /// rename check and the right-click menu read this copied list.
        /// </summary>
        private void FileList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DataContext is BrowserViewModel vm)
            {
                vm.SelectedItems.Clear();
                vm.SelectedItems.AddRange(FileList.SelectedItems.Cast<FileSystemItem>());
                vm.HasSelection = FileList.SelectedItems.Count > 0;
                vm.NotifySelectionChanged();
            }
        }

        private void FileList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // 单击打开设置下由「左键抬起」处理；关闭后恢复双击打开。
            if (TryGetStorage(out var storage) && storage.SingleClickOpens)
            {
                return;
            }

            // When the storage service is unavailable, double-click opening stays on. The selected
            // item is opened, not necessarily the row under the pointer.
            if (DataContext is BrowserViewModel vm
                && FileList.SelectedItem is FileSystemItem item)
            {
                vm.OpenItemCommand.Execute(item);
            }
        }

        private void FileList_MouseLeftButtonUp(object? sender, MouseButtonEventArgs e)
        {
            // 单击打开：抬起时判定命中项并打开；未命中任何行则不触发打开。
            if (!TryGetStorage(out var storage) || !storage.SingleClickOpens)
            {
                return;
            }

            // The release point is hit-tested, so a release on blank space or the header opens
            // nothing and leaves the event unhandled.
            var hit = FindItemAtPoint(e.GetPosition(FileList));
            if (hit?.DataContext is FileSystemItem item
                && DataContext is BrowserViewModel vm)
            {
                vm.OpenItemCommand.Execute(item);
                e.Handled = true;
            }
        }

        /// <summary>
        /// 从应用级服务容器解析存储服务；容器未就绪时返回 false（不影响交互）。
        /// </summary>
        private static bool TryGetStorage(out IStorageManager? storage)
        {
            storage = App.Services?.GetService<IStorageManager>();
            return storage is not null;
        }

        private async void FileList_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // 中键点击以新标签打开文件夹
            if (e.ChangedButton != MouseButton.Middle)
            {
                return;
            }
            // Only folder rows qualify; files, blank space, or a view not hosted in a PaneView
            // leave the event to the list. Handled is set before the await so it takes effect
            // while the event is still routing.
            var hit = FindItemAtPoint(e.GetPosition(FileList));
            if (hit?.DataContext is not FileSystemItem { IsFolder: true } item)
            {
                return;
            }
            var pane = FindAncestorPane();
            if (pane is null)
            {
                return;
            }
            e.Handled = true;
            await pane.OpenInNewTabAsync(item.FullPath);
        }

        private void FileList_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (DataContext is not BrowserViewModel vm || FileList.Items.Count == 0)
            {
                return;
            }

            // 仅处理可打印文本（忽略控制字符）
            var chunk = e.Text;
            if (string.IsNullOrEmpty(chunk) || chunk.Any(char.IsControl))
            {
                return;
            }

            // Example: typing 'r', 'e', 'p' with less than 1.4 s between keys builds 'rep' and
            // selects the first item whose name starts with it; a longer pause makes the next key
            // start over.
            var now = Environment.TickCount64;
            var isContinuing = now - _typeAheadAtMs <= TypeAheadResetMs;
            _typeAheadAtMs = now;
            if (!isContinuing)
            {
                _typeAhead = string.Empty;
            }

            // 连续按同一字符：在匹配该开头的项之间循环
            if (isContinuing
                && _typeAhead.Length > 0
                && chunk.Length == 1
                && _typeAhead.All(c => c == chunk[0]))
            {
                // Repeating one character, such as 'a' then 'a', keeps growing the buffer ('aa')
                // but searches only for the single character, stepping from the current row to the
                // next match.
                _typeAhead += chunk;
                SelectNextStartingWith(chunk);
                e.Handled = true;
                return;
            }

            // If the extended buffer matches nothing, the search restarts from the new character
            // alone: with 'ab' typed and no name starting 'abx', pressing 'x' searches for 'x'. A
            // buffer that matches nothing is still kept.
            var candidate = _typeAhead + chunk;
            if (!HasPrefixMatch(candidate) && _typeAhead.Length > 0)
            {
                candidate = chunk;
            }
            _typeAhead = candidate;

            // The match comes from vm.Items in their order. The key is marked handled even when
            // nothing matches, so the list's own text search does not act on it.
            var match = vm.Items.FirstOrDefault(
                i => i.Name.StartsWith(candidate, StringComparison.OrdinalIgnoreCase));
            if (match is not null)
            {
                SelectSingle(match);
            }
            e.Handled = true;
        }

        private bool HasPrefixMatch(string prefix)
        {
            if (DataContext is not BrowserViewModel vm)
            {
                return false;
            }

            return vm.Items.Any(
                i => i.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Cycles from the row after the current selection and wraps around; the double modulo
        /// keeps the index non-negative. Example: 5 items with row 3 selected checks 4, 0, 1, 2 and
        /// finally 3; with no selection (-1) it starts at 0.
        /// </summary>
        private void SelectNextStartingWith(string firstChar)
        {
            if (DataContext is not BrowserViewModel vm)
            {
                return;
            }

            var count = vm.Items.Count;
            var current = FileList.SelectedIndex;
            for (var step = 1; step <= count; step++)
            {
                var index = ((current + step) % count + count) % count;
                if (vm.Items[index].Name.StartsWith(firstChar, StringComparison.OrdinalIgnoreCase))
                {
                    SelectSingle(vm.Items[index]);
                    return;
                }
            }
        }

        /// <summary>
        /// Setting SelectedItem replaces any multi-selection with this one item; scrolling and
        /// keyboard focus follow.
        /// </summary>
        private void SelectSingle(FileSystemItem item)
        {
            FileList.SelectedItem = item;
            FileList.ScrollIntoView(item);
            Keyboard.Focus(FileList);
        }

        /// <summary>
        /// Walks visual parents from this view and returns the view model of the nearest PaneView;
        /// null when the view is not hosted in one.
        /// </summary>
        private PaneViewModel? FindAncestorPane()
        {
            for (DependencyObject? current = this; current is not null; current = VisualTreeHelper.GetParent(current))
            {
                if (current is PaneView pv && pv.DataContext is PaneViewModel pvm)
                {
                    return pvm;
                }
            }
            return null;
        }

        /// <summary>
        /// Presses on the column header or a scroll bar disarm drag and rename and return
        /// unhandled, so those presses keep their usual behavior. A press on blank space clears the
        /// selection. The event is never marked handled here, so the list still selects rows on its
        /// own.
        /// </summary>
        private void FileList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (IsOverHeader(e) || IsOverScrollBar(e))
            {
                _mouseDownForDrag = false;
                _slowClickItem = null;
                return;
            }

            var hitItem = FindItemAtPoint(e.GetPosition(FileList));
            if (hitItem is null)
            {
                FileList.UnselectAll();
                _mouseDownForDrag = false;
                _slowClickItem = null;
                return;
            }

            _dragStartPoint = e.GetPosition(null);
            _mouseDownForDrag = true;
            TrackSlowClickRename(hitItem);
        }

        /// <summary>
        /// 在左键按下时判定：同一行的第二次按下（间隔不短于双击时间、且不超过 SlowClickRenameWindowMs）
        /// 视为用户意图「重命名」，立即触发重命名。
        /// </summary>
        private void TrackSlowClickRename(ListViewItem hitItem)
        {
            if (hitItem.DataContext is not FileSystemItem item
                || DataContext is not BrowserViewModel vm)
            {
                _slowClickItem = null;
                return;
            }
            // 单击打开设置下，单击已用于打开文件/文件夹，避免再触发重命名
            if (TryGetStorage(out var storage) && storage.SingleClickOpens)
            {
                _slowClickItem = null;
                return;
            }

            // Both presses must land on the same item object. Example with a 500 ms double-click
            // time: presses 800 ms apart trigger rename, while presses 300 ms or 2000 ms apart
            // only restart the timing from the latest press.
            var now = Environment.TickCount64;
            var elapsed = now - _slowClickAtMs;
            var sameItem = ReferenceEquals(item, _slowClickItem);
            _slowClickItem = item;
            _slowClickAtMs = now;

            if (!sameItem || elapsed < GetDoubleClickTime() || elapsed > SlowClickRenameWindowMs)
            {
                return;
            }

            // Clearing the item keeps a third press from pairing with the second. Rename proceeds
            // only when this item is the single selected one, as the earlier press left it in the
            // view model, and the command can run. The call is posted at Input priority so the
            // current mouse handling finishes first.
            _slowClickItem = null;
            if (vm.SelectedItems.Count != 1
                || !ReferenceEquals(vm.SelectedItems[0], item)
                || !vm.RenameCommand.CanExecute(null))
            {
                return;
            }

            Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                vm.RenameCommand.Execute(null);
            });
        }

        /// <summary>
        /// A drag starts once the pointer moves at least the system minimum distance on either axis
        /// with the left button still held. DoDragDrop blocks until the drop ends; any result other
        /// than None refreshes this view, since a copy or move may have changed its folder.
        /// </summary>
        private void FileList_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!_mouseDownForDrag || e.LeftButton != MouseButtonState.Pressed)
            {
                _mouseDownForDrag = false;
                return;
            }

            var position = e.GetPosition(null);
            var diff = _dragStartPoint - position;
            if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            if (FileList.SelectedItems.Count == 0)
            {
                _mouseDownForDrag = false;
                return;
            }

            _mouseDownForDrag = false;

            // Every selected item is dragged, not only the pressed one. The same collection is
            // published as FileDrop for other programs and under the private format for this view.
            var paths = new StringCollection();
            foreach (var item in FileList.SelectedItems.Cast<FileSystemItem>())
            {
                paths.Add(item.FullPath);
            }

            var dataObject = new DataObject();
            dataObject.SetFileDropList(paths);
            dataObject.SetData(InternalDragFormat, paths);

            var result = DragDrop.DoDragDrop(FileList, dataObject, DragDropEffects.Copy | DragDropEffects.Move);
            if (result != DragDropEffects.None && DataContext is BrowserViewModel vm)
            {
                vm.RefreshCommand.Execute(null);
            }
        }

        /// <summary>
        /// Enter and over share UpdateDragOver, so the effect and the folder highlight follow the
        /// pointer.
        /// </summary>
        private void FileList_DragEnter(object sender, DragEventArgs e)
        {
            UpdateDragOver(e);
        }

        private void FileList_DragOver(object sender, DragEventArgs e)
        {
            UpdateDragOver(e);
        }

        /// <summary>
        /// Leaving the list removes the highlight; Drop also clears it before doing anything else.
        /// </summary>
        private void FileList_DragLeave(object sender, DragEventArgs e)
        {
            ClearHighlight();
        }

        private async void FileList_Drop(object sender, DragEventArgs e)
        {
            ClearHighlight();

            if (DataContext is not BrowserViewModel vm)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            // Without a view model or without paths the drop is refused. The destination is the
            // folder row under the pointer or the current folder, and ShouldMove applies the same
            // move-or-copy rules that UpdateDragOver showed during the drag.
            var sources = ExtractPaths(e);
            if (sources.Count == 0)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            var destination = ResolveDestination(e);
            var isMove = ShouldMove(e, destination, sources);

            // The source reads Effects and Handled only while the event is raised, so they are set
            // before the transfer is awaited.
            e.Effects = isMove ? DragDropEffects.Move : DragDropEffects.Copy;
            e.Handled = true;
            // On failure the view model's message is shown, with a fixed fallback text when it
            // supplies none; the view is refreshed only on success.
            var result = await vm.DropTransferAsync(sources, destination, isMove);
            if (result.Success)
            {
                vm.RefreshCommand.Execute(null);
            }
            else
            {
                await vm.ShowDropMessageAsync(result.Message ?? "拖放失败");
            }
        }

        private async void FileList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 外接设备的轻量枚举进行中 → 拦截，防止并发枚举
            if (_isExternalMenuBuilding)
            {
                e.Handled = true;
                return;
            }

            // The idle release is cancelled before anything else, so the cached builder cannot be
            // disposed while this press reuses it.
            CancelShellCacheIdleRelease();

            // 由本视图接管选区：命中未选中的项时改为只选中该项，空白处清空选区。
            var hit = FindItemAtPoint(e.GetPosition(FileList));
            // Right-clicking an unselected row makes it the only selection; right-clicking inside
            // an existing selection keeps it, so the menu applies to all selected items.
            // isSelection records which of the two menu kinds to build.
            bool isSelection;
            if (hit is not null)
            {
                if (!hit.IsSelected)
                {
                    FileList.UnselectAll();
                    hit.IsSelected = true;
                }
                isSelection = true;
            }
            else
            {
                FileList.UnselectAll();
                isSelection = false;
            }
            Log.Information("[右键] 按下事件进入，isSelection={IsSelection}", isSelection);

            // Both the builder and the helper work in vm.CurrentPath, so without it no menu is
            // built and the press is left unhandled.
            if (DataContext is not BrowserViewModel vm || vm.CurrentPath is null)
            {
                Log.Warning("[右键] 提前返回：DataContext 或 CurrentPath 无效");
                return;
            }

            // 原生菜单需要宿主窗口句柄
            var window = Window.GetWindow(this);
            if (window is null)
            {
                Log.Warning("[右键] 提前返回：无宿主窗口");
                return;
            }

            var ownerHandle = new WindowInteropHelper(window).Handle;
            // Paths come from the view model's copied selection, which the selection changes above
            // have just updated through SelectionChanged.
            var selectedPaths = vm.SelectedItems.Select(i => i.FullPath).ToList();
            if (DalmeTia.Infrastructure.Services.Storage.DrivePathClassifier.IsExternalOrRemovable(vm.CurrentPath)
                || selectedPaths.Any(DalmeTia.Infrastructure.Services.Storage.DrivePathClassifier.IsExternalOrRemovable))
            {
                // 外接/可移动设备：轻量枚举放到后台线程，完成后再弹出菜单。
                e.Handled = true;
                // Handled is set before the await, while the event is still routing. Clearing the
                // ContextMenu property keeps a menu left from an earlier press from being opened
                // by the list on its own.
                FileList.ContextMenu = null;
                await ShowExternalContextMenuAsync(vm, isSelection, selectedPaths);
                return;
            }

            // The menu's Closed handler resets this flag. It is set before enumeration so it also
            // covers the time spent building.
            vm.IsContextMenuOpen = true;

            var selectedItems = vm.SelectedItems.ToList();
            var shellHealthContext = BuildShellHealthContext(selectedItems, isSelection);
            ShellExtensionInventorySnapshot? inventorySnapshot = null;

            // 多选时原生枚举可能较慢，先给出等待提示。
            string? statusBefore = vm.StatusText;
            var showBusy = false;
            // Busy feedback is shown only for multi-selections; showBusy records it so the cursor
            // and status can be restored after enumeration.
            if (selectedPaths.Count > 1)
            {
                vm.StatusText = $"正在准备系统扩展菜单…（{selectedPaths.Count} 项）";
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                // 先刷新一次 UI，让等待游标与状态文本即时可见
                Dispatcher.Invoke(() => { }, DispatcherPriority.Render);
                showBusy = true;
            }

            // 菜单环境可能在菜单外改变，每次按下重新计算签名。
            string menuSignature;
            // A failed signature is replaced by a random GUID string, which cannot equal any
            // stored signature, so the cache is bypassed and the menu rebuilt.
            try
            {
                vm.RefreshMenuEnvironment();
                var selection = ShellSelectionDescriptor.FromItems(selectedItems, isSelection);
                inventorySnapshot = ShellExtensionInventory.GetSnapshotCached(selection);
                menuSignature = ShellMenuEnvironment.ComputeSignature(
                    vm.CurrentPath,
                    isSelection,
                    selection,
                    vm.BandizipAvailabilitySignature,
                    inventorySnapshot);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[右键] 菜单环境签名失败，强制重建");
                menuSignature = "signature-error-" + Guid.NewGuid().ToString("N");
            }

            // A hit needs the same key, the same signature, stored nodes, and an entry younger
            // than 6 s. Example: right-clicking the same two files 3 s apart with nothing changed
            // reuses nodes and builder; 7 s apart, or after the signature changes, rebuilds them.
            var cacheKey = BuildShellCacheKey(vm.CurrentPath, isSelection, selectedPaths);
            var cacheHit = _shellCacheKey == cacheKey
                && _shellCacheSignature == menuSignature
                && _shellCacheNodes is not null
                && (DateTime.UtcNow - _shellCacheAtUtc).TotalMilliseconds < ShellCacheTtlMs;

            if (cacheHit)
            {
                // The cached builder becomes the current one, so shell items in the reused nodes
                // invoke through the builder that created them.
                _menuBuilder = _shellCacheBuilder;
                Log.Information("[右键] Shell 缓存命中，key={Key}, signatureChanged=false", cacheKey);
            }
            else
            {
                // A builder that served the last menu but was never cached is disposed here too.
                if (_menuBuilder is not null && !ReferenceEquals(_menuBuilder, _shellCacheBuilder)) _menuBuilder.Dispose();
                // Every cache field is cleared before the rebuild, so a rebuild that returns no
                // native nodes leaves no stale entry behind.
                _shellCacheBuilder?.Dispose();
                _shellCacheBuilder = null;
                _shellCacheKey = null;
                _shellCacheSignature = null;
                _shellCacheNodes = null;
                _menuBuilder = null;
                Log.Information("[右键] Shell 缓存失效，key={Key}, ttlOrSignatureChanged=true", cacheKey);
            }

            // Native nodes come from one of three sources: the cache, an in-process builder for
            // selections, or the helper process for the folder background.
            ShellContextMenuBuilder? builder = null;
            List<ShellMenuItem>? nativeNodes = null;
            if (cacheHit)
            {
                nativeNodes = _shellCacheNodes;
                Log.Information("[右键] Shell 缓存命中，跳过原生枚举，key={Key}", cacheKey);
            }
            else if (isSelection)
            {
                builder = new ShellContextMenuBuilder(ownerHandle, vm.CurrentPath);
                try
                {
                    // A null result from Build means no native items, so the builder is disposed
                    // and the menu uses only the view model's items; an exception takes the same
                    // path.
                    nativeNodes = builder.Build(selectedPaths);
                    if (nativeNodes is null)
                    {
                        builder.Dispose();
                        builder = null;
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[右键] Shell 构建异常，回退纯自建项");
                    builder?.Dispose();
                    builder = null;
                    nativeNodes = null;
                }
            }
            else
            {
                try
                {
                    // 背景菜单的第三方扩展项由隔离助手枚举，不在主进程内调用。
                    var bgItems = ShellHelperLauncher.DumpBackgroundItems(vm.CurrentPath, 8000);
                    // Background items arrive as plain descriptions: no-op entries are dropped, an
                    // empty CLSID becomes null, and icons are loaded from their spec. These nodes
                    // carry no Verb and no builder is created, so clicking one goes through the
                    // helper in InvokeShellItem.
                    bgItems = bgItems
                        .Where(n => !IsNoOpBackgroundItem(n))
                        .ToList();
                    if (bgItems.Count > 0)
                    {
                        nativeNodes = bgItems
                            .Select(n => new ShellMenuItem
                            {
                                Kind = ShellMenuItemKind.Shell,
                                Text = n.DisplayText,
                                MatchText = n.Text,
                                ExtensionClsid = n.Clsid == Guid.Empty ? null : n.Clsid.ToString("B"),
                                Icon = ShellIconLoader.Load(n.IconSpec, null),
                            })
                            .ToList();
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[右键] 背景原生项枚举异常，仅显示自建项");
                    nativeNodes = null;
                }
            }

            // Cursor and status are restored as soon as enumeration ends, before the menu is
            // assembled.
            if (showBusy)
            {
                System.Windows.Input.Mouse.OverrideCursor = null;
                vm.StatusText = statusBefore;
            }

            // 拼装菜单：自建项统一围绕执简核心能力进行，分隔线仅用于外部 Shell 项。
            var customNodes = new List<ShellMenuItem>(
                isSelection ? vm.BuildSelectionCustomItems() : vm.BuildBackgroundCustomItems());
            // The background menu adds standard items and static verbs; if enumerating static
            // verbs throws, the menu is built without them.
            if (!isSelection)
            {
                customNodes.AddRange(vm.BuildBackgroundStandardItems());
                try
                {
                    var staticVerbs = ShellStaticVerbEnumerator.EnumerateForBackground();
                    customNodes.AddRange(vm.BuildStaticVerbItems(staticVerbs));
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[右键] 静态动词枚举异常，背景菜单不含第三方命令项");
                }
            }

            // 在构建 Shell 节点时，对已被执简自建项覆盖的原生项进行过滤，
            // 避免在菜单中显示重复的「打包成 ZIP」等操作。
            var nativeBeforeFilter = nativeNodes?.Count ?? 0;
            // These counters feed the summary in LogMenuInventory; the missing-program and
            // learned-unavailable filters share one counter.
            var filteredCovered = 0;
            var filteredHostDependent = 0;
            var filteredLearnedUnavailable = 0;
            var deduplicated = 0;
            // 含缓存命中：始终重新过滤，被移出的项收入清单子菜单。
            var unavailableNodes = new List<ShellMenuItem>();
            var filteredNodes = new List<ShellMenuItem>();
            if (nativeNodes is not null && nativeNodes.Count > 0)
            {
                var keptNodes = new List<ShellMenuItem>(nativeNodes.Count);
                // Each native node passes through the filters in order: covered by a custom item,
                // host-dependent (selection menus only), missing third-party program, then hidden
                // for this scope. The first filter that matches puts a disabled copy with its
                // reason into unavailableNodes; nodes that pass all four are kept.
                foreach (var item in nativeNodes)
                {
                    if (ShellContextMenuBuilder.IsCoveredByCustomItem(
                            item, !isSelection, vm.IsBandizipAvailable, vm.IsBeyondCompareAvailable))
                    {
                        filteredCovered++;
                        unavailableNodes.Add(CreateUnavailableNode(item, "已由执简自建菜单接管"));
                        continue;
                    }

                    if (isSelection && IsHostDependentShellItem(item))
                    {
                        filteredHostDependent++;
                        unavailableNodes.Add(CreateUnavailableNode(item, "需资源管理器宿主"));
                        continue;
                    }

                    if (IsMissingThirdPartyShellItem(item, inventorySnapshot))
                    {
                        filteredLearnedUnavailable++;
                        unavailableNodes.Add(CreateUnavailableNode(item, "主程序缺失"));
                        continue;
                    }

                    if (IsLearnedUnavailable(item, isSelection))
                    {
                        filteredLearnedUnavailable++;
                        unavailableNodes.Add(CreateUnavailableNode(item, "本次会话执行失败"));
                        continue;
                    }

                    keptNodes.Add(item);
                }

                // deduplicated counts only top-level nodes dropped; children removed inside
                // submenus are not included.
                var deduplicatedNodes = DeduplicateNativeItems(keptNodes);
                deduplicated = keptNodes.Count - deduplicatedNodes.Count;
                if (deduplicatedNodes.Count > 0)
                {
                    // Annotation runs only on a miss; on a hit the nodes are the same objects
                    // stored after annotation, so they still carry what Annotate set.
                    if (!cacheHit)
                    {
                        ShellExtensionMenuMapper.Annotate(
                            deduplicatedNodes,
                            inventorySnapshot,
                            !isSelection);
                    }

                    // Health context and key are set only on nodes with an extension key or CLSID.
                    foreach (var node in deduplicatedNodes)
                    {
                        if (!string.IsNullOrWhiteSpace(node.ExtensionKey)
                            || !string.IsNullOrWhiteSpace(node.ExtensionClsid))
                        {
                            node.HealthContext = shellHealthContext;
                            node.HealthItemKey = BuildShellHealthItemKey(node, selectedItems);
                        }
                    }

                    // Health state is applied before the nodes are appended after a separator at
                    // the end of the custom items.
                    ShellExtensionHealthStore.Apply(deduplicatedNodes);
                    filteredNodes.AddRange(deduplicatedNodes);
                    customNodes.Add(ShellMenuItem.CreateSeparator());
                    customNodes.AddRange(deduplicatedNodes);
                }

                // The cache is written only on a miss and only when native enumeration returned
                // nodes. It stores the deduplicated list and the builder, which is null for
                // background menus.
                if (!cacheHit)
                {
                    _shellCacheKey = cacheKey;
                    _shellCacheSignature = menuSignature;
                    _shellCacheAtUtc = DateTime.UtcNow;
                    _shellCacheNodes = deduplicatedNodes;
                    _shellCacheBuilder = builder;
                }
            }

            // Removed native items and registered extensions go into a lazily built submenu whose
            // title carries the leaf count; nothing is added when there are neither removed items
            // nor inventory entries.
            var inventoryNodes = BuildInventoryNodes(
                inventorySnapshot,
                customNodes,
                nativeNodes,
                unavailableNodes,
                isSelection);
            if (inventoryNodes.Count > 0)
            {
                customNodes.Add(ShellMenuItem.CreateSeparator());
                customNodes.Add(ShellMenuItem.CreateLazySubMenu(
                    $"扩展发现清单（{CountInventoryLeaves(inventoryNodes)}）",
                    null,
                    inventoryNodes));
            }

            // The hidden count is the visibility store's total plus health-blocked nodes among
            // those shown; the restore item is disabled when that sum is zero.
            var blockedHealthItems = ShellExtensionHealthStore.CountBlocked(filteredNodes);
            var hidden = ShellItemVisibility.HiddenCount + blockedHealthItems;
            customNodes.Add(ShellMenuItem.CreateSeparator());
            customNodes.Add(new ShellMenuItem
            {
                Kind = ShellMenuItemKind.Custom,
                Text = hidden > 0 ? $"恢复显示已隐藏项（{hidden}）" : "恢复显示已隐藏项",
                Command = vm.RestoreHiddenShellItemsCommand,
                Symbol = Wpf.Ui.Controls.SymbolRegular.ArrowReset24,
                IsEnabled = hidden > 0,
            });

            // Separators are normalized last, after all conditional sections, so sections left out
            // leave no doubled, leading or trailing separator.
            var finalNodes = NormalizeSeparators(customNodes);
            LogMenuInventory(
                finalNodes,
                isSelection,
                cacheHit,
                nativeBeforeFilter,
                filteredCovered,
                filteredHostDependent,
                filteredLearnedUnavailable,
                deduplicated);
            // Inventory statistics are logged for every right-click that has a snapshot, and the
            // snapshot is written to disk at Debug level.
            if (inventorySnapshot is not null)
            {
                Log.Information(
                    "[扩展发现] scope={Scope} registered={Registered} runnable={Runnable} unavailable={Unavailable} shownInInventory={Shown}",
                    isSelection ? "selection" : "background",
                    inventorySnapshot.Items.Count,
                    inventorySnapshot.RunnableCount,
                    inventorySnapshot.UnavailableCount,
                    inventoryNodes.Count);
                DumpInventorySnapshot(inventorySnapshot, isSelection);
            }

            // On a cache hit the local builder is null and the cached builder, already in
            // _menuBuilder, serves the menu's shell items and native submenus.
            ShowContextMenu(vm, finalNodes, cacheHit ? _menuBuilder : builder, isSelection);
            // This path has no await, so Handled is set while the event is still routing.
            e.Handled = true;
        }

        /// <summary>
        /// Builds a new ContextMenu for each press, attaches it to the list and opens it at the
        /// mouse. Closing the menu schedules the idle release of the shell cache; opening it
        /// cancels the release and applies the blur treatment.
        /// </summary>
        private void ShowContextMenu(
            BrowserViewModel vm,
            List<ShellMenuItem> nodes,
            ShellContextMenuBuilder? builder,
            bool isSelection)
        {
            var menu = new ContextMenu
            {
                Style = (Style)Resources["CompactContextMenu"],
                MaxHeight = ComputeMenuMaxHeight(isSelection),
            };
            foreach (var node in nodes)
            {
                menu.Items.Add(BuildMenuItem(node, builder));
            }

            // 菜单内容可滚动时，滚轮直接滚动菜单
            menu.PreviewMouseWheel += (_, wheelArgs) =>
            {
                // 模板尚未应用时 Template 或其中的 MenuScroll 可能为空
                if (menu.Template?.FindName("MenuScroll", menu) is ScrollViewer scroll
                    && scroll.ScrollableHeight > 0)
                {
                    // A third of the wheel delta is scrolled: one standard notch of 120 moves the
                    // menu 40 units.
                    scroll.ScrollToVerticalOffset(scroll.VerticalOffset - wheelArgs.Delta / 3d);
                    wheelArgs.Handled = true;
                }
            };

            // A null builder, as passed from the external path, leaves the previous _menuBuilder
            // in place.
            if (builder is not null)
            {
                _menuBuilder = builder;
            }
            menu.Closed += (_, _) =>
            {
                vm.IsContextMenuOpen = false;
                ScheduleShellCacheIdleRelease();
                Log.Debug("[右键] 菜单 Closed，已安排空闲释放");
            };

            // 绑定到文件列表，覆盖系统默认菜单
            FileList.ContextMenu = menu;

            menu.Opened += (_, _) =>
            {
                CancelShellCacheIdleRelease();
                ApplyPopupBlur(menu);
            };
            menu.PlacementTarget = FileList;
            menu.Placement = PlacementMode.MousePoint;
            menu.IsOpen = true;
            // IsOpen is logged immediately and again once the dispatcher reaches Background
            // priority.
            Log.Information("[右键] 菜单已显式弹出，立即 IsOpen={IsOpen}", menu.IsOpen);
            Dispatcher.BeginInvoke(() =>
            {
                Log.Information("[右键] 延后检查 IsOpen={IsOpen}", menu.IsOpen);
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// 外接设备的异步右键菜单：轻量枚举放后台线程，UI 不阻塞。
        /// </summary>
        private async Task ShowExternalContextMenuAsync(
            BrowserViewModel vm,
            bool isSelection,
            IReadOnlyList<string> selectedPaths)
        {
            // Each call takes a new version number; only the call that still holds the latest
            // number may show its menu or clear the building flag.
            var buildVersion = Interlocked.Increment(ref _externalMenuBuildVersion);
            _isExternalMenuBuilding = true;
            var folderPath = vm.CurrentPath;
            var previousStatus = vm.StatusText;
            var menuShown = false;
            // Raised for the duration of the build. If the newest build shows no menu, the finally
            // block lowers the flag; otherwise the menu's Closed handler does.
            vm.IsContextMenuOpen = true;

            Mouse.OverrideCursor = Cursors.Wait;
            vm.StatusText = isSelection
                ? $"正在准备外接设备右键菜单…（{selectedPaths.Count} 项）"
                : "正在准备外接设备右键菜单…";
            try
            {
                // Enumeration runs on a thread-pool thread using the folder and paths captured
                // before the await.
                var nativeItems = await Task.Run(() =>
                {
                    if (isSelection)
                    {
                        // 避免极大选区把命令行拖到超时；超限时保底显示自建项。
                        if (selectedPaths.Count > 64
                            || selectedPaths.Sum(p => p.Length + 8) > 16000)
                        {
                            // Example: 50 paths of 300 characters sum to 50 × 308 = 15,400 and are
                            // enumerated; 60 such paths sum to 18,480 and get no native items.
                            // More than 64 paths are refused whatever their length.
                            return new List<ShellHelperLauncher.NativeItem>();
                        }
                        return ShellHelperLauncher.DumpSelectionItems(folderPath!, selectedPaths, 2000);
                    }
                    return ShellHelperLauncher.DumpBackgroundItems(folderPath!, 1800);
                });

                // Results are dropped if a newer build started or the tab moved to another folder
                // during the await; the finally block still restores cursor and status.
                if (buildVersion != _externalMenuBuildVersion
                    || !string.Equals(vm.CurrentPath, folderPath, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                var nodes = new List<ShellMenuItem>(
                    isSelection ? vm.BuildSelectionCustomItems() : vm.BuildBackgroundCustomItems());
                if (!isSelection)
                {
                    nodes.AddRange(vm.BuildBackgroundStandardItems());
                    try
                    {
                        var staticVerbs = ShellStaticVerbEnumerator.EnumerateForBackground();
                        nodes.AddRange(vm.BuildStaticVerbItems(staticVerbs));
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "[外部菜单] 静态动词枚举异常");
                    }
                }
                // Native items here get no icons and no builder exists, so clicking one goes
                // through the helper.
                if (nativeItems.Count > 0)
                {
                    nodes.Add(ShellMenuItem.CreateSeparator());
                    foreach (var item in nativeItems)
                    {
                        nodes.Add(new ShellMenuItem
                        {
                            Kind = ShellMenuItemKind.Shell,
                            Text = item.DisplayText,
                            MatchText = item.Text,
                            ExtensionClsid = item.Clsid == Guid.Empty ? null : item.Clsid.ToString("B"),
                        });
                    }
                }

                nodes = NormalizeSeparators(nodes);
                Log.Information(
                    "[右键] 外接设备轻量菜单已构建，isSelection={IsSelection}, 原生项={NativeCount}, 总项={Total}",
                    isSelection,
                    nativeItems.Count,
                    nodes.Count);
                ShowContextMenu(vm, nodes, null, isSelection);
                menuShown = true;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[右键] 外接设备轻量菜单构建失败，回退自建项");
                // The fallback applies the same staleness check and shows only view-model items,
                // without static verbs.
                if (buildVersion == _externalMenuBuildVersion
                    && string.Equals(vm.CurrentPath, folderPath, StringComparison.OrdinalIgnoreCase))
                {
                    var fallbackNodes = new List<ShellMenuItem>(
                        isSelection ? vm.BuildSelectionCustomItems() : vm.BuildBackgroundCustomItems());
                    if (!isSelection)
                    {
                        fallbackNodes.AddRange(vm.BuildBackgroundStandardItems());
                    }
                    ShowContextMenu(vm, NormalizeSeparators(fallbackNodes), null, isSelection);
                    menuShown = true;
                }
            }
            finally
            {
                Mouse.OverrideCursor = null;
                vm.StatusText = previousStatus;
                // Only the newest build resets the flags; an older build finishing late leaves
                // them to the build in progress.
                if (buildVersion == _externalMenuBuildVersion)
                {
                    _isExternalMenuBuilding = false;
                    // A discarded result shows no menu, so no Closed event would clear the flag
                    // that holds off this tab's auto-refresh.
                    if (!menuShown)
                    {
                        vm.IsContextMenuOpen = false;
                    }
                }
            }
        }

        /// <summary>
        /// 按菜单类型设置最大高度：选中项菜单取工作区高度的 62%，背景菜单取其三分之二，
        /// 且不低于各自的下限。
        /// </summary>
        private static double ComputeMenuMaxHeight(bool isSelection)
        {
            // Example: a 1000-unit work area gives 620 for a selection menu and about 413 for the
            // background menu; on a 300-unit work area the floors of 240 and 160 apply.
            var ratio = isSelection ? 0.62 : 0.62 / 1.5;
            return Math.Max(isSelection ? 240 : 160, SystemParameters.WorkArea.Height * ratio);
        }

        /// <summary>
        /// Runs on each menu open, once the popup has its own window. The engine is the service's
        /// effective engine when blur is enabled and None otherwise; tint strength defaults to 50
        /// and the card color to RGB 32,32,32 when the service or theme brush is missing. Any
        /// exception leaves the menu in its default opaque look.
        /// </summary>
        private static void ApplyPopupBlur(ContextMenu menu)
        {
            try
            {
                if (PresentationSource.FromVisual(menu) is not HwndSource hwndSource)
                {
                    Log.Warning("[Popup磨砂] 无法获取菜单 HwndSource");
                    return;
                }

                var hwnd = hwndSource.Handle;
                var service = App.Services.GetService(typeof(DalmeTia.App.Services.Blur.IBlurGlassService))
                    as DalmeTia.App.Services.Blur.IBlurGlassService;
                var engine = service is not null && service.IsEnabled
                    ? service.EffectiveEngine
                    : DalmeTia.App.Services.Blur.BlurEngine.None;
                var strength = service?.TintStrength ?? 50;
                var card = (menu.TryFindResource("CardBackgroundFillColorSecondaryBrush") as System.Windows.Media.SolidColorBrush)?.Color
                    ?? System.Windows.Media.Color.FromRgb(32, 32, 32);

                switch (engine)
                {
                    case DalmeTia.App.Services.Blur.BlurEngine.External:
                        RemoveShadowChrome(menu);
                        // If system acrylic cannot be enabled, the menu falls back to the theme's
                        // card brush while submenus are still hooked.
                        if (DalmeTia.App.Services.Blur.PopupBlurGlass.EnableSystemAcrylic(hwnd))
                        {
                            menu.Background = CreateMenuDwmBrush(card);
                        }
                        else
                        {
                            menu.SetResourceReference(Control.BackgroundProperty, "CardBackgroundFillColorSecondaryBrush");
                        }
                        // Submenu hooking starts at depth 2 in every branch; SnapSubmenuToParent
                        // acts only from depth 3 on.
                        HookSubmenuPopups(menu, engine, strength, card, 2);
                        Log.Information("[Popup磨砂] DWM 引擎已启用，hwnd={Hwnd}", hwnd);
                        break;
                    case DalmeTia.App.Services.Blur.BlurEngine.Imitation:
                        DalmeTia.App.Services.Blur.PopupBlurGlass.DisableSystemAcrylic(hwnd);
                        RemoveShadowChrome(menu);
                        menu.Background = DalmeTia.App.Services.Blur.BlurSurface.CreateMenuImitationBrush(card, strength);
                        HookSubmenuPopups(menu, engine, strength, card, 2);
                        Log.Information("[Popup磨砂] 内置磨砂已接管，hwnd={Hwnd}, strength={Strength}", hwnd, strength);
                        break;
                    default:
                        // With blur off, the theme brush is kept and system acrylic is switched
                        // off on the popup window.
                        menu.SetResourceReference(Control.BackgroundProperty, "CardBackgroundFillColorSecondaryBrush");
                        DalmeTia.App.Services.Blur.PopupBlurGlass.DisableSystemAcrylic(hwnd);
                        HookSubmenuPopups(menu, engine, strength, card, 2);
                        Log.Information("[Popup磨砂] 磨砂关闭，保持不透明，hwnd={Hwnd}", hwnd);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[Popup磨砂] 应用异常，保持默认不透明");
            }
        }

        /// <summary>
        /// 去掉菜单模板中的阴影装饰（阴影边距与 DropShadowEffect），由磨砂表面自行呈现外观。
        /// </summary>
        private static void RemoveShadowChrome(DependencyObject? root)
        {
            // Recurses through the whole subtree: every EffectThicknessDecorator gets zero
            // thickness and every DropShadowEffect is removed, while other effects stay.
            if (root is null)
            {
                return;
            }

            if (root is Wpf.Ui.Controls.EffectThicknessDecorator decorator)
            {
                decorator.Thickness = new Thickness(0);
            }

            if (root is UIElement element && element.Effect is System.Windows.Media.Effects.DropShadowEffect)
            {
                element.Effect = null;
            }

            var childCount = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < childCount; i++)
            {
                RemoveShadowChrome(VisualTreeHelper.GetChild(root, i));
            }
        }

        /// <summary>
        /// DWM 亚克力表面使用近乎透明的卡片色画刷，让系统模糊透出。
        /// </summary>
        private static System.Windows.Media.SolidColorBrush CreateMenuDwmBrush(System.Windows.Media.Color card)
        {
            // Alpha 1 of 255 keeps the card's hue on an almost fully transparent surface; the
            // brush is frozen, so it cannot be modified after this point.
            var brush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(1, card.R, card.G, card.B));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// 子菜单弹出时沿用同一磨砂引擎，并递归挂接下一级子菜单。
        /// </summary>
        private static void HookSubmenuPopups(ItemsControl host, DalmeTia.App.Services.Blur.BlurEngine mode, int strength, System.Windows.Media.Color card, int depth)
        {
            // Only items that already have a generated MenuItem container with a Popup in its
            // visual tree are hooked. Each submenu popup applies the blur when it opens and then
            // hooks its own items one depth deeper.
            foreach (var item in host.Items)
            {
                var container = host.ItemContainerGenerator.ContainerFromItem(item);
                if (container is MenuItem mi)
                {
                    var popup = FindPopup(mi);
                    if (popup is not null)
                    {
                        popup.Opened += (_, _) =>
                        {
                            ApplySubmenuBlur(popup, mode, strength, card, depth);
                            HookSubmenuPopups(mi, mode, strength, card, depth + 1);
                        };
                    }
                }
            }
        }

        private static void ApplySubmenuBlur(System.Windows.Controls.Primitives.Popup popup, DalmeTia.App.Services.Blur.BlurEngine mode, int strength, System.Windows.Media.Color card, int depth)
        {
            try
            {
                // The External branch needs the popup's HwndSource and returns unchanged without
                // it. With acrylic on, the card is made nearly transparent, the DWM border is
                // aligned to it, deep submenus are snapped to their parent and the system border
                // is hidden; otherwise the card is painted opaque in the card color.
                switch (mode)
                {
                    case DalmeTia.App.Services.Blur.BlurEngine.External:
                        if (PresentationSource.FromVisual(popup.Child) is not HwndSource src)
                        {
                            return;
                        }
                        RemoveShadowChrome(popup.Child);
                        if (DalmeTia.App.Services.Blur.PopupBlurGlass.EnableSystemAcrylic(src.Handle))
                        {
                            ApplySubmenuSurface(popup.Child, CreateMenuDwmBrush(card));
                            AlignDwmBorderToCard(src.Handle, popup.Child);
                            SnapSubmenuToParent(popup, popup.Child, depth);
                            DalmeTia.App.Services.Blur.PopupBlurGlass.HideSystemBorder(src.Handle);
                        }
                        else
                        {
                            ApplySubmenuSurface(popup.Child, new System.Windows.Media.SolidColorBrush(card));
                        }
                        Log.Information("[Popup磨砂] 子菜单 DWM 已应用，hwnd={Hwnd}", src.Handle);
                        break;
                    case DalmeTia.App.Services.Blur.BlurEngine.Imitation:
                        // The Imitation branch turns system acrylic off when a window exists and
                        // paints the card with the imitation brush.
                        if (PresentationSource.FromVisual(popup.Child) is HwndSource csrc)
                        {
                            DalmeTia.App.Services.Blur.PopupBlurGlass.DisableSystemAcrylic(csrc.Handle);
                        }
                        RemoveShadowChrome(popup.Child);
                        ApplySubmenuSurface(popup.Child, DalmeTia.App.Services.Blur.BlurSurface.CreateMenuImitationBrush(card, strength));
                        Log.Information("[Popup磨砂] 子菜单内置磨砂已接管，strength={Strength}", strength);
                        break;
                    case DalmeTia.App.Services.Blur.BlurEngine.None:
                        if (PresentationSource.FromVisual(popup.Child) is HwndSource dsrc)
                        {
                            DalmeTia.App.Services.Blur.PopupBlurGlass.DisableSystemAcrylic(dsrc.Handle);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[Popup磨砂] 子菜单磨砂应用异常，保持默认外观");
            }
        }

        /// <summary>
        /// 把磨砂表面铺到子菜单卡片上，并把同一子树中其他不透明的卡片背景清为透明，
        /// 避免叠加后盖住模糊。
        /// </summary>
        private static void ApplySubmenuSurface(DependencyObject root, System.Windows.Media.Brush surface)
        {
            // The first Border found depth-first is treated as the card. Other fully opaque solid
            // Borders are cleared, a Panel root is made transparent, and then the card gets the
            // surface; with no Border at all nothing changes.
            var keep = FindFirstBorder(root);
            if (keep is null)
            {
                Log.Warning("[Popup磨砂] 子菜单未找到卡片 Border，磨砂表面未应用");
                return;
            }

            ClearOpaqueSubmenuCards(root, keep);
            if (root is Panel rootPanel)
            {
                rootPanel.Background = System.Windows.Media.Brushes.Transparent;
            }

            keep.Background = surface;
        }

        /// <summary>
        /// 把 DWM 边框边距对齐到子菜单卡片的实际位置（按 DPI 换算为物理像素）。
        /// </summary>
        private static void AlignDwmBorderToCard(nint hwnd, DependencyObject root)
        {
            var border = FindFirstBorder(root);
            if (border is null || root is not FrameworkElement fe)
            {
                return;
            }

            try
            {
                // Margins are the gaps between card and root in physical pixels plus an inset of 2
                // units scaled by the larger DPI axis; floor and ceiling round the card outward.
                // Example at scale 1.5: a 200×300 card at (6,4) in a 212×310 root gives left 9+3,
                // right 318−309+3, top 6+3 and bottom 465−456+3, so margins 12, 12, 9, 12.
                var rootDpi = VisualTreeHelper.GetDpi(fe);
                var origin = border.TransformToAncestor(fe).Transform(new System.Windows.Point(0, 0));
                var left = (int)Math.Floor(origin.X * rootDpi.DpiScaleX);
                var top = (int)Math.Floor(origin.Y * rootDpi.DpiScaleY);
                var right = (int)Math.Ceiling((origin.X + border.ActualWidth) * rootDpi.DpiScaleX);
                var bottom = (int)Math.Ceiling((origin.Y + border.ActualHeight) * rootDpi.DpiScaleY);
                var rootRight = (int)Math.Ceiling(fe.ActualWidth * rootDpi.DpiScaleX);
                var rootBottom = (int)Math.Ceiling(fe.ActualHeight * rootDpi.DpiScaleY);
                var inset = (int)Math.Round(2d * Math.Max(rootDpi.DpiScaleX, rootDpi.DpiScaleY));
                DalmeTia.App.Services.Blur.PopupBlurGlass.SetBorderMargins(hwnd, left + inset, rootRight - right + inset, top + inset, rootBottom - bottom + inset);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[Popup磨砂] 子菜单边框对齐失败");
            }
        }

        /// <summary>
        /// 深层子菜单（depth ≥ 3）与父菜单卡片完全分离时，整体平移到与父菜单相接
        /// （重叠 2 物理像素）。只移动位置，不裁剪不缩放。
        /// </summary>
        private static void SnapSubmenuToParent(System.Windows.Controls.Primitives.Popup popup, DependencyObject childRoot, int depth)
        {
            if (depth < 3 || popup.PlacementTarget is not DependencyObject parentUi)
            {
                return;
            }

            try
            {
                var childBorder = FindFirstBorder(childRoot);
                if (childBorder is null || childRoot is not FrameworkElement childFe)
                {
                    return;
                }

                // Climbs from the placement target to the top of its visual tree to reach the
                // parent menu's root, whose first Border is taken as the parent card.
                DependencyObject? parentRoot = parentUi;
                DependencyObject? next;
                while ((next = VisualTreeHelper.GetParent(parentRoot)) is not null)
                {
                    parentRoot = next;
                }

                var parentBorder = FindFirstBorder(parentRoot);
                if (parentBorder is null || parentRoot is not FrameworkElement parentFe)
                {
                    return;
                }

                // Both rectangles are in physical screen pixels: PointToScreen returns device
                // coordinates and the sizes are scaled by each tree's DPI.
                var childDpi = VisualTreeHelper.GetDpi(childFe);
                var childOrigin = childBorder.PointToScreen(new System.Windows.Point(0, 0));
                var childRect = new Rect(
                    childOrigin.X,
                    childOrigin.Y,
                    childBorder.ActualWidth * childDpi.DpiScaleX,
                    childBorder.ActualHeight * childDpi.DpiScaleY);

                var parentDpi = VisualTreeHelper.GetDpi(parentFe);
                var parentOrigin = parentBorder.PointToScreen(new System.Windows.Point(0, 0));
                var parentRect = new Rect(
                    parentOrigin.X,
                    parentOrigin.Y,
                    parentBorder.ActualWidth * parentDpi.DpiScaleX,
                    parentBorder.ActualHeight * parentDpi.DpiScaleY);

                // 子菜单与父菜单完全分离时计算平移量
                var shiftX = 0;
                var shiftY = 0;
                // Only a fully separated edge moves the child, leaving 2 pixels of overlap;
                // overlapping ranges on an axis are left alone. Example: a parent right edge at
                // 500 and a child left edge at 520 give shiftX = 500 − 2 − 520 = −22 pixels, which
                // at scale 1.25 subtracts 17.6 from HorizontalOffset.
                if (childRect.Left >= parentRect.Right)
                {
                    shiftX = (int)Math.Round(parentRect.Right - 2 - childRect.Left);
                }
                else if (childRect.Right <= parentRect.Left)
                {
                    shiftX = (int)Math.Round(parentRect.Left + 2 - childRect.Right);
                }

                if (childRect.Top >= parentRect.Bottom)
                {
                    shiftY = (int)Math.Round(parentRect.Bottom - 2 - childRect.Top);
                }
                else if (childRect.Bottom <= parentRect.Top)
                {
                    shiftY = (int)Math.Round(parentRect.Top + 2 - childRect.Bottom);
                }

                if (shiftX == 0 && shiftY == 0)
                {
                    return;
                }

                popup.HorizontalOffset += shiftX / childDpi.DpiScaleX;
                popup.VerticalOffset += shiftY / childDpi.DpiScaleY;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[Popup磨砂] 子菜单贴合失败");
            }
        }

        /// <summary>
        /// Depth-first search that checks the root first, so the Border found depends on template
        /// order; null means the tree has no Border.
        /// </summary>
        private static Border? FindFirstBorder(DependencyObject root)
        {
            if (root is Border border)
            {
                return border;
            }

            var childCount = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < childCount; i++)
            {
                var found = FindFirstBorder(VisualTreeHelper.GetChild(root, i));
                if (found is not null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Only SolidColorBrush backgrounds with alpha 255 are cleared; gradients, translucent
        /// brushes and the kept card are left untouched.
        /// </summary>
        private static void ClearOpaqueSubmenuCards(DependencyObject root, Border keep)
        {
            if (root is Border border && !ReferenceEquals(border, keep)
                && border.Background is System.Windows.Media.SolidColorBrush { Color.A: 255 })
            {
                border.Background = System.Windows.Media.Brushes.Transparent;
            }

            var childCount = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < childCount; i++)
            {
                ClearOpaqueSubmenuCards(VisualTreeHelper.GetChild(root, i), keep);
            }
        }

        /// <summary>
        /// Returns the first Popup in the element's visual tree, depth-first, or null.
        /// </summary>
        private static System.Windows.Controls.Primitives.Popup? FindPopup(DependencyObject root)
        {
            if (root is System.Windows.Controls.Primitives.Popup p)
            {
                return p;
            }
            var childCount = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < childCount; i++)
            {
                var found = FindPopup(VisualTreeHelper.GetChild(root, i));
                if (found is not null)
                {
                    return found;
                }
            }
            return null;
        }

        private static bool IsNoOpBackgroundItem(ShellHelperLauncher.NativeItem item)
        {
            // 「立即同步」项点击后无实际命令，直接过滤
            var immediateSyncClsid = new Guid("E61BF828-5E63-4287-BEF1-60B1A4FDE0E3");
            // Matches either the fixed CLSID or the display text after
            // ShellTextUtility.StripAccessSuffix, compared exactly.
            if (item.Clsid == immediateSyncClsid)
            {
                return true;
            }
            return ShellTextUtility.StripAccessSuffix(item.DisplayText)
                .Equals("立即同步", StringComparison.Ordinal);
        }

        /// <summary>
        /// 第三方扩展已登记但主程序已被移走/卸载时，其残留的占位项整体过滤
        /// （目前针对 Beyond Compare）。
        /// </summary>
        private static bool IsMissingThirdPartyShellItem(ShellMenuItem node, ShellExtensionInventorySnapshot? inventory)
        {
            // Applies only to nodes whose help text contains the product name checked here. The
            // node is dropped only when an inventory exists, lists at least one record with that
            // name in display name or provider, and none of those records is a runnable candidate;
            // otherwise it stays.
            var helpText = node.HelpText;
            if (string.IsNullOrEmpty(helpText)
                || !helpText.Contains("Beyond Compare", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (inventory is null)
            {
                return false;
            }

            // 在扩展清单中找到 Beyond Compare 相关记录
            var extItems = inventory.Items
                .Where(i => i.DisplayName.Contains("Beyond Compare", StringComparison.OrdinalIgnoreCase)
                    || i.Provider.Contains("Beyond Compare", StringComparison.OrdinalIgnoreCase))
                .ToList();

            // 记录全部无法运行 → 主程序丢失，该占位项是残留需隐藏
            if (extItems.Count > 0)
            {
                return extItems.All(i => !i.IsRunnableCandidate);
            }

            return false;
        }

        // ---------- 宿主依赖静态过滤 ----------
        // 这些原生项依赖资源管理器宿主，在本程序中无法可靠执行，选中项菜单中直接移出。
        private static bool IsHostDependentShellItem(ShellMenuItem node)
        {
            // Text is normalized before matching, and empty text never matches. Exact names are
            // checked first, each given in two languages, then prefixes and substrings; the two
            // copy-tool checks drop their items only while CopyEngineService reports that tool
            // available.
            var normalized = NormalizeForMatch(node.Text);
            if (normalized.Length == 0)
            {
                return false;
            }
            if (normalized.Equals("共享", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("Share", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("Giveaccessto", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("发送到", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("Sendto", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("授予访问权限", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("还原以前的版本", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("Restorepreviousversions", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("复制文件地址", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("Copyaspath", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("创建快捷方式", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("Createshortcut", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (normalized.StartsWith("使用MicrosoftDefender扫描", StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith("ScanwithMicrosoftDefender", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (normalized.Contains("vivo", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("万兴PDF", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // 已由「复制引擎」设置承载的 TeraCopy/FastCopy 原生项不再重复显示。
            if (CopyEngineService.IsTeraCopyAvailable
                && normalized.Contains("TeraCopy", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (CopyEngineService.IsFastCopyAvailable
                && normalized.Contains("FastCopy", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Looks up text hidden by RememberUnavailable for the same scope, 'selection' or
        /// 'background'.
        /// </summary>
        private static bool IsLearnedUnavailable(ShellMenuItem node, bool isSelection)
            => ShellItemVisibility.IsHidden(node.Text, isSelection ? "selection" : "background");

        /// <summary>
        /// The copy is a disabled shell node with the reason as a full-width parenthesized note;
        /// extension identity and children are not copied.
        /// </summary>
        private static ShellMenuItem CreateUnavailableNode(ShellMenuItem source, string reason)
            => new()
            {
                Kind = ShellMenuItemKind.Shell,
                Text = source.Text,
                StatusNote = $"（{reason}）",
                MatchText = source.MatchText,
                Icon = source.Icon,
                CommandOffset = source.CommandOffset,
                Verb = source.Verb,
                HelpText = source.HelpText,
                IsEnabled = false,
            };

        /// <summary>
        /// 构建「扩展发现清单」子菜单：已移出主菜单的原生项，以及按类型分组的已登记扩展。
        /// </summary>
        private static List<ShellMenuItem> BuildInventoryNodes(
            ShellExtensionInventorySnapshot? inventory,
            IReadOnlyList<ShellMenuItem> customAndRemainingNodes,
            IReadOnlyList<ShellMenuItem>? allNativeNodes,
            IReadOnlyList<ShellMenuItem> unavailableNodes,
            bool isSelection)
        {
            // Removed native items come first, as their own submenu, even when there is no
            // inventory.
            var nodes = new List<ShellMenuItem>();
            if (unavailableNodes.Count > 0)
            {
                nodes.Add(ShellMenuItem.CreateSubMenu(
                    $"Shell 已移出主菜单（{CountInventoryLeaves(unavailableNodes)}）",
                    null,
                    unavailableNodes));
            }

            if (inventory is null || inventory.Items.Count == 0)
            {
                return nodes;
            }

            // nativeText 由菜单项的文本与帮助文本规范化后聚合。
            var nativeText = new List<string>();
            // Text from every native node, including filtered ones, and from the assembled menu is
            // collected so the checks below can tell whether a registered extension already
            // appears somewhere.
            foreach (var item in allNativeNodes ?? [])
            {
                AddRepresentedText(nativeText, item.Text);
                AddRepresentedText(nativeText, item.HelpText);
            }

            foreach (var item in customAndRemainingNodes)
            {
                AddRepresentedText(nativeText, item.Text);
                AddRepresentedText(nativeText, item.HelpText);
            }

            var classic = new List<ShellMenuItem>();
            var staticVerbs = new List<ShellMenuItem>();
            var explorerCommands = new List<ShellMenuItem>();
            var packaged = new List<(string Package, ShellMenuItem Node)>();

            var seenLabels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in inventory.Items)
            {
                var display = ShellItemVisibility.Normalize(item.DisplayName);
                var provider = ShellItemVisibility.Normalize(item.Provider);
                // An extension counts as represented when its normalized display name (longer than
                // one character) or provider (longer than two) occurs in any collected text; the
                // length floors keep very short names from matching.
                var represented = display.Length > 1 && nativeText.Any(t => t.Contains(display))
                    || provider.Length > 2 && nativeText.Any(t => t.Contains(provider));
                var label = item.ScopeText + " · " + item.MenuLabelTitle;
                var detail = item.MenuLabelStatus;
                // nativeMapped also asks whether a native node with an extension status that is
                // disabled or health-blocked contains the name, which selects the 'disabled' note
                // instead of the 'shown' one.
                var nativeMapped = allNativeNodes?.Any(n =>
                    n.ExtensionStatus is not null
                    && (!n.IsEnabled || n.HealthBlocked)
                    && (display.Length > 1 && ShellItemVisibility.Normalize(n.Text).Contains(display)
                        || provider.Length > 2 && ShellItemVisibility.Normalize(n.Text).Contains(provider))) ?? false;
                if (represented)
                {
                    detail += nativeMapped ? "，主菜单已禁用" : "，主菜单已显示";
                }

                label = EnsureUniqueInventoryLabel(label, item, seenLabels);
                var node = new ShellMenuItem
                {
                    Kind = ShellMenuItemKind.Custom,
                    Text = label,
                    StatusNote = "（" + detail + "）",
                    IsEnabled = false,
                };

                // Nodes are grouped by extension kind; kinds without their own case, including COM
                // handlers, go to the classic section.
                switch (item.Kind)
                {
                    case ShellExtensionKind.StaticVerb:
                        staticVerbs.Add(node);
                        break;
                    case ShellExtensionKind.ExplorerCommand:
                        explorerCommands.Add(node);
                        break;
                    case ShellExtensionKind.PackagedApp:
                        packaged.Add((FirstPackageName(item.PackageName), node));
                        break;
                    default:
                        classic.Add(node);
                        break;
                }
            }

            AddInventorySection(nodes, "经典 COM 扩展", classic);
            AddInventorySection(nodes, "静态命令", staticVerbs);
            AddInventorySection(nodes, "Win11 命令", explorerCommands);
            // Packaged items are grouped by the name before the first underscore and sorted
            // case-insensitively; the title counts both apps and items.
            if (packaged.Count > 0)
            {
                var apps = packaged
                    .GroupBy(p => p.Package, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                var appNodes = new List<ShellMenuItem>();
                foreach (var group in apps)
                {
                    appNodes.Add(ShellMenuItem.CreateSubMenu(
                        $"{group.Key}（{group.Count()}）",
                        null,
                        group.Select(p => p.Node).ToList()));
                }

                nodes.Add(ShellMenuItem.CreateSubMenu(
                    $"打包应用（{apps.Count} 个应用 / {packaged.Count} 项）",
                    null,
                    appNodes));
            }

            return nodes;
        }

        private static string EnsureUniqueInventoryLabel(
            string label,
            RegisteredShellExtension item,
            HashSet<string> seenLabels)
        {
            // Uniqueness is checked on the normalized label. A clash adds a kind-specific
            // discriminator, then '#2' up to '#99'; if all of those are taken, the original label
            // is returned and appears twice.
            if (seenLabels.Add(ShellItemVisibility.Normalize(label)))
            {
                return label;
            }

            // COM handlers and other kinds use the first 8 of the 32 hex digits of the CLSID,
            // static verbs the last backslash-separated segment of Key, and packaged apps their
            // item type. Example: two static verbs labelled 'X · Open' with keys ending in '\open'
            // and '\openwith' become 'X · Open' and 'X · Open · openwith'.
            var discriminator = item.Kind switch
            {
                ShellExtensionKind.ComHandler => item.Clsid.ToString("N")[..8],
                ShellExtensionKind.StaticVerb => item.Key.Split('\\').LastOrDefault() ?? item.Key,
                ShellExtensionKind.PackagedApp => item.ItemType,
                _ => item.Clsid.ToString("N")[..8],
            };
            var disambiguated = $"{label} · {discriminator}";
            if (seenLabels.Add(ShellItemVisibility.Normalize(disambiguated)))
            {
                return disambiguated;
            }

            for (var i = 2; i < 100; i++)
            {
                var candidate = $"{label} · {discriminator}#{i}";
                if (seenLabels.Add(ShellItemVisibility.Normalize(candidate)))
                {
                    return candidate;
                }
            }

            return label;
        }

        /// <summary>
        /// Example: 'App.Tool_1.2_x64__abc' yields 'App.Tool'; a name without an underscore is
        /// returned whole.
        /// </summary>
        private static string FirstPackageName(string packageName) => packageName.Split('_')[0];

        private static void AddInventorySection(
            List<ShellMenuItem> target,
            string title,
            List<ShellMenuItem> items)
        {
            // Empty groups add nothing; others become a submenu titled with the item count.
            if (items.Count == 0) return;
            target.Add(ShellMenuItem.CreateSubMenu($"{title}（{items.Count}）", null, items));
        }

        private static int CountInventoryLeaves(IEnumerable<ShellMenuItem> nodes)
        {
            // Counts nodes without children, recursing into submenus and skipping separators; a
            // submenu itself is not counted.
            var count = 0;
            foreach (var node in nodes)
            {
                if (node.Kind == ShellMenuItemKind.Separator)
                {
                    continue;
                }

                if (node.Children.Count == 0)
                {
                    count++;
                }
                else
                {
                    count += CountInventoryLeaves(node.Children);
                }
            }
            return count;
        }

        private static void AddRepresentedText(List<string> target, string? text)
        {
            // Skips texts that normalize to empty.
            var normalized = ShellItemVisibility.Normalize(text);
            if (normalized.Length > 0) target.Add(normalized);
        }
        private static void LogMenuInventory(
            IReadOnlyList<ShellMenuItem> nodes,
            bool isSelection,
            bool cacheHit,
            int nativeBeforeFilter,
            int filteredCovered,
            int filteredHostDependent,
            int filteredLearned,
            int deduplicated)
        {
            // The summary counts only non-separator top-level nodes; per-item lines are written
            // only when Debug logging is enabled, with a null verb logged as empty.
            var scope = isSelection ? "selection" : "background";
            var leafNodes = nodes.Where(n => n.Kind != ShellMenuItemKind.Separator).ToList();
            Log.Information(
                "[菜单清单] scope={Scope} cache={Cache} nativeBefore={NativeBefore} covered={Covered} hostDependent={Host} learned={Learned} dedup={Dedup} final={Final}",
                scope,
                cacheHit,
                nativeBeforeFilter,
                filteredCovered,
                filteredHostDependent,
                filteredLearned,
                deduplicated,
                leafNodes.Count);

            // 仅在 Debug 级别逐条记录菜单项。
            if (!Log.IsEnabled(Serilog.Events.LogEventLevel.Debug))
            {
                return;
            }

            for (var i = 0; i < leafNodes.Count; i++)
            {
                var n = leafNodes[i];
                Log.Debug(
                    "[菜单清单项] scope={Scope} index={Index} kind={Kind} enabled={Enabled} children={Children} verb={Verb} text={Text}",
                    scope,
                    i,
                    n.Kind,
                    n.IsEnabled,
                    n.Children.Count,
                    n.Verb ?? string.Empty,
                    n.Text);
            }
        }

        private static void DumpInventorySnapshot(
            ShellExtensionInventorySnapshot inventory,
            bool isSelection)
        {
            // Debug-only: writes the snapshot as JSON under Data/logs beside the executable, one
            // file per scope, overwritten on each right-click. Write failures are logged at Debug
            // and never reach the caller.
            if (!Log.IsEnabled(Serilog.Events.LogEventLevel.Debug))
            {
                return;
            }
            try
            {
                var dir = Path.Combine(AppContext.BaseDirectory, "Data", "logs");
                Directory.CreateDirectory(dir);
                var file = Path.Combine(dir,
                    "shell-inventory-" + (isSelection ? "selection" : "background") + ".json");
                File.WriteAllText(file, ShellExtensionInventory.ToJson(inventory.Items));
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[扩展发现] 清单落盘失败");
            }
        }

        private static void RevealInExplorer(IReadOnlyList<string> paths)
        {
            // Opens Explorer with only the first path selected; further paths are ignored, and an
            // empty list does nothing.
            if (paths.Count == 0)
            {
                return;
            }
            try
            {
                Process.Start(new ProcessStartInfo(
                    "explorer.exe", "/select,\"" + paths[0] + "\"") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[直接菜单] 资源管理器定位失败");
            }
        }

        private static string NormalizeForMatch(string? text)
        {
            return ShellItemVisibility.Normalize(text);
        }

        /// <summary>
        /// 不依赖扩展宿主的常见动词，可直接在进程内通过构建器执行；其余动词交给隔离助手。
        /// </summary>
        private static readonly HashSet<string> InProcessSafeVerbs = new(StringComparer.OrdinalIgnoreCase)
        {
            "open", "print", "preview", "cut", "copy", "paste", "delete",
            "rename", "properties", "link", "runas", "find", "openas", "extract",
        };

        /// <summary>
        /// 执行原生菜单项：安全动词在进程内执行，其余交由隔离助手调用；失败时记录并提示用户。
        /// </summary>
        private async void InvokeShellItem(ShellContextMenuBuilder? builder, ShellMenuItem node)
        {
            // Needs the current folder; without one the click does nothing.
            var folderPath = (DataContext as BrowserViewModel)?.CurrentPath;
            if (string.IsNullOrEmpty(folderPath))
            {
                return;
            }

            // 仅以下动词可在进程内安全执行。
            if (node.Verb is not null && InProcessSafeVerbs.Contains(node.Verb))
            {
                // Verbs in InProcessSafeVerbs are never passed to the helper: with a builder they
                // run in process, and without one the click returns without invoking anything.
                if (builder is not null)
                {
                    TryInvokeInProcess(builder, node);
                }
                return;
            }

            var owner = Window.GetWindow(this);
            var ownerHwnd = owner is null ? IntPtr.Zero : new WindowInteropHelper(owner).Handle;
            // The selection is read from the list at click time; an empty one means the background
            // menu was used.
            var selectedPaths = FileList.SelectedItems.Cast<FileSystemItem>().Select(i => i.FullPath).ToList();
            // 为空表示背景菜单。
            var isBackground = selectedPaths.Count == 0;

            // 以匹配文本（不含访问键下划线）传递给隔离助手
            var matchText = node.MatchText ?? node.Text;
            // For external or removable drives the helper call runs on a thread-pool thread;
            // otherwise it runs synchronously on the UI thread.
            var result = DalmeTia.Infrastructure.Services.Storage.DrivePathClassifier.IsExternalOrRemovable(folderPath)
                || selectedPaths.Any(DalmeTia.Infrastructure.Services.Storage.DrivePathClassifier.IsExternalOrRemovable)
                ? await Task.Run(() => ShellHelperLauncher.Invoke(
                    folderPath, selectedPaths, isBackground, matchText, ownerHwnd))
                : ShellHelperLauncher.Invoke(folderPath, selectedPaths, isBackground, matchText, ownerHwnd);

            // NoMatch, InvokeFailed and Crashed record the item as unavailable, reveal a selection
            // in Explorer and explain why. Any other kind besides Ok only shows the reason.
            if (result.Kind == ShellHelperLauncher.ResultKind.Ok)
            {
                ShellExtensionHealthStore.MarkSuccess(node);
                return;
            }

            // 助手未匹配：标记为不可用，选中路径时在资源管理器中定位该项，方便用户在那里再试。
            if (result.Kind == ShellHelperLauncher.ResultKind.NoMatch)
            {
                RememberUnavailable(node, isBackground ? "background" : "selection", "助手未匹配");
                Log.Warning("[直接菜单] 助手未匹配 {Text}，已标记为不可用", node.Text);
                var revealed = false;
                if (!isBackground)
                {
                    RevealInExplorer(selectedPaths);
                    revealed = true;
                }
                MessageBox.Show(
                    owner,
                    $"“{node.Text}”由第三方扩展提供，执简的隔离助手没有在自己的菜单中定位到这一项。"
                    + (revealed ? "\n已为你打开资源管理器并定位选中项，可在那里再试一次。" : string.Empty),
                    "执简",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            Log.Warning("[直接菜单] {Text} 助手调用失败：{Kind} {Msg}", node.Text, result.Kind, result.Message);
            // 命令真正执行失败（调用失败 / 助手崩溃）→ 标记为不可用，下次右键不再出现
            if (result.Kind == ShellHelperLauncher.ResultKind.InvokeFailed
                || result.Kind == ShellHelperLauncher.ResultKind.Crashed)
            {
                RememberUnavailable(node, isBackground ? "background" : "selection", result.Message);
                var revealed = false;
                if (!isBackground)
                {
                    RevealInExplorer(selectedPaths);
                    revealed = true;
                }
                MessageBox.Show(
                    owner,
                    $"“{node.Text}”由第三方程序提供，暂时无法执行。\n原因：{result.Message}"
                    + (revealed ? "\n已为你打开资源管理器并定位选中项，可在那里使用这项功能。" : string.Empty),
                    "执简",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
            MessageBox.Show(
                owner,
                $"“{node.Text}”由第三方程序提供，暂时无法执行。\n原因：{result.Message}",
                "执简",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        /// <summary>
        /// 记录一个第三方扩展项为不可用，下次右键时不再显示。
        /// 有扩展身份时写入扩展健康记录；否则按文本隐藏。
        /// </summary>
        private static void RememberUnavailable(ShellMenuItem node, string scope, string? reason)
        {
            if (!string.IsNullOrWhiteSpace(node.ExtensionKey)
                || !string.IsNullOrWhiteSpace(node.ExtensionClsid))
            {
                ShellExtensionHealthStore.MarkFailure(node, reason);
                return;
            }

            ShellItemVisibility.MarkHidden(node.Text, scope);
        }

        /// <summary>
        /// 在主进程内通过构建器执行原生项，失败时提示用户。
        /// </summary>
        private void TryInvokeInProcess(ShellContextMenuBuilder builder, ShellMenuItem node)
        {
            try
            {
                builder.Invoke(node);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[右键] 原生项主进程执行失败: {Text}", node.Text);
                MessageBox.Show(
                    Window.GetWindow(this),
                    $"“{node.Text}”由第三方程序提供，暂时无法执行。\n原因：{ex.Message}",
                    "执简",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        // ---------- 菜单项树渲染 ----------
        private UIElement BuildMenuItem(ShellMenuItem node, ShellContextMenuBuilder? builder)
        {
            // Recursively turns a ShellMenuItem into a WPF element; the enabled state comes from
            // node.IsActive.
            if (node.Kind == ShellMenuItemKind.Separator)
            {
                return new Separator();
            }

            var item = new MenuItem
            {
                IsEnabled = node.IsActive,
            };

            var toolTip = node.HoverTip;

            // A ColorHex adds a 9-unit colored dot after the text; a value ColorConverter cannot
            // parse makes ConvertFromString throw.
            if (!string.IsNullOrEmpty(node.ColorHex))
            {
                var color = (Color)ColorConverter.ConvertFromString(node.ColorHex);
                var header = new StackPanel { Orientation = Orientation.Horizontal };
                header.Children.Add(new TextBlock { Text = node.Text, VerticalAlignment = VerticalAlignment.Center });
                header.Children.Add(new System.Windows.Shapes.Ellipse
                {
                    Width = 9,
                    Height = 9,
                    Margin = new Thickness(8, 0, 0, 0),
                    Fill = new SolidColorBrush(color),
                    VerticalAlignment = VerticalAlignment.Center,
                });
                item.Header = header;
            }
            else
            {
                item.Header = node.Text;
            }

            // The diagnostic tooltip also shows on disabled items. It appears after 300 ms, stays
            // up to 8 s, and is offset from the mouse.
            if (toolTip is not null)
            {
                item.ToolTip = new ToolTip
                {
                    Content = toolTip,
                    ContentTemplate = TryFindResource("MenuDiagnosticToolTipContent") as DataTemplate,
                    Style = TryFindResource("MenuDiagnosticToolTip") as Style,
                };
                ToolTipService.SetShowOnDisabled(item, true);
                ToolTipService.SetInitialShowDelay(item, 300);
                ToolTipService.SetShowDuration(item, 8000);
                ToolTipService.SetPlacement(item, PlacementMode.Mouse);
                ToolTipService.SetHorizontalOffset(item, 14);
                ToolTipService.SetVerticalOffset(item, 8);
            }

            // Shell items invoke through InvokeShellItem with the builder that produced this menu;
            // other items bind their command and parameter directly.
            if (node.Kind == ShellMenuItemKind.Shell)
            {
                item.Click += (_, _) => InvokeShellItem(builder, node);
            }
            else
            {
                item.Command = node.Command;
                item.CommandParameter = node.CommandParameter;
            }

            // A symbol takes precedence over a bitmap icon; both render at 16 units.
            if (node.Symbol is not null)
            {
                item.Icon = new Wpf.Ui.Controls.SymbolIcon { Symbol = node.Symbol.Value, FontSize = 16 };
            }
            else if (node.Icon is not null)
            {
                item.Icon = new Image
                {
                    Source = node.Icon,
                    Width = 16,
                    Height = 16,
                    Stretch = Stretch.Uniform,
                };
            }

            if (node.IsNativeLazySubMenu || node.IsManagedLazySubMenu)
            {
                // The collapsed placeholder gives the item a child, so WPF treats it as a submenu
                // header and raises SubmenuOpened. If a native expansion fails, expanded stays
                // false and the placeholder remains, so the next opening tries again.
                var placeholder = new Separator { Visibility = Visibility.Collapsed };
                item.Items.Add(placeholder);
                var expanded = false;
                item.SubmenuOpened += (_, _) =>
                {
                    // Children are built only on the first expansion. Later openings reuse them.
                    // A native node not yet expanded gets children only once the builder reports
                    // that it expanded the submenu; one expanded in an earlier menu (cache hit)
                    // already holds them.
                    if (expanded || (node.IsNativeLazySubMenu && !node.IsLazyExpanded && (builder is null || !builder.EnsureSubMenuExpanded(node))))
                    {
                        return;
                    }
                    expanded = true;
                    foreach (var child in node.Children)
                    {
                        item.Items.Add(BuildMenuItem(child, builder));
                    }
                    item.Items.Remove(placeholder);
                };
            }
            else if (node.HasChildren)
            {
                // Submenus that are not lazy are built in full right away.
                foreach (var child in node.Children)
                {
                    item.Items.Add(BuildMenuItem(child, builder));
                }
            }

            return item;
        }

        /// <summary>
        /// 去掉原生 Shell 项中的重复项（以去掉 &amp; 后的文本为键）；子菜单内同样去重。
        /// </summary>
        private static List<ShellMenuItem> DeduplicateNativeItems(List<ShellMenuItem> source)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<ShellMenuItem>(source.Count);
            foreach (var node in source)
            {
                // Shell 原生项按文本（去掉 &）去重
                if (node.Kind != ShellMenuItemKind.Separator)
                {
                    // Keys drop every '&' and trim spaces, so '&Open' and 'Open ' collide and the
                    // second is skipped. Only shell items with non-empty text are keyed;
                    // separators and custom items always pass.
                    var text = (node.Text ?? string.Empty).Replace("&", string.Empty).Trim();
                    var isSubMenu = node.HasChildren || node.IsNativeLazySubMenu;
                    if (node.Kind == ShellMenuItemKind.Shell && text.Length > 0)
                    {
                        // 叶子项与子菜单分属不同动作方向，同名不应互相覆盖（例如
                        // Bandizip「添加到」叶子项被同名子菜单吃掉后，叶子菜单项丢失）。
                        var key = isSubMenu ? text + "\u0001submenu" : text;
                        if (!seen.Add(key))
                        {
                            continue;
                        }
                    }
                }

                // 子菜单内同样去重
                if (node.Children.Count > 1)
                {
                    // Children are deduplicated recursively and replaced in place, so the node
                    // objects themselves change; for cached nodes this runs again on each hit and
                    // gives the same result.
                    var dedupedChildren = DeduplicateNativeItems(node.Children);
                    node.Children.Clear();
                    node.Children.AddRange(dedupedChildren);
                }

                result.Add(node);
            }

            return result;
        }

        /// <summary>
        /// 去除首尾、连续的分隔线——菜单不应以分隔线开始或结尾，
        /// 连续分隔线中只保留一条。
        /// </summary>
        private static List<ShellMenuItem> NormalizeSeparators(List<ShellMenuItem> source)
        {
            // Example: [sep, A, sep, sep, B, sep] becomes [A, sep, B].
            var result = new List<ShellMenuItem>();
            foreach (var item in source)
            {
                if (item.Kind == ShellMenuItemKind.Separator
                    && (result.Count == 0 || result[^1].Kind == ShellMenuItemKind.Separator))
                {
                    continue;
                }
                result.Add(item);
            }

            while (result.Count > 0 && result[^1].Kind == ShellMenuItemKind.Separator)
            {
                result.RemoveAt(result.Count - 1);
            }

            return result;
        }

        // ---------- 拖放 ----------
        private void UpdateDragOver(DragEventArgs e)
        {
            // Refuses data that carries no paths; otherwise it highlights a folder target and
            // shows move or copy as ShouldMove decides.
            var sources = ExtractPaths(e);
            if (sources.Count == 0)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            var destination = ResolveDestination(e);
            var isMove = ShouldMove(e, destination, sources);

            UpdateHighlight(e);
            e.Effects = isMove ? DragDropEffects.Move : DragDropEffects.Copy;
            e.Handled = true;
        }

        private List<string> ExtractPaths(DragEventArgs e)
        {
            var paths = new List<string>();
            var data = e.Data;

            // If the private format is present but is not a StringCollection, reading falls
            // through to FileDrop; data with neither yields an empty list.
            if (data.GetDataPresent(InternalDragFormat))
            {
                if (data.GetData(InternalDragFormat) is StringCollection internalList)
                {
                    paths.AddRange(internalList.Cast<string>());
                    return paths;
                }
            }

            if (data.GetDataPresent(DataFormats.FileDrop))
            {
                if (data.GetData(DataFormats.FileDrop) is string[] fileList)
                {
                    paths.AddRange(fileList);
                }
            }

            return paths;
        }

        private string ResolveDestination(DragEventArgs e)
        {
            // Returns an empty string when there is no view model or folder. A folder row under
            // the pointer is the destination; a file row or blank space means the current folder.
            if (DataContext is not BrowserViewModel vm || vm.CurrentPath is null)
            {
                return string.Empty;
            }

            var target = FindItemAt(e);
            if (target?.DataContext is FileSystemItem folder && folder.IsFolder)
            {
                return folder.FullPath;
            }

            return vm.CurrentPath;
        }

        private bool ShouldMove(DragEventArgs e, string destination, List<string> sources)
        {
            // Ctrl forces a copy and wins over Shift, which forces a move. Otherwise items move
            // when the first source and the destination share a path root, compared
            // case-insensitively: C:\a to C:\b moves, C:\a to D:\b copies. Only the first source
            // is checked.
            var forceCopy = (e.KeyStates & DragDropKeyStates.ControlKey) != 0;
            if (forceCopy)
            {
                return false;
            }
            var forceMove = (e.KeyStates & DragDropKeyStates.ShiftKey) != 0;
            if (forceMove)
            {
                return true;
            }

            var srcRoot = Path.GetPathRoot(sources.FirstOrDefault() ?? string.Empty);
            var dstRoot = Path.GetPathRoot(destination);
            return string.Equals(srcRoot, dstRoot, StringComparison.OrdinalIgnoreCase);
        }

        private void UpdateHighlight(DragEventArgs e)
        {
            var target = FindItemAt(e);
            var isFolderTarget = target?.DataContext is FileSystemItem folder && folder.IsFolder;

            // Nothing changes while the pointer stays on the same row; moving to another row
            // clears the old highlight, and only folder rows receive a new one.
            if (target == _lastHighlightedItem)
            {
                return;
            }

            ClearHighlight();

            if (target is not null && isFolderTarget)
            {
                Converters.DropTargetProperty.SetIsDropTarget(target, true);
                _lastHighlightedItem = target;
            }
        }

        private ListViewItem? FindItemAt(DragEventArgs e)
        {
            return FindItemAtPoint(e.GetPosition(FileList));
        }

        private ListViewItem? FindItemAtPoint(Point relative)
        {
            // Hit-tests at a point relative to the list and climbs to the enclosing ListViewItem;
            // blank space, the header or a scroll bar give null.
            var hit = VisualTreeHelper.HitTest(FileList, relative);
            var current = hit?.VisualHit;

            while (current is not null && current is not ListViewItem)
            {
                current = VisualTreeHelper.GetParent(current);
            }

            return current as ListViewItem;
        }

        private void ClearHighlight()
        {
            if (_lastHighlightedItem is not null)
            {
                Converters.DropTargetProperty.SetIsDropTarget(_lastHighlightedItem, false);
                _lastHighlightedItem = null;
            }
        }

        private static bool IsOverHeader(RoutedEventArgs e)
        {
            // Walks from the original source up the visual tree looking for a column header.
            if (e.OriginalSource is DependencyObject dep)
            {
                for (DependencyObject? current = dep; current is not null; current = VisualTreeHelper.GetParent(current))
                {
                    if (current is GridViewColumnHeader)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 按下起点落在滚动条上（滑块/轨道/上下箭头）时返回 true。
        /// 该起点需交还系统处理：既不改变选区，也不启用拖动门控。
        /// </summary>
        private static bool IsOverScrollBar(RoutedEventArgs e)
        {
            if (e.OriginalSource is DependencyObject dep)
            {
                for (DependencyObject? current = dep;
                     current is not null;
                     current = VisualTreeHelper.GetParent(current))
                {
                    if (current is ScrollBar)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
