/*
 * Holds the list of open access tasks in the top bar and tracks which one is active.
 * InitializeAsync loads bookmarks and fills Tasks from the bookmark service in SortOrder. NewTask
 * and Close change the service, save it, and update Tasks in place. Every switch of the active
 * task goes through Activate, which raises NavigationRequested with the task's path for a
 * subscriber to follow.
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
/// 顶部任务栏的视图模型（管理多个访问任务）。
/// </summary>
public partial class TaskBarViewModel : ObservableObject
{
    private readonly IBookmarkService _bookmarks;
    private readonly IDialogService _dialogs;

    [ObservableProperty]
    private AccessTask? _activeTask;

    /// <summary>当前活动任务切换时触发，传出该任务的路径。</summary>
    public event Action<string>? NavigationRequested;

    public ObservableCollection<AccessTask> Tasks { get; } = new();

    public TaskBarViewModel(IBookmarkService bookmarks, IDialogService dialogs)
    {
        _bookmarks = bookmarks;
        _dialogs = dialogs;
    }

    /// <summary>加载已保存的访问任务。</summary>
    public async Task InitializeAsync()
    {
        await _bookmarks.LoadAsync().ConfigureAwait(false);

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Refresh clears and refills an ObservableCollection, so it is sent to the dispatcher
        // thread when the continuation after LoadAsync runs on another thread.
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            await dispatcher.InvokeAsync(Refresh);
        }
        else
        {
            Refresh();
        }
    }

    private void Refresh()
    {
        Tasks.Clear();
        var ordered = _bookmarks.Tasks.OrderBy(t => t.SortOrder);
        foreach (var task in ordered)
        {
            Tasks.Add(task);
        }
    }

    // ---------- 命令 ----------

    [RelayCommand]
    private async Task NewTask()
    {
        var path = await _dialogs.SelectFolderAsync(null);
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // The new task is saved, appended to the end of Tasks and activated at once, which also
        // triggers navigation to its path.
        var task = _bookmarks.AddTask(path, null);
        await _bookmarks.SaveAsync();
        Tasks.Add(task);
        Activate(task);
    }

    [RelayCommand]
    private void Activate(AccessTask? task)
    {
        if (task == null)
        {
            return;
        }

        // ActiveTask is set before the event is raised, so handlers already see the new active
        // task.
        ActiveTask = task;
        NavigationRequested?.Invoke(task.FullPath);
    }

    [RelayCommand]
    private async Task Close(AccessTask? task)
    {
        if (task == null)
        {
            return;
        }

        _bookmarks.RemoveTask(task.Id);
        await _bookmarks.SaveAsync();

        Tasks.Remove(task);

        // 若关闭的是当前活动任务，切换到剩余的最后一个任务（如果还有的话）
        if (ActiveTask == task)
        {
            // This falls back to the last remaining task, or to null when none are left. Activate
            // also raises NavigationRequested, so the view follows the new active task.
            ActiveTask = null;
            // With no tasks left, Activate(null) returns at once, so ActiveTask stays null and no
            // navigation event fires.
            Activate(Tasks.LastOrDefault());
        }
    }
}
