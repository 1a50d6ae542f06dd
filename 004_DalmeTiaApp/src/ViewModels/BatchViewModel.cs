/*
 * Drives a batch-rename page that holds a chain of pinned rename rules, an optional draft rule, a
 * list of target files and folders, and preview rows. Changes to the rule chain, to any rule's
 * Changed event or to the targets call RefreshPlan. RefreshPlan asks a rule engine, resolved from
 * the service provider at that moment, for a RenamePlan and mirrors the plan's items into
 * PlanItems. ApplyRename passes that cached plan to the batch file service and writes per-item
 * results back into the rows. Undo reverts through the same service and rebuilds the preview. Bulk
 * edits set _suppressPlanRefresh so the plan is rebuilt once instead of once per item.
 */
using System.IO;
using System.Text;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using DalmeTia.App.Services;
using DalmeTia.Core.Abstractions.Batch;
using DalmeTia.Core.Enums;
using DalmeTia.Core.Models;
using DalmeTia.Core.Models.Batch;

namespace DalmeTia.App.ViewModels;

/// <summary>
/// 批量文件处理页（batch）。
/// 左栏：重命名规则链（可组合）；
/// 右栏：预览（原名 / 新名 / 冲突 / 处理状态 + 编号计数 + 执行/撤销）。
/// 重命名规则引擎 <see cref="IRenameRuleEngine"/> 与批量执行服务
/// <see cref="IBatchFileService"/> 通过服务定位器在**运行时**解析；
/// 未注册时 VM 在状态栏展示提醒，保证 UI 的完整可演示性。
/// </summary>
public partial class BatchViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Services are looked up on every access through RuleEngine and BatchService, so a service
    /// registered later is still picked up.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly IDialogService _dialogs;
    private readonly ILogger<BatchViewModel> _logger;
    /// <summary>
    /// Last plan built by RefreshPlan and the exact plan ApplyRename executes; null when no engine
    /// is available or after Dispose.
    /// </summary>
    private RenamePlan? _currentPlan;
    private bool _disposed;
    /// <summary>
    /// While true, RefreshPlan returns at once; it is raised around bulk Targets edits and always
    /// reset in a finally block.
    /// </summary>
    private bool _suppressPlanRefresh;
    /// <summary>
    /// Breaks the loop between OnSelectedRuleChanged writing SelectedRuleKind and
    /// OnSelectedRuleKindChanged reselecting a rule.
    /// </summary>
    private bool _syncingRuleSelection;
    /// <summary>
    /// The draft whose Changed event is subscribed; needed because OnDraftRuleChanged receives only
    /// the new value, so the old one must be remembered to unsubscribe it.
    /// </summary>
    private BatchRuleEditVm? _previousDraftRule;

    /// <summary>
    /// Setting this runs OnSelectedRuleKindChanged, which selects a pinned rule of that kind or
    /// creates a draft for it.
    /// </summary>
    [ObservableProperty]
    private BatchRuleKind _selectedRuleKind;

    [ObservableProperty]
    private BatchRuleEditVm? _selectedRule;

    [ObservableProperty]
    private BatchRuleEditVm? _draftRule;

    [ObservableProperty]
    private FileSystemItem? _selectedTarget;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _hasConflicts;

    /// <summary>
    /// Count of items the plan reports as changed; reset to 0 when the engine is missing.
    /// </summary>
    [ObservableProperty]
    private long _numberChanged;

    /// <summary>
    /// Success, skipped and failed counts come only from the last ApplyRename; Undo does not update
    /// them.
    /// </summary>
    [ObservableProperty]
    private long _successCount;

    [ObservableProperty]
    private long _skippedCount;

    [ObservableProperty]
    private long _failedCount;

    /// <summary>当前编辑中的规则：已选中的规则，否则为草稿规则。</summary>
    public BatchRuleEditVm? ActiveRule => SelectedRule ?? DraftRule;

    /// <summary>
    /// These derived flags raise no notifications themselves; OnSelectedRuleChanged and
    /// OnDraftRuleChanged raise them by name.
    /// </summary>
    public bool HasActiveRule => ActiveRule is not null;

    public bool HasSelectedRule => SelectedRule is not null;

    /// <summary>已固定的规则链。</summary>
    public ObservableCollection<BatchRuleEditVm> Rules
    {
        get;
    } = new ObservableCollection<BatchRuleEditVm>();

    /// <summary>待处理的目标项目。</summary>
    public ObservableCollection<FileSystemItem> Targets
    {
        get;
    } = new ObservableCollection<FileSystemItem>();

    /// <summary>预览行。</summary>
    public ObservableCollection<PlanItemVm> PlanItems
    {
        get;
    } = new ObservableCollection<PlanItemVm>();

    /// <summary>规则类型下拉（含固定显示顺序）。</summary>
    public IReadOnlyList<BatchRuleKind> RuleKinds
    {
        // Enum.GetValues yields members sorted by underlying value, which fixes the dropdown
        // order.
        get;
    } = Enum.GetValues<BatchRuleKind>();

    /// <summary>查找/替换 的匹配方式。</summary>
    public IReadOnlyList<FindTextMatchKind> MatchKinds
    {
        get;
    } = Enum.GetValues<FindTextMatchKind>();

    /// <summary>插入类 的插入位置。</summary>
    public IReadOnlyList<RuleInsertPosition> InsertPositions
    {
        get;
    } = Enum.GetValues<RuleInsertPosition>();

    /// <summary>编号 的重置策略。</summary>
    public IReadOnlyList<NumberingResetKind> ResetKinds
    {
        get;
    } = Enum.GetValues<NumberingResetKind>();

    /// <summary>大小写转换方式。</summary>
    public IReadOnlyList<CaseConversionKind> Conversions
    {
        get;
    } = Enum.GetValues<CaseConversionKind>();

    [ObservableProperty]
    private string _statusText = "就绪";

    public BatchViewModel(IServiceProvider services, IDialogService dialogs, ILogger<BatchViewModel> logger)
    {
        _services = services;
        _dialogs = dialogs;
        _logger = logger;
        // Both subscriptions are removed again in Dispose.
        Rules.CollectionChanged += OnRulesCollectionChanged;
        Targets.CollectionChanged += OnTargetsCollectionChanged;
    }

    /// <summary>没有可编辑规则时，按当前规则类型创建草稿规则。</summary>
    public void EnsureDraftRule()
    {
        // Does nothing when a selected or draft rule already exists; assigning DraftRule goes
        // through OnDraftRuleChanged, which subscribes the draft and refreshes the preview.
        if (ActiveRule is null && !_disposed)
        {
            DraftRule = BatchRuleEditVm.Create(SelectedRuleKind);
        }
    }

    private IRenameRuleEngine? RuleEngine => _services.GetService<IRenameRuleEngine>();

    private IBatchFileService? BatchService => _services.GetService<IBatchFileService>();

    /// <summary>
    /// Read live from the service, so bindings only see a new value after RaiseUndoState, which
    /// runs after apply and undo.
    /// </summary>
    public bool CanUndo => BatchService?.CanUndo ?? false;

    public string UndoButtonText
    {
        get
        {
            var depth = BatchService?.UndoDepth ?? 0;
            // A depth of 0 shows the bare label; a depth of 3 appends " (3)".
            if (depth <= 0)
            {
                return "撤销";
            }
            return $"撤销 ({depth})";
        }
    }

    private void RaiseUndoState()
    {
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(UndoButtonText));
    }

    public bool HasDraftRule => DraftRule is not null;

    public string DraftHintText
    {
        get
        {
            if (DraftRule is not null)
            {
                return "草稿：" + DraftRule.DisplayName + "（预览已生效，点“添加”固定进规则链）";
            }
            return string.Empty;
        }
    }

    /// <summary>以给定项目替换当前目标（按完整路径去重）。</summary>
    public void LoadTargets(IEnumerable<FileSystemItem> items)
    {
        try
        {
            // Clear and each Add would each trigger a rebuild, so refresh is suppressed and run
            // once afterwards.
            _suppressPlanRefresh = true;
            try
            {
                Targets.Clear();
                // DistinctBy keeps the first item per path, compared case-insensitively, so
                // "C:\A.txt" and "c:\a.txt" count as one target.
                foreach (var item in items.DistinctBy(i => i.FullPath, StringComparer.OrdinalIgnoreCase))
                {
                    Targets.Add(item);
                }
            }
            finally
            {
                // The inner finally re-enables refresh even if enumerating items throws, so later
                // edits still rebuild the preview.
                _suppressPlanRefresh = false;
            }
            RefreshPlan();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "载入批量处理目标失败");
            StatusText = "载入目标失败：" + ex.Message;
        }
    }

    private void OnRulesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // A Move event lists the same rule in both OldItems and NewItems, so it is unsubscribed
        // and resubscribed and ends up with exactly one handler.
        if (e.OldItems is not null)
        {
            foreach (var item in e.OldItems)
            {
                ((BatchRuleEditVm)item).Changed -= OnRuleChanged;
            }
        }
        if (e.NewItems is not null)
        {
            foreach (var item in e.NewItems)
            {
                ((BatchRuleEditVm)item).Changed += OnRuleChanged;
            }
        }
        // Reordering also rebuilds the preview, because rules are applied in chain order.
        RefreshPlan();
    }

    private void OnTargetsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        RefreshPlan();
    }

    private void OnRuleChanged()
    {
        RefreshPlan();
    }

    [RelayCommand]
    private void AddRule()
    {
        // The draft is cleared before it is pinned; otherwise it would be subscribed twice and
        // appear twice in the rule list RefreshPlan builds.
        if (DraftRule is not null)
        {
            var draft = DraftRule;
            DraftRule = null;
            Rules.Add(draft);
            // Selecting it also syncs SelectedRuleKind to the rule's kind through
            // OnSelectedRuleChanged.
            SelectedRule = draft;
            return;
        }
        // Without a draft, a fresh rule of the current kind is pinned directly.
        var rule = BatchRuleEditVm.Create(SelectedRuleKind);
        Rules.Add(rule);
        SelectedRule = rule;
    }

    [RelayCommand]
    private void RemoveRule()
    {
        if (SelectedRule is not null)
        {
            Rules.Remove(SelectedRule);
            // Selection falls back to the first remaining rule, or null when the chain is empty;
            // null does not create a new draft.
            SelectedRule = Rules.FirstOrDefault();
            return;
        }
        // The draft is discarded only when no pinned rule is selected.
        if (DraftRule is not null)
        {
            DraftRule = null;
        }
    }

    [RelayCommand]
    private void MoveRuleUp()
    {
        if (SelectedRule is null || !Rules.Contains(SelectedRule))
        {
            return;
        }
        var index = Rules.IndexOf(SelectedRule);
        if (index > 0)
        {
            // Move raises a Move event, whose handler rebuilds the preview.
            Rules.Move(index, index - 1);
        }
    }

    [RelayCommand]
    private void MoveRuleDown()
    {
        if (SelectedRule is null || !Rules.Contains(SelectedRule))
        {
            return;
        }
        var index = Rules.IndexOf(SelectedRule);
        if (index >= 0 && index < Rules.Count - 1)
        {
            Rules.Move(index, index + 1);
        }
    }

    [RelayCommand]
    private void RemoveTarget()
    {
        if (SelectedTarget is null)
        {
            return;
        }
        RemoveTargets(new[] { SelectedTarget });
    }

    /// <summary>移除多个目标，只重建一次预览。</summary>
    public void RemoveTargets(IEnumerable<FileSystemItem> targets)
    {
        // Nulls and duplicates are dropped first; an empty list returns before any refresh or
        // selection change.
        var toRemove = targets.Where(target => target is not null).Distinct().ToList();
        if (toRemove.Count == 0)
        {
            return;
        }
        _suppressPlanRefresh = true;
        try
        {
            foreach (var target in toRemove)
            {
                Targets.Remove(target);
            }
        }
        finally
        {
            _suppressPlanRefresh = false;
        }
        // Selection moves to the first remaining target, or null when none remain.
        SelectedTarget = Targets.FirstOrDefault();
        RefreshPlan();
    }

    [RelayCommand]
    private void AddFiles()
    {
        try
        {
            var dialog = new OpenFileDialog
            {
                Multiselect = true,
                Title = "选择要批量处理的文件"
            };
            // ShowDialog returns a nullable bool; null or false is treated as cancel.
            if (!dialog.ShowDialog().GetValueOrDefault())
            {
                return;
            }
            AddTargetSnapshots(dialog.FileNames, false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "追加文件失败");
            StatusText = "追加文件失败：" + ex.Message;
        }
    }

    [RelayCommand]
    private async Task AddFolder()
    {
        try
        {
            // An empty or whitespace result means the picker was cancelled.
            var folder = await _dialogs.SelectFolderAsync(null);
            if (string.IsNullOrWhiteSpace(folder))
            {
                return;
            }
            AddTargetSnapshots(new[] { folder }, true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "追加文件夹失败");
            StatusText = "追加文件夹失败：" + ex.Message;
        }
    }

    private void AddTargetSnapshots(IEnumerable<string> paths, bool isFolder)
    {
        _suppressPlanRefresh = true;
        try
        {
            foreach (var path in paths)
            {
                // Each path is handled separately, so one failing path does not stop the rest.
                AddTargetSnapshot(path, isFolder);
            }
        }
        finally
        {
            _suppressPlanRefresh = false;
        }
        RefreshPlan();
    }

    private void AddTargetSnapshot(string path, bool isFolder)
    {
        try
        {
            // Paths that no longer exist are skipped silently.
            if (!(isFolder ? Directory.Exists(path) : File.Exists(path)))
            {
                return;
            }
            // Paths already in Targets are skipped, compared case-insensitively.
            if (Targets.Any(t => string.Equals(t.FullPath, path, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }
            var snapshot = isFolder ? BuildFolderSnapshot(path) : BuildFileSnapshot(path);
            if (snapshot is not null)
            {
                Targets.Add(snapshot);
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed per path; the status bar is not updated here.
            _logger.LogError(ex, "构建项目快照失败: {Path}", path);
        }
    }

    private static FileSystemItem? BuildFileSnapshot(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }
        var info = new FileInfo(path);
        // The snapshot copies metadata at the moment of adding; later changes on disk are not
        // reflected in it.
        var attributes = info.Attributes;
        return new FileSystemItem
        {
            FullPath = info.FullName,
            Name = info.Name,
            Kind = FileSystemItemKind.File,
            Extension = info.Extension,
            Size = info.Length,
            DirectoryPath = info.DirectoryName,
            IsHidden = attributes.HasFlag(FileAttributes.Hidden),
            IsSystem = attributes.HasFlag(FileAttributes.System),
            IsReadOnly = attributes.HasFlag(FileAttributes.ReadOnly),
            CreationTime = info.CreationTime,
            LastWriteTime = info.LastWriteTime,
            LastAccessTime = info.LastAccessTime
        };
    }

    /// <summary>
    /// Folder snapshots carry no extension or size, and DirectoryPath is null for a root directory,
    /// which has no parent.
    /// </summary>
    private static FileSystemItem? BuildFolderSnapshot(string path)
    {
        if (!Directory.Exists(path))
        {
            return null;
        }
        var info = new DirectoryInfo(path);
        var attributes = info.Attributes;
        return new FileSystemItem
        {
            FullPath = info.FullName,
            Name = info.Name,
            Kind = FileSystemItemKind.Folder,
            Extension = null,
            Size = null,
            DirectoryPath = info.Parent?.FullName,
            IsHidden = attributes.HasFlag(FileAttributes.Hidden),
            IsSystem = attributes.HasFlag(FileAttributes.System),
            IsReadOnly = attributes.HasFlag(FileAttributes.ReadOnly),
            CreationTime = info.CreationTime,
            LastWriteTime = info.LastWriteTime,
            LastAccessTime = info.LastAccessTime
        };
    }

    /// <summary>按规则链（含草稿规则）重建预览方案。</summary>
    private void RefreshPlan()
    {
        // Skipped after Dispose and during bulk edits; the bulk callers run it once themselves
        // afterwards.
        if (_disposed || _suppressPlanRefresh)
        {
            return;
        }
        try
        {
            var engine = RuleEngine;
            if (engine is null)
            {
                // Clearing the plan makes ApplyRename report that there is nothing to execute.
                PlanItems.Clear();
                _currentPlan = null;
                HasConflicts = false;
                NumberChanged = 0L;
                StatusText = "重命名规则引擎尚未就绪（后端并行实现中），请稍后再试。";
                return;
            }
            // Pinned rules come first in chain order and the draft goes last, so the draft
            // previews as if it were appended to the chain.
            var rules = Rules.Select(rule => rule.BuildRule()).ToList();
            if (DraftRule is not null)
            {
                rules.Add(DraftRule.BuildRule());
            }
            var plan = engine.BuildPlan(Targets.ToList(), rules);
            _currentPlan = plan;
            PlanItems.Clear();
            foreach (var item in plan.Items)
            {
                PlanItems.Add(new PlanItemVm(item));
            }
            HasConflicts = plan.HasConflicts;
            NumberChanged = plan.NumberChanged;
            // For example, a plan with 5 items, 3 changed and conflicts gives "预览 5 项 · 变更 3 项 ·
            // 存在重名编号"; with no targets only the empty-state text is shown.
            StatusText = Targets.Count != 0
                ? $"预览 {PlanItems.Count} 项 · 变更 {NumberChanged} 项{(HasConflicts ? " · 存在重名编号" : string.Empty)}"
                : "尚未选择目标项目。";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "重建重命名预览方案失败");
            StatusText = "预览刷新失败：" + ex.Message;
        }
    }

    [RelayCommand]
    private async Task ApplyRename()
    {
        // Repeated clicks during the awaited call are ignored while IsBusy is set.
        if (IsBusy)
        {
            return;
        }
        var service = BatchService;
        if (service is null)
        {
            StatusText = "批量文件服务尚未就绪（后端并行实现中）。";
            return;
        }
        if (_currentPlan is null || PlanItems.Count == 0)
        {
            StatusText = "没有可执行的预览项。";
            return;
        }
        IsBusy = true;
        StatusText = "正在执行批量重命名…";
        try
        {
            // Uses CancellationToken.None, so a started rename cannot be cancelled from here.
            var result = await service.ApplyRenameAsync(_currentPlan, CancellationToken.None);
            ApplyItemResults(result);
            SuccessCount = result.SuccessCount;
            SkippedCount = result.SkippedCount;
            FailedCount = result.FailedCount;
            StatusText = result.Success
                ? $"重命名完成：成功 {result.SuccessCount}，跳过 {result.SkippedCount}。"
                : $"重命名完成：成功 {result.SuccessCount}，跳过 {result.SkippedCount}，失败 {result.FailedCount}。";
            // The undo state is refreshed only on success, since a new rename may have added an
            // undo step.
            RaiseUndoState();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "批量重命名失败");
            StatusText = "重命名失败：" + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task Undo()
    {
        if (IsBusy)
        {
            return;
        }
        var service = BatchService;
        if (service is null)
        {
            StatusText = "批量文件服务尚未就绪（后端并行实现中）。";
            return;
        }
        if (!service.CanUndo)
        {
            StatusText = "当前没有可撤销的重命名操作。";
            return;
        }
        IsBusy = true;
        StatusText = "正在撤销重命名…";
        try
        {
            var result = await service.UndoAsync(CancellationToken.None);
            StatusText = $"撤销完成：还原 {result.SuccessCount} 项，跳过 {result.SkippedCount}，失败 {result.FailedCount}。";
            // The preview is rebuilt from the current targets after the undo completes.
            RefreshPlan();
            RaiseUndoState();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "撤销重命名失败");
            StatusText = "撤销失败：" + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>把逐项执行结果回写到对应的预览行（按原路径或新路径匹配）。</summary>
    private void ApplyItemResults(BatchOperationResult result)
    {
        // Each result goes to the first row whose original or new full path matches
        // case-insensitively; results with no matching row are ignored.
        foreach (var itemResult in result.Items)
        {
            PlanItems.FirstOrDefault(vm =>
                    string.Equals(vm.OriginalFullPath, itemResult.Path, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(vm.NewFullPath, itemResult.Path, StringComparison.OrdinalIgnoreCase))
                ?.ApplyResult(itemResult);
        }
    }

    [RelayCommand]
    private void ExportPreview()
    {
        if (PlanItems.Count == 0)
        {
            StatusText = "没有可导出的预览项。";
            return;
        }
        try
        {
            // The default name carries a timestamp, so each export suggests a new file.
            var dialog = new SaveFileDialog
            {
                Title = "导出重命名预览",
                Filter = "CSV 文件 (*.csv)|*.csv|文本文件 (*.txt)|*.txt",
                FileName = $"重命名预览_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
                AddExtension = true
            };
            if (!dialog.ShowDialog().GetValueOrDefault())
            {
                return;
            }
            // The file is overwritten, not appended, and UTF8Encoding(true) writes a byte-order
            // mark ahead of the text.
            using (var writer = new StreamWriter(dialog.FileName, false, new UTF8Encoding(true)))
            {
                // Five columns: original name, new name, conflict, state and directory.
                writer.WriteLine("原名,新名,冲突,状态,所在目录");
                foreach (var item in PlanItems)
                {
                    writer.Write(CsvField(item.OriginalName));
                    writer.Write(',');
                    writer.Write(CsvField(item.NewName));
                    writer.Write(',');
                    // The conflict column is fixed text that never needs quoting.
                    writer.Write(item.HadConflict ? "是" : "否");
                    writer.Write(',');
                    writer.Write(CsvField(item.State.ToString()));
                    writer.Write(',');
                    writer.WriteLine(CsvField(item.Source.DirectoryPath ?? string.Empty));
                }
                StatusText = $"已导出 {PlanItems.Count} 行到 {Path.GetFileName(dialog.FileName)}";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "导出重命名预览失败");
            StatusText = "导出失败：" + ex.Message;
        }
    }

    /// <summary>
    /// Quotes a value only when it contains a quote, comma, CR or LF, doubling inner quotes, so
    /// a,"b becomes "a,""b"; empty stays empty.
    /// </summary>
    private static string CsvField(string value)
    {
        if (value.Length == 0)
        {
            return string.Empty;
        }
        if (value.IndexOfAny(new[] { '"', ',', '\n', '\r' }) < 0)
        {
            return value;
        }
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // The flag is set first so the property resets below fire their change handlers while
        // RefreshPlan returns early.
        _disposed = true;
        Rules.CollectionChanged -= OnRulesCollectionChanged;
        Targets.CollectionChanged -= OnTargetsCollectionChanged;
        foreach (var rule in Rules)
        {
            // Pinned rules are unsubscribed here; the draft's handler is removed when DraftRule is
            // set to null.
            rule.Changed -= OnRuleChanged;
        }
        Targets.Clear();
        PlanItems.Clear();
        DraftRule = null;
        SelectedRule = null;
        SelectedTarget = null;
        _currentPlan = null;
    }

    partial void OnSelectedRuleKindChanged(BatchRuleKind value)
    {
        // A kind set from OnSelectedRuleChanged must not reselect the first pinned rule of that
        // kind over the one the user picked.
        if (_syncingRuleSelection)
        {
            return;
        }
        // The first pinned rule of the chosen kind is selected and any draft is dropped.
        var existing = Rules.FirstOrDefault(rule => rule.Kind == value);
        if (existing is not null)
        {
            DraftRule = null;
            if (!ReferenceEquals(SelectedRule, existing))
            {
                SelectedRule = existing;
            }
            return;
        }
        SelectedRule = null;
        // A draft of the same kind is kept so its edits survive; only a different kind creates a
        // new draft.
        if (DraftRule is null || DraftRule.Kind != value)
        {
            DraftRule = BatchRuleEditVm.Create(value);
        }
    }

    partial void OnSelectedRuleChanged(BatchRuleEditVm? value)
    {
        OnPropertyChanged(nameof(ActiveRule));
        OnPropertyChanged(nameof(HasActiveRule));
        OnPropertyChanged(nameof(HasSelectedRule));
        if (value is null)
        {
            return;
        }
        // Selecting any pinned rule discards the draft, even during syncing.
        DraftRule = null;
        if (_syncingRuleSelection)
        {
            return;
        }
        if (SelectedRuleKind != value.Kind)
        {
            // The flag stops OnSelectedRuleKindChanged from changing the selection while the kind
            // is set to match it.
            _syncingRuleSelection = true;
            try
            {
                SelectedRuleKind = value.Kind;
            }
            finally
            {
                _syncingRuleSelection = false;
            }
        }
    }

    partial void OnDraftRuleChanged(BatchRuleEditVm? value)
    {
        if (_previousDraftRule is not null)
        {
            _previousDraftRule.Changed -= OnRuleChanged;
        }
        _previousDraftRule = value;
        if (value is not null)
        {
            // Only the current draft is subscribed, so edits to a replaced draft no longer trigger
            // a refresh.
            value.Changed += OnRuleChanged;
        }
        OnPropertyChanged(nameof(ActiveRule));
        OnPropertyChanged(nameof(HasActiveRule));
        OnPropertyChanged(nameof(HasDraftRule));
        OnPropertyChanged(nameof(DraftHintText));
        // The draft is part of the rule list used for the preview, so the plan is rebuilt whenever
        // it is set or cleared.
        RefreshPlan();
    }
}
