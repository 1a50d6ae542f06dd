/*
 * Builds the sidebar state from two services: the drive list comes from the file-system service,
 * and the non-drive bookmark groups and their items come from the bookmark service, wrapped in
 * SidebarGroupVm and SidebarItemVm nodes. InitializeAsync loads bookmarks before it first builds
 * Groups. Each command prompts or confirms through the dialog service, changes the bookmark
 * service, saves it, and then either rebuilds Groups or patches the node it affected. Opening a
 * drive or bookmark does not navigate; it raises NavigationRequested with a path for a subscriber.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using DalmeTia.Core.Abstractions;
using DalmeTia.Core.Models;
using DalmeTia.App.Services;

namespace DalmeTia.App.ViewModels;

/// <summary>
/// 左侧侧边栏的视图模型：磁盘列表 + 自定义分组 + 收藏项管理。
/// </summary>
public partial class SidebarViewModel : ObservableObject
{
    private readonly IFileSystemService _fileSystem;
    private readonly IBookmarkService _bookmarks;
    private readonly IDialogService _dialogs;

    [ObservableProperty]
    private IReadOnlyList<DriveItem> _drives = Array.Empty<DriveItem>();

    /// <summary>
    /// 分组视图集合（含内部的 Items）。
    /// </summary>
    public ObservableCollection<SidebarGroupVm> Groups { get; } = new();

    /// <summary>
    /// 当侧边栏请求导航（如双击收藏项 / 点击磁盘）时触发。
    /// </summary>
    public event Action<string>? NavigationRequested;

    public SidebarViewModel(IFileSystemService fileSystem, IBookmarkService bookmarks, IDialogService dialogs)
    {
        _fileSystem = fileSystem;
        _bookmarks = bookmarks;
        _dialogs = dialogs;
    }

    /// <summary>加载收藏数据与磁盘列表。</summary>
    public async Task InitializeAsync()
    {
        // Because of ConfigureAwait(false), the code after each await here may continue on a
        // thread-pool thread.
        await _bookmarks.LoadAsync().ConfigureAwait(false);
        Drives = await _fileSystem.GetDrivesAsync().ConfigureAwait(false);

        // Groups is an ObservableCollection, so the rebuild is sent to the dispatcher thread when
        // this code runs elsewhere. Without an application dispatcher, it runs inline.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            await dispatcher.InvokeAsync(RebuildGroups);
        }
        else
        {
            RebuildGroups();
        }
    }

    /// <summary>
    /// 重新枚举磁盘并刷新侧边栏的磁盘列表。
    /// </summary>
    public async Task RefreshDrivesAsync()
    {
        // Task.Run starts the enumeration on the thread pool and unwraps the returned task, so any
        // synchronous work before GetDrivesAsync's first await does not run on the caller's
        // thread.
        IReadOnlyList<DriveItem> drives = await Task.Run(
            () => _fileSystem.GetDrivesAsync()).ConfigureAwait(false);

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            await dispatcher.InvokeAsync(() => ApplyDrivesIfChanged(drives));
            return;
        }

        ApplyDrivesIfChanged(drives);
    }

    /// <summary>磁盘集合没有实质变化时跳过 UI 更新，避免频繁抖动。</summary>
    private void ApplyDrivesIfChanged(IReadOnlyList<DriveItem> drives)
    {
        // The lists are compared position by position. A different count, a different order, or
        // any change in name (case-insensitive), title (exact), type, total size or free space
        // replaces the list. For example, if one drive's free space drops by a single byte, Drives
        // is reassigned and raises a notification.
        if (Drives.Count == drives.Count)
        {
            var same = true;
            for (var i = 0; i < drives.Count; i++)
            {
                DriveItem a = Drives[i];
                DriveItem b = drives[i];
                if (!string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(a.DisplayTitle, b.DisplayTitle, StringComparison.Ordinal) ||
                    a.DriveType != b.DriveType ||
                    a.TotalSize != b.TotalSize ||
                    a.AvailableFreeSpace != b.AvailableFreeSpace)
                {
                    same = false;
                    break;
                }
            }

            if (same)
            {
                return;
            }
        }

        Drives = drives;
    }

    /// <summary>
    /// All existing group nodes are discarded and recreated, so per-node state such as
    /// IsActionsVisible is reset. Drive groups are skipped and groups are ordered by SortOrder.
    /// Each group receives the items whose GroupId matches its Id.
    /// </summary>
    private void RebuildGroups()
    {
        Groups.Clear();
        var orderedGroups = _bookmarks.Groups
            .Where(g => !g.IsDriveGroup)
            .OrderBy(g => g.SortOrder);
        foreach (var group in orderedGroups)
        {
            var vm = new SidebarGroupVm { Group = group };
            // 内部 Items 按 SortOrder 排序。
            var orderedItems = _bookmarks.Items
                .Where(i => i.GroupId == group.Id)
                .OrderBy(i => i.SortOrder);
            foreach (var item in orderedItems)
            {
                vm.Items.Add(new SidebarItemVm(item));
            }
            Groups.Add(vm);
        }
    }

    // ---------- 命令：分组操作 ----------

    [RelayCommand]
    private async Task AddGroup()
    {
        var name = await _dialogs.PromptAsync("新建分组", "请输入分组名称：", null);
        // Null, empty or whitespace-only input counts as a cancel. Otherwise the name is trimmed
        // before it is stored.
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        _bookmarks.AddGroup(name.Trim());
        await _bookmarks.SaveAsync();
        RebuildGroups();
    }

    [RelayCommand]
    private async Task RenameGroup(SidebarGroupVm? groupVm)
    {
        // Null targets and drive groups are ignored, so this command never edits the drive group.
        if (groupVm == null || groupVm.IsDriveGroup)
        {
            return;
        }

        var name = await _dialogs.PromptAsync("重命名分组", "请输入新名称：", groupVm.Name);
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        _bookmarks.RenameGroup(groupVm.Group.Id, name.Trim());
        await _bookmarks.SaveAsync();
        // The node's Name is computed from Group and raises no notification of its own. So the
        // model name is set here, and RefreshName updates the view without rebuilding every group.
        groupVm.Group.Name = name.Trim();
        groupVm.RefreshName();
    }

    [RelayCommand]
    private async Task RemoveGroup(SidebarGroupVm? groupVm)
    {
        if (groupVm == null || groupVm.IsDriveGroup)
        {
            return;
        }

        var confirm = await _dialogs.ConfirmAsync(
            "删除分组",
            $"确定删除分组“{groupVm.Name}”吗？分组内的收藏项将一并移除（不会删除真实文件）。");
        if (!confirm)
        {
            return;
        }

        // After saving, the whole tree is rebuilt from the service instead of being patched.
        _bookmarks.RemoveGroup(groupVm.Group.Id);
        await _bookmarks.SaveAsync();
        RebuildGroups();
    }

    // ---------- 命令：收藏项操作 ----------

    [RelayCommand]
    private async Task AddItem(SidebarGroupVm? groupVm)
    {
        if (groupVm == null)
        {
            return;
        }

        var path = await _dialogs.SelectFolderAsync(null);
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // The item the service returns, with its assigned Id, is appended to this node's Items
        // without rebuilding the other groups.
        var item = _bookmarks.AddItem(groupVm.Group.Id, path, null);
        await _bookmarks.SaveAsync();
        groupVm.Items.Add(new SidebarItemVm(item));
    }

    [RelayCommand]
    private async Task RemoveItem(SidebarItemVm? itemVm)
    {
        if (itemVm == null)
        {
            return;
        }

        var confirm = await _dialogs.ConfirmAsync(
            "移除收藏",
            $"确定从收藏中移除“{itemVm.Item.DisplayName}”吗？（不会删除真实文件）");
        if (!confirm)
        {
            return;
        }

        _bookmarks.RemoveItem(itemVm.Item.Id);
        await _bookmarks.SaveAsync();

        // 从视图里移除对应条目
        foreach (var group in Groups)
        {
            // Every group is searched, and in each one the first node with the removed item's Id
            // is dropped.
            var match = group.Items.FirstOrDefault(i => i.Item.Id == itemVm.Item.Id);
            if (match != null)
            {
                group.Items.Remove(match);
            }
        }
    }

    // ---------- 命令：打开位置 ----------

    [RelayCommand]
    private void OpenDrive(DriveItem? drive)
    {
        if (drive != null)
        {
            // The drive's Name is used as its navigation path.
            NavigationRequested?.Invoke(drive.Name);
        }
    }

    [RelayCommand]
    private void OpenItem(FavoriteItem? item)
    {
        if (item != null)
        {
            NavigationRequested?.Invoke(item.FullPath);
        }
    }
}

/// <summary>
/// 侧边栏「分组」节点 VM。
/// </summary>
public partial class SidebarGroupVm : ObservableObject
{
    [ObservableProperty]
    private FavoriteGroup _group = null!;

    [ObservableProperty]
    private bool _isActionsVisible;

    /// <summary>「磁盘」分组：不可编辑。</summary>
    public bool IsDriveGroup => Group.IsDriveGroup;

    public string Name => Group.Name;

    public ObservableCollection<SidebarItemVm> Items { get; } = new();

    /// <summary>名称被外部修改后刷新 UI。</summary>
    public void RefreshName() => OnPropertyChanged(nameof(Name));
}

/// <summary>
/// 侧边栏「收藏项」节点 VM。
/// </summary>
public partial class SidebarItemVm : ObservableObject
{
    public SidebarItemVm(FavoriteItem item)
    {
        Item = item;
    }

    public FavoriteItem Item { get; }

    /// <summary>
    /// DisplayName is read from Item on each access but raises no change notification.
    /// </summary>
    public string DisplayName => Item.DisplayName;

    [ObservableProperty]
    private bool _isActionsVisible;
}
