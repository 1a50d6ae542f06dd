/*
 * Code-behind for the main file-browsing window. The constructor connects the workspace, sidebar
 * and task-bar view models to the XAML parts, loads the last session if the storage settings allow
 * it, and builds the title-bar header and a rotating quote display. Once the window handle exists,
 * OnSourceInitialized sets the native backdrop, the blur surface layers and the saved geometry. It
 * then hooks the window procedure so that device changes trigger a debounced drive-list refresh,
 * and OnLoaded afterwards applies the theme and restores the tabs. Keyboard and mouse handlers
 * send Quick Look, tab and file commands to the active tab. On closing, the hooks are released,
 * other windows are closed and the session, including the window bounds, is saved.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Extensions.DependencyInjection;
using DalmeTia.App.Controls;
using DalmeTia.App.Services;
using DalmeTia.App.Services.Background;
using DalmeTia.App.Services.Blur;
using DalmeTia.App.Services.Preview;
using DalmeTia.App.Services.Shell;
using DalmeTia.App.Services.Theming;
using DalmeTia.App.ViewModels;
using DalmeTia.Infrastructure.Services.Storage;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using NativeBackdrop = DalmeTia.Infrastructure.Native.BlurGlassBackdrop;
using Grid = System.Windows.Controls.Grid;
using Image = System.Windows.Controls.Image;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;
using PasswordBox = System.Windows.Controls.PasswordBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ListView = System.Windows.Controls.ListView;
using ListViewItem = System.Windows.Controls.ListViewItem;
using TreeViewItem = System.Windows.Controls.TreeViewItem;
using MenuItem = System.Windows.Controls.MenuItem;

namespace DalmeTia.App.Views;

public partial class MainWindow : FluentWindow
{
    private readonly IThemeService _themeService;
    private readonly ISessionService _sessionService;
    private readonly IQuickLookService _quickLook;
    private readonly IBlurGlassService _blurGlass;
    private readonly IParticleBackgroundService _backgroundService;
    /// <summary>
    /// Kept so that device-change notifications can ask the sidebar to reload its drive list.
    /// </summary>
    private readonly SidebarViewModel _sidebar;
    /// <summary>
    /// Set in the constructor. It is null when restoring is turned off or when Load returns null.
    /// OnSourceInitialized reads it for window geometry and OnLoaded reads it for the theme key and
    /// tabs.
    /// </summary>
    private SessionState? _restoredSession;
    private HwndSource? _windowSource;
    /// <summary>
    /// Created lazily by ScheduleDriveRefresh and then reused. _isDriveRefreshing stops two
    /// refreshes from overlapping.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _driveRefreshTimer;
    private bool _isDriveRefreshing;
    private TextDissolveLayer? _dissolveLayer;
    private TextBlock? _quoteText;
    /// <summary>
    /// Mirrors the text on screen so that the next pick can exclude it and the dissolve animation
    /// can redraw it.
    /// </summary>
    private string _currentQuote = string.Empty;
    private System.Windows.Threading.DispatcherTimer? _quoteTimer;
    private readonly IQuoteService _quoteService;
    /// <summary>
    /// Win32 WM_DEVICECHANGE and the wParam event codes that WndProc reacts to.
    /// </summary>
    private const int WmDeviceChange = 0x0219;
    private const int DbtDeviceArrival = 0x8000;
    private const int DbtDeviceRemoveComplete = 0x8004;
    private const int DbtDevNodesChanged = 0x0007;

    /// <summary>按键物理探测用的虚拟键码：Shift / Ctrl / Alt。</summary>
    private const int VkShift = 0x10;
    private const int VkControl = 0x11;
    private const int VkMenu = 0x12;

    /// <summary>
    /// Reads the live key state instead of WPF's input state. Used to cross-check modifier keys in
    /// the shortcut handler.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    public MainWindow(
        WorkspaceViewModel workspace,
        SidebarViewModel sidebar,
        TaskBarViewModel taskBar,
        IThemeService themeService,
        ISessionService sessionService,
        IQuickLookService quickLook,
        IBlurGlassService blurGlass,
        IParticleBackgroundService backgroundService,
        ParticleBackgroundLayer particleLayer,
        IQuoteService quoteService)
    {
        // Must run first, because every named XAML element used below (ParticleHost, QuoteHost,
        // the columns) only exists after it.
        InitializeComponent();
        _themeService = themeService;
        _sessionService = sessionService;
        _quickLook = quickLook;
        _blurGlass = blurGlass;
        _backgroundService = backgroundService;
        _quoteService = quoteService;
        _sidebar = sidebar;
        // 粒子层覆盖全部三行
        Grid.SetRowSpan(particleLayer, 3);
        ParticleHost.Children.Add(particleLayer);
        // 启动恢复偏好
        var storage = App.Services?.GetService<DalmeTia.App.Services.Storage.IStorageManager>();
        var shouldRestore = storage is null || storage.RestoreLastSession;
        // Loaded here instead of in OnLoaded because OnSourceInitialized, which runs earlier,
        // already needs the saved window geometry.
        _restoredSession = shouldRestore ? _sessionService.Load() : null;

        DataContext = workspace;
        Sidebar.DataContext = sidebar;
        TaskBar.DataContext = taskBar;
        LeftPaneView.DataContext = workspace.LeftPane;
        RightPaneView.DataContext = workspace.RightPane;

        // 标题栏图标与标题
        try
        {
            // The .ico is decoded twice: once as the window icon, and once to pick its widest
            // frame for the 22×22 title-bar image. That frame is frozen before use.
            var iconUri = new Uri("pack://application:,,,/assets/dalmetia.ico", UriKind.Absolute);
            Icon = BitmapFrame.Create(iconUri);
            var picked = BitmapDecoder.Create(iconUri, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames
                .OrderByDescending(f => f.PixelWidth)
                .First();
            picked.Freeze();
            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(6, 6, 0, 0)
            };
            var image = new Image
            {
                Source = picked,
                Width = 22,
                Height = 22,
                SnapsToDevicePixels = true,
                VerticalAlignment = VerticalAlignment.Center
            };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            var titleText = new TextBlock
            {
                Text = "执简",
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };
            // A resource reference rather than a fixed brush, so the title color follows later
            // theme switches.
            titleText.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
            header.Children.Add(image);
            header.Children.Add(titleText);
            AppTitleBar.Header = header;
            Serilog.Log.Information("窗口图标加载成功，Icon 为空? {IsNull}", Icon == null);
        }
        catch (Exception ex)
        {
            // A failure here only loses the icon and custom header; the window still opens.
            Serilog.Log.Error(ex, "图标设置失败");
        }

        // The first quote is requested with null as the excluded value. Later picks pass the
        // current text so the same quote is not shown twice in a row.
        _quoteText = new TextBlock
        {
            Text = _quoteService.GetRandomExcept(null),
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        _quoteText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
        _currentQuote = _quoteText.Text;
        QuoteHost.Children.Add(_quoteText);

        // Added after the text block, so it is drawn above it in the same host. Its
        // DissolveCompleted event drives the swap to the next quote.
        _dissolveLayer = new TextDissolveLayer();
        _dissolveLayer.DissolveCompleted += OnDissolveCompleted;
        QuoteHost.Children.Add(_dissolveLayer);

        // The timer acts as a one-shot per cycle: OnQuoteTick stops it, and it restarts only after
        // the new quote is in place. A long animation therefore never overlaps the next tick.
        _quoteTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(_quoteService.RefreshIntervalSeconds)
        };
        _quoteTimer.Tick += OnQuoteTick;
        _quoteTimer.Start();
        // Unsubscribed again in OnClosing.
        _quoteService.RefreshIntervalChanged += OnQuoteRefreshIntervalChanged;

        // Both navigation sources go to whichever pane is active at the moment of the request.
        // Nothing happens if that pane has no active tab.
        sidebar.NavigationRequested += path => workspace.ActivePane.ActiveTab?.NavigateCommand.Execute(path);
        taskBar.NavigationRequested += path => workspace.ActivePane.ActiveTab?.NavigateCommand.Execute(path);
        // The window starts single-pane: the right column has zero star width until IsDualPane
        // becomes true.
        RightColumn.Width = new System.Windows.GridLength(0, System.Windows.GridUnitType.Star);
        workspace.PropertyChanged += OnWorkspacePropertyChanged;
        // Both key handlers run on the same preview event in subscription order. The Space/Quick
        // Look handler marks Space handled when it acts, and the shortcut handler skips handled
        // keys.
        PreviewKeyDown += OnPreviewKeyDown;
        PreviewKeyDown += OnGlobalShortcutKeyDown;
        PreviewMouseDown += OnWindowPreviewMouseDown;
        _quickLook.StepRequested += OnQuickLookStep;
        Loaded += OnLoaded;
        // 窗口从后台切回前台时，对当前活动标签做一次刷新
        Activated += OnActivated;
    }

    /// <summary>
    /// Runs once, after the window handle exists: applies the saved theme (it sets the native
    /// backdrop) and restores both panes from the loaded session, or opens one default tab in each.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribes first so that later Loaded events do nothing.
        Loaded -= OnLoaded;
        try
        {
            // Falls back to the "polar-day" theme key when there is no session or no saved key.
            _themeService.Initialize(this, _restoredSession?.ThemeKey ?? "polar-day");
            if (DataContext is WorkspaceViewModel workspace)
            {
                await workspace.RestoreAsync(_restoredSession);
            }
        }
        catch (Exception ex)
        {
            // Logged and swallowed. In an async void method an escaping exception would otherwise
            // be rethrown on the dispatcher.
            Serilog.Log.Error(ex, "[启动] 恢复会话失败");
        }
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The backdrop first follows the OS light/dark setting with no system backdrop type. The
        // saved theme is applied later in OnLoaded.
        var dark = ApplicationThemeManager.GetSystemTheme() == SystemTheme.Dark;
        NativeBackdrop.Apply(this, dark, WindowBackdropType.None);
        // Registers the window, subscribes, and then calls ApplyBlurSurface once to set the
        // initial layers. Later StateChanged and ThemeChanged events reapply them.
        _blurGlass.Register(this);
        _blurGlass.StateChanged += ApplyBlurSurface;
        _backgroundService.ThemeChanged += ApplyBlurSurface;
        ApplyBlurSurface();
        // Applies the saved sidebar width, size and position now that the window has a handle,
        // before OnLoaded runs.
        ApplyWindowGeometry(_restoredSession);
        // WPF has no event for WM_DEVICECHANGE, so the raw window procedure is hooked to see it.
        _windowSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
        _windowSource?.AddHook(WndProc);
    }

    /// <summary>
    /// Only device-change messages are inspected. handled is never set and zero is always returned,
    /// so every message still gets default processing.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != WmDeviceChange) return IntPtr.Zero;
        var wp = wParam.ToInt32();
        if (wp == DbtDevNodesChanged || wp == DbtDeviceArrival || wp == DbtDeviceRemoveComplete)
            ScheduleDriveRefresh();
        return IntPtr.Zero;
    }

    /// <summary>
    /// Debounce: each device message restarts a 700 ms countdown. For example, three arrival or
    /// removal messages within 200 ms produce a single refresh 700 ms after the last one.
    /// </summary>
    private void ScheduleDriveRefresh()
    {
        if (_driveRefreshTimer is null)
        {
            // Background priority keeps the tick behind input and rendering work on the UI
            // dispatcher.
            _driveRefreshTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, Dispatcher);
            _driveRefreshTimer.Tick += OnDriveRefreshTimerTick;
        }
        _driveRefreshTimer.Stop();
        _driveRefreshTimer.Interval = TimeSpan.FromMilliseconds(700);
        _driveRefreshTimer.Start();
    }

    /// <summary>
    /// Stopped on entry so the timer fires once per schedule. If a refresh is still running, the
    /// tick reschedules itself instead of starting a second one, so a change that arrived
    /// mid-refresh is still picked up afterwards.
    /// </summary>
    private async void OnDriveRefreshTimerTick(object? sender, EventArgs e)
    {
        _driveRefreshTimer?.Stop();
        if (_isDriveRefreshing)
        {
            ScheduleDriveRefresh();
            return;
        }

        _isDriveRefreshing = true;
        try
        {
            // The classifier cache is cleared before the sidebar reloads its drives.
            DrivePathClassifier.ClearCache();
            await _sidebar.RefreshDrivesAsync();
            Serilog.Log.Information("[驱动器] 设备变化后已刷新列表");
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[驱动器] 设备变化后刷新失败");
        }
        finally
        {
            // Reset in finally so that a failed refresh does not block later ones.
            _isDriveRefreshing = false;
        }
    }

    /// <summary>
    /// Picks one of three surface setups from the effective blur engine. Imitation paints a
    /// theme-based tint, a top highlight and noise. External leaves the shell transparent for the
    /// native glass. Any other engine uses the normal theme background. In every branch WholeTint,
    /// ChromeTint, SidebarTint and ContentShield end up collapsed.
    /// </summary>
    private void ApplyBlurSurface()
    {
        var engine = _blurGlass.EffectiveEngine;
        var external = engine == BlurEngine.External;
        var imitation = engine == BlurEngine.Imitation;
        // The base color comes from the current theme resource so that the imitation tint matches
        // it.
        var theme = ReadThemeColor();

        NoiseLayer.Visibility = imitation ? Visibility.Visible : Visibility.Collapsed;
        if (imitation)
        {
            NoiseLayer.Background = BlurSurface.NoiseBrush;
            // Only the imitation engine shows the noise layer, and its opacity scales with the
            // tint strength.
            NoiseLayer.Opacity = BlurSurface.NoiseOpacityFor(_blurGlass.TintStrength);
        }

        if (imitation)
        {
            // 整窗底色随主题变化，叠加顶部柔光仿磨砂
            RootGrid.Background = BlurSurface.CreateImitationTint(theme, _blurGlass.TintStrength);
            TopHighlight.Background = BlurSurface.CreateTopHighlight(theme, _blurGlass.TintStrength);
            TopHighlight.Visibility = Visibility.Visible;
            WholeTint.Visibility = Visibility.Collapsed;
            ChromeTint.Visibility = Visibility.Collapsed;
            SidebarTint.Visibility = Visibility.Collapsed;
            ContentShield.Visibility = Visibility.Collapsed;
            return;
        }

        if (external)
        {
            // 外部玻璃：整窗壳体透明，内层不再叠加 Tint
            RootGrid.Background = System.Windows.Media.Brushes.Transparent;
            WholeTint.Visibility = Visibility.Collapsed;
            ChromeTint.Visibility = Visibility.Collapsed;
            SidebarTint.Visibility = Visibility.Collapsed;
            ContentShield.Visibility = Visibility.Collapsed;
            TopHighlight.Visibility = Visibility.Collapsed;
            return;
        }

        // A resource reference, so the background follows later theme changes. It also replaces
        // any brush left by the imitation or external branches.
        RootGrid.SetResourceReference(System.Windows.Controls.Panel.BackgroundProperty, "ApplicationBackgroundBrush");
        WholeTint.Visibility = Visibility.Collapsed;
        ChromeTint.Visibility = Visibility.Collapsed;
        SidebarTint.Visibility = Visibility.Collapsed;
        ContentShield.Visibility = Visibility.Collapsed;
        TopHighlight.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Falls back to dark gray (32, 32, 32) when the application resource is missing or is not a
    /// solid brush.
    /// </summary>
    private static Color ReadThemeColor()
    {
        if (System.Windows.Application.Current?.TryFindResource("ApplicationBackgroundBrush") is SolidColorBrush brush)
            return brush.Color;
        // 暗底兜底
        return Color.FromRgb(32, 32, 32);
    }

    /// <summary>
    /// Releases the drive timer, window hook and quote subscription before the base call. Secondary
    /// windows are closed and the session is saved afterwards, while the window bounds and
    /// DataContext can still be read.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        _driveRefreshTimer?.Stop();
        _driveRefreshTimer = null;
        _windowSource?.RemoveHook(WndProc);
        _windowSource = null;
        _quoteService.RefreshIntervalChanged -= OnQuoteRefreshIntervalChanged;
        base.OnClosing(e);
        CloseSecondaryWindows();
        SaveCurrentSession();
    }

    private void CloseSecondaryWindows()
    {
        // Copied with ToList before closing, because closing a window changes Application.Windows
        // during the loop. Each failure is logged and the loop continues.
        foreach (var ownedWindow in System.Windows.Application.Current.Windows.Cast<Window>().Where(w => !ReferenceEquals(w, this)).ToList())
        {
            try
            {
                ownedWindow.Close();
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "[窗口] 关闭二级窗口失败：{Title}", ownedWindow.Title);
            }
        }
    }

    private void OnWorkspacePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Reacts only to IsDualPane. Dual mode gives both columns equal star widths; single mode
        // drops the right column to zero star.
        if (e.PropertyName != nameof(WorkspaceViewModel.IsDualPane)) return;
        if (DataContext is not WorkspaceViewModel workspace) return;
        if (workspace.IsDualPane)
        {
            LeftColumn.Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
            RightColumn.Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
        }
        else
        {
            LeftColumn.Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
            RightColumn.Width = new System.Windows.GridLength(0, System.Windows.GridUnitType.Star);
        }
    }

    /// <summary>
    /// Space toggles Quick Look only while focus is in the file list. A second Space closes an open
    /// preview; otherwise the first selected item of the active tab is shown. Handled is set before
    /// the await so that the key does not also reach the list or the shortcut handler.
    /// </summary>
    private async void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Space || !IsFileListFocused()) return;
        if (_quickLook.IsOpen)
        {
            e.Handled = true;
            _quickLook.Hide();
            return;
        }
        if (DataContext is not WorkspaceViewModel workspace) return;
        var browser = workspace.ActivePane.ActiveTab;
        var item = browser?.SelectedItems.FirstOrDefault();
        if (item is null) return;
        e.Handled = true;
        await _quickLook.ShowAsync(item.FullPath);
    }

    /// <summary>
    /// Walks upward from the focused element. A ListView or ListViewItem ancestor means the list
    /// has focus. Meeting a button, text box, password box, combo box, tree item, menu item or
    /// scroll bar first means it does not. No focus at all, or focus on the window itself, counts
    /// as the file list.
    /// </summary>
    private bool IsFileListFocused()
    {
        var focused = System.Windows.Input.Keyboard.FocusedElement as DependencyObject;
        if (focused is null || ReferenceEquals(focused, this)) return true;

        for (var current = focused; current is not null; current = GetInputParent(current))
        {
            if (current is ListView or ListViewItem)
                return true;
            if (current is System.Windows.Controls.Primitives.ButtonBase or TextBox or PasswordBox or ComboBox
                or TreeViewItem or MenuItem or System.Windows.Controls.Primitives.ScrollBar)
                return false;
        }

        // Reaching the root without meeting either kind of control counts as not focused.
        return false;
    }

    /// <summary>沿视觉树优先、逻辑树兜底向上走。</summary>
    private static DependencyObject? GetInputParent(DependencyObject node)
    {
        // Content elements such as text runs are not Visuals, so they go through the logical tree.
        // A Visual with no visual parent also falls back to its logical parent.
        if (node is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
            && System.Windows.Media.VisualTreeHelper.GetParent(node) is { } visualParent)
            return visualParent;
        return System.Windows.LogicalTreeHelper.GetParent(node);
    }

    private void OnWindowPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Mouse side buttons: XButton1 goes back and XButton2 goes forward in the active tab. The
        // click is marked handled only when an active tab exists.
        if (e.ChangedButton != MouseButton.XButton1 && e.ChangedButton != MouseButton.XButton2) return;
        if (DataContext is not WorkspaceViewModel workspace) return;
        var browser = GetActiveBrowser(workspace);
        if (browser is null) return;

        if (e.ChangedButton == MouseButton.XButton1)
        {
            browser.GoBackCommand.Execute(null);
        }
        else
        {
            browser.GoForwardCommand.Execute(null);
        }
        e.Handled = true;
    }

    /// <summary>
    /// Raised by Quick Look to move the preview. It acts only when exactly one item is selected and
    /// delta is non-zero. The selection moves by delta, and the preview reloads if exactly one item
    /// is still selected afterwards.
    /// </summary>
    private async void OnQuickLookStep(int delta)
    {
        if (DataContext is not WorkspaceViewModel workspace) return;
        var browser = GetActiveBrowser(workspace);
        if (browser is null || browser.SelectedItems.Count != 1 || delta == 0) return;
        browser.StepSelection(delta);
        if (browser.SelectedItems.Count == 1)
            await _quickLook.ShowAsync(browser.SelectedItems[0].FullPath);
    }

    private void OnGlobalShortcutKeyDown(object sender, KeyEventArgs e)
    {
        // Logs every key with both the WPF modifier state and the physical modifier state, so the
        // two sources can be compared.
        Serilog.Log.Debug("[按键] key={Key} sys={SysKey} mods={Mods} phys(Ctrl/Alt/Shift)={PCtrl}/{PAlt}/{PShift} focus={Focus} handled={Handled}",
            e.Key, e.SystemKey, Keyboard.Modifiers, IsKeyDownPhysically(VkControl), IsKeyDownPhysically(VkMenu), IsKeyDownPhysically(VkShift),
            Keyboard.FocusedElement?.GetType().Name, e.Handled);
        if (e.Handled || DataContext is not WorkspaceViewModel workspace) return;
        // Skips keys taken by an input method editor and keys typed into editing controls, so that
        // Ctrl+C, Delete and the like keep their text behavior there.
        if (e.Key == Key.ImeProcessed) return;
        if (Keyboard.FocusedElement is TextBox or PasswordBox or ComboBox) return;

        var browser = GetActiveBrowser(workspace);
        if (browser is null) return;
        // Tab commands use the same pane as GetActiveBrowser: the active pane in dual mode,
        // otherwise the left pane.
        var activePane = workspace.IsDualPane ? workspace.ActivePane : workspace.LeftPane;
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey. Unwrapping it
        // lets Alt+Left and the other Alt shortcuts match.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        // 修饰键同时看 Keyboard.Modifiers 与 GetAsyncKeyState 物理状态
        var m = Keyboard.Modifiers;
        // A modifier counts as held if either source reports it. For example, Ctrl is accepted
        // when Keyboard.Modifiers misses it but GetAsyncKeyState shows it down.
        var ctrl = (m & ModifierKeys.Control) == ModifierKeys.Control || IsKeyDownPhysically(VkControl);
        var alt = (m & ModifierKeys.Alt) == ModifierKeys.Alt || IsKeyDownPhysically(VkMenu);
        var shift = (m & ModifierKeys.Shift) == ModifierKeys.Shift || IsKeyDownPhysically(VkShift);

        // Checks run in order and the first match returns. Ctrl+Shift+Tab goes to the previous tab
        // here. Because the Ctrl+C/X/V checks come first, Ctrl+Shift+C still copies.
        if (ctrl && key == Key.Tab)
        {
            (shift ? activePane.PreviousTabCommand : activePane.NextTabCommand).Execute(null);
            e.Handled = true;
            return;
        }
        if (ctrl && key == Key.T)
        {
            activePane.NewTabCommand.Execute(null);
            e.Handled = true;
            return;
        }
        if (ctrl && key == Key.W)
        {
            // Passes the pane's current tab item as the tab to close.
            activePane.CloseTabCommand.Execute(activePane.ActiveTabItem);
            e.Handled = true;
            return;
        }
        if (ctrl && key == Key.A)
        {
            browser.SelectAllCommand.Execute(null);
            e.Handled = true;
            return;
        }
        if (ctrl && key == Key.C)
        {
            browser.CopyCommand.Execute(null);
            e.Handled = true;
            return;
        }
        if (ctrl && key == Key.X)
        {
            browser.CutCommand.Execute(null);
            e.Handled = true;
            return;
        }
        if (ctrl && key == Key.V)
        {
            browser.PasteCommand.Execute(null);
            e.Handled = true;
            return;
        }
        if (ctrl && key == Key.Z)
        {
            browser.UndoDeleteCommand.Execute(null);
            e.Handled = true;
            return;
        }
        // N needs both Ctrl and Shift; Ctrl+N alone falls through unhandled.
        if (ctrl && shift && key == Key.N)
        {
            browser.NewFolderCommand.Execute(null);
            e.Handled = true;
            return;
        }
        if (alt && key == Key.Left)
        {
            browser.GoBackCommand.Execute(null);
            e.Handled = true;
            return;
        }
        if (alt && key == Key.Right)
        {
            browser.GoForwardCommand.Execute(null);
            e.Handled = true;
            return;
        }
        if (alt && key == Key.Up)
        {
            browser.GoUpCommand.Execute(null);
            e.Handled = true;
            return;
        }
        // Alt+D and Ctrl+L both start path editing.
        if (alt && key == Key.D)
        {
            browser.EditPathCommand.Execute(null);
            e.Handled = true;
            return;
        }
        if (ctrl && key == Key.L)
        {
            browser.EditPathCommand.Execute(null);
            e.Handled = true;
            return;
        }
        if (alt && key == Key.Enter)
        {
            browser.PropertiesCommand.Execute(null);
            e.Handled = true;
            return;
        }
        // Tested before plain Delete, so Shift+Delete without Ctrl or Alt runs the permanent
        // delete and never reaches DeleteCommand.
        if (!ctrl && !alt && shift && key == Key.Delete)
        {
            browser.DeletePermanentlyCommand.Execute(null);
            e.Handled = true;
            return;
        }
        if (!ctrl && !alt && key == Key.Delete)
        {
            browser.DeleteCommand.Execute(null);
            e.Handled = true;
            return;
        }
        // F2 and F5 ignore Shift, unlike Backspace and Enter below.
        if (!ctrl && !alt && key == Key.F2)
        {
            browser.RenameCommand.Execute(null);
            e.Handled = true;
            return;
        }
        if (!ctrl && !alt && key == Key.F5)
        {
            browser.RefreshCommand.Execute(null);
            e.Handled = true;
            return;
        }
        // Backspace and Enter act only while the file list has focus, so they keep their usual
        // meaning in buttons, the tree and other controls.
        if (!ctrl && !alt && !shift && key == Key.Back && IsFileListFocused())
        {
            browser.GoBackCommand.Execute(null);
            e.Handled = true;
            return;
        }
        if (!ctrl && !alt && !shift && (key == Key.Enter || key == Key.Return) && IsFileListFocused())
        {
            browser.OpenSelectionCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>异步物理按键探测：最高位（0x8000）置位表示当前物理按下。</summary>
    private static bool IsKeyDownPhysically(int virtualKey) => (GetAsyncKeyState(virtualKey) & 0x8000) != 0;

    /// <summary>
    /// In single-pane mode this is always the left pane, whichever pane was last active.
    /// </summary>
    private static BrowserViewModel? GetActiveBrowser(WorkspaceViewModel ws)
        => (ws.IsDualPane ? ws.ActivePane : ws.LeftPane).ActiveTab;

    /// <summary>
    /// Runs on every activation. It drops the shell-extension cache and lets the active tab refresh
    /// if RefreshIfStaleAsync decides to. Failures are logged only at debug level.
    /// </summary>
    private async void OnActivated(object? sender, EventArgs e)
    {
        try
        {
            // 激活时丢弃外壳扩展缓存
            ShellExtensionInventory.InvalidateCache();
            // 对当前活动标签按需刷新
            if (DataContext is not WorkspaceViewModel ws) return;
            var active = GetActiveBrowser(ws);
            if (active is null) return;
            await active.RefreshIfStaleAsync();
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "[激活] 兜底刷新失败");
        }
    }

    private void OnQuoteRefreshIntervalChanged(object? sender, EventArgs e)
    {
        if (_quoteTimer is null) return;
        // Applies the new interval to the timer. OnDissolveCompleted also rereads it, so a change
        // made during a dissolve is not lost.
        _quoteTimer.Interval = TimeSpan.FromSeconds(_quoteService.RefreshIntervalSeconds);
    }

    /// <summary>
    /// Stops the timer first so that a tick cannot re-enter during a dissolve. With animations off,
    /// the next quote is swapped in directly and the timer restarts. Otherwise the text is hidden,
    /// keeping its layout space, and the layer dissolves the old text at the same font size and
    /// color. OnDissolveCompleted then restarts the timer.
    /// </summary>
    private void OnQuoteTick(object? sender, EventArgs e)
    {
        _quoteTimer?.Stop();
        if (_dissolveLayer is null || _quoteText is null || _dissolveLayer.IsAnimating) return;
        if (!_backgroundService.IsAnimationEnabled)
        {
            // 动画关闭时静默切换
            var next = _quoteService.GetRandomExcept(_currentQuote);
            _currentQuote = next;
            _quoteText.Text = next;
            _quoteText.Visibility = Visibility.Visible;
            _quoteTimer?.Start();
            return;
        }
        var color = GetQuoteColor();
        _quoteText.Visibility = Visibility.Hidden;
        _dissolveLayer.BeginDissolve(_currentQuote, _quoteText.FontSize, color);
    }

    private void OnDissolveCompleted(object? sender, EventArgs e)
    {
        if (_quoteText is null) return;
        // Picks a quote different from the current one and fades it in from opacity 0 to 1 over
        // 0.6 s.
        var next = _quoteService.GetRandomExcept(_currentQuote);
        _currentQuote = next;
        _quoteText.Text = next;
        _quoteText.Opacity = 0;
        _quoteText.Visibility = Visibility.Visible;
        var fadeIn = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.6))
        {
            FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd
        };
        fadeIn.Completed += (_, _) => _quoteText.Opacity = 1;
        _quoteText.BeginAnimation(UIElement.OpacityProperty, fadeIn);
        if (_quoteTimer is not null)
        {
            // The interval is reread in case it changed while the animation ran.
            _quoteTimer.Interval = TimeSpan.FromSeconds(_quoteService.RefreshIntervalSeconds);
            _quoteTimer.Start();
        }
    }

    /// <summary>
    /// Returns black when the text block is missing or its foreground is not a solid brush.
    /// </summary>
    private Color GetQuoteColor()
    {
        var brush = _quoteText?.Foreground as SolidColorBrush;
        return brush?.Color ?? Colors.Black;
    }

    /// <summary>
    /// Nothing is applied without a session. The sidebar width is used only if it is at least the
    /// column's MinWidth, and it is clamped to MaxWidth: with MaxWidth 400, a saved 900 becomes
    /// 400. The size is used only if both dimensions meet the window minimums. The position is used
    /// only if IsLocationVisible accepts it; otherwise Left and Top stay unchanged.
    /// </summary>
    private void ApplyWindowGeometry(SessionState? session)
    {
        if (session is null) return;

        if (session.SidebarWidth >= SidebarColumn.MinWidth)
        {
            var width = Math.Min(session.SidebarWidth, SidebarColumn.MaxWidth);
            SidebarColumn.Width = new System.Windows.GridLength(width);
        }

        if (session.WindowWidth >= MinWidth && session.WindowHeight >= MinHeight)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Width = session.WindowWidth;
            Height = session.WindowHeight;
            if (IsLocationVisible(session.WindowLeft, session.WindowTop, session.WindowWidth))
            {
                Left = session.WindowLeft;
                Top = session.WindowTop;
            }
        }

    }

    /// <summary>
    /// Starts from the view model's tab state, then adds the sidebar width, the current theme key
    /// and the window bounds. When the window is maximized or minimized, RestoreBounds is saved
    /// instead, so the next launch gets the normal-size rectangle. Errors are logged, not thrown,
    /// so closing goes on.
    /// </summary>
    private void SaveCurrentSession()
    {
        if (DataContext is not WorkspaceViewModel workspace) return;

        try
        {
            var session = workspace.CaptureSession();
            session.SidebarWidth = SidebarColumn.ActualWidth;
            session.ThemeKey = ThemeDefinition.From(_themeService.CurrentTheme).Key;

            var bounds = WindowState == WindowState.Normal
                ? new System.Windows.Rect(Left, Top, Width, Height)
                : RestoreBounds;
            session.WindowLeft = bounds.Left;
            session.WindowTop = bounds.Top;
            session.WindowWidth = bounds.Width;
            session.WindowHeight = bounds.Height;

            _sessionService.Save(session);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "保存会话失败");
        }
    }

    /// <summary>简单判断窗口位置是否至少占据了一个屏幕的足够区域（防止多显示器切换后窗口完全不可见）。</summary>
    private static bool IsLocationVisible(double left, double top, double width)
    {
        var vsLeft = System.Windows.SystemParameters.VirtualScreenLeft;
        var vsTop = System.Windows.SystemParameters.VirtualScreenTop;
        var vsRight = vsLeft + System.Windows.SystemParameters.VirtualScreenWidth;
        var vsBottom = vsTop + System.Windows.SystemParameters.VirtualScreenHeight;
        var right = left + width;
        var bottom = top + 40; // 标题栏高度
        // Requires the 40-unit title strip to overlap the virtual screen with at least 120 units
        // to spare horizontally. On a 0 to 1920 desktop, left = 1850 fails because it is not below
        // 1800, while left = 1700 passes. A window with top below −40 also fails. Only the
        // bounding virtual-screen rectangle is checked, not individual monitors.
        return left < vsRight - 120 && right > vsLeft + 120 && top < vsBottom - 40 && bottom > vsTop;
    }
}
