/*
 * Backs the settings screen by copying every option from storage and the injected services into
 * observable properties, then writing each change back as the user edits it. Refresh fills all
 * properties with _isLoading raised, so the generated On…Changed hooks, which all check that flag,
 * ignore values that are only being loaded. Most hooks save a whole group through one Persist
 * method and then refresh the active browser tab. The copy-engine, blur, auto-start and elevation
 * switches have their own handlers that keep related switches in step or confirm with the user
 * first. Commands cover quotes, the two caches, the startup path and a full reset, and the nested
 * option types feed the lists and the About page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using Serilog.Events;
using DalmeTia.App.Enums;
using DalmeTia.App.Services;
using DalmeTia.App.Services.Background;
using DalmeTia.App.Services.Blur;
using DalmeTia.App.Services.Shell;
using DalmeTia.App.Services.Storage;
using DalmeTia.App.Services.SystemRegistration;
using DalmeTia.App.Services.Theming;
using DalmeTia.App.Services.Thumbnail;
using DalmeTia.Core.Abstractions.FolderSize;
using DalmeTia.Core.Abstractions.Search;
using DalmeTia.Core.Enums;

namespace DalmeTia.App.ViewModels;

/// <summary>设置项目的 ViewModel。</summary>
public partial class SettingsViewModel : ObservableObject
{
    private readonly IServiceProvider _services;
    private readonly IStorageManager _storage;
    private readonly IThemeService _themes;
    private readonly IDialogService _dialogs;
    private readonly IBlurGlassService _blurGlass;
    private readonly IQuoteService _quoteService;
    private readonly IParticleBackgroundService _particleService;
    /// <summary>
    /// Created here rather than injected; AutoStartPath and the auto-start switch both read through
    /// this instance.
    /// </summary>
    private readonly AutoStartService _autoStart = new();
    private readonly ElevationService _elevation = new();
    /// <summary>
    /// While true, every change hook returns at once, so assigning a property only updates the UI
    /// and saves nothing. Refresh sets it, and so do the switch resyncs in
    /// OnCopyEngineSwitchChanged and SynchronizeBlurSwitches.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// Set while ApplyAutoStartAsync is running. The method resets IsAutoStartEnabled in its
    /// finally block before clearing this flag, so that reset does not start a second apply.
    /// </summary>
    private bool _applyingAutoStart;
    /// <summary>
    /// Same guard for ApplyElevationAsync, whose rollbacks of IsRunAsAdministrator would otherwise
    /// start another elevation attempt.
    /// </summary>
    private bool _applyingElevation;

    /// <summary>可选的主题定义列表。</summary>
    public IReadOnlyList<ThemeDefinition> Themes => ThemeDefinition.All;

    /// <summary>导航栏的设置分区项（顺序：常规外观 / 示图预览 / 软件动效 / 缓存管理 / 高级功能 / 关于软件）。</summary>
    public IReadOnlyList<SettingsNavItem> NavItems { get; } =
    [
        new(SettingsPage.Appearance, "常规外观"),
        new(SettingsPage.View, "示图预览"),
        new(SettingsPage.Interaction, "软件动效"),
        new(SettingsPage.Storage, "缓存管理"),
        new(SettingsPage.Advanced, "高级功能"),
        new(SettingsPage.About, "关于软件")
    ];

    /// <summary>视图模式选项列表。</summary>
    public IReadOnlyList<ViewModeOption> ViewModeOptions { get; } =
    [
        new(FileViewMode.Details, "详情列表"),
        new(FileViewMode.Thumbnails, "缩略图网格")
    ];

    /// <summary>排序字段选项列表。</summary>
    public IReadOnlyList<SortFieldOption> SortFieldOptions { get; } =
    [
        new(FileSortField.Name, "名称"),
        new(FileSortField.DateModified, "修改日期"),
        new(FileSortField.DateCreated, "创建日期"),
        new(FileSortField.Size, "大小"),
        new(FileSortField.ItemType, "类型"),
        new(FileSortField.Extension, "扩展名")
    ];

    /// <summary>排序方向选项列表。</summary>
    public IReadOnlyList<SortDirectionOption> SortDirectionOptions { get; } =
    [
        new(SortDirection.Ascending, "升序"),
        new(SortDirection.Descending, "降序")
    ];

    /// <summary>行高档位选项（写入 <see cref="Views.BrowserView"/> 资源 <c>ItemRowPadding</c> 上下边距）。</summary>
    public IReadOnlyList<RowSpacingOption> RowSpacingOptions { get; } =
    [
        new(1, "紧凑"),
        new(2, "标准"),
        new(5, "宽松")
    ];

    /// <summary>诗句刷新间隔预设选项。</summary>
    public IReadOnlyList<IntervalOption> IntervalOptions { get; } =
    [
        new(30, "30 秒"),
        new(60, "1 分钟"),
        new(120, "2 分钟"),
        new(300, "5 分钟"),
        new(600, "10 分钟"),
        new(0, "自定义")
    ];

    /// <summary>当前版本号文案（优先读程序集版本）。</summary>
    public string CurrentVersionText { get; } = ResolveVersionText();

    /// <summary>关于页版本更新日志（由新到旧）。</summary>
    public IReadOnlyList<ReleaseHistoryEntry> ReleaseHistory { get; } =
    [
        new(
            "v1.0.0",
            "2026-12-05",
            true,
            new[]
            {
                new ReleaseHistorySection(
                    "修复",
                    new[] { "剪切/移动响应慢，剪贴板等待链加固", "外接盘右键卡顿与驱动器热插拔刷新" }),
                new ReleaseHistorySection(
                    "改进",
                    new[] { "工程包、便携包、安装包正式发布", "覆盖升级保留 Data 与全部设置" })
            }),
        new(
            "v1.0.0 RC2",
            "2026-12-04",
            false,
            new[]
            {
                new ReleaseHistorySection(
                    "修复",
                    new[] { "文件复制卡顿与下载状态刷新滞后" }),
                new ReleaseHistorySection(
                    "改进",
                    new[] { "右键菜单稳定性与缓存清理收尾" })
            }),
        new(
            "v1.0.0 RC1",
            "2026-11-27",
            false,
            new[]
            {
                new ReleaseHistorySection(
                    "新增",
                    new[] { "首个正式安装包与便携包", "安装目录自定义、主程序与快捷方式统一命名" }),
                new ReleaseHistorySection(
                    "改进",
                    new[] { "覆盖安装保留主题、导航标签等设置" })
            }),
        new(
            "v0.7.0",
            "2026-11-23",
            false,
            new[]
            {
                new ReleaseHistorySection(
                    "新增",
                    new[] { "本地文件检索、批量重命名", "文件夹大小缓存、颜色标记、硬链接与符号链接" }),
                new ReleaseHistorySection(
                    "改进",
                    new[] { "右键菜单融合、标签与日期显示" })
            }),
        new(
            "v0.6.0",
            "2026-11-21",
            false,
            new[]
            {
                new ReleaseHistorySection(
                    "新增",
                    new[] { "双窗格多标签、收藏与书签", "缩略预览、主题与标题诗句" }),
                new ReleaseHistorySection(
                    "改进",
                    new[] { "缓存管理、启动会话恢复与基础文件操作" })
            })
    ];

    /// <summary>标题诗句条目列表。</summary>
    public ObservableCollection<QuoteSettingVm> QuoteItems { get; } = new();

    /// <summary>当前的诗句刷新间隔（秒，供界面显示）。</summary>
    [ObservableProperty] private int _refreshIntervalSeconds;

    /// <summary>下拉选中的预设间隔。</summary>
    [ObservableProperty] private int _selectedIntervalOptionSeconds;

    /// <summary>当前是否为「自定义」间隔预设。</summary>
    [ObservableProperty] private bool _isCustomIntervalSelected;

    /// <summary>自定义间隔输入框文本。</summary>
    [ObservableProperty] private string _customIntervalText = string.Empty;

    /// <summary>自定义间隔文案提示。</summary>
    public string CustomIntervalHint => $"自定义范围 {_quoteService.MinRefreshIntervalSeconds}–{_quoteService.MaxRefreshIntervalSeconds} 秒";

    /// <summary>新诗句输入框文本。</summary>
    [ObservableProperty] private string _newQuoteText = string.Empty;

    /// <summary>当前选中的主题。</summary>
    [ObservableProperty] private AppTheme _selectedTheme;

    /// <summary>当前选中的设置分区。</summary>
    [ObservableProperty] private SettingsPage _selectedPage;

    /// <summary>是否已安装 TeraCopy。</summary>
    public bool IsTeraCopyInstalled => CopyEngineService.IsTeraCopyAvailable;

    /// <summary>是否已安装 FastCopy。</summary>
    public bool IsFastCopyInstalled => CopyEngineService.IsFastCopyAvailable;

    /// <summary>当前检测到 DWM Blur Glass 已安装/运行。</summary>
    public bool IsDwmBlurDetected => _blurGlass.IsExternalAvailable;

    /// <summary>磨砂引擎状态摘要（内部三值 <see cref="BlurEngine"/>，与开关一一对应）。</summary>
    public string BlurEngineStatusText
    {
        get
        {
            // The enabled check comes first, so the engine is only looked at while blur is on.
            if (!_blurGlass.IsEnabled)
                return "当前未启用磨砂：窗口使用不透明主题背景。";

            // Any engine value other than Imitation or External falls through to the last arm.
            return _blurGlass.EffectiveEngine switch
            {
                BlurEngine.Imitation => $"当前生效：内置磨砂 · 浓度 {_blurGlass.TintStrength}%。",
                BlurEngine.External => "当前生效：DWM Blur Glass（外部接管，浓度与样式由该软件控制）。",
                _ => "当前未启用磨砂。"
            };
        }
    }

    /// <summary>默认视图模式。</summary>
    [ObservableProperty] private FileViewMode _viewMode;

    /// <summary>默认排序字段。</summary>
    [ObservableProperty] private FileSortField _sortField;

    /// <summary>文件夹排在前面。</summary>
    [ObservableProperty] private bool _foldersFirst;

    /// <summary>显示被隐藏的项目。</summary>
    [ObservableProperty] private bool _includeHidden;

    /// <summary>显示系统文件。</summary>
    [ObservableProperty] private bool _includeSystem;

    /// <summary>排序方向（升序/降序）。</summary>
    [ObservableProperty] private SortDirection _sortDirection;

    /// <summary>显示文件扩展名。</summary>
    [ObservableProperty] private bool _showFileExtensions;

    /// <summary>将点开头的文件视为隐藏（dot-file）。</summary>
    [ObservableProperty] private bool _treatDotFilesAsHidden;

    /// <summary>文件夹始终按名称排序。</summary>
    [ObservableProperty] private bool _foldersAlwaysSortByName;

    /// <summary>文件名与列表行字号（FileBrowser 内 Name 列）：控制 XAML <c>ItemFontSize</c>。</summary>
    [ObservableProperty] private double _itemFontSize = 13;

    /// <summary>行上下额外间距（写入 <see cref="Views.BrowserView"/> 资源 <c>ItemRowPadding</c>），与 <see cref="RowSpacingOptions"/> 档位一致。</summary>
    [ObservableProperty] private int _itemRowSpacing = 2;

    /// <summary>启用界面动画。</summary>
    [ObservableProperty] private bool _enableAnimations = true;

    /// <summary>日期显示格式。</summary>
    [ObservableProperty] private string _dateFormat = "yyyy-MM-dd";

    /// <summary>时间显示格式。</summary>
    [ObservableProperty] private string _timeFormat = "HH:mm";

    /// <summary>删除前弹出确认。</summary>
    [ObservableProperty] private bool _confirmBeforeDelete;

    /// <summary>单击即打开项目。</summary>
    [ObservableProperty] private bool _singleClickOpens;

    /// <summary>修改扩展名时提示警告。</summary>
    [ObservableProperty] private bool _warnOnExtensionChange = true;

    /// <summary>启动后固定到的路径；空字符串表示不强制。</summary>
    [ObservableProperty] private string _startupPath = string.Empty;

    /// <summary>启动时恢复上次会话的标签页。</summary>
    [ObservableProperty] private bool _restoreLastSession = true;

    /// <summary>详细日志开关（直接控制运行时日志级别）。</summary>
    [ObservableProperty] private bool _detailedLogging;

    /// <summary>缓存路径（显示只读）。</summary>
    [ObservableProperty] private string _cachePath = string.Empty;

    /// <summary>缓存大小（人类可读）。</summary>
    [ObservableProperty] private string _cacheSizeText = string.Empty;

    /// <summary>缩略图缓存路径（只读展示）。</summary>
    [ObservableProperty] private string _thumbnailPath = string.Empty;

    /// <summary>缩略图缓存大小（人类可读）。</summary>
    [ObservableProperty] private string _thumbnailSizeText = string.Empty;

    /// <summary>保存状态提示。</summary>
    [ObservableProperty] private string _saveStatusText = string.Empty;

    /// <summary>是否已开启开机自启（HKCU Run）。</summary>
    [ObservableProperty] private bool _isAutoStartEnabled;

    /// <summary>开机自启登记的可执行路径。</summary>
    public string AutoStartPath => _autoStart.ExecutablePath;

    /// <summary>是否已开启「以管理员身份运行」。</summary>
    [ObservableProperty] private bool _isRunAsAdministrator;

    /// <summary>当前进程是否已经以管理员令牌运行。</summary>
    public bool IsRunningElevated => _elevation.IsRunningElevated();

    /// <summary>自动使用系统默认文件操作。</summary>
    [ObservableProperty] private bool _isSystemDefaultCopyEngine;

    /// <summary>优先使用 TeraCopy 复制粘贴。</summary>
    [ObservableProperty] private bool _isTeraCopyPreferred;

    /// <summary>优先使用 FastCopy 复制粘贴。</summary>
    [ObservableProperty] private bool _isFastCopyPreferred;

    /// <summary>使用 DWM Blur Glass 毛玻璃。</summary>
    [ObservableProperty] private bool _isDwmBlurEnabled;

    /// <summary>使用内置磨砂毛玻璃（不依赖任何外部软件）。</summary>
    [ObservableProperty] private bool _isImitationBlurEnabled;

    /// <summary>内置磨砂色彩浓度。</summary>
    [ObservableProperty] private int _blurTintStrength;

    // ============ 构造与刷新 ============

    /// <summary>构造并刷新。</summary>
    public SettingsViewModel(IServiceProvider services, IStorageManager storage,
        IThemeService themes, IDialogService dialogs, IBlurGlassService blurGlass,
        IQuoteService quoteService, IParticleBackgroundService particleService)
    {
        _services = services;
        _storage = storage;
        _themes = themes;
        _dialogs = dialogs;
        _blurGlass = blurGlass;
        _quoteService = quoteService;
        _particleService = particleService;
        // Runs last because it reads through every service assigned above.
        Refresh();
    }

    /// <summary>用当前配置重新填充属性集合。</summary>
    public void Refresh()
    {
        // Raised before any assignment so each property's change hook fires but skips saving. The
        // finally block clears it even if a service call throws partway through.
        _isLoading = true;
        try
        {
            // 存储
            CachePath = _storage.CacheDirectory;
            // Cache size comes from storage as a byte count; for example, 1536 bytes is shown as
            // "1.5 KB".
            CacheSizeText = FormatBytes(_storage.GetCacheSizeBytes());

            SelectedTheme = _themes.CurrentTheme;

            // Sets both blur switches and the tint strength from the stored engine while loading
            // is still flagged.
            ApplyBlurEngineState(_storage.BlurEngine);

            RefreshIntervalSeconds = _quoteService.RefreshIntervalSeconds;
            // The interval counts as custom only if no preset matches. A stored 45 s turns on
            // custom mode and puts the selector on the 0 ("custom") entry, while 60 s selects the
            // 60 preset.
            var isCustom = IntervalOptions.All(o => o.Seconds != RefreshIntervalSeconds);
            IsCustomIntervalSelected = isCustom;
            SelectedIntervalOptionSeconds = isCustom ? 0 : RefreshIntervalSeconds;
            // The custom box is always prefilled with the current interval, whichever mode is
            // active.
            CustomIntervalText = RefreshIntervalSeconds.ToString();
            // Rebuilds the quote list from the service so that it matches the reloaded interval
            // settings.
            ReloadQuoteItems();

            // 默认视图
            ViewMode = _storage.DefaultViewMode;
            SortField = _storage.DefaultSortField;
            SortDirection = _storage.DefaultSortDirection;
            FoldersFirst = _storage.ViewFoldersFirst;
            IncludeHidden = _storage.ViewIncludeHidden;
            IncludeSystem = _storage.ViewIncludeSystem;
            ShowFileExtensions = _storage.ShowFileExtensions;
            TreatDotFilesAsHidden = _storage.TreatDotFilesAsHidden;
            FoldersAlwaysSortByName = _storage.FoldersAlwaysSortByName;

            // 外观 / 行为
            ItemFontSize = _storage.ItemFontSize;
            ItemRowSpacing = _storage.ItemRowSpacing;
            EnableAnimations = _storage.EnableAnimations;
            DateFormat = _storage.DateFormat;
            TimeFormat = _storage.TimeFormat;
            ConfirmBeforeDelete = _storage.ConfirmBeforeDelete;
            SingleClickOpens = _storage.SingleClickOpens;
            WarnOnExtensionChange = _storage.WarnOnExtensionChange;
            // A null stored path becomes empty, which is the value meaning "no forced startup
            // path".
            StartupPath = _storage.StartupPath ?? string.Empty;
            RestoreLastSession = _storage.RestoreLastSession;
            DetailedLogging = _storage.DetailedLogging;

            // 复制引擎
            var pref = _storage.PreferredCopyEngine;
            // Pushes the stored preference into the static CopyEngineService before the switches
            // are set, so copy operations follow storage even if no switch is ever touched.
            CopyEngineService.Preference = pref;
            IsSystemDefaultCopyEngine = pref == CopyEnginePreference.SystemDefault;
            IsTeraCopyPreferred = pref == CopyEnginePreference.TeraCopy;
            IsFastCopyPreferred = pref == CopyEnginePreference.FastCopy;
            // These availability flags have no backing field, so raising change notifications here
            // is what makes bindings read them again on each refresh.
            OnPropertyChanged(nameof(IsTeraCopyInstalled));
            OnPropertyChanged(nameof(IsFastCopyInstalled));

            // 缩略图缓存状态
            ThumbnailPath = _storage.ThumbnailDirectory;
            // Unlike the main cache, the thumbnail size is measured here by walking the directory.
            ThumbnailSizeText = FormatBytes(GetDirectorySize(_storage.ThumbnailDirectory));

            // 开机自启
            IsAutoStartEnabled = _autoStart.IsEnabled();
            // 管理员模式
            IsRunAsAdministrator = _storage.RunAsAdministrator;
        }
        finally
        {
            _isLoading = false;
        }
    }

    /// <summary>
    /// Clears and rebuilds the list, so any item view models held elsewhere go stale after each
    /// add, remove or reset.
    /// </summary>
    private void ReloadQuoteItems()
    {
        QuoteItems.Clear();
        foreach (var entry in _quoteService.GetEntries())
            QuoteItems.Add(new QuoteSettingVm(_quoteService, entry.Text, entry.IsCustom, entry.Enabled));
    }

    [RelayCommand]
    private void ApplyCustomInterval()
    {
        // Null text is treated as empty and fails to parse, so only whole numbers (after trimming)
        // get past this point.
        if (!int.TryParse((CustomIntervalText ?? string.Empty).Trim(), out var seconds))
        {
            SaveStatusText = "请输入整数秒";
            return;
        }

        // Bounds are inclusive and come from the service. With a range of 10–3600, for example, 5
        // and 4000 are rejected and the interval is left unchanged.
        if (seconds < _quoteService.MinRefreshIntervalSeconds || seconds > _quoteService.MaxRefreshIntervalSeconds)
        {
            SaveStatusText = $"请输入 {_quoteService.MinRefreshIntervalSeconds}–{_quoteService.MaxRefreshIntervalSeconds} 秒";
            return;
        }

        _quoteService.SetRefreshInterval(seconds);
        // The value is read back from the service instead of reusing seconds, so the display shows
        // what the service actually holds.
        var applied = _quoteService.RefreshIntervalSeconds;
        // This assignment fires OnRefreshIntervalSecondsChanged. The value already equals the
        // service's, so the hook does not call SetRefreshInterval again.
        RefreshIntervalSeconds = applied;
        CustomIntervalText = applied.ToString();
        SaveStatusText = $"诗句刷新间隔已设为 {applied} 秒";
    }

    private void PersistViewPreferences()
    {
        // Each of the nine view properties routes here, and all nine are saved together, so
        // changing one rewrites the whole group.
        if (_isLoading) return;
        _storage.SaveViewPreferences(
            ViewMode,
            SortField,
            SortDirection,
            FoldersFirst,
            IncludeHidden,
            IncludeSystem,
            ShowFileExtensions,
            TreatDotFilesAsHidden,
            FoldersAlwaysSortByName);
        // The open tab is reloaded so new sorting, filtering and extension rules show without
        // navigating.
        RefreshActiveBrowser();
    }

    private void PersistAppearancePreferences()
    {
        if (_isLoading) return;
        // Writes application-wide resources so that XAML bound to them updates at once, before the
        // values are stored.
        var resources = Application.Current.Resources;
        resources["ItemFontSize"] = ItemFontSize;
        // One spacing value pads both top and bottom; the "宽松" preset of 5 becomes Thickness(0, 5,
        // 0, 5).
        resources["ItemRowPadding"] = new Thickness(0, ItemRowSpacing, 0, ItemRowSpacing);
        // The particle service is only switched when its state actually differs from the setting.
        if (_particleService.IsAnimationEnabled != EnableAnimations)
        {
            _particleService.SetAnimationEnabled(EnableAnimations);
        }
        _storage.SaveAppearancePreferences(
            ItemFontSize,
            ItemRowSpacing,
            EnableAnimations,
            DateFormat,
            TimeFormat);
        RefreshActiveBrowser();
    }

    /// <summary>
    /// Saves the four interaction fields together; ConfirmBeforeDelete is not part of this group
    /// and is saved by its own hook.
    /// </summary>
    private void PersistInteractionPreferences()
    {
        if (_isLoading) return;
        _storage.SaveInteractionPreferences(
            SingleClickOpens,
            WarnOnExtensionChange,
            StartupPath,
            RestoreLastSession);
    }

    /// <summary>
    /// Makes the three copy-engine switches behave like radio buttons, with exactly one on.
    /// </summary>
    private void OnCopyEngineSwitchChanged(bool value, CopyEnginePreference preference)
    {
        if (_isLoading) return;
        // Turning a switch off is refused. For example, unchecking the system-default switch
        // recomputes all three from its own preference, which turns it straight back on, and
        // nothing is saved.
        if (!value)
        {
            _isLoading = true;
            IsSystemDefaultCopyEngine = preference == CopyEnginePreference.SystemDefault;
            IsTeraCopyPreferred = preference == CopyEnginePreference.TeraCopy;
            IsFastCopyPreferred = preference == CopyEnginePreference.FastCopy;
            _isLoading = false;
            return;
        }

        // The runtime preference and the stored one are updated before the switches, so copy
        // operations use the new engine immediately.
        CopyEngineService.Preference = preference;
        _storage.SetPreferredCopyEngine(preference);

        // Guards the resync so that switching the other two off does not re-enter this method and
        // undo the choice.
        _isLoading = true;
        IsSystemDefaultCopyEngine = preference == CopyEnginePreference.SystemDefault;
        IsTeraCopyPreferred = preference == CopyEnginePreference.TeraCopy;
        IsFastCopyPreferred = preference == CopyEnginePreference.FastCopy;
        _isLoading = false;

        SaveStatusText = preference switch
        {
            CopyEnginePreference.TeraCopy => "复制引擎已设为 TeraCopy",
            CopyEnginePreference.FastCopy => "复制引擎已设为 FastCopy",
            _ => "复制引擎已设为系统默认"
        };
    }

    private void PersistAdvancedPreferences()
    {
        if (_isLoading) return;
        // App.LevelSwitch changes Serilog's minimum level while the app runs: Verbose when
        // detailed logging is on, otherwise Information.
        App.LevelSwitch.MinimumLevel = DetailedLogging ? LogEventLevel.Verbose : LogEventLevel.Information;
        _storage.SaveAdvancedPreferences(DetailedLogging);
        RefreshActiveBrowser();
    }

    private void RefreshActiveBrowser()
    {
        try
        {
            // Finds the workspace through the main window's DataContext. If there is no window or
            // the context is another type, nothing is refreshed.
            var workspace = (Application.Current.MainWindow as FrameworkElement)?.DataContext as WorkspaceViewModel;
            if (workspace != null)
            {
                // Only the active tab of the active pane is refreshed, and only if a tab exists.
                workspace.ActivePane.ActiveTab?.RefreshCommand.Execute(null);
            }
        }
        catch (Exception ex)
        {
            // A failed refresh is only logged, so the setting change that triggered it still
            // stands.
            Log.Warning(ex, "[设置] 刷新活动标签失败");
        }
    }

    [RelayCommand]
    private async Task AddQuote()
    {
        // TryAddCustom returns error text on failure and null on success. On failure the input
        // text is kept so the user can correct it.
        var error = _quoteService.TryAddCustom(NewQuoteText);
        if (error != null)
        {
            await _dialogs.ShowMessageAsync("无法添加", error);
            return;
        }

        NewQuoteText = string.Empty;
        ReloadQuoteItems();
    }

    [RelayCommand]
    private void RemoveQuote(string text)
    {
        // The list is reloaded after removal, so the view shows whatever the service now holds.
        _quoteService.RemoveCustom(text);
        ReloadQuoteItems();
    }

    /// <summary>重置诗句列表为系统默认</summary>
    [RelayCommand]
    private void ResetQuotes()
    {
        // A reset can change the interval too, so the interval and preset state are worked out
        // again with the same rule Refresh uses. Here the hooks are not suppressed and fire as
        // usual.
        _quoteService.Reset();
        var applied = _quoteService.RefreshIntervalSeconds;
        RefreshIntervalSeconds = applied;
        var isCustom = IntervalOptions.All(o => o.Seconds != applied);
        IsCustomIntervalSelected = isCustom;
        SelectedIntervalOptionSeconds = isCustom ? 0 : applied;
        CustomIntervalText = applied.ToString();
        ReloadQuoteItems();
    }

    /// <summary>
    /// Neither switch is on when the engine is None. Both callers raise _isLoading first, so
    /// setting BlurTintStrength here does not push the strength back to the blur service.
    /// </summary>
    private void ApplyBlurEngineState(BlurEngine engine)
    {
        IsDwmBlurEnabled = engine == BlurEngine.External;
        IsImitationBlurEnabled = engine == BlurEngine.Imitation;
        BlurTintStrength = _storage.BlurTintStrength;
        OnPropertyChanged(nameof(IsDwmBlurDetected));
        OnPropertyChanged(nameof(BlurEngineStatusText));
    }

    /// <summary>
    /// The switches follow _storage.BlurEngine, not the value that was requested. Turning one
    /// engine on therefore turns the other's switch off, and a change that storage did not record
    /// leaves the switches unchanged.
    /// </summary>
    private void SynchronizeBlurSwitches()
    {
        _isLoading = true;
        ApplyBlurEngineState(_storage.BlurEngine);
        _isLoading = false;
        OnPropertyChanged(nameof(BlurEngineStatusText));
    }

    /// <summary>切换主题</summary>
    [RelayCommand]
    private void SelectTheme(AppTheme theme)
    {
        // Choosing the current theme does nothing, so the theme is not applied twice.
        if (theme == _themes.CurrentTheme)
        {
            return;
        }

        // The theme is applied to the main window before SelectedTheme changes, so the property
        // follows the applied state.
        _themes.ApplyTheme(theme, Application.Current.MainWindow);
        SelectedTheme = theme;
    }

    partial void OnRefreshIntervalSecondsChanged(int value)
    {
        if (_isLoading)
        {
            return;
        }
        // The service is only written when the value differs, so values that came from the service
        // are not written back.
        if (value != _quoteService.RefreshIntervalSeconds)
        {
            _quoteService.SetRefreshInterval(value);
        }
        // In preset mode the selector follows the applied value when a preset matches; for
        // example, a stored 120 selects "2 分钟". A value matching no preset leaves the selector
        // where it was.
        if (!IsCustomIntervalSelected)
        {
            var applied = _quoteService.RefreshIntervalSeconds;
            if (SelectedIntervalOptionSeconds != applied && IntervalOptions.Any(o => o.Seconds == applied))
            {
                SelectedIntervalOptionSeconds = applied;
            }
        }
    }

    partial void OnSelectedIntervalOptionSecondsChanged(int value)
    {
        if (_isLoading)
        {
            return;
        }
        // 0 is the "custom" entry. Choosing it only opens custom mode and prefills the box; the
        // interval itself changes only when ApplyCustomInterval runs.
        if (value == 0)
        {
            IsCustomIntervalSelected = true;
            CustomIntervalText = RefreshIntervalSeconds.ToString();
        }
        else
        {
            IsCustomIntervalSelected = false;
            // Assigning the preset fires OnRefreshIntervalSecondsChanged, which passes the new
            // value to the quote service.
            RefreshIntervalSeconds = value;
        }
    }

    [RelayCommand]
    private async Task ClearThumbnailCache()
    {
        // Resolved from the container when the command runs. If nothing is registered the result
        // is null, and the user is told instead of the command throwing.
        var thumbService = _services.GetService<IThumbnailService>();
        if (thumbService is null)
        {
            await _dialogs.ShowMessageAsync("不可用", "缩略图服务当前未注册，无法清除缩略图缓存。");
            return;
        }

        var ok = await _dialogs.ConfirmAsync(
            "清除缩略图缓存",
            "将仅删除执简生成的缩略图缓存图片；同目录内其他图片与文件会保留（缩略图可在下次浏览时重新生成）。\n\n目录：" +
            _storage.ThumbnailDirectory + "\n\n是否继续？");
        if (!ok)
        {
            return;
        }
        thumbService.ClearCache();
        // The size is measured again after clearing, so the display shows what is left in the
        // directory.
        ThumbnailSizeText = FormatBytes(GetDirectorySize(_storage.ThumbnailDirectory));
        await _dialogs.ShowMessageAsync("清除完成", "缩略图缓存已清除。");
    }

    private async Task ApplyAutoStartAsync(bool target)
    {
        try
        {
            var message = target
                ? "改动内容：在当前用户注册表启动项（HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Run）中写入「执简」值，值为本程序可执行路径。\n\n风险：登录 Windows 后本程序将自动启动。\n撤销方式：再次关闭此开关，即删除该注册表值。\n\n是否开启开机自启？"
                : "改动内容：从当前用户注册表启动项中删除「执简」值，本程序不再随登录自动启动。\n\n撤销方式：重新开启此开关即可重新登记。\n\n是否关闭开机自启？";
            // Nothing changes unless the user confirms; a cancel falls straight through to the
            // finally block.
            var ok = await _dialogs.ConfirmAsync("开机自启", message);
            if (ok)
            {
                try
                {
                    _autoStart.SetEnabled(target);
                }
                catch (Exception ex)
                {
                    // Errors from writing the registration are shown to the user rather than
                    // thrown, and the finally block still runs.
                    await _dialogs.ShowMessageAsync("操作失败", ex.Message);
                }
            }
        }
        finally
        {
            // The real registration state is read again whatever happened (confirmed, cancelled or
            // failed), so cancelling a request to turn on puts the switch back off. The flag is
            // cleared only afterwards, so this assignment is ignored by the hook.
            IsAutoStartEnabled = _autoStart.IsEnabled();
            _applyingAutoStart = false;
        }
    }

    private async Task ApplyElevationAsync(bool target)
    {
        try
        {
            if (target)
            {
                // 已处于管理员运行：直接记住偏好，无需重启。
                if (_elevation.IsRunningElevated())
                {
                    // Already elevated, so only the preference is stored; the return still runs
                    // the finally block that clears the flag.
                    _storage.SetRunAsAdministrator(true);
                    return;
                }

                var message = "改动内容：将当前执简关闭，并以完整系统管理员权限重新启动；同时记住该偏好，以后每次启动都会请求提权。\n\n重要提示：\n· 接下来会弹出 Windows UAC 授权窗，需你点击“是”，无法静默获取管理员权限。\n· 从普通程序向提权后的执简拖放文件，可能被系统拦截而失效。\n· 提权后，第三方 Shell 扩展及外部操作都将带系统权限，风险随之放大。\n\n撤销方式：再次关闭此开关，下次启动即恢复普通权限。\n\n是否立即重启提权？";
                var ok = await _dialogs.ConfirmAsync("以管理员身份运行", message);
                if (!ok)
                {
                    // This rollback does not start another attempt because _applyingElevation is
                    // still set.
                    IsRunAsAdministrator = false;
                    return;
                }

                // The preference is stored before the relaunch and set back to false on every
                // failure path below.
                _storage.SetRunAsAdministrator(true);
                bool launched;
                try
                {
                    // Returns true when the elevated process was started and false otherwise; an
                    // exception is handled separately as a hard failure.
                    launched = _elevation.RelaunchElevated();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "[设置] 提权重启失败");
                    _storage.SetRunAsAdministrator(false);
                    IsRunAsAdministrator = false;
                    await _dialogs.ShowMessageAsync("提权失败", "无法以管理员身份启动：" + ex.Message + "\n已为你关闭该开关。");
                    return;
                }

                if (launched)
                {
                    // The current instance exits only after the elevated one has been started.
                    Application.Current.Shutdown();
                    return;
                }

                // 用户在 UAC 提示中取消：回退开关，保持当前会话继续运行。
                _storage.SetRunAsAdministrator(false);
                IsRunAsAdministrator = false;
                await _dialogs.ShowMessageAsync("已取消提权", "你取消了 UAC 授权，执简仍以普通权限运行。");
                return;
            }

            // 关闭：仅更新偏好，不打断当前会话（避免丢失尚未保存的工作）。
            _storage.SetRunAsAdministrator(false);
            if (_elevation.IsRunningElevated())
            {
                await _dialogs.ShowMessageAsync("已关闭管理员模式", "已关闭该开关。当前窗口仍为管理员状态，下次启动执简时将以普通权限运行。");
            }
        }
        finally
        {
            _applyingElevation = false;
        }
    }

    /// <summary>
    /// Each view property change goes through the same group save, which is skipped during loading.
    /// </summary>
    partial void OnViewModeChanged(FileViewMode value) => PersistViewPreferences();
    partial void OnSortFieldChanged(FileSortField value) => PersistViewPreferences();
    partial void OnFoldersFirstChanged(bool value) => PersistViewPreferences();
    partial void OnIncludeHiddenChanged(bool value) => PersistViewPreferences();
    partial void OnIncludeSystemChanged(bool value) => PersistViewPreferences();
    partial void OnSortDirectionChanged(SortDirection value) => PersistViewPreferences();
    partial void OnShowFileExtensionsChanged(bool value) => PersistViewPreferences();
    partial void OnTreatDotFilesAsHiddenChanged(bool value) => PersistViewPreferences();
    partial void OnFoldersAlwaysSortByNameChanged(bool value) => PersistViewPreferences();

    /// <summary>
    /// Each appearance change updates the shared resources and the particle animation, then saves
    /// the group.
    /// </summary>
    partial void OnItemFontSizeChanged(double value) => PersistAppearancePreferences();
    partial void OnItemRowSpacingChanged(int value) => PersistAppearancePreferences();
    partial void OnEnableAnimationsChanged(bool value) => PersistAppearancePreferences();
    partial void OnDateFormatChanged(string value) => PersistAppearancePreferences();
    partial void OnTimeFormatChanged(string value) => PersistAppearancePreferences();

    /// <summary>
    /// Saved on its own rather than through PersistInteractionPreferences.
    /// </summary>
    partial void OnConfirmBeforeDeleteChanged(bool value)
    {
        if (_isLoading) return;
        _storage.SetConfirmBeforeDelete(value);
    }

    /// <summary>
    /// Each interaction change saves all four interaction fields.
    /// </summary>
    partial void OnSingleClickOpensChanged(bool value) => PersistInteractionPreferences();
    partial void OnWarnOnExtensionChangeChanged(bool value) => PersistInteractionPreferences();
    partial void OnStartupPathChanged(string value) => PersistInteractionPreferences();
    partial void OnRestoreLastSessionChanged(bool value) => PersistInteractionPreferences();

    partial void OnDetailedLoggingChanged(bool value) => PersistAdvancedPreferences();

    /// <summary>
    /// Each of the three engine switches passes its own preference to the shared radio-button
    /// logic.
    /// </summary>
    partial void OnIsSystemDefaultCopyEngineChanged(bool value)
        => OnCopyEngineSwitchChanged(value, CopyEnginePreference.SystemDefault);
    partial void OnIsTeraCopyPreferredChanged(bool value)
        => OnCopyEngineSwitchChanged(value, CopyEnginePreference.TeraCopy);
    partial void OnIsFastCopyPreferredChanged(bool value)
        => OnCopyEngineSwitchChanged(value, CopyEnginePreference.FastCopy);

    /// <summary>
    /// The flag is raised before the apply starts, and the task is discarded, so the setter returns
    /// while the confirmation dialog is still open.
    /// </summary>
    partial void OnIsAutoStartEnabledChanged(bool value)
    {
        if (_isLoading || _applyingAutoStart) return;
        _applyingAutoStart = true;
        _ = ApplyAutoStartAsync(value);
    }

    /// <summary>
    /// Same pattern as auto-start: one elevation flow runs at a time, and its own rollbacks are
    /// ignored.
    /// </summary>
    partial void OnIsRunAsAdministratorChanged(bool value)
    {
        if (_isLoading || _applyingElevation) return;
        _applyingElevation = true;
        _ = ApplyElevationAsync(value);
    }

    partial void OnIsDwmBlurEnabledChanged(bool value)
    {
        if (_isLoading) return;
        // Turning the switch on selects External only if it is not already the engine.
        if (value)
        {
            if (_storage.BlurEngine != BlurEngine.External)
                _blurGlass.SetEngine(BlurEngine.External);
        }
        else if (_storage.BlurEngine == BlurEngine.External)
        {
            _blurGlass.SetEngine(BlurEngine.None);
        }

        SynchronizeBlurSwitches();
    }

    partial void OnIsImitationBlurEnabledChanged(bool value)
    {
        if (_isLoading) return;
        if (value)
        {
            // Mirrors the external switch: it selects Imitation only when that is not already the
            // engine.
            if (_storage.BlurEngine != BlurEngine.Imitation)
                _blurGlass.SetEngine(BlurEngine.Imitation);
        }
        else if (_storage.BlurEngine == BlurEngine.Imitation)
        {
            _blurGlass.SetEngine(BlurEngine.None);
        }

        SynchronizeBlurSwitches();
    }

    partial void OnBlurTintStrengthChanged(int value)
    {
        if (_isLoading) return;
        // The status text includes the tint strength, so it is raised again after each change.
        _blurGlass.SetStrength(value);
        OnPropertyChanged(nameof(BlurEngineStatusText));
    }

    [RelayCommand]
    private async Task ResetAllSettings()
    {
        var ok = await _dialogs.ConfirmAsync("恢复全部设置为默认",
            "将把主题、视图、交互、标题诗句等全部设置还原为默认值；缓存目录等数据位置保留不变。\n\n此操作不可撤销，是否继续？");
        if (!ok)
        {
            return;
        }

        // Storage and quotes are reset before Refresh, which reloads every property with saving
        // suppressed.
        _storage.ResetToDefaults();
        _quoteService.Reset();
        Refresh();
        // The theme is kept in the session, not in storage, so the default theme (the session's
        // "polar-day") is applied here as the dialog promises.
        SelectTheme(AppTheme.PolarDay);
        // Refresh suppresses PersistAppearancePreferences, so the shared resources, particle
        // animation and log level are applied here directly from the reset storage values.
        var resources = Application.Current.Resources;
        resources["ItemFontSize"] = _storage.ItemFontSize;
        resources["ItemRowPadding"] = new Thickness(0, _storage.ItemRowSpacing, 0, _storage.ItemRowSpacing);
        if (_particleService.IsAnimationEnabled != _storage.EnableAnimations)
        {
            _particleService.SetAnimationEnabled(_storage.EnableAnimations);
        }
        App.LevelSwitch.MinimumLevel = _storage.DetailedLogging ? LogEventLevel.Verbose : LogEventLevel.Information;
        // The open tab is reloaded so the default view settings take effect.
        RefreshActiveBrowser();
        SaveStatusText = "已恢复默认设置";
    }

    [RelayCommand]
    private void Save()
    {
        // Writes storage out explicitly; the status shows the local time of the save.
        _storage.Save();
        SaveStatusText = $"已保存并应用 · {DateTime.Now:HH:mm:ss}";
    }

    [RelayCommand]
    private async Task BrowseCache()
    {
        // A cancelled or blank selection leaves the cache directory unchanged.
        var dir = await _dialogs.SelectFolderAsync(_storage.CacheDirectory);
        if (string.IsNullOrWhiteSpace(dir))
        {
            return;
        }

        try
        {
            // Only InvalidOperationException is caught and shown; any other exception propagates
            // out of the command.
            _storage.SetCacheDirectory(dir);
        }
        catch (InvalidOperationException ex)
        {
            await _dialogs.ShowMessageAsync("无法使用该目录", ex.Message);
        }

        // Runs after both success and a rejected directory, so the path and size shown match
        // storage.
        Refresh();
    }

    [RelayCommand]
    private void ResetCache()
    {
        // Passes null rather than a path; Refresh then shows whichever directory storage now
        // reports.
        _storage.SetCacheDirectory(null);
        Refresh();
    }

    [RelayCommand]
    private async Task ClearCache()
    {
        var ok = await _dialogs.ConfirmAsync(
            "清除缓存",
            "将仅删除执简生成的缩略图、文件夹大小和复制引擎临时列表缓存；缓存目录内其他文件与子目录会被保留。\n\n目录：" + _storage.CacheDirectory + "\n\n是否继续？");
        // Nothing is deleted unless the user confirms.
        if (!ok) return;

        try
        {
            // The folder-size and search services are released before deleting. Each sits in its
            // own try block, so a failure there is only logged and the clear still goes ahead.
            var folderSize = _services.GetService<IFolderSizeService>();
            if (folderSize != null)
            {
                try { folderSize.ReleaseCache(); }
                catch (Exception ex) { Log.Warning(ex, "[存储] 释放文件夹大小缓存句柄失败"); }
            }

            var search = _services.GetService<ISearchService>();
            if (search != null)
            {
                try { await search.ReleaseAllAsync(); }
                catch (Exception ex) { Log.Warning(ex, "[存储] 释放检索引擎资源失败"); }
            }

            // An InvalidOperationException from storage skips the success message and is shown as
            // the failure reason instead.
            _storage.ClearCache();
            await _dialogs.ShowMessageAsync("清除完成", "缓存已安全清除。");
        }
        catch (InvalidOperationException ex)
        {
            await _dialogs.ShowMessageAsync("清除失败", ex.Message);
        }

        // Refreshes after either outcome so the cache size shown is current.
        Refresh();
    }

    [RelayCommand]
    private async Task BrowseStartupPath()
    {
        // When no startup path is set, the picker opens at the user's profile folder.
        var initial = string.IsNullOrWhiteSpace(StartupPath)
            ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            : StartupPath;
        var dir = await _dialogs.SelectFolderAsync(initial);
        if (string.IsNullOrWhiteSpace(dir))
        {
            return;
        }
        // Assigning fires OnStartupPathChanged, which saves the interaction group.
        StartupPath = dir;
    }

    /// <summary>
    /// Empty means no forced startup path, and the assignment saves it through the interaction
    /// hook.
    /// </summary>
    [RelayCommand]
    private void ClearStartupPath() => StartupPath = string.Empty;

    /// <summary>
    /// Divides by 1024 until the value is under 1024 or the unit reaches TB. For example, 1536
    /// gives "1.5 KB", 500 gives "500 B", and values past the TB range stay in TB.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double value = bytes;
        var index = 0;
        while (value >= 1024 && index < units.Length - 1)
        {
            value /= 1024;
            index++;
        }

        // Plain bytes are printed as the exact integer; larger units keep at most two decimals.
        return index == 0 ? $"{bytes} B" : $"{value:0.##} {units[index]}";
    }

    private static long GetDirectorySize(string directory)
    {
        // A missing directory counts as 0 bytes instead of failing.
        if (!Directory.Exists(directory))
        {
            return 0;
        }

        var total = 0L;
        // Recurses into subdirectories and skips ones that cannot be read, instead of aborting the
        // walk.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true
        };

        foreach (var file in Directory.EnumerateFiles(directory, "*", options))
        {
            try
            {
                // A file that disappears or cannot be read during the walk is skipped, so the
                // total can come out lower than the true size.
                total += new FileInfo(file).Length;
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        return total;
    }

    private static string ResolveVersionText()
    {
        var version = typeof(SettingsViewModel).Assembly.GetName().Version;
        return version is null ? "v 1.0.0" : $"v {version.ToString(3)}";
    }

    /// <summary>版本更新日志条目。</summary>
    /// <param name="Version">版本号。</param>
    /// <param name="DateText">发布日期。</param>
    /// <param name="IsLatest">是否为最新版本。</param>
    /// <param name="Sections">分级列表。</param>
    public sealed record ReleaseHistoryEntry(
        string Version,
        string DateText,
        bool IsLatest,
        IReadOnlyList<ReleaseHistorySection> Sections);

    /// <summary>版本记录的分级列表。</summary>
    /// <param name="Title">分级标题。</param>
    /// <param name="Items">分级条目。</param>
    public sealed record ReleaseHistorySection(
        string Title,
        IReadOnlyList<string> Items);

    /// <summary>诗句刷新间隔预设选项。</summary>
    public sealed class IntervalOption
    {
        /// <summary>构造选项。</summary>
        public IntervalOption(int seconds, string label)
        {
            // A Seconds value of 0 is the custom sentinel that
            // OnSelectedIntervalOptionSecondsChanged and Refresh test for.
            Seconds = seconds;
            Label = label;
        }

        /// <summary>秒数；0 表示自定义。</summary>
        public int Seconds { get; }

        /// <summary>文案。</summary>
        public string Label { get; }
    }

    /// <summary>视图模式选项。</summary>
    public sealed class ViewModeOption
    {
        /// <summary>构造选项。</summary>
        public ViewModeOption(FileViewMode value, string label)
        {
            Value = value;
            Label = label;
        }

        /// <summary>枚举值。</summary>
        public FileViewMode Value { get; }

        /// <summary>中文标签。</summary>
        public string Label { get; }
    }

    /// <summary>排序字段选项。</summary>
    public sealed class SortFieldOption
    {
        /// <summary>构造选项。</summary>
        public SortFieldOption(FileSortField value, string label)
        {
            Value = value;
            Label = label;
        }

        /// <summary>枚举值。</summary>
        public FileSortField Value { get; }

        /// <summary>中文标签。</summary>
        public string Label { get; }
    }

    /// <summary>排序方向选项。</summary>
    public sealed class SortDirectionOption
    {
        /// <summary>构造选项。</summary>
        public SortDirectionOption(SortDirection value, string label)
        {
            Value = value;
            Label = label;
        }

        /// <summary>枚举值。</summary>
        public SortDirection Value { get; }

        /// <summary>中文标签。</summary>
        public string Label { get; }
    }

    /// <summary>行高档位选项。</summary>
    public sealed class RowSpacingOption
    {
        /// <summary>构造选项。</summary>
        public RowSpacingOption(int value, string label)
        {
            // PersistAppearancePreferences applies this value as both the top and the bottom
            // thickness of ItemRowPadding.
            Value = value;
            Label = label;
        }

        /// <summary>上下各额外内边距（与 ItemRowPadding.Top/.Bottom 一致）。</summary>
        public int Value { get; }

        /// <summary>中文标签。</summary>
        public string Label { get; }
    }
}
